// Stand-in for the Windows Runtime's Windows.Media.Capture, with only what MDMHelper calls. The
// microphone is a device: whether it may be used is held here, and only an example or a test sets it.
using System;
using Windows.Foundation;

namespace Windows.Media.Capture
{
    public enum StreamingCaptureMode
    {
        AudioAndVideo = 0,
        Audio = 1,
        Video = 2,
    }

    public sealed class MediaCaptureInitializationSettings
    {
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
    }

    public sealed class MediaCapture : IDisposable
    {
        /// <summary>What the device answers: whether audio capture is allowed.</summary>
        public static bool MicrophoneAllowed { get; set; }

        /// <summary>Ends with Error (UnauthorizedAccessException) when audio capture is asked for and denied.</summary>
        public IAsyncAction InitializeAsync(MediaCaptureInitializationSettings settings)
        {
            var allowed = MicrophoneAllowed;
            return new AsyncAction(() =>
            {
                if (settings.StreamingCaptureMode != StreamingCaptureMode.Video && !allowed)
                    throw new UnauthorizedAccessException("Access to the microphone is denied.");
            });
        }

        public void Dispose()
        {
        }
    }
}

// MDMHelper only imports Windows.Storage and Windows.Storage.Streams; a namespace exists in an assembly
// only through a type, so each holds an empty one.
namespace Windows.Storage
{
    internal static class NamespaceMarker { }
}

namespace Windows.Storage.Streams
{
    internal static class NamespaceMarker { }
}
