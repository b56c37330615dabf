// Stand-in for the Microsoft.Web.WebView2 SDK (the arguments of the events a page, a user or the system
// causes), used where the OS is not Windows.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson,
            IReadOnlyList<object> additionalObjects)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
            AdditionalObjects = additionalObjects;
        }

        public string Source { get; }

        public string WebMessageAsJson { get; }

        public IReadOnlyList<object> AdditionalObjects { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind,
            IReadOnlyList<CoreWebView2FrameInfo> frames)
        {
            ProcessFailedKind = kind;
            FrameInfosForFailedProcess = frames;
            // Reason and ExitCode depend only on the kind here: an unresponsive renderer gives
            // Unresponsive with 0, and any other kind gives Crashed with 1, while the SDK reports
            // the real cause and exit code.
            Reason = kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                ? CoreWebView2ProcessFailedReason.Unresponsive
                : CoreWebView2ProcessFailedReason.Crashed;
            ExitCode = kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ? 0 : 1;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }

        public CoreWebView2ProcessFailedReason Reason { get; }

        public int ExitCode { get; }

        public string ProcessDescription => ProcessFailedKind.ToString();

        /// <summary>
        /// Always empty here, rather than the path of the module that caused the failure.
        /// </summary>
        public string FailureSourceModulePath => string.Empty;

        public IReadOnlyList<CoreWebView2FrameInfo> FrameInfosForFailedProcess { get; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal CoreWebView2ContextMenuRequestedEventArgs(IList<CoreWebView2ContextMenuItem> menuItems)
        {
            MenuItems = menuItems;
        }

        public IList<CoreWebView2ContextMenuItem> MenuItems { get; }

        /// <summary>
        /// The deferral's Dispose does nothing here, and nothing waits for it, while the SDK holds
        /// the menu until the deferral completes.
        /// </summary>
        public CoreWebView2Deferral GetDeferral()
        {
            return new CoreWebView2Deferral(null);
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        public string Name => string.Empty;

        /// <summary>
        /// Always true here, and Name is always empty, whatever the page requested.
        /// </summary>
        public bool IsUserInitiated => true;

        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            return new CoreWebView2Deferral(null);
        }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind)
        {
            Uri = uri;
            PermissionKind = permissionKind;
        }

        public string Uri { get; }

        public CoreWebView2PermissionKind PermissionKind { get; }

        public CoreWebView2PermissionState State { get; set; } = CoreWebView2PermissionState.Default;

        public bool SavesInProfile { get; set; } = true;

        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            return new CoreWebView2Deferral(null);
        }
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string parameterObjectAsJson, string sessionId)
        {
            ParameterObjectAsJson = parameterObjectAsJson;
            SessionId = sessionId;
        }

        public string ParameterObjectAsJson { get; }

        public string SessionId { get; }
    }
}
