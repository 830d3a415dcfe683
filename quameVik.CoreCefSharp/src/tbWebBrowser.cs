/*
 * Wraps WebView2Control with a default size of 200 by 200 and reads CefSharpSetting.IsInitialized
 * on construction, discarding the value.
 */
namespace quameVik.CoreCefSharp
{
    public class tbWebBrowser : WebView2Control
    {
        public tbWebBrowser(
            string url = "",
            int width = 200,
            int height = 200,
            string cache_path = "") : base(url, width, height, cache_path)
        {
            _ = CefSharpSetting.IsInitialized;
        }


    }
}
