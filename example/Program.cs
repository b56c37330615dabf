/*
 * Starts a demo that hosts one browser control in a window, and the order of its steps matters.
 * The settings are initialized before any form exists. The control is created and wired only in
 * the form's Load handler, and Shutdown runs only after Application.Run returns, once the window
 * has closed.
 */
using System;
using System.Windows.Forms;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Example
{
    /// <summary>
    /// Shows a page in a CefWebBrowser and prints the control's events: Example.exe [logFolder] [url]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // With no arguments the log folder is the empty string and the page is about:blank.
            // Arguments are read by position, so passing a url also requires a log folder before
            // it.
            var logFolder = args.Length > 0 ? args[0] : "";
            var url = args.Length > 1 ? args[1] : "about:blank";
            if (!CefSharpSetting.InitializedSettings(logFolder: logFolder))
            {
                Console.WriteLine("No Edge WebView2 runtime");
                return;
            }

            var form = new Form { Text = "quameVik.CoreCefSharp", Width = 1024, Height = 768 };
            form.Load += (s, e) =>
            {
                // Created inside Load, so the form already exists and its client area gives the
                // control its starting size.
                var browser = new CefWebBrowser(url, form.ClientSize.Width, form.ClientSize.Height);
                browser.Navigating += (o, a) => Console.WriteLine($"Navigating: {a.Url}");
                browser.Navigated += (o, a) => Console.WriteLine($"Navigated: {a.Url} ({a.HttpStatusCode})");
                browser.NavigateError += (o, a) => Console.WriteLine($"NavigateError: {a.ErrorCode} {a.ErrorText} {a.FailedUrl}");
                browser.LoadingStateChanged += (o, a) => Console.WriteLine($"LoadingStateChanged: IsLoading={a.IsLoading}");
                browser.NewMessage += (o, msg) => Console.WriteLine($"NewMessage: {msg}");
                browser.DownloadHandler += (o, a) => Console.WriteLine($"Download: {a.DownloadFilePath} {a.BytesReceived}/{a.TotalBytesToReceive}");
                form.Controls.Add(browser);
            };
            Application.Run(form);
            CefSharpSetting.Shutdown();
        }
    }
}
