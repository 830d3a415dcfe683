/*
 * Extends tbWebBrowser with properties that nothing here reads, nearly all marked Obsolete, and
 * passes its constructor values to the base.
 */
using System;
using System.Drawing;

namespace quameVik.CoreCefSharp
{
    public class tbWebBrowserEx : tbWebBrowser
    {
        /// <summary>
        /// This property is get-only and fixed at true, so it cannot be switched off.
        /// </summary>
        [Obsolete("This property is no longer in use")]
        public bool ShowLoading { get; } = true;

        [Obsolete("This property is no longer in use")]
        public Color LoadingColor { get; set; } = Color.Empty;

        /// <summary>
        /// When omitted, width and height default to 0 here instead of tbWebBrowser's 200.
        /// </summary>
        public tbWebBrowserEx(
            string url = "",
            int width = 0,
            int height = 0,
            string cache_path = "") : base(url, width, height, cache_path)
        {
        }
        /// <summary>
        /// It is about the device's serial number, which is unused.
        /// </summary>
        [Obsolete("This property indicates that the serial number of the device is no longer in use.")]
        public string SN { get; set; }

        /// <summary>
        /// Setting these obsolete properties only stores the value; nothing in this class acts on
        /// it.
        /// </summary>
        [Obsolete("This property is no longer in use")]
        public Image LoadingGif { get; set; }

        [Obsolete("This property is no longer in use")]
        public Font LoadingFont { get; set; }

        /// <summary>
        /// Whether the iOS device is jailbroken. No longer used.
        /// </summary>
        [Obsolete("This property indicates that iOS devices of jailbroken content or non-jailbroken content is no longer in use")]
        public bool Jailbreaked { get; set; }

        [Obsolete("This property is no longer in use")]
        public bool IsConnected { get; set; }

        [Obsolete("This property is no longer in use")]
        public bool ShowNavigateErrorPage { get; set; }

        [Obsolete("This property is no longer in use")]
        public bool ShowProgress { get; set; }

        /// <summary>
        /// Check whether the embedded page has been loaded successfully.No longer used
        /// </summary>
        [Obsolete("Check whether the embedded page has been loaded successfully. This property is no longer in use")]
        public bool HasLoaded { get; set; }

        [Obsolete("This property is no longer in use")]
        public bool ScriptErrorsSuppressed { get; set; }

        /// <summary>
        /// This is the one property not marked Obsolete. It starts false and changes only when
        /// callers set it, since nothing in this class does.
        /// </summary>
        public bool HasInit { get; set; } = false;
    }
}
