// Stand-in for the Windows Runtime's Windows.Devices.Geolocation, with only what MDMHelper calls. The
// location sensor is a device: its access status and position are held here, and only an example or
// a test sets them. With no position, GetGeopositionAsync ends with Error.
using System;
using Windows.Foundation;

namespace Windows.Devices.Geolocation
{
    public enum PositionAccuracy
    {
        Default = 0,
        High = 1,
    }

    public enum GeolocationAccessStatus
    {
        Unspecified = 0,
        Allowed = 1,
        Denied = 2,
    }

    public enum PositionSource
    {
        Cellular = 0,
        Satellite = 1,
        WiFi = 2,
        IPAddress = 3,
        Unknown = 4,
        Default = 5,
        Obfuscated = 6,
    }

    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }

    public sealed class Geopoint
    {
        public Geopoint(BasicGeoposition position) { Position = position; }

        public BasicGeoposition Position { get; }
    }

    public sealed class Geocoordinate
    {
        public Geopoint Point { get; set; }
        public double? Speed { get; set; }
        public double? Heading { get; set; }
        public double Accuracy { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public PositionSource PositionSource { get; set; }
    }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; set; }
    }

    public sealed class Geolocator
    {
        /// <summary>What the device answers: whether location may be used.</summary>
        public static GeolocationAccessStatus AccessStatus { get; set; }

        /// <summary>What the device answers: its position, or null when it has none.</summary>
        public static Geoposition Position { get; set; }

        public PositionAccuracy DesiredAccuracy { get; set; }

        public uint? DesiredAccuracyInMeters { get; set; }

        public static IAsyncOperation<GeolocationAccessStatus> RequestAccessAsync()
        {
            var status = AccessStatus;
            return new AsyncOperation<GeolocationAccessStatus>(() => status);
        }

        public IAsyncOperation<Geoposition> GetGeopositionAsync()
        {
            var position = Position;
            return new AsyncOperation<Geoposition>(() =>
            {
                if (AccessStatus != GeolocationAccessStatus.Allowed) throw new UnauthorizedAccessException("Access to location is denied.");
                return position ?? throw new TimeoutException("The location could not be determined.");
            });
        }
    }
}
