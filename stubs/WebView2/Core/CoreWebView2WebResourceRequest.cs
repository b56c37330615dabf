// Stand-in for the Microsoft.Web.WebView2 SDK (a web resource request), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; set; }
    }
}
