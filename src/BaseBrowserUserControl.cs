/*
 * Declares the shared event vocabulary for the base browser user control: handler delegates for
 * text messages and progress values, the kinds of element events, and argument classes for
 * document events and download progress. The control class itself adds no members beyond these
 * nested declarations.
 */
using System;
using System.Windows.Forms;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    public class BaseBrowserUserControl : UserControl
    {
        public delegate void NewMessageHandler(object sender, string msg);
        public delegate void WebBrowserProgressHandler(object sender, double progress);

        public enum ElementEventType
        {
            External,
            InputBlur,
            InputChange,
            InputFocus,
            InputInput,
            ScrollMouse
        }

        /// <summary>
        /// EventType is a plain string rather than ElementEventType, and Contents is untyped, so
        /// handlers must know what each event kind puts there.
        /// </summary>
        public class DocumentEventArgs : EventArgs
        {
            public string EventType { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public object Contents { get; set; }
            public string ElementID { get; set; }
        }

        public class DownloadEventArgs : EventArgs, IDisposable
        {
            public long BytesReceived { get; set; }
            public long TotalBytesToReceive { get; set; }
            /// <summary>
            /// Only the two byte counts have public setters. The result path, download path and url
            /// are set once by the constructor.
            /// </summary>
            public string ResultFilePath { get; private set; }
            public string DownloadFilePath { get; private set; }
            public string Url { get; private set; }

            public DownloadEventArgs(long bytesReceived, long totalBytesToReceive, string resultFilePath, string downloadFilePath, string url)
            {
                BytesReceived = bytesReceived;
                TotalBytesToReceive = totalBytesToReceive;
                ResultFilePath = resultFilePath;
                DownloadFilePath = downloadFilePath;
                Url = url;
            }

            public void Dispose()
            {
            }
        }
    }
}
