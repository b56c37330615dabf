/*
 * Caches the creation task of a CoreWebView2Environment for each user-data folder. The task is
 * stored under the lock before creation finishes, so concurrent callers for one folder await the
 * same creation rather than starting a second one. A creation that faults drops out of the cache,
 * and the shutdown event empties it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Web.WebView2.Core;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// One CoreWebView2Environment per user-data folder, shared by the controls that use it until the shutdown
    /// </summary>
    internal static class WebViewEnvironManager
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Folder keys compare case-insensitively, so "C:\Data" and "c:\data" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Task<CoreWebView2Environment>> _environments =
            new Dictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);

        internal static Task<CoreWebView2Environment> GetSharedEnvironmentAsync(string browserArguments, string userDataFolder)
        {
            lock (_lock)
            {
                if (!_environments.TryGetValue(userDataFolder, out var environment))
                {
                    // The shutdown handler is hooked when the first folder goes into an empty
                    // cache.
                    if (_environments.Count == 0)
                        CefSharpSetting.OnShutdowned += OnShutdowned;

                    var options = new CoreWebView2EnvironmentOptions(browserArguments, CefSharpSetting.LangName);
                    // Only on Windows 7 is a fixed runtime folder passed. Elsewhere, null lets
                    // CreateAsync use the installed runtime.
                    var browserFolder = CefSharpSetting.IsWin7 ? CefSharpSetting.BrowserExecutableFolder : null;
                    environment = CoreWebView2Environment.CreateAsync(browserFolder, userDataFolder, options);
                    _environments.Add(userDataFolder, environment);
                    // a failed creation is not kept, so the next control of that folder tries again
                    environment.ContinueWith(t =>
                    {
                        lock (_lock)
                        {
                            // The entry is removed only if it is still this very task, so a newer
                            // creation stored for the folder after a Clear is not dropped.
                            if (_environments.TryGetValue(userDataFolder, out var cached) && cached == t)
                                _environments.Remove(userDataFolder);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
                return environment;
            }
        }

        private static void OnShutdowned(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // Only the cache is emptied; tasks already handed to callers are left as they are.
                _environments.Clear();
            }
        }
    }
}
