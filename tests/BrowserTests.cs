/*
 * These tests check the browser control end to end on a form, loading pages from a loopback
 * PageServer or from temp files. They then check the helpers the control uses: string encryption,
 * image streams, the atomic reference, the ordered dictionary, URL formatting, the JSON parser and
 * the script builder. The browser tests wait on the events BrowserOnForm records. Where no public
 * member exposes a behaviour, they reach private members of WebView2Control by reflection. Every
 * class marked with the browser collection belongs to one xUnit collection, so its tests run one
 * at a time against the single UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using quameVik.CoreCefSharp;
using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Json;
using Xunit;

namespace quameVik.Tests
{
    /// <summary>
    /// The browser control on a form, as a program joins it, loading pages on the WebView2 stand-in.
    /// </summary>
    [Collection(BrowserCollection.Name)]
    public class BrowserTests
    {
        /// <summary>
        /// Events are located by their first occurrence, so the test checks only relative order:
        /// loading starts before it stops, and the main-frame document becomes available before
        /// Navigated.
        /// </summary>
        [Fact]
        public void LoadingAPage_RaisesItsEventsInOrderOnTheUiThread()
        {
            using (var server = new PageServer())
            using (var browser = new BrowserOnForm())
            {
                server.Pages["/index.html"] = "<html><body>hello</body></html>";
                var url = server.Root + "index.html";

                browser.Navigate(url);
                browser.WaitFor("Navigated");

                var events = browser.Events;
                Assert.Equal($"Navigating {url}", events.Find(e => e.StartsWith("Navigating")));
                Assert.True(events.IndexOf("LoadingStateChanged True") < events.IndexOf("LoadingStateChanged False"));
                Assert.Contains("ChangedProgress 1", events);
                Assert.True(events.IndexOf("OnDocumentAvailableMainFrame") < events.FindIndex(e => e.StartsWith("Navigated")));
                // The page answers 200, and as the first page of a new control it has no history
                // on either side, so back and forward are both false.
                Assert.Contains($"Navigated {url} 200 back=False forward=False", events);
                Assert.True(browser.AllOnUiThread);
                Assert.Equal(url, browser.Browser.Url);
                // MakeEnvByStringJoin is private and returns the joined argument string. Given the
                // cache argument, that string must not contain --no-sandbox.
                var arguments = (string)typeof(WebView2Control).GetMethod("MakeEnvByStringJoin", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(browser.Browser, new object[] { "cache" });
                Assert.DoesNotContain("--no-sandbox", arguments);
            }
        }

        [Fact]
        public void APageThatCannotLoad_RaisesNavigateError()
        {
            using (var browser = new BrowserOnForm())
            {
                // Nothing listens on the discard port.
                browser.Navigate("127.0.0.1:9/page");

                Assert.Equal("NavigateError ConnectionFailed Indicates that a connection to the destination was not established. http://127.0.0.1:9/page",
                    browser.WaitFor("NavigateError"));
                Assert.DoesNotContain(browser.Events, e => e.StartsWith("Navigated"));
            }
        }

        [Fact]
        public void BackForwardReloadAndStop_FollowTheHistory()
        {
            using (var server = new PageServer())
            using (var browser = new BrowserOnForm())
            {
                server.Pages["/a"] = "a";
                server.Pages["/b"] = "b";
                var control = browser.Browser;
                browser.Navigate(server.Root + "a");
                browser.WaitFor("Navigated");
                browser.Clear();
                browser.Navigate(server.Root + "b");
                // After a and then b, only the back entry exists.
                Assert.Equal($"Navigated {server.Root}b 200 back=True forward=False", browser.WaitFor("Navigated"));
                Assert.True(UiThread.Invoke(() => control.CanGoBack));

                browser.Clear();
                // Back returns to a, which now has a forward entry. Forward and Reload each end on
                // b with the same flags, since a reload adds no history entry.
                UiThread.Invoke(control.Back);
                Assert.Equal($"Navigated {server.Root}a 200 back=False forward=True", browser.WaitFor("Navigated"));
                Assert.True(UiThread.Invoke(() => control.CanGoForward));

                browser.Clear();
                UiThread.Invoke(control.Forward);
                Assert.Equal($"Navigated {server.Root}b 200 back=True forward=False", browser.WaitFor("Navigated"));

                browser.Clear();
                UiThread.Invoke(control.Reload);
                Assert.Equal($"Navigated {server.Root}b 200 back=True forward=False", browser.WaitFor("Navigated"));

                browser.Clear();
                // /slow waits three seconds before answering, so Stop, issued after Navigating,
                // lands while the request is pending. The stop shows as a NavigateError with None
                // for code and text, no Navigated follows, and the back entry survives.
                browser.Navigate(server.Root + "slow");
                browser.WaitFor("Navigating");
                UiThread.Invoke(control.Stop);
                Assert.StartsWith("NavigateError None None", browser.WaitFor("NavigateError", 5000));
                Assert.DoesNotContain(browser.Events, e => e.StartsWith("Navigated"));
                Assert.True(UiThread.Invoke(() => control.CanGoBack));
            }
        }

        [Fact]
        public void NavigationsThatEndEarly_StillComplete()
        {
            using (var browser = new BrowserOnForm())
            {
                var control = browser.Browser;
                // NavigateAsync is private and is invoked from the test thread. A navigation
                // counts as completed when its task ends within five seconds; a task that never
                // ends fails the assertion instead of hanging the test.
                var navigateAsync = typeof(WebView2Control).GetMethod("NavigateAsync", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<string, bool> completes = url => ((Task)navigateAsync.Invoke(control, new object[] { url })).Wait(5000);

                // Before the browser core is there.
                Assert.True(completes(Pages.File("<p>a</p>")));
                browser.Navigate(Pages.File("<p>b</p>"));
                browser.WaitFor("Navigated");
                // A top-level link to the program's own scheme, which fails to load.
                Assert.True(completes("garrovik://open"));

                // A file page that takes dropped files: later navigations are cancelled.
                UiThread.Invoke(() => control.AllowDrop = true);
                browser.Clear();
                browser.Navigate(Pages.File("<p>c</p>"));
                browser.WaitFor("Navigated");
                Assert.True(completes(Pages.File("<p>d</p>")));
            }
        }

        [Fact]
        public void CallsBeforeTheBrowserIsReady_AndRemovingOrDisposingAControl_LeaveTheOthersWorking()
        {
            using (var browser = new BrowserOnForm())
            {
                var control = browser.Browser;
                // What these async methods throw goes to the context they were called on.
                var calls = new ThrowingContext();
                // The context is set only around these calls and cleared in finally, so later code
                // on the test thread does not post into it.
                SynchronizationContext.SetSynchronizationContext(calls);
                try
                {
                    control.GetInputElemByClassName("name");
                    control.GetElemInnerTextByClassName("name");
                    control.GetInputElemByTagName();
                    // MinValue to MaxValue is the widest time range ClearWebView2 can be given.
                    control.ClearWebView2(DateTime.MinValue, DateTime.MaxValue);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(null);
                }
                Assert.Empty(calls.Errors);

                // The control is removed and disposed on the UI thread while its form stays open;
                // disposing the BrowserOnForm then closes the form.
                UiThread.Invoke(() => browser.Form.Controls.Remove(control));
                UiThread.Invoke(control.Dispose);
            }
            // The scroll positions for going back are shared by the controls still there.
            Assert.NotNull(typeof(WebView2Control).GetField("_historyPosition", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        /// <summary>
        /// Post runs the callback inline on the posting thread instead of queuing it. Any exception
        /// is therefore caught and recorded before the posting call returns, where the Assert.Empty
        /// after the calls can see it.
        /// </summary>
        private sealed class ThrowingContext : SynchronizationContext
        {
            public readonly List<Exception> Errors = new List<Exception>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                try { callback(state); }
                catch (Exception ex) { Errors.Add(ex); }
            }
        }

        [Fact]
        public void EncryptString_IsDesEcbInLowercaseHex()
        {
            // The expected value is 32 lowercase hex digits, or 16 bytes, for an 11-character
            // input. Any change to the key, mode, padding or text encoding changes it.
            Assert.Equal("2d664e40b52c313c9ddbf8b410deb0fa", WebView2Common.EncryptString("hello world"));
        }

        [Fact]
        public void ImageToIStream_GivesTheImageAsAStreamAndAsAnIStream()
        {
            using (var image = new Bitmap(4, 4))
            {
                // GetStream must hand back a stream already rewound to position 0; its first eight
                // bytes are the PNG file signature.
                var stream = image.GetStream(ImageFormat.Png);
                var png = new byte[8];
                Assert.Equal(0, stream.Position);
                stream.Read(png, 0, 8);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png);

                IStream comStream = image.GetIStream(ImageFormat.Png);
                var head = new byte[8];
                // IStream.Read reports the byte count through a pointer to a 32-bit int, so 4
                // bytes of unmanaged memory are allocated here and freed in finally.
                IntPtr read = Marshal.AllocHGlobal(4);
                try
                {
                    comStream.Read(head, 8, read);
                    Assert.Equal(8, Marshal.ReadInt32(read));
                }
                finally
                {
                    Marshal.FreeHGlobal(read);
                }
                Assert.Equal(png, head);

                // Seek origin 0 is STREAM_SEEK_SET, which rewinds to the start; IntPtr.Zero skips
                // reporting the new position.
                comStream.Seek(0, 0, IntPtr.Zero);
                var copy = new MemoryStream();
                // CopyTo writes two 64-bit counts, bytes read and bytes written. One 16-byte block
                // holds both, at offsets 0 and 8.
                IntPtr counts = Marshal.AllocHGlobal(16);
                try
                {
                    // StreamWrapper gives the MemoryStream an IStream face as the copy target.
                    // Copying stream.Length bytes must move the whole image, so both counts equal
                    // that length.
                    comStream.CopyTo(new StreamWrapper(copy), stream.Length, counts, counts + 8);
                    Assert.Equal(stream.Length, Marshal.ReadInt64(counts));
                    Assert.Equal(stream.Length, Marshal.ReadInt64(counts, 8));
                }
                finally
                {
                    Marshal.FreeHGlobal(counts);
                }
                Assert.Equal(((MemoryStream)stream).ToArray(), copy.ToArray());
            }
        }

        [Fact]
        public void AtomicReference_CompareExchange_SaysWhetherItSwapped()
        {
            object first = new object(), second = new object();
            var reference = new AtomicReference<object>(first);

            // The swap happens only when the held value is the same object as first. The first
            // call replaces first with second and returns true; the second call finds second, not
            // first, so it returns false and leaves second in place.
            Assert.True(reference.CompareExchange(ref first, second));
            Assert.Same(second, reference.Value);
            Assert.False(reference.CompareExchange(ref first, new object()));
            Assert.Same(second, reference.Value);
        }

        [Fact]
        public void OrderedConcurrentDictionary_KeepsEachKeyOnceInTheOrderAdded()
        {
            var items = new OrderedConcurrentDictionary<string, int>();
            items.TryAdd("a", 1);
            items["b"] = 2;
            items["a"] = 3;
            Assert.False(items.TryAdd("b", 9));
            Assert.True(items.TryRemove("a"));
            items.TryAdd("a", 4);
            items.TryAdd("c", 5);
            items.TryRemove("c");
            items["d"] = 6;
            // Tracing the calls: a=1 is added and then b=2, giving order a,b. a=3 updates a in
            // place, and TryAdd b fails. Removing a leaves b, and adding a=4 puts a after b. c=5
            // is added and removed, and d=6 goes last, giving b=2, a=4, d=6.
            Assert.Equal(new[] { "b=2", "a=4", "d=6" }, items.GetOrderedItems().Select(i => $"{i.Key}={i.Value}"));

            // Two threads adding at once, the first items included.
            var lost = 0;
            // Each of the 5000 rounds uses a fresh dictionary, so the very first adds race every
            // time. The barrier releases both threads together, and the 30-second wait turns a
            // deadlock into a failure rather than a hang.
            Assert.True(Task.Run(() =>
            {
                for (int round = 0; round < 5000; round++)
                {
                    var shared = new OrderedConcurrentDictionary<int, int>();
                    var together = new Barrier(2);
                    Parallel.Invoke(() => { together.SignalAndWait(); shared.TryAdd(1, 1); shared.TryAdd(3, 3); },
                                    () => { together.SignalAndWait(); shared.TryAdd(2, 2); shared.TryAdd(4, 4); });
                    // Fewer than four items means an add from one thread was lost.
                    if (shared.GetOrderedItems().Count() != 4) lost++;
                }
            }).Wait(30000), "TryAdd from two threads did not finish");
            Assert.Equal(0, lost);
        }

        [Fact]
        public void FormatUrl_TakesEachFormOfAUrl()
        {
            Assert.Equal("https://example.com/a?b=1", "https://example.com/a?b=1".FormatUrl());
            Assert.Equal("http://www.example.com", " www.example.com ".FormatUrl());
            Assert.Equal("http://localhost:8080/x", "localhost:8080/x".FormatUrl());
            Assert.Equal("file:///tmp/a%20b.html", "/tmp/a b.html".FormatUrl());
            Assert.Equal("about:blank", "about:blank".FormatUrl());
            Assert.Equal("", "".FormatUrl());
        }

        [Fact]
        public void JsonParser_ReadsAndWritesTheControlsMessages()
        {
            var json = JsonParser.ParseString("{ \"type\": \"DragDrop\", \"x\": 12.7, \"y\": -3, \"FileList\": [\"a \\\"b\\\".txt\", \"c\\u00e9\\\\d\"], \"deep\": {\"ok\": true, \"none\": null} }");

            Assert.Equal("DragDrop", json.ConvertJsonString("type"));
            Assert.True(json.ConvertJsonValue("x", out int x));
            // 12.7 reads as 12, so the number is truncated, not rounded.
            Assert.Equal(12, x);
            json.ConvertJsonValue("y", out int y);
            Assert.Equal(-3, y);
            Assert.False(json.ConvertJsonValue("missing", out int _));
            Assert.True(json.ConvertJsonValue("FileList", out JsonArray files));
            Assert.Equal(new[] { "a \"b\".txt", "c\u00e9\\d" }, System.Linq.Enumerable.Select(files, f => ((JsonString)f).Value));
            // A JSON true is read back as the string "true" by ConvertJsonString.
            Assert.Equal("true", ((JsonObject)json["deep"]).ConvertJsonString("ok"));
            // SaveString writes compact JSON with no spaces, and null stays a JSON null.
            Assert.Equal("{\"ok\":true,\"none\":null}", JsonParser.SaveString(json["deep"]));

            var written = new JsonObject { { "action", "open" }, { "id", 42 }, { "text", "line\n\"quoted\"" } };
            Assert.Equal("{\"action\":\"open\",\"id\":42,\"text\":\"line\\n\\\"quoted\\\"\"}", JsonParser.SaveString(written));
            // Parsing the saved text gives back the original string, newline and quotes included.
            Assert.Equal("line\n\"quoted\"", JsonParser.ParseString(JsonParser.SaveString(written)).ConvertJsonString("text"));

            // Empty text and a top-level JSON string both parse to null rather than throwing.
            Assert.Null(JsonParser.ParseString(""));
            Assert.Null(JsonParser.ParseString("\"file:///page.html\""));
            // A truncated object and an unquoted key each throw FormatException.
            Assert.Throws<FormatException>(() => JsonParser.ParseString("{\"type\": \"MouseDown\""));
            Assert.Throws<FormatException>(() => JsonParser.ParseString("{type: 1}"));
        }

        [Fact]
        public void AMethodCall_BecomesAStatementWithJavascriptLiterals()
        {
            var args = new object[] { "it's \"x\"", 1.5, 7, true, null };

            Assert.Equal("app.show(\"it\\u0027s \\\"x\\\"\", 1.5, 7, true, null);",
                WebViewExtensions.GetScriptForJavascriptMethodWithArgs("app.show", args, false));
            // With the last argument true, each dotted part of the name is looked up on window by
            // bracketed string keys.
            Assert.Equal("window[\"app\"][\"show\"](\"it\\u0027s \\\"x\\\"\", 1.5, 7, true, null);",
                WebViewExtensions.GetScriptForJavascriptMethodWithArgs("app.show", args, true));
            // A null argument array gives a call with no arguments.
            Assert.Equal("result();", WebViewExtensions.GetScriptForJavascriptMethodWithArgs("result", null, false));
        }
    }

    /// <summary>
    /// Test classes tagged with this name share one xUnit collection, and xUnit does not run tests
    /// of one collection in parallel.
    /// </summary>
    [CollectionDefinition(Name)]
    public class BrowserCollection { public const string Name = "Browser"; }
}
