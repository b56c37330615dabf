/*
 * Defines shared types for browser events, plus EdgeView, which holds constants and page scripts.
 * CefErrorCode names navigation failure codes and some HTTP statuses. The event argument classes
 * carry the URL, the history state and a Cancel flag for handlers to set. EdgeView's scripts send
 * data back through window.chrome.webview.postMessage or return an object as the script result.
 * UITaskFactory schedules work on the synchronization context of its first successful caller.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows.Forms;

using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Web;
using quameVik.CoreCefSharp.Json;
using quameVik.CoreCefSharp.Logger;
using quameVik.CoreCefSharp.Menu;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// Several names share one number: ConnectionReset and CacheReadFailure are both -101, and
    /// InvalidResponse and InvalidUrl are both -300. Casting a number back and calling ToString can
    /// therefore give either name, so compare values rather than names.
    /// </summary>
    public enum CefErrorCode
    {
        None = 0,
        IoPending = -1,
        Failed = -2,
        Aborted = -3,
        InvalidArgument = -4,
        InvalidHandle = -5,
        FileNotFound = -6,
        TimedOut = -7,
        FileTooBig = -8,
        Unexpected = -9,
        AccessDenied = -10,
        NotImplemented = -11,
        InsufficientResources = -12,
        OutOfMemory = -13,
        UploadFileChanged = -14,
        SocketNotConnected = -15,
        FileExists = -16,
        FilePathTooLong = -17,
        FileNoSpace = -18,
        FileVirusInfected = -19,
        BlockedByClient = -20,
        NetworkChanged = -21,
        BlockedByAdministrator = -22,
        SocketIsConnected = -23,
        BlockedEnrollmentCheckPending = -24,
        UploadStreamRewindNotSupported = -25,
        ContentDecodingInitFailed = -26,
        RedirectCycleDetected = -27,
        ResponseBodyTooBigToDrain = -28,
        ResponseHeadersTooBig = -29,
        AuthInvalidChallenge = -30,
        AuthCredentialsRejected = -31,
        AuthChallengeBadResponse = -32,
        BrowserFetchPrimaryPageHandlerError = -33,
        BrowserFetchSecondaryPageHandlerError = -34,
        BrowserFetchSideLoadedPageHandlerError = -35,
        BrowserFetchAppDefinedPageHandlerError = -36,
        QuicClusterTimeoutsTriggeredConnectionChange = -37,
        ConnectionReset = -101,
        ConnectionAborted = -103,
        ConnectionFailed = -104,
        InternetDisconnected = -106,
        InvalidRedirect = -303,
        DnsServerFailed = -802,
        CacheMiss = -100,
        CacheReadFailure = -101,
        CacheWriteFailure = -102,
        CacheOperationNotSupported = -103,
        CacheOpenFailure = -104,
        CacheCreateFailure = -105,
        CacheRace = -106,
        InsecureResponse = -200,
        NoPrivateKeyForCert = -201,
        AddUserCertFailed = -202,
        InvalidResponse = -300,
        InvalidChunkedEncoding = -301,
        MethodNotSupported = -302,
        UnexpectedProxyAuth = -303,
        EmptyResponse = -324,
        ResponseHeadersMultipleContentLength = -325,
        ResponseHeadersMultipleContentDisposition = -326,
        ResponseHeadersMultipleLocation = -327,
        ResponseHeadersMultipleContentRange = -328,
        ResponseHeadersMultipleContentType = -329,
        Http2Error = -330,
        Http2PingFailed = -331,
        Http2PushedStreamNotAvailable = -332,
        Http2ClaimedPushedStreamResetByServer = -333,
        Http2StreamHasNoTitle = -334,
        Http2StreamClosed = -335,
        Http2ClientRstStreamNoError = -336,
        Http2ClientRstStreamAfterHeaders = -337,
        Http2ClientRstStreamBeforeHeaders = -338,
        Http2ClientRstStreamWhileHeadersActive = -339,
        Http2ClientRstStreamAfterSplitHeaders = -340,
        ClientRstConnection = -341,
        GoawayReceived = -342,
        Http2SpdyPingFailed = -343,
        Http2SpdyStreamErrorNoHistory = -344,
        CertCommonNameInvalid = -200,
        CertDateInvalid = -201,
        CertAuthorityInvalid = -202,
        CertContainsErrors = -203,
        CertNoRevocationMechanism = -204,
        CertUnableToCheckRevocation = -205,
        CertRevoked = -206,
        CertInvalid = -207,
        CertWeakSignatureAlgorithm = -208,
        CertNonUniqueName = -210,
        CertWeakKey = -211,
        CertNameConstraintViolation = -212,
        CertValidityTooLong = -213,
        CertificateTransparencyRequired = -214,
        CertSymantecLegacy = -215,
        CertKnownInterceptionBlocked = -217,
        CertErrorInSpecialCaseList = -218,
        CertEndLast = -219,
        InvalidUrl = -300,
        DisallowedUrlScheme = -301,
        UnknownUrlScheme = -302,
        NotImplementedProtocol = -303,
        InvalidProxyConnectResponse = -310,
        InvalidProxyAuthRequestedWithoutSocketHandle = -311,
        NameNotResolved = -324,
        NameResolutionFailed = -325,
        AddressInvalid = -340,
        AddressUnreachable = -341,
        QuicProtocolError = -350,
        QuicHandshakeFailed = -351,
        SocketNotConnectedOrInvalidStream = -15,
        CookieHasNoExpirationDate = -353,
        ProxyCertificateInvalid = -136,
        ServiceUnavailable = -20,
        BlockedByCsp = -10,
        /// <summary>
        /// Positive values lie outside the negative failure codes. 1000, 2000 and 3000 stand alone,
        /// and 204, 303, 307 and 308 equal HTTP status numbers, so a status cast into this enum can
        /// match a name.
        /// </summary>
        Heap = 1000,
        USB = 2000,
        Sign = 3000,
        NoContent = 204,
        Redirect = 303,
        RedirectSeeOther = 303,
        RedirectTemporary = 307,
        RedirectPermanent = 308
    }

    /// <summary>
    /// Carries an error text and the URL it refers to; both are set once in the constructor.
    /// </summary>
    public class UncaughtEventArgs : EventArgs
    {
        public string ErrorText { get; private set; }

        public string ReferenceUrl { get; private set; }

        public UncaughtEventArgs(string errorText, string url)
        {
            ErrorText = errorText;
            ReferenceUrl = url;
        }
    }

    /// <summary>
    /// Cancel starts false for handlers to set, and HttpStatusCode holds the raw status number.
    /// </summary>
    public class WebNavigatedEventArgs : EventArgs, IWebBrowserEventArgs, IDisposable

    {
        public bool Cancel { get; set; }
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
        public string Url { get; set; }
        public int HttpStatusCode { get; set; }

        public WebNavigatedEventArgs(string url, bool canGoBack, bool canGoForward, int httpStatusCode)
        {
            Cancel = false;
            Url = url;
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
            HttpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// An explicit implementation, callable only through IDisposable, that frees nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }

    /// <summary>
    /// Same shape as WebNavigatedEventArgs without the status code; Cancel starts false for
    /// handlers to set.
    /// </summary>
    public class WebNavigatingEventArgs : EventArgs, IWebBrowserEventArgs, IDisposable

    {
        public bool Cancel { get; set; }
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
        public string Url { get; set; }
        public WebNavigatingEventArgs(string url, bool canGoBack, bool canGoForward)
        {
            Cancel = false;
            Url = url;
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
        }

        void IDisposable.Dispose()
        {
        }
    }

    /// <summary>
    /// Adds a target frame name, which only the Uri constructor fills.
    /// </summary>
    public class WebBrowserNavigatingEventArgs : WebNavigatingEventArgs
    {
        public string TargetFrame { get; private set; }

        /// <summary>
        /// Empty URL and no history, with only Cancel preset; TargetFrame stays null.
        /// </summary>
        public WebBrowserNavigatingEventArgs(bool cancel) : base("", false, false)
        {
            Cancel = cancel;
        }

        /// <summary>
        /// Stores url.AbsoluteUri, so spaces come out escaped as %20. A relative Uri throws
        /// InvalidOperationException and a null one throws NullReferenceException, both before the
        /// base constructor runs.
        /// </summary>
        public WebBrowserNavigatingEventArgs(Uri url, string targetFrameName) : base(url.AbsoluteUri, false, false)
        {
            TargetFrame = targetFrameName;
        }

        /// <summary>
        /// A plain pass-through; TargetFrame stays null.
        /// </summary>
        public WebBrowserNavigatingEventArgs(string url, bool canGoBack, bool canGoForward) : base(url, canGoBack, canGoForward)
        {

        }
    }

    ////////////////////////////////////////////////////
    internal static class EdgeView
    {
        /// <summary>
        /// Backing field, filled lazily by UITaskFactory.
        /// </summary>
        static System.Threading.Tasks.TaskFactory _uiTaskFactory;

        #region Public Constants field

        internal const string __ABOUT_BLANK__ = "about:blank";
        internal const string __JS_VOID__ = "javascript:void(0);";

        /// <summary>
        /// Three custom URL scheme prefixes, stored with their "://" included.
        /// </summary>
        internal const string __AIRDROID_PROTOCOL__ = "airdroid://";
        internal const string __WEIXIN_PROTOCOL__ = "weixin://";
        internal const string __WELMERO_PROTOCOL__ = "welmero://";

        /// <summary>
        /// Sends the document URL to the host as a string message.
        /// </summary>
        internal const string __DOCUMENT_URL_SCRIPT__ = "window.chrome.webview.postMessage(window.document.URL);";

        internal const string __FILE_PROTOCOL__ = "file:///";

        /// <summary>
        /// Wildcard filter that matches any file URL.
        /// </summary>
        internal const string
            __PROTOCOL_FILTER__ = "file://*";

        /// <summary>
        /// Takes the largest of five width and five height measures, so a page counts as big
        /// whether its size sits on body or on the root element. The result is an object returned
        /// as the script result.
        /// </summary>
        internal const string __HTML_BODY_DIM_SCRIPT__
            = @"(function() {
                    var body = document.body;
                    var html = document.documentElement;
                    var width = Math.max(body.scrollWidth, body.offsetWidth, html.clientWidth, html.scrollWidth, html.offsetWidth);
                    var height = Math.max(body.scrollHeight, body.offsetHeight, html.clientHeight, html.scrollHeight, html.offsetHeight);
                    return { width: width, height: height };
                })();";

        /// <summary>
        /// Reads only the root element's scroll size.
        /// </summary>
        internal const string __DOCUMENT_SCROLL_SCRIPT__ = @"(function() {
                        return {
                            width: document.documentElement.scrollWidth,
                            height: document.documentElement.scrollHeight
                        };
                    })();";

        /// <summary>
        /// Returns the size of the first section element, or null when the page has none, so
        /// callers must handle a null result.
        /// </summary>
        internal const string __SECTION_SCRIPT__ = @"(function() {
                    var section = document.querySelector('section');
                    if (section) {
                        var rect = section.getBoundingClientRect();
                        return { width: rect.width, height: rect.height };
                    }
                    return null;
                })();";

        /// <summary>
        /// Returns the full markup of the page, including the root element.
        /// </summary>
        internal const string __HTML_CONTENT_SCRIPT__ = @"(function() {
                        return document.documentElement.outerHTML;
                    })();";

        /// <summary>
        /// Created on the first get from the current synchronization context, so that first get
        /// must run on the UI thread for tasks to run there. With no context,
        /// FromCurrentSynchronizationContext throws; the exception is swallowed, null is returned
        /// and the next get tries again. Once set, the factory is reused from any thread.
        /// </summary>
        internal static TaskFactory UITaskFactory
        {
            get
            {
                if (_uiTaskFactory == null)
                    try
                    {
                        _uiTaskFactory = new TaskFactory(TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    catch { }
                return _uiTaskFactory;
            }
        }

        #endregion

        #region Private Constants field

        /// <summary>
        /// Fixed runtime version for Windows 7; CefSharpSetting uses it for the default runtime
        /// folder and to set IsWin7.
        /// </summary>
        internal const string __WIN7_EDGEWEBVIEW_VERSION__ = "109.0.1518.140";
        #endregion


        #region Scripts
        /// <summary>
        /// Calling preventDefault on every mousedown stops the page's default handling, such as
        /// text selection. The script then posts a MouseDown message with viewport coordinates.
        /// </summary>
        internal const string MouseScript = @"(function() {
                document.addEventListener('mousedown', event => {              
                    event.preventDefault();
                    window.chrome.webview.postMessage({
                        type: 'MouseDown',
                        x: event.clientX,
                        y: event.clientY
                    }, {passive: true});                    
                })})();";

        /// <summary>
        /// The dragenter and dragover handlers must call preventDefault, or the browser does not
        /// fire drop; each posts its type and coordinates. Drop posts only file names, because the
        /// page sees no full paths.
        /// </summary>
        internal const string DragScript = @"(function() {
                document.addEventListener('dragenter', event => {
                    event.preventDefault();
                     window.chrome.webview.postMessage({
                        type: 'DragEnter',
                        x: event.clientX,
                        y: event.clientY
                    });
                });

                document.addEventListener('dragover', event => {
                    event.preventDefault();
                    window.chrome.webview.postMessage({
                        type: 'DragOver',
                        x: event.clientX,
                        y: event.clientY
                    });
                });

                document.addEventListener('drop', async event => {
                    event.preventDefault();

                    var fileList = [];
                    for (const file of event.dataTransfer.files) {
                        fileList.push(file.name);
                    }

                    window.chrome.webview.postMessage({
                        type: 'DragDrop',
                        x: event.clientX,
                        y: event.clientY,
                        FileList: fileList
                    });
                })})();";

        #endregion
    }
}
