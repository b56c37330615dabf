using System.Runtime.InteropServices;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// The host object that the page reaches as window.chrome.webview.hostObjects.TBWebView
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BindingJsObject
    {
        private readonly WebView2Control _control;

        public string Name { get; set; }

        public BindingJsObject(WebView2Control control)
        {
            _control = control;
        }
    }
}
