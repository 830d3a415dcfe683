/*
 * These tests drive one docked browser control per test through each path from page to program:
 * links to custom schemes, messages sent by the host object, JSON posted as document events, and
 * scripts the program runs in the page. Each test makes a BrowserOnForm and loads a page written
 * to a temp file. It then reads either the events the form recorded or the scripts the control's
 * core was asked to run. Calls into the control go through UiThread.Invoke, and AllOnUiThread
 * confirms that every recorded event came back on that thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using quameVik.CoreCefSharp;
using Xunit;

namespace quameVik.Tests
{
    /// <summary>
    /// What passes between the page and the program, through the control's own handlers.
    /// </summary>
    [Collection(BrowserCollection.Name)]
    public class BrowserMessageTests
    {
        /// <summary>
        /// The core's script list is copied on the UI thread, so the test gets a snapshot that a
        /// script run later cannot change while the test searches it.
        /// </summary>
        private static string[] Scripts(BrowserOnForm browser) =>
            UiThread.Invoke(() => browser.Browser._coreWeb.Scripts.ToArray());

        /// <summary>
        /// Every call writes to the same page.html in the temp folder, so each page replaces the
        /// last. The call returns only after Navigated, and the callers' assertions depend on what
        /// arrived by then.
        /// </summary>
        private static string LoadPage(BrowserOnForm browser, string html)
        {
            var url = Pages.File(html);
            browser.Navigate(url);
            browser.WaitFor("Navigated");
            return url;
        }

        /// <summary>
        /// Each query parameter of a garrovik link becomes a JSON member after the "action" member.
        /// id=42 becomes the number 42, the percent-encoded url and to values come out decoded,
        /// name keeps Jo%20e as written, and the empty parameter is left out. The weixin link
        /// arrives as the raw URL, and about:blank raises no message. The expected order follows
        /// the order of the frames in the page.
        /// </summary>
        [Fact]
        public void CustomSchemes_InFramesReachTheProgram_AndAtTheTopAreCancelled()
        {
            using (var browser = new BrowserOnForm())
            {
                LoadPage(browser, "<iframe src=\"garrovik://open?id=42&amp;url=http%3A%2F%2Fexample.com%2Fa%3Fb%3D1&amp;to=mailto%3Aa%40b.c&amp;name=Jo%20e&amp;empty=\"></iframe>"
                    + "<iframe src='weixin://pay'></iframe><iframe src=\"about:blank\"></iframe><iframe src=\"garrovik://close\"></iframe>");

                var messages = browser.Events.Where(e => e.StartsWith("NewMessage")).ToList();
                Assert.Equal(new[]
                {
                    "NewMessage {\"action\":\"open\",\"id\":42,\"url\":\"http://example.com/a?b=1\",\"to\":\"mailto:a@b.c\",\"name\":\"Jo%20e\"}",
                    "NewMessage weixin://pay",
                    "NewMessage {\"action\":\"close\"}",
                }, messages);
                Assert.True(browser.AllOnUiThread);

                browser.Clear();
                // A top-level navigation to a custom scheme is cancelled before Navigating is
                // raised. The only traces are a NavigateError and the control's Cancel flag.
                browser.Navigate("welmero://login");
                browser.WaitFor("NavigateError");
                Assert.True(UiThread.Invoke(() => browser.Browser.Cancel));
                Assert.DoesNotContain(browser.Events, e => e.StartsWith("Navigating"));
            }
        }

        [Fact]
        public void TheHostObject_SendMessage_RaisesNewMessageOnTheUiThread()
        {
            using (var browser = new BrowserOnForm())
            {
                // The host object is called from the test thread, not the UI thread, yet
                // NewMessage must still be raised on the UI thread.
                new BindingJsObject(browser.Browser).SendMessage("{\"cmd\":\"hello\"}");

                Assert.Equal("NewMessage {\"cmd\":\"hello\"}", browser.WaitFor("NewMessage"));
                Assert.True(browser.AllOnUiThread);
            }
        }

        [Fact]
        public void PostedMessages_RaiseTheDocumentEvents()
        {
            using (var browser = new BrowserOnForm())
            {
                var control = browser.Browser;
                // AllowMouseDown is set before the page loads because the mousedown script checked
                // below is the one injected for this page.
                UiThread.Invoke(() => control.AllowMouseDown = true);
                LoadPage(browser, "<p>page</p>");
                // Clicks reach the program and still focus and select in the page.
                Assert.Contains(Scripts(browser), s => s.Contains("'mousedown'") && !s.Contains("preventDefault"));
                // A DragOver message raises both DragOverDocument and the control's own DragOver,
                // so the test watches both.
                DocumentEventArgs mouseDown = null, dragOver = null;
                DocumentEventArgs doubleClick = null;
                DragEventArgs dragEnter = null, dragOverDrag = null, dragDrop = null;
                control.MouseDownDocument += (s, e) => mouseDown = e;
                control.DragOverDocument += (s, e) => dragOver = e;
                control.DragEnter += (s, e) => dragEnter = e;
                control.DragOver += (s, e) => dragOverDrag = e;
                control.DragDrop += (s, e) => dragDrop = e;
                control.DoubleClick += (s, e) => doubleClick = (DocumentEventArgs)e;

                // Empty text, a truncated object and an object with no type must each be dropped
                // without raising any document event.
                UiThread.Invoke(() =>
                {
                    control.ClickDocument("file:///page.html", "");
                    control.ClickDocument("file:///page.html", "{\"type\":");
                    control.ClickDocument("file:///page.html", "{\"x\":1}");
                });
                Assert.Null(mouseDown);

                UiThread.Invoke(() =>
                {
                    // For MouseDown, the event's Contents is the page URL passed in. For
                    // DoubleClick, Contents is the element member of the JSON.
                    control.ClickDocument("file:///page.html", "{\"type\":\"MouseDown\",\"x\":10,\"y\":20}");
                    control.ClickDocument("file:///page.html", "{\"type\":\"DragEnter\",\"x\":1,\"y\":2}");
                    control.ClickDocument("file:///page.html", "{\"type\":\"DragOver\",\"x\":3,\"y\":4}");
                    // The FileList array becomes the FileDrop string array of the drag data, with
                    // names containing spaces kept whole.
                    control.ClickDocument("file:///page.html", "{\"type\":\"DragDrop\",\"x\":5,\"y\":6,\"FileList\":[\"a.txt\",\"b c.png\"]}");
                    control.ClickDocument("file:///page.html", "{\"type\":\"DoubleClick\",\"x\":7,\"y\":8,\"element\":\"IMG\"}");
                });

                Assert.Equal(("MouseDown", 10, 20, "file:///page.html"), (mouseDown.EventType, mouseDown.X, mouseDown.Y, (string)mouseDown.Contents));
                // The scroll position for going back is asked of the page.
                Assert.Contains(Scripts(browser), s => s.Contains("scrollY: window.scrollY"));
                Assert.Equal((1, 2), (dragEnter.X, dragEnter.Y));
                Assert.Equal(("DragOver", 3, 4), (dragOver.EventType, dragOver.X, dragOver.Y));
                Assert.Equal((3, 4), (dragOverDrag.X, dragOverDrag.Y));
                Assert.Equal(new[] { "a.txt", "b c.png" }, (string[])dragDrop.Data.GetData(DataFormats.FileDrop));
                Assert.Equal((5, 6), (dragDrop.X, dragDrop.Y));
                Assert.Equal(("DoubleClick", 7, 8, "IMG"), (doubleClick.EventType, doubleClick.X, doubleClick.Y, (string)doubleClick.Contents));
            }
        }

        [Fact]
        public void Scripts_ReachThePage_AndOnAFilePageRunAgainAfterTheControlIsSetUpAnew()
        {
            using (var browser = new BrowserOnForm())
            {
                LoadPage(browser, "<input class='name' value='x'>");
                var control = browser.Browser;
                string element = null;
                control.GotDocumentElement += (s, e) => element = e;

                UiThread.Invoke(() =>
                {
                    control.InvokeScript("document.title = 'a';");
                    control.InvokeScript("app.show", "it's", 2);
                    // The class-name helpers escape their values the same way, including the angle
                    // brackets and double quotes given for innerText.
                    control.GetInputElemByClassName("na'me");
                    control.SetInputElemByClassName("name", "va'lue");
                    control.SetElemInnerTextByClassName("name", "<b>\"t\"</b>");
                });

                var scripts = Scripts(browser);
                Assert.Contains("document.title = 'a';", scripts);
                Assert.Contains(scripts, s => s.Contains("const result =app.show(\"it\\u0027s\", 2);"));
                Assert.Contains(scripts, s => s.Contains("getElementsByClassName('na\\u0027me')") && s.Contains("elm[0].value;"));
                Assert.Contains(scripts, s => s.Contains("elm[0].value = 'va\\u0027lue'"));
                Assert.Contains(scripts, s => s.Contains("elm[0].innerText = '\\u003cb\\u003e\\\"t\\\"\\u003c/b\\u003e'"));
                // GetInputElemByClassName answers through GotDocumentElement, and with the result
                // the core gives here the handler receives the text "null".
                Assert.Equal("null", element);

                // A browser process that exits sets the control up anew; the file page's method calls run again.
                browser.Clear();
                // The private method is reached by reflection and called on the UI thread. The new
                // core loads the page again, hence the wait for Navigated.
                UiThread.Invoke(() => typeof(WebView2Control).GetMethod("ReInitializeWebView2", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, null));
                browser.WaitFor("Navigated");
                // The replayed method calls can come after Navigated, so the scripts are polled
                // for up to five seconds.
                var until = DateTime.Now.AddSeconds(5);
                while (!Scripts(browser).Any(s => s.Contains("app.show(")) && DateTime.Now < until) Thread.Sleep(50);
                Assert.Contains(Scripts(browser), s => s.Contains("const result =app.show(\"it\\u0027s\", 2);"));
                // Only method calls are replayed on the new core; a plain script such as the title
                // change is not.
                Assert.DoesNotContain("document.title = 'a';", Scripts(browser));
            }
        }
    }
}
