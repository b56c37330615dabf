/*
 * Checks CefSharpSetting's start-up, shutdown and cache clearing, and LogContext's line formats,
 * against files under the shared temp root. Tests read the current day's log named by Host.DayLog
 * and expect settings to be initialized first, either through Host.Open or Host.Settings. Static
 * state such as CoreWebView2Environment.RuntimeInstalled is shared by every test, so a test that
 * changes it restores it in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.Web.WebView2.Core;

using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Logger;
using quameVik.CoreCefSharp.Tests.Support;

using Xunit;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests
{
    public class SettingsTests
    {
        private static string LastLine(string logFolder)
        {
            // Skips empty lines so that a trailing blank line does not hide the last entry.
            return File.ReadAllLines(Host.DayLog(logFolder)).Last(l => l.Length > 0);
        }

        [Fact]
        public Task InitializedSettingsMakesLogFolderCleansOldCachesAndTakesLanguage() => Ui.Run(async () =>
        {
            // Starts from an empty folder so that logs and caches from earlier runs cannot change
            // counts such as the single-log check.
            var root = Path.Combine(Host.Root, "settings");
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            var logFolder = Path.Combine(root, "CefSharp");
            Directory.CreateDirectory(logFolder);
            // An eight-day-old log and an eight-day-old cache folder, named by the Md5 of a cache
            // path, must be removed. The fresh cache folder must stay.
            var oldLog = Path.Combine(logFolder, "WebView2.20000101.log");
            File.WriteAllText(oldLog, "");
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-8));
            var oldCache = Directory.CreateDirectory(Path.Combine(logFolder, "old".Md5()));
            oldCache.LastWriteTime = DateTime.Now.AddDays(-8);
            var newCache = Directory.CreateDirectory(Path.Combine(logFolder, "new".Md5()));

            // Initialization runs twice, the second time with the fr-FR language, and both calls
            // must return true.
            Assert.True(CefSharpSetting.InitializedSettings("", root, true));
            Assert.True(CefSharpSetting.InitializedSettings("", root, lang: "fr-FR"));

            Assert.False(File.Exists(oldLog));
            Assert.False(Directory.Exists(oldCache.FullName));
            Assert.True(Directory.Exists(newCache.FullName));
            Assert.Contains("Microsoft EdgeWebView2:120.0.0.0", File.ReadAllText(Host.DayLog(logFolder)));
            // After the cleanup only today's log is left in the folder.
            Assert.Single(Directory.GetFiles(logFolder, "*.log"));
            // settings: false stops Host.Open from initializing again with its own defaults, so
            // the fr-FR settings made above stay in force.
            using (var host = await Host.Open("about:blank", cachePath: "settings-language", settings: false))
            {
                Assert.Equal("fr-FR", host.Core.Environment.Options.Language);
                var arguments = host.Core.Environment.Options.AdditionalBrowserArguments;
                Assert.Contains("--lang=fr-FR", arguments);
                // None of these relaxed-security flags may appear among the extra browser
                // arguments.
                Assert.All(new[] { "--disable-web-security", "--allow-file-access-from-files", "--allow-running-insecure-content", "--no-sandbox", "--disable-site-isolation-trials", "IsolateOrigins" },
                    flag => Assert.DoesNotContain(flag, arguments));
            }
        });

        [Fact]
        public void InitializedSettingsAnswersFalseAndClosesLogWithoutRuntime()
        {
            // Without a runtime InitializedSettings returns false and still closes the log, as the
            // last log line shows.
            CoreWebView2Environment.RuntimeInstalled = false;
            try
            {
                Assert.False(Host.Settings());
            }
            finally
            {
                CoreWebView2Environment.RuntimeInstalled = true;
            }
            Assert.StartsWith("End to write log", LastLine(Host.LogFolder));
        }

        [Fact]
        public Task ShutdownEndsLogAndLetsSharedEnvironmentsGo() => Ui.Run(async () =>
        {
            CoreWebView2Environment shared;
            using (var first = await Host.Open("about:blank", cachePath: "shutdown"))
            using (var second = await Host.Open("about:blank", cachePath: "shutdown"))
            {
                // Two hosts with the same cache path share one environment object. After Shutdown
                // a new host with that path must get a different one.
                shared = first.Core.Environment;
                Assert.Same(shared, second.Core.Environment);
            }

            CefSharpSetting.Shutdown();

            Assert.StartsWith("End to write log", LastLine(Host.LogFolder));
            using (var host = await Host.Open("about:blank", cachePath: "shutdown"))
            {
                Assert.NotSame(shared, host.Core.Environment);
            }
        });

        [Fact]
        public Task ClearWebCacheRemovesControlsCacheFolders() => Ui.Run(async () =>
        {
            using (var host = await Host.Open("about:blank", cachePath: "clear-cache"))
            {
                // A control's cache folder is LogFolder joined with the Md5 of its cache path.
                // ClearWebCache removes that folder and leaves today's log in place.
                var cache = Path.Combine(Host.LogFolder, "clear-cache".Md5());
                Assert.True(Directory.Exists(cache));

                CefSharpSetting.ClearWebCache();

                Assert.False(Directory.Exists(cache));
                Assert.True(File.Exists(Host.DayLog(Host.LogFolder)));
            }
        });

        [Fact]
        public void LogWritesPlainEncryptedAndTimedLinesToDayLog()
        {
            // Initializes settings so that LogContext writes into Host.LogFolder.
            Host.Settings();

            LogContext.Log("plain message", "PlainFunc");
            // With true the line holds {"content":"<base64>"} and then a tab and (SecretFunc). The
            // base64 is the current user's ProtectedData encryption of "secret
            // message\t(SecretFunc)" in UTF-8.
            LogContext.Log("secret message", "SecretFunc", true);
            // A start time two seconds back gives "Time Difference=2." followed by four or five
            // digits and "s".
            LogContext.LogTimeDifference(DateTime.Now.AddSeconds(-2), "DiffFunc");
            // Half of Stopwatch.Frequency ticks is half a second, which is written as "500.00 ms".
            LogContext.LogElapsedTime(Stopwatch.Frequency / 2, "ElapsedFunc");

            var text = File.ReadAllText(Host.DayLog(Host.LogFolder));
            Assert.Contains("\tplain message\t(PlainFunc)", text);
            Assert.DoesNotContain("secret message", text);
            var encrypted = Regex.Match(text, "\\{\"content\":\"([^\"]+)\"\\}\t\\(SecretFunc\\)").Groups[1].Value;
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
            Assert.Equal("secret message\t(SecretFunc)", Encoding.UTF8.GetString(decrypted));
            Assert.Matches(@">>>Time Difference=2\.\d{4,5}s\t\(DiffFunc\)", text);
            Assert.Contains("Elapsed time: 500.00 ms\t(ElapsedFunc)", text);
        }
    }
}
