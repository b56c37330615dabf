// Stand-in for the Microsoft.Web.WebView2 SDK and the Edge WebView2 runtime (a running download), used where the OS is not Windows.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri, ulong? totalBytesToReceive)
        {
            Uri = uri;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public string Uri { get; }

        public long BytesReceived { get; private set; }

        public ulong? TotalBytesToReceive { get; }

        public string ResultFilePath { get; internal set; }

        public event EventHandler<object> BytesReceivedChanged;

        internal void Report(long bytesReceived)
        {
            BytesReceived = bytesReceived;
            BytesReceivedChanged?.Invoke(this, null);
        }
    }
}
