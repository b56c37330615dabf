// Stand-in for the Microsoft.Web.WebView2 SDK (the page settings, with the runtime's defaults), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
        }

        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;

        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;

        public bool AreDevToolsEnabled { get; set; } = true;

        public bool AreHostObjectsAllowed { get; set; } = true;

        public CoreWebView2PdfToolbarItems HiddenPdfToolbarItems { get; set; } = CoreWebView2PdfToolbarItems.None;

        public bool IsBuiltInErrorPageEnabled { get; set; } = true;

        public bool IsGeneralAutofillEnabled { get; set; } = true;

        public bool IsPasswordAutosaveEnabled { get; set; }

        public bool IsPinchZoomEnabled { get; set; } = true;

        public bool IsReputationCheckingRequired { get; set; } = true;

        public bool IsScriptEnabled { get; set; } = true;

        public bool IsStatusBarEnabled { get; set; } = true;

        public bool IsWebMessageEnabled { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;
    }
}
