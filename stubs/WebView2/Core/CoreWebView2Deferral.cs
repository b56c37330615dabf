// Stand-in for the Microsoft.Web.WebView2 SDK (an event deferral), used where the OS is not Windows.
using System;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Deferral : IDisposable
    {
        private Action _complete;

        internal CoreWebView2Deferral(Action complete)
        {
            _complete = complete;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _complete, null)?.Invoke();
        }
    }
}
