using System.Drawing;

namespace quameVik.CoreCefSharp.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The loading image: a blank 16x16 placeholder.
        /// </summary>
        internal static Bitmap loading_16 => new Bitmap(16, 16);
    }
}
