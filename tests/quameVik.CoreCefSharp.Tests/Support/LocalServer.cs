/*
 * Runs an HttpListener on a loopback port and answers each request on a pool thread, counting
 * requests per path so that tests can check reloads and repeats. The constructor picks the port,
 * starts listening and starts the accept loop on a background thread. Dispose closes the listener,
 * which ends that loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests.Support
{
    /// <summary>
    /// Pages on 127.0.0.1: /a and /b, /missing (404), /report.txt (an attachment sent in two parts, repeats answered a second late), /stream.txt (an attachment of unknown length)
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// 64 KiB, written as two halves of 32768 bytes.
        /// </summary>
        internal const int ReportSize = 64 * 1024;
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Maps each path to its request count. It is concurrent because Answer runs on several
        /// pool threads at once.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _requests = new ConcurrentDictionary<string, int>();

        internal string Url { get; private set; }

        internal LocalServer()
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal static int FreePort()
        {
            // Binding port 0 lets the system pick a free port. The probe is stopped so that the
            // caller can use the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        internal int Requests(string path)
        {
            // A path that was never requested counts as 0.
            return _requests.TryGetValue(path, out var count) ? count : 0;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives. Once Dispose closes the listener
                    // it throws, and the loop returns.
                    var context = _listener.GetContext();
                    // Each request is answered on its own pool thread, so the slow report.txt
                    // answers do not hold up other pages.
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
                catch
                {
                    return;
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            // The request is counted before it is answered, so the check below sees it. The second
            // request for /report.txt reads 2 and waits a second.
            _requests.AddOrUpdate(path, 1, (_, count) => count + 1);
            var response = context.Response;
            try
            {
                if (path == "/report.txt")
                {
                    // a repeat starts once the first download has surely reported progress
                    if (Requests(path) > 1)
                        Thread.Sleep(1000);
                    response.AddHeader("Content-Disposition", "attachment; filename=report.txt");
                    // The declared length is the full 64 KiB, but only half is sent before a 4 s
                    // pause, so the client sees a download still in progress.
                    response.ContentLength64 = ReportSize;
                    var part = new byte[ReportSize / 2];
                    response.OutputStream.Write(part, 0, part.Length);
                    response.OutputStream.Flush();
                    Thread.Sleep(4000);
                    response.OutputStream.Write(part, 0, part.Length);
                }
                else if (path == "/stream.txt")
                {
                    response.AddHeader("Content-Disposition", "attachment; filename=stream.txt");
                    // Chunked encoding sends no length, and the 1024 zero bytes are then followed
                    // by Close.
                    response.SendChunked = true;
                    response.OutputStream.Write(new byte[1024], 0, 1024);
                }
                else
                {
                    // Every other path gets an HTML body naming the path, with status 404 for
                    // /missing and 200 otherwise.
                    response.StatusCode = path == "/missing" ? 404 : 200;
                    var body = Encoding.UTF8.GetBytes($"<html><body>{path}</body></html>");
                    response.ContentType = "text/html";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                // Close ends the response. Any exception while answering, for example from a
                // client that has gone away, is dropped.
                response.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends Serve.
            _listener.Close();
        }
    }
}
