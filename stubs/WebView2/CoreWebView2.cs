// Stand-in for the WebView2 browser runtime's CoreWebView2: it loads documents for real (file: and
// http: URLs) and raises the navigation events a browser would, on the UI thread and after the call
// that started them has returned, one navigation after another. It keeps the history for back, forward
// and reload. It runs no script: ExecuteScriptAsync answers "null", as WebView2 does for a script with
// no result, and keeps the scripts it was given in Scripts. Host objects are kept by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly object _sender;
        private readonly SynchronizationContext _ui;
        private readonly List<string> _history = new List<string>();
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
        private readonly List<string> _documentCreatedScripts = new List<string>();
        private Task _navigations = Task.CompletedTask;
        private int _index = -1;
        private ulong _lastNavigationId;
        private ulong _stoppedUpTo;

        internal CoreWebView2(object sender)
        {
            _sender = sender;
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        /// <summary>The scripts the page was given, in order; none of them is run.</summary>
        public List<string> Scripts { get; } = new List<string>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public string Source => _index >= 0 ? _history[_index] : "about:blank";
        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index < _history.Count - 1;
        /// <summary>
        /// This stub gives the host process's own id, unlike WebView2, where the browser runs in a
        /// process of its own.
        /// </summary>
        public uint BrowserProcessId => (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        public bool IsSuspended { get; private set; }

        /// <summary>
        /// These two events are internal in this stub, unlike WebView2, where they are public.
        /// </summary>
        internal event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        internal event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> FrameNavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;

        public void Navigate(string uri) => Enqueue(uri, 0);

        public void GoBack()
        {
            if (CanGoBack) Enqueue(null, -1);
        }

        public void GoForward()
        {
            if (CanGoForward) Enqueue(null, 1);
        }

        public void Reload()
        {
            if (_index >= 0) Enqueue(null, 0);
        }

        /// <summary>Cancels the navigations started so far that have not completed.</summary>
        public void Stop() => _stoppedUpTo = _lastNavigationId;

        /// <summary>
        /// This stub only sets IsSuspended and always reports success, unlike WebView2, which
        /// suspends the renderer and does not always succeed.
        /// </summary>
        public Task<bool> TrySuspendAsync()
        {
            IsSuspended = true;
            return Task.FromResult(true);
        }

        public void Resume() => IsSuspended = false;

        /// <summary>
        /// This does nothing in this stub, unlike WebView2, which opens the browser's task manager.
        /// </summary>
        public void OpenTaskManagerWindow()
        {
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (Scripts) Scripts.Add(javaScript);
            return Task.FromResult("null");
        }

        public async Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript) =>
            new CoreWebView2ExecuteScriptResult { Succeeded = true, ResultAsJson = await ExecuteScriptAsync(javaScript) };

        /// <summary>
        /// This stub returns the script text itself as the id, unlike WebView2, which returns a
        /// generated id. The script is never run. Removing it takes that same text.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentCreatedScripts.Add(javaScript);
            return Task.FromResult(javaScript);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) => _documentCreatedScripts.Remove(id);

        /// <summary>
        /// Objects are stored by name in this stub but are never reachable from script, unlike
        /// WebView2.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject) => _hostObjects[name] = rawObject;

        public void RemoveHostObjectFromScript(string name) => _hostObjects.Remove(name);

        /// <summary>
        /// This stub answers an empty JSON object without running the method, unlike WebView2,
        /// which returns the method's result.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

        /// <summary>
        /// Each call gives a new receiver whose event is never raised, unlike WebView2, which
        /// raises it for the named protocol event.
        /// </summary>
        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) =>
            new CoreWebView2DevToolsProtocolEventReceiver();

        /// <summary>
        /// A new URI (a move of 0 with no URI reloads; -1 and 1 go back and forward) queued after the
        /// navigations before it.
        /// </summary>
        private void Enqueue(string uri, int move)
        {
            ulong id = ++_lastNavigationId;
            lock (_history)
                _navigations = _navigations.ContinueWith(_ => RunNavigation(id, uri, move)).Unwrap();
        }

        private Task OnUi(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            _ui.Post(_ =>
            {
                try { action(); }
                finally { done.SetResult(true); }
            }, null);
            return done.Task;
        }

        private async Task RunNavigation(ulong id, string uri, int move)
        {
            try
            {
                CoreWebView2NavigationStartingEventArgs starting = null;
                await OnUi(() =>
                {
                    uri = uri ?? _history[_index + move];
                    starting = new CoreWebView2NavigationStartingEventArgs(uri, id, false);
                    NavigationStarting?.Invoke(_sender, starting);
                    if (starting.Cancel || id <= _stoppedUpTo)
                        return;
                    if (move != 0) _index += move;
                    else if (_index < 0 || _history[_index] != uri)
                    {
                        _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                        _history.Add(uri);
                        _index++;
                    }
                });
                if (starting.Cancel || id <= _stoppedUpTo)
                {
                    await OnUi(() => NavigationCompleted?.Invoke(_sender, new CoreWebView2NavigationCompletedEventArgs(id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled)));
                    return;
                }

                var page = await Task.Run(() => Load(uri));
                await OnUi(() =>
                {
                    if (id <= _stoppedUpTo)
                        page = new Page { Error = CoreWebView2WebErrorStatus.OperationCanceled };
                    if (page.Error == null)
                    {
                        ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs(id));
                        DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs(id));
                        // This stub finds iframes with a pattern and loads none of them. A frame
                        // counts as loaded when its scheme is http, https, file, about or data.
                        // WebView2 loads each frame.
                        foreach (var frame in Frames(uri, page.Html))
                        {
                            var frameStarting = new CoreWebView2NavigationStartingEventArgs(frame, ++_lastNavigationId, false);
                            FrameNavigationStarting?.Invoke(this, frameStarting);
                            bool loads = !frameStarting.Cancel && Regex.IsMatch(frame, "^(https?|file|about|data):", RegexOptions.IgnoreCase);
                            FrameNavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(frameStarting.NavigationId, loads, 0,
                                loads ? CoreWebView2WebErrorStatus.Unknown : frameStarting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.UnexpectedError));
                        }
                    }
                    NavigationCompleted?.Invoke(_sender, new CoreWebView2NavigationCompletedEventArgs(id, page.Error == null, page.Status,
                        page.Error ?? CoreWebView2WebErrorStatus.Unknown));
                });
            }
            catch (Exception)
            {
            }
        }

        private class Page
        {
            public string Html = "";
            public int Status;
            public CoreWebView2WebErrorStatus? Error;
        }

        /// <summary>
        /// Loads the document. Any HTTP answer is a loaded page with its status; a failure to get one
        /// gives the web error status that fits it.
        /// </summary>
        private static Page Load(string uri)
        {
            try
            {
                if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    return new Page();
                var target = new Uri(uri);
                if (target.IsFile)
                    return new Page { Html = File.ReadAllText(target.LocalPath) };
                if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
                    return new Page { Error = CoreWebView2WebErrorStatus.UnexpectedError };
                var request = (HttpWebRequest)WebRequest.Create(target);
                request.Timeout = 30000;
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
                {
                    response = errorResponse;
                }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return new Page { Html = reader.ReadToEnd(), Status = (int)response.StatusCode };
            }
            catch (WebException ex)
            {
                switch (ex.Status)
                {
                    case WebExceptionStatus.ConnectFailure: return new Page { Error = CoreWebView2WebErrorStatus.CannotConnect };
                    case WebExceptionStatus.NameResolutionFailure: return new Page { Error = CoreWebView2WebErrorStatus.HostNameNotResolved };
                    case WebExceptionStatus.Timeout: return new Page { Error = CoreWebView2WebErrorStatus.Timeout };
                    case WebExceptionStatus.ConnectionClosed: return new Page { Error = CoreWebView2WebErrorStatus.ConnectionAborted };
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure: return new Page { Error = CoreWebView2WebErrorStatus.ConnectionReset };
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure: return new Page { Error = CoreWebView2WebErrorStatus.CertificateIsInvalid };
                    default: return new Page { Error = CoreWebView2WebErrorStatus.UnexpectedError };
                }
            }
            catch (Exception)
            {
                return new Page { Error = CoreWebView2WebErrorStatus.UnexpectedError };
            }
        }

        /// <summary>The iframes' src URLs, resolved against the page.</summary>
        private static IEnumerable<string> Frames(string page, string html)
        {
            foreach (Match match in Regex.Matches(html ?? "", "<iframe\\b[^>]*?\\bsrc\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase))
            {
                string src = WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value);
                if (Regex.IsMatch(src, "^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase))
                    yield return src;
                else if (Uri.TryCreate(new Uri(page), src, out var resolved))
                    yield return resolved.AbsoluteUri;
            }
        }
    }
}
