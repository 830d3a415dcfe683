/*
 * Adds only constructors to WebView2Control and passes url, size and cache path straight to the
 * base; the shorter forms default url and cache path to empty and size to 0.
 */
namespace quameVik.CoreCefSharp
{
    public class BrowserTabUserControl : WebView2Control
    {
        public BrowserTabUserControl(int width = 0, int height = 0) : this("", width, height, "")
        {
        }

        public BrowserTabUserControl(string url, int width = 0, int height = 0) : this(url, width, height, "")
        {
        }

        public BrowserTabUserControl(string url, int width, int height, string cache_path) : base(url, width, height, cache_path)
        {

        }


    }
}
