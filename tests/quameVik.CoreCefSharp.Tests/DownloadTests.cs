/*
 * Downloads a file through the browser into CefSharpSetting.DownloadFilePath. It checks the
 * progress events, that a same-named file already in the user's Downloads folder is left
 * untouched, and what the server sees when the download repeats. It then checks a download whose
 * total the event reports as 0. DownloadFilePath is static, so the finally resets it to empty and
 * removes the files the test made.
 */
using System;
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
    public class DownloadTests
    {
        [Fact]
        public Task DownloadIsSavedWithProgressWithoutOverwritingAndItsRepeatIsCancelled() => Ui.Run(async () =>
        {
            // Leftover report files are removed, and a report.txt holding "kept" is written to the
            // user's Downloads folder. The target folder is deleted so it starts empty.
            var folder = Path.Combine(Host.Root, "downloads");
            var browserFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var existing = Path.Combine(browserFolder, "report.txt");
            Directory.CreateDirectory(browserFolder);
            foreach (var left in Directory.GetFiles(browserFolder, "report*.txt"))
                File.Delete(left);
            File.WriteAllText(existing, "kept");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            CefSharpSetting.DownloadFilePath = folder;
            try
            {
                using (var server = new LocalServer())
                using (var host = await Host.Open("about:blank"))
                {
                    var progress = new List<DownloadEventArgs>();
                    host.Browser.DownloadHandler += (s, e) => progress.Add(e);
                    host.Browser.Navigate(server.Url + "report.txt");
                    // Waits for a progress event at the full size and for three NavigateError
                    // events; the half-second pause then lets late events in.
                    await Ui.Until(() => progress.Any(p => p.BytesReceived == LocalServer.ReportSize) && host.Count("NavigateError") == 3);
                    await Task.Delay(500);

                    // The first event is partial and exactly one reaches the total, so progress
                    // comes in more than one step.
                    Assert.True(progress.First().BytesReceived < LocalServer.ReportSize);
                    Assert.Single(progress, p => p.BytesReceived == p.TotalBytesToReceive);
                    // Three requests reach the server, yet there is one full copy in the set
                    // folder, the existing file still reads "kept", and no report(2).txt appears
                    // beside it.
                    Assert.Equal(LocalServer.ReportSize, new FileInfo(Path.Combine(folder, "report.txt")).Length);
                    Assert.Equal("kept", File.ReadAllText(existing));
                    Assert.Equal(3, server.Requests("/report.txt"));
                    Assert.False(File.Exists(Path.Combine(browserFolder, "report(2).txt")));

                    host.Browser.Navigate(server.Url + "stream.txt");
                    // Here the progress event carries 1024 bytes and reports the total as 0.
                    await Ui.Until(() => progress.Any(p => p.Url.EndsWith("/stream.txt") && p.BytesReceived == 1024 && p.TotalBytesToReceive == 0));
                }
            }
            finally
            {
                CefSharpSetting.DownloadFilePath = string.Empty;
                File.Delete(existing);
                foreach (var left in Directory.GetFiles(browserFolder, "stream*.txt"))
                    File.Delete(left);
            }
        });
    }
}
