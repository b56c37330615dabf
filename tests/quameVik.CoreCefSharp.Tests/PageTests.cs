/*
 * Checks how CefWebBrowser turns page frames and web messages into its events, and also checks one
 * round trip through JsonParser and JsonObject. The browser tests open a Host and hook events
 * either in its setup callback, before the first load, or after it opens. They feed input through
 * a file page or Core.ReceiveWebMessage and wait with Ui.Until before comparing the collected
 * strings in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Json;
using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

using static quameVik.CoreCefSharp.BaseBrowserUserControl;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class PageTests
    {
        [Fact]
        public Task FramesOfProtocolsBecomeMessagesAndPageLoadedConnects() => Ui.Run(async () =>
        {
            // The airdroid frame's query is expected to become one JSON action message. isInit and
            // count turn into numbers, ratio stays the string "1.5", link is URL-decoded and name
            // keeps "%20". The other two frames are expected to arrive as their raw URLs.
            var page = Host.Page("frames.html", "<html><body>" +
                "<iframe src=\"airdroid://triggerPageLoaded?isInit=0&count=3&ratio=1.5&link=http%3A%2F%2Fexample.com%2Fa%3Fb%3D1&name=x%20y\"></iframe>" +
                "<iframe src=\"weixin://dl/chat\"></iframe><iframe src=\"welmero://open\"></iframe></body></html>");
            var messages = new List<string>();
            // NewMessage is hooked in setup so that messages from frames loading with the first
            // page are not missed.
            using (var host = await Host.Open(page, b => b.NewMessage += (s, msg) => messages.Add(msg)))
            {
                await Ui.Until(() => messages.Count == 3);

                Assert.Equal(new[]
                {
                    "{\"action\":\"triggerPageLoaded\",\"isInit\":0,\"count\":3,\"ratio\":\"1.5\",\"link\":\"http://example.com/a?b=1\",\"name\":\"x%20y\"}",
                    "weixin://dl/chat",
                    "welmero://open"
                }, messages);
                // After the triggerPageLoaded message the browser reports itself connected.
                Assert.True(host.Browser.IsConnected);
            }
        });

        [Fact]
        public void JsonObjectWritesNestedObjectsArraysAndStringsAsJson()
        {
            var parsed = JsonParser.ParseString("{\"o\":{\"a\":1},\"l\":[\"x\",{\"b\":2}]}");
            parsed.ConvertJsonValue<JsonObject>("o", out var inner);
            parsed.ConvertJsonValue<JsonArray>("l", out var list);

            // "s" takes the array's first element, the string "x", which must be written back
            // quoted rather than as a bare value.
            var json = new JsonObject { { "o", inner }, { "l", list }, { "s", list.First() } };

            Assert.Equal("{\"o\":{\"a\":1},\"l\":[\"x\",{\"b\":2}],\"s\":\"x\"}", JsonParser.SaveString(json));
        }

        [Fact]
        public Task WebMessagesRaiseMouseDragDoubleClickAndFileEvents() => Ui.Run(async () =>
        {
            // AllowMouseDown is set before the load, and the MouseDown message below is expected
            // to raise MouseDownDocument.
            using (var host = await Host.Open("about:blank", b => b.AllowMouseDown = true))
            {
                var seen = new List<string>();
                var browser = host.Browser;
                browser.MouseDownDocument += (s, e) => seen.Add($"MouseDown {e.X},{e.Y}");
                browser.DragEnter += (s, e) => seen.Add($"DragEnter {e.X},{e.Y}");
                browser.DragOverDocument += (s, e) => seen.Add($"DragOverDocument {e.X},{e.Y}");
                browser.DragOver += (s, e) => seen.Add($"DragOver {e.X},{e.Y}");
                browser.DragDrop += (s, e) => seen.Add("DragDrop " + string.Join("|", (IEnumerable<string>)e.Data.GetData(DataFormats.FileDrop)));
                browser.DoubleClick += (s, e) => seen.Add("DoubleClick " + ((DocumentEventArgs)e).Contents);
                browser.FileSelected += (s, e) => seen.Add($"FileSelected {e.ElementID} " + string.Join("|", (IEnumerable<string>)e.Contents));

                host.Core.ReceiveWebMessage("{\"type\":\"MouseDown\",\"x\":1,\"y\":2}");
                host.Core.ReceiveWebMessage("{\"type\":\"DragEnter\",\"x\":3,\"y\":4}");
                // One DragOver message raises both DragOverDocument and DragOver, and x = 5.5
                // appears as 5 in both.
                host.Core.ReceiveWebMessage("{\"type\":\"DragOver\",\"x\":5.5,\"y\":6}");
                // The extra arguments are file paths. DragDrop exposes them through
                // DataFormats.FileDrop, and they are joined here with "|".
                host.Core.ReceiveWebMessage("{\"type\":\"DragDrop\",\"x\":7,\"y\":8}", "/tmp/a.txt", "/tmp/b.txt");
                host.Core.ReceiveWebMessage("{\"type\":\"DoubleClick\",\"x\":9,\"y\":10,\"element\":\"IMG\"}");
                // InputChange becomes FileSelected, with ElementID taken from element.id and
                // Contents holding the extra paths.
                host.Core.ReceiveWebMessage("{\"type\":\"InputChange\",\"element\":{\"id\":\"upload\",\"value\":\"c.txt\"}}", "/tmp/c.txt");
                // A bare JSON string message is expected to add nothing to seen, which is why the
                // wait and the list hold exactly seven entries.
                host.Core.ReceiveWebMessage("\"file:///tmp/page.html\"");
                await Ui.Until(() => seen.Count == 7);

                Assert.Equal(new[]
                {
                    "MouseDown 1,2", "DragEnter 3,4", "DragOverDocument 5,6", "DragOver 5,6", "DragDrop /tmp/a.txt|/tmp/b.txt",
                    "DoubleClick IMG", "FileSelected upload /tmp/c.txt"
                }, seen);
            }
        });
    }
}
