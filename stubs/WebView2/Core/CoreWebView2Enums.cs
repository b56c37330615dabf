// Stand-in for the Microsoft.Web.WebView2 SDK (its enumerations, with the SDK's values), used where the OS is not Windows.
using System;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The SDK's enumeration has more members; this one gives no names to values 3 and 8, nor to
    /// any value above 16.
    /// </summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CertificateCommonNameIsIncorrect = 1,
        CertificateExpired = 2,
        CertificateRevoked = 4,
        CertificateIsInvalid = 5,
        ServerUnreachable = 6,
        Timeout = 7,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
        RedirectFailed = 15,
        UnexpectedError = 16
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
        RenderProcessUnresponsive = 2,
        FrameRenderProcessExited = 3,
        UtilityProcessExited = 4,
        SandboxHelperProcessExited = 5,
        GpuProcessExited = 6,
        PpapiPluginProcessExited = 7,
        PpapiBrokerProcessExited = 8,
        UnknownProcessExited = 9
    }

    /// <summary>
    /// The SDK's enumeration has more reasons; only Unresponsive and Crashed are named here.
    /// </summary>
    public enum CoreWebView2ProcessFailedReason
    {
        Unresponsive = 1,
        Crashed = 3
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission = 0,
        Microphone = 1,
        Camera = 2,
        Geolocation = 3,
        Notifications = 4,
        OtherSensors = 5,
        ClipboardRead = 6,
        MultipleAutomaticDownloads = 7,
        FileReadWrite = 8,
        Autoplay = 9,
        LocalFonts = 10,
        MidiSystemExclusiveMessages = 11,
        WindowManagement = 12
    }

    public enum CoreWebView2PermissionState
    {
        Default = 0,
        Allow = 1,
        Deny = 2
    }

    public enum CoreWebView2ContextMenuItemKind
    {
        Command = 0,
        CheckBox = 1,
        Radio = 2,
        Separator = 3,
        Submenu = 4
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        FileSystems = 0x1,
        IndexedDb = 0x2,
        LocalStorage = 0x4,
        WebSql = 0x8,
        CacheStorage = 0x10,
        AllDomStorage = 0x20,
        Cookies = 0x40,
        AllSite = 0x80,
        DiskCache = 0x100,
        DownloadHistory = 0x200,
        GeneralAutofill = 0x400,
        PasswordAutosave = 0x800,
        BrowsingHistory = 0x1000,
        Settings = 0x2000,
        AllProfile = 0x4000,
        ServiceWorkers = 0x8000
    }

    /// <summary>
    /// Only None is defined here, while the SDK defines one flag per PDF toolbar button.
    /// </summary>
    [Flags]
    public enum CoreWebView2PdfToolbarItems
    {
        None = 0
    }
}
