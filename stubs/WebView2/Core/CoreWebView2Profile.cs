// Stand-in for the Microsoft.Web.WebView2 SDK and the Edge WebView2 runtime (the browsing profile), used where the OS is not Windows.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Profile
    {
        internal CoreWebView2Profile()
        {
        }

        /// <summary>Test hook: the kinds of data cleared, in order.</summary>
        public List<CoreWebView2BrowsingDataKinds> ClearedKinds { get; } = new List<CoreWebView2BrowsingDataKinds>();

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            ClearedKinds.Add(dataKinds);
            return Task.CompletedTask;
        }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds, DateTime startTime, DateTime endTime)
        {
            return ClearBrowsingDataAsync(dataKinds);
        }
    }
}
