/*
 * Opens a local HTML page in a control with the cache name "hosting-cache". It checks where that
 * cache lands, the loading image, the order of loading events and the script added for
 * AllowMouseDown. The event handlers are attached in the setup callback so that they see the first
 * load.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class HostingTests
    {
        [Fact]
        public Task ControlInFormLoadsLocalPageWithEventsInOrder() => Ui.Run(async () =>
        {
            var page = Host.Page("hosting.html", "<html><body>hosting</body></html>");
            var order = new List<string>();
            var completed = 0;
            var loadingImage = false;
            using (var host = await Host.Open(page, b =>
            {
                b.ChangedProgress += (s, p) => order.Add("Progress " + p);
                b.OnDocumentAvailableMainFrame += (s, e) => order.Add("DocumentAvailable");
                b.DocumentCompleted += (s, e) => completed++;
                b.AllowMouseDown = true;
                // Read during setup, where a PictureBox must hold an image; once the page is open,
                // none is left.
                loadingImage = b.Controls.OfType<PictureBox>().Any(p => p.Image != null);
            }, "hosting-cache"))
            {
                // The cache folder is named by the Md5 of "hosting-cache", under Host.LogFolder.
                Assert.True(Directory.Exists(Path.Combine(Host.LogFolder, "hosting-cache".Md5())));
                Assert.True(loadingImage);
                Assert.Empty(host.Browser.Controls.OfType<PictureBox>());
                Assert.Equal(new[] { "LoadingStateChanged True", "Navigating file:///" + page.TrimStart('/'), "LoadingStateChanged False", "Navigated file:///" + page.TrimStart('/') }, host.Events);
                await Ui.Until(() => order.Contains("DocumentAvailable"));
                // The first progress recorded is 0.1, and DocumentCompleted fires exactly once for
                // the load.
                Assert.Equal("Progress 0.1", order.First());
                Assert.Equal(1, completed);
                // With AllowMouseDown set, a script naming 'mousedown' is added to the page.
                Assert.Contains(host.Core.Scripts, s => s.Contains("'mousedown'"));
            }
        });
    }
}
