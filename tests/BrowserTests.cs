using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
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
                Assert.Contains($"Navigated {url} 200 back=False forward=False", events);
                Assert.True(browser.AllOnUiThread);
                Assert.Equal(url, browser.Browser.Url);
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
                Assert.Equal($"Navigated {server.Root}b 200 back=True forward=False", browser.WaitFor("Navigated"));
                Assert.True(UiThread.Invoke(() => control.CanGoBack));

                browser.Clear();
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
                browser.Navigate(server.Root + "slow");
                browser.WaitFor("Navigating");
                UiThread.Invoke(control.Stop);
                Assert.StartsWith("NavigateError None None", browser.WaitFor("NavigateError", 5000));
                Assert.DoesNotContain(browser.Events, e => e.StartsWith("Navigated"));
                Assert.True(UiThread.Invoke(() => control.CanGoBack));
            }
        }

        [Fact]
        public void EncryptString_IsDesEcbInLowercaseHex()
        {
            Assert.Equal("2d664e40b52c313c9ddbf8b410deb0fa", WebView2Common.EncryptString("hello world"));
        }

        [Fact]
        public void ImageToIStream_GivesTheImageAsAStreamAndAsAnIStream()
        {
            using (var image = new Bitmap(4, 4))
            {
                var stream = image.GetStream(ImageFormat.Png);
                var png = new byte[8];
                Assert.Equal(0, stream.Position);
                stream.Read(png, 0, 8);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png);

                IStream comStream = image.GetIStream(ImageFormat.Png);
                var head = new byte[8];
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
            }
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
            Assert.Equal(12, x);
            json.ConvertJsonValue("y", out int y);
            Assert.Equal(-3, y);
            Assert.False(json.ConvertJsonValue("missing", out int _));
            Assert.True(json.ConvertJsonValue("FileList", out JsonArray files));
            Assert.Equal(new[] { "a \"b\".txt", "c\u00e9\\d" }, System.Linq.Enumerable.Select(files, f => ((JsonString)f).Value));
            Assert.Equal("true", ((JsonObject)json["deep"]).ConvertJsonString("ok"));
            Assert.Equal("{\"ok\":true,\"none\":null}", JsonParser.SaveString(json["deep"]));

            var written = new JsonObject { { "action", "open" }, { "id", 42 }, { "text", "line\n\"quoted\"" } };
            Assert.Equal("{\"action\":\"open\",\"id\":42,\"text\":\"line\\n\\\"quoted\\\"\"}", JsonParser.SaveString(written));
            Assert.Equal("line\n\"quoted\"", JsonParser.ParseString(JsonParser.SaveString(written)).ConvertJsonString("text"));

            Assert.Null(JsonParser.ParseString(""));
            Assert.Null(JsonParser.ParseString("\"file:///page.html\""));
            Assert.Throws<FormatException>(() => JsonParser.ParseString("{\"type\": \"MouseDown\""));
            Assert.Throws<FormatException>(() => JsonParser.ParseString("{type: 1}"));
        }

        [Fact]
        public void AMethodCall_BecomesAStatementWithJavascriptLiterals()
        {
            var args = new object[] { "it's \"x\"", 1.5, 7, true, null };

            Assert.Equal("app.show(\"it\\u0027s \\\"x\\\"\", 1.5, 7, true, null);",
                WebViewExtensions.GetScriptForJavascriptMethodWithArgs("app.show", args, false));
            Assert.Equal("window[\"app\"][\"show\"](\"it\\u0027s \\\"x\\\"\", 1.5, 7, true, null);",
                WebViewExtensions.GetScriptForJavascriptMethodWithArgs("app.show", args, true));
            Assert.Equal("result();", WebViewExtensions.GetScriptForJavascriptMethodWithArgs("result", null, false));
        }
    }

    [CollectionDefinition(Name)]
    public class BrowserCollection { public const string Name = "Browser"; }
}
