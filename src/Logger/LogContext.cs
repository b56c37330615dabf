/*
 * Writes a daily text log. Each Log call takes the lock, picks the file for today's date, opens it
 * at its end, writes one line and closes it again, so the file is not held open between calls.
 * Close writes an end marker and resets the state, so the next open writes a start header.
 * SetLogFileName sets the first file name, and ConvertToEast8Time supplies the dates and also
 * serves other code as a DateTime extension.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using quameVik.CoreCefSharp.Extension;
using quameVik.CoreCefSharp.Interop;
using quameVik.CoreCefSharp.Json;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Logger
{
    public static class LogContext
    {
        /// <summary>
        /// One lock guards every write and Close, so lines from several threads do not interleave.
        /// </summary>
        private static readonly object _lock = new object();
        private static FileStream _writer = null;
        /// <summary>
        /// Becomes true after a line is written and the stream closed, which suppresses the start
        /// header until Close resets it; the header therefore appears once per session, not once
        /// per line.
        /// </summary>
        private static bool _IsDisposed = false;

        private static string _log_file_name;


        static string GetTimeZoneString()
        {
            DateTime currentDateTime = DateTime.Now;
            return $"East 8 TimeZone:{currentDateTime.ConvertToEast8Time():yyyy-MM-dd HH:mm:ss}, " + $"Local TimeZone:{currentDateTime:yyyy-MM-dd HH:mm:ss}\r\n";
        }

        /// <param name="bIsEncrypt">encrypts the message before it is written</param>
        public static void Log(string msg, string funcName = "", bool bIsEncrypt = false)
        {
            // With encryption on, the message and the function name are encrypted together and
            // wrapped as {"content": ...}. The call below binds to the three-string overload
            // because its last argument is a string.
            string content = string.Intern(msg);
            if (bIsEncrypt)
            {
                content = WebView2Common.EncryptString($"{msg}\t({funcName})");
                content = JsonParser.SaveString(new JsonObject { { "content", content } });
            }

            Log(content, funcName, "");
        }

        public static void LogTimeDifference(DateTime dt, string funcName)
        {
            // Both times go through the same conversion before subtracting; e.g. 1.25 seconds
            // prints as "1.2500".
            Log($">>>Time Difference={DateTime.Now.ConvertToEast8Time().Subtract(dt.ConvertToEast8Time()).TotalSeconds:0.0000#}s", funcName, "");
        }

        public static void LogElapsedTime(long elapsedTicks, string funcName)
        {
            // Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000, 25,000,000
            // ticks give 2500 ms, printed as "2500.00".
            float milliseconds = elapsedTicks * 1000f / Stopwatch.Frequency;
            Log($"Elapsed time: {milliseconds:F2} ms", funcName, "");
        }

        public static void Log(Exception ex, string funcName)
        {
            Log($"Exception:[{ex}]\n", funcName, "");
        }

        /// <summary>
        /// Writes one tab-separated line: time, fileName, message, then the function name in
        /// parentheses. Every failure is swallowed, so logging never throws to callers.
        /// </summary>
        public static void Log(string msg, string funcName, string fileName)
        {

            try
            {
                lock (_lock)
                {
                    DateTime dt = DateTime.Now;
                    string day = $"{dt.ConvertToEast8Time():yyyyMMdd}";
                    string filename = string.Intern($@"{CefSharpSetting.LogFolder}\Webview2.{day}.log");
                    // Handles day rollover: when the current name lacks today's date, the old file
                    // gets its end marker and later lines go to the new date's file in LogFolder.
                    if (!_log_file_name.ContainIgnoreCase(day))
                    {
                        Close();
                        _log_file_name = filename;
                    }

                    if (_writer == null)
                    {
                        var log_file_name = string.Intern(_log_file_name);
                        // OpenOrCreate followed by seeking to the end appends without truncating,
                        // and ReadWrite sharing lets other readers open the file meanwhile.
                        _writer = new FileStream(log_file_name, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                        if (File.Exists(log_file_name))
                        {
                            _writer.Seek(0, SeekOrigin.End);
                        }
                        if (!_IsDisposed)
                        {
                            WriteFileStream($"Starting to write log on " + GetTimeZoneString());
                        }
                    }

                    WriteFileStream($"{DateTime.Now.ConvertToEast8Time():MM/dd HH:mm:ss.ffff}{"\t" + fileName + "\t" + msg + "\t" + "(" + funcName + ")" + "\r\n"}");
                    // Closing after each line puts every line on disk right away.
                    Dispose();
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// Flushes and closes the stream; _IsDisposed becomes true only when a stream was open.
        /// </summary>
        static void Dispose()
        {
            if (_writer != null)
            {
                try
                {
                    _writer.Flush();
                    _writer.Close();
                    _writer = null;
                }
                catch
                {

                }

                _IsDisposed = true;
            }
        }

        /// <summary>
        /// If no stream is open, the current file is reopened for append to write the end marker.
        /// Afterwards _IsDisposed is false, so the next Log writes a start header. Any failure,
        /// such as having no file name yet, is swallowed.
        /// </summary>
        public static void Close()
        {
            lock (_lock)
            {
                try
                {
                    if (_writer == null)
                    {
                        _writer = new FileStream(_log_file_name, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    }
                    string content = "End to write log on " + GetTimeZoneString() + "\r\n";
                    UTF8Encoding encoding = new UTF8Encoding(true);
                    byte[] array = encoding.GetBytes(content);
                    _writer?.Write(array, 0, array.Length);
                    _writer?.Flush();

                    array = null;
                    _writer.Close();
                    _writer = null;
                }
                catch
                {

                }
                _IsDisposed = false;
            }
        }

        /// <summary>
        /// An empty name falls back to a dated file in the common "CefSharp" folder. If building
        /// that path fails, a random GUID name in the working directory is used instead.
        /// </summary>
        internal static void SetLogFileName(string fileName)
        {
            if (fileName.IsEmpty())
            {
                string dtString = $"{DateTime.Now.ConvertToEast8Time():yyyyMMdd}";
                try
                {
                    _log_file_name = Path.Combine(CefSharpSetting.CommonAppDataPath, $"CefSharp\\webview2.{dtString}.log");
                }
                catch
                {
                    _log_file_name = $"{Guid.NewGuid():N}.{dtString}.log";
                }
            }
            else
            {
                _log_file_name = fileName;
            }
        }

        static void WriteFileStream(string text)
        {
            try
            {
                // GetBytes adds no byte order mark despite the true flag, so each line is plain
                // UTF-8 with CRLF appended.
                UTF8Encoding encoding = new UTF8Encoding(true);
                byte[] array = encoding.GetBytes(text + "\r\n");
                _writer?.Write(array, 0, array.Length);
                array = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts to the "China Standard Time" zone. If that zone is missing or the conversion
        /// fails, the input comes back unchanged, so callers get local time instead.
        /// </summary>
        public static DateTime ConvertToEast8Time(this DateTime localTime)
        {
            try
            {
                TimeZoneInfo east8TimeZone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                return TimeZoneInfo.ConvertTime(localTime, east8TimeZone);
            }
            catch
            {
            }
            return localTime;
        }
    }
}
