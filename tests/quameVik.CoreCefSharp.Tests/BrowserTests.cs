/*
 * Drives CefWebBrowser through Host. Its Core lets a test raise process failures, DevTools events
 * and permission requests, and read back what the control asked of it. The tests check reloads
 * after failures, body size by parent kind, how size and display properties reach the inner view,
 * and how clearing data and disposal reach the profile and host objects. Each test body runs
 * inside Ui.Run and waits on conditions with Ui.Until.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;

using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class BrowserTests
    {
        /// <summary>
        /// An empty Form subclass, so a parent can be a Form rather than a Panel; the body-size
        /// checks give different results for the two.
        /// </summary>
        private sealed class MainForm : Form
        {
        }

        [Fact]
        public Task FailedProcessesAndCacheFailuresReloadPage() => Ui.Run(async () =>
        {
            using (var server = new LocalServer())
            using (var host = await Host.Open(server.Url + "a"))
            {
                // A browser process exit and a render process exit each cause one more Navigated,
                // taking the count from 1 to 2 and then to 3.
                host.Core.FailProcess(CoreWebView2ProcessFailedKind.BrowserProcessExited);
                await Ui.Until(() => host.Count("Navigated") == 2);
                host.Core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited);
                await Ui.Until(() => host.Count("Navigated") == 3);
                // A frame render process exit and an ERR_ABORTED loading failure must not reload,
                // so after half a second the count is still 3.
                host.Core.FailProcess(CoreWebView2ProcessFailedKind.FrameRenderProcessExited);
                host.Core.RaiseDevToolsEvent("Network.loadingFailed", "{\"errorText\":\"net::ERR_ABORTED\"}");
                await Task.Delay(500);
                Assert.Equal(3, host.Count("Navigated"));

                // ERR_CACHE_READ_FAILURE clears the disk cache once and reloads. The server sees
                // four requests for /a: the first load plus three reloads.
                host.Core.RaiseDevToolsEvent("Network.loadingFailed", "{\"errorText\":\"net::ERR_CACHE_READ_FAILURE\"}");
                await Ui.Until(() => host.Count("Navigated") == 4);
                Assert.Equal(new[] { CoreWebView2BrowsingDataKinds.DiskCache }, host.Core.Profile.ClearedKinds.ToArray());
                Assert.Equal(new[] { "Network.enable", "Network.clearBrowserCache" }, host.Core.DevToolsCalls);
                Assert.Equal(4, server.Requests("/a"));
            }
        });

        [Fact]
        public Task BodySizeFollowsParentKindAtDpi() => Ui.Run(async () =>
        {
            Host.Settings();
            // Adds a 300 by 200 browser to the parent and reads BodySize at once. Disposing the
            // parent disposes the browser with it.
            Size BodySize(Control parent, bool isPageChat = true, bool scrollBars = true)
            {
                using (parent)
                {
                    var browser = new CefWebBrowser("", 300, 200) { IsPageChat = isPageChat, ScrollBarsEnabled = scrollBars };
                    parent.Controls.Add(browser);
                    return browser.BodySize;
                }
            }

            // With page chat on, a Form parent gives 15 by 60 and a Panel gives nothing. With page
            // chat off, a Panel gives 15 by 40, and turning scroll bars off as well gives nothing.
            Assert.Equal(new Size(15, 60), BodySize(new MainForm()));
            Assert.Equal(Size.Empty, BodySize(new Panel()));
            Assert.Equal(new Size(15, 40), BodySize(new Panel(), false));
            Assert.Equal(Size.Empty, BodySize(new Panel(), false, false));
            // Gives the async body an await; every check above runs synchronously.
            await Task.Yield();
        });

        [Fact]
        public Task SizeFollowsParentAndPropertiesReachBrowser() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank", form: new MainForm()))
            {
                var browser = host.Browser;
                host.Form.Size = new Size(820, 640);
                // 820 minus 15 is 805 and 640 minus 60 is 580, a drop that matches the 15 by 60
                // body size a Form parent gets.
                Assert.Equal(new Size(805, 580), browser.Size);

                browser.Width = 500;
                Assert.Equal(500, host.View.Width);
                browser.Height = 400;
                Assert.Equal(400, host.View.Height);
                browser.BackColor = Color.Red;
                browser.ForeColor = Color.Blue;
                browser.ZoomFactor = 1.5;
                Assert.Equal(Color.Red, host.View.BackColor);
                Assert.Equal(Color.Blue, host.View.ForeColor);
                Assert.Equal(1.5, host.View.ZoomFactor);
                // A zoom factor of 0 is not passed on as is; the view ends at 1.0.
                browser.ZoomFactor = 0;
                Assert.Equal(1.0, host.View.ZoomFactor);
                browser.Visible = false;
                Assert.False(host.View.Visible);
                // Removing the browser and adding it back must not throw.
                host.Form.Controls.Remove(browser);
                host.Form.Controls.Add(browser);
            }
        });

        [Fact]
        public Task BrowserDataIsClearedAndDisposeReleasesBrowser() => Ui.Run(async () =>
        {
            var host = await Host.Open("about:blank");
            // A browser that never opened a page must clear data without any exception reaching
            // Ui.Unhandled.
            using (var idle = new CefWebBrowser("", 300, 200))
                Assert.Empty(Ui.Unhandled(() => idle.ClearWebView2(DateTime.Now.AddDays(-1), DateTime.Now)));
            var core = host.Core;
            var view = host.View;
            host.Browser.ClearWebView2(DateTime.Now.AddDays(-1), DateTime.Now);
            host.Browser.OpenTaskManagerWindow();
            // Clearing over a date range records a single AllProfile entry in the profile.
            Assert.Equal(new[] { CoreWebView2BrowsingDataKinds.AllProfile }, core.Profile.ClearedKinds.ToArray());
            Assert.True(core.TaskManagerWindowOpened);
            Assert.IsType<BindingJsObject>(core.HostObjects["TBWebView"]);

            host.Dispose();

            // After disposal the inner view is disposed and the host objects are gone. A camera
            // request then gets Default, where an open control answers Allow.
            Assert.True(view.IsDisposed);
            Assert.Empty(core.HostObjects);
            Assert.Equal(CoreWebView2PermissionState.Default, core.RequestPermission("https://a.test/", CoreWebView2PermissionKind.Camera));
        });
    }
}
