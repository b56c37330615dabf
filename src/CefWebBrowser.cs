/*
 * A browser control whose public constructors all pass the URL, the size and a cache path through
 * one private constructor to WebView2Control.
 */
using System.IO.MemoryMappedFiles;

using System.Windows.Forms;
using quameVik.CoreCefSharp.Extension;
using Microsoft.Web.WebView2.Core;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    public class CefWebBrowser : WebView2Control
    {
        public CefWebBrowser(string url, int width, int height, string cache_path = "") : this(url, width, height, true, cache_path)
        {
        }

        /// <summary>
        /// A call with only url, width and height binds here rather than to the overload with an
        /// optional cache path, and passes an empty cache path.
        /// </summary>
        public CefWebBrowser(string url = "", int width = 0, int height = 0) : this(url, width, height, true)
        {
        }

        CefWebBrowser(string url, int width, int height, bool flag, string cache_path = "") : base(url, width, height, cache_path)
        {
        }
    }
}
