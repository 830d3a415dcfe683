// A Windows Forms program using the browser control: it docks a tbWebBrowser in a form, navigates to the
// URL or file given on its command line, prints the control's events as they arrive, and closes when the
// page has loaded or failed. Run under xvfb-run: BrowserDemo.exe URL-OR-FILE
using System;
using System.Windows.Forms;
using quameVik.CoreCefSharp;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: BrowserDemo URL-OR-FILE");
            return 2;
        }
        int exitCode = 1;
        var form = new Form { Text = "BrowserDemo", Width = 800, Height = 600 };
        var browser = new tbWebBrowser();
        form.Controls.Add(browser);
        var timeout = new Timer { Interval = 30000 };
        timeout.Tick += (s, e) => { Console.WriteLine("timed out"); form.Close(); };

        browser.Navigating += (s, e) => Console.WriteLine($"Navigating: {e.Url}");
        browser.LoadingStateChanged += (s, e) => Console.WriteLine($"LoadingStateChanged: IsLoading={e.IsLoading}");
        browser.ChangedProgress += (s, progress) => Console.WriteLine($"ChangedProgress: {progress}");
        browser.OnDocumentAvailableMainFrame += (s, e) => Console.WriteLine("OnDocumentAvailableMainFrame");
        browser.NewMessage += (s, msg) => Console.WriteLine($"NewMessage: {msg}");
        browser.Navigated += (s, e) =>
        {
            Console.WriteLine($"Navigated: {e.Url} status={e.HttpStatusCode} Url={browser.Url}");
            exitCode = 0;
            // Let the events already queued for this page arrive before closing.
            form.BeginInvoke(new Action(form.Close));
        };
        browser.NavigateError += (s, e) =>
        {
            Console.WriteLine($"NavigateError: {e.ErrorCode} \"{e.ErrorText}\" {e.FailedUrl}");
            form.BeginInvoke(new Action(form.Close));
        };
        form.Shown += (s, e) => { timeout.Start(); browser.Navigate(args[0]); };
        Application.Run(form);
        return exitCode;
    }
}
