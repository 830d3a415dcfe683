using System;
using System.Collections.Concurrent;
using quameVik.CoreUWP;
using Windows.Devices.Geolocation;
using Windows.Media.Capture;
using Xunit;

namespace quameVik.Tests
{
    /// <summary>
    /// MDMHelper as a program calls it, with the device stand-ins set to what a device would answer.
    /// </summary>
    public sealed class MdmHelperTests : IDisposable
    {
        /// <summary>
        /// Callbacks may arrive on other threads. A blocking collection lets the test wait for them
        /// with a timeout.
        /// </summary>
        private readonly BlockingCollection<string> _locations = new BlockingCollection<string>();
        private readonly BlockingCollection<Tuple<object, string>> _enrollments = new BlockingCollection<Tuple<object, string>>();

        /// <summary>
        /// The events are static. Each test instance subscribes here and unsubscribes in Dispose,
        /// so handlers from other tests never collect results.
        /// </summary>
        public MdmHelperTests()
        {
            MDMHelper.DeviceLocationCallBack += OnLocation;
            MDMHelper.EnrollCallBack += OnEnroll;
        }

        public void Dispose()
        {
            MDMHelper.DeviceLocationCallBack -= OnLocation;
            MDMHelper.EnrollCallBack -= OnEnroll;
        }

        private void OnLocation(object sender, string result) => _locations.Add(result);
        /// <summary>
        /// The sender is kept because enrollment reports success through it, a bool, and the
        /// message through the result.
        /// </summary>
        private void OnEnroll(object sender, string result) => _enrollments.Add(Tuple.Create(sender, result));

        private string Location()
        {
            // The call may return before the callback fires, so the result is awaited for up to 5
            // s.
            MDMHelper.GetDeviceLocation();
            Assert.True(_locations.TryTake(out var result, 5000), "no DeviceLocationCallBack");
            return result;
        }

        private Tuple<object, string> Enroll(string user, string server, string enrollId = "42")
        {
            MDMHelper.EnrollAsync(user, server, enrollId);
            Assert.True(_enrollments.TryTake(out var result, 5000), "no EnrollCallBack");
            return result;
        }

        /// <summary>
        /// The timestamp matches the time used in the expected strings.
        /// </summary>
        private static Geoposition Position(double? speed, double? heading) => new Geoposition
        {
            Coordinate = new Geocoordinate
            {
                Point = new Geopoint(new BasicGeoposition { Latitude = 31.5, Longitude = 121.25 }),
                Speed = speed,
                Heading = heading,
                Accuracy = 12,
                Timestamp = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
                PositionSource = PositionSource.WiFi,
            },
        };

        [Fact]
        public void IsMicrophoneEnabled_AnswersWhetherTheMicrophoneMayBeUsed()
        {
            MediaCapture.MicrophoneAllowed = true;
            Assert.True(MDMHelper.IsMicrophoneEnabled());
            MediaCapture.MicrophoneAllowed = false;
            Assert.False(MDMHelper.IsMicrophoneEnabled());
        }

        [Fact]
        public void GetDeviceLocation_SendsTheSevenFields_WithMissingSpeedAndHeadingAsZero()
        {
            Geolocator.AccessStatus = GeolocationAccessStatus.Allowed;
            var time = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

            Geolocator.Position = Position(3.5, 90);
            // Interpolation formats the numbers and time as the current culture does. For example,
            // 90.0 and 12.0 print as 90 and 12.
            Assert.Equal($"{31.5},{121.25},{3.5},{90.0},{12.0},{time},2", Location());
            Geolocator.Position = Position(null, null);
            // Missing speed and heading must be reported as 0.
            Assert.Equal($"{31.5},{121.25},{0.0},{0.0},{12.0},{time},2", Location());
        }

        [Fact]
        public void GetDeviceLocation_ReportsAccessNotGiven_AndAFailedPositionByItsStatus()
        {
            // With access allowed but no position, the failure text is reported instead of fields.
            Geolocator.Position = null;
            Geolocator.AccessStatus = GeolocationAccessStatus.Denied;
            Assert.Equal("Denied", Location());
            Geolocator.AccessStatus = GeolocationAccessStatus.Unspecified;
            Assert.Equal("Unspecified", Location());
            Geolocator.AccessStatus = GeolocationAccessStatus.Allowed;
            Assert.Equal("GetGeopositionCompleted.Error", Location());
        }

        [Fact]
        public void EnrollAsync_Succeeds_AndAnEnrollmentStartedFromTheCallbackWorks()
        {
            // Declared first so the lambda can remove itself. This makes the nested enrollment
            // trigger no further one.
            EventHandler<string> again = null;
            again = (sender, result) =>
            {
                MDMHelper.EnrollCallBack -= again;
                MDMHelper.EnrollAsync("other@example.com", "https://mdm.example.com/path", "43");
            };
            MDMHelper.EnrollCallBack += again;

            Assert.Equal(Tuple.Create((object)true, ""), Enroll("user@example.com", "https://mdm.example.com"));
            // The second enrollment, started from inside the first callback, must also report
            // success.
            Assert.True(_enrollments.TryTake(out var second, 5000), "no EnrollCallBack for the second enrollment");
            Assert.Equal(Tuple.Create((object)true, ""), second);
        }

        [Fact]
        public void EnrollAsync_Fails_WhenDiscoveryFindsNoEndpointsOrEndsWithAnError_OrEnrollmentAnswersAnError()
        {
            // An empty server yields no endpoints, while a malformed one ends discovery with an
            // error.
            Assert.Equal(Tuple.Create((object)false, "DiscoverEndpoints.0"), Enroll("user@example.com", ""));
            Assert.Equal(Tuple.Create((object)false, "DiscoverEndpoints.Error"), Enroll("user@example.com", "not a uri"));
            Assert.Equal(Tuple.Create((object)false, "The user principal name is missing."), Enroll("", "https://mdm.example.com"));
            Assert.Equal(Tuple.Create((object)false, "The enrollment id is missing."), Enroll("user@example.com", "https://mdm.example.com", ""));
        }
    }
}
