/*
 * Checks the scripts CefWebBrowser sends through its core, read back from Core.Scripts in the
 * order sent, and how answers and failures come back as events or log lines. Core.ScriptAnswer
 * sets the value that scripts return, and FailNextScript makes the next script fail. Each test
 * sets these before the call it targets. The last test also checks that calls on a browser never
 * placed in a form let no exception escape through posted callbacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

using static quameVik.CoreCefSharp.BaseBrowserUserControl;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class ScriptTests
    {
        [Fact]
        public Task InvokeScriptRunsScriptsAndTriesFailedCallOnceInOtherForm() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank"))
            {
                var errors = new List<string>();
                host.Browser.UncaughtError += (s, e) => errors.Add(e.ErrorText);
                host.Browser.InvokeScript("document.title = 'x';");
                // A script with no arguments is sent exactly as given.
                Assert.Equal("document.title = 'x';", host.Core.Scripts.Last());

                host.Core.FailNextScript("ReferenceError", "show is not defined");
                // The JSON string argument is expected to be tried twice. The first try passes it
                // as a quoted, escaped string; after that try fails, the second passes it as an
                // object literal. Both tries are wrapped in "const result =show(".
                host.Browser.InvokeScript("show", "text", 5, "{\"k\":1}");
                // Only one UncaughtError is expected, carrying the failure's message, even though
                // two tries were sent.
                await Ui.Until(() => errors.Count == 1);

                var tries = host.Core.Scripts.Where(s => s.Contains("const result =show(")).ToList();
                Assert.Equal(2, tries.Count);
                Assert.Contains("show(\"text\", 5, \"{\\\"k\\\":1}\");", tries[0]);
                Assert.Contains("show(\"text\", 5, {\"k\":1});", tries[1]);
                Assert.Contains("show is not defined", errors[0]);
            }
        });

        [Fact]
        public Task ImageElementAndBodyScriptsReachPage() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank"))
            {
                host.Browser.ExecuteImageScript();
                host.Browser.InjectElementScript();
                // With ElementEventType.External, the given text is sent unchanged as its own
                // script.
                host.Browser.InjectElementScript(ElementEventType.External, "console.log('external');");
                host.Core.ScriptAnswer = "\"<body>page</body>\"";
                // The answer is written to the day log as "Html Body:" plus the raw answer and the
                // method name. No event is raised, so the test waits for a fixed time instead of a
                // condition.
                host.Browser.GetHtmlBodyTask("document.body.outerHTML");
                await Task.Delay(200);

                Assert.Contains(host.Core.Scripts, s => s.Contains("document.getElementsByTagName('img')"));
                Assert.Contains(host.Core.Scripts, s => s.Contains("document.addEventListener('change'"));
                // The External script and the body expression are expected to be the last two
                // scripts, in that order.
                Assert.Equal(new[] { "console.log('external');", "document.body.outerHTML" }, host.Core.Scripts.Skip(host.Core.Scripts.Count - 2));
                Assert.Contains("Html Body:\"<body>page</body>\"\t(GetHtmlBodyTask)", File.ReadAllText(Host.DayLog(Host.LogFolder)));
            }
        });

        [Fact]
        public Task ElementGettersAnswerWithoutQuotesAndSettersEscapeValues() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank"))
            {
                var answers = new List<string>();
                host.Browser.GotDocumentElement += (s, v) => answers.Add(v);
                // The answer is a JSON string including its quotes. Each getter raises
                // GotDocumentElement with the quotes removed, here "hello".
                host.Core.ScriptAnswer = "\"hello\"";
                host.Browser.GetInputElemByClassName("user");
                host.Browser.GetInputElemByTagName();
                host.Browser.GetElemInnerTextByClassName("title");
                await Ui.Until(() => answers.Count == 3);
                Assert.Equal(new[] { "hello", "hello", "hello" }, answers);
                // The last three scripts are the three getters, in the order they were called.
                var getters = host.Core.Scripts.Skip(host.Core.Scripts.Count - 3).ToList();
                Assert.Contains("getElementsByClassName('user');if (elm) { return elm[0].value;}", getters[0]);
                Assert.Contains("getElementsByTagName('input');if (elm) { return elm[0].value;}", getters[1]);
                Assert.Contains("getElementsByClassName('title');if (elm) { return elm[0].innerText;}", getters[2]);

                host.Browser.SetInputElemByTagName("it's");
                host.Browser.SetInputElemByClassName("user's", "say \"hi\"");
                host.Browser.SetElemInnerTextByClassName("title", "a\\b");
                var setters = host.Core.Scripts.Skip(host.Core.Scripts.Count - 3).ToList();
                Assert.Contains("elm[0].value = 'it\\u0027s';", setters[0]);
                Assert.Contains("getElementsByClassName('user\\u0027s'); if (elm) { elm[0].value = 'say \\\"hi\\\"';", setters[1]);
                Assert.Contains("elm[0].innerText = 'a\\\\b';", setters[2]);
            }

            // This browser has an empty url and is never shown. Unhandled runs posted callbacks at
            // once and keeps what they throw, so an empty list means neither call threw that way.
            using (var idle = new CefWebBrowser("", 300, 200))
                Assert.Empty(Ui.Unhandled(() =>
                {
                    idle.GetInputElemByTagName();
                    idle.InjectElementScript();
                }));
        });
    }
}
