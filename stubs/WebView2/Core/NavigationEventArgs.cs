// Stand-in for the Microsoft.Web.WebView2 SDK (the initialization and navigation event arguments), used where the OS is not Windows.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception ex)
        {
            InitializationException = ex;
        }

        public bool IsSuccess => InitializationException == null;

        public Exception InitializationException { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId, bool isRedirected)
        {
            Uri = uri;
            NavigationId = navigationId;
            IsRedirected = isRedirected;
        }

        public string Uri { get; }

        public ulong NavigationId { get; }

        public bool IsRedirected { get; }

        /// <summary>
        /// Always false here, while the SDK reports whether the user started the navigation.
        /// </summary>
        public bool IsUserInitiated => false;

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus,
            int httpStatusCode)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
            HttpStatusCode = httpStatusCode;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }

        public int HttpStatusCode { get; }
    }

    /// <summary>
    /// No members here; the SDK's version carries IsErrorPage and NavigationId.
    /// </summary>
    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        internal CoreWebView2ContentLoadingEventArgs()
        {
        }
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
    {
        internal CoreWebView2DOMContentLoadedEventArgs()
        {
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceResponseReceivedEventArgs(string uri, int statusCode)
        {
            Request = new CoreWebView2WebResourceRequest(uri);
            Response = new CoreWebView2WebResourceResponseView(statusCode);
        }

        public CoreWebView2WebResourceRequest Request { get; }

        public CoreWebView2WebResourceResponseView Response { get; }
    }
}
