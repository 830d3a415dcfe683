namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// BaseBrowserUserControl
    /// </summary>
    public class BaseBrowserUserControl
    {
        /// <summary>
        /// Holds no state; it serves only as the enclosing type through which the two nested
        /// delegate types are named.
        /// </summary>
        public BaseBrowserUserControl()
        {
        }

        /// <summary>
        /// MessageChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="msg"></param>
        public delegate void NewMessageHandler(object sender, string msg);

        /// <summary>
        /// ProgressChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="progress"></param>
        public delegate void WebBrowserProgressHandler(object sender, double progress);
    }
}
