/*
 * Drives a CefWebBrowser through navigation on the shared UI thread and checks the ordered event
 * strings that Host records, such as "Navigated <url>". Each test opens a Host, sometimes with a
 * LocalServer or a local openssl TLS server. It acts through Browser and then waits with
 * Host.Until or Ui.Until before asserting, because the navigation events arrive asynchronously.
 * The private helpers count free pool threads, start openssl in a folder, and probe a loopback
 * port.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class NavigationTests
    {
        [Fact]
        public Task NavigateLoadsUrlsBareHostsAndLocalFiles() => Ui.Run(async () =>
        {
            using (var server = new LocalServer())
            using (var host = await Host.Open(server.Url + "a"))
            {
                Assert.Equal("Navigated " + server.Url + "a", host.Events.Last());

                host.Browser.Navigate(server.Url.Substring("http://".Length) + "b");
                await host.Until("Navigated");
                Assert.Equal("Navigated " + server.Url + "b", host.Events.Last());
                Assert.Equal(server.Url + "b", host.Browser.Url);
                Assert.True(host.Browser.CanGoBack);
                Assert.False(host.Browser.CanGoForward);

                // Page writes the file under Host.Root and returns a plain path. The event is
                // compared with that path's file URI, the form Uri.AbsoluteUri produces.
                var file = Host.Page("navigate.html", "<html><body>file</body></html>");
                host.Browser.Navigate(file);
                await host.Until("Navigated");
                Assert.Equal("Navigated " + new Uri(file).AbsoluteUri, host.Events.Last());

                // Records the free worker threads before navigating to a scheme that has no page.
                // The wait below fails unless the count climbs back to at least this figure within
                // 3000 ms.
                var idle = FreeThreads();
                host.Browser.Navigate("weixin://dl/chat");
                await host.Until("Navigating");
                await Ui.Until(() => FreeThreads() >= idle, 3000);
            }
        });

        [Fact]
        public Task FailedLoadRaisesMappedErrorAndIsRetriedTwice() => Ui.Run(async () =>
        {
            // FreePort returns a port that was free a moment ago, so nothing is listening there
            // and the connection is refused.
            var refused = $"http://127.0.0.1:{LocalServer.FreePort()}/";
            using (var host = await Host.Open(refused))
            {
                // Three errors means the first failed load plus the two retries named in the test.
                await Ui.Until(() => host.Count("NavigateError") == 3);
                // Waits a further second and counts again, so a fourth retry would make the
                // assertion fail.
                await Task.Delay(1000);

                Assert.Equal(3, host.Count("NavigateError"));
                Assert.All(host.Events.Where(e => e.StartsWith("NavigateError")),
                    e => Assert.Equal("NavigateError " + (int)CefErrorCode.ConnectionFailed + " " + refused, e));
                Assert.Equal(0, host.Count("Navigated"));
            }
        });

        [Fact]
        public Task CertificateErrorShowsWarningPageWithoutRetry() => Ui.Run(async () =>
        {
            var port = LocalServer.FreePort();
            // The certificate, the key and the openssl processes all work in Root/tls.
            var folder = Directory.CreateDirectory(Path.Combine(Host.Root, "tls")).FullName;
            // Makes a self-signed localhost certificate and waits for openssl to finish before the
            // server below needs the files.
            Start(folder, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=localhost -days 1").WaitForExit();
            using (var tls = Start(folder, $"s_server -accept {port} -cert cert.pem -key key.pem -www -quiet"))
            using (var host = await Host.Open("about:blank"))
            {
                try
                {
                    // Waits until the TLS server accepts TCP connections, so the navigation does
                    // not race its start-up.
                    await Ui.Until(() => Listening(port));
                    host.Browser.Navigate($"https://127.0.0.1:{port}/");
                    // Expects one NavigateError and a second Navigated besides the first
                    // about:blank. The check on Events.Last shows that the second Navigated also
                    // reports about:blank.
                    await Ui.Until(() => host.Count("NavigateError") == 1 && host.Count("Navigated") == 2);
                    await Task.Delay(500);

                    Assert.Equal(1, host.Count("NavigateError"));
                    Assert.Equal("Navigated about:blank", host.Events.Last());
                }
                finally
                {
                    // Killed in finally so that the openssl server ends even when an assertion
                    // fails.
                    tls.Kill();
                }
            }
        });

        [Fact]
        public Task HistoryMovesBackAndForwardAndRestoresScrollPosition() => Ui.Run(async () =>
        {
            using (var server = new LocalServer())
            using (var host = await Host.Open(server.Url + "a", b => b.AllowMouseDown = true))
            {
                // ScriptAnswer is what the core hands back for scripts. The MouseDown message
                // makes the browser run a script that reads window.scrollY, and that script
                // receives scrollY 300.
                host.Core.ScriptAnswer = "{\"scrollX\":0,\"scrollY\":300}";
                host.Core.ReceiveWebMessage("{\"type\":\"MouseDown\",\"x\":5,\"y\":40}");
                await Ui.Until(() => host.Core.Scripts.Any(s => s.Contains("scrollY: window.scrollY")));
                // Cleared so that scripts run during the next navigation do not receive the same
                // answer.
                host.Core.ScriptAnswer = null;
                host.Browser.Navigate(server.Url + "b");
                await host.Until("Navigated");

                host.Browser.Back();
                await host.Until("Navigated");
                Assert.Equal("Navigated " + server.Url + "a", host.Events.Last());
                Assert.Contains("window.scrollTo({top: 300, behavior: 'smooth'});", host.Core.Scripts);
                Assert.True(host.Browser.CanGoForward);

                host.Browser.Forward();
                await host.Until("Navigated");
                Assert.Equal("Navigated " + server.Url + "b", host.Events.Last());
                // Counts the requests for /b before Reload. A reload must reach the server again,
                // so the count grows by exactly one.
                var requests = server.Requests("/b");
                host.Browser.Reload();
                await host.Until("Navigated");
                Assert.Equal(requests + 1, server.Requests("/b"));

                var scripts = host.Core.Scripts.Count;
                // Scrolling to (0, 0) sends no script at all, while a nonzero top sends a smooth
                // window.scrollTo with that value.
                host.Browser.ScrollTo(new Point(0, 0));
                Assert.Equal(scripts, host.Core.Scripts.Count);
                host.Browser.ScrollTo(new Point(0, 120));
                Assert.Equal("window.scrollTo({top: 120, behavior: 'smooth'});", host.Core.Scripts.Last());
            }
        });

        /// <summary>
        /// Returns only the worker-thread figure and discards the I/O-thread one.
        /// </summary>
        private static int FreeThreads()
        {
            ThreadPool.GetAvailableThreads(out var free, out _);
            return free;
        }

        private static Process Start(string folder, string arguments)
        {
            // Runs openssl directly, without a shell, so it must be found on the PATH. Its working
            // folder is where the certificate files are read and written.
            var info = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            return Process.Start(info);
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
