// Stand-in for the Microsoft.Web.WebView2 SDK (the controller options), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions()
        {
        }

        public bool IsInPrivateModeEnabled { get; set; }
    }
}
