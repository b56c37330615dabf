/*
 * Holds process-wide settings for an embedded WebView2 browser and prepares them before any
 * browser is created. InitializedSettings picks the runtime folder and a log folder, starts the
 * log file and checks that a WebView2 runtime can be found. From the found version it then derives
 * the Windows 7 flag, the DevTools flag and the UI language. LogContext reads LogFolder and
 * CommonAppDataPath from here, so InitializedSettings must run first. Shutdown raises OnShutdowned
 * once and closes the log.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Interop;
using quameVik.CoreCefSharp.Logger;
using quameVik.CoreCefSharp.Properties;
using quameVik.CoreCefSharp.Web;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// Log levels chosen by the caller; InitializedSettings only stores the value in Logseverity.
    /// </summary>
    public enum CefLogSeverity
    {
        Disable,
        Verbose,
        Info,
        Warning,
        Error,
        Fatal
    }

    public static class CefSharpSetting
    {
        #region const field
        public const int __BODY_WIDTH__ = 15;
        public const int __BODY_HEIGHT__ = 40;
        #endregion
        #region Public Field
        public static bool IsDebugNetLog = false;
        public static bool DisabledWebSecurity = true;
        public static string DownloadFilePath = string.Empty;
        #endregion

        #region Internal Field
        /// <summary>
        /// Set to true only after a runtime version was found; Shutdown checks it, so its work runs
        /// once per successful initialization.
        /// </summary>
        internal static bool IsInitialized = false;
        /// <summary>
        /// True when the found version contains the fixed Windows 7 runtime version from EdgeView,
        /// including the fallback version string set on Windows 7.
        /// </summary>
        internal static bool IsWin7 = false;
        internal readonly static string CommonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Empty until InitializedSettings sets it to the explicit language, the detected one, or
        /// "en-US".
        /// </summary>
        internal static string LangName = ""; //not set will be determine inside blow
        internal static string ExecutableFolder;
        internal static string LogFolder;
        internal static bool EnableDevTools = false;
        internal static CefLogSeverity Logseverity = CefLogSeverity.Disable;
        internal static bool IsDebug = false;
        internal static bool IsPrivateMode = false;
        /// <summary>
        /// Folder of a fixed-version runtime. InitializedSettings sets it before the version check,
        /// IsInstalledWebView2 uses it as the second lookup, and GetLangName may replace it with
        /// the installed folder that holds msedgewebview2.exe.
        /// </summary>
        internal static string BrowserExecutableFolder;        
        internal static bool InnerFormatJson = false;
        #endregion

        #region Event

        /// <summary>
        /// Shutdown clears all handlers after raising the event, so each subscriber is called at
        /// most once and must subscribe again after a new initialization.
        /// </summary>
        internal static event EventHandler OnShutdowned;

        #endregion

        #region Private Method

        /// <summary>
        /// Returns the FileVersion of CoreWebView2.dll in the given folder, or in the working
        /// directory when the folder is empty. A missing file or any other error gives an empty
        /// string, which InitializedSettings only writes to the log.
        /// </summary>
        static string GetFileVersion(string dll_path)
        {
            try
            {
                if(dll_path.IsEmpty())
                {
                    dll_path = Environment.CurrentDirectory;
                }
                return FileVersionInfo.GetVersionInfo(Path.Combine(dll_path, "CoreWebView2.dll")).FileVersion;                
            }
            catch { }

            return string.Empty;
        }


        /// <summary>
        /// Runs IsInstalledWebView2 on a pool thread up to two times, pausing 5 ms after each miss,
        /// and blocks the caller with Wait, so the method is synchronous. Example: the first try
        /// fails and the second succeeds, giving true after one delay.
        /// </summary>
        static bool IsInstalledWebView2Async(out string ver)
        {
            bool rc = false;
            string web_ver = "";

            Task.Run(async () =>
            {
                int i = 0;

                while(i < 2)
                {
                    rc = IsInstalledWebView2(out web_ver);

                    if(rc)
                    {
                        break;
                    }
                    ++i;
                    await Task.Delay(5);
                }
            }).Wait();

            // rc and web_ver are written inside the lambda and read only after Wait returns, so
            // the background writes are complete.
            ver = web_ver;
            return rc;
        }

        /// <summary>
        /// Finds the runtime version in three steps: the default lookup, then the fixed-version
        /// folder in BrowserExecutableFolder, then on Windows 7 a hard-coded version string so the
        /// Windows 7 path can still go on. Each failed step is logged, and the result is true when
        /// ver is non-empty.
        /// </summary>
        static bool IsInstalledWebView2(out string ver)
        {
            ver = "";

            try
            {
                ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch
            {
                StringBuilder builder = new StringBuilder();
                // Used only for the log message: the three usual install folders, one per line.
                builder.Append(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)).Append(@"\Microsoft\EdgeWebView\Application")
                    .Append("\r\n\t").Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).Append(@"\Microsoft\EdgeWebView\Application")
                    .Append("\r\n\t").Append(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).Append(@"\Microsoft\EdgeWebView\Application");

                LogContext.Log(string.Format(@"{0} not exist?", builder), nameof(IsInstalledWebView2), false);
                try
                {
                    // BrowserExecutableFolder must be set before this point; InitializedSettings
                    // does that before it calls here.
                    ver = CoreWebView2Environment.GetAvailableBrowserVersionString(BrowserExecutableFolder);
                }
                catch(Exception ex)
                {                    
                    LogContext.Log(BrowserExecutableFolder + " does not exist?", nameof(IsInstalledWebView2), false);
                    LogContext.Log(ex, nameof(IsInstalledWebView2));
                    // NT version 6.1 is Windows 7; on any other system ver stays empty and the
                    // method returns false.
                    NativeMethods.RtlGetNtVersionNumbers(out uint major, out uint minor, out uint build);
                    if(major == 6 && minor == 1)
                    {
                        ver = "Win7.WebView2.109.0.1518.140";
                    }       
                }
            }

            return !ver.IsEmpty();
        }

        #endregion

        #region Methods

        /// <param name="appFolder">applications folder</param>
        /// <param name="logFolder">log files folder</param>
        /// <param name="severity">CefSharpSeverity</param>
        /// <param name="debuggingPort">0=disabled</param>
        public static bool InitializedSettings(string appFolder, string logFolder, 
            bool shutdownExit,
            CefLogSeverity severity = CefLogSeverity.Disable,
            bool crashReport = false, int debuggingPort = 0)
        {
            // Forwards to the main overload with an empty runtime folder and an empty language, so
            // the default Windows 7 runtime folder and a detected language are used.
            return InitializedSettings(appFolder, logFolder,
                severity, debuggingPort, "");
        }

        /// <summary>
        /// Returns false when no runtime is found, after closing the log and leaving IsInitialized
        /// false; otherwise it sets the flags and the language and returns true. The steps run in
        /// this order because the log file name and BrowserExecutableFolder must exist before
        /// IsInstalledWebView2 logs and searches.
        /// </summary>
        public static bool InitializedSettings(string appFolder = "", string logFolder = "",
            CefLogSeverity severity = CefLogSeverity.Disable,
            int debuggingPort = 0, string browserExecutableFolder = "", string lang="")
        {
            Logseverity = severity;

            if(!browserExecutableFolder.IsEmpty())
            {
                BrowserExecutableFolder = browserExecutableFolder;
            }
            else
            {
                // The default is a fixed-version runtime under common application data, in a
                // folder named after the Windows 7 version.
                BrowserExecutableFolder = CommonAppDataPath + @"\Microsoft\EdgeWebView\" + EdgeView.__WIN7_EDGEWEBVIEW_VERSION__;
            }

            var commonAppDataFolder = CommonAppDataPath + @"\CefSharp";
            // Example of the folder rule: empty becomes the common "CefSharp" folder, "D:\Logs"
            // becomes "D:\Logs\CefSharp", and "D:\cefsharplogs" is kept unchanged because the
            // check ignores case.
            if (logFolder.IsEmpty())
            {
                logFolder = commonAppDataFolder;
            }
            else if(!logFolder.ContainIgnoreCase("CefSharp"))
            {
                logFolder = Path.Combine(logFolder, "CefSharp");
            }
            // If the chosen folder cannot be created, the common application data folder is used
            // instead.
            if (!logFolder.CreateDirectory())
            {
                logFolder = commonAppDataFolder;
                logFolder.CreateDirectory();
            }

            string curr_runtime_user = string.Empty;
            // An empty appFolder becomes the application base directory before the identity
            // lookup, so a failing lookup leaves only the user name empty.
            try
            {
                if (appFolder.IsEmpty())
                {
                    appFolder = AppDomain.CurrentDomain.BaseDirectory;
                }

                curr_runtime_user = WindowsIdentity.GetCurrent().Name;
            }
            catch
            {

            }

            LogFolder = logFolder;
            ExecutableFolder = appFolder;
            // Cache cleanup runs on the log folder; ClearWebCache later uses the same folder.
            CacheCleaner.CleanOldCaches(logFolder, 7L);

            // The date in the name comes from ConvertToEast8Time, which matches the daily name
            // LogContext.Log checks, so the first Log call keeps this file.
            LogContext.SetLogFileName(
                Path.Combine(logFolder, $"WebView2.{DateTime.Now.ConvertToEast8Time():yyyyMMdd}.log"));

            if (Directory.Exists(BrowserExecutableFolder))
            {
                LogContext.Log($"Initialized EdgeWebView2 Folder:" + BrowserExecutableFolder, "InitializeSettings", false);
            }

            string WebVersionString = GetFileVersion(appFolder);
            LogContext.Log($"CurrentUser:{curr_runtime_user}, CoreWebView2.dll Ver:{WebVersionString}, Log Folder:{logFolder}", "InitializeSettings", false);

            string webVersion;
            // On failure the log is closed with its end marker and IsInitialized stays false.
            if (!IsInstalledWebView2(out webVersion))
            {
                LogContext.Close();
                return false;
            }

            LogContext.Log($"Microsoft EdgeWebView2:{webVersion}", "0.InitializeSettings", false);
            // Example: the fallback "Win7.WebView2.109.0.1518.140" contains the version, so IsWin7
            // is true; any other version gives false.
            IsWin7 = webVersion.ContainIgnoreCase(EdgeView.__WIN7_EDGEWEBVIEW_VERSION__);
            IsInitialized = true;

            // Any positive port turns on both DevTools and debug mode; a port of 0 or less turns
            // both off.
            EnableDevTools = debuggingPort > 0;
            IsDebug = EnableDevTools;
            // GetLangName runs even when a language is given, because it may also update
            // BrowserExecutableFolder.
            var foundLang = GetLangName(webVersion);
            lang = lang.IsEmpty() ? foundLang : lang;
            // Example: lang "" with "de-DE" detected gives LangName "de-DE". The equality check
            // only skips assigning a value that is already set.
            if (lang.IsEmpty())
            {
                LangName = "en-US";
            }else if (!lang.EqualsIgnoreCase(LangName))
            {
                LangName = lang;
            }

            return IsInitialized;
        }

        /// <summary>
        /// Stores in BrowserExecutableFolder the first of three standard install folders for this
        /// version that holds msedgewebview2.exe, searching in the order x86, 64-bit, then
        /// per-user. It then picks the language: the current culture if that folder has a matching
        /// Locales pak file, "zh-CN" for the three listed Chinese cultures, and "en-US" otherwise
        /// or on any error.
        /// </summary>
        static string GetLangName(string web2Version)
        {
            string locateLang;
            try
            {                
                foreach (string path in new string[] { 
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\EdgeWebView\Application", web2Version), 
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\EdgeWebView\Application", web2Version), 
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\EdgeWebView\Application", web2Version)
                })
                {
                    if(File.Exists(Path.Combine(path, "msedgewebview2.exe")))
                    {
                        BrowserExecutableFolder = path;
                        break;
                    }
                }                                       
                
                string curr_lang = System.Globalization.CultureInfo.CurrentCulture.Name;
                // If no install folder matched, the earlier BrowserExecutableFolder is searched.
                // Example: "fr-FR" with Locales\fr-FR.pak gives "fr-FR"; "zh-SG" without zh-SG.pak
                // gives "zh-CN".
                if(System.IO.File.Exists(System.IO.Path.Combine(BrowserExecutableFolder, $"Locales\\{curr_lang}.pak")))
                {
                    locateLang = curr_lang;                    
                }
                else if ((new[] { "zh-SG", "zh-Hans-MO", "zh-Hans-HK" }).Any(a => a.Equals(curr_lang ?? "", StringComparison.OrdinalIgnoreCase)))
                {
                    locateLang = "zh-CN";                    
                }
                else
                {
                    locateLang = "en-US";
                }
            }
            catch
            {
                locateLang = "en-US";
            }

            return locateLang;
        }


        /// <summary>
        /// Does nothing unless initialized. Handlers run first, while the log is still open; then
        /// they are cleared, the flag is reset and the log is closed with its end marker.
        /// </summary>
        public static void Shutdown()
        {
            if (IsInitialized)
            {
                OnShutdowned?.Invoke(null, EventArgs.Empty);
                OnShutdowned = null;

                IsInitialized = false;

                LogContext.Close();
            }
        }

        /// <summary>
        /// Deletes caches in the same folder that InitializedSettings cleans and logs to.
        /// </summary>
        public static void ClearWebCache()
        {
            CacheCleaner.CleanCaches(CefSharpSetting.LogFolder);
        }
        #endregion
    }


}
