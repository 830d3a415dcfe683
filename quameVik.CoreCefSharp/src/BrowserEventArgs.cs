/*
 * Immutable argument types for the browser control's navigation, load-state, load-error and
 * script-error events, plus the error-code and log-severity enums they use. Each class takes every
 * value in its constructor and exposes it through get-only properties, so no handler can change
 * what a later handler sees.
 */
using System;

namespace quameVik.CoreCefSharp
{
    public class WebNavigatingEventArgs : EventArgs
    {
        public WebNavigatingEventArgs(string url, bool canGoBack, bool canGoForward)
        {
            Url = url;
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
        }

        public string Url { get; }
        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
    }

    /// <summary>
    /// Navigated reuses the navigating arguments and adds the HTTP status, so handlers for either
    /// event read Url, CanGoBack and CanGoForward the same way.
    /// </summary>
    public class WebNavigatedEventArgs : WebNavigatingEventArgs
    {
        public WebNavigatedEventArgs(string url, bool canGoBack, bool canGoForward, int httpStatusCode)
            : base(url, canGoBack, canGoForward)
        {
            HttpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(CefErrorCode errorCode, string errorText, string failedUrl)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
            FailedUrl = failedUrl;
        }

        /// <summary>
        /// Typed as the enum, yet a cast int outside the listed members can still be stored here,
        /// as with any C# enum.
        /// </summary>
        public CefErrorCode ErrorCode { get; }
        public string ErrorText { get; }
        public string FailedUrl { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool canGoBack, bool canGoForward, bool isLoading)
        {
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
            IsLoading = isLoading;
        }

        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
        public bool IsLoading { get; }
    }

    /// <summary>
    /// A script error: the exception as JSON and the page it happened on.
    /// </summary>
    public class UncaughtEventArgs : EventArgs
    {
        public UncaughtEventArgs(string exceptionJson, string url)
        {
            ExceptionJson = exceptionJson;
            Url = url;
        }

        public string ExceptionJson { get; }
        public string Url { get; }
    }

    /// <summary>
    /// Network error codes, numbered as the browser's net errors.
    /// </summary>
    public enum CefErrorCode
    {
        /// <summary>
        /// Zero means no error; every listed failure code is negative.
        /// </summary>
        None = 0,
        TimedOut = -7,
        Unexpected = -9,
        ConnectionReset = -101,
        ConnectionFailed = -102,
        ConnectionAborted = -103,
        InternetDisconnected = -106,
        InvalidRedirect = -303,
        DnsServerFailed = -802,
    }

    public enum CefLogSeverity
    {
        Default = 0,
        /// <summary>
        /// Disable is the value CefSharpSetting.Logseverity starts with.
        /// </summary>
        Disable = 99,
    }
}
