// Stand-in for the Microsoft.Web.WebView2 SDK and the Edge WebView2 runtime (the browser environment:
// runtime lookup, user-data folder, factories), used where the OS is not Windows.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        #region Variables

        /// <summary>
        /// The version is fixed here; the real runtime reports the version that is actually
        /// installed.
        /// </summary>
        private const string StandInVersion = "120.0.0.0";

        #endregion

        #region Ctors

        private CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            UserDataFolder = userDataFolder;
            Options = options;
        }

        #endregion

        #region Properties

        /// <summary>Test hook: false makes the runtime look absent.</summary>
        public static bool RuntimeInstalled { get; set; } = true;

        /// <summary>Test hook: the options the environment was created with.</summary>
        public CoreWebView2EnvironmentOptions Options { get; }

        public string BrowserVersionString => StandInVersion;

        public string UserDataFolder { get; }

        #endregion

        #region Methods

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder)
        {
            return GetAvailableBrowserVersionString(browserExecutableFolder, null);
        }

        /// <summary>
        /// Both arguments are ignored; the only check is the RuntimeInstalled hook, while the SDK
        /// searches the given folder and compares versions.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null,
            CoreWebView2EnvironmentOptions environmentOptions = null)
        {
            if (!RuntimeInstalled)
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
            return StandInVersion;
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield();
            GetAvailableBrowserVersionString(browserExecutableFolder);
            if (string.IsNullOrEmpty(userDataFolder))
                userDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    AppDomain.CurrentDomain.FriendlyName + ".WebView2");
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment(userDataFolder, options);
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions()
        {
            return new CoreWebView2ControllerOptions();
        }

        /// <summary>
        /// The icon stream is ignored, and the label also serves as the item's name.
        /// </summary>
        public CoreWebView2ContextMenuItem CreateContextMenuItem(string Label, Stream iconStream,
            CoreWebView2ContextMenuItemKind Kind)
        {
            return new CoreWebView2ContextMenuItem(Label, Label, Kind);
        }

        #endregion
    }
}
