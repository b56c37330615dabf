// Stand-in for the Microsoft.Web.WebView2 SDK (a script's exception), used where the OS is not Windows.
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2ScriptException
    {
        internal CoreWebView2ScriptException(string name, string message, uint lineNumber, uint columnNumber)
        {
            Name = name;
            Message = message;
            LineNumber = lineNumber;
            ColumnNumber = columnNumber;
        }

        public string Name { get; }

        public string Message { get; }

        public uint LineNumber { get; }

        public uint ColumnNumber { get; }

        /// <summary>
        /// In this stub the JSON holds only the name and the message, unlike the WebView2 SDK,
        /// whose ToJson carries the full exception details.
        /// </summary>
        public string ToJson => "{\"name\":" + Quote(Name) + ",\"message\":" + Quote(Message) + "}";

        private static string Quote(string text)
        {
            var builder = new StringBuilder("\"");
            foreach (var c in text ?? string.Empty)
            {
                if (c == '"' || c == '\\')
                    builder.Append('\\').Append(c);
                else if (c < ' ')
                    builder.AppendFormat("\\u{0:x4}", (int)c);
                else
                    builder.Append(c);
            }
            return builder.Append('"').ToString();
        }
    }
}
