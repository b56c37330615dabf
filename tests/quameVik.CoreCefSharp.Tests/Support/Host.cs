/*
 * Sets up each test's browser. Open initializes settings, creates a 640×480 CefWebBrowser with a
 * cache path and records its four navigation events in Events as "Name detail" strings. It then
 * runs the caller's setup, shows the browser in a form and waits for the core and the first load's
 * outcome. Count and Until read Events by leading name, while View and Core find the WebView2 the
 * browser holds among its child controls. Root is the temp folder under which tests write pages,
 * logs and caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

using quameVik.CoreCefSharp.Logger;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests.Support
{
    /// <summary>
    /// A CefWebBrowser in a shown Form, with its navigation events written down in order
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "quameVik.tests");
        internal static string LogFolder => Path.Combine(Root, "CefSharp");

        internal Form Form { get; private set; }
        internal CefWebBrowser Browser { get; private set; }
        internal List<string> Events { get; } = new List<string>();
        /// <summary>
        /// Null until the browser has added its WebView2 child, and Core stays null until that view
        /// has its core; Open waits for both.
        /// </summary>
        internal WebView2 View => Browser.Controls.OfType<WebView2>().FirstOrDefault();
        internal CoreWebView2 Core => View?.CoreWebView2;

        /// <summary>
        /// Passes the test assembly's folder and Root, and returns InitializedSettings' own result.
        /// </summary>
        internal static bool Settings(string lang = "")
        {
            return CefSharpSetting.InitializedSettings(AppDomain.CurrentDomain.BaseDirectory, Root, lang: lang);
        }

        /// <summary>
        /// Waits for the first load to end when a url is given
        /// </summary>
        internal static async Task<Host> Open(string url, Action<CefWebBrowser> setup = null, string cachePath = "", Form form = null, bool settings = true)
        {
            if (settings)
                Settings();
            // A caller may pass its own form. Otherwise a new one is made, and Dispose frees
            // either kind.
            var host = new Host { Form = form ?? new Form(), Browser = new CefWebBrowser(url, 640, 480, cachePath) };
            var browser = host.Browser;
            browser.Navigating += (s, e) => host.Events.Add("Navigating " + e.Url);
            browser.LoadingStateChanged += (s, e) => host.Events.Add("LoadingStateChanged " + e.IsLoading);
            browser.Navigated += (s, e) => host.Events.Add("Navigated " + e.Url);
            browser.NavigateError += (s, e) => host.Events.Add("NavigateError " + (int)e.ErrorCode + " " + e.FailedUrl);
            // Setup runs after Host's handlers are attached and before the form is shown, so
            // handlers added there see the first load's events.
            setup?.Invoke(browser);
            host.Form.Size = new System.Drawing.Size(700, 560);
            host.Form.Controls.Add(browser);
            host.Form.Show();
            // With no url, Open only waits for the core. Otherwise it also waits for the first
            // Navigated or NavigateError.
            await Ui.Until(() => host.Core != null && (string.IsNullOrEmpty(url) || host.Count("Navigated") + host.Count("NavigateError") > 0));
            return host;
        }

        /// <summary>
        /// A local page written under the tests' folder
        /// </summary>
        internal static string Page(string name, string html)
        {
            var page = Path.Combine(Root, name);
            Directory.CreateDirectory(Root);
            File.WriteAllText(page, html);
            return page;
        }

        internal static string DayLog(string logFolder)
        {
            // The date in the file name comes from DateTime.Now passed through ConvertToEast8Time,
            // giving a name like WebView2.yyyyMMdd.log.
            return Path.Combine(logFolder, $"WebView2.{DateTime.Now.ConvertToEast8Time():yyyyMMdd}.log");
        }

        internal int Count(string name)
        {
            // The trailing space keeps one name from matching a longer one: Count("Navigate") does
            // not count "NavigateError ..." lines.
            return Events.Count(e => e.StartsWith(name + " "));
        }

        /// <summary>
        /// Waits for one more of the named events than there are now
        /// </summary>
        internal Task Until(params string[] names)
        {
            // Adds up the counts over all given names and waits until the total grows. For
            // example, with two Navigated events already recorded, Until("Navigated") waits for a
            // third.
            var before = names.Sum(Count);
            return Ui.Until(() => names.Sum(Count) > before);
        }

        public void Dispose()
        {
            // Disposing the form also disposes the browser that was added to its controls.
            Form.Dispose();
        }
    }
}
