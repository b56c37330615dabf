/*
 * Event argument types for load errors and loading state, with their handler delegates. The
 * navigate-error type takes its ErrorCode from a raw status number.
 */
using System;


////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    public class LoadErrorEventArgs : EventArgs
    {
        public string FailedUrl { get; private set; }
        public CefErrorCode ErrorCode { get; private set; }
        public string ErrorText { get; private set; }

        public LoadErrorEventArgs(CefErrorCode errorCode, string errorText, string failedUrl)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
            FailedUrl = failedUrl;
        }
    }

    public delegate void LoadErrorEventHandler(object sender, LoadErrorEventArgs e);
    public delegate void LoadingStateChangedEventHandler(object sender, LoadingStateChangedEventArgs e);


    public class WebBrowserNavigateErrorEventArgs : LoadErrorEventArgs
    {
        public string Url { get; set; }
        public string Frame { get; set; }
        public int StatusCode { get; set; }
        public bool Cancel { get; set; }

        /// <summary>
        /// The status is cast to CefErrorCode without a check: 204 gives NoContent, while 404 has
        /// no name and stays the number 404. ErrorText is empty and FailedUrl equals Url.
        /// </summary>
        public WebBrowserNavigateErrorEventArgs(string url, string frame, int statusCode, bool cancel) : base((CefErrorCode)statusCode, "", url)
        {
            Url = url;
            Frame = frame;
            StatusCode = statusCode;
            Cancel = cancel;
        }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool CanGoForward { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanReload { get; private set; }
        public bool IsLoading { get; private set; }

        /// <summary>
        /// CanReload is the inverse of isLoading: false while loading, true once loading stops.
        /// </summary>
        public LoadingStateChangedEventArgs(bool canGoBack, bool canGoForward, bool isLoading)
        {
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
            IsLoading = isLoading;
            CanReload = !isLoading;
        }
    }
}
