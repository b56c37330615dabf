// Stand-in for the Microsoft.Web.WebView2 SDK and the Edge WebView2 runtime (the browser core: navigation,
// history, downloads, scripts, page-side calls), used where the OS is not Windows. It renders nothing and
// runs no JavaScript; events are raised on the UI thread, loading runs on background threads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WebError = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        #region Variables

        private const int RequestTimeout = 10000;
        private const int MaxRedirects = 20;
        private static readonly Regex IframeSource = new Regex(
            @"<iframe\b[^>]*?\bsrc\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
        private static readonly Regex SchemePrefix = new Regex(@"^[a-zA-Z][a-zA-Z0-9+.\-]*:");

        private readonly SynchronizationContext _context;
        private readonly List<KeyValuePair<string, string>> _history = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
        private readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> _receivers =
            new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        private readonly List<string> _frameSources = new List<string>();
        private int _historyIndex = -1;
        private ulong _lastNavigationId;
        private ulong _activeNavigationId;
        private ulong _stoppedNavigationId;
        private HttpWebRequest _activeRequest;
        private CoreWebView2ScriptException _nextScriptException;
        private int _lastScriptId;
        private bool _closed;

        #endregion

        #region Ctors

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext context)
        {
            Environment = environment;
            _context = context ?? new SynchronizationContext();
        }

        #endregion

        #region Properties

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        public string Source { get; private set; } = "about:blank";

        public bool CanGoBack => _historyIndex > 0;

        public bool CanGoForward => _historyIndex < _history.Count - 1;

        /// <summary>
        /// Here this is the current process's id. In WebView2 it is the id of the separate browser
        /// process that the runtime starts.
        /// </summary>
        public uint BrowserProcessId => (uint)Process.GetCurrentProcess().Id;

        public bool IsSuspended { get; private set; }

        /// <summary>Test hook: every script given, in order.</summary>
        public List<string> Scripts { get; } = new List<string>();

        /// <summary>Test hook: the JSON every later script answers (null: "null").</summary>
        public string ScriptAnswer { get; set; }

        /// <summary>Test hook: the host objects by name.</summary>
        public IReadOnlyDictionary<string, object> HostObjects => _hostObjects;

        /// <summary>Test hook: the DevTools protocol methods called, in order.</summary>
        public List<string> DevToolsCalls { get; } = new List<string>();

        /// <summary>Test hook: whether OpenTaskManagerWindow was called.</summary>
        public bool TaskManagerWindowOpened { get; private set; }

        #endregion

        #region Events

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> FrameNavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        #endregion

        #region Navigation

        public void Navigate(string uri)
        {
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
                throw new ArgumentException("The value is not an absolute URI.", nameof(uri));
            var scheme = parsed.Scheme;
            if (scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps || scheme == Uri.UriSchemeFile)
                uri = parsed.AbsoluteUri;
            StartNavigation(uri, null, null);
        }

        public void NavigateToString(string htmlContent)
        {
            StartNavigation("about:blank", htmlContent ?? string.Empty, null);
        }

        public void GoBack()
        {
            if (CanGoBack)
                StartNavigation(_historyIndex - 1);
        }

        public void GoForward()
        {
            if (CanGoForward)
                StartNavigation(_historyIndex + 1);
        }

        public void Reload()
        {
            if (_historyIndex >= 0)
                StartNavigation(_historyIndex);
            else
                StartNavigation(Source, null, -1);
        }

        public void Stop()
        {
            _stoppedNavigationId = _lastNavigationId;
            if (_activeNavigationId == 0)
                return;
            AbortActive();
            Post(() => RaiseCompleted(false, WebError.OperationCanceled, 0));
        }

        internal void Close()
        {
            _closed = true;
            AbortActive();
        }

        private void StartNavigation(int historyIndex)
        {
            var entry = _history[historyIndex];
            StartNavigation(entry.Key, entry.Value, historyIndex);
        }

        /// <param name="html">The page itself (NavigateToString, about:blank), or null to load the uri.</param>
        /// <param name="historyIndex">The history entry to move to, or null for a new entry.</param>
        private void StartNavigation(string uri, string html, int? historyIndex)
        {
            IsSuspended = false;
            var id = ++_lastNavigationId;
            Post(() => Begin(id, uri, html, historyIndex, 0));
        }

        private void Begin(ulong id, string uri, string html, int? historyIndex, int redirects)
        {
            if (redirects == 0 && id <= _stoppedNavigationId)
                return;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id, redirects > 0);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                if (_activeNavigationId == id)
                    AbortActive();
                RaiseCompleted(false, WebError.OperationCanceled, 0);
                return;
            }
            if (_activeNavigationId != 0 && _activeNavigationId != id)
            {
                AbortActive();
                RaiseCompleted(false, WebError.OperationCanceled, 0);
            }
            _activeNavigationId = id;

            var scheme = SchemePrefix.Match(uri).Value.ToLowerInvariant();
            if (redirects > MaxRedirects)
                Fail(id, uri, historyIndex, WebError.RedirectFailed, 0);
            else if (html != null || uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                Commit(uri, html ?? string.Empty, historyIndex, 0);
            else if (scheme == "file:")
                Task.Run(() =>
                {
                    string text = null;
                    try
                    {
                        text = File.ReadAllText(new Uri(uri).LocalPath);
                    }
                    catch (Exception)
                    {
                    }
                    Post(() => Loaded(id, uri, text, historyIndex, 0, WebError.Unknown));
                });
            else if (scheme == "http:" || scheme == "https:")
                Task.Run(() => Fetch(id, uri, historyIndex, redirects));
            else
                Fail(id, null, historyIndex, WebError.Unknown, 0);
        }

        /// <summary>Runs on a background thread: one request, its outcome posted to the UI thread.</summary>
        private void Fetch(ulong id, string uri, int? historyIndex, int redirects)
        {
            HttpWebResponse response = null;
            var error = WebError.Unknown;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                request.Timeout = request.ReadWriteTimeout = RequestTimeout;
                request.UserAgent = "Mozilla/5.0 Edg/" + Environment.BrowserVersionString + " (WebView2 stand-in)";
                if (_activeNavigationId == id)
                    _activeRequest = request;
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                error = ToErrorStatus(ex.Status);
            }
            catch (Exception)
            {
            }
            if (response == null)
            {
                Post(() => Fail(id, uri, historyIndex, error, 0));
                return;
            }

            var code = (int)response.StatusCode;
            var location = response.Headers["Location"];
            var disposition = response.Headers["Content-Disposition"] ?? string.Empty;
            if (code >= 300 && code < 400 && !string.IsNullOrEmpty(location))
            {
                response.Close();
                var next = new Uri(new Uri(uri), location).AbsoluteUri;
                Post(() => Loaded(id, uri, null, historyIndex, code, WebError.Unknown, next, redirects + 1));
                return;
            }
            if (code < 300 && disposition.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            {
                Post(() =>
                {
                    if (_activeNavigationId == id)
                        StartDownload(uri, code, response);
                    else
                        response.Close();
                });
                return;
            }

            string html = null;
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    html = reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                error = ex is WebException web ? ToErrorStatus(web.Status) : WebError.ConnectionReset;
            }
            finally
            {
                response.Close();
            }
            Post(() => Loaded(id, uri, html, historyIndex, code, error));
        }

        private void Loaded(ulong id, string uri, string html, int? historyIndex, int httpStatusCode, WebError error,
            string redirect = null, int redirects = 0)
        {
            if (_activeNavigationId != id)
                return;
            if (httpStatusCode != 0)
                WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(uri, httpStatusCode));
            if (redirect != null)
                Begin(id, redirect, null, historyIndex, redirects);
            else if (html == null)
                Fail(id, uri, historyIndex, error, httpStatusCode);
            else
                Commit(uri, html, historyIndex, httpStatusCode);
        }

        private void Commit(string uri, string html, int? historyIndex, int httpStatusCode)
        {
            _activeNavigationId = 0;
            _activeRequest = null;
            Enter(uri, html, historyIndex);

            ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
            DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());

            // Only iframe src attributes matched in the HTML are reported, and each frame
            // completes at once without being fetched. The runtime actually loads each frame.
            foreach (Match match in IframeSource.Matches(html))
            {
                var source = WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
                if (!SchemePrefix.IsMatch(source) && !uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(new Uri(uri), source, out var absolute))
                    source = absolute.AbsoluteUri;
                _frameSources.Add(source);

                var starting = new CoreWebView2NavigationStartingEventArgs(source, ++_lastNavigationId, false);
                FrameNavigationStarting?.Invoke(this, starting);
                var scheme = SchemePrefix.Match(source).Value.ToLowerInvariant();
                var loaded = !starting.Cancel && new[] { "http:", "https:", "file:", "about:" }.Contains(scheme);
                FrameNavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(loaded,
                    starting.Cancel ? WebError.OperationCanceled : WebError.Unknown, 0));
            }

            RaiseCompleted(httpStatusCode < 400, WebError.Unknown, httpStatusCode);
        }

        /// <summary>
        /// Like the runtime's error page, a failed main-frame navigation commits the failed uri;
        /// a scheme handed to the system (uri null) shows no page.
        /// </summary>
        private void Fail(ulong id, string uri, int? historyIndex, WebError status, int httpStatusCode)
        {
            if (_activeNavigationId != id)
                return;
            _activeNavigationId = 0;
            _activeRequest = null;
            if (uri != null)
                Enter(uri, null, historyIndex);
            RaiseCompleted(false, status, httpStatusCode);
        }

        /// <summary>Makes the uri the Source and the current history entry; its frames are gone.</summary>
        private void Enter(string uri, string html, int? historyIndex)
        {
            Source = uri;
            var entry = new KeyValuePair<string, string>(uri,
                uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase) ? html : null);
            if (historyIndex == null)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
                _history.Add(entry);
                _historyIndex = _history.Count - 1;
            }
            else
            {
                _historyIndex = historyIndex.Value;
                if (_historyIndex >= 0)
                    _history[_historyIndex] = entry;
            }
            _frameSources.Clear();
        }

        private void RaiseCompleted(bool isSuccess, WebError status, int httpStatusCode)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess, status, httpStatusCode));
        }

        private void AbortActive()
        {
            _activeNavigationId = 0;
            var request = _activeRequest;
            _activeRequest = null;
            try
            {
                request?.Abort();
            }
            catch (Exception)
            {
            }
        }

        private void Post(Action action)
        {
            _context.Post(_ =>
            {
                if (!_closed)
                    action();
            }, null);
        }

        private static WebError ToErrorStatus(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure: return WebError.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return WebError.CannotConnect;
                case WebExceptionStatus.Timeout: return WebError.Timeout;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return WebError.CertificateIsInvalid;
                case WebExceptionStatus.ConnectionClosed: return WebError.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return WebError.ConnectionReset;
                case WebExceptionStatus.RequestCanceled: return WebError.OperationCanceled;
                default: return WebError.Unknown;
            }
        }

        #endregion

        #region Downloads

        private void StartDownload(string uri, int httpStatusCode, HttpWebResponse response)
        {
            _activeNavigationId = 0;
            _activeRequest = null;
            WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(uri, httpStatusCode));

            var length = response.ContentLength;
            var operation = new CoreWebView2DownloadOperation(uri, length >= 0 ? (ulong?)length : null);
            var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            var args = new CoreWebView2DownloadStartingEventArgs(operation,
                Path.Combine(folder, DownloadFileName(response.Headers["Content-Disposition"], uri)));
            DownloadStarting?.Invoke(this, args);
            RaiseCompleted(false, WebError.ConnectionAborted, httpStatusCode);
            args.ContinueWith(() =>
            {
                if (args.Cancel)
                {
                    response.Close();
                    return;
                }
                operation.ResultFilePath = args.ResultFilePath;
                Task.Run(() => Receive(operation, response));
            });
        }

        /// <summary>Writes the body in parts; the file is closed before the last BytesReceivedChanged.</summary>
        private void Receive(CoreWebView2DownloadOperation operation, HttpWebResponse response)
        {
            FileStream file = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(operation.ResultFilePath));
                file = new FileStream(operation.ResultFilePath, FileMode.Create, FileAccess.Write);
                using (var input = response.GetResponseStream())
                {
                    var buffer = new byte[8192];
                    long received = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (received > 0)
                        {
                            var part = received;
                            Post(() => operation.Report(part));
                        }
                        file.Write(buffer, 0, read);
                        received += read;
                    }
                    file.Close();
                    Post(() => operation.Report(received));
                }
            }
            catch (Exception)
            {
                file?.Dispose();
            }
            finally
            {
                response.Close();
            }
        }

        private static string DownloadFileName(string disposition, string uri)
        {
            var match = Regex.Match(disposition, @"filename\*?\s*=\s*(?:[\w-]*'[^']*')?""?([^"";]*)", RegexOptions.IgnoreCase);
            var name = match.Success ? Uri.UnescapeDataString(match.Groups[1].Value.Trim()) : new Uri(uri).LocalPath;
            name = Path.GetFileName(name.Replace('\\', '/'));
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Length == 0 ? "download" : name;
        }

        #endregion

        #region Scripts and host objects

        /// <summary>
        /// Records the script and answers ScriptAnswer, or "null", without running anything.
        /// WebView2 runs the script in the page and answers its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(ScriptAnswer ?? "null");
        }

        public Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript)
        {
            // As in ExecuteScriptAsync nothing runs here. A script exception appears only when
            // FailNextScript was called, and only for the next call.
            Scripts.Add(javaScript);
            var exception = _nextScriptException;
            _nextScriptException = null;
            var answer = exception == null ? ScriptAnswer ?? "null" : "null";
            return Task.FromResult(new CoreWebView2ExecuteScriptResult(answer, exception));
        }

        /// <summary>
        /// Answers a counting id, but the script never runs on later documents, whereas WebView2
        /// runs it on each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult((++_lastScriptId).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The body is empty, so nothing is removed. WebView2 stops running the script with that id
        /// on new documents.
        /// </summary>
        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            _hostObjects[name] = rawObject;
        }

        public void RemoveHostObjectFromScript(string name)
        {
            _hostObjects.Remove(name);
        }

        /// <summary>Test hook: the next ExecuteScriptWithResultAsync fails with this exception.</summary>
        public void FailNextScript(string name, string message)
        {
            _nextScriptException = new CoreWebView2ScriptException(name, message, 1, 1);
        }

        #endregion

        #region DevTools, process and profile

        /// <summary>
        /// Ignores the parameters and answers "{}" for any method name. WebView2 sends the call
        /// over the DevTools protocol and answers with its JSON result.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            DevToolsCalls.Add(methodName);
            return Task.FromResult("{}");
        }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            if (!_receivers.TryGetValue(eventName, out var receiver))
                _receivers[eventName] = receiver = new CoreWebView2DevToolsProtocolEventReceiver();
            return receiver;
        }

        /// <summary>
        /// Always answers true and only sets a flag. WebView2 tries to suspend the page's processes
        /// and reports whether that succeeded.
        /// </summary>
        public Task<bool> TrySuspendAsync()
        {
            IsSuspended = true;
            return Task.FromResult(true);
        }

        public void Resume()
        {
            IsSuspended = false;
        }

        public void OpenTaskManagerWindow()
        {
            // Only sets the flag, whereas WebView2 opens the browser's task manager window.
            TaskManagerWindowOpened = true;
        }

        #endregion

        #region Page side (test hooks)

        /// <summary>The page posts a web message, with files as CoreWebView2File.</summary>
        public void ReceiveWebMessage(string webMessageAsJson, params string[] filePaths)
        {
            if (!Settings.IsWebMessageEnabled)
                return;
            var files = (filePaths ?? new string[0]).Select(path => (object)new CoreWebView2File(path)).ToList();
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson, files.AsReadOnly()));
        }

        /// <summary>The user right-clicks; answers the items left after the handlers (none when menus are disabled).</summary>
        public IList<CoreWebView2ContextMenuItem> RequestContextMenu()
        {
            var items = new List<CoreWebView2ContextMenuItem>();
            if (!Settings.AreDefaultContextMenusEnabled)
                return items;
            items.Add(new CoreWebView2ContextMenuItem("back", "Back", CoreWebView2ContextMenuItemKind.Command));
            items.Add(new CoreWebView2ContextMenuItem("forward", "Forward", CoreWebView2ContextMenuItemKind.Command));
            items.Add(new CoreWebView2ContextMenuItem("reload", "Reload", CoreWebView2ContextMenuItemKind.Command));
            items.Add(new CoreWebView2ContextMenuItem("separator", string.Empty, CoreWebView2ContextMenuItemKind.Separator));
            items.Add(new CoreWebView2ContextMenuItem("saveAs", "Save as", CoreWebView2ContextMenuItemKind.Command));
            items.Add(new CoreWebView2ContextMenuItem("print", "Print", CoreWebView2ContextMenuItemKind.Command));
            ContextMenuRequested?.Invoke(this, new CoreWebView2ContextMenuRequestedEventArgs(items));
            return items;
        }

        /// <summary>The page asks for a new window; answers Handled.</summary>
        public bool RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>The page asks for a permission; answers the state the handlers set.</summary>
        public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
        {
            var args = new CoreWebView2PermissionRequestedEventArgs(uri, kind);
            PermissionRequested?.Invoke(this, args);
            return args.State;
        }

        /// <summary>A browser process fails; frame failures name the current page's iframes.</summary>
        public void FailProcess(CoreWebView2ProcessFailedKind kind)
        {
            var frames = kind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited
                ? _frameSources.Select(source => new CoreWebView2FrameInfo(string.Empty, source)).ToList()
                : new List<CoreWebView2FrameInfo>();
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind, frames.AsReadOnly()));
        }

        /// <summary>The DevTools protocol raises an event to the receiver of that name.</summary>
        public void RaiseDevToolsEvent(string eventName, string parameterObjectAsJson)
        {
            if (_receivers.TryGetValue(eventName, out var receiver))
                receiver.Raise(this, parameterObjectAsJson);
        }

        #endregion
    }
}
