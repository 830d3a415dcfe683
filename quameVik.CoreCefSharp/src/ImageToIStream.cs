/*
 * Extension methods that encode an Image in the given format into a new MemoryStream, rewound to
 * position 0 so readers start at the first byte; GetIStream wraps it in StreamWrapper for COM
 * callers. Any exception during encoding yields null instead.
 */
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;

namespace quameVik.CoreCefSharp
{
    public static class ImageToIStream
    {
        public static IStream GetIStream(this Image image, System.Drawing.Imaging.ImageFormat format)
        {
            try
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                image.Save(ms, format);
                ms.Position = 0;
                return new StreamWrapper(ms);
            }
            catch
            {

            }

            // Reached only when Save or the stream setup threw.
            return null;
        }

        public static System.IO.Stream GetStream(this Image image, System.Drawing.Imaging.ImageFormat format)
        {
            try
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                image.Save(ms, format);
                ms.Position = 0;
                return ms;
            }
            catch
            {

            }
            return null;
        }

    }
}
