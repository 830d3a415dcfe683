/*
 * Creates one CoreWebView2Environment for the process and hands it to every caller. The first
 * successful call's args and cache_path decide its settings; later calls get the cached
 * environment and their arguments are ignored. If creation with the default runtime fails, it
 * retries with CefSharpSetting.BrowserExecutableFolder, and if both attempts fail the result is
 * null and the next call tries again.
 */
using quameVik.CoreCefSharp.Logger;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;

namespace quameVik.CoreCefSharp
{
    internal static class WebViewEnvironManager
    {
        private static CoreWebView2Environment _sharedEnv;
        private static readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

        internal static async Task<CoreWebView2Environment> GetSharedEnvironmentAsync(
            string args,
            string cache_path)
        {

            // This check is an unlocked fast path. Callers that pass it together wait on the
            // semaphore, and the ?? below stops them from creating a second environment.
            if (_sharedEnv == null)
            {
                await _lock.WaitAsync();
                var envOptions = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = args,
                    AreBrowserExtensionsEnabled = false,
                    ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay,
                    IsCustomCrashReportingEnabled = true,
                    ExclusiveUserDataFolderAccess = true,
                    EnableTrackingPrevention = false,
                    AllowSingleSignOnUsingOSPrimaryAccount = true
                };
                try
                {
                    _sharedEnv = _sharedEnv ?? await CoreWebView2Environment
                   .CreateAsync(null, cache_path, envOptions);
                }
                catch (Exception ex)
                {
                    LogContext.Log(ex, "1.GetSharedEnvironmentAsync");

                    try
                    {
                        _sharedEnv = await CoreWebView2Environment.CreateAsync(
                     CefSharpSetting.BrowserExecutableFolder,
                     cache_path,
                     envOptions);
                    }
                    catch (Exception ex2)
                    {
                        // Both failures are only logged, leaving _sharedEnv null.
                        LogContext.Log(ex2, "2.GetSharedEnvironmentAsync");

                    }
                }
                finally
                {
                    _lock.Release();
                }
            }
            return _sharedEnv;
        }
    }
}
