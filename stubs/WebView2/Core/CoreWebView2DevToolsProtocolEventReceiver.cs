// Stand-in for the Microsoft.Web.WebView2 SDK (a DevTools protocol event receiver), used where the OS is not Windows.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        internal CoreWebView2DevToolsProtocolEventReceiver()
        {
        }

        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;

        internal void Raise(object sender, string parameterObjectAsJson)
        {
            DevToolsProtocolEventReceived?.Invoke(sender,
                new CoreWebView2DevToolsProtocolEventReceivedEventArgs(parameterObjectAsJson, string.Empty));
        }
    }
}
