// Stand-in for the WebView2 browser runtime's Windows Forms control (Microsoft.Web.WebView2.WinForms),
// with only the members WebView2Control calls. It draws nothing; its CoreWebView2 does the loading.
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;
        private Task _initialization;
        private const int BrowserStartTime = 100;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public bool AllowExternalDrop { get; set; } = true;

        public double ZoomFactor { get; set; } = 1;

        public bool CanGoBack => CoreWebView2?.CanGoBack == true;

        public bool CanGoForward => CoreWebView2?.CanGoForward == true;

        /// <summary>
        /// The page's URL; setting it navigates once the CoreWebView2 is there.
        /// </summary>
        public Uri Source
        {
            get => CoreWebView2 != null && CoreWebView2.Source != "about:blank" ? new Uri(CoreWebView2.Source) : _source;
            // Setting Source here only stores the URI until the core exists and fails with
            // NullReferenceException on null. The WebView2 control itself starts initialization
            // when Source is set and throws ArgumentNullException for null.
            set
            {
                _source = value;
                CoreWebView2?.Navigate(value.AbsoluteUri);
            }
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Makes the CoreWebView2 once; it and CoreWebView2InitializationCompleted come on the calling
        /// thread's context once the browser process has started, which takes a moment, as with the
        /// runtime.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            // The environment and controller options are ignored here. The WebView2 control throws
            // InvalidOperationException when a later call passes a different environment.
            if (_initialization != null)
                return _initialization;
            var done = new TaskCompletionSource<bool>();
            _initialization = done.Task;
            var ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Delay(BrowserStartTime).ContinueWith(__ => ui.Post(_ =>
            {
                try
                {
                    var core = new CoreWebView2(this);
                    core.NavigationStarting += (sender, e) => NavigationStarting?.Invoke(this, e);
                    core.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
                    CoreWebView2 = core;
                    CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(ex));
                    done.SetException(ex);
                }
            }, null));
            return _initialization;
        }

        public Task<string> ExecuteScriptAsync(string script) =>
            CoreWebView2?.ExecuteScriptAsync(script) ?? throw new InvalidOperationException("The CoreWebView2 is not ready.");

        public void GoBack() => CoreWebView2?.GoBack();

        public void GoForward() => CoreWebView2?.GoForward();

        public void Reload() => CoreWebView2?.Reload();

        public void Stop() => CoreWebView2?.Stop();

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }
}
