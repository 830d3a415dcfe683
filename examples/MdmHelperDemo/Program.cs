// A program using MDMHelper: subscribes to its two events, checks the microphone, asks for the
// device's location and enrolls, printing what comes back.
// Usage: MdmHelperDemo.exe LATITUDE,LONGITUDE USER SERVER [ENROLLID] [--microphone-denied] [--location-denied]
// The position and the two switches are what the device stand-ins answer (stubs/WindowsRuntime).
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using quameVik.CoreUWP;
using Windows.Devices.Geolocation;
using Windows.Media.Capture;

static class Program
{
    static int Main(string[] args)
    {
        var positional = args.Where(a => !a.StartsWith("--")).ToArray();
        if (positional.Length < 3)
        {
            Console.WriteLine("usage: MdmHelperDemo LATITUDE,LONGITUDE USER SERVER [ENROLLID] [--microphone-denied] [--location-denied]");
            return 2;
        }
        var latLon = positional[0].Split(',');
        MediaCapture.MicrophoneAllowed = !args.Contains("--microphone-denied");
        Geolocator.AccessStatus = args.Contains("--location-denied") ? GeolocationAccessStatus.Denied : GeolocationAccessStatus.Allowed;
        Geolocator.Position = new Geoposition
        {
            Coordinate = new Geocoordinate
            {
                Point = new Geopoint(new BasicGeoposition
                {
                    Latitude = double.Parse(latLon[0], CultureInfo.InvariantCulture),
                    Longitude = double.Parse(latLon[1], CultureInfo.InvariantCulture),
                }),
                Accuracy = 10,
                Timestamp = DateTimeOffset.UtcNow,
                PositionSource = PositionSource.Satellite,
            },
        };

        var location = new ManualResetEvent(false);
        var enrolled = new ManualResetEvent(false);
        MDMHelper.DeviceLocationCallBack += (sender, result) => { Console.WriteLine($"DeviceLocationCallBack: {result}"); location.Set(); };
        MDMHelper.EnrollCallBack += (sender, result) => { Console.WriteLine($"EnrollCallBack: {sender} \"{result}\""); enrolled.Set(); };

        Console.WriteLine($"IsMicrophoneEnabled: {MDMHelper.IsMicrophoneEnabled()}");
        MDMHelper.GetDeviceLocation();
        MDMHelper.EnrollAsync(positional[1], positional[2], positional.Length > 3 ? positional[3] : Guid.NewGuid().ToString());
        return WaitHandle.WaitAll(new WaitHandle[] { location, enrolled }, 10000) ? 0 : 1;
    }
}
