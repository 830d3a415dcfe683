using EnterpriseDeviceManagement.Enrollment;
using System;
using Windows.Devices.Geolocation;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Streams;

namespace quameVik.CoreUWP
{
    /// <summary>
    /// Static helper for the microphone check, the location report and enrollment. Results come
    /// back through the static events.
    /// </summary>
    public class MDMHelper
    {
        public static event EventHandler<string>? DeviceLocationCallBack;
        public static Geolocator mGeolocator;

        private static string mUpn;
        private static string mServerUri;
        private static string mEnrollId;
        private static ReflectedEnroller mEnroller = null;

        /// <summary>
        /// Is Microphone Enabled
        /// </summary>
        public static bool IsMicrophoneEnabled()
        {
            MediaCaptureInitializationSettings mediaCaptureInitializationSettings = new MediaCaptureInitializationSettings();
            mediaCaptureInitializationSettings.StreamingCaptureMode = StreamingCaptureMode.Audio;
            MediaCapture mediaCapture = new MediaCapture();
            try
            {
                // Waits for initialization to end: a denial ends it with UnauthorizedAccessException.
                mediaCapture.InitializeAsync(mediaCaptureInitializationSettings).AsTask().GetAwaiter().GetResult();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            finally
            {
                mediaCapture.Dispose();
            }
        }

        /// <summary>
        /// Get Geoposition
        /// </summary>
        public static void GetDeviceLocation()
        {
            // Each call creates a new locator that asks for high accuracy, about 10 m.
            mGeolocator = new Geolocator();
            mGeolocator.DesiredAccuracy = PositionAccuracy.High;
            mGeolocator.DesiredAccuracyInMeters = 10;

            var operation = Geolocator.RequestAccessAsync();
            operation.Completed = GetDeviceLocationCompleted;
        }
        static void GetDeviceLocationCompleted(IAsyncOperation<GeolocationAccessStatus> asyncInfo, AsyncStatus asyncStatus)
        {
            if (asyncStatus == AsyncStatus.Completed)
                switch (asyncInfo.GetResults())
                {
                    case GeolocationAccessStatus.Allowed:
                        // This uses the shared locator, so a later GetDeviceLocation call can
                        // replace it before this runs.
                        var operation = mGeolocator.GetGeopositionAsync();
                        operation.Completed = GetGeopositionCompleted;

                        break;
                    // Denied and Unspecified send their status name. Any other status sends no
                    // callback.
                    case GeolocationAccessStatus.Denied:
                        DeviceLocationCallBackHandle("Denied");
                        break;
                    case GeolocationAccessStatus.Unspecified:
                        DeviceLocationCallBackHandle("Unspecified");
                        break;
                }
            else
                DeviceLocationCallBackHandle("GetDeviceLocationCompleted."+asyncStatus.ToString());
        }
        static void GetGeopositionCompleted(IAsyncOperation<Geoposition> asyncInfo, AsyncStatus asyncStatus)
        {
            if (asyncStatus == AsyncStatus.Completed)
            {
                Geoposition result = asyncInfo.GetResults();
                var coordinate = result.Coordinate;

                //Latitude in degrees.
                var latitude = coordinate.Point.Position.Latitude;

                //Longitude in degrees.
                var longitude = coordinate.Point.Position.Longitude;

                //The speed at the point where the measurement was taken. 
                double speed = !coordinate.Speed.HasValue ? 0 : coordinate.Speed.Value;

                //The suggested heading, used if the move state is not Standing, in degrees.
                //The suggested heading, used in navigation, if the move state is Standing. 
                double heading = !coordinate.Heading.HasValue ? 0 : coordinate.Heading.Value;

                //The data quality of the horizontal position data, in meters.  
                var accuracy = coordinate.Accuracy;

                //	The timestamp of the geoposition, in UTC. 
                var coordinateTimestamp = coordinate.Timestamp;

                //The point data source.
                var positionSource = (int)coordinate.PositionSource;
                // The result has seven comma-separated fields: latitude, longitude, speed,
                // heading, accuracy, timestamp and source. They are formatted with the current
                // culture. A missing speed or heading appears as 0, the same as a real zero.
                DeviceLocationCallBackHandle($"{latitude},{longitude},{speed},{heading},{accuracy},{coordinateTimestamp},{positionSource}");
            }
            else
                DeviceLocationCallBackHandle("GetGeopositionCompleted." + asyncStatus.ToString());
        }
        static void DeviceLocationCallBackHandle(string res)
        {
            // The sender is always null. With no subscribers, the result is dropped.
            if (null != DeviceLocationCallBack)
                DeviceLocationCallBack(null, res);
        }

        public static event EventHandler<string>? EnrollCallBack;
        /// <summary>
        /// Enroll Async
        /// </summary>
        public static void EnrollAsync(string upn, string serverUri, string enrollId)
        {
            mUpn = upn;
            mServerUri = serverUri;
            mEnrollId = enrollId;
            mEnroller = new ReflectedEnroller();
            // Perform server discovery in the async task
            var asyncOperation = mEnroller.DiscoverEndpointsAsync(mServerUri, mUpn, true);
            asyncOperation.Completed = DiscoverEndpointsCompleted;
        }
        private static void DiscoverEndpointsCompleted(IAsyncOperation<DiscoverEndpointsResults> asyncInfo, AsyncStatus asyncStatus)
        {
            // Started is not a final state, so this handler stops early and only acts once the
            // operation has ended.
            if (asyncStatus == AsyncStatus.Started) return;
            // Results exist only for a completed operation; an error or a cancel has none.
            var phEndpoint = asyncStatus == AsyncStatus.Completed ? asyncInfo.GetResults() : null;
            // Discovery counts as successful only if it completed and returned both a policy URL
            // and an enrollment URL; an empty string for either one fails it.
            bool successFlag = (asyncStatus == AsyncStatus.Completed) && 
                (!string.IsNullOrEmpty(phEndpoint.PolicyServiceFullURL)) &&
                (!string.IsNullOrEmpty(phEndpoint.EnrollmentServiceFullURL));
            
            if (!successFlag)
            {
                // State is cleared after every final outcome, before the callback, so an EnrollAsync
                // call made from or right after the callback keeps its own values.
                ClearMdmInfo();
                if (null != EnrollCallBack)
                    EnrollCallBack(successFlag, $"DiscoverEndpoints.{phEndpoint?.EnrollmentFlags.ToString() ?? asyncStatus.ToString()}");
            }
            else
            {
                // This uses the values stored by EnrollAsync. They are shared static fields, so a
                // second EnrollAsync call before this point replaces them.
                var operation = mEnroller.EnrollAsync(mUpn, mServerUri,
                    mEnrollId, ReflectedMDMAuthPolicy.Federated,
                    "", phEndpoint.PolicyServiceFullURL,
                    phEndpoint.EnrollmentServiceFullURL,
                    "", phEndpoint.EnrollmentFlags, "");
                operation.Completed = EnrollCompleted;
            }
               
        }
        private static void EnrollCompleted(IAsyncOperation<ReflectedEnrollmentResult> asyncInfo, AsyncStatus asyncStatus)
        {
            if (asyncStatus == AsyncStatus.Started) return;
            var phEnrollment = asyncStatus == AsyncStatus.Completed ? asyncInfo.GetResults() : null;
            // Success means the operation completed with no error text; the error string is passed
            // on unchanged either way, and an operation that did not complete passes its status.
            bool successFlag = (asyncStatus == AsyncStatus.Completed) && string.IsNullOrEmpty(phEnrollment.EnrollmentErrorString);
            ClearMdmInfo();
            if (null != EnrollCallBack)
            {
                EnrollCallBack(successFlag, phEnrollment?.EnrollmentErrorString ?? "Enroll." + asyncStatus.ToString());
            }
        }

        private static void ClearMdmInfo()
        {
            mUpn = "";
            mServerUri = "";
            mEnrollId = "";
            mEnroller = null;
        }
    }
}
