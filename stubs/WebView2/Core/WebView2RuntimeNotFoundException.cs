// Stand-in for the Microsoft.Web.WebView2 SDK (the missing-runtime exception), used where the OS is not Windows.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message)
            : base(message)
        {
        }
    }
}
