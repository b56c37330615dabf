using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Interop;
using quameVik.CoreCefSharp.Json;
using quameVik.CoreCefSharp.Logger;
using quameVik.CoreCefSharp.Menu;
using quameVik.CoreCefSharp.Properties;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static quameVik.CoreCefSharp.BaseBrowserUserControl;

namespace quameVik.CoreCefSharp
{
    public class WebView2Control : Control
    {
        #region Variables

        /// <summary>
        /// True while a page is loading (OnLoadingStateChanged copies IsLoading into it) and after
        /// a Suspend power event; the Resume branch of the power handler only acts while it is
        /// true, and clears it once the page is resumed or rebuilt.
        /// </summary>
        private bool _isPowerChanged = false;
        /// <summary>
        /// Holds the exact delegate added to the static SystemEvents.PowerModeChanged so Dispose
        /// can remove that same instance; a static event keeps a reference to every subscriber
        /// until it is removed.
        /// </summary>
        private PowerModeChangedEventHandler _powerModeChanged;
        /// <summary>
        /// Pixel edge of the square loading image; it is centred as (Width - 16) / 2, so a
        /// 400-pixel-wide control puts it at x = 192.
        /// </summary>
        private const int LoadingGifSize = 16;
        private PictureBox _picLoading;
        private bool _IsParentForm = false;
        /// <summary>
        /// Shared limit for three counters: main-frame redirects (the third consecutive redirect is
        /// cancelled), automatic reloads after failed navigations (two), and
        /// EnsureCoreWebView2Async attempts in InitializeAsync (two).
        /// </summary>
        private const int MaxRetryCount = 2;
        /// <summary>
        /// Compared with COMException.HResult in InitializeAsync; a match ends initialization at
        /// once, without the retry delay.
        /// </summary>
        private const int E_EXE_MACHINE_TYPE_MISMATCH = unchecked((int)0x800700D8);
        internal WebView2 _webView;
        internal CoreWebView2 _coreWeb;
        /// <summary>
        /// Counts consecutive failed main-frame navigations that triggered a reload; any successful
        /// navigation resets it to 0.
        /// </summary>
        private int _errRetry = 0;
        private bool _isDisposed = false;
        /// <summary>
        /// Recomputed at each non-redirect main-frame navigation start from two of the EdgeView
        /// protocol prefixes; while true, a failed navigation raises no NavigateError and is not
        /// retried.
        /// </summary>
        private bool _isAirdroidProtocol = false;
        /// <summary>
        /// Set by InitializeCoreWebView2Setting once the settings are applied; InitializeAsync then
        /// only refreshes _coreWeb instead of applying them again. ReInitializeWebView2 clears it
        /// for the new WebView2.
        /// </summary>
        internal bool _InitializedCoreWebView2 = false;
        private bool _enabledContextMenu = false;
        /// <summary>
        /// True only after Back actually went back; navigation completion then scrolls to the
        /// vertical offset stored for the URL, and OnContentLoading skips script injection.
        /// Forward, Reload and Navigate clear it.
        /// </summary>
        private bool _scrollBack = false;
        /// <summary>
        /// Latched true by OnSendMessage when a page message contains "triggerNavigating"; while
        /// set, Navigate neither records history nor clears _scrollBack. Only Back resets it.
        /// </summary>
        private bool _triggerNavigating = false;
        /// <summary>
        /// Drop-file mode. Turned on when a file: page finishes loading while external drop is
        /// allowed; from then on OnNavigatingStarting cancels every main-frame navigation and most
        /// other handlers return early. A failed navigation in the same completion clears it; no
        /// other assignment clears it.
        /// </summary>
        private bool _isDropFile = false;
        /// <summary>
        /// Whether the start URL uses EdgeView.__FILE_PROTOCOL__; computed in InitializeAsync and
        /// used for drop mode and for the IsConnected check in OnSendMessage.
        /// </summary>
        private bool _isFileProtocol = false;
        /// <summary>
        /// Starts signalled. NavigateAsync resets it and blocks a thread-pool thread on it until
        /// OnNavigatedCompleted sets it, so awaiting NavigateAsync means awaiting the next
        /// main-frame completion.
        /// </summary>
        private readonly AutoResetEvent _webView2AsyncWait;
        private CoreWebView2Environment _webView2Environment;
        /// <summary>
        /// Maps a context-menu item's CommandId to the MenuObjectRepository entry it should call.
        /// Created only by CreateCustomContextMenu; while null, OnContextMenuRequested builds items
        /// but records no commands.
        /// </summary>
        private Dictionary<int, KeyValuePair<string, object>> _menuMethods;
        /// <summary>
        /// Vertical scroll offset per URL, case-insensitive, held near 20 entries by
        /// AddPositionToHistory, which also creates the map on first use; Back relies on it to
        /// restore the scroll position.
        /// </summary>
        private Dictionary<string, int> _historyPosition;
        /// <summary>
        /// Consecutive redirects of the current main-frame navigation; each non-redirect start
        /// resets it.
        /// </summary>
        private int _redirectCount = 0;
        /// <summary>
        /// Together with _isInitializing, guards InitializeAsync under _syncLock: the constructor
        /// path, InitializeWebView2Environment and Navigate can all reach it, and only one call at
        /// a time may run EnsureCoreWebView2Async. A failed run leaves _isInitialized false so a
        /// later call may try again.
        /// </summary>
        private bool _isInitialized = false;
        private bool _isInitializing = false;
        /// <summary>
        /// Id returned by AddScriptToExecuteOnDocumentCreatedAsync; DisposeCoreWebEvent needs it to
        /// remove that script again.
        /// </summary>
        private string _documentUrlScriptId;

        /// <summary>
        /// Last grandparent name (or parent name when there is no grandparent) seen by
        /// OnParentChanged; a resize pass runs only when this changes.
        /// </summary>
        private string _parentName = string.Empty;

        /// <summary>
        /// When false, the power-mode handler only logs, so the page is neither suspended nor
        /// resumed with the system.
        /// </summary>
        public bool AllowPowerSleep { get; set; } = true;
        public string CachePath { get; set; } = "";
        /// <summary>
        /// When false, OnSizeChanged does nothing at all, not even the base call, so SizeChanged is
        /// not raised.
        /// </summary>
        [DefaultValue(true)]
        public bool IsResized { get; set; } = true;
        /// <summary>
        /// Offset subtracted from the parent's size in OnSizeChanged; negative components make the
        /// control larger than the parent. OnParentChanged fills it from the DPI while it is still
        /// empty, F11 clears it and Escape restores it.
        /// </summary>
        public Size BodySize { get; set; } = Size.Empty;
        /// <summary>
        /// Copy of BodySize taken when F11 is let through, restored on Escape.
        /// </summary>
        private Size _bodySize = Size.Empty;
        /// <summary>
        /// Backing value of ShowLoadingWait; decides whether the loading image is created and
        /// shown.
        /// </summary>
        private bool _bIsShowGif = true;
        public bool ScrollBarsEnabled { get; set; } = true;
        /// <summary>
        /// Selects the chat branch of the DPI offsets in OnParentChanged when the parent is not a
        /// Form.
        /// </summary>
        [DefaultValue(true)]
        public bool IsPageChat { get; set; } = true; //该控件是否用于聊天会话或日志显示，默认为true

        /// <summary>
        /// DocumentCompleted is raised directly from OnBrowserDocumentCompleted after the helper
        /// scripts have run, not through EdgeView.UITaskFactory.
        /// </summary>
        public event EventHandler<WebBrowserDocumentCompletedEventArgs> DocumentCompleted;
        public event NewMessageHandler NewMessage;
        public event EventHandler<WebNavigatedEventArgs> Navigated;
        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<LoadErrorEventArgs> NavigateError;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event WebBrowserProgressHandler ChangedProgress;
        public event EventHandler OnDocumentAvailableMainFrame;

        /// <summary>
        /// These are raised by ClickDocument from messages posted by the injected page scripts, on
        /// the thread ClickDocument runs on.
        /// </summary>
        public event EventHandler<DocumentEventArgs> MouseDownDocument;
        public event EventHandler<DocumentEventArgs> DragOverDocument;
        public event EventHandler<DocumentEventArgs> FileSelected;
        /// <summary>
        /// These hide Control's drag events and DoubleClick; they are raised from page messages in
        /// ClickDocument, not by WinForms drag and drop. A non-null DoubleClick makes every content
        /// load inject the double-click listener.
        /// </summary>
        public new event EventHandler<DragEventArgs> DragEnter;
        public new event EventHandler<DragEventArgs> DragDrop;
        public new event EventHandler<DragEventArgs> DragOver;
        public new event EventHandler DoubleClick;

        /// <summary>
        /// Internal mouse-down hook; OnInitializationCompleted attaches OnMouseDownWebView2 so each
        /// mouse-down records the page's scroll offset into _historyPosition.
        /// </summary>
        internal event EventHandler<DocumentEventArgs> MouseDownWebView2;

        /// <summary>
        /// Lock for the initialization flags, history eviction and host-object removal.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// Most recent URL asked for or completed; exposed as Url, preferred by InitializeAsync
        /// over its own argument, used as the fallback reload target and reported in NavigateError
        /// and UncaughtError.
        /// </summary>
        private string _preInitializeStartUrl = "";
        /// <summary>
        /// URL of the last main-frame navigation that raised Navigating; ReloadWebView2 reloads it
        /// first.
        /// </summary>
        private string _reloadingUrl = "";
        /// <summary>
        /// Host objects added to script, by case-insensitive name, so RemoveRemoteObject can take
        /// them out again.
        /// </summary>
        private readonly Dictionary<string, object> _remoteHost = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        //致命错误事件，通知上层应用发生异常
        public event EventHandler<UncaughtEventArgs> UncaughtError;
        /// <summary>
        /// Raised on each download progress change and once more after the finished file has been
        /// moved; both paths go through UITaskFactory and dispose the args after the handlers run.
        /// </summary>
        public event EventHandler<DownloadEventArgs> DownloadHandler;
        public event EventHandler<KeyEventArgs> PressKeyHandler;
        /// <summary>
        /// Final destination of the current download; the finished file is moved here from
        /// WebView2's result path.
        /// </summary>
        private string _downloadFilepath = string.Empty;
        /// <summary>
        /// True while a download is below 100 percent; OnWebDownloadStarting then cancels a new
        /// download whose path contains this file's base name.
        /// </summary>
        private bool _startingDownload = false;
        /// <summary>
        /// Bit mask tested in OnWebViewKeyDown; only Escape and F11 can be let through with it.
        /// </summary>
        public Keys AllowKeys { get; set; }
        /// <summary>
        /// When false, OnWebDownloadStarting sets Handled so WebView2 shows no download UI of its
        /// own.
        /// </summary>
        public bool AllowDownloadingDialog { get; set; }
        /// <summary>
        /// Read when CoreWebView2 events are wired; when true, popups load in this view instead of
        /// a new window.
        /// </summary>
        public bool AllowRequestedNewWindow { get; set; }
        /// <summary>
        /// When false, OnContentLoading injects the mouse and drag scripts on each load.
        /// </summary>
        public bool AllowOpenDropFile { get; set; }
        /// <summary>
        /// Turning the custom menu on forces EnableDefaultContextMenu off; CreateCustomContextMenu
        /// reads it once during initialization, so it has to be set before CoreWebView2 exists to
        /// take effect.
        /// </summary>
        [DefaultValue(false)]
        public bool IsWebBrowserContextMenuEnabled
        {
            get { return _enabledContextMenu; }
            set
            {
                if (value) EnableDefaultContextMenu = false;
                _enabledContextMenu = value;
            }
        }

        /// <summary>
        /// Proxies WebView2.AllowExternalDrop; reads false and ignores writes while no WebView2
        /// exists.
        /// </summary>
        public virtual bool AllowWebBrowserDrop
        {
            get => _webView != null && _webView.AllowExternalDrop;
            set
            {
                if (_webView != null)
                    _webView.AllowExternalDrop = value;
            }
        }

        /// <summary>
        /// Also forwards to AllowWebBrowserDrop, so the browser accepts files whenever the control
        /// does. In the constructor it runs before the WebView2 exists and only sets the base flag.
        /// </summary>
        public override bool AllowDrop
        {
            get { return base.AllowDrop; }
            set { base.AllowDrop = value; AllowWebBrowserDrop = value; }
        }
        public bool AllowMouseDown { get; set; }
        /// <summary>
        /// Exposes the protected event list publicly.
        /// </summary>
        public new EventHandlerList Events => base.Events;

        public IMenuObjectRepository MenuObjectRepository { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// A lazy loaded Microsoft.Web.WebView2.WinForms.WebView2 instance.
        /// </summary>
        private readonly Lazy<WebView2> WebView2Lazy = new Lazy<WebView2>(() => new WebView2
        {
            // 设置初始大小和位置（可选）
            Location = new Point(0, 0),
            Visible = false, // 需要手动显示
            ZoomFactor = 1.0,
            AllowExternalDrop = false,
            // 设置停靠方式（可选）
            Dock = DockStyle.Fill,
            AccessibleName = "EdgeWebView2",
            Name = "EdgeWebView2"
        });

        #endregion

        #region Ctors

        /// <summary>
        /// Step order matters: InitializeWebView2 must assign _webView before AddControl reads its
        /// handle, and the loading image must exist before AddControl adds it.
        /// </summary>
        internal WebView2Control(string url, int width, int height, string cache_path)
        {
            try
            {
                // Without the global setting initialized, the constructor builds nothing; fields
                // such as _webView2AsyncWait stay null and Dispose likewise returns early.
                if (!CefSharpSetting.IsInitialized) return;

                LogContext.Log("WebView2Control Constructor", "ctor");

                // Initially signalled, so nothing waits before the first navigation starts.
                _webView2AsyncWait = new AutoResetEvent(true);
                _preInitializeStartUrl = url;

                _isDisposed = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();

                Location = Point.Empty;
                // The requested size is kept only when both sides exceed DefaultSize (100 by 100);
                // otherwise docking decides the size.
                if (width > DefaultSize.Width && height > DefaultSize.Height)
                    Size = new Size(width, height);

                Name = nameof(WebView2Control);
                Tag = null;
                DoubleBuffered = true;
                AllowDrop = false;
                Visible = true;
                Dock = DockStyle.Fill;

                // InitializeWebView2 is async void and runs synchronously up to its first await,
                // so _webView is already assigned when the next lines run; the environment and
                // CoreWebView2 finish later.
                InitializeWebView2(url, cache_path);
                // _bIsShowGif still holds its default true here, so the constructor always creates
                // the image.
                if (_bIsShowGif)
                    InitialLoadingGif();

                // BackColor is overridden to mirror the colour to the WebView2, which exists by
                // now.
                BackColor = Color.White;
                AddControl();
                // Power monitoring is attached last; Dispose removes it before anything else.
                SetupPowerMonitoring();
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(WebView2Control));
            }
        }

