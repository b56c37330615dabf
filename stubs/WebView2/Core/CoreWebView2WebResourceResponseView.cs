// Stand-in for the Microsoft.Web.WebView2 SDK (a web resource response), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebResourceResponseView
    {
        internal CoreWebView2WebResourceResponseView(int statusCode)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
