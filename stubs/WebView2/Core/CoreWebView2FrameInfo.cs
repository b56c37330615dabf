// Stand-in for the Microsoft.Web.WebView2 SDK (a frame's description), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2FrameInfo
    {
        internal CoreWebView2FrameInfo(string name, string source)
        {
            Name = name;
            Source = source;
        }

        public string Name { get; }

        public string Source { get; }
    }
}
