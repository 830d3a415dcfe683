// Stand-in for the WebView2 browser runtime's Microsoft.Web.WebView2.Core types, with only the types and
// members WebView2Control calls. It has no script engine and draws nothing: these are the settings,
// event arguments and enums it passes on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ScrollbarStyle { Default, FluentOverlay }

    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }

    public enum CoreWebView2PdfToolbarItems { None = 0 }

    public enum CoreWebView2BrowserProcessExitKind { Normal, Failed }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        DiskCache = 1 << 6,
        AllProfile = 1 << 13,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CertificateCommonNameIsIncorrect,
        CertificateExpired,
        ClientCertificateContainsErrors,
        CertificateRevoked,
        CertificateIsInvalid,
        ServerUnreachable,
        Timeout,
        ErrorHttpInvalidServerResponse,
        ConnectionAborted,
        ConnectionReset,
        Disconnected,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled,
        RedirectFailed,
        UnexpectedError,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited,
        RenderProcessExited,
        RenderProcessUnresponsive,
        FrameRenderProcessExited,
        UtilityProcessExited,
        SandboxHelperProcessExited,
        GpuProcessExited,
        PpapiPluginProcessExited,
        PpapiBrokerProcessExited,
        UnknownProcessExited,
    }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
        public bool AreBrowserExtensionsEnabled { get; set; }
        public CoreWebView2ScrollbarStyle ScrollBarStyle { get; set; }
        public bool IsCustomCrashReportingEnabled { get; set; }
        public bool ExclusiveUserDataFolderAccess { get; set; }
        public bool EnableTrackingPrevention { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        public bool IsInPrivateModeEnabled { get; set; }
    }

    /// <summary>
    /// The browser environment for one user data folder.
    /// </summary>
    public class CoreWebView2Environment
    {
        private int _nextCommandId;

        private CoreWebView2Environment()
        {
        }

        /// <summary>
        /// This stub gives fixed text here, unlike WebView2, which gives the version of the
        /// installed browser runtime.
        /// </summary>
        public string BrowserVersionString => "stand-in";

        /// <summary>
        /// This event is never raised in this stub, unlike WebView2, which raises it when the
        /// browser process exits.
        /// </summary>
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        /// <summary>
        /// Makes the environment, creating its user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            // A null folder gives a WebView2 folder in the temp path in this stub, unlike
            // WebView2, which makes one beside the host executable. The browser folder and the
            // options are ignored here.
            userDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2");
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();

        /// <summary>
        /// The label, icon and kind are dropped in this stub. The item carries only a command id,
        /// counted from 1 for each environment.
        /// </summary>
        public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream iconStream, CoreWebView2ContextMenuItemKind kind) =>
            new CoreWebView2ContextMenuItem(++_nextCommandId);
    }

    /// <summary>
    /// These values are only stored in this stub and change nothing, unlike WebView2, where each
    /// one takes effect in the browser.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsReputationCheckingRequired { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public CoreWebView2PdfToolbarItems HiddenPdfToolbarItems { get; set; }
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// Both overloads complete at once and clear nothing in this stub, unlike WebView2, which
        /// deletes the given kinds of data from the profile.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) => Task.CompletedTask;

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds, DateTime startTime, DateTime endTime) => Task.CompletedTask;
    }

    public class CoreWebView2ScriptException
    {
        public string Name { get; set; }
        public string Message { get; set; }
        public string ToJson { get; set; }
        public uint LineNumber { get; set; }
        public uint ColumnNumber { get; set; }
    }

    public class CoreWebView2ExecuteScriptResult
    {
        public bool Succeeded { get; set; }
        public string ResultAsJson { get; set; }
        public CoreWebView2ScriptException Exception { get; set; }
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        /// <summary>
        /// This does nothing in this stub, unlike WebView2, where the event waits until its
        /// deferral is completed.
        /// </summary>
        public void Complete() { }

        public void Dispose() { }
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(int commandId)
        {
            CommandId = commandId;
        }

        public int CommandId { get; }

        /// <summary>
        /// This event is never raised in this stub, unlike WebView2, which raises it when the user
        /// picks the item.
        /// </summary>
        public event EventHandler<object> CustomItemSelected;
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        public string ParameterObjectAsJson { get; set; }
        public string SessionId { get; set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception initializationException)
        {
            InitializationException = initializationException;
        }

        public bool IsSuccess => InitializationException == null;
        public Exception InitializationException { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId, bool isUserInitiated)
        {
            Uri = uri;
            NavigationId = navigationId;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool IsUserInitiated { get; }
        public bool IsRedirected { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
        {
            NavigationId = navigationId;
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
            WebErrorStatus = webErrorStatus;
        }

        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        internal CoreWebView2ContentLoadingEventArgs(ulong navigationId) { NavigationId = navigationId; }

        public ulong NavigationId { get; }
        /// <summary>
        /// This is always false in this stub, unlike WebView2, which gives true while an error page
        /// is loading.
        /// </summary>
        public bool IsErrorPage => false;
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
    {
        internal CoreWebView2DOMContentLoadedEventArgs(ulong navigationId) { NavigationId = navigationId; }

        public ulong NavigationId { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public int ExitCode { get; set; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
        public CoreWebView2ProcessFailedReason Reason { get; set; }
        public string FailureSourceModulePath { get; set; }
        public string ProcessDescription { get; set; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; set; }
        public uint BrowserProcessId { get; set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();

        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral();
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public string Name { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral();
    }
}