        /// <summary>
        /// The image is centred against the current size, e.g. a default 100 by 100 control puts it
        /// at (42, 42); OnSizeChanged recentres it later. It stays hidden until
        /// SendImageToBackOrFront(true).
        /// </summary>
        private void InitialLoadingGif()
        {
            try
            {
                _picLoading = new PictureBox();
                ((System.ComponentModel.ISupportInitialize)(_picLoading)).BeginInit();
                _picLoading.BackgroundImageLayout = ImageLayout.Stretch;
                _picLoading.Image = Resources.loading_16;
                _picLoading.Size = new Size(LoadingGifSize, LoadingGifSize);
                _picLoading.Location = new Point((Width - LoadingGifSize) / 2, (Height - LoadingGifSize) / 2);
                _picLoading.TabStop = false;
                _picLoading.TabIndex = 1;
                _picLoading.Visible = false;
                _picLoading.BackColor = Color.White;
                ((System.ComponentModel.ISupportInitialize)(_picLoading)).EndInit();
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(InitialLoadingGif));
            }
        }

        private void AddControl()
        {
            // Drawing is switched off for both window handles while children are added, and the
            // finally block always turns it back on and runs a full layout, even if adding failed.
            // Reading Handle creates a window handle when none exists yet.
            SuspendLayout();
            NativeMethods.Redraw(Handle, false);
            try
            {
                NativeMethods.Redraw(_webView.Handle, false);
                ((System.ComponentModel.ISupportInitialize)_webView).BeginInit();
                CreateControl();
                // Children are added on the UI thread, the loading image first when it exists.
                this.InvokeOnUiThreadIfRequired(() =>
                {
                    if (_picLoading != null)
                        Controls.Add(_picLoading);
                    Controls.Add(_webView);
                });
                ((System.ComponentModel.ISupportInitialize)_webView).EndInit();
                if (CefSharpSetting.IsDebug)
                    LogContext.Log("Adding WebView2 to parent container", nameof(AddControl));
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(AddControl));
            }
            finally
            {
                NativeMethods.Redraw(_webView.Handle, true);
                NativeMethods.Redraw(Handle, true);
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Decides which keys pass: Handled = true marks a key as consumed by the host. With
        /// Control only A, C, V and X pass; Alt combinations never pass; other keys pass if they
        /// are F12 or if KeyCode masked with AllowKeys equals Escape or F11. Example with AllowKeys
        /// = Keys.Escape: Escape gives 27 &amp; 27 = 27 and passes, F11 gives 122 &amp; 27 = 26 and
        /// is blocked. With AllowKeys 0 only F12 passes.
        /// </summary>
        private void OnWebViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control)
            {
                if (e.KeyCode == Keys.A || e.KeyCode == Keys.C || e.KeyCode == Keys.V || e.KeyCode == Keys.X)
                    e.Handled = false;
                else
                    e.Handled = true;
            }
            else if (e.Alt)
            {
                e.Handled = true;
            }
            else
                e.Handled = e.KeyCode != Keys.F12 && (e.KeyCode & AllowKeys) != Keys.Escape &&
                            (e.KeyCode & AllowKeys) != Keys.F11;
            // Keys that pass also reach PressKeyHandler; F11 stashes BodySize and clears it so the
            // control takes the full parent size, and Escape restores the stashed offset.
            if (!e.Handled)
            {
                if (e.KeyCode == Keys.F11)
                {
                    _bodySize = BodySize;
                    BodySize = Size.Empty;
                }
                else if (e.KeyCode == Keys.Escape)
                    BodySize = _bodySize;

                EdgeView.UITaskFactory?.StartNew(() => { PressKeyHandler?.Invoke(this, e); });
            }
        }

        /// <summary>
        /// Subscribed in InitialWebView2Events before EnsureCoreWebView2Async, so it runs for each
        /// new WebView2. On success it applies settings, exposes this control as the TBWebView host
        /// object and detaches itself; on failure it only logs.
        /// </summary>
        private void OnInitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                InitializeCoreWebView2Setting();

                // Registration has to follow InitializeCoreWebView2Setting, which assigns _coreWeb
                // and allows host objects.
                AddRemoteObject("TBWebView", new BindingJsObject(this) { Name = "TBWebViewBindingJavaScript" });

                _webView.CoreWebView2InitializationCompleted -= OnInitializationCompleted;

                // The browser process window is only hidden when not on Windows 7 and logging is
                // enabled.
                if (!CefSharpSetting.IsWin7 && CefSharpSetting.Logseverity != CefLogSeverity.Disable)
                    HideMsEdgeWebView2ExeWindows();

                // Attaching only when no handler exists keeps a re-created WebView2 from adding
                // OnMouseDownWebView2 a second time.
                if (MouseDownWebView2 == null)
                    MouseDownWebView2 += OnMouseDownWebView2;
            }
            else
            {
                LogContext.Log($"WebView2 creation failed with exception:{e.InitializationException}");
            }
        }

        /// <summary>
        /// Finds the browser process by its id and, when it has a main window, passes that handle
        /// to ShowWindow with command 0. With _coreWeb null, .Value throws
        /// InvalidOperationException, which the catch logs.
        /// </summary>
        private void HideMsEdgeWebView2ExeWindows()
        {
            try
            {
                uint? browserProcessId = _coreWeb?.BrowserProcessId;
                var processId = (int)browserProcessId.Value;
                if (CefSharpSetting.IsDebug)
                    LogContext.Log($"WebView2 ProcessId={processId}", nameof(HideMsEdgeWebView2ExeWindows));

                using (var process = Process.GetProcessById(processId))
                {
                    var handle = process.MainWindowHandle;
                    if (handle != IntPtr.Zero)
                        NativeMethods.ShowWindow(handle, 0);
                }
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(HideMsEdgeWebView2ExeWindows));
            }
        }

        /// <summary>
        /// Handles top-level navigation starts. Custom-protocol URLs and every navigation in drop
        /// mode are cancelled and flagged through Cancel; redirects are only counted; any other
        /// start shows the loading image and reports progress 0.1 plus a loading state.
        /// </summary>
        private void OnNavigatingStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWithIgnoreCase(EdgeView.__WELMERO_PROTOCOL__) || _isDropFile)
            {
                e.Cancel = true;
                Cancel = true;
            }
            else
            {
                // A redirect returns before progress, events and the log line; the first two
                // redirects of one navigation proceed and the third is cancelled because the
                // counter then reaches 3.
                if (e.IsRedirected)
                {
                    _redirectCount += 1;
                    if (_redirectCount > MaxRetryCount)
                        e.Cancel = true;
                    return;
                }

                _redirectCount = 0;
                // A fresh navigation, so the counter restarts and the loading image comes to the
                // front.
                SendImageToBackOrFront(true);

                var v = (WebView2)sender;

                OnChangedProgress(0.1);
                OnLoadingStateChanged(new LoadingStateChangedEventArgs(v.CanGoBack, v.CanGoForward, true));
                _isAirdroidProtocol = e.Uri.StartsWithIgnoreCase(EdgeView.__AIRDROID_PROTOCOL__) || e.Uri.StartsWithIgnoreCase(EdgeView.__WEIXIN_PROTOCOL__);
                // Navigating and the reload target are skipped for empty URLs, about:blank and the
                // javascript void URL.
                if (!e.Uri.IsEmpty() && !e.Uri.EqualsIgnoreCase(EdgeView.__ABOUT_BLANK__) && !e.Uri.EqualsIgnoreCase(EdgeView.__JS_VOID__))
                {
                    OnNavigating(new WebNavigatingEventArgs(e.Uri, v.CanGoBack, v.CanGoForward));
                    _reloadingUrl = e.Uri;
                }
            }
            LogContext.Log(string.Join(",", $"Control Name:{Name}", $"Navigating: Uri={e.Uri}", $"NavigationId={e.NavigationId}", $"IsRedirected={e.IsRedirected}", $"IsUserInitiated={e.IsUserInitiated}"));
        }

        /// <summary>
        /// Handles top-level navigation completion. The wait handle is released first so a pending
        /// NavigateAsync ends whatever follows; success raises progress 1, loading false, document
        /// available and Navigated, and failure maps the status to a CefErrorCode, raises
        /// NavigateError and may reload.
        /// </summary>
        private void OnNavigatedCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Set throws once the handle has been disposed; the empty catch keeps completion
                // handling going.
                _webView2AsyncWait?.Set();
            }
            catch
            {
            }

            if (_isDropFile)
                return;

            var v = (WebView2)sender;
            var uri = string.Intern(v.Source?.AbsoluteUri);
            // An empty Source keeps the previous URL.
            _preInitializeStartUrl = v.Source?.OriginalString.NullIfEmpty() ?? _preInitializeStartUrl;
            // Enters drop mode after a file: page loads while external drop is allowed; see
            // _isDropFile.
            _isDropFile = _isFileProtocol && AllowWebBrowserDrop;
            SendImageToBackOrFront(false);

            // Offset stored for the completed URL, used only when _scrollBack is set.
            var pos = _historyPosition.GetValue(uri);
            LogContext.Log(string.Join(",", $"Control Name:{Name}", $"Scroll Position={pos}", $"Navigated: Uri={uri}"));
            if (e.IsSuccess)
            {
                _errRetry = 0;
                OnChangedProgress(1);
                OnLoadingStateChanged(new LoadingStateChangedEventArgs(v.CanGoBack, v.CanGoForward,
                    false));
                OnDocumentAvailable(sender, null);
                OnNavigated(new WebNavigatedEventArgs(uri, v.CanGoBack,
                    v.CanGoForward, e.HttpStatusCode));
                // Only Back sets _scrollBack, so a back navigation returns to the offset saved at
                // the last mouse-down on that page.
                if (_scrollBack)
                    ScrollTo(new Point(0, pos));
            }
            else
            {
                // Failures of navigations started on the app protocol prefixes are neither
                // reported nor retried.
                if (_isAirdroidProtocol)
                    return;

                // Unlisted statuses keep None and the text "None"; certificate statuses keep None
                // and use the status name as text, which the Certificate check below relies on.
                var errType = CefErrorCode.None;
                var errMessage = "None";
                switch (e.WebErrorStatus)
                {
                    case CoreWebView2WebErrorStatus.Unknown:
                        errType = CefErrorCode.None;
                        errMessage = "Indicates that an unknown error occurred.";
                        break;
                    case CoreWebView2WebErrorStatus.CannotConnect:
                        errType = CefErrorCode.ConnectionFailed;
                        errMessage = "Indicates that a connection to the destination was not established.";
                        break;
                    case CoreWebView2WebErrorStatus.ConnectionAborted:
                        errType = CefErrorCode.ConnectionAborted;
                        errMessage = "Server/client initiates disconnection";
                        break;
                    case CoreWebView2WebErrorStatus.Disconnected:
                        errType = CefErrorCode.InternetDisconnected;
                        errMessage = "The Internet connection has been lost";
                        break;
                    case CoreWebView2WebErrorStatus.ConnectionReset:
                        errType = CefErrorCode.ConnectionReset;
                        errMessage = "A connection was reset";
                        break;
                    case CoreWebView2WebErrorStatus.ServerUnreachable:
                        errType = CefErrorCode.DnsServerFailed;
                        errMessage = "Failed to read dnsconfig";
                        break;
                    case CoreWebView2WebErrorStatus.Timeout:
                        errType = CefErrorCode.TimedOut;
                        errMessage = "Indicates that the connection has timed out.";
                        break;
                    case CoreWebView2WebErrorStatus.UnexpectedError:
                        errType = CefErrorCode.Unexpected;
                        errMessage = "Indicates that an unexpected error occurred.";
                        break;
                    case CoreWebView2WebErrorStatus.RedirectFailed:
                        errType = CefErrorCode.InvalidRedirect;
                        errMessage = "Indicates that the request redirect failed.";
                        break;
                    case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                    case CoreWebView2WebErrorStatus.CertificateExpired:
                    case CoreWebView2WebErrorStatus.CertificateRevoked:
                    case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                        errMessage = e.WebErrorStatus.ToString();
                        break;
                }
                _isDropFile = false;
                // Example: an expired certificate gives "Error
                // Contents:CertificateExpired>>>(Error Status:CertificateExpired)", which contains
                // "Certificate".
                errMessage = $"Error Contents:{errMessage}>>>(Error Status:{e.WebErrorStatus})";
                OnNavigateError(new LoadErrorEventArgs(errType, errMessage, _preInitializeStartUrl));
                errMessage.Log("Error:OnNavigatedCompleted");

                // Certificate failures show a short warning page instead of retrying;
                // NavigateToString starts another navigation that also completes through this
                // handler.
                if (errMessage.ContainIgnoreCase("Certificate"))
                {
                    _webView.NavigateToString("<h1>Safety warning</h1><p>Certificate issue detected.</p>");
                    return;
                }

                // Up to two reloads per failure streak: failures one and two reload, the third
                // does not, and any success resets the counter. ReloadWebView2 targets
                // _reloadingUrl, falling back to the start URL.
                if (_errRetry < MaxRetryCount)
                {
                    ReloadWebView2(errMessage);
                    _errRetry += 1;
                }
            }
        }

        /// <summary>
        /// Handles navigation starts in child frames. App-protocol URLs become NewMessage calls:
        /// two prefixes forward the raw URL and the third is turned into JSON first; about:blank
        /// frame loads are cancelled. Nothing runs in drop mode.
        /// </summary>
        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (_isDropFile)
                return;

            var uri = e.Uri;
            if (uri.IsEmpty()) return;

            if (uri.StartsWithIgnoreCase(EdgeView.__WELMERO_PROTOCOL__))
                OnSendMessage(uri);
            else if (uri.StartsWithIgnoreCase(EdgeView.__WEIXIN_PROTOCOL__))
                OnSendMessage(uri);
            else if (uri.StartsWithIgnoreCase(EdgeView.__AIRDROID_PROTOCOL__))
            {
                try
                {
                    // Replace removes every occurrence of the prefix, not only the leading one.
                    var uri2 = uri.Replace(EdgeView.__AIRDROID_PROTOCOL__, "");
                    if (uri2.IsEmpty()) return;

                    var splits = uri2.Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splits.Length == 1 || splits.Length == 2)
                    {
                        var message = string.Empty;
                        var json = new JsonObject() { { "action", splits[0] } };
                        if (splits.Length == 2)
                        {
                            foreach (var split in splits[1].Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var i = split.IndexOf('=');
                                // Pairs without '=', with an empty key (i = 0) or with an empty
                                // value ('=' at the end) are skipped.
                                if (i > 0 && i < split.Length - 1)
                                {
                                    var key = split.Substring(0, i).Trim();
                                    var value = split.Substring(i + 1).Trim();
                                    // Values that parse as Int32 with invariant culture and
                                    // NumberStyles.Any are stored as numbers, so "1,000" becomes
                                    // 1000; other values stay strings and are URL-decoded only
                                    // when they start with http or mailto.
                                    if (Int32.TryParse(value, System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out var result))
                                        json.Add(key, result);
                                    else
                                    {
                                        if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                                            value.StartsWith("mailto", StringComparison.OrdinalIgnoreCase))
                                            value = System.Web.HttpUtility.UrlDecode(value);
                                        json.Add(key, value);
                                    }
                                }
                            }
                        }
                        message = JsonParser.SaveString(json);
                        if (!message.IsEmpty())
                            OnSendMessage(message);
                    }
                }
                catch
                {
                }
            }
            else if (uri.EqualsIgnoreCase(EdgeView.__ABOUT_BLANK__))
            {
                e.Cancel = true;
            }

            LogContext.Log("Control Name:" + Name + ", Url=" + e.Uri);
        }

        /// <summary>
        /// Runs after a child frame finishes; it looks up the stored offset by the top-level Source
        /// rather than the frame URL and, after Back, scrolls to it again.
        /// </summary>
        private void OnFrameNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_isDropFile)
                return;

            var coreWeb = (CoreWebView2)sender;
            var uri = string.Intern(coreWeb.Source);
            var pos = _historyPosition.GetValue(uri);
            LogContext.Log(string.Join(",", $"Control Name:{Name}", $"Scroll Position={pos}", $"Scroll Back:{_scrollBack}, Url:{uri}"));
            if (_scrollBack)
                ScrollTo(new Point(0, pos));
        }
        /// <summary>
        /// Runs when new content begins loading. Outside a back navigation, with mouse or drop
        /// support on and AllowOpenDropFile off, it injects the helper scripts and raises
        /// DocumentCompleted, and this happens before the drop-mode return. Double-click injection
        /// and progress follow only outside drop mode.
        /// </summary>
        private void OnContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            if (!_scrollBack)
            {
                if (AllowMouseDown || AllowDrop || AllowWebBrowserDrop)
                {
                    if (!AllowOpenDropFile)
                        OnBrowserDocumentCompleted();
                }
            }

            if (_isDropFile)
                return;
            if (DoubleClick != null)
                InjectJsDoubleClickEvent();
            OnChangedProgress(1);
        }

        /// <summary>
        /// Hides the loading image and reports full progress once the DOM is parsed.
        /// </summary>
        private void OnDOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (_isDropFile)
                return;

            SendImageToBackOrFront(false);
            OnChangedProgress(1);
        }

        /// 定义：处理收到的网页消息
        private void OnReceivedMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages come from the scripts injected by this control. With AllowEmbedLoading the
            // loading image is shown for each message.
            LogContext.Log($"AllowWebBrowserDrop={AllowWebBrowserDrop}, Source={e.Source}," +
                           $"WebMessageAsJson={e.WebMessageAsJson}");

            if (AllowEmbedLoading) SendImageToBackOrFront(true);

            try
            {
                // Post queues ClickDocument on the current synchronization context so the WebView2
                // event returns before subscribers run. On Windows 7 the additional objects are
                // not read and ClickDocument falls back to data inside the JSON. A null Current
                // throws and is logged.
                SynchronizationContext.Current.Post(_ =>
                {
                    ClickDocument(e.Source, e.WebMessageAsJson,
                        CefSharpSetting.IsWin7 ? null : e.AdditionalObjects);
                }, null);
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(OnReceivedMessage));
            }
        }

        /// <summary>
        /// Logs details of a failed browser-side process and, for browser, renderer and helper
        /// process failures, reloads the last URL through ReloadWebView2, which does nothing once
        /// _coreWeb is null. Frame renderer exits are only logged together with the affected
        /// frames.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                StringBuilder errorMessage = new StringBuilder();
                errorMessage.AppendLine($"ExitCode={e.ExitCode}, ProcessFailedKind={e.ProcessFailedKind}")
                    .AppendLine($"ProcessDescription={e.ProcessDescription}")
                    .AppendLine($"Reason={e.Reason}");
                // FailureSourceModulePath is not read on Windows 7.
                if (!CefSharpSetting.IsWin7)
                    errorMessage.AppendLine($"FailureSourceModulePath={e.FailureSourceModulePath}");

                string reason = $"Failed Kind:{e.ProcessFailedKind}";
                switch (e.ProcessFailedKind)
                {
                    case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                        ReloadWebView2(reason);
                        break;
                    case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    case CoreWebView2ProcessFailedKind.RenderProcessExited:
                        ReloadWebView2(reason);
                        break;
                    case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                        foreach (var f in e.FrameInfosForFailedProcess)
                        {
                            errorMessage.AppendLine($"Frame Name:{f.Name}, Source:{f.Source}");
                        }
                        break;
                    case CoreWebView2ProcessFailedKind.GpuProcessExited:
                    case CoreWebView2ProcessFailedKind.SandboxHelperProcessExited:
                    case CoreWebView2ProcessFailedKind.UtilityProcessExited:
                    case CoreWebView2ProcessFailedKind.PpapiPluginProcessExited:
                    case CoreWebView2ProcessFailedKind.PpapiBrokerProcessExited:
                    case CoreWebView2ProcessFailedKind.UnknownProcessExited:
                        ReloadWebView2(reason);
                        break;
                    default:
                        errorMessage.AppendLine("Unhandled process failure type.");
                        break;
                }
                LogContext.Log(errorMessage.ToString(), nameof(OnProcessFailed));
            }
            catch (Exception ex)
            {
                ex.Log(nameof(OnProcessFailed));
            }
        }

        /// <summary>
        /// Replaces WebView2's menu with the items of ContextMenuStrip. The deferral completes when
        /// the using block ends, after the menu list has been rebuilt.
        /// </summary>
        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            if (IsWebBrowserContextMenuEnabled && ContextMenuStrip != null)
            {
                using (e.GetDeferral())
                {
                    try
                    {
                        // Removes entries from the end until none remain; with Count 0, i becomes
                        // -1 and the loop stops, so the inserts below start at index 0 and keep
                        // ContextMenuStrip order (0, 1, 2, ...).
                        int i = e.MenuItems.Count - 1;
                        for (; i >= 0; i = e.MenuItems.Count - 1)
                        {
                            e.MenuItems.RemoveAt(i);
                        }

                        foreach (ToolStripItem item in ContextMenuStrip.Items)
                        {
                            CoreWebView2ContextMenuItem desiredNode = null;
                            if (item is ToolStripMenuItem)
                            {
                                // Item images are passed as PNG streams; items without an image
                                // get no icon.
                                Stream ico = item.Image == null ? null : ImageToIStream.GetStream(item.Image, ImageFormat.Png);
                                desiredNode =
                                    _webView2Environment.CreateContextMenuItem(item.Text, ico,
                                        CoreWebView2ContextMenuItemKind.Command);

                                // A command is mapped only when the repository has a method under
                                // the item's Name; an existing CommandId entry is replaced, since
                                // Add would throw on a duplicate key.
                                if (MenuObjectRepository?.MenuMethods?.ContainsKey(item.Name) == true)
                                {
                                    var method = MenuObjectRepository.MenuMethods[item.Name];
                                    if (_menuMethods != null)
                                    {
                                        var commandId = desiredNode.CommandId;
                                        if (!_menuMethods.ContainsKey(commandId))
                                            _menuMethods.Add(commandId, method);
                                        else
                                            _menuMethods[commandId] = method;
                                    }
                                }
                                //通过程序触发额外的动作
                                desiredNode.CustomItemSelected += OnCustomItemSelectedMenuItem;
                            }
                            else if (item is ToolStripSeparator)
                            {
                                // Separators carry no icon and no command.
                                desiredNode = _webView2Environment.CreateContextMenuItem(item.Text, null,
                                    CoreWebView2ContextMenuItemKind.Separator);
                            }
                            else if (item is ToolStripComboBox || item is ToolStripTextBox)
                            {
                                // Combo boxes and text boxes are skipped; any other non-menu item
                                // type also leaves desiredNode null and is not inserted.
                                continue;
                            }

                            if (desiredNode != null)
                            {
                                e.MenuItems.Insert(++i, desiredNode);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogContext.Log(ex, nameof(OnContextMenuRequested));
                    }
                }
            }
        }

        /// <summary>
        /// Runs when a custom item is clicked. A CommandId with no mapping yields a default pair
        /// whose Value is null, so nothing is called.
        /// </summary>
        private void OnCustomItemSelectedMenuItem(object sender, object e)
        {
            var desiredNode = (CoreWebView2ContextMenuItem)sender;
            _menuMethods.TryGetValue(desiredNode.CommandId, out var kp);
            if (kp.Value != null)
                MenuObjectRepository.TryCallMethodAsync(kp.Key, kp.Value);
        }

        /// <summary>
        /// Subscribed only when AllowRequestedNewWindow was true during initialization. When
        /// allowed, a well-formed target loads in this view and Handled = true stops a separate
        /// window; otherwise Handled stays false and WebView2 opens its own window.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            using (e.GetDeferral())
            {
                // 取消新窗口的打开，如果你想直接在当前WebView中打开新页面
                LogContext.Log(
                    $"Control Name:{Name}==>{e.Uri}, Handled={e.Handled}, Name={e.Name}, IsUserInitiated={e.IsUserInitiated}");
                if (AllowRequestedNewWindow)
                {
                    var uri = e.Uri.FormatUrl();
                    if (!uri.IsEmpty() && Uri.IsWellFormedUriString(uri, UriKind.RelativeOrAbsolute))
                        _webView.Source = new Uri(uri);
                }
                e.Handled = AllowRequestedNewWindow;
            }
        }

        /// <summary>
        /// Logs every response whose status is not 200, including redirects and 304 responses.
        /// </summary>
        private void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            var response = e.Response;
            if (response == null) return;
            if (response.StatusCode != 200)
            {
                LogContext.Log($"Control Name:{Name}==>Uri:{e.Request.Uri}, StatusCode:{response.StatusCode}");
            }
        }

        /// <summary>
        /// Chooses where a download ends up and avoids name clashes. The folder comes from
        /// DownloadFilePath, else LogFolder; a DownloadFilePath with an extension counts as a file
        /// path whose folder is used, keeping only the extension as a provisional name, e.g.
        /// D:\out\a.zip gives folder D:\out and name ".zip".
        /// </summary>
        private void OnWebDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            using (e.GetDeferral())
            {
                var downloadFileName = "";
                var folder = CefSharpSetting.DownloadFilePath;
                if (folder.IsEmpty())
                    folder = CefSharpSetting.LogFolder;
                else
                {
                    try
                    {
                        var extension = Path.GetExtension(folder);
                        if (!extension.IsEmpty())
                        {
                            folder = Path.GetDirectoryName(folder);
                            downloadFileName = extension;
                        }
                    }
                    catch
                    {
                    }
                }
                // When LogFolder is empty too, the user profile's Downloads folder is used.
                if (folder.IsEmpty())
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (downloadFileName.IsEmpty())
                    downloadFileName = "temp.tmp";

                // A non-empty WebView2 result path supplies the real file name, replacing the
                // provisional one.
                var resultFilePath = e.ResultFilePath;
                if (!resultFilePath.IsEmpty())
                    downloadFileName = Path.GetFileName(resultFilePath);

                // While a download is running, a new one whose path contains the running file's
                // base name is cancelled without UI.
                if (_startingDownload && !_downloadFilepath.IsEmpty())
                {
                    var fileName = Path.GetFileNameWithoutExtension(_downloadFilepath);
                    if (resultFilePath.ContainIgnoreCase(fileName))
                    {
                        e.Handled = true;
                        e.Cancel = true;
                        return;
                    }
                }
                folder.CreateDirectory();
                // The destination is built with a backslash separator; the file is moved here at
                // 100 percent.
                _downloadFilepath = folder + "\\" + downloadFileName;

                //避免临时文件下载重名在下载路径中
                var fileIndex = 1;
                var directoryName = Path.GetDirectoryName(resultFilePath);
                // Renames WebView2's own target while a file of that name exists: a.pdf becomes
                // a(1).pdf, then a(2).pdf, in the same folder.
                while (File.Exists(resultFilePath))
                {
                    resultFilePath = Path.Combine(directoryName, string.Format("{0}({1}){2}",
                        Path.GetFileNameWithoutExtension(downloadFileName), fileIndex,
                        Path.GetExtension(downloadFileName)));
                    ++fileIndex;
                }

                e.ResultFilePath = resultFilePath;
                // Progress is tracked through BytesReceivedChanged from here on.
                e.Handled = !AllowDownloadingDialog;
                e.DownloadOperation.BytesReceivedChanged += DownloadOperation_BytesReceivedChanged;
            }
        }

        /// <summary>
        /// Reports whole percent as 100 * received / total with integer division, so 512 of 1024
        /// gives 50 and 1023 of 1024 gives 99; an unknown total gives 0. Only when all bytes are in
        /// does the file move to _downloadFilepath on a background thread, after which
        /// DownloadHandler fires once more, with -1 sizes if the move failed.
        /// </summary>
        private void DownloadOperation_BytesReceivedChanged(object sender, object e)
        {
            var op = (CoreWebView2DownloadOperation)sender;
            var total = (long)(op.TotalBytesToReceive ?? 0);
            var progress = total > 0 ? 100 * op.BytesReceived / total : 0;
            var args = new DownloadEventArgs(op.BytesReceived, total, op.ResultFilePath, _downloadFilepath, op.Uri);
            if (progress == 100)
            {
                MoveFileWithThread(op.ResultFilePath, _downloadFilepath, success =>
                {
                    if (!success)
                    {
                        args.BytesReceived = -1L;
                        args.TotalBytesToReceive = -1L;
                    }
                    //通知外部应用下载完成
                    EdgeView.UITaskFactory?.StartNew(() => { using (args) DownloadHandler?.Invoke(this, args); });
                });
                // Cleared right away, before the background move finishes.
                _startingDownload = false;
            }
            else
            {
                _startingDownload = true;
                EdgeView.UITaskFactory?.StartNew(() => { using (args) DownloadHandler?.Invoke(this, args); });
            }
        }

        /// <summary>
        /// Denies unknown permission kinds and grants every other kind without prompting; beyond
        /// Windows 7 the grant is not saved in the profile.
        /// </summary>
        private void OnWebPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            LogContext.Log($"Before>>>Uri={e.Uri}, PermissionKind={e.PermissionKind}, State={e.State}");
            using (e.GetDeferral())
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.UnknownPermission)
                    e.State = CoreWebView2PermissionState.Deny;
                else
                {
                    if (!CefSharpSetting.IsWin7)
                        e.SavesInProfile = false;

                    e.State = CoreWebView2PermissionState.Allow;
                    e.Handled = true;
                }
            }
            LogContext.Log($"After>>>Uri={e.Uri}, PermissionKind={e.PermissionKind}, State={e.State}");
        }

        /// <summary>
        /// These helpers raise events through EdgeView.UITaskFactory; while that factory is null
        /// the events are not raised. Progress values used: 0.1 at navigation start, 1 at content
        /// loading, DOM loaded and successful completion.
        /// </summary>
        private void OnChangedProgress(double progress)
        {
            EdgeView.UITaskFactory?.StartNew(() => { ChangedProgress?.Invoke(this, progress); });
        }

        private void OnDocumentAvailable(object sender, EventArgs e)
        {
            EdgeView.UITaskFactory?.StartNew(() => { OnDocumentAvailableMainFrame?.Invoke(sender, e); });
        }

        private void OnUncaughtError(object sender, UncaughtEventArgs e)
        {
            EdgeView.UITaskFactory?.StartNew(() => { UncaughtError?.Invoke(sender, e); });
        }

        #endregion

        #region Events

        /// <summary>
        /// Keeps the browser filling the client area after a move.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            if (_webView != null && _webView.Bounds != ClientRectangle)
                _webView.Bounds = ClientRectangle;
        }

        /// <summary>
        /// After dispose, layout is skipped. Layout passes caused by a Bounds or Size change skip
        /// the base docking logic; OnSizeChanged sizes the WebView2 itself.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            if (_isDisposed)
                return;

            if (e.AffectedProperty != "Bounds" && e.AffectedProperty != "Size")
                base.OnLayout(e);
        }

        /// <summary>
        /// Sizes the control from its parent minus BodySize, synchronously on the UI thread, then
        /// resizes the WebView2 and recentres the loading image. Nothing happens unless IsResized
        /// is on and both sides exceed 100. Example: a parent of 800 by 600 with BodySize (-18, 0)
        /// gives 818 by 600.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            if (IsResized && Width > DefaultSize.Width && Height > DefaultSize.Height)
            {
                base.OnSizeChanged(e);
                var parentSize = Size.Empty;
                var parentName = "";
                var szBody = BodySize;

                this.InvokeSyncOnUiThreadIfRequired(() =>
                {
                    if (!BodySize.IsEmpty)
                    {
                        // A BodySize negative in both directions is ignored above 96 DPI;
                        // OnParentChanged produces exactly that shape without scroll bars at those
                        // DPIs.
                        var dpi = DpiAware.GetDPI(Parent);
                        if (dpi > 96 && BodySize.Width < 0 && BodySize.Height < 0)
                            szBody = Size.Empty;
                    }
                    // With a grandparent, the parent's size is the base. Without one, the parent's
                    // size is first stored in its Tag, which UpdateParentSize later keeps current.
                    if (Parent?.Parent != null)
                    {
                        parentName = Parent.Parent.Name;
                        parentSize = Parent.Size;
                        // Assigning Size raises SizeChanged again when the value differs, so this
                        // method can run nested inside itself.
                        Size = parentSize - szBody;
                    }
                    else if (Parent != null)
                    {
                        Parent.Tag = Parent.Size;
                        Size = (Size)Parent.Tag - szBody;
                    }

                    // Unless KeepParentSize, the parent is resized to match, so a negative
                    // BodySize also grows the parent.
                    if (!KeepParentSize && Parent != null)
                    {
                        if (!Parent.Size.Equals(Size))
                            Parent.Size = Size;
                    }
                    SuspendLayout();
                    if (_webView != null && _webView.Bounds != ClientRectangle)
                    {
                        _webView?.SuspendLayout();
                        UpdateWebView2Size();
                        _webView?.ResumeLayout();
                    }
                    ResumeLayout(false);
                    // With a grandparent, the image is centred against the grandparent's size.
                    if (_picLoading != null)
                    {
                        var val = Size;
                        if (!parentSize.IsEmpty)
                            val = Parent.Parent.Size;
                        _picLoading.Location = new Point((val.Width - _picLoading.Width) / 2, (val.Height - _picLoading.Height) / 2);
                    }
                });

                if (IsDebugLog || CefSharpSetting.IsDebug)
                {
                    var msgBody = new StringBuilder();
                    if (_webView == null)
                        msgBody.Append($"Initializing UserControl's Size:{Size}");
                    else
                        msgBody.AppendLine($"Control Name:{Name}, Bounds:{Bounds}," +
                                           $"DisplayRectangle:{DisplayRectangle}")
                            .AppendLine($"\t\t\t\t\t\tWebView2 Bounds:{_webView?.Bounds}, BodySize:{szBody}")
                            .AppendLine($"\t\t\t\t\t\tParent Name:{Parent?.Name}, Parent Bounds:{Parent?.Bounds}")
                            .AppendLine($"\t\t\t\t\t\tParent Parent Name:{parentName}, Parent Parent Size:{parentSize}");

                    LogContext.Log(msgBody.ToString(), nameof(OnSizeChanged));
                }
            }
        }

        /// <summary>
        /// Refresh also reruns the sizing logic.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            OnSizeChanged(new EventArgs());
        }

        /// <summary>
        /// Forwards focus into the WebView2 so keyboard input reaches the page.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            if (_isDisposed) return;
            base.OnGotFocus(e);
            _webView?.Focus();
        }

        /// <summary>
        /// Same steps as Refresh but calls base.Refresh directly, so a subclass override of Refresh
        /// is not involved.
        /// </summary>
        private void RefreshExtra()
        {
            base.Refresh();
            OnSizeChanged(new EventArgs());
        }

        /// <summary>
        /// Detects a Form parent, computes BodySize from the DPI when it is still empty (a set
        /// BodySize is kept), logs the layout, and reruns sizing when the parent or grandparent
        /// name changes.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            if (Disposing)
                return;

            base.OnParentChanged(e);
            var parentType = Parent?.GetType();
            var btName = parentType?.BaseType.Name;
            // True when the parent's class derives directly from Form, as designer forms do; a
            // parent that is exactly Form has ContainerControl as its base type and does not
            // count.
            _IsParentForm = btName.EqualsIgnoreCase("Form");
            if (_IsParentForm)
                KeepParentSize = ScrollBarsEnabled;

            if (BodySize.IsEmpty)
            {
                var dpi = DpiAware.GetDPI(Parent);

                var width = 0;
                var height = 0;
                // ratio follows the DPI: 120 gives 1.25, 144 gives 1.5.
                var ratio = dpi * 1.0 / 96.0;
                if (ScrollBarsEnabled)
                {
                    width = CefSharpSetting.__BODY_WIDTH__;
                    height = CefSharpSetting.__BODY_HEIGHT__;

                    // For a Form, width scales with DPI and height grows by 20, 35 or 45 for 96,
                    // 120 or any other DPI.
                    if (_IsParentForm)
                    {
                        width = (int)(CefSharpSetting.__BODY_WIDTH__ * ratio);
                        if (dpi == 96) height += 20;
                        else if (dpi == 120) height += 35;
                        else height += 45;
                    }
                    else if (IsPageChat)  //聊天消息浏览器
                    {
                        // Chat view: no offset at 96 DPI; otherwise width is (int)(-15 * ratio),
                        // e.g. -18 at 120 DPI, since the cast truncates -18.75 toward zero.
                        if (dpi == 96)
                        {
                            width = 0;
                            height = 0;
                        }
                        else
                        {
                            width = (int)(-15 * ratio);
                            height = 0;
                        }
                    }
                    else
                    {
                        // Other views with scroll bars: away from 96 DPI, width shrinks by
                        // (int)(9.5 * ratio), 14 at 144 DPI, and height scales by ratio.
                        if (dpi != 96)
                        {
                            width -= (int)(9.5 * ratio);
                            height = (int)(ratio * height);
                        }
                    }
                }
                else
                {
                    // Without scroll bars: no offset at 96 DPI, otherwise both sides become
                    // (int)(-15 * ratio), -22 at 144 DPI.
                    if (dpi != 96)
                    {
                        width = (int)(-15 * ratio);
                        height = (int)(-15 * ratio);
                    }
                }

                BodySize = new Size(width, height);
            }

            var parentName = Parent?.Parent != null ? Parent.Parent.Name : Parent?.Name;
            LogContext.Log($"Parent:{parentType?.BaseType.FullName}, Parent Bound:{Parent?.Bounds}, " +
                           $"BaseType.Name:{btName}, Size:{Size}, WebView2 Size:{_webView?.Size}," +
                           $"BodySize:{BodySize}, Parent (.Parent) Name:{parentName}\t" +
                           $"Parent Container is Form:{_IsParentForm}, IsPageChat={IsPageChat}");

            // An empty _parentName forces the first pass.
            if (_parentName.IsEmpty() || !_parentName.EqualsIgnoreCase(parentName))
            {
                RefreshExtra();
                _parentName = Parent?.Parent != null ? Parent.Parent.Name : Parent?.Name;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Going back sets _scrollBack so completion scrolls to the stored offset; clearing
        /// _triggerNavigating lets Navigate record history again.
        /// </summary>
        public void Back()
        {
            _scrollBack = _webView?.CanGoBack == true;
            if (_scrollBack)
                _webView?.GoBack();
            _triggerNavigating = false;
        }

        /// <summary>
        /// Records offset 0 for the page being left through AddValue and turns off scroll restoring
        /// before going forward.
        /// </summary>
        public void Forward()
        {
            _scrollBack = false;
            var uri = string.Intern(_webView?.Source?.AbsoluteUri ?? "");
            AddPositionToHistory(uri, 0);
            if (_webView?.CanGoForward == true)
                _webView?.GoForward();
        }

        /// <summary>
        /// Once the count reaches 20, evicts whichever key the dictionary enumerates first, then
        /// stores the pair through AddValue. The lock only covers the removal.
        /// </summary>
        private void AddPositionToHistory(string his, int pos)
        {
            if (_historyPosition == null)
                _historyPosition = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (_historyPosition.Count >= 20)
            {
                var key = _historyPosition.Keys.FirstOrDefault();
                if (key != null)
                {
                    lock (_syncLock)
                    {
                        _historyPosition.Remove(key);
                    }
                }
            }
            _historyPosition?.AddValue(his, pos);
        }

        /// <summary>
        /// true brings the loading image to the front and shows it; false sends it back and hides
        /// it. Unless AllowEmbedLoading, hiding also sets ShowLoadingWait false, which removes and
        /// disposes the image, so it appears only until the first page loads.
        /// </summary>
        private void SendImageToBackOrFront(bool bIsFront)
        {
            if (_bIsShowGif && _picLoading != null)
            {
                this.InvokeOnUiThreadIfRequired(() =>
                {
                    if (bIsFront)
                        _picLoading?.BringToFront();
                    else
                        _picLoading?.SendToBack();
                    _picLoading.Visible = bIsFront;
                });
                if (!bIsFront && !AllowEmbedLoading)
                    ShowLoadingWait = false;
            }
        }

        /// <summary>
        /// Runs a script without waiting for its result; the call is marshalled to the WebView2's
        /// thread with Invoke, and errors are only logged.
        /// </summary>
        public void InvokeScript(string script)
        {
            try
            {
                LogContext.Log("script:" + script, nameof(InvokeScript), !IsDebugLog && !CefSharpSetting.IsDebug);
                if (_webView != null && !_webView.IsDisposed)
                    _webView.Invoke(new MethodInvoker(() => { _coreWeb?.ExecuteScriptAsync(script); }));
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(InvokeScript));
            }
        }

        /// <summary>
        /// Calls a page function with arguments. Null args does nothing, while an empty params list
        /// still runs. Windows 7 uses the ExecuteScriptAsync extension on WebView2; other systems
        /// go through ExecuteScriptResult, which can retry once with a regenerated script.
        /// </summary>
        public void InvokeScript(string method, params object[] args)
        {
            try
            {
                if (args == null)
                    return;

                var strArgs = string.Join(", ", args);
                LogContext.Log("method:" + method + ", Args:" + strArgs, nameof(InvokeScript),
                    !IsDebugLog && !CefSharpSetting.IsDebug);

                if (_webView != null && !_webView.IsDisposed)
                {
                    _webView.Invoke(new MethodInvoker(() =>
                    {
                        if (CefSharpSetting.IsWin7)
                            _webView?.ExecuteScriptAsync(method, args);
                        else
                            ExecuteScriptResult(method, args);
                    }));
                }
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(InvokeScript));
            }
        }

        /// <summary>
        /// Records offset 0 for the current URL and turns off scroll restoring before reloading.
        /// </summary>
        public void Reload()
        {
            _scrollBack = false;
            var uri = string.Intern(_webView?.Source?.AbsoluteUri ?? "");
            AddPositionToHistory(uri, 0);
            _coreWeb?.Reload();
        }

        public void Stop()
        {
            _coreWeb?.Stop();
        }

        /// <summary>
        /// Starts CoreWebView2 creation only when none exists; being async void, callers do not
        /// wait for it.
        /// </summary>
        private async void InitialAsyncWebView2(string url)
        {
            if (_coreWeb == null)
            {
                LogContext.Log("Initializing CoreWebView2... Url:" + url, nameof(InitialAsyncWebView2));
                await InitializeAsync(url);
            }
        }

        /// <summary>
        /// Formats the URL, makes it current and records history unless a page-triggered navigation
        /// is under way or it is a file URL. If CoreWebView2 is not ready, NavigateAsync's Navigate
        /// call is skipped and its wait ends at the next completed navigation, such as the one
        /// InitializeAsync starts from _preInitializeStartUrl, which now holds this URL.
        /// </summary>
        public async void Navigate(string url)
        {
            if (!CefSharpSetting.IsInitialized)
                return;
            if (url.IsEmpty())
                return;
            url = url.FormatUrl();
            _preInitializeStartUrl = string.Intern(url);
            if (!_triggerNavigating)
            {
                if (!url.IsFileUrl())
                    AddPositionToHistory(url, 0);
                _scrollBack = false;
            }
            InitialAsyncWebView2(url);

            await NavigateAsync(url);
        }

        /// <summary>
        /// Scrolls vertically with smooth behaviour; Y = 0 is ignored, so pages with no stored
        /// offset stay where they are. X is not used.
        /// </summary>
        public void ScrollTo(Point pt)
        {
            if (pt.Y == 0)
                return;

            var script = "window.scrollTo({top: " + $"{pt.Y}, " + "behavior: 'smooth'});";
            LogContext.Log("Scroll:" + script, nameof(ScrollTo));
            try
            {
                _ = _coreWeb?.ExecuteScriptAsync(script);
            }
            catch
            {
            }
        }

        public void OpenTaskManagerWindow()
        {
            _coreWeb?.OpenTaskManagerWindow();
        }

        /// <summary>
        /// Clears every profile browsing-data kind between the two times; nothing happens before
        /// CoreWebView2 exists.
        /// </summary>
        public async void ClearWebView2(DateTime startTime, DateTime endTime)
        {
            var options = CoreWebView2BrowsingDataKinds.AllProfile;
            if (_coreWeb != null)
                await _coreWeb.Profile.ClearBrowsingDataAsync(options, startTime, endTime);
        }
        public void ExecuteImageScript()
        {
            if (_webView != null && !_webView.IsDisposed && _coreWeb != null)
            {
                var script = @"(function() {
                            const images = document.getElementsByTagName('img');
                            for (let img of images) {
                                if(img.src.startsWith('file://') || img.src.includes(':/')) {
                                    let originalSrc = img.getAttribute('src');
                                    // 转义路径分隔符
                                    let escapedSrc = originalSrc
                                            .replace(/\\/g, '\\/') // 替换反斜杠
                                            .replace(/\//g, '\\/'); // 替换正斜杠
                        
                                    // 设置新的src属性
                                    img.setAttribute('src', escapedSrc);
                                }
                            }

                            // 返回处理后的HTML
                            return document.documentElement.outerHTML;
                        })();";

                _webView.Invoke(new MethodInvoker(async () =>
                {
                    await _coreWeb.ExecuteScriptAsync(script);
                }));
            }
        }
        /// <summary>
        /// 通过js注入获取选择的文件名称;注意，JS里的单双引号不可大意
        /// txtSource.style.display=='none';
        /// </summary>
        public void InjectElementScript(ElementEventType type = ElementEventType.InputChange, string script = "")
        {
            // Picks a script by type; External runs the caller's script unchanged. Each call adds
            // another capture-phase listener to the current document, and password values are
            // posted as ***.
            var js = string.Empty;
            switch (type)
            {
                case ElementEventType.External:
                    js = script;
                    break;
                case ElementEventType.InputBlur:
                    js = @"
                function getInputElementInfo(element) {
                    return {
                        type: element.type,
                        id: element.id,
                        name: element.name,                     
                        // 特殊处理password类型，不传递实际值（安全考虑）
                        value: element.type === 'password' ? '***' : element.value,
                        isFocused: document.activeElement === element,
                        timestamp: Date.now()
                    };
                }

                document.addEventListener('blur', function(e) {
                    if (e.target.tagName === 'INPUT') {
                        window.chrome.webview.postMessage({
                            eventType: 'InputBlur', // 失焦事件
                            elementInfo: getInputElementInfo(e.target)
                        });
                    }
                }, true);
            ";
                    break;
                // InputChange posts type 'InputChange' with the input's files attached, which
                // ClickDocument turns into FileSelected.
                case ElementEventType.InputChange:
                    js = @"
                // 工具函数：获取input元素的关键信息
                function getInputElementInfo(element) {
                    return {
                        type: element.type,
                        id: element.id,
                        name: element.name,                     
                        // 特殊处理password类型，不传递实际值（安全考虑）
                        value: element.type === 'password' ? '***' : element.value,
                        isFocused: document.activeElement === element,
                        timestamp: Date.now()
                    };
                }

                document.addEventListener('change', function(e) {
                    if (e.target.tagName === 'INPUT') {
                        window.chrome.webview.postMessageWithAdditionalObjects({
                            type: 'InputChange', // 值变更且失焦事件                            
                            element: getInputElementInfo(e.target)
                        }, e.target.files);
                    }
                }, true);               
            ";
                    break;
                case ElementEventType.InputFocus:
                    js = @"
                function getInputElementInfo(element) {
                    return {
                        type: element.type,
                        id: element.id,
                        name: element.name,                     
                        // 特殊处理password类型，不传递实际值（安全考虑）
                        value: element.type === 'password' ? '***' : element.value,
                        isFocused: document.activeElement === element,
                        timestamp: Date.now()
                    };
                }
                
                document.addEventListener('focus', function(e) {
                    if (e.target.tagName === 'INPUT') {
                        window.chrome.webview.postMessage({
                            eventType: 'InputFocus', // 聚焦事件
                            elementInfo: getInputElementInfo(e.target)
                        });
                    }
                }, true);
            ";
                    break;
                case ElementEventType.InputInput:
                    js = @"
             function getInputElementInfo(element) {
                    return {
                        type: element.type,
                        id: element.id,
                        name: element.name,                     
                        // 特殊处理password类型，不传递实际值（安全考虑）
                        value: element.type === 'password' ? '***' : element.value,
                        isFocused: document.activeElement === element,
                        timestamp: Date.now()
                    };
                }

                //监控已有和动态新增的input元素的事件（通过事件委托）
                document.addEventListener('input', function(e) {
                    if (e.target.tagName === 'INPUT') {
                        window.chrome.webview.postMessage({
                            type: 'InputInput', // 实时输入事件
                            element: getInputElementInfo(e.target)
                        });
                    }
                }, true);
            ";
                    break;
                case ElementEventType.ScrollMouse:
                    // ScrollMouse scrolls smoothly to the bottom of the body.
                    js = "window.scrollTo({ top: document.body.scrollHeight, behavior: 'smooth' });";
                    break;
            }

            // Nothing runs before CoreWebView2 exists; the script starts on the WebView2's thread
            // through Invoke.
            if (!js.IsEmpty() && _coreWeb != null)
            {
                _webView.Invoke(new MethodInvoker(async () =>
                {
                    await _coreWeb.ExecuteScriptAsync(js);
                }));
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The 100 by 100 default also serves as the threshold below which the constructor,
        /// OnSizeChanged and UpdateWebView2Size leave sizes alone.
        /// </summary>
        protected override Size DefaultSize
        {
            get { return new Size(100, 100); }
        }

        /// <summary>
        /// Widens logging (size traces, drag messages, script calls) alongside
        /// CefSharpSetting.IsDebug.
        /// </summary>
        [DefaultValue(false)]
        public bool IsDebugLog { get; set; } = false;
        /// <summary>
        /// Set by OnSendMessage when a file page reports triggerPageLoaded with isInit 0.
        /// </summary>
        [DefaultValue(false)]
        public bool IsConnected { get; set; } = false;

        /// <summary>
        /// Default Context Menu 开关
        /// </summary>
        [DefaultValue(false)]
        public bool EnableDefaultContextMenu { get; set; }
        /// <summary>
        /// Read once in InitializeCoreWebView2Setting to enable browser accelerator keys.
        /// </summary>
        [DefaultValue(true)]
        public bool WebBrowserShortcutsEnabled { get; set; }
        /// <summary>
        /// Zoom 倍率，小于 1 缩小，大于 1 放大
        /// </summary>
        [DefaultValue(1.0d)]
        public double ZoomFactor
        {
            // A zoom of 0 is stored as 1.0; without a WebView2 the getter reports 1.0 and the
            // setter is ignored.
            get { return _webView?.ZoomFactor ?? 1.0d; }
            set
            {
                if (_webView != null)
                    _webView.ZoomFactor = value == 0 ? 1.0d : value;
            }
        }

        public bool CanGoBack => _webView?.CoreWebView2?.CanGoBack == true;
        public bool CanGoForward => _webView?.CoreWebView2?.CanGoForward == true;
        /// <summary>
        /// Returns the last requested or completed URL, which can differ from what is on screen
        /// while a navigation is pending.
        /// </summary>
        public string Url => _preInitializeStartUrl;
        /// <summary>
        /// Set to true when OnNavigatingStarting cancels a navigation; nothing here sets it back.
        /// </summary>
        [DefaultValue(false)]
        public bool Cancel { get; set; } = false;

        /// <summary>
        /// When true, OnSizeChanged leaves the parent's size alone; a Form parent sets it from
        /// ScrollBarsEnabled.
        /// </summary>
        public bool KeepParentSize { get; set; } = false;

        [DefaultValue(true)]
        public bool ShowLoadingWait
        {
            // Setting true shows an existing image; setting false removes and disposes it for
            // good, so a later true has nothing to show.
            private get { return _bIsShowGif; }
            set
            {
                _bIsShowGif = value;
                if (_picLoading != null)
                {
                    if (_bIsShowGif)
                    {
                        this.InvokeOnUiThreadIfRequired(() =>
                        {
                            _picLoading.Visible = value;
                        });
                        return;
                    }
                    Controls.Remove(_picLoading);
                    _picLoading.Dispose();
                    _picLoading = null;
                }
            }
        }

        /// <summary>
        /// Keeps the loading image alive after loads and shows it on each page message.
        /// </summary>
        [DefaultValue(false)]
        public bool AllowEmbedLoading { get; set; }

        [DefaultValue(false)]
        public bool InnerFormatJson
        {
            // Backed by a global setting, so it affects every instance.
            get { return CefSharpSetting.InnerFormatJson; }
            set { CefSharpSetting.InnerFormatJson = value; }
        }

        /// <summary>
        /// 自定义数据对象
        /// </summary>
        public new object Tag
        {
            get => base.Tag;
            set { base.Tag = value; }
        }

        #region 更改原有属性，使之对 _webView 实例也生效

        /// <summary>
        /// These use new, so they apply only through a WebView2Control reference; through a Control
        /// reference the base members run and the WebView2 is not updated. Parent.Tag is updated
        /// first, then the base and WebView2 values on the UI thread.
        /// </summary>
        public new int Width
        {
            get => base.Width;
            set
            {
                UpdateParentSize(new Size(value, Height));

                UpdateWebView(() =>
                {
                    if (base.Width != value)
                        base.Width = value;
                }, () =>
                {
                    if (_webView != null)
                        _webView.Width = value;
                });
            }
        }

        public new int Height
        {
            get => base.Height;
            set
            {
                UpdateParentSize(new Size(Width, value));

                UpdateWebView(() =>
                {
                    if (base.Height != value)
                        base.Height = value;
                }, () =>
                {
                    if (_webView != null)
                        _webView.Height = value;
                });
            }
        }

        /// <summary>
        /// Location remembered here is reapplied after each Size change.
        /// </summary>
        private Point _location = Point.Empty;
        public new Point Location
        {
            get => base.Location;
            set
            {
                base.Location = value;
                _location = value;
            }
        }

        public new Size Size
        {
            get => base.Size;
            set
            {
                UpdateParentSize(value);
                base.Size = value;
                if (!_location.IsEmpty)
                {
                    Location = _location;
                }
            }
        }

        public new bool Visible
        {
            get => base.Visible;
            set
            {
                // Also shows or hides a non-Form parent.
                if (Parent != null && !(Parent is Form))
                    Parent.Visible = value;

                UpdateWebView(() =>
                {
                    base.Visible = value;
                }, () =>
                {
                    if (_webView != null)
                        _webView.Visible = value;
                });
            }
        }

        /// <summary>
        /// BackColor and ForeColor are overrides, so they reach the WebView2 through any reference.
        /// </summary>
        public override Color BackColor
        {
            get => base.BackColor;
            set
            {
                UpdateWebView(() =>
                {
                    base.BackColor = value;
                }, () =>
                {
                    if (_webView != null)
                        _webView.BackColor = value;
                });
            }
        }

        public override Color ForeColor
        {
            get => base.ForeColor;
            set
            {
                UpdateWebView(() =>
                {
                    base.ForeColor = value;
                }, () =>
                {
                    if (_webView != null)
                        _webView.ForeColor = value;
                });
            }
        }

        #endregion

        /// <summary>
        /// Power events are removed first in every case. With the library not initialized nothing
        /// else runs, matching the constructor. Otherwise: mark disposed so layout and focus
        /// handlers stop, drop host objects, menus and history, clear event subscribers, unhook
        /// CoreWebView2 (which also nulls _coreWeb), then unhook, remove and dispose the WebView2
        /// and the loading image.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            SystemEvents.PowerModeChanged -= _powerModeChanged;
            if (!CefSharpSetting.IsInitialized)
                return;

            _isDisposed = true;
            try
            {
                RemoveRemoteObject();
                _menuMethods?.Clear();
                _menuMethods = null;
                MenuObjectRepository?.UnRegister(MenuObjectRepository.RegisterMenuName);
                _historyPosition?.Clear();
                _historyPosition = null;

                DisposeWebView2();
                DisposeCoreWebEvent();
                SuspendLayout();
                if (_webView != null)
                {
                    _webView?.Stop();

                    _webView.NavigationStarting -= OnNavigatingStarting;
                    _webView.NavigationCompleted -= OnNavigatedCompleted;
                    _webView.KeyDown -= OnWebViewKeyDown;

                    Controls.Remove(_webView);
                    _webView?.Dispose();
                    _webView = null;
                }

                if (_picLoading != null)
                {
                    Controls.Remove(_picLoading);
                    _picLoading?.Dispose();
                    _picLoading = null;
                }
                ResumeLayout(true);
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, $"Dispose...");
            }

            base.Dispose(disposing);
            LogContext.Log($">>>{disposing}, UserControl's Name:{Name}");
        }

        /// <summary>
        /// Records the scroll offset of the clicked page under the message source URL, so Back can
        /// return to it. The script result is JSON text; a scrollY of 0 or less falls back to the
        /// click Y minus 15, e.g. a click at 200 on an unscrolled page stores 185.
        /// </summary>
        private void OnMouseDownWebView2(object sender, DocumentEventArgs e)
        {

            var script = @"(function() {
                                var body = document.body;
                                var html = document.documentElement;
                                var width = Math.max(body.scrollWidth, body.offsetWidth, html.clientWidth, html.scrollWidth, html.offsetWidth);
                                var height = Math.max(body.scrollHeight, body.offsetHeight, html.clientHeight, html.scrollHeight, html.offsetHeight);
                                return {
                                    scrollX: window.scrollX, 
                                    scrollY: window.scrollY,
                                    scrollWidth: width,
                                    scrollHeight: height
                                };
                            })();";
            // The local function is started and not awaited; its errors are swallowed.
            _ = ExecuteInternal();
            async Task ExecuteInternal()
            {
                try
                {
                    var result = await _coreWeb?.ExecuteScriptAsync(script);

                    var json = JsonParser.ParseString(result);
                    if (json != null)
                    {
                        _ = json.ConvertJsonValue<int>("scrollY", out var y);
                        if (y <= 0)
                            y = e.Y - 15;

                        if (e.Contents != null)
                        {
                            var intern = string.Intern(e.Contents.ToString());
                            AddPositionToHistory(intern, y);
                        }

                        LogContext.Log($"Internal Result:{result}, ({e.X}, {e.Y}), ScrollPosition={y}",
                            "InternalExecuteScript");
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Posts a DoubleClick message with client coordinates and tag name; each content load adds
        /// a listener to the new document.
        /// </summary>
        internal async void InjectJsDoubleClickEvent()
        {
            var script = @"(function() {
                document.addEventListener('dblclick', function(event) {
                    window.chrome.webview.postMessage({
                        type: 'DoubleClick',
                        x: event.clientX,
                        y: event.clientY,
                        element: event.target.tagName
                    });
                })})();";

            if (!script.IsEmpty())
            {
                await _coreWeb.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Injects the mouse script when AllowMouseDown and the drag scripts when drop is on, then
        /// raises DocumentCompleted with the current Source after the script has run. Windows 7
        /// uses EdgeView.DragScript; other systems use the inline version, whose drop sends
        /// event.dataTransfer.files as additional objects so ClickDocument receives
        /// CoreWebView2File entries with paths. preventDefault keeps the browser from handling
        /// dropped files itself.
        /// </summary>
        internal async void OnBrowserDocumentCompleted()
        {
            var script = string.Empty;

            if (AllowMouseDown)
                script = EdgeView.MouseScript;

            if (AllowDrop || AllowWebBrowserDrop)
            {
                if (CefSharpSetting.IsWin7)
                {
                    script += EdgeView.DragScript;
                }
                else
                {
                    script += @"
(function() {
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

                    window.chrome.webview.postMessageWithAdditionalObjects(
                    { 
                         type: 'DragDrop', 
                         x: event.clientX,
                         y: event.clientY
                     }, event.dataTransfer.files);
                })})();";
                }
            }

            if (!script.IsEmpty())
            {
                await _coreWeb.ExecuteScriptAsync(script);
            }
            DocumentCompleted?.Invoke(this, new WebBrowserDocumentCompletedEventArgs(_webView?.Source));
        }

        /// <summary>
        /// Routes a page message by its "type" field: MouseDown, DragEnter, DragOver, DragDrop,
        /// DoubleClick and InputChange raise matching events; other types and any parse error do
        /// nothing.
        /// </summary>
        internal void ClickDocument(string source, string msg, IReadOnlyList<object> additionalObjects = null)
        {
            if (msg.IsEmpty())
                return;
            try
            {
                var parseResult = JsonParser.ParseString(msg);
                if (parseResult != null)
                {
                    var type = parseResult.ConvertJsonString("type");
                    if (type.IsEmpty())
                        return;

                    parseResult.ConvertJsonValue<int>("x", out var x);
                    parseResult.ConvertJsonValue<int>("y", out var y);
                    // For MouseDown, Contents is the message source URL, which OnMouseDownWebView2
                    // uses as the history key.
                    if (type.EqualsIgnoreCase("MouseDown"))
                    {
                        LogContext.Log($"MouseDown:" + msg, nameof(ClickDocument));
                        var docArgs = new DocumentEventArgs
                        {
                            EventType = type,
                            X = x,
                            Y = y,
                            Contents = source
                        };
                        MouseDownDocument?.Invoke(this, docArgs);
                        MouseDownWebView2?.Invoke(this, docArgs);
                    }
                    else if (type.EqualsIgnoreCase("DragEnter") || type.EqualsIgnoreCase("DragOver"))
                    {
                        // WinForms-style args are synthesised: the data holds only the type text
                        // under FileDrop, key state 0, Move, Link and Copy allowed, effect None.
                        var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, type), 0, x, y,
                            DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Copy,
                            DragDropEffects.None);
                        if (type.EqualsIgnoreCase("DragEnter"))
                        {
                            if (IsDebugLog)
                                LogContext.Log("DragEnter:" + msg, nameof(ClickDocument));
                            DragEnter?.Invoke(this, args);
                        }
                        else if (type.EqualsIgnoreCase("DragOver"))
                        {
                            var docArgs = new DocumentEventArgs
                            {
                                EventType = type,
                                X = x,
                                Y = y
                            };
                            DragOverDocument?.Invoke(this, docArgs);
                            DragOver?.Invoke(this, args);
                        }
                    }
                    else if (type.EqualsIgnoreCase("DragDrop"))
                    {
                        if (IsDebugLog)
                            LogContext.Log("DragDrop:" + msg, nameof(ClickDocument));
                        var fileList = new List<string>();
                        // Paths come from CoreWebView2File objects when present, otherwise from a
                        // FileList array inside the JSON, as on Windows 7.
                        if (additionalObjects != null)
                        {
                            foreach (var item in additionalObjects)
                            {
                                if (item is CoreWebView2File f)
                                    fileList.Add(f.Path);
                            }
                        }
                        else
                        {
                            parseResult.ConvertJsonValue<JsonArray>("FileList", out var fileObjs);
                            foreach (var item in fileObjs)
                                fileList.Add(((JsonString)item).Value);
                        }

                        var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, fileList), 0, x, y,
                            DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Copy,
                            DragDropEffects.None);
                        DragDrop?.Invoke(this, args);
                    }
                    else if (type.EqualsIgnoreCase("DoubleClick"))
                    {
                        // Contents carries the tag name of the double-clicked element.
                        var txt = parseResult.ConvertJsonString("element");
                        var docArgs = new DocumentEventArgs
                        {
                            EventType = type,
                            X = x,
                            Y = y,
                            Contents = txt
                        };
                        DoubleClick?.Invoke(this, docArgs);
                    }
                    else if (type.EqualsIgnoreCase("InputChange"))
                    {
                        var id = "";
                        if (parseResult.ConvertJsonValue<JsonObject>("element", out var jsonObject))
                            id = jsonObject.ConvertJsonString("id");
                        var contents = new List<string>();
                        if (additionalObjects != null)
                        {
                            foreach (var item in additionalObjects)
                            {
                                if (item is CoreWebView2File f)
                                    contents.Add(f.Path);
                            }
                        }
                        else
                        {
                            // Without attached files only the file name taken from the input's
                            // value is passed on; if GetFileName throws, Contents becomes null.
                            try
                            {
                                var fileName = Path.GetFileName(jsonObject?.ConvertJsonString("value"));
                                contents.Add(fileName);
                            }
                            catch
                            {
                                contents = null;
                            }
                        }

                        var docArgs = new DocumentEventArgs
                        {
                            ElementID = id,
                            EventType = type,
                            X = x,
                            Y = y,
                            Contents = contents
                        };
                        FileSelected?.Invoke(this, docArgs);
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Wraps the call in a function with try/catch that returns the call's value or {code:
        /// 200}, or {error: message} when it throws, and runs it with ExecuteScriptWithResultAsync.
        /// An exception thrown by the call is caught by the wrapper and counts as success; only
        /// failures the wrapper cannot catch, such as a parse error in the spliced script, raise
        /// UncaughtError, get logged and cause one retry with the script regenerated with its third
        /// argument true.
        /// </summary>
        private string ExecuteScriptResult(string method, params object[] args)
        {
            string script = WebViewExtensions.GetScriptForJavascriptMethodWithArgs(method, args, false);
            var bIsTry = false;
            var bIsSucceeded = false;
            _ = Execute();

            async Task Execute()
            {
                CoreWebView2ExecuteScriptResult result;
                while (true)
                {
                    result = null;
                    bIsSucceeded = false;
                    try
                    {
                        // The generated call is spliced right after "const result =" and before
                        // "return", so it has to end with a semicolon or line break for the
                        // wrapper to parse.
                        string wrappedJavaScript =
                            @"(function(){
                                            try
                                            {
                                                const result =" + script +
                               "return result || {code: 200}; // 添加默认返回值\r\n                                            } \r\n                                            catch (e)\r\n                                            {\r\n                                                return {error: e.message};\r\n                                            }\r\n                                        })(); ";

                        if (_coreWeb == null)
                        {
                            // Without CoreWebView2 no attempt is made and no error is reported.
                            bIsTry = true;
                            break;
                        }
                        result = await _coreWeb?.ExecuteScriptWithResultAsync(wrappedJavaScript);
                        bIsSucceeded = result.Succeeded;
                    }
                    catch
                    {
                        bIsSucceeded = false;
                    }

                    if (!bIsTry && !bIsSucceeded)
                    {
                        bIsTry = true;
                        var err = result?.Exception;
                        OnUncaughtError(_webView, new UncaughtEventArgs(err?.ToJson, _preInitializeStartUrl));
                        LogContext.Log($"ExecuteScript Exception Name:{err?.Name}\nExecuteScript Exception Message:{err?.Message}\n" +
                                       $"ExecuteScript Exception Detail: {err?.ToJson}" +
                                       $"ExecuteScript Exception Location's LineNumber:{err?.LineNumber}, ColumnNumber:{err?.ColumnNumber}");
                        script = WebViewExtensions.GetScriptForJavascriptMethodWithArgs(method, args, true);
                        LogContext.Log($"New Script:{script}");
                        continue;
                    }
                    break;
                }
            }
            return script;
        }

        /// <summary>
        /// Stores the start URL, starts the environment (async void, returning at its first await),
        /// takes the WebView2 from WebView2Lazy, which creates it once, hidden and docked, and
        /// sizes it. The InitializeAsync call here normally returns at once because the environment
        /// is not ready; InitializeWebView2Environment calls it again when it is.
        /// </summary>
        internal async void InitializeWebView2(string url, string cache_path)
        {
            _preInitializeStartUrl = string.Intern(url);
            LogContext.Log(string.Format("{0:G} from ctor", DateTime.Now));
            InitializeWebView2Environment(cache_path);
            _webView = WebView2Lazy.Value;
            UpdateWebView2Size();

            if (!url.IsEmpty())
                await InitializeAsync(url);
        }

        /// <summary>
        /// _isPowerChanged mirrors the loading flag, so a resume during a load also triggers
        /// recovery.
        /// </summary>
        internal void OnLoadingStateChanged(LoadingStateChangedEventArgs e)
        {
            _isPowerChanged = e.IsLoading;
            LogContext.Log($"IsLoading={e.IsLoading}, " +
                           $"CanGoBack={e.CanGoBack}, CanGoForward={e.CanGoForward}");
            EdgeView.UITaskFactory?.StartNew(() => { LoadingStateChanged?.Invoke(this, e); });
        }

        internal void OnNavigated(WebNavigatedEventArgs e)
        {
            EdgeView.UITaskFactory?.StartNew(() => { Navigated?.Invoke(this, e); });
        }

        internal void OnNavigateError(LoadErrorEventArgs e)
        {
            EdgeView.UITaskFactory?.StartNew(() => { NavigateError?.Invoke(this, e); });
        }

        internal void OnNavigating(WebNavigatingEventArgs e)
        {
            EdgeView.UITaskFactory?.StartNew(() => { Navigating?.Invoke(this, e); });
        }

        /// <summary>
        /// Marks a file page connected when it reports triggerPageLoaded with isInit 0, latches
        /// _triggerNavigating, then raises NewMessage with the raw text through UITaskFactory.
        /// </summary>
        internal void OnSendMessage(string msg)
        {
            var result = string.Intern(msg);
            LogContext.Log("OnSendMessage>>>Control Name:" + Name + "==>" + result, "", !IsDebugLog && !CefSharpSetting.IsDebug);
            if (this._isFileProtocol && !IsConnected && msg.ContainIgnoreCase("triggerPageLoaded"))
            {
                if (JsonParser.ParseString(msg).ConvertJsonValue<int>("isInit", out var v) && v == 0)
                    IsConnected = true;
            }
            if (!_triggerNavigating)
                _triggerNavigating = msg.ContainIgnoreCase("triggerNavigating");
            EdgeView.UITaskFactory?.StartNew(() => { NewMessage?.Invoke(this, msg); });
        }

        /// <summary>
        /// Creates CoreWebView2 once and loads the start URL. Guard flags under _syncLock make
        /// concurrent calls return; a COMException is retried once after one second, and the second
        /// failure is rethrown with its original stack to the outer catch, which logs it. A
        /// machine-type mismatch, a runtime-not-found error or any other exception ends the call
        /// without setting _isInitialized, so a later call can try again.
        /// </summary>
        private async Task InitializeAsync(string url)
        {
            try
            {
                if (DesignMode || _webView == null || _webView2Environment == null || _coreWeb != null)
                    return;

                lock (_syncLock)
                {
                    if (_isInitialized || _isInitializing)
                        return;
                    _isInitializing = true;
                }

                _webView.Visible = true;
                // WebView2 handlers are attached before EnsureCoreWebView2Async so
                // OnInitializationCompleted sees the result.
                InitialWebView2Events();
                LogContext.Log("To start asynchronously initializing the WebView2...", nameof(InitializeAsync));

                var retryCount = MaxRetryCount;
                while (retryCount > 0)
                {
                    try
                    {
                        try
                        {
                            if (CefSharpSetting.IsPrivateMode)
                            {
                                var optionsPrivate = _webView2Environment.CreateCoreWebView2ControllerOptions();
                                optionsPrivate.IsInPrivateModeEnabled = true;
                                await _webView.EnsureCoreWebView2Async(_webView2Environment, optionsPrivate);
                            }
                            else
                                await _webView.EnsureCoreWebView2Async(_webView2Environment);
                            _isInitialized = true;
                            LogContext.Log("Explicitly trigger initialization of the control's CoreWebView2.", nameof(InitializeAsync));
                            break;
                        }
                        catch (COMException exc)
                        {
                            LogContext.Log(exc, nameof(InitializeAsync));
                            if (exc.HResult == E_EXE_MACHINE_TYPE_MISMATCH)
                                return;
                            retryCount--;
                            if (retryCount == 0)
                                ExceptionDispatchInfo.Capture(exc).Throw();

                            await Task.Delay(1000);
                        }
                        catch (WebView2RuntimeNotFoundException exc)
                        {
                            LogContext.Log(exc, nameof(InitializeAsync));
                            return;
                        }
                        catch (Exception exc)
                        {
                            LogContext.Log(exc, nameof(InitializeAsync));
                            return;
                        }
                    }
                    finally
                    {
                        // Cleared after each attempt, including after the one-second delay of a
                        // failed one.
                        _isInitializing = false;
                    }
                }


                var desc = "Microsoft.Web.WebView2.Core & .WinForms:" + _webView.ProductVersion;
                if (_webView.CoreWebView2 == null)
                {
                    LogContext.Log($"{desc}, Failed to initialize Microsoft.Web.WebView2.Core???",
                        nameof(InitializeAsync));
                    return;
                }
                var v = _webView2Environment.BrowserVersionString;
                if (v.IsEmpty())
                {
                    LogContext.Log($"{desc}, Microsoft.Web.WebView2.Core's version is empty??", nameof(InitializeAsync));
                    return;
                }
                LogContext.Log($"{desc}, Microsoft EdgeWebView2:" + v, nameof(InitializeAsync));
                // A URL stored before initialization wins over the argument.
                if (_preInitializeStartUrl.IsEmpty())
                    _preInitializeStartUrl = url;
                else
                    url = _preInitializeStartUrl; //优先使用预先加载的页面链接
                url = url.FormatUrl();

                _isFileProtocol = url.StartsWithIgnoreCase(EdgeView.__FILE_PROTOCOL__);
                // If OnInitializationCompleted already applied the settings, only _coreWeb is
                // refreshed.
                if (!_InitializedCoreWebView2)
                {
                    InitializeCoreWebView2Setting();
                }
                else
                    _coreWeb = _webView.CoreWebView2;
                if (_coreWeb == null)
                    return;

                if (!url.IsEmpty())
                {
                    // For non-file URLs a preconnect link to the URL's scheme and authority is
                    // added to the current document before navigating; a relative URL makes new
                    // Uri throw here, ending initialization in the catch.
                    if (!_isFileProtocol)
                        await _coreWeb?.ExecuteScriptAsync(
                            $@"const link = document.createElement('link');
                            link.rel = 'preconnect';
                            link.href = '{new Uri(url).GetLeftPart(UriPartial.Authority)}';
                            document.head.appendChild(link);");
                    // Setting Source starts the first real navigation.
                    _webView.Source = new Uri(url, UriKind.Absolute);
                    LogContext.Log($"Url:{url}", nameof(InitializeAsync));
                }

                InitializeCoreWebEvents();
                CreateCustomContextMenu();
                // Web messages must be enabled for the injected scripts' postMessage calls to
                // reach OnReceivedMessage.
                _coreWeb.Settings.IsWebMessageEnabled = true;
                _documentUrlScriptId = await _coreWeb.AddScriptToExecuteOnDocumentCreatedAsync(EdgeView.__DOCUMENT_URL_SCRIPT__);

                LogContext.Log("Successful initialization!", nameof(InitializeAsync));
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(InitializeAsync));
            }
        }

        /// <summary>
        /// Only logs the script result; callers get nothing back.
        /// </summary>
        internal async void GetHtmlBodyAsync(string script)
        {
            try
            {
                var result = await _coreWeb?.ExecuteScriptAsync(script);
                LogContext.Log("Html Body:" + result, nameof(GetHtmlBodyAsync));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Like GetHtmlBodyAsync but logs from a continuation, and only when the script task ran to
        /// completion.
        /// </summary>
        public void GetHtmlBodyTask(string script)
        {
            try
            {
                _ = _coreWeb?.ExecuteScriptAsync(script).ContinueWith(t =>
                {
                    if (t.Status == TaskStatus.RanToCompletion)
                    {
                        string result = t.Result;
                        LogContext.Log("Html Body:" + result, nameof(GetHtmlBodyTask));
                    }
                });
            }
            catch
            {
            }
        }

        public event EventHandler<string> GotDocumentElement;

        /// <summary>
        /// ExecuteScriptAsync returns JSON, so a string result arrives quoted; leading quotes are
        /// stripped and everything from the last quote on is cut, so the text "abc" with its quotes
        /// becomes abc. Escape sequences inside stay JSON escapes, and non-string results such as
        /// null pass through as text. GotDocumentElement is raised directly.
        /// </summary>
        private async void ExecuteHtmlBody(string script)
        {
            if (_coreWeb == null)
                return;
            var result = await _coreWeb.ExecuteScriptAsync(script);
            if (!result.IsEmpty())
            {
                try
                {
                    result = result.TrimStart('\"');
                    var index = result.LastIndexOf('\"');
                    if (index > 0)
                        result = result.Substring(0, index);
                }
                catch
                {
                }
                GotDocumentElement?.Invoke(this, result);
            }
        }

        /// <summary>
        /// The class name is escaped with JavaScriptStringEncode before going inside a
        /// single-quoted literal, so quotes in it cannot end the string. Only the first match's
        /// value is read.
        /// </summary>
        public void GetInputElemByClassName(string tag)
        {
            try
            {
                if (_webView != null && !_webView.IsDisposed)
                {
                    var script =
                        "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "');if (elm) { return elm[0].value;}; return '';})()";
                    ExecuteHtmlBody(script);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the value of the document's first input element.
        /// </summary>
        public void GetInputElemByTagName()
        {
            try
            {
                if (_webView != null && !_webView.IsDisposed)
                {
                    var script = "(function(){ var elm = document.getElementsByTagName('input');if (elm) { return elm[0].value;}; return '';})()";
                    ExecuteHtmlBody(script);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads innerText of the first element with the class.
        /// </summary>
        public void GetElemInnerTextByClassName(string tag)
        {
            try
            {
                if (_webView != null && !_webView.IsDisposed)
                {
                    var script =
                        "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "');if (elm) { return elm[0].innerText;}; return '';})()";
                    ExecuteHtmlBody(script);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the escaped value into the first input element; the result is not awaited.
        /// </summary>
        public void SetInputElemByTagName(string value)
        {
            try
            {
                if (_webView != null && !_webView.IsDisposed)
                {
                    var script =
                        "(function(){ var elm = document.getElementsByTagName('input'); if (elm) { elm[0].value = '" + System.Web.HttpUtility.JavaScriptStringEncode(value) + "'; };})()";
                    _ = _coreWeb?.ExecuteScriptAsync(script);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both tag and value are escaped for their single-quoted literals.
        /// </summary>
        public void SetInputElemByClassName(string tag, string value)
        {
            try
            {
                if (_webView != null && !_webView.IsDisposed)
                {
                    var script =
                        "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "'); if (elm) { elm[0].value = '" + System.Web.HttpUtility.JavaScriptStringEncode(value) + "'; };})()";
                    _ = _coreWeb?.ExecuteScriptAsync(script);
                }
            }
            catch
            {
            }
        }

        public void SetElemInnerTextByClassName(string tag, string value)
        {
            try
            {
                if (_webView != null && !_webView.IsDisposed)
                {
                    var script =
                        "(function(){ var elm = document.getElementsByClassName('" + System.Web.HttpUtility.JavaScriptStringEncode(tag) + "'); if (elm) { elm[0].innerText = '" + System.Web.HttpUtility.JavaScriptStringEncode(value) + "'; };})()";
                    _ = _coreWeb?.ExecuteScriptAsync(script);
                }
            }
            catch
            {
            }
        }
        #endregion
        #region CoreWebView2

        /// <summary>
        /// Attached once per WebView2 instance before initialization; Dispose and
        /// ReInitializeWebView2 detach the last three.
        /// </summary>
        private void InitialWebView2Events()
        {
            _webView.CoreWebView2InitializationCompleted += OnInitializationCompleted;
            _webView.NavigationStarting += OnNavigatingStarting;
            _webView.NavigationCompleted += OnNavigatedCompleted;
            _webView.KeyDown += OnWebViewKeyDown;
        }

        /// <summary>
        /// Only when the custom menu was enabled: turns WebView2's menu on, hooks its request event
        /// and prepares the command map that OnContextMenuRequested fills.
        /// </summary>
        private void CreateCustomContextMenu()
        {
            if (_enabledContextMenu)
            {
                _coreWeb.Settings.AreDefaultContextMenusEnabled = true;
                _coreWeb.ContextMenuRequested += OnContextMenuRequested;
                //初始化菜单事件句柄
                _menuMethods = new Dictionary<int, KeyValuePair<string, object>>();
            }
        }

        /// <summary>
        /// Acts only when Parent.Tag already holds a Size, which OnSizeChanged stores when there is
        /// no grandparent; the cast requires Tag to be a Size whenever it is not null.
        /// </summary>
        private void UpdateParentSize(Size value)
        {
            if (Parent != null && Parent.Tag != null && !((Size)Parent.Tag).Equals(value))
                Parent.Tag = value;
        }

        /// <summary>
        /// Skipped while the control still has its 100 by 100 default size.
        /// </summary>
        private void UpdateWebView2Size()
        {
            if (_webView != null && !Size.Equals(DefaultSize))
                _webView.Size = Size;
        }

        /// <summary>
        /// Base property first, then the WebView2 property, both on the UI thread.
        /// </summary>
        private void UpdateWebView(Action setBaseProperty, Action setWebViewProperty)
        {
            this.InvokeOnUiThreadIfRequired(() =>
            {
                setBaseProperty();
                setWebViewProperty?.Invoke();
            });
        }

        /// <summary>
        /// Stops the current load and navigates again to _reloadingUrl, or to the start URL when
        /// that is empty; NavigateAsync waits for completion off the UI thread. Nothing happens
        /// without CoreWebView2.
        /// </summary>
        private void ReloadWebView2(string reason)
        {
            LogContext.Log($"From {reason} to reload webview2.");
            if (_coreWeb != null)
            {
                this.InvokeOnUiThreadIfRequired(async () =>
                {
                    try
                    {
                        _coreWeb.Stop();
                        var url = _reloadingUrl;
                        if (url.IsEmpty()) url = _preInitializeStartUrl;
                        await NavigateAsync(url);
                    }
                    catch (Exception ex)
                    {
                        LogContext.Log(ex, nameof(ReloadWebView2));
                    }
                });
            }
        }

        /// <summary>
        /// Clears the subscriber lists of the navigation, progress, document-available and error
        /// events, so calls still queued on UITaskFactory find no handlers.
        /// </summary>
        private void DisposeWebView2()
        {
            LoadingStateChanged = null;
            Navigated = null;
            NavigateError = null;
            Navigating = null;
            ChangedProgress = null;
            OnDocumentAvailableMainFrame = null;
            UncaughtError = null;
        }

        /// <summary>
        /// Rebuilds the browser after a resume: resets the init flags, drops host objects, menus,
        /// history and CoreWebView2 handlers, replaces the WebView2 with a new one that keeps name,
        /// accessible name, drop flag and zoom, then reinitializes with the current URL. The new
        /// control is created directly because WebView2Lazy would keep returning the disposed one.
        /// </summary>
        private async void ReInitializeWebView2()
        {
            DateTime dt = DateTime.Now;
            try
            {
                _isInitialized = false;
                _isInitializing = false;
                _isDisposed = false;
                _InitializedCoreWebView2 = false;

                // Host objects go now; OnInitializationCompleted adds TBWebView again for the new
                // view.
                RemoveRemoteObject();
                _menuMethods?.Clear();
                _menuMethods = null;
                MenuObjectRepository?.UnRegister(MenuObjectRepository.RegisterMenuName);
                _historyPosition?.Clear();

                DisposeCoreWebEvent();
                SuspendLayout();
                var cname = "";
                var cAccessname = "";
                var bIsExternalDrop = false;
                var fZoomFactor = 1.0;
                if (_webView != null)
                {
                    cname = _webView.Name;
                    cAccessname = _webView.AccessibleName;
                    bIsExternalDrop = _webView.AllowExternalDrop;
                    fZoomFactor = _webView.ZoomFactor;

                    _webView?.Stop();

                    _webView.NavigationStarting -= OnNavigatingStarting;
                    _webView.NavigationCompleted -= OnNavigatedCompleted;
                    _webView.KeyDown -= OnWebViewKeyDown;

                    Controls.Remove(_webView);
                    _webView?.Dispose();
                    _webView = null;
                }

                _webView = new WebView2
                {
                    Bounds = ClientRectangle,
                    Dock = DockStyle.Fill,
                    Visible = true,
                    AccessibleName = cAccessname,
                    Name = cname,
                    AllowExternalDrop = bIsExternalDrop,
                    ZoomFactor = fZoomFactor
                };
                Controls.Add(_webView);
                ResumeLayout();
                await InitializeAsync(_preInitializeStartUrl);
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(ReloadWebView2));
            }
            LogContext.LogTimeDifference(dt, "ReloadWebView2()");
        }
        #endregion
        #region InitialWebView2

        /// <summary>
        /// 获取WebView2运行环境,'--lang=zh-CN',
        /// </summary>
        private string MakeEnvByStringJoin(string log_cache)
        {
            // Builds the browser arguments for the shared environment: one space-separated line of
            // switches, language defaulting to en-US, plus either a debug log named from
            // LogFolder, a yyyyMMdd stamp from ConvertToEast8Time and the cache hash, or
            // --disable-logging.
            var langName = CefSharpSetting.LangName;
            if (langName.IsEmpty())
                langName = @"en-US";

            #region Optimized Parameters

            // Some entries hold several switches; joining with spaces yields the same command
            // line.
            var edgeEnv = string.Join(" ", new[]
            {
                $"--lang={langName}",
                "--allow-insecure-localhost",
                "--aggressive-cache-discard",
                "--disable-breakpad",
                "--disable-blink-features=AutomationControlled",
                "--disable-dev-shm-usage",
                "--disable-extensions",
                "--disable-plugins",
                "--disable-default-apps",
                "--disable-sync",
                "--disable-component-update",
                "--disable-background-timer-throttling",
                "--disable-background-networking",
                "--disable-direct-composition-layers",
                "--disable-renderer-backgrounding",
                "--disable-software-rasterizer",
                "--disable-features=TranslateUI",
                "--disable-features=AutofillServerCommunication",
                "--disable-gpu-vsync",
                "--disable-frame-rate-limit",
                "--disable-gpu-watchdog",
                "--disk-cache-size=104857600 --max-memory-cache-size=209715200",
                "--disable-features=msAccountAutoSignIn",
                "--disabled-features=msHubApps",
                "--disable-java",
                "--disable-features=msSmartScreenProtection",

                "--edge-webview-is-background",
                "--enable-aggressive-domstorage-flushing",
                "--enable-features=BackForwardCache",
                "--enable-begin-frame-scheduling",
                "--enable-direct-composition",
                "--enable-features=HardwareMediaKeyHandling",
                "--enable-features=LightweightMode",
                "--enable-gpu-rasterization --enable-zero-copy --ignore-gpu-blocklist",
                "--enable-features=SitePerProcess,ProcessPerSite",
                "--enable-features=ThirdPartyStoragePartitioning",
                "--enable-features=Portals",
                "--enable-features=WebAssembly",
                "--enable-features=msDelayLoadAuthenticationManager",
                "--enable-features=msEdgeBestEffortFenceForStartup",
                "--enable-features=msEnhancedTextContrast",
                "--enable-features=msWebView2CodeCache",
                "--enable-features=msWebView2CancelInitialNavigation",
                "--enable-features=msWebView2TextureStream",
                "--enable-features=NetworkServiceInProcessWithoutSandbox",
                "--enable-features=UseBackgroundNativeThreadPool",
                "--enable-features=UseNativeThreadPool",
                "--enable-features=WebView2EnableBrowserProcessHighPriority",
                "--enable-parallel-downloading",
                "--enable-tcp-fast-open",
                "--high-dpi-support=1 --force-device-scale-factor=1",
                "--js-flags=\"--max-old-space-size=4096\"",
                "--num-raster-threads=4",
                "--no-startup-window",
                "--process-per-site",
                "--thread-priority=high",
                "--use-system-proxy-resolver --winhttp-proxy-resolver",
                "--webrtc-event-logging",

                "--memory-pressure-thresholds=moderate:100,critical:200",
                "/prefetch:7"
            });

            #endregion
            //启用调试日志记录
            if (CefSharpSetting.Logseverity != CefLogSeverity.Disable)
            {
                var dt8 = CefSharpSetting.LogFolder + "\\edge_debug." + LogContext.ConvertToEast8Time(DateTime.Now).ToString("yyyyMMdd");
                edgeEnv = string.Join(" ", new[]
                {
                    edgeEnv,
                    "--enable-logging",
                    "--log-file=\"" + dt8 + "."+ log_cache + ".log\" --v=1"
                });
                // The net log needs logging enabled and IsDebugNetLog; it shares the date stamp
                // but not the cache hash.
                if (CefSharpSetting.IsDebugNetLog)
                {
                    edgeEnv = string.Join(" ", new[]
                    {
                        edgeEnv,
                        "--log-net-log=\"" + dt8 + ".json\"",
                        "--net-log-capture-mode=Everything"
                    });
                }
            }
            else
                edgeEnv = string.Join(" ", new[] { edgeEnv, "--disable-logging" });
            return edgeEnv;
        }

        private async void InitializeWebView2Environment(string cache_path)
        {
            // The cache folder is LogFolder plus the Md5 of cache_path, or of the class name when
            // none is given, so controls with the same cache path share a folder; the same hash
            // names the log file. Once the shared environment arrives, InitializeAsync runs if a
            // start URL is known.
            var md5_cache = "";
            if (!cache_path.IsEmpty())
                md5_cache = cache_path.Md5();
            else
                md5_cache = nameof(WebView2Control).Md5();

            var edgeEnv = MakeEnvByStringJoin(md5_cache);
            md5_cache = Path.Combine(CefSharpSetting.LogFolder, md5_cache);
            LogContext.Log("Cache Path:" + md5_cache);
            _webView2Environment =
                await WebViewEnvironManager.GetSharedEnvironmentAsync(edgeEnv, md5_cache);
            if (!_preInitializeStartUrl.IsEmpty())
                await InitializeAsync(_preInitializeStartUrl);
        }

        internal void InitializeCoreWebView2Setting()
        {
            try
            {
                // Applies the CoreWebView2 settings once it exists: most debug aids follow
                // CefSharpSetting.IsDebug, scripts and host objects are on for the TBWebView
                // bridge, and password saving is off. Reputation checking is set in its own try
                // and only beyond Windows 7.
                if (_webView?.CoreWebView2 != null)
                {
                    _coreWeb = _webView.CoreWebView2;
                    _coreWeb.Settings.AreBrowserAcceleratorKeysEnabled = CefSharpSetting.IsDebug || WebBrowserShortcutsEnabled;
                    _coreWeb.Settings.AreDevToolsEnabled = CefSharpSetting.EnableDevTools;
                    _coreWeb.Settings.AreDefaultContextMenusEnabled = CefSharpSetting.IsDebug || EnableDefaultContextMenu;
                    _coreWeb.Settings.AreDefaultScriptDialogsEnabled = CefSharpSetting.IsDebug;
                    _coreWeb.Settings.IsScriptEnabled = true;
                    _coreWeb.Settings.AreHostObjectsAllowed = true;
                    _coreWeb.Settings.IsBuiltInErrorPageEnabled = CefSharpSetting.IsDebug;
                    _coreWeb.Settings.IsStatusBarEnabled = false; //状态栏
                    _coreWeb.Settings.IsZoomControlEnabled = CefSharpSetting.IsDebug; //缩放及图片浏览支持
                    _coreWeb.Settings.IsPinchZoomEnabled = false;
                    _coreWeb.Settings.IsPasswordAutosaveEnabled = false;
                    _coreWeb.Settings.IsGeneralAutofillEnabled = true;
                    _coreWeb.Settings.HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.None;
                    try
                    {
                        if (!CefSharpSetting.IsWin7)
                            _coreWeb.Settings.IsReputationCheckingRequired = false;
                    }
                    catch
                    {
                    }

                    _InitializedCoreWebView2 = true;
                }
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(InitializeCoreWebView2Setting));
            }
        }

        /// <summary>
        /// 注入以 JSON 字符串方式的 C# 类
        /// </summary>
        private void AddRemoteObject(string name, object rawObject)
        {
            // Exposes a class instance to page scripts: it is recorded in _remoteHost, added as a
            // host object, and a document-created script defines a global alias, e.g. "var
            // TBWebView = window.chrome.webview.hostObjects.TBWebView;". The alias applies to
            // documents created afterwards, and that script's id is not kept. Value types and COM
            // objects are ignored.
            try
            {
                var type = rawObject.GetType();
                if (!type.IsClass || type.IsCOMObject)
                    return;

                if (_remoteHost.ContainsKey(name))
                    _remoteHost[name] = rawObject;
                else
                    _remoteHost.Add(name, rawObject);

                this.InvokeOnUiThreadIfRequired(async () =>
                {
                    _coreWeb?.AddHostObjectToScript(name, rawObject);
                    await _coreWeb?.AddScriptToExecuteOnDocumentCreatedAsync("var " + name +
                        " = window.chrome.webview.hostObjects." + name+";");
                });
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(AddRemoteObject));
            }
        }

        private void RemoveRemoteObject()
        {
            try
            {
                if (_remoteHost.Keys.Count == 0)
                    return;

                // Keys are copied to an array because removing from a dictionary while enumerating
                // its key collection throws.
                foreach (var item in _remoteHost.Keys.ToArray())
                {
                    lock (_syncLock)
                    {
                        _remoteHost.Remove(item);
                        _coreWeb?.RemoveHostObjectFromScript(item);
                    }
                }
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(RemoveRemoteObject));
            }
        }

        /// <summary>
        /// Blocks a thread-pool thread, not the UI thread: it resets the event, asks the UI thread
        /// to navigate, then waits with no timeout until OnNavigatedCompleted sets the event.
        /// </summary>
        private async Task NavigateAsync(string url)
        {
            try
            {
                await Task.Run(() =>
                {
                    _webView2AsyncWait?.Reset();
                    this.InvokeOnUiThreadIfRequired(() =>
                    {
                        _coreWeb?.Navigate(url);
                    });
                    _webView2AsyncWait?.WaitOne();
                });
            }
            catch (Exception ex)
            {
                LogContext.Log(ex, nameof(NavigateAsync));
            }
        }

        #endregion

        #region EventHandles

        /// <summary>
        /// Hooks the CoreWebView2 events; the new-window handler depends on AllowRequestedNewWindow
        /// at this moment, and DisabledWebSecurity also starts DevTools network monitoring.
        /// </summary>
        private void InitializeCoreWebEvents()
        {
            _coreWeb.ContentLoading += OnContentLoading;
            _coreWeb.DOMContentLoaded += OnDOMContentLoaded;
            _coreWeb.WebMessageReceived += OnReceivedMessage;
            _coreWeb.FrameNavigationStarting += OnFrameNavigationStarting;
            _coreWeb.FrameNavigationCompleted += OnFrameNavigationCompleted;
            _coreWeb.ProcessFailed += OnProcessFailed;
            _coreWeb.DownloadStarting += OnWebDownloadStarting;
            _coreWeb.PermissionRequested += OnWebPermissionRequested;
            if (AllowRequestedNewWindow)
                _coreWeb.NewWindowRequested += OnNewWindowRequested;
            _coreWeb.WebResourceResponseReceived += OnWebResourceResponseReceived;
            if (CefSharpSetting.DisabledWebSecurity)
                StartNetwork();
        }

        /// <summary>
        /// Enables the DevTools Network domain with buffer limits and listens to loadingFailed.
        /// Failures other than net::ERR_ABORTED are logged; a failure naming one of the listed
        /// cache errors clears the disk cache and the browser cache, then reloads.
        /// </summary>
        private async void StartNetwork()
        {
            try
            {
                var all_net_errors = new string[] { "net::ERR_CACHE_CREATE_FAILURE", "net::ERR_CACHE_READ_FAILURE",
                    "net::ERR_CACHE_WRITE_FAILURE", "net::CACHE_CHECKSUM_READ_FAILUR", "net::CACHE_OPEN_OR_CREATE_FAILURE" };
                await _coreWeb.CallDevToolsProtocolMethodAsync("Network.enable", @"
                {
                    ""maxTotalBufferSize"": 1024000,
                    ""maxResourceBufferSize"": 512000
                }"
                );
                _coreWeb.GetDevToolsProtocolEventReceiver("Network.loadingFailed")
                .DevToolsProtocolEventReceived += async (object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) =>
                {
                    if (!e.ParameterObjectAsJson.ContainIgnoreCase("net::ERR_ABORTED"))
                        LogContext.Log("DevToolsProtocol: " + e.ParameterObjectAsJson + ", SessionId=" + e.SessionId, "Network.loadingFailed");
                    var errJson = all_net_errors.FirstOrDefault(err => e.ParameterObjectAsJson.ContainIgnoreCase(err));
                    if (!errJson.IsEmpty())
                    {
                        await _coreWeb.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                        await _coreWeb.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}").ContinueWith(t =>
                        {
                            ReloadWebView2(errJson);
                        });
                    }
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Undoes InitializeCoreWebEvents plus the document-created script and the mouse-down hook,
        /// then drops _coreWeb so later calls through ?. do nothing.
        /// </summary>
        private void DisposeCoreWebEvent()
        {
            if (_coreWeb != null)
            {
                try
                {
                    _coreWeb.RemoveScriptToExecuteOnDocumentCreated(_documentUrlScriptId);
                    _coreWeb.ContentLoading -= OnContentLoading;
                    _coreWeb.DOMContentLoaded -= OnDOMContentLoaded;
                    _coreWeb.WebMessageReceived -= OnReceivedMessage;
                    _coreWeb.FrameNavigationStarting -= OnFrameNavigationStarting;
                    _coreWeb.FrameNavigationCompleted -= OnFrameNavigationCompleted;
                    _coreWeb.ProcessFailed -= OnProcessFailed;
                    _coreWeb.DownloadStarting -= OnWebDownloadStarting;
                    _coreWeb.WebResourceResponseReceived -= OnWebResourceResponseReceived;
                    if (AllowRequestedNewWindow)
                        _coreWeb.NewWindowRequested -= OnNewWindowRequested;
                    _coreWeb.PermissionRequested -= OnWebPermissionRequested;
                    if (MouseDownWebView2 != null)
                        MouseDownWebView2 -= OnMouseDownWebView2;
                }
                catch (Exception ex)
                {
                    LogContext.Log(ex, nameof(DisposeCoreWebEvent));
                }
                _coreWeb = null;
            }
        }
        #endregion

        #region Utils

        private bool IsNetWorkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// On Suspend, asks CoreWebView2 to suspend without awaiting, stops loading and sets the
        /// flag. On Resume with the flag set, a live, unsuspended CoreWebView2 is resumed and
        /// reloaded; otherwise a one-second timer polls network availability and rebuilds the
        /// browser through ReInitializeWebView2 once the network is up.
        /// </summary>
        private void SetupPowerMonitoring()
        {
            SystemEvents.PowerModeChanged += _powerModeChanged = (s, e) =>
            {
                if (!AllowPowerSleep)
                {
                    LogContext.Log($"Disable sleep mode in sleep settings. PowerMode={e.Mode}", "0.SystemEvents.PowerModeChanged");
                    return;
                }

                var bIsAvailable = false;
                if (e.Mode == PowerModes.Resume && _isPowerChanged)
                {
                    if (_coreWeb != null && !_coreWeb.IsSuspended)
                    {
                        _coreWeb?.Resume();
                        _coreWeb?.Reload();
                        _isPowerChanged = false;
                    }
                    else
                    {
                        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                        timer.Interval = 1000;
                        timer.Tick += (t, args) =>
                        {
                            bIsAvailable = IsNetWorkAvailable();
                            LogContext.Log($"NetWorkAvailable={bIsAvailable}, PowerModeChanged={_isPowerChanged}",
                                "1.SystemEvents.PowerModeChanged");
                            if (bIsAvailable)
                            {
                                _isPowerChanged = false;
                                timer.Stop();
                                timer = null;
                                ReInitializeWebView2();
                            }
                        };
                        timer.Start();
                    }
                }
                else if (e.Mode == PowerModes.Suspend)
                {
                    _coreWeb?.TrySuspendAsync();
                    _coreWeb?.Stop();
                    _isPowerChanged = true;
                }
                LogContext.Log($"PowerMode={e.Mode}, PowerModeChanged={_isPowerChanged}",
                    "2.SystemEvents.PowerModeChanged");
            };
        }
        #endregion
        #region move file, only cross disk drive, use thread

        /// <summary>
        /// Moves the finished download on a background thread and reports the outcome through
        /// callback on that thread. When File.Move throws IOException, the file is copied with
        /// overwrite and the source deleted. If the directory extension reports failure, no thread
        /// starts and callback is never called.
        /// </summary>
        private void MoveFileWithThread(string sourcePath, string destPath, Action<bool> callback)
        {
            try
            {
                if (Path.GetDirectoryName(destPath).CreateDirectory())
                {
                    new Thread(new ThreadStart(() =>
                    {
                        bool success = false;
                        try
                        {
                            File.Move(sourcePath, destPath);
                            success = true;
                        }
                        catch (IOException)
                        {
                            try
                            {
                                // 跨盘移动或重名处理
                                File.Copy(sourcePath, destPath, true);
                                File.Delete(sourcePath);
                                success = true;
                            }
                            catch
                            {
                            }
                        }
                        catch
                        {
                        }
                        callback?.Invoke(success);
                    })) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        #endregion
    }
}
