using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using quameVik.CoreCefSharp;

namespace quameVik.Tests
{
    /// <summary>
    /// One UI thread for every browser test: the library's setup binds its events to the thread that
    /// made the first control. Each test puts its own tbWebBrowser on a form there.
    /// </summary>
    public static class UiThread
    {
        private static readonly Form Main;
        public static readonly Thread Thread;

        static UiThread()
        {
            var ready = new ManualResetEvent(false);
            Form main = null;
            Thread = new Thread(() =>
            {
                main = new Form { ShowInTaskbar = false };
                main.Load += (s, e) => ready.Set();
                Application.Run(main);
            }) { IsBackground = true };
            Thread.SetApartmentState(ApartmentState.STA);
            CefSharpSetting.LogFolder = Temp.Folder();
            Thread.Start();
            ready.WaitOne();
            Main = main;
        }

        public static T Invoke<T>(Func<T> func) => (T)Main.Invoke(func);

        public static void Invoke(Action action) => Main.Invoke(action);
    }

    /// <summary>
    /// A tbWebBrowser docked in a shown form, with its events written down as they arrive.
    /// </summary>
    public sealed class BrowserOnForm : IDisposable
    {
        private readonly List<string> _events = new List<string>();
        public readonly Form Form;
        public readonly tbWebBrowser Browser;
        public bool AllOnUiThread = true;

        public BrowserOnForm()
        {
            // Under Mono, BeginInvoke on the controls of a newly shown form is now and then lost for good;
            // the control's navigations go through it, so a form that drops a first call is replaced.
            for (int attempt = 0; ; attempt++)
            {
                Browser = UiThread.Invoke(() =>
                {
                    var form = new Form();
                    var browser = new tbWebBrowser();
                    form.Controls.Add(browser);
                    form.Show();
                    return browser;
                });
                Form = (Form)UiThread.Invoke(() => Browser.Parent);
                var arrived = new ManualResetEvent(false);
                Task.Run(() => Browser.BeginInvoke(new Action(() => arrived.Set())));
                if (arrived.WaitOne(2000) || attempt == 3)
                    break;
                UiThread.Invoke(() => Form.Close());
            }
            Browser.Navigating += (s, e) => Add($"Navigating {e.Url}");
            Browser.LoadingStateChanged += (s, e) => Add($"LoadingStateChanged {e.IsLoading}");
            Browser.ChangedProgress += (s, p) => Add($"ChangedProgress {p}");
            Browser.OnDocumentAvailableMainFrame += (s, e) => Add("OnDocumentAvailableMainFrame");
            Browser.Navigated += (s, e) => Add($"Navigated {e.Url} {e.HttpStatusCode} back={e.CanGoBack} forward={e.CanGoForward}");
            Browser.NavigateError += (s, e) => Add($"NavigateError {e.ErrorCode} {e.ErrorText} {e.FailedUrl}");
            Browser.NewMessage += (s, msg) => Add($"NewMessage {msg}");
        }

        public void Add(string text)
        {
            lock (_events)
            {
                AllOnUiThread &= Thread.CurrentThread == UiThread.Thread;
                _events.Add(text);
            }
        }

        public List<string> Events
        {
            get { lock (_events) return _events.ToList(); }
        }

        public void Clear()
        {
            lock (_events) _events.Clear();
        }

        /// <summary>Waits for an event starting with the text, and for the UI thread to finish what it has queued.</summary>
        public string WaitFor(string start, int milliseconds = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                var found = Events.FirstOrDefault(e => e.StartsWith(start, StringComparison.Ordinal));
                if (found != null)
                {
                    UiThread.Invoke(() => Application.DoEvents());
                    return found;
                }
                if (DateTime.Now > until)
                    throw new TimeoutException($"no event '{start}' in: {string.Join(" | ", Events)}");
                Thread.Sleep(20);
            }
        }

        public void Navigate(string url) => UiThread.Invoke(() => Browser.Navigate(url));

        public void Dispose() => UiThread.Invoke(() => Form.Close());
    }

    /// <summary>
    /// A small HTTP server on the loopback address: each path answers its page, "/slow" after a pause.
    /// </summary>
    public sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Root;
        public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();

        public PageServer()
        {
            var port = new Random().Next(20000, 60000);
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url.AbsolutePath;
                if (path == "/slow") await Task.Delay(3000);
                var found = Pages.TryGetValue(path, out var page);
                var body = System.Text.Encoding.UTF8.GetBytes(found ? page : "<html>missing</html>");
                context.Response.StatusCode = found || path == "/slow" ? 200 : 404;
                try
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose() => _listener.Close();
    }

    internal static class Pages
    {
        public static string File(string html)
        {
            var path = Path.Combine(Temp.Folder(), "page.html");
            System.IO.File.WriteAllText(path, html);
            return new Uri(path).AbsoluteUri;
        }
    }
}
