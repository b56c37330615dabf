// Stand-in for the Microsoft.Web.WebView2 SDK (a file handed over by a web message), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2File
    {
        internal CoreWebView2File(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
