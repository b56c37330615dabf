// Stand-in for the Microsoft.Web.WebView2 SDK (the arguments of a starting download), used where the OS is not Windows.
using System;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        #region Variables

        private int _holds = 1;
        private Action _continuation;

        #endregion

        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation,
            string resultFilePath)
        {
            DownloadOperation = downloadOperation;
            ResultFilePath = resultFilePath;
        }

        #region Properties

        public CoreWebView2DownloadOperation DownloadOperation { get; }

        public string ResultFilePath { get; set; }

        public bool Handled { get; set; }

        public bool Cancel { get; set; }

        #endregion

        #region Methods

        public CoreWebView2Deferral GetDeferral()
        {
            Interlocked.Increment(ref _holds);
            return new CoreWebView2Deferral(Release);
        }

        /// <summary>Runs the continuation once the handlers have returned and every deferral is done.</summary>
        internal void ContinueWith(Action continuation)
        {
            _continuation = continuation;
            Release();
        }

        private void Release()
        {
            if (Interlocked.Decrement(ref _holds) == 0)
                _continuation?.Invoke();
        }

        #endregion
    }
}
