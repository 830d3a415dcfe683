/*
 * Hosts a WinForms WebView2 browser inside a custom Control and turns its browser events into this
 * library's own navigation, loading-state, progress, error and message events. The constructor
 * starts building one CoreWebView2 environment shared by every instance, takes a lazily created
 * WebView2 and adds it as a child. InitializeAsync then ensures the CoreWebView2, applies
 * settings, wires events and loads the stored start URL. Scripts injected into each page post
 * mouse, drag and double-click messages back through WebMessageReceived, and ClickDocument raises
 * them as .NET events. Process failures, power resume and cache read errors lead to either a
 * reload of the current URL or a full rebuild of the WebView2.
 */
using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Interop;
using quameVik.CoreCefSharp.Json;
using quameVik.CoreCefSharp.Logger;
using quameVik.CoreCefSharp.Menu;
using quameVik.CoreCefSharp.Properties;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace quameVik.CoreCefSharp {
    public class WebView2Control : Control {
        /// <summary>
        /// Static, so shared by every instance: the container name OnParentChanged saw last. When a
        /// control is placed under a differently named container, OnParentChanged calls Refresh and
        /// records the new name here.
        /// </summary>
        private static string _parentName = string.Empty;
        /// <summary>
        /// Static task for the single shared CoreWebView2Environment. The first instance creates it
        /// and later instances await the same task, so the switch string built by the first
        /// instance applies to all of them. Nothing in this class sets it back to null.
        /// </summary>
        private static Task<CoreWebView2Environment> _envTask = null;
        /// <summary>
        /// Static map from page URL to saved vertical scroll position, shared by all instances.
        /// Navigate, Forward and Reload store 0 and OnMouseDownWebView2 stores the scroll at a
        /// mouse-down. Navigation completion reads the value back when _scrollBack is set.
        /// </summary>
        private static Dictionary<string, int> _historyPosition = new Dictionary<string, int>();

        /// <summary>
        /// Set true on system suspend and read on resume. OnLoadingStateChanged also overwrites it
        /// with the loading flag, so a load that finishes after suspend clears it and the resume
        /// branch then does nothing.
        /// </summary>
        private bool _isPowerChanged;
        private Microsoft.Win32.PowerModeChangedEventHandler _powerModeChanged;
        /// <summary>
        /// Edge length in pixels of the square loading picture, also used to centre it.
        /// </summary>
        private const int CNST_SIZE = 16;
        private PictureBox _picLoading;
        private bool _IsParentForm;
        /// <summary>
        /// One limit of 3 that is shared by three counters: EnsureCoreWebView2Async attempts,
        /// consecutive redirects before a navigation is cancelled, and automatic reloads after
        /// Unknown or ServerUnreachable errors.
        /// </summary>
        private const int MaxRetryCount = 3;
        internal WebView2 _webView;
        internal CoreWebView2 _coreWeb;
        /// <summary>
        /// Started in InitializeWebView2 and stopped at the end of each main-frame completion.
        /// While it is stopped, ElapsedTicks returns 0.
        /// </summary>
        private Stopwatch _stopwatch;
        /// <summary>
        /// Tick count at the last logged milestone. Each timing log prints ElapsedTicks minus this
        /// value and then advances it, so every log shows the time since the previous step.
        /// </summary>
        private long _elapsedTicked;
        private bool _isDisposed;
        /// <summary>
        /// True while the current main-frame navigation targets one of the custom schemes checked
        /// in OnNavigatingStarting. A failed completion of such a navigation is then not reported
        /// through NavigateError.
        /// </summary>
        private bool _isGarrovikProtcol;
        /// <summary>
        /// Set once InitializeCoreWebView2Setting has applied settings. InitializeAsync then only
        /// re-reads the CoreWebView2 reference. ReInitializeWebView2 clears it so the new view gets
        /// its settings applied again.
        /// </summary>
        private bool _InitializedCoreWebView2;
        private bool _enabledContextMenu;
        /// <summary>
        /// True only after Back actually went back. Completion handlers then scroll to the position
        /// saved for the page being returned to. Forward, Reload and an untriggered Navigate clear
        /// it.
        /// </summary>
        private bool _scrollBack;
        /// <summary>
        /// Set by OnSendMessage when a page message contains "triggerNavigating". While it is true,
        /// Navigate keeps the saved scroll of its target and leaves _scrollBack alone. Back clears
        /// it.
        /// </summary>
        private bool _triggerNavigating;
        private bool _isDropFile;
        private bool _isFileProtocol;
        /// <summary>
        /// Starts signalled. NavigateAsync resets it and blocks a pool thread on it, and
        /// OnNavigatedCompleted sets it, so that wait lasts for exactly one main-frame navigation.
        /// </summary>
        private readonly AutoResetEvent _webView2AsyncWait;
        private CoreWebView2Environment _webView2Environment;
        /// <summary>
        /// Maps a context-menu command ID to the repository entry whose Key and Value are passed to
        /// TryCallMethodAsync. The map exists only when the custom context menu was enabled at
        /// initialization.
        /// </summary>
        private Dictionary<int, KeyValuePair<string, object>> _menuMethods;
        private OrderedConcurrentDictionary<string, string> _historyJavaScripts;
        /// <summary>
        /// Count of consecutive redirects. A non-redirected navigation start resets it to 0.
        /// </summary>
        private int _redirectCount;
        /// <summary>
        /// Automatic reloads made since the last successful main-frame completion. A success resets
        /// it to 0.
        /// </summary>
        private int _reloadCount;
        /// <summary>
        /// ID of the script InitializeAsync registers to run on every new document.
        /// DisposeCoreWebEvent uses it to remove that script.
        /// </summary>
        private string _documentCreatedScriptId = string.Empty;
        /// <summary>
        /// Guarded by _syncLock together with _isInitializing, so that only one InitializeAsync
        /// pass proceeds at a time and none runs after a success.
        /// </summary>
        private bool _isInitialized;
        private bool _isInitializing;

        /// <summary>
        /// Raised on the UI task factory with the raw text of custom-scheme messages from frames.
        /// OnSendMessage raises it.
        /// </summary>
        public event BaseBrowserUserControl.NewMessageHandler NewMessage;
        public event EventHandler<WebBrowserDocumentCompletedEventArgs> DocumentCompleted;

        public event EventHandler<DocumentEventArgs> MouseDownDocument;
        public event EventHandler<DocumentEventArgs> DragOverDocument;

        public event EventHandler<DragEventArgs> DragEnter;
        public event EventHandler<DragEventArgs> DragDrop;
        public event EventHandler<DragEventArgs> DragOver;
        public event EventHandler DoubleClick;

        /// <summary>
        /// Internal counterpart of MouseDownDocument. OnInitializationCompleted attaches
        /// OnMouseDownWebView2 to it to record scroll positions.
        /// </summary>
        internal event EventHandler<DocumentEventArgs> MouseDownWebView2;

        /// <summary>
        /// Setting AllowDrop also sets AllowExternalDrop on the inner WebView2, so both drop flags
        /// change together. Either flag makes the page scripts install drag listeners.
        /// </summary>
        public override bool AllowDrop {
            get {
                return base.AllowDrop;
            }

            set {
                base.AllowDrop = value;
                AllowWebBrowserDrop = value;
            }
        }

        /// <summary>
        /// When true, each new document gets a mousedown listener that posts coordinates to the
        /// host.
        /// </summary>
        public bool AllowMouseDown { get; set; }

        /// <summary>
        /// Builds one script from the mousedown listener (when AllowMouseDown is set) and the drag
        /// listeners (when either drop flag is set), runs it in the current page and then raises
        /// DocumentCompleted with the WebView2 Source. OnContentLoading calls it for each new
        /// document, so the listeners are attached once per page load. With no flags set, no script
        /// runs but the event is still raised.
        /// </summary>
        internal async void OnBrowserDocumentCompleted() {
            string script = string.Empty;
            if (AllowMouseDown)
                script = @"(function() {
                document.addEventListener('mousedown', event => {              
                    window.chrome.webview.postMessage({
                        type: 'MouseDown',
                        x: event.clientX,
                        y: event.clientY
                    }, {passive: true});                    
                })})();";
            // The drag listeners call preventDefault on dragenter and dragover, which is what lets
            // the browser fire a drop event on the page. The drop message carries only file names,
            // read from dataTransfer.files, together with the drop coordinates.
            if (AllowDrop || AllowWebBrowserDrop)
                script += @"
(function() {
                document.addEventListener('dragenter', event => {
                    event.preventDefault();
                     window.chrome.webview.postMessage({
                        type: 'DragEnter',
                        x: event.clientX,
                        y: event.clientY
                    });
                });

                document.addEventListener('dragover', event => {
                    event.preventDefault();
                    window.chrome.webview.postMessage({
                        type: 'DragOver',
                        x: event.clientX,
                        y: event.clientY
                    });
                });

                document.addEventListener('drop', async event => {
                    event.preventDefault();
                    var files = event.dataTransfer.files;  
                    var fileList = [];
                    for (var i = 0; i < files.length; i++) {
                        fileList.push(files[i].name);
                    }
                    window.chrome.webview.postMessage({
                        type: 'DragDrop',
                        x: event.clientX,
                        y: event.clientY,
                        FileList: fileList
                    });
                })})();";

            // Skips the script call when neither listener was needed. DocumentCompleted below is
            // raised either way.
            if (!script.IsEmpty())
                await _coreWeb.ExecuteScriptAsync(script);

            // Source may be null before the first navigation. The null-conditional then passes a
            // null URL into the event arguments.
            DocumentCompleted?.Invoke(this, new WebBrowserDocumentCompletedEventArgs(_webView?.Source));
        }

        /// <summary>
        /// Dispatches the JSON messages posted by the injected scripts. The "type" field chooses
        /// which event is raised, and x and y are read for every type. A message without a type, an
        /// unknown type or an unparsable message raises nothing. Exceptions from parsing or from
        /// handlers are logged and swallowed.
        /// </summary>
        internal void ClickDocument(string source, string msg) {
            if (msg.IsEmpty())
                return;
            try {
                JsonObject jsCfg = JsonParser.ParseString(msg);
                if (jsCfg != null) {
                    string type = jsCfg.ConvertJsonString("type");
                    if (!type.IsEmpty()) {
                        // Coordinates are client-area (viewport) positions taken from the DOM
                        // event, not screen positions.
                        jsCfg.ConvertJsonValue("x", out int X);
                        jsCfg.ConvertJsonValue("y", out int Y);

                        // MouseDown raises both the public MouseDownDocument and the internal
                        // MouseDownWebView2, with the message's source URL as Contents.
                        // OnMouseDownWebView2 uses that URL as the key for the saved scroll.
                        if (type.EqualsIgnoreCase("MouseDown")) {
                            LogContext.Log("MouseDown:" + msg, nameof(ClickDocument));

                            DocumentEventArgs doc = new DocumentEventArgs() {
                                EventType = type,
                                X = X,
                                Y = Y,
                                Contents = source
                            };

                            MouseDownDocument?.Invoke(this, doc);
                            MouseDownWebView2?.Invoke(this, doc);
                        } else if (type.EqualsIgnoreCase("DragEnter") || type.EqualsIgnoreCase("DragOver")) {
                            // The key state is 0 and the current effect is None for all three
                            // synthesized drag events.
                            IDataObject dataObject = new DataObject(DataFormats.FileDrop, type);
                            DragEventArgs drgevent = new DragEventArgs(dataObject,
                                                                       0,
                                                                       X, Y,
                                                                       DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link,
                                                                       DragDropEffects.None);
                            if (type.EqualsIgnoreCase("DragEnter")) {
                                if (IsDebugLog)
                                    LogContext.Log("DragEnter:" + msg, nameof(ClickDocument));

                                DragEnter?.Invoke(this, drgevent);
                            } else if (type.EqualsIgnoreCase("DragOver")) {
                                DocumentEventArgs doc = new DocumentEventArgs() {
                                    EventType = type,
                                    X = X,
                                    Y = Y
                                };
                                DragOverDocument?.Invoke(this, doc);
                                DragOver?.Invoke(this, drgevent);
                            }
                        } else if (type.EqualsIgnoreCase("DragDrop")) {
                            if (IsDebugLog)
                                LogContext.Log("DragDrop:" + msg, nameof(ClickDocument));

                            // FileList holds the names the page script collected. For example
                            // ["a.txt","b.png"] becomes a two-element FileDrop array. Each array
                            // item is read as a JsonString.
                            jsCfg.ConvertJsonValue("FileList", out JsonArray li);
                            List<string> files = new List<string>();
                            foreach (JsonString l in li) {
                                files.Add(l.Value);
                            }
                            IDataObject dataObject = new DataObject(DataFormats.FileDrop, files.ToArray());
                            DragEventArgs drgevent = new DragEventArgs(dataObject,
                                                                       0,
                                                                       X, Y,
                                                                       DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link,
                                                                       DragDropEffects.None);
                            DragDrop?.Invoke(this, drgevent);
                        } else if (type.EqualsIgnoreCase("DoubleClick")) {
                            // element is the tagName of the clicked target, for example "IMG". It
                            // is passed as Contents in DocumentEventArgs through the plain
                            // EventHandler DoubleClick.
                            string element = jsCfg.ConvertJsonString("element");
                            DocumentEventArgs doc = new DocumentEventArgs() {
                                EventType = type,
                                X = X,
                                Y = Y,
                                Contents = element
                            };
                            DoubleClick?.Invoke(this, doc);
                        }
                    }
                }
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(ClickDocument));
            }

        }

        /// <summary>
        /// Handles MouseDownWebView2: reads the page's scroll offsets and document extent, then
        /// saves scrollY under the message source URL. Navigation completion uses that value when
        /// Back later returns to the page.
        /// </summary>
        private void OnMouseDownWebView2(object sender, DocumentEventArgs e) {
            string script = @"(function() {
                                var body = document.body;
                                var html = document.documentElement;
                                var width = Math.max(body.scrollWidth, body.offsetWidth, html.clientWidth, html.scrollWidth, html.offsetWidth);
                                var height = Math.max(body.scrollHeight, body.offsetHeight, html.clientHeight, html.scrollHeight, html.offsetHeight);
                                return {
                                    scrollX: window.scrollX, 
                                    scrollY: window.scrollY,
                                    scrollWidth: width,
                                    scrollHeight: height
                                };
                            })();";

            // A local async void lets the event handler return at once while the script result is
            // awaited. Any failure, including a missing CoreWebView2, is swallowed.
            async void ReadScrollPosition() {
                try {
                    var result = await _coreWeb?.ExecuteScriptAsync(script);

                    JsonObject jsCfg = JsonParser.ParseString(result);
                    if (jsCfg != null) {
                        jsCfg.ConvertJsonValue("scrollY", out int currScrollPos);  //<0表示已经滚动到0了

                        // When the page is at the top, the click's viewport Y minus 15 is stored
                        // instead. For example, a mouse-down at y=215 on an unscrolled page stores
                        // 200, so Back will later scroll there.
                        if (currScrollPos <= 0)
                            currScrollPos = e.Y - 15;

                        if (e.Contents != null) {
                            // The key is interned like the other keys of _historyPosition. A null
                            // Contents stores nothing.
                            string source = string.Intern(e.Contents.ToString());

                            _ = _historyPosition?.AddValue(source, currScrollPos);
                        }

                        LogContext.Log($"Internal Result:{result}, ({e.X}, {e.Y}), ScrollPosition={currScrollPos}", "InternalExecuteScript", false);
                    }
                } catch {

                }
            }
            ReadScrollPosition();
        }

        /// <summary>
        /// Adds a dblclick listener that posts type DoubleClick with the coordinates and the
        /// target's tag name. OnContentLoading calls it only when DoubleClick has subscribers.
        /// </summary>
        internal async void InjectJsDoubleClickEvent() {
            const string script = @"(function() {
                document.addEventListener('dblclick', function(event) {
                    window.chrome.webview.postMessage({
                        type: 'DoubleClick',
                        x: event.clientX,
                        y: event.clientY,
                        element: event.target.tagName
                    });
                })})();";
            if (!script.IsEmpty())
                await _coreWeb.ExecuteScriptAsync(script);
        }

        public event EventHandler<string> GotDocumentElement;
        /// <summary>
        /// Runs a script and strips the JSON string quoting before raising GotDocumentElement. For
        /// example, a result of "abc" in quotes becomes abc, and two bare quotes become an empty
        /// string, which is still raised. A null result, from a missing CoreWebView2, raises
        /// nothing.
        /// </summary>
        private async void ExecuteHtmlBody(string script) {
            var result = _coreWeb == null ? null : await _coreWeb.ExecuteScriptAsync(script);
            if (!result.IsEmpty()) {
                try {
                    // TrimStart removes every leading quote, and LastIndexOf then finds the
                    // closing quote, which Substring cuts off. Escape sequences inside the string
                    // are left as they are.
                    result = result.TrimStart('"');
                    int nLast = result.LastIndexOf('"');
                    if (nLast > 0) {
                        result = result.Substring(0, nLast);
                    }
                } catch {

                }

                GotDocumentElement?.Invoke(this, result);
            }
        }

        // 通过类名查找元素
        public void GetInputElemByClassName(string tag) {
            // The class name is JavaScript-string-encoded because it is placed inside single
            // quotes in the script. The value of the first matching element arrives later through
            // GotDocumentElement, not as a return value.
            try {
                if (_webView != null && !_webView.IsDisposed) {
                    string script = "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "');if (elm) { return elm[0].value;}; return '';})()";
                    ExecuteHtmlBody(script);
                }
            } catch {

            }
        }

        /// <summary>
        /// Reads the value of the first input element on the page. The result is delivered through
        /// GotDocumentElement.
        /// </summary>
        public void GetInputElemByTagName() {
            try {
                if (_webView != null && !_webView.IsDisposed) {
                    const string script = @"(function(){ var elm = document.getElementsByTagName('input');if (elm) { return elm[0].value;}; return '';})()";
                    ExecuteHtmlBody(script);
                }
            } catch {

            }
        }

        /// <summary>
        /// Reads the innerText of the first element with the class. As with the other getters, the
        /// result is raised through GotDocumentElement.
        /// </summary>
        public void GetElemInnerTextByClassName(string tag) {
            try {
                if (_webView != null && !_webView.IsDisposed) {
                    string script = "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "');if (elm) { return elm[0].innerText;}; return '';})()";
                    ExecuteHtmlBody(script);
                }
            } catch {

            }
        }

        /// <summary>
        /// Writes the encoded value into the first input element without waiting. No result or
        /// event comes back.
        /// </summary>
        public void SetInputElemByTagName(string value) {
            try {
                if (_webView != null && !_webView.IsDisposed) {
                    string script = "(function(){ var elm = document.getElementsByTagName('input'); if (elm) { elm[0].value = '" + System.Web.HttpUtility.JavaScriptStringEncode(value) + "'; };})()";
                    _ = _coreWeb?.ExecuteScriptAsync(script);
                }
            } catch {

            }
        }

        /// <summary>
        /// Both the class name and the value are encoded for single-quoted JavaScript strings. The
        /// write is fire-and-forget.
        /// </summary>
        public void SetInputElemByClassName(string tag, string value) {
            try {
                if (_webView != null && !_webView.IsDisposed) {
                    string script = "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "'); if (elm) { elm[0].value = '" + System.Web.HttpUtility.JavaScriptStringEncode(value) + "'; };})()";
                    _ = _coreWeb?.ExecuteScriptAsync(script);
                }
            } catch {

            }
        }

        /// <summary>
        /// Sets innerText of the first element with the class without waiting for completion.
        /// </summary>
        public void SetElemInnerTextByClassName(string tag, string value) {
            try {
                if (_webView != null && !_webView.IsDisposed) {
                    string script = "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "'); if (elm) { elm[0].innerText = '" + System.Web.HttpUtility.JavaScriptStringEncode(value) + "'; };})()";
                    _ = _coreWeb?.ExecuteScriptAsync(script);
                }
            } catch {

            }
        }

        /// <summary>
        /// Builds the hidden, white-backed loading picture. AddControl adds it as a child, and
        /// SendImageToBackOrFront shows or hides it. It is created only in the constructor, so once
        /// ShowLoadingWait=false has disposed it, it does not come back.
        /// </summary>
        private void InitialLoadingGif() {
            try {
                _picLoading = new PictureBox();
                _picLoading.BeginInit();
                _picLoading.BackgroundImageLayout = ImageLayout.Stretch;
                _picLoading.Image = Resources.loading_16;
                _picLoading.Size = new Size(CNST_SIZE, CNST_SIZE);
                // Centred in the current size: an 800×600 control places it at (392, 292).
                // OnSizeChanged recentres it later.
                _picLoading.Location = new Point((Width - CNST_SIZE) / 2, (Height - CNST_SIZE) / 2);
                _picLoading.TabStop = false;
                _picLoading.TabIndex = 1;
                _picLoading.Visible = false;
                _picLoading.BackColor = Color.White;
                _picLoading.EndInit();
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(InitialLoadingGif));
            }
        }

        /// <summary>
        /// Adds the loading picture and then the WebView2 as children, with drawing suspended on
        /// both handles. The finally block turns drawing back on and resumes layout even when
        /// adding fails. Reading Handle here creates the window handles if they do not exist yet.
        /// </summary>
        private void AddControl() {
            SuspendLayout();
            // This Redraw(false) is matched by the Redraw(true) calls in finally, which run in
            // reverse order.
            NativeMethods.Redraw(Handle, false);
            try {
                NativeMethods.Redraw(_webView.Handle, false);
                _webView.BeginInit();

                // Creates this control's handle before the children are added to it.
                CreateControl();

                // Adding the picture before the WebView2 gives it a lower child index.
                // SendImageToBackOrFront later changes the z-order explicitly.
                _ = this.InvokeOnUiThreadIfRequired(() => {
                    if (_picLoading != null)
                        Controls.Add(_picLoading);

                    Controls.Add(_webView);
                });

                _webView.EndInit();

                if (CefSharpSetting.IsDebug)
                    LogContext.Log("Adding WebView2 to parent container", nameof(AddControl));
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(AddControl));
            } finally {
                NativeMethods.Redraw(_webView.Handle, true);
                NativeMethods.Redraw(Handle, true);
                ResumeLayout(true);
            }
        }

        private bool IsNetWorkAvailable() {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Subscribes one handler to the static SystemEvents.PowerModeChanged and keeps the
        /// delegate in _powerModeChanged, so Dispose can remove that same delegate. On suspend it
        /// tries to suspend and stops loading. On resume after a flagged suspend it either resumes
        /// and reloads, or waits for the network and rebuilds the WebView2.
        /// </summary>
        private void SetupPowerMonitoring() {
            Microsoft.Win32.SystemEvents.PowerModeChanged += _powerModeChanged = (s, e) => {
                bool bIsAvailable = false;
                if (e.Mode == Microsoft.Win32.PowerModes.Resume && _isPowerChanged) {
                    if (_coreWeb != null && !_coreWeb.IsSuspended) {
                        _coreWeb?.Resume();
                        _coreWeb?.Reload();
                        return;
                    } else {
                        // This branch runs when there is no CoreWebView2 or it still reports
                        // suspended. A UI-thread timer checks the network once a second, and only
                        // when it is available does it stop itself, clear the flag and call
                        // ReInitializeWebView2.
                        var timer = new System.Windows.Forms.Timer {
                            Interval = 1000
                        };
                        timer.Tick += (t, args) => {
                            bIsAvailable = IsNetWorkAvailable();
                            LogContext.Log($"NetWorkAvailable={bIsAvailable}, PowerModeChanged={_isPowerChanged} ", "1.SystemEvents.PowerModeChanged");
                            if (bIsAvailable) {
                                _isPowerChanged = false;
                                timer.Stop();

                                ReInitializeWebView2();
                            }
                        };
                        timer.Start();
                    }
                } else if (e.Mode == Microsoft.Win32.PowerModes.Suspend) {
                    _ = _coreWeb?.TrySuspendAsync();
                    _coreWeb?.Stop();
                    _isPowerChanged = true;
                }
                LogContext.Log($"PowerMode={e.Mode}, PowerModeChanged={_isPowerChanged}", "2.SystemEvents.PowerModeChanged");
            };
        }

        /// <summary>
        /// Acts only while the indicator is enabled and exists. true brings it to the front and
        /// shows it; false sends it back and hides it. Without AllowEmbedLoading, hiding also sets
        /// ShowLoadingWait=false, which disposes the picture, so in that case it appears for the
        /// first load only.
        /// </summary>
        private void SendImageToBackOrFront(bool bIsFront) {
            if (_bIsShowGif && _picLoading != null) {
                _ = this.InvokeOnUiThreadIfRequired(() => {
                    if (bIsFront)
                        _picLoading?.BringToFront();
                    else
                        _picLoading?.SendToBack();

                    _picLoading.Visible = bIsFront;
                });

                // This check runs outside the UI-thread call, so the indicator may be disposed
                // before the queued hide has run.
                if (!bIsFront && !AllowEmbedLoading) {
                    ShowLoadingWait = false;
                }
            }
        }

        /// <summary>
        /// Hides the main window of the browser process, if it has one. OnInitializationCompleted
        /// calls this only off Win7 and when logging is on or web security is disabled. With no
        /// CoreWebView2, the cast of a null ID throws, and the catch logs it.
        /// </summary>
        private void HideMsEdgeWebView2ExeWindows() {
            try {
                uint? browserProcessId = _coreWeb?.BrowserProcessId;
                // Casting uint? to int throws InvalidOperationException when there is no value,
                // which is caught below.
                int processId = (int)browserProcessId;
                if (CefSharpSetting.IsDebug)
                    LogContext.Log($"WebView2 ProcessId={processId}", nameof(HideMsEdgeWebView2ExeWindows));

                using (var renderProcess = Process.GetProcessById(processId)) {
                    IntPtr windowHandle = renderProcess.MainWindowHandle;
                    if (windowHandle != IntPtr.Zero) {
                        // 隐藏窗口
                        _ = NativeMethods.ShowWindow(windowHandle, (int)SW_State.SW_HIDE);
                    }
                }
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(HideMsEdgeWebView2ExeWindows));
            }
        }

        /// <summary>
        /// Updates Parent.Tag with the requested size, but only when Tag is already set.
        /// OnSizeChanged stores Parent.Size there, and this cast expects a Size.
        /// </summary>
        private void UpdateParentSize(Size value) {
            if (Parent != null && Parent.Tag != null)
                if (!((Size)Parent.Tag).Equals(value)) {
                    Parent.Tag = value;
                }
        }

        /// <summary>
        /// Copies this control's Size to the WebView2 unless the control is still at the 100×100
        /// default size.
        /// </summary>
        private void UpdateWebView2Size() {
            if (_webView != null)
                if (!Size.Equals(DefaultSize)) {
                    _webView.Size = Size;
                }
        }

        /// <summary>
        /// Runs both setters on the UI thread in order: the base property first, then its WebView2
        /// counterpart when one is supplied.
        /// </summary>
        private void UpdateWebView(Action setBaseProperty, Action setWebViewProperty) {
            _ = this.InvokeOnUiThreadIfRequired(() => {
                setBaseProperty.Invoke();
                setWebViewProperty?.Invoke();
            });
        }

        /// <summary>
        /// Stops the current load and navigates again to _preInitializeStartUrl on the UI thread.
        /// Unlike ReInitializeWebView2, this keeps the existing CoreWebView2.
        /// </summary>
        private void ReloadWebView2() {
            _ = this.InvokeOnUiThreadIfRequired(async () => {
                _coreWeb?.Stop();
                await NavigateAsync(_preInitializeStartUrl);
            });
        }

        /// <summary>
        /// Drops every subscriber of the loading-related events so none is called during or after
        /// disposal. Events such as NewMessage and the drag events keep their handlers.
        /// </summary>
        private void DisposeWebView2() {
            LoadingStateChanged = null;
            Navigated = null;
            NavigateError = null;
            Navigating = null;
            ChangedProgress = null;
            OnDocumentAvailableMainFrame = null;
            UncaughtError = null;
        }

        /// <summary>
        /// Rebuilds the WebView2 after the browser process exits or after power resume. It resets
        /// the init flags so InitializeAsync will run again, drops host objects, menu state, the
        /// shared scroll map (for every instance) and the stopwatch, then replaces the control. The
        /// new view copies the old name, accessible name, drop flag and zoom, reuses the cached
        /// environment, loads the stored URL and replays recorded file-page scripts.
        /// </summary>
        private async void ReInitializeWebView2() {
            DateTime dt = DateTime.Now;
            try {
                _isInitialized = false;
                _isInitializing = false;
                _isDisposed = false;
                _InitializedCoreWebView2 = false;
                // Host objects are removed before DisposeCoreWebEvent because RemoveRemoteObject
                // calls into _coreWeb, which DisposeCoreWebEvent sets to null.
                RemoveRemoteObject();
                _menuMethods?.Clear();
                _menuMethods = null;
                MenuObjectRepository?.UnRegister(MenuObjectRepository.RegisterMenuName);

                _historyPosition?.Clear();
                _stopwatch?.Stop();
                _stopwatch = null;

                // Nulling _coreWeb here is what lets InitializeAsync get past its "already has a
                // CoreWebView2" guard.
                DisposeCoreWebEvent();
                SuspendLayout();

                string webViewName = string.Empty;
                string accessibleName = string.Empty;
                bool allowExternalDrop = false;
                double zoomFactor = 1;
                if (_webView != null) {
                    webViewName = _webView.Name;
                    accessibleName = _webView.AccessibleName;
                    allowExternalDrop = _webView.AllowExternalDrop;
                    zoomFactor = _webView.ZoomFactor;

                    _webView?.Stop();
                    // 在Dispose前移除事件订阅
                    _webView.NavigationStarting -= OnNavigatingStarting;
                    _webView.NavigationCompleted -= OnNavigatedCompleted;
                    _webView.KeyDown -= OnWebViewKeyDown;
                    Controls.Remove(_webView);
                    _webView?.Dispose();
                    _webView = null;
                }

                // Unlike the hidden lazy instance, the replacement starts visible and fills
                // ClientRectangle. InitializeAsync re-subscribes its events through
                // InitialWebView2Events.
                _webView = new WebView2() {
                    Bounds = ClientRectangle,
                    Dock = DockStyle.Fill,
                    Visible = true,
                    AccessibleName = accessibleName,
                    Name = webViewName,
                    AllowExternalDrop = allowExternalDrop,
                    ZoomFactor = zoomFactor
                };
                Controls.Add(_webView);

                ResumeLayout();
                // Uses the URL from before the rebuild. Stopwatch-based timings log 0 from here
                // on, because _stopwatch was set to null above.
                await InitializeAsync(_preInitializeStartUrl);
                ReLoadFilePage();
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(ReloadWebView2));
            }

            LogContext.LogTimeDifference(dt, "ReloadWebView2()");
        }

        /// <summary>
        /// Replays the recorded scripts whose key starts with the current URL, in insertion order
        /// and 10 ms apart. Keys are URL + "---" + script, so a prefix match selects the scripts
        /// recorded on that page and on any URL that begins with it.
        /// </summary>
        private void ReLoadFilePage() {
            if (_historyJavaScripts != null && _historyJavaScripts.Count > 0) {
                _ = this.InvokeOnUiThreadIfRequired(async () => {
                    foreach (var doc in _historyJavaScripts.GetOrderedItems()) {
                        // Keys are matched against _preInitializeStartUrl as it is at replay time,
                        // not at the time they were recorded.
                        if (doc.Key.StartsWithIgnoreCase(_preInitializeStartUrl)) {
                            InvokeScript(doc.Value);

                            await Task.Delay(10);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Wraps the generated call in an IIFE with try/catch, so the page returns the call's
        /// value, {code: 200} when that value is falsy, or {error: message}. The call runs without
        /// being awaited. The returned string is the wrapped first-attempt script, because the
        /// local function assigns it before its first await. InvokeScript records that string.
        /// </summary>
        private string ExecuteScriptResult(string method, params object[] args) {
            const string prefix = @"(function(){
                                            try
                                            {
                                                const result =";
            const string suffix = @"return result || {code: 200}; // 添加默认返回值
                                            } 
                                            catch (e)
                                            {
                                                return {error: e.message};
                                            }
                                        })(); ";

            //获取JS方法执行语句
            string script = WebViewExtensions.GetScriptForJavascriptMethodWithArgs(method, args, false);

            // Both flags are captured by the local function. bIsTry limits the retry to one
            // attempt, so a call fails at most twice.
            bool bIsTry = false, bIsSucceeded = false;

            async void ExecuteScript() {
                CoreWebView2ExecuteScriptResult asyncScriptResult = null;
                try {
                    // The wrapping is applied again on each attempt to the freshly generated call
                    // text, so the retry is wrapped too.
                    script = prefix + script + suffix;
                    asyncScriptResult = await _coreWeb?.ExecuteScriptWithResultAsync(script);
                    bIsSucceeded = asyncScriptResult.Succeeded;
                } catch {
                    bIsSucceeded = false;
                }

                // On the first failure: UncaughtError is raised with the script exception's JSON
                // (null when the call itself threw), the details are logged, the call text is
                // regenerated with the third argument true, and the script runs once more.
                if (!bIsTry && !bIsSucceeded) {
                    bIsTry = true;

                    CoreWebView2ScriptException scriptException = asyncScriptResult?.Exception;
                    OnUncaughtError(_webView, new UncaughtEventArgs(scriptException?.ToJson, _preInitializeStartUrl));
                    LogContext.Log("ExecuteScript Exception Name:" + scriptException?.Name + "\n" +
                        "ExecuteScript Exception Message:" + scriptException?.Message + "\n" +
                        "ExecuteScript Exception Detail: " + scriptException?.ToJson + "\n" +
                        $"ExecuteScript Exception Location's LineNumber:{scriptException?.LineNumber}, ColumnNumber:{scriptException?.ColumnNumber}", nameof(ExecuteScriptResult), false);

                    //重新遍历参数，防止遇到同名问题
                    script = WebViewExtensions.GetScriptForJavascriptMethodWithArgs(method, args, true);
                    ExecuteScript();
                }
            }
            ExecuteScript();

            // Holds the wrapped first attempt; a retry may later replace the local variable, but
            // that happens after this return.
            return script;
        }

        /// <summary>
        /// Keeps the WebView2 bounds equal to the client area after a move. Bounds are assigned
        /// only when they differ.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e) {
            base.OnLocationChanged(e);
            if (_webView != null)
                if (!_webView.Bounds.Equals(ClientRectangle)) {
                    _webView.Bounds = ClientRectangle;
                }
        }

        /// <summary>
        /// Passes focus to the WebView2 so keystrokes reach the page. After Dispose has begun,
        /// focus is ignored, base handling included.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) {
            if (!_isDisposed) {
                base.OnGotFocus(e);
                _webView?.Focus();
            }
        }

        /// <summary>
        /// Runs when the control is reparented. It records whether the parent's base type is named
        /// Form, then sets KeepParentSize from ScrollBarsEnabled in that case. It also gives
        /// BodySize a 15×60 default when scroll bars are on, and refreshes when the container name
        /// differs from the last one recorded by any instance.
        /// </summary>
        protected override void OnParentChanged(EventArgs e) {
            if (Disposing)
                return;

            base.OnParentChanged(e);

            // Checks the parent's base type, not its own type, so a class derived directly from
            // Form counts as a Form parent.
            var parentType = Parent?.GetType();
            string typeName = parentType?.BaseType.Name;

            _IsParentForm = typeName.EqualsIgnoreCase("Form");
            if (!typeName.IsEmpty())
                LogContext.Log($"Parent:{parentType?.BaseType.FullName}, Parent Size:{Parent?.Size}, " +
                                $"BaseType.Name:{typeName}, Size:{Size}, WebView2 Size:{_webView?.Size}", nameof(OnParentChanged), false);

            // With a Form parent and scroll bars on, OnSizeChanged stops writing the control's
            // size back to the form.
            if (_IsParentForm)
                KeepParentSize = ScrollBarsEnabled;

            // BodySize is subtracted from the container size in OnSizeChanged, so the 15×60
            // default leaves 15 pixels of width and 60 of height outside the browser.
            if (ScrollBarsEnabled) {
                if (BodySize.IsEmpty)
                    BodySize = new Size(15, 60);
            }

            if (Parent == null)
                return;

            //兼容页面切换导致后面已经加载过页面无法加载的问题
            string parentName = Parent.Parent != null ? Parent.Parent.Name : Parent.Name;

            // The grandparent's name is used when there is one. Refresh calls OnSizeChanged, which
            // fits the control to that container.
            if (_parentName.IsEmpty() || !_parentName.EqualsIgnoreCase(parentName)) {
                Refresh();
                _parentName = Parent.Parent != null ? Parent.Parent.Name : Parent.Name;
            }
        }

        /// <summary>
        /// Sets _scrollBack only when there is history to go back to, so completion restores the
        /// saved scroll only for a real Back. It always clears _triggerNavigating.
        /// </summary>
        public void Back() {
            _scrollBack = _webView?.CanGoBack == true;
            if (_scrollBack)
                _webView?.GoBack();

            _triggerNavigating = false;
        }

        /// <summary>
        /// Stores 0 for the current page before leaving it and turns off scroll restore. A later
        /// Back to this page then scrolls to 0, which ScrollTo ignores, so the page stays at the
        /// top.
        /// </summary>
        public void Forward() {
            _scrollBack = false;
            var strSource = string.Intern(_webView?.Source?.AbsoluteUri ?? string.Empty);

            // The key is the empty string when there is no Source.
            _ = _historyPosition?.AddValue(strSource, 0);

            if (_webView?.CanGoForward == true)
                _webView?.GoForward();
        }

        /// <summary>
        /// Runs a raw script through a synchronous Invoke on the WebView2's thread. The result is
        /// discarded and, unlike the method overload, the script is not recorded for replay. Invoke
        /// fails when no handle exists yet, and the catch logs that.
        /// </summary>
        public void InvokeScript(string script) {
            try {
                LogContext.Log("script:" + script, nameof(InvokeScript), !IsDebugLog && !CefSharpSetting.IsDebug);

                // Invoke blocks the caller until the delegate has queued ExecuteScriptAsync; the
                // script result itself is not awaited.
                if (_webView != null && !_webView.IsDisposed)
                    _ = _webView.Invoke(new MethodInvoker(() => {
                        _coreWeb?.ExecuteScriptAsync(script);
                    }));
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(InvokeScript));
            }
        }

        /// <summary>
        /// Off Win7 the call goes through ExecuteScriptResult's try/catch wrapper; on Win7 it uses
        /// the extension's ExecuteScriptAsync. In both cases the resulting script text is stored
        /// for replay after a rebuild.
        /// </summary>
        public void InvokeScript(string method, params object[] args) {
            try {
                // Arguments are joined only for the log. For example, (1, "a") logs "1, a".
                string strArgs = args == null ? "" : string.Join(", ", args);
                LogContext.Log("method:" + method + ", Args:" + strArgs, nameof(InvokeScript), !IsDebugLog && !CefSharpSetting.IsDebug);

                if (_webView != null && !_webView.IsDisposed)
                    _ = _webView.Invoke(new MethodInvoker(() => {
                        string script = string.Empty;
                        if (!CefSharpSetting.IsWin7)
                            script = ExecuteScriptResult(method, args);
                        else
                            script = _webView.ExecuteScriptAsync(method, args);

                        if (_historyJavaScripts != null) {
                            var result = _preInitializeStartUrl + "---" + script;
                            _ = _historyJavaScripts.TryAdd(result, script);
                        }
                    }));
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(InvokeScript));
            }
        }

        /// <summary>
        /// Stores 0 for the current page and turns off scroll restore, so the page reloads from the
        /// top.
        /// </summary>
        public void Reload() {
            _scrollBack = false;
            string strSource = string.Intern(_webView?.Source?.AbsoluteUri ?? string.Empty);
            _ = _historyPosition?.AddValue(strSource, 0);

            _coreWeb?.Reload();
        }

        public void Stop() {
            _coreWeb?.Stop();
        }

        /// <summary>
        /// 在InitialCoreWebView2中执行导航默认导航太快跳转失败
        /// </summary>
        /// <param name="url"></param>
        private async void InitialAsyncWebView2(string url) {
            // Starts initialization only when no CoreWebView2 exists yet. InitializeAsync's own
            // guards also make repeated or concurrent calls return.
            if (_coreWeb == null) {
                LogContext.Log("Initializing CoreWebView2... Url:" + url, nameof(InitialAsyncWebView2));
                await InitializeAsync(url);
            }
        }

        /// <summary>
        /// Does nothing until the global settings are initialized or when the URL is empty. The
        /// formatted URL becomes the current URL, and initialization starts without waiting when
        /// needed. The method then waits for the main-frame navigation to complete; if no
        /// CoreWebView2 exists yet, NavigateAsync returns at once and InitializeAsync loads the URL
        /// through Source instead.
        /// </summary>
        public async void Navigate(string url) {
            if (!CefSharpSetting.IsInitialized)
                return;

            if (url.IsEmpty())
                return;

            url = url.FormatUrl();
            _preInitializeStartUrl = string.Intern(url);

            // Unless a page message asked for it, a plain Navigate forgets the target's saved
            // scroll and turns off scroll restore.
            if (!_triggerNavigating) {
                _ = _historyPosition?.AddValue(_preInitializeStartUrl, 0);
                _scrollBack = false;
            }

            // async void, so the call runs only up to its first await before NavigateAsync runs.
            InitialAsyncWebView2(url);

            await NavigateAsync(url);
        }

        /// <summary>
        /// A Y of 0 is ignored, so a saved position of 0 means "leave the page where it is". Only Y
        /// is used: (0, 350) becomes window.scrollTo({top: 350, behavior: 'smooth'}).
        /// </summary>
        public void ScrollTo(Point pt) {
            if (pt.Y == 0)
                return;

            string script = $"window.scrollTo({pt.X}, {pt.Y});";
            script = "window.scrollTo({top: " + $"{pt.Y}, " + "behavior: 'smooth'});";
            LogContext.Log("Scroll:" + script, nameof(ScrollTo), false);
            try {
                _ = _coreWeb?.ExecuteScriptAsync(script);
            } catch {
            }
        }

        public void OpenTaskManagerWindow() {
            _coreWeb?.OpenTaskManagerWindow();
        }

        /// <summary>
        /// Clears every data kind in the profile within the given time range. Nothing happens
        /// without a CoreWebView2.
        /// </summary>
        public async void ClearWebView2(DateTime startTime, DateTime endTime) {
            if (_coreWeb != null)
                await _coreWeb.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile,
                                              startTime,
                                              endTime);
        }

        public void ExecuteImageScript() {
            const string script = @"(function() {
                            const images = document.getElementsByTagName('img');
                            for (let img of images) {
                                if(img.src.startsWith('file://') || img.src.includes(':/')) {
                                    let originalSrc = img.getAttribute('src');
                                    // 转义路径分隔符
                                    let escapedSrc = originalSrc
                                            .replace(/\\/g, '\\/') // 替换反斜杠
                                            .replace(/\//g, '\\/'); // 替换正斜杠
                        
                                    // 设置新的src属性
                                    img.setAttribute('src', escapedSrc);
                                }
                            }

                            // 返回处理后的HTML
                            return document.documentElement.outerHTML;
                        })();";
            // The script runs on the WebView2's thread through Invoke and only while both the view
            // and its CoreWebView2 exist.
            if (_webView != null && !_webView.IsDisposed && _coreWeb != null)
                _ = _webView.Invoke(new MethodInvoker(async () => {
                    _ = await _coreWeb.ExecuteScriptAsync(script);
                }));
        }

        public bool AllowDownloading { get; set; }
        public bool AllowRequestedNewWindow { get; set; }
        /// <summary>
        /// Maps to the WebView2's AllowExternalDrop. It reads false and ignores writes before a
        /// WebView2 exists, and the lazy instance starts with drop disabled.
        /// </summary>
        public virtual bool AllowWebBrowserDrop {
            get {
                return _webView != null && _webView.AllowExternalDrop;
            }
            set {
                if (_webView != null) {
                    _webView.AllowExternalDrop = value;
                }
            }
        }

        public new EventHandlerList Events {
            get { return base.Events; }
        }

        #region IChromiumNative

        /// <summary>
        /// Records the new size in Parent.Tag (when Tag is set), then on the UI thread changes the
        /// base width only if it differs and copies it to the WebView2.
        /// </summary>
        public new int Width {
            get => base.Width;

            set {
                UpdateParentSize(new Size(value, Height));

                UpdateWebView(
                    () => {
                        if (base.Width != value)
                            base.Width = value;
                    },
                    () => {
                        if (_webView != null)
                            _webView.Width = value;
                    });
            }
        }

        public new int Height {
            get => base.Height;

            set {
                UpdateParentSize(new Size(Width, value));

                UpdateWebView(
                    () => {
                        if (base.Height != value)
                            base.Height = value;
                    },
                    () => {
                        if (_webView != null)
                            _webView.Height = value;
                    });
            }
        }

        /// <summary>
        /// Unlike Width and Height, this setter neither marshals to the UI thread nor touches the
        /// WebView2. The docked WebView2 follows through layout and OnSizeChanged.
        /// </summary>
        public new Size Size {
            get { return base.Size; }
            set {
                UpdateParentSize(value);
                base.Size = value;
            }
        }

        /// <summary>
        /// Showing or hiding also shows or hides a non-Form parent, so the whole hosting container
        /// appears or disappears with the browser.
        /// </summary>
        public new bool Visible {
            get => base.Visible;

            set {
                // A Form parent is left as it is, so hiding the browser does not hide the window.
                if (Parent != null && Parent is not Form)
                    Parent.Visible = value;

                UpdateWebView(
                    () => base.Visible = value,
                    () => {
                        if (_webView != null)
                            _webView.Visible = value;
                    });
            }
        }

        public override Color BackColor {
            get => base.BackColor;

            set =>
                UpdateWebView(
                    () => base.BackColor = value,
                    () => {
                        if (_webView != null)
                            _webView.BackColor = value;
                    }
                    );
        }

        public override Color ForeColor {
            get => base.ForeColor;

            set =>
                UpdateWebView(
                    () => base.ForeColor = value,
                    () => {
                        if (_webView != null)
                            _webView.ForeColor = value;
                    }
                    );
        }

        /// <summary>
        /// Returns 1.0 when there is no WebView2. The WebView2's double value is narrowed to float.
        /// </summary>
        public float ZoomFactor {
            get {
                if (_webView != null)
                    return (float)_webView.ZoomFactor;

                return 1.0f;
            }
            set {
                if (_webView != null)
                    _webView.ZoomFactor = value;
            }
        }

        #endregion

        #region IWebBrowserInternal

        /// <summary>
        /// Reads the CoreWebView2 history, so this is false until initialization finishes.
        /// </summary>
        public bool CanGoBack {
            get { return _webView?.CoreWebView2?.CanGoBack == true; }
        }

        public bool CanGoForward {
            get { return _webView?.CoreWebView2?.CanGoForward == true; }
        }

        /// <summary>
        /// Set true by OnNavigatingStarting whenever it cancels a navigation. Nothing in this class
        /// sets it back to false.
        /// </summary>
        [DefaultValue(false)]
        public bool Cancel { get; set; } = false;

        [DefaultValue(false)]
        public bool IsDebugLog { get; set; } = false;

        /// <summary>
        /// The current page URL: set by Navigate and InitializeAsync, and updated on each
        /// main-frame completion from Source.OriginalString.
        /// </summary>
        public string Url {
            get {
                return _preInitializeStartUrl;
            }
        }

        [DefaultValue(false)]
        public bool EnableDefaultContextMenu { get; set; } = false;

        /// <summary>
        /// Read by InitializeCoreWebView2Setting to enable browser accelerator keys, which are also
        /// on in debug builds of the settings.
        /// </summary>
        [DefaultValue(true)]
        public bool WebBrowserShortcutsEnabled { get; set; }

        /// <summary>
        /// When false, OnSizeChanged writes the control's fitted size back onto its parent.
        /// </summary>
        public bool KeepParentSize { get; set; }

        public new object Tag {
            get => base.Tag;

            set => base.Tag = value;
        }

        [DefaultValue(false)]
        public bool UsedGoogleAnalytics { get; set; } = false;

        public List<string> ResourcesToPreload { get; set; } = null;

        /// <summary>
        /// Setting true shows the existing picture. Setting false removes and disposes it, and only
        /// the constructor creates one, so the indicator cannot be turned on again afterwards.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowLoadingWait {
            private get => _bIsShowGif;

            set {
                _bIsShowGif = value;
                if (_picLoading != null) {
                    if (_bIsShowGif)
                        this.InvokeOnUiThreadIfRequired(() => {
                            _picLoading.Visible = value;
                        });
                    else {
                        // Removed from Controls before Dispose so the container no longer holds a
                        // disposed child.
                        Controls.Remove(_picLoading);
                        _picLoading?.Dispose();
                        _picLoading = null;
                    }
                }
            }

        }

        [DefaultValue(false)]
        public bool AllowEmbedLoading { get; set; }

        /// <summary>
        /// Reads and writes a global setting, so a change affects every instance.
        /// </summary>
        [DefaultValue(false)]
        public bool InnerFormatJson {
            get => CefSharpSetting.InnerFormatJson;
            set => CefSharpSetting.InnerFormatJson = value;
        }
        #endregion

        /// <summary>
        /// Also a threshold: the constructor applies a requested size only above 100×100, and
        /// OnSizeChanged ignores sizes at or below it.
        /// </summary>
        protected override Size DefaultSize => new Size(100, 100);

        #region LoadHandler

        /// <summary>
        /// These events are raised through EdgeView.UITaskFactory. Nothing is raised while that
        /// factory is null.
        /// </summary>
        public event EventHandler<WebNavigatedEventArgs> Navigated;
        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<LoadErrorEventArgs> NavigateError;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event BaseBrowserUserControl.WebBrowserProgressHandler ChangedProgress;
        public event EventHandler OnDocumentAvailableMainFrame;
        public event EventHandler<UncaughtEventArgs> UncaughtError;

        #endregion

        /// <summary>
        /// Turning this on switches EnableDefaultContextMenu off. The custom menu is wired in
        /// CreateCustomContextMenu only if this is true when initialization runs.
        /// </summary>
        [DefaultValue(false)]
        public bool IsWebBrowserContextMenuEnabled {
            get => _enabledContextMenu;
            set {
                if (value)
                    EnableDefaultContextMenu = false;

                _enabledContextMenu = value;
            }
        }

        /// <summary>
        /// Supplies the methods that custom context-menu items call, looked up by ToolStripItem
        /// name.
        /// </summary>
        public IMenuObjectRepository MenuObjectRepository { get; set; }

        private bool _bIsShowGif = true;

        public string CachePath { get; set; } = "";

        [DefaultValue(true)]
        public bool IsResized { get; set; } = true;

        /// <summary>
        /// Subtracted from the container's size when OnSizeChanged fits the control. Empty means no
        /// margin until OnParentChanged sets a default.
        /// </summary>
        public Size BodySize { get; set; } = Size.Empty;
        public bool ScrollBarsEnabled { get; set; } = true;
        private string _preInitializeStartUrl = "";
        /// <summary>
        /// Names of objects published to page script, kept so RemoveRemoteObject can withdraw them
        /// later.
        /// </summary>
        private readonly Dictionary<string, object> _remoteHost = new Dictionary<string, object>();
        /// <summary>
        /// Protects _isInitialized and _isInitializing while InitializeAsync decides whether to
        /// run.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// Each control gets its own WebView2. It starts hidden with drop disabled, and
        /// InitializeAsync makes it visible.
        /// </summary>
        private readonly Lazy<WebView2> WebView2Lazy = new Lazy<WebView2>(() => {
            var webView = new WebView2() {
                Location = new Point(0, 0),
                Visible = false,
                ZoomFactor = 1,
                AllowExternalDrop = false,
                Dock = DockStyle.Fill,
                AccessibleName = "EdgeWebView2",
                Name = "EdgeWebView2"
            };
            return webView;
        });

        /// <summary>
        /// Does nothing when the global settings are not initialized, which also leaves
        /// _webView2AsyncWait null. Otherwise it sets styles, size and name, and starts WebView2
        /// setup. It then builds the loading picture, adds the child controls and subscribes to
        /// power events. Any exception is logged and the control is left partly built.
        /// </summary>
        internal WebView2Control(string url, int width, int height, string cache_path) {
            try {
                if (!CefSharpSetting.IsInitialized)
                    return;

                LogContext.Log("WebView2Control Constructor", "ctor");

                // Created signalled, so the null-conditional uses elsewhere cover an instance
                // whose constructor returned early.
                _webView2AsyncWait = new AutoResetEvent(true);
                _preInitializeStartUrl = url;
                _isDisposed = false;
                SetStyle(ControlStyles.UserPaint
                       | ControlStyles.ResizeRedraw
                       | ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.OptimizedDoubleBuffer, true);

                UpdateStyles();

                Location = Point.Empty;
                // The size is applied only when both values exceed the default: (800, 600) is
                // used, but (800, 50) keeps 100×100.
                if (width > DefaultSize.Width) {
                    if (height > DefaultSize.Height)
                        Size = new Size(width, height);
                }
                Name = "WebView2Control";
                Tag = null;
                DoubleBuffered = true;
                AllowDrop = false;
                Visible = true;
                Dock = DockStyle.Fill;

                // InitializeWebView2 is async void, but it assigns _webView before its first
                // await, so AddControl below already has the WebView2 to add.
                InitializeWebView2(url, cache_path);
                if (_bIsShowGif)
                    InitialLoadingGif();

                BackColor = Color.White;

                // Adds the picture and the WebView2 as children; the picture exists only while
                // ShowLoadingWait is true.
                AddControl();
                // Must be matched by the unsubscription in Dispose, because SystemEvents holds the
                // handler statically.
                SetupPowerMonitoring();
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(WebView2Control));
            }
        }

        /// <summary>
        /// Only logs the exit kind and process ID. Recovery happens in OnProcessFailed. Only the
        /// instance that created the shared environment subscribes here.
        /// </summary>
        private void OnEnvironmentBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e) {
            LogContext.Log($"BrowserProcessExitKind={e.BrowserProcessExitKind}, BrowserProcessId={e.BrowserProcessId}", nameof(OnEnvironmentBrowserProcessExited));
        }

        // 添加键盘事件处理
        private void OnWebViewKeyDown(object sender, KeyEventArgs e) {
            // With Ctrl, only A, C, V and X pass through and other combinations are marked
            // handled. Every Alt combination is marked handled. Without modifiers, every key
            // except F12 is marked handled.
            if (e.Control) {
                if (e.KeyCode == Keys.A || e.KeyCode == Keys.C ||
                    e.KeyCode == Keys.V || e.KeyCode == Keys.X)
                    e.Handled = false;
                else
                    e.Handled = true;
            } else if (e.Alt) {
                e.Handled = true;
            } else
                e.Handled = e.KeyCode != Keys.F12;
        }

        /// <summary>
        /// On success it applies settings, publishes the binding object and unsubscribes itself, so
        /// it runs once per WebView2. It may hide the browser process window and attaches the
        /// scroll recorder. A failure is only logged, so the control then stays without a
        /// CoreWebView2.
        /// </summary>
        private void OnInitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e) {
            if (e.IsSuccess) {
                InitializeCoreWebView2Setting();

                // The object becomes window.TBWebView in each new document through
                // AddRemoteObject's document-created script.
                AddRemoteObject("TBWebView", new BindingJsObject(this) { Name = "TBWebViewBindingJavaScript" });
                // ReInitializeWebView2 creates a new WebView2, and InitialWebView2Events
                // subscribes it again.
                _webView.CoreWebView2InitializationCompleted -= OnInitializationCompleted;

                // The window is hidden only off Win7 and when logging is on or web security is
                // disabled.
                if (!CefSharpSetting.IsWin7)
                    if (CefSharpSetting.Logseverity != CefLogSeverity.Disable || CefSharpSetting.DisabledWebSecurity)
                        HideMsEdgeWebView2ExeWindows();

                // Attaches the scroll recorder only when MouseDownWebView2 has no handler, so
                // initialization never adds it twice.
                if (MouseDownWebView2 == null)
                    MouseDownWebView2 += OnMouseDownWebView2;
            } else {
                LogContext.Log($"WebView2 creation failed with exception:{e.InitializationException}", nameof(OnInitializationCompleted));
            }
        }

        private void OnNavigatingStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            // Cancelling also sets the public Cancel property so hosts can see it.
            if (e.Uri.StartsWithIgnoreCase("welmero://") || _isDropFile) {
                e.Cancel = true;
                Cancel = true;
            } else {
                // Redirects raise no events. Example: the fourth consecutive redirect makes the
                // count 4, which is more than 3, so that navigation is cancelled.
                if (e.IsRedirected) {
                    _redirectCount++;
                    if (_redirectCount > MaxRetryCount)
                        e.Cancel = true;

                    return;
                } else
                    _redirectCount = 0;

                // Shows the loading picture; the completion or DOMContentLoaded handler hides it
                // again.
                SendImageToBackOrFront(true);

                WebView2 wb = (WebView2)sender;

                OnChangedProgress(0.1);
                OnLoadingStateChanged(new LoadingStateChangedEventArgs(wb.CanGoBack, wb.CanGoForward, true));

                // A failed completion of such a navigation is later ignored instead of being
                // reported as a load error.
                _isGarrovikProtcol = e.Uri.StartsWithIgnoreCase("garrovik://") || e.Uri.StartsWithIgnoreCase("weixin://");
                // Empty URLs, about:blank and the literal javascript:void(0); start loading but
                // raise no Navigating event.
                if (!e.Uri.IsEmpty() && !e.Uri.EqualsIgnoreCase("about:blank") && !e.Uri.EqualsIgnoreCase("javascript:void(0);"))
                    OnNavigating(new WebNavigatingEventArgs(e.Uri, wb.CanGoBack, wb.CanGoForward));
            }

            LogContext.Log(string.Join(",", new string[]{
                                "Control Name:" + Name,
                                "Navigating: Uri=" + e.Uri,
                                $"NavigationId={e.NavigationId}",
                                $"IsRedirected={e.IsRedirected}",
                                $"IsUserInitiated={e.IsUserInitiated}",
            }), nameof(OnNavigatingStarting));
        }

        /// <summary>
        /// Handles main-frame completion. In drop mode it stops right after releasing the wait.
        /// Otherwise it updates the current URL, may enter drop mode, hides the indicator and looks
        /// up the saved scroll. A success raises progress, loading false, document available and
        /// Navigated, and restores the scroll after Back. A failure is mapped to an error code and
        /// raised through NavigateError.
        /// </summary>
        private void OnNavigatedCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            // Every completed navigation ends NavigateAsync's wait, the ones returned early included.
            _webView2AsyncWait?.Set();

            // The check comes before _isDropFile is set below, so the completion that enables drop
            // mode still runs in full.
            if (_isDropFile)
                return;

            WebView2 wb = (WebView2)sender;

            string source = string.Intern(wb.Source?.AbsoluteUri);
            // Keeps the previous URL when Source is missing or its OriginalString is empty.
            _preInitializeStartUrl = wb.Source?.OriginalString
                                                .NullIfEmpty() ?? _preInitializeStartUrl;
            _isDropFile = _isFileProtocol && AllowWebBrowserDrop;
            SendImageToBackOrFront(false);

            int currScrollPos = _historyPosition.GetValue(source);

            LogContext.Log(string.Join(",", new string[]{
                                "Control Name:" + Name,
                                $"Scroll Position={currScrollPos}",
                                "Navigated: Uri=" + source,
            }), nameof(OnNavigatedCompleted));

            // A success resets the automatic reload budget, so each new failure streak gets up to
            // 3 reloads again.
            if (e.IsSuccess) {
                _reloadCount = 0;
                OnChangedProgress(1);
                OnLoadingStateChanged(new LoadingStateChangedEventArgs(wb.CanGoBack, wb.CanGoForward, false));

                OnDocumentAvailabled(sender, null);
                OnNavigated(new WebNavigatedEventArgs(source,
                                                      wb.CanGoBack,
                                                      wb.CanGoForward,
                                                      e.HttpStatusCode));

                // Restores only after Back. A saved 0 is ignored by ScrollTo.
                if (_scrollBack)
                    ScrollTo(new Point(0, currScrollPos));
            } else {
                // Failures of custom-scheme navigations are dropped without an error event or
                // timing log.
                if (_isGarrovikProtcol)
                    return;

                CefErrorCode errCode = CefErrorCode.None;
                string errMsg = "None";
                switch (e.WebErrorStatus) {
                    case CoreWebView2WebErrorStatus.Unknown:
                        errCode = CefErrorCode.None;
                        errMsg = "Indicates that an unknown error occurred.";
                        // Unknown and ServerUnreachable also trigger a reload. Example: on the
                        // fourth failure in a row the count becomes 4, so no reload happens, but
                        // NavigateError is still raised.
                        if (++_reloadCount <= MaxRetryCount)
                            ReloadWebView2();
                        break;
                    case CoreWebView2WebErrorStatus.CannotConnect:
                        errCode = CefErrorCode.ConnectionFailed;
                        errMsg = "Indicates that a connection to the destination was not established.";
                        break;
                    case CoreWebView2WebErrorStatus.ConnectionAborted:
                        errCode = CefErrorCode.ConnectionAborted;
                        errMsg = "A connection timed out as a result of not receiving an ACK for data send";
                        break;
                    case CoreWebView2WebErrorStatus.Disconnected:
                        errCode = CefErrorCode.InternetDisconnected;
                        errMsg = "The Internet connection has been lost";
                        break;
                    case CoreWebView2WebErrorStatus.ConnectionReset:
                        errCode = CefErrorCode.ConnectionReset;
                        errMsg = "A connection was reset";
                        break;
                    case CoreWebView2WebErrorStatus.ServerUnreachable:
                        errCode = CefErrorCode.DnsServerFailed;
                        errMsg = "Failed to read dnsconfig";
                        if (++_reloadCount <= MaxRetryCount)
                            ReloadWebView2();
                        break;
                    case CoreWebView2WebErrorStatus.Timeout:
                        errCode = CefErrorCode.TimedOut;
                        errMsg = "Indicates that the connection has timed out.";
                        break;
                    case CoreWebView2WebErrorStatus.UnexpectedError:
                        errCode = CefErrorCode.Unexpected;
                        errMsg = "Indicates that an unexpected error occurred.";
                        break;
                    case CoreWebView2WebErrorStatus.RedirectFailed:
                        errCode = CefErrorCode.InvalidRedirect;
                        errMsg = "Indicates that the request redirect failed.";
                        break;
                }
                // The error carries _preInitializeStartUrl, which was updated from Source above.
                // Status values not listed in the switch report CefErrorCode.None with message
                // "None".
                OnNavigateError(new LoadErrorEventArgs(errCode, errMsg, _preInitializeStartUrl));
            }

            // Logs the time since the last milestone, then stops the stopwatch, so later
            // ElapsedTicks reads return 0.
            LogContext.LogElapsedTime(ElapsedTicks - _elapsedTicked, $"Control Name:{Name}'s, NavigationId={e.NavigationId} OnNavigatedCompleted");
            _elapsedTicked = 0;
            _stopwatch?.Stop();
        }

        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (_isDropFile)
                return;

            string str = e.Uri;
            if (str.IsEmpty())
                return;

            // These two schemes are forwarded as the raw URL text, not as JSON.
            if (str.StartsWithIgnoreCase("welmero://") || str.StartsWithIgnoreCase("weixin://"))
                OnSendMessage(str);
            else if (str.StartsWithIgnoreCase("garrovik://")) {
                try {
                    string[] segments = str.Replace("garrovik://", "").Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length == 1 || segments.Length == 2) {
                        string msg = string.Empty;
                        JsonObject json = new JsonObject() {
                            { "action", segments[0] }
                        };
                        if (segments.Length == 2) {
                            string[] pieces = segments[1].Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var piece in pieces) {
                                int nIndex = piece.IndexOf('=');
                                // A pair needs at least one character on each side of '=': "id="
                                // or "=5" is skipped.
                                if (nIndex > 0 && nIndex < piece.Length - 1) {
                                    string key = piece.Substring(0, nIndex).Trim();
                                    string value = piece.Substring(nIndex + 1).Trim();
                                    // NumberStyles.Any with the invariant culture also accepts
                                    // thousands separators, so "1,000" is stored as the number
                                    // 1000.
                                    if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out int result))
                                        json.Add(key, result);
                                    else {
                                        // Only values starting with http or mailto are
                                        // URL-decoded. Other encoded values stay as received.
                                        if (value.StartsWithIgnoreCase("http") || value.StartsWithIgnoreCase("mailto"))
                                            value = System.Web.HttpUtility.UrlDecode(value);
                                        json.Add(key, value);
                                    }
                                }
                            }
                        }
                        msg = JsonParser.SaveString(json);
                        if (!msg.IsEmpty())
                            OnSendMessage(msg);
                    }
                } catch {

                }
            } else if (str.EqualsIgnoreCase("about:blank")) {
                // Cancels about:blank navigations in frames, which otherwise would only be logged.
                e.Cancel = true;
            }
            LogContext.Log("Control Name:" + Name + ", Url=" + e.Uri, nameof(OnFrameNavigationStarting));
        }

        /// <summary>
        /// After Back, restores the saved scroll when a frame completes. The key is the
        /// CoreWebView2's Source, which is the top-level document URL, so the whole page is
        /// scrolled.
        /// </summary>
        private void OnFrameNavigationCompeled(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (_isDropFile)
                return;

            string source = string.Intern(((CoreWebView2)sender).Source);
            int currScrollPos = _historyPosition.GetValue(source);

            LogContext.Log(string.Join(",", new string[]{
                                "Control Name:" + Name,
                                $"Scroll Position={currScrollPos}",
                                $"Scroll Back:{_scrollBack}, Url:{source}"
            }), nameof(OnFrameNavigationCompeled));

            if (_scrollBack)
                ScrollTo(new Point(0, currScrollPos));
        }

        // 页面内容开始加载时触发
        private void OnContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e) {
            // The listener scripts are injected and DocumentCompleted raised for each new content
            // load, except while returning via Back.
            if (!_scrollBack)
                if (AllowMouseDown || AllowDrop || AllowWebBrowserDrop)
                    OnBrowserDocumentCompleted();

            // In drop mode the double-click listener, progress report and timing log are skipped.
            if (_isDropFile)
                return;

            // Injects the double-click listener only when someone is listening; subscribing after
            // the page loaded takes effect on the next load.
            if (DoubleClick != null)
                InjectJsDoubleClickEvent();

            OnChangedProgress(1);
            LogContext.LogElapsedTime(ElapsedTicks - _elapsedTicked,
                $"Control Name:{Name}'s, NavigationId={e.NavigationId}, IsErrorPage={e.IsErrorPage} OnContentLoading");
            // Advances the milestone so the next timing log measures from content loading.
            _elapsedTicked = ElapsedTicks;
        }

        /// <summary>
        /// Hides the loading picture and reports full progress as soon as the DOM is parsed, before
        /// NavigationCompleted.
        /// </summary>
        private void OnDOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e) {
            if (_isDropFile)
                return;

            SendImageToBackOrFront(false);
            OnChangedProgress(1);
            LogContext.LogElapsedTime(
                ElapsedTicks - _elapsedTicked,
                $"Control Name:{Name}'s, NavigationId={e.NavigationId} OnDOMContentLoaded");
            _elapsedTicked = ElapsedTicks;

        }

        /// <summary>
        /// Receives page messages: the document-created URL post and the injected listeners' posts.
        /// With AllowEmbedLoading it shows the indicator again. Dispatch to ClickDocument is posted
        /// to the current SynchronizationContext, so it runs after this handler returns.
        /// </summary>
        private void OnReceivedMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            LogContext.Log($"AllowWebBrowserDrop={AllowWebBrowserDrop}, Source={e.Source}," +
                            $"WebMessageAsJson=" + e.WebMessageAsJson, nameof(OnReceivedMessage));

            // With embedded loading enabled, each page message brings the indicator back to the
            // front.
            if (AllowEmbedLoading)
                SendImageToBackOrFront(true);

            // WebMessageAsJson is passed as JSON text, which ClickDocument parses itself.
            SynchronizationContext.Current.Post(_ => ClickDocument(e.Source, e.WebMessageAsJson), null);
        }

        /// <summary>
        /// Chooses recovery by failure kind: a browser process exit rebuilds the whole WebView2
        /// (keeping the environment), and the other listed kinds reload the current URL. Kinds not
        /// listed are only written to the console. Exceptions during recovery are logged.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
            try {
                var msg = new StringBuilder();
                msg.AppendLine($"ExitCode={e.ExitCode}, ProcessFailedKind={e.ProcessFailedKind}")
                    .AppendLine($"FailureSourceModulePath=" + e.FailureSourceModulePath)
                    .AppendLine($"ProcessDescription=" + e.ProcessDescription)
                    .AppendLine($"Reason={e.Reason}");
                LogContext.Log(msg.ToString(), nameof(OnProcessFailed));

                // Rendering failures and helper-process exits get the same light recovery: a stop
                // and renavigation to the current URL.
                switch (e.ProcessFailedKind) {
                    case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                        ReInitializeWebView2();
                        break;
                    case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                        ReloadWebView2();
                        break;
                    case CoreWebView2ProcessFailedKind.UtilityProcessExited:
                    case CoreWebView2ProcessFailedKind.SandboxHelperProcessExited:
                    case CoreWebView2ProcessFailedKind.GpuProcessExited:
                    case CoreWebView2ProcessFailedKind.PpapiPluginProcessExited:
                    case CoreWebView2ProcessFailedKind.PpapiBrokerProcessExited:
                    case CoreWebView2ProcessFailedKind.UnknownProcessExited:
                        ReloadWebView2();
                        break;
                    default:
                        Console.WriteLine("Unhandled process failure type.");
                        break;
                }
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(OnProcessFailed));
            }
        }

        /// <summary>
        /// Replaces the browser's context menu with the items of ContextMenuStrip. Menu items
        /// become commands with their PNG icon, and separators become separators; other item types
        /// are skipped. Nothing changes unless the custom menu is enabled and a strip is set, in
        /// which case the default menu appears.
        /// </summary>
        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e) {
            // Either condition missing leaves the browser's own menu, if the default menu is
            // enabled, untouched.
            if (!IsWebBrowserContextMenuEnabled || ContextMenuStrip == null)
                return;

            // The deferral keeps the browser waiting until the menu has been rebuilt and is
            // completed when the using block ends.
            using (e.GetDeferral()) {
                try {
                    // Removes items from the end until the list is empty, leaving nCnt at -1, so
                    // ++nCnt then inserts at 0, 1, 2 in strip order. Example: [Open, separator,
                    // Copy] is inserted at 0, 1, 2.
                    int nCnt = e.MenuItems.Count - 1;
                    while (nCnt >= 0) {
                        e.MenuItems.RemoveAt(nCnt);

                        nCnt = e.MenuItems.Count - 1;
                    }

                    // Items are rebuilt on every right-click, so changes to ContextMenuStrip show
                    // up on the next menu.
                    foreach (ToolStripItem item in ContextMenuStrip.Items) {
                        CoreWebView2ContextMenuItem newItem = null;
                        if (item is ToolStripMenuItem) {
                            Stream iconStream = item.Image?.GetStream(System.Drawing.Imaging.ImageFormat.Png);
                            // Menu items come from the shared environment, which must exist by the
                            // time any menu is requested.
                            newItem = _webView2Environment.CreateContextMenuItem(item.Text, iconStream, CoreWebView2ContextMenuItemKind.Command);

                            // A command ID is mapped only when the repository has a method under
                            // the item's Name. A repeated ID replaces its earlier entry.
                            if (MenuObjectRepository?.MenuMethods?.ContainsKey(item.Name) == true) {
                                var v = MenuObjectRepository.MenuMethods[item.Name];

                                if (_menuMethods != null) {
                                    if (!_menuMethods.ContainsKey(newItem.CommandId))
                                        _menuMethods?.Add(newItem.CommandId, v);
                                    else
                                        _menuMethods[newItem.CommandId] = v;
                                }
                            }

                            // Items without a repository method are still wired, and selecting
                            // them calls nothing.
                            newItem.CustomItemSelected += OnCustomItemSelectedMenuItem;
                        } else if (item is ToolStripSeparator) {
                            newItem = _webView2Environment.CreateContextMenuItem(item.Text, null, CoreWebView2ContextMenuItemKind.Separator);
                        }

                        // Inserts only the item types handled above; any other ToolStripItem is
                        // skipped.
                        if (newItem != null)
                            e.MenuItems.Insert(++nCnt, newItem);
                    }
                } catch (Exception ex) {
                    LogContext.Log(ex, nameof(OnContextMenuRequested));
                }
            }
        }

        /// <summary>
        /// Looks up the selected command ID and calls its repository method without awaiting. A
        /// missing ID yields a default pair whose null Value is skipped.
        /// </summary>
        private void OnCustomItemSelectedMenuItem(object sender, object e) {
            CoreWebView2ContextMenuItem item = (CoreWebView2ContextMenuItem)sender;

            _menuMethods.TryGetValue(item.CommandId, out var v);
            // The result of TryCallMethodAsync is discarded; failures are not reported back here.
            if (v.Value != null)
                _ = MenuObjectRepository.TryCallMethodAsync(v.Key, v.Value);
        }

        /// <summary>
        /// With AllowRequestedNewWindow, a well-formed requested URL opens in this same WebView2
        /// instead of a new window, and the request is marked handled. Without it the request stays
        /// unhandled and gets default behaviour. This handler is subscribed only when the flag was
        /// set at initialization.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            using (e.GetDeferral()) {
                LogContext.Log($"Control Name:{Name}==>{e.Uri}, Handled={e.Handled}, Name={e.Name}, IsUserInitiated={e.IsUserInitiated}",
                    nameof(OnNewWindowRequested));

                // An unusable URL is still marked handled below, so nothing opens at all.
                if (AllowRequestedNewWindow) {
                    string weburl = e.Uri.FormatUrl();
                    if (!weburl.IsEmpty() && Uri.IsWellFormedUriString(weburl, UriKind.RelativeOrAbsolute)) {
                        _webView.Source = new Uri(weburl);
                    }
                }

                // Handled follows the flag, not whether Source was actually set.
                e.Handled = AllowRequestedNewWindow;
            }
        }

        /// <summary>
        /// Raised on the UI task factory. A null factory means nothing is raised.
        /// </summary>
        private void OnChangedProgress(double progress) {
            _ = EdgeView.UITaskFactory?.StartNew(() => ChangedProgress?.Invoke(this, progress));
        }

        private void OnDocumentAvailabled(object sender, EventArgs e) {
            _ = EdgeView.UITaskFactory?.StartNew(() => OnDocumentAvailableMainFrame?.Invoke(sender, e));
        }

        private void OnUncaughtError(object sender, UncaughtEventArgs e) {
            _ = EdgeView.UITaskFactory?.StartNew(() => UncaughtError?.Invoke(sender, e));
        }

        /// <summary>
        /// Builds the space-separated browser switch string for the shared environment. When
        /// logging is on or web security is disabled, it adds disable-web-security and a per-day
        /// log file under LogFolder named with the date and log_cache, plus an optional net-log
        /// JSON. Otherwise it adds --disable-logging.
        /// </summary>
        private string MakeEnvByStringJoin(string log_cache) {
            string combindedStr = string.Join(" ", new string[] {
                $"--lang={CefSharpSetting.LangName}",

                "--allow-file-access-from-files",
                "--allow-insecure-localhost",
                "--allow-running-insecure-content",
                "--aggressive-cache-discard",
                "--disable-breakpad",
                "--disable-blink-features=AutomationControlled",
                "--disable-dev-shm-usage",
                "--disable-extensions",
                "--disable-plugins",
                "--disable-default-apps",
                "--disable-features=IsolateOrigins",
                "--disable-sync",
                "--disable-component-update",
                "--disable-background-timer-throttling",
                "--disable-background-networking",
                "--disable-direct-composition-layers",
                "--disable-renderer-backgrounding",
                "--disable-site-isolation-trials",
                "--disable-software-rasterizer",
                "--disable-features=TranslateUI",
                "--disable-features=AutofillServerCommunication",
                "--disable-gpu-vsync",
                "--disable-frame-rate-limit",
                "--disable-gpu-watchdog",
                "--disk-cache-size=104857600 --max-memory-cache-size=209715200",

                "--disable-features=msAccountAutoSignIn",
                "--disabled-features=msHubApps",
                "--disable-java",
                "--disable-features=msSmartScreenProtection",

                "--edge-webview-is-background",
                "--enable-aggressive-domstorage-flushing",
                "--enable-features=BackForwardCache",
                "--enable-begin-frame-scheduling",
                "--enable-direct-composition",
                "--enable-features=HardwareMediaKeyHandling",
                "--enable-features=LightweightMode",
                "--enable-gpu-rasterization --enable-zero-copy --ignore-gpu-blocklist",
                "--enable-features=SitePerProcess,ProcessPerSite",
                "--enable-features=ThirdPartyStoragePartitioning",
                "--enable-features=Portals",
                "--enable-features=WebAssembly",

                "--enable-features=msDelayLoadAuthenticationManager",
                "--enable-features=msEdgeBestEffortFenceForStartup",
                "--enable-features=msEnhancedTextContrast",
                "--enable-features=msWebView2CodeCache",
                "--enable-features=msWebView2CancelInitialNavigation",
                "--enable-features=msWebView2TextureStream",

                "--enable-features=NetworkServiceInProcessWithoutSandbox",
                "--enable-features=UseBackgroundNativeThreadPool",
                "--enable-features=UseNativeThreadPool",
                "--enable-features=WebView2EnableBrowserProcessHighPriority",
                "--enable-parallel-downloading",
                "--enable-tcp-fast-open",
                "--high-dpi-support=1 --force-device-scale-factor=1",
                "--js-flags=\"--max-old-space-size=4096\"",
                "--num-raster-threads=4",
                "--no-startup-window",
                "--process-per-site",
                "--thread-priority=high",
                "--use-system-proxy-resolver --winhttp-proxy-resolver", //故意要检测代理
                "--webrtc-event-logging",
                "--memory-pressure-thresholds=moderate:100,critical:200",

                "/prefetch:7"
            });

            // Logging and disabled web security share this one condition, so turning on logging
            // also disables web security.
            if (CefSharpSetting.Logseverity != CefLogSeverity.Disable || CefSharpSetting.DisabledWebSecurity) {
                DateTime currDt = LogContext.ConvertToEast8Time(DateTime.Now);
                // The file name includes the date as yyyyMMdd, so each day gets a new log file.
                // The log file adds log_cache and .log, the net log adds .json.
                string strLogPath = $"{CefSharpSetting.LogFolder}\\edge_debug.{currDt:yyyyMMdd}";

                combindedStr = string.Join(" ", new string[] {
                    combindedStr,

                    "--disable-web-security",
                    "--enable-logging",
                    $"--log-file=\"{strLogPath}.{log_cache}.log\" --v=1",
                });

                // The net log captures everything and is written only when IsDebugNetLog is set,
                // in addition to the normal log.
                if (CefSharpSetting.IsDebugNetLog)
                    combindedStr = string.Join(" ", new string[]
                    {
                        combindedStr,

                        $"--log-net-log=\"{strLogPath}.json\"",
                        "--net-log-capture-mode=Everything"
                    });
            } else {
                // Without logging, the switch string ends with --disable-logging.
                combindedStr = string.Join(" ", new string[]
                {
                    combindedStr,
                    "--disable-logging",
                });

            }

            return combindedStr;
        }

        /// <summary>
        /// Builds a similar switch string with a StringBuilder of initial capacity 2270. Its set
        /// and order differ from the joined version: for example, it enables IsolateOrigins where
        /// the other disables it. Any exception is swallowed and the string built so far is
        /// returned.
        /// </summary>
        private string MakeEnvByStringBuilder(string log_cache) {
            var strContent = new StringBuilder(2270);
            try {
                strContent.Append($"--lang={CefSharpSetting.LangName} ");
                strContent.Append("--allow-insecure-localhost ")
                    .Append("--allow-running-insecure-content ")
                    .Append("--disable-breakpad ")
                    .Append("--disable-extensions ")
                    .Append("--disable-plugins ")
                    .Append("--disable-default-apps ")
                    .Append("--disable-sync ")
                    .Append("--disable-component-update ")
                    .Append("--disable-renderer-backgrounding ")
                    .Append("--disable-software-rasterizer ")
                    .Append("--enable-features=msWebView2CancelInitialNavigation ");

                strContent.Append("--enable-features=HardwareMediaKeyHandling ");
                strContent.Append("--enable-features=msWebView2TextureStream ");

                strContent.Append("--disable-features=TranslateUI ");

                //禁用保存密码自动将密码发送到Google服务器
                strContent.Append("--disable-features=AutofillServerCommunication ");

                strContent.Append("--enable-features=msEnhancedTextContrast ")
                    .Append("--enable-features=msWebView2CodeCache ")
                    .Append("--enable-features=UseBackgroundNativeThreadPool ")
                    .Append("--enable-features=UseNativeThreadPool ");
                strContent.Append("--enable-gpu-rasterization --enable-zero-copy --ignore-gpu-blocklist ");

                strContent.Append("/prefetch:7 ");

                strContent.Append("--enable-features=msDelayLoadAuthenticationManager ")
                    .Append("--enable-features=msEdgeBestEffortFenceForStartup ");

                strContent.Append("--disabled-features=msHubApps ");

                strContent.Append("--enable-features=BackForwardCache ");

                strContent.Append("--use-system-proxy-resolver --winhttp-proxy-resolver ");

                //减轻窗口内存
                strContent.Append("--edge-webview-is-background ");

                //存储分区
                strContent.Append("--enable-features=ThirdPartyStoragePartitioning ");

                strContent.Append("--enable-features=LightweightMode ");

                strContent.Append("--enable-begin-frame-scheduling ");

                strContent.Append("--enable-direct-composition ")
                    .Append("--disable-gpu-vsync ")
                    .Append("--no-startup-window ")
                .Append("--disable-background-timer-throttling ")
                .Append("--enable-aggressive-domstorage-flushing ")

                //减小应用程序的内存占用量
                .Append("--disk-cache-size=104857600 --max-memory-cache-size=209715200 ");

                strContent.Append("--high-dpi-support=1 --force-device-scale-factor=1 ")
                    .Append("--enable-features=IsolateOrigins,SitePerProcess,ProcessPerSite ")
                    .Append("--disable-features=msAccountAutoSignIn ")
                    .Append("--disable-java ")//禁用Java插件
                    .Append("--disable-blink-features=AutomationControlled ")
                    .Append("--disable-features=msSmartScreenProtection ") //关闭Microsoft Defender SmartScreen
                    .Append("--enable-aggressive-domstorage-flushing ")
                    .Append("--thread-priority=high ")
                    .Append("--process-per-site ")
                    .Append("--enable-features=NetworkServiceInProcessWithoutSandbox ")
                    .Append("--disable-gpu-watchdog " +
                    "--allow-file-access-from-files " +
                    "--disable-site-isolation-trials " +
                    "--js-flags=\"--max-old-space-size=4096\" " +
                    "--disable-background-networking ")
                    .Append("--enable-features=WebView2EnableBrowserProcessHighPriority ")
                    .Append("--enable-parallel-downloading ") //启用多线程下载，提高大文件的下载速度
                    .Append("--disable-direct-composition-layers ");
                // Same combined condition as the joined version, but WebRTC event logging is added
                // only here.
                if (CefSharpSetting.Logseverity != CefLogSeverity.Disable || CefSharpSetting.DisabledWebSecurity) {
                    strContent.Append("--disable-web-security ");

                    DateTime currDt = LogContext.ConvertToEast8Time(DateTime.Now);
                    string strLogPath = $"{CefSharpSetting.LogFolder}\\edge_debug.{currDt:yyyyMMdd}";

                    strContent.Append($"--enable-logging --log-file=\"{strLogPath}.{log_cache}.log\" --v=1 ");
                    if (CefSharpSetting.IsDebugNetLog)
                        strContent.Append($"--log-net-log=\"{strLogPath}.json\" --net-log-capture-mode=Everything ");

                    strContent.Append("--webrtc-event-logging"); // WEBRTC日志
                } else
                    strContent.Append("--disable-logging");
            } catch {

            }

            return strContent.ToString();
        }

        /// <summary>
        /// Returns 0 when there is no stopwatch or it has stopped. After a completion stops it,
        /// timing logs show differences from 0.
        /// </summary>
        private long ElapsedTicks {
            get {
                if (_stopwatch == null || !_stopwatch.IsRunning)
                    return 0;

                return _stopwatch.ElapsedTicks;
            }
        }

        /// <summary>
        /// The first caller hashes a fixed name for the log file name, builds the switches, stores
        /// the shared task before awaiting it, and subscribes to process exits. Instances created
        /// while that task is pending await the same task. Later callers return early without
        /// subscribing, so only the first instance logs browser process exits.
        /// </summary>
        private async Task InitializeWebView2Environment() {
            string log_cache = "";
            // Any instance after the first reuses the environment and its switch string.
            if (_envTask != null) {
                _elapsedTicked = ElapsedTicks;
                _webView2Environment = await _envTask;
                return;
            }

            // The hash alone goes into the log file name; after Combine below it becomes the
            // folder path passed as the second argument.
            log_cache = "WebView2Control".Md5();
            string env_flags = MakeEnvByStringJoin(log_cache);
            log_cache = Path.Combine(CefSharpSetting.LogFolder, log_cache);
            // The task is stored before it is awaited, so a second instance constructed meanwhile
            // shares it instead of creating another environment.
            _envTask = WebViewEnvironManager.GetSharedEnvironmentAsync(env_flags, log_cache);
            _webView2Environment = await _envTask;
            // A null environment is kept. InitializeAsync then returns because of its environment
            // check.
            if (_webView2Environment != null)
                _webView2Environment.BrowserProcessExited += OnEnvironmentBrowserProcessExited;

            _elapsedTicked = ElapsedTicks;
            double elapsedTicks = _elapsedTicked * 1000.0 / Stopwatch.Frequency;
            LogContext.Log($"To initialize WebView2 Environment Elapsed time：{elapsedTicks:F2} ms", nameof(InitializeWebView2Environment));
        }

        /// <summary>
        /// Applies CoreWebView2 settings. Accelerator keys, default menus, dialogs, error pages and
        /// zoom follow the debug setting or their own properties. Script, host objects and autofill
        /// are on; status bar, pinch zoom and password save are off. Marks the settings as applied.
        /// </summary>
        private void InitializeCoreWebView2Setting() {
            try {
                if (_webView?.CoreWebView2 != null) {
                    _coreWeb = _webView.CoreWebView2;

                    // Accelerator keys are on in debug mode or when WebBrowserShortcutsEnabled is
                    // set. OnWebViewKeyDown still filters most keys at the WinForms level.
                    _coreWeb.Settings.AreBrowserAcceleratorKeysEnabled = CefSharpSetting.IsDebug || WebBrowserShortcutsEnabled;
                    _coreWeb.Settings.AreDevToolsEnabled = CefSharpSetting.EnableDevTools;
                    _coreWeb.Settings.AreDefaultContextMenusEnabled = CefSharpSetting.IsDebug || EnableDefaultContextMenu;
                    _coreWeb.Settings.AreDefaultScriptDialogsEnabled = CefSharpSetting.IsDebug;
                    _coreWeb.Settings.IsScriptEnabled = true;
                    _coreWeb.Settings.AreHostObjectsAllowed = true;
                    _coreWeb.Settings.IsBuiltInErrorPageEnabled = CefSharpSetting.IsDebug;
                    _coreWeb.Settings.IsStatusBarEnabled = false;
                    _coreWeb.Settings.IsZoomControlEnabled = CefSharpSetting.IsDebug;
                    _coreWeb.Settings.IsPinchZoomEnabled = false;
                    _coreWeb.Settings.IsPasswordAutosaveEnabled = false;
                    _coreWeb.Settings.IsGeneralAutofillEnabled = true; //自动完成，自动填充
                    _coreWeb.Settings.HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.None;

                    // Reputation checking is not touched on Win7, and any failure setting it is
                    // ignored.
                    try {
                        if (!CefSharpSetting.IsWin7)
                            _coreWeb.Settings.IsReputationCheckingRequired = false;
                    } catch {
                    }
                    _InitializedCoreWebView2 = true;
                }
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(InitializeCoreWebView2Setting));
            }
        }

        /// <summary>
        /// Publishes an object to page script under name and registers a document-created script
        /// that defines a global variable of that name, so later pages see it too. Objects that are
        /// not classes or are COM objects are ignored. A repeated name replaces the stored object.
        /// </summary>
        private void AddRemoteObject(string name, object rawObject) {
            try {
                Type rawObjectType = rawObject.GetType();
                // Only class instances are accepted, and COM objects are ignored.
                if (!rawObjectType.IsClass || rawObjectType.IsCOMObject)
                    return;

                if (_remoteHost.ContainsKey(name))
                    _remoteHost[name] = rawObject;
                else
                    _remoteHost.Add(name, rawObject);

                // The script registration is awaited on the UI thread and its ID is discarded.
                _ = this.InvokeOnUiThreadIfRequired(async () => {
                    _coreWeb?.AddHostObjectToScript(name, rawObject);
                    _ = await _coreWeb?.AddScriptToExecuteOnDocumentCreatedAsync($"var {name} = window.chrome.webview.hostObjects.{name};");
                });
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(AddRemoteObject));
            }
        }

        // 移除远程对象
        private void RemoveRemoteObject() {
            // Loops over a copy of the dictionary, so removing keys during the loop is allowed.
            // Each name is removed from the dictionary and from the script on its own, and a
            // failure is logged without stopping the loop.
            foreach (string name in _remoteHost.Cloneable().Keys) {
                try {
                    _ = _remoteHost.RemoveKey(name);
                    _coreWeb?.RemoveHostObjectFromScript(name);
                } catch (Exception ex) {
                    LogContext.Log(ex, nameof(RemoveRemoteObject));
                }
            }
        }

        /// <summary>
        /// Resets the wait, asks the UI thread to navigate and then blocks a pool thread until
        /// OnNavigatedCompleted signals, so the await ends when the main-frame navigation
        /// completes, whether it succeeded or failed. With no CoreWebView2 the handle is signalled
        /// at once.
        /// </summary>
        private async Task NavigateAsync(string url) {
            try {
                await Task.Run(() => {
                    // The reset happens before the navigation is queued, so this call's wait ends
                    // only at a completion that signals after it.
                    _webView2AsyncWait?.Reset();
                    _ = this.InvokeOnUiThreadIfRequired(() => {
                        if (_coreWeb != null)
                            _coreWeb.Navigate(url);
                        else
                            _webView2AsyncWait?.Set();
                    });
                    // This blocks a thread-pool thread rather than the UI thread, which has to
                    // stay free to deliver the completion event.
                    _webView2AsyncWait?.WaitOne();
                }, CancellationToken.None);
            } catch (Exception ex) {
                LogContext.Log(ex, nameof(NavigateAsync));
            }
        }

        /// <summary>
        /// Runs the script and only logs its JSON result. Failures, including a missing
        /// CoreWebView2, are swallowed.
        /// </summary>
        internal async void GetHtmlBodyAsync(string script) {
            try {
                var result = await _coreWeb?.ExecuteScriptAsync(script);

                LogContext.Log("Html Body:" + result, nameof(GetHtmlBodyAsync), false);
            } catch {

            }
        }

        /// <summary>
        /// Same as GetHtmlBodyAsync, but through a continuation that logs only when the script task
        /// ran to completion.
        /// </summary>
        public void GetHtmlBodyTask(string script) {
            try {
                _ = _coreWeb?.ExecuteScriptAsync(script).ContinueWith((t) => {
                    if (t.Status == TaskStatus.RanToCompletion) {
                        var result = t.Result;
                        LogContext.Log("Html Body:" + result, nameof(GetHtmlBodyTask), false);
                    }
                });
            } catch {

            }
        }

        /// <summary>
        /// Subscribes the CoreWebView2 events that DisposeCoreWebEvent later removes.
        /// AllowRequestedNewWindow is read here and again when unsubscribing. Network failure
        /// monitoring starts only when web security is disabled.
        /// </summary>
        private void InitializeCoreWebEvents() {
            _coreWeb.ContentLoading += OnContentLoading;
            _coreWeb.DOMContentLoaded += OnDOMContentLoaded;
            _coreWeb.WebMessageReceived += OnReceivedMessage;
            _coreWeb.FrameNavigationStarting += OnFrameNavigationStarting;
            _coreWeb.FrameNavigationCompleted += OnFrameNavigationCompeled;

            _coreWeb.ProcessFailed += OnProcessFailed;

            // The new-window handler is attached only if the flag is set at this point.
            if (AllowRequestedNewWindow)
                _coreWeb.NewWindowRequested += OnNewWindowRequested;

            // StartNetwork is async void, so monitoring starts in the background.
            if (CefSharpSetting.DisabledWebSecurity)
                StartNetwork();
        }

        /// <summary>
        /// Turns on the DevTools Network domain and listens for loadingFailed. On cache read or
        /// open failures it clears the disk cache and the browser cache and then reloads the
        /// current URL.
        /// </summary>
        private async void StartNetwork() {
            await _coreWeb.CallDevToolsProtocolMethodAsync("Network.enable", "{}");

            // The receiver and handler stay attached to this CoreWebView2 for its lifetime;
            // nothing here removes them.
            _coreWeb.GetDevToolsProtocolEventReceiver("Network.loadingFailed")
                    .DevToolsProtocolEventReceived += async (sender, e) => {
                        LogContext.Log("DevToolsProtocol: " + e.ParameterObjectAsJson + ", SessionId=" + e.SessionId, "Network.loadingFailed", false);

                        // Matches the error names inside the raw event JSON text,
                        // case-insensitively.
                        string json = e.ParameterObjectAsJson;
                        //解决237 ERR_CACHE_READ_FAILURE
                        if (json.ContainIgnoreCase("net::ERR_CACHE_READ_FAILURE")
                            || json.ContainIgnoreCase("net::CACHE_CHECKSUM_READ_FAILUR")
                            || json.ContainIgnoreCase("net::CACHE_OPEN_OR_CREATE_FAILURE")) {
                            // Clears the profile's disk cache before the DevTools cache clear; the
                            // reload runs in the continuation after both.
                            await _coreWeb.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                            await _coreWeb.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}").ContinueWith((t) => {
                                ReloadWebView2();
                            });
                        }
                    };
        }

        /// <summary>
        /// Removes the document-created script and every handler that InitializeCoreWebEvents and
        /// OnInitializationCompleted attached. It then nulls _coreWeb, which lets InitializeAsync
        /// run again. Errors are logged, and _coreWeb is nulled anyway.
        /// </summary>
        private void DisposeCoreWebEvent() {
            if (_coreWeb != null) {
                try {
                    // Removes the URL-posting script registered in InitializeAsync, using its
                    // stored ID.
                    _coreWeb.RemoveScriptToExecuteOnDocumentCreated(_documentCreatedScriptId);
                    _coreWeb.ContentLoading -= OnContentLoading;
                    _coreWeb.DOMContentLoaded -= OnDOMContentLoaded;
                    _coreWeb.WebMessageReceived -= OnReceivedMessage;
                    _coreWeb.FrameNavigationStarting -= OnFrameNavigationStarting;
                    _coreWeb.FrameNavigationCompleted -= OnFrameNavigationCompeled;

                    _coreWeb.ProcessFailed -= OnProcessFailed;

                    if (AllowRequestedNewWindow)
                        _coreWeb.NewWindowRequested -= OnNewWindowRequested;

                    if (MouseDownWebView2 != null)
                        MouseDownWebView2 -= OnMouseDownWebView2;
                } catch (Exception ex) {
                    LogContext.Log(ex, nameof(DisposeCoreWebEvent));
                }
                // Nulled outside the try, so a failed unsubscription still lets re-initialization
                // proceed.
                _coreWeb = null;
            }
        }

        /// <summary>
        /// Subscribes the WinForms WebView2 events. InitializeAsync calls this once per pass, and
        /// ReInitializeWebView2 and Dispose remove the navigation and key handlers.
        /// </summary>
        private void InitialWebView2Events() {
            _webView.CoreWebView2InitializationCompleted += OnInitializationCompleted;
            _webView.NavigationStarting += OnNavigatingStarting;
            _webView.NavigationCompleted += OnNavigatedCompleted;
            _webView.KeyDown += OnWebViewKeyDown; // 禁用基本快捷键
        }

        /// <summary>
        /// Wires the custom context menu only when it was enabled before initialization, and
        /// creates the command-to-method map.
        /// </summary>
        private void CreateCustomContextMenu() {
            if (_enabledContextMenu) {
                // Turns the default menu setting on, overriding the value
                // InitializeCoreWebView2Setting applied.
                _coreWeb.Settings.AreDefaultContextMenusEnabled = true;
                _coreWeb.ContextMenuRequested += OnContextMenuRequested;

                try {
                    _menuMethods = new Dictionary<int, KeyValuePair<string, object>>();
                } catch { }
            }
        }

        /// <summary>
        /// Initializes the CoreWebView2 and loads the first page. It returns early in design mode,
        /// without a view or environment, with an existing CoreWebView2, or when initialization is
        /// done or running. It retries COM failures, then chooses the URL, applies settings,
        /// preconnects, sets Source, wires events and the menu, and registers the URL-posting
        /// script.
        /// </summary>
        private async Task InitializeAsync(string url) {
            if (DesignMode)
                return;

            if (_webView == null || _webView2Environment == null)
                return;

            if (_coreWeb != null)
                return;

            // Guards concurrent calls, such as Navigate and the constructor's initialization, so
            // that only one pass proceeds.
            lock (_syncLock) {
                if (_isInitialized || _isInitializing)
                    return;

                _isInitializing = true;
            }

            try {
                _webView.Visible = true;

                InitialWebView2Events();

                LogContext.Log($"To start asynchronously initializing the WebView2...", nameof(InitializeAsync));
                int retryCount = MaxRetryCount;

                // Trace: with a count of 3, a COM failure leaves 2 and waits 1 s, another leaves 1
                // and waits, and a third leaves 0 and rethrows. The outer catch then logs it and
                // returns before _isInitialized is set.
                while (retryCount > 0) {
                    try {
                        if (CefSharpSetting.IsPrivateMode) {
                            var options = _webView2Environment.CreateCoreWebView2ControllerOptions();
                            options.IsInPrivateModeEnabled = true;
                            await _webView.EnsureCoreWebView2Async(_webView2Environment, options);
                        } else
                            await _webView.EnsureCoreWebView2Async(_webView2Environment);
                        retryCount = 0;
                    } catch (COMException ex) {
                        LogContext.Log(ex, nameof(InitializeAsync));

                        // One specific HRESULT ends the attempt at once with no retry.
                        var nHResult = ex.HResult;
                        // Returning here also skips _isInitialized, so a later call may try again.
                        if (nHResult == unchecked((int)0x800700D8))
                            return;

                        retryCount--;
                        if (retryCount == 0)
                            throw;
                        else
                            await Task.Delay(1000);
                    } catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException runtimeEx) {
                        LogContext.Log(runtimeEx, nameof(InitializeAsync));
                        return;
                    } catch (Exception exa) {
                        LogContext.Log(exa, nameof(InitializeAsync));
                        return;
                    } finally {
                        // Clears _isInitializing after each attempt, so it is false whichever way
                        // the loop ends.
                        _isInitializing = false;
                    }
                }

                _isInitialized = true;
                LogContext.Log("Explicitly trigger initialization of the control's CoreWebView2.", nameof(InitializeAsync));

                string versionBase = $"Microsoft.Web.WebView2:{_webView.ProductVersion}";
                if (_webView.CoreWebView2 == null) {
                    LogContext.Log(versionBase + ", Failed to initialize Microsoft.Web.WebView2.Core???", nameof(InitializeAsync));
                    return;
                }
                string versionCore = _webView2Environment.BrowserVersionString;
                if (versionCore.IsEmpty()) {
                    LogContext.Log(versionBase + ", Microsoft.Web.WebView2.Core's version is empty??", nameof(InitializeAsync));
                    return;
                }
                LogContext.Log(versionBase + ", Microsoft.Web.WebView2.Core:" + versionCore, nameof(InitializeAsync));
                // A stored URL takes priority over the argument: with "a" stored and "b" passed,
                // "a" is loaded. An empty stored URL adopts the argument.
                if (_preInitializeStartUrl.IsEmpty())
                    _preInitializeStartUrl = url;
                else
                    url = _preInitializeStartUrl;

                url = url.FormatUrl();
                _isFileProtocol = url.StartsWithIgnoreCase("file:///");
                if (_isFileProtocol && _historyJavaScripts == null)
                    _historyJavaScripts = new OrderedConcurrentDictionary<string, string>();

                if (!_InitializedCoreWebView2)
                    InitializeCoreWebView2Setting();
                else
                    _coreWeb = _webView.CoreWebView2;

                if (_coreWeb == null)
                    return;

                if (!url.IsEmpty()) {
                    string script = $@"const link = document.createElement('link');
                            link.rel = 'preconnect';
                            link.href = '{new Uri(url).GetLeftPart(UriPartial.Authority)}';
                            document.head.appendChild(link);";

                    //尝试强行连接
                    await _coreWeb.ExecuteScriptAsync(script);

                    // Loading by Source here is how the first page loads when Navigate found no
                    // CoreWebView2.
                    _webView.Source = new Uri(url, UriKind.Absolute);

                    LogContext.Log($"Url:{url}", nameof(InitializeAsync));
                }

                // Events are wired after Source is set; the WinForms navigation handlers were
                // already attached above.
                InitializeCoreWebEvents();
                CreateCustomContextMenu();

                _coreWeb.Settings.IsWebMessageEnabled = true;
                // Each new document posts its own URL. ClickDocument receives it, and a message
                // without a type raises nothing there.
                _documentCreatedScriptId = await _coreWeb.AddScriptToExecuteOnDocumentCreatedAsync("window.chrome.webview.postMessage(window.document.URL);");

                LogContext.Log($"Successful initialization!", nameof(InitializeAsync));

            } catch (Exception ex) {
                LogContext.Log(ex, nameof(InitializeAsync));
            }
        }

        /// <summary>
        /// Starts the stopwatch and the shared environment, takes the lazy WebView2 synchronously
        /// so the constructor can add it, and sizes it. After the environment is ready, it
        /// initializes only when a URL was given; otherwise a later Navigate does it.
        /// </summary>
        internal async void InitializeWebView2(string url, string cache_path) {
            _preInitializeStartUrl = url;
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            LogContext.Log($"{DateTime.Now:G} from ctor", nameof(InitializeWebView2));
            Task environment = InitializeWebView2Environment();

            // Runs before the first await, because InitializeWebView2Environment returns at its
            // own first await.
            _webView = WebView2Lazy.Value;

            UpdateWebView2Size();
            await environment;
            if (!url.IsEmpty())
                await InitializeAsync(url);
        }

        /// <summary>
        /// Raises LoadingStateChanged on the UI task factory after logging the step time.
        /// </summary>
        internal void OnLoadingStateChanged(LoadingStateChangedEventArgs e) {
            // The power handler's flag follows the loading state, so a resume only rebuilds if the
            // last state change was a load start or a suspend came after it.
            _isPowerChanged = e.IsLoading;
            LogContext.Log($"IsLoading={e.IsLoading}, CanGoBack={e.CanGoBack}, CanGoForward={e.CanGoForward}", nameof(OnLoadingStateChanged));
            LogContext.LogElapsedTime(ElapsedTicks - _elapsedTicked, $"Control Name:{Name}'s, OnLoadingStateChanged");
            _elapsedTicked = ElapsedTicks;
            _ = EdgeView.UITaskFactory?.StartNew(() => LoadingStateChanged?.Invoke(this, e));
        }

        internal void OnNavigated(WebNavigatedEventArgs e) {
            _ = EdgeView.UITaskFactory?.StartNew(() => Navigated?.Invoke(this, e));
        }

        internal void OnNavigateError(LoadErrorEventArgs e) {
            _ = EdgeView.UITaskFactory?.StartNew(() => NavigateError?.Invoke(this, e));
        }

        internal void OnNavigating(WebNavigatingEventArgs e) {
            _ = EdgeView.UITaskFactory?.StartNew(() => Navigating?.Invoke(this, e));
        }

        /// <summary>
        /// Logs the message, records whether it asks for triggerNavigating, and raises NewMessage
        /// on the UI task factory with the original text.
        /// </summary>
        internal void OnSendMessage(string msg) {
            string json = string.Intern(msg);
            LogContext.Log("OnSendMessage>>>Control Name:" + Name + "==>" + json,
                            string.Empty,
                            !IsDebugLog && !CefSharpSetting.IsDebug);

            // A case-insensitive substring test on the whole text, so any message mentioning
            // triggerNavigating sets the flag and any other message clears it.
            _triggerNavigating = msg.ContainIgnoreCase("triggerNavigating");

            _ = EdgeView.UITaskFactory?.StartNew(() => NewMessage?.Invoke(this, msg));
        }

        /// <summary>
        /// Returns without calling base.Dispose when the global settings are not initialized.
        /// Otherwise it releases resources in order and then calls base.Dispose even after a
        /// failure.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!CefSharpSetting.IsInitialized)
                return;

            // Set first so that layout and focus handlers stop doing work during teardown.
            _isDisposed = true;
            try {
                _stopwatch?.Stop();
                _stopwatch = null;
                // Host objects are removed while _coreWeb is still set, before DisposeCoreWebEvent
                // nulls it.
                RemoveRemoteObject();

                _menuMethods?.Clear();
                _menuMethods = null;
                MenuObjectRepository?.UnRegister(MenuObjectRepository.RegisterMenuName);

                // The scroll map is static, so disposing any one instance clears the saved
                // positions of every instance.
                _historyPosition?.Clear();
                _historyJavaScripts?.Clear();
                _historyJavaScripts = null;

                DisposeWebView2();
                // Runs after the loading events were cleared, so no late navigation event reaches
                // a host handler.
                DisposeCoreWebEvent();

                if (_webView2Environment != null)
                    _webView2Environment.BrowserProcessExited -= OnEnvironmentBrowserProcessExited;
                // Removes the same delegate stored by SetupPowerMonitoring; a static event would
                // otherwise keep this instance reachable.
                Microsoft.Win32.SystemEvents.PowerModeChanged -= _powerModeChanged;

                SuspendLayout();
                if (_webView != null) {
                    _webView?.Stop();
                    // 在Dispose前移除事件订阅
                    _webView.NavigationStarting -= OnNavigatingStarting;
                    _webView.NavigationCompleted -= OnNavigatedCompleted;
                    _webView.KeyDown -= OnWebViewKeyDown;
                    Controls.Remove(_webView);
                    _webView?.Dispose();
                    _webView = null;
                }

                if (_picLoading != null) {
                    Controls.Remove(_picLoading);
                    _picLoading?.Dispose();
                    _picLoading = null;
                }

                ResumeLayout(true);
            } catch (Exception ex) {
                LogContext.Log(ex, "Dispose...");
            }
            base.Dispose(disposing);
            LogContext.Log($">>>{disposing}, UserControl's Name:{Name}", nameof(Dispose), false);
        }

        /// <summary>
        /// Ignores layout after disposal and layout passes caused by Bounds or Size, so
        /// OnSizeChanged does the size fitting.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e) {
            if (_isDisposed)
                return;

            // Bounds- and Size-triggered passes skip base layout entirely, docked children
            // included.
            if (e.AffectedProperty == "Bounds" || e.AffectedProperty == "Size")
                return;

            base.OnLayout(e);
        }

        /// <summary>
        /// Fits the control to its container minus BodySize when IsResized is set and both sides
        /// exceed 100. It may push the size back to the parent, resizes the WebView2 and recentres
        /// the loading picture. Example: a 1024×768 grandparent with BodySize 15×60 gives 1009×708,
        /// and the picture moves to (504, 376).
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) {
            if (!IsResized)
                return;

            // Sizes at or below the 100×100 default are ignored, such as during construction or
            // minimising.
            if (Width <= DefaultSize.Width || Height <= DefaultSize.Height)
                return;

            base.OnSizeChanged(e);

            Size parentSize = Size.Empty;
            string parentName = "";

            // Runs synchronously on the UI thread, so parentName and parentSize are filled in
            // before the debug log below.
            _ = this.InvokeSyncOnUiThreadIfRequired(() => {
                if (Parent?.Parent != null) {
                    parentName = Parent.Parent.Name;
                    parentSize = Parent.Parent.Size;
                    // The grandparent's size wins when there is one. Otherwise the parent's size
                    // is stored in Parent.Tag and used.
                    Size = parentSize - BodySize;
                } else if (Parent != null) {
                    Parent.Tag = Parent.Size;
                    Size = (Size)Parent.Tag - BodySize;
                }

                // Without KeepParentSize, the direct parent takes the fitted size.
                if (!KeepParentSize && Parent != null) {
                    if (!Parent.Size.Equals(Size)) {
                        Parent.Size = Size;
                    }
                }

                // 添加布局暂停确保布局稳定
                SuspendLayout();

                if (_webView != null)
                    if (!_webView.Bounds.Equals(ClientRectangle)) {
                        _webView?.SuspendLayout();
                        UpdateWebView2Size();

                        _webView?.ResumeLayout();
                    }
                ResumeLayout(false);

                // Centres on the grandparent's size when one was found, otherwise on this
                // control's size.
                if (_picLoading != null) {
                    var pt = Size;

                    if (!parentSize.IsEmpty)
                        pt = Parent.Parent.Size;

                    _picLoading.Location = new Point((pt.Width - _picLoading.Width) / 2, (pt.Height - _picLoading.Height) / 2);
                }
            });

            // The detailed bounds log is written only in debug logging.
            if (IsDebugLog || CefSharpSetting.IsDebug) {
                var msg = new StringBuilder(256);
                if (_webView == null)
                    msg.Append($"Initializing UserControl's Size:{Size}");
                else {
                    msg.AppendLine($"Control Name:{Name}, Bounds:{Bounds}, WebView2 Bounds:{_webView?.Bounds}, BodySize:{BodySize}")
                        .AppendLine($"\t\t\t\t\t\tParent Name:{Parent?.Name}, Parent Bounds:{Parent?.Bounds}")
                        .AppendLine($"\t\t\t\t\t\tParent Parent.Name:{parentName}, Parent Parent.Size:{parentSize}");
                }
                LogContext.Log(msg.ToString(), nameof(OnSizeChanged), false);
            }
        }

        /// <summary>
        /// Repaints and then reruns size fitting. OnParentChanged relies on this when the control
        /// moves to a new container.
        /// </summary>
        public override void Refresh() {
            base.Refresh();

            OnSizeChanged(new EventArgs());
        }
    }
}
