/*
 * Exposes a COM-visible object whose two message methods forward a string to the WebView2Control
 * given at construction. When it is built with the parameterless constructor, the control
 * reference is null and both methods do nothing.
 */
using System.Runtime.InteropServices;

namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// js
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class BindingJsObject
    {
        public BindingJsObject()
        {

        }

        public BindingJsObject(WebView2Control web)
        {
            _webview = web;
        }

        public string Name { get; set; }

        private readonly WebView2Control _webview;

        /// <summary>
        /// tbWebBrowser javascript
        /// </summary>
        /// <param name="message"></param>
        public void SendMessage(string message)
        {
            _webview?.OnSendMessage(message);
        }

        /// <summary>
        /// Same forwarding as SendMessage, under a second name.
        /// </summary>
        public void SendMessage_(string message)
        {
            _webview?.OnSendMessage(message);
        }
    }
}
