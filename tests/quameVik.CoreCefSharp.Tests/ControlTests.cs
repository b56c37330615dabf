/*
 * Checks how CefWebBrowser carries WinForms settings into the page. A ContextMenuStrip becomes
 * page context-menu items that call into an IMenuObjectRepository. The tests also cover new-window
 * requests opening in the control, keys passing through to PressKeyHandler and switching BodySize,
 * and the answers given to permission requests.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;

using quameVik.CoreCefSharp.Menu;
using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Records each call as the method name, a space and the value, always answers true, and
        /// keeps the last name passed to UnRegister.
        /// </summary>
        private sealed class MenuRepository : IMenuObjectRepository
        {
            public IDictionary<string, KeyValuePair<string, object>> MenuMethods { get; } = new Dictionary<string, KeyValuePair<string, object>>();
            public string RegisterMenuName => "test-menu";
            public List<string> Calls { get; } = new List<string>();
            public string UnRegistered { get; private set; }

            public void UnRegister(string name)
            {
                UnRegistered = name;
            }

            public Task<bool> TryCallMethodAsync(string methodName, object value)
            {
                Calls.Add(methodName + " " + value);
                return Task.FromResult(true);
            }
        }

        [Fact]
        public Task ContextMenuShowsStripItemsAndCallsRegisteredMethod() => Ui.Run(async () =>
        {
            var repository = new MenuRepository();
            // Keyed by the item's Name, "copyItem", the pair gives method "Copy" and value
            // "payload". The Paste item has no entry.
            repository.MenuMethods["copyItem"] = new KeyValuePair<string, object>("Copy", "payload");
            var strip = new ContextMenuStrip();
            strip.Items.Add(new ToolStripMenuItem("Copy") { Name = "copyItem" });
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(new ToolStripTextBox("text"));
            strip.Items.Add(new ToolStripComboBox("combo"));
            strip.Items.Add(new ToolStripMenuItem("Paste", new Bitmap(16, 16)) { Name = "pasteItem" });
            using (var host = await Host.Open("about:blank", b =>
            {
                b.IsWebBrowserContextMenuEnabled = true;
                b.ContextMenuStrip = strip;
                b.MenuObjectRepository = repository;
            }))
            {
                // Only the menu items and the separator come through; the text box and the combo
                // box are left out.
                var items = host.Core.RequestContextMenu();

                Assert.Equal(new[] { "Copy", "", "Paste" }, items.Select(i => i.Label));
                Assert.Equal(CoreWebView2ContextMenuItemKind.Separator, items[1].Kind);
                // Selecting both items yields one call, "Copy payload", built from the pair's key
                // and value. Paste, with no MenuMethods entry, adds nothing.
                items[0].Select();
                items[2].Select();
                Assert.Equal(new[] { "Copy payload" }, repository.Calls);
                // Disposing unregisters the repository's RegisterMenuName. The using then disposes
                // host a second time at its end.
                host.Dispose();
                Assert.Equal("test-menu", repository.UnRegistered);
            }
        });

        [Fact]
        public Task NewWindowRequestOpensInControlWhenAllowed() => Ui.Run(async () =>
        {
            using (var server = new LocalServer())
            using (var host = await Host.Open("about:blank", b => b.AllowRequestedNewWindow = true))
            {
                // The request reports true, and the URL then loads in this same control as the
                // second Navigated event.
                Assert.True(host.Core.RequestNewWindow(server.Url + "a"));
                await Ui.Until(() => host.Count("Navigated") == 2);
                Assert.Equal("Navigated " + server.Url + "a", host.Events.Last());
            }
        });

        [Fact]
        public Task AllowedKeysReachPressKeyHandlerAndSwitchBodySize() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank", b =>
            {
                b.AllowKeys = Keys.F11 | Keys.Escape;
                // BodySize starts at 15 by 60, so the checks below can see F11 clear it and Escape
                // restore it.
                b.BodySize = new Size(15, 60);
            }))
            {
                var pressed = new List<Keys>();
                host.Browser.PressKeyHandler += (s, e) => pressed.Add(e.KeyData);

                host.View.PressKey(Keys.F11);
                Assert.Equal(Size.Empty, host.Browser.BodySize);
                // A, Alt+F4 and Ctrl+P must not reach the handler, while Ctrl+C does.
                host.View.PressKey(Keys.A);
                host.View.PressKey(Keys.Alt | Keys.F4);
                host.View.PressKey(Keys.Control | Keys.P);
                host.View.PressKey(Keys.Control | Keys.C);
                host.View.PressKey(Keys.Escape);
                Assert.Equal(new Size(15, 60), host.Browser.BodySize);
                await Ui.Until(() => pressed.Count == 3);
                // The short wait after the third key lets any late fourth key arrive, so the exact
                // list below is meaningful.
                await Task.Delay(100);

                Assert.Equal(new[] { Keys.F11, Keys.Control | Keys.C, Keys.Escape }, pressed.ToArray());
            }
        });

        [Fact]
        public Task KnownPermissionsAreAllowedAndUnknownDenied() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank"))
            {
                Assert.Equal(CoreWebView2PermissionState.Allow, host.Core.RequestPermission("https://a.test/", CoreWebView2PermissionKind.Camera));
                Assert.Equal(CoreWebView2PermissionState.Allow, host.Core.RequestPermission("https://a.test/", CoreWebView2PermissionKind.ClipboardRead));
                // Camera and ClipboardRead are allowed, while an unknown kind is denied.
                Assert.Equal(CoreWebView2PermissionState.Deny, host.Core.RequestPermission("https://a.test/", CoreWebView2PermissionKind.UnknownPermission));
            }
        });
    }
}
