/*
 * Builds JavaScript call expressions from a method name and .NET arguments, and runs them in a
 * WebView2 control. Each argument becomes a literal according to its type: null and booleans as
 * keywords, numbers in invariant culture, and anything else through its text. That text is inlined
 * as a raw JSON object or written as an escaped quoted string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

using Microsoft.Web.WebView2.WinForms;

using quameVik.CoreCefSharp.Json;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Extension
{
    public static class WebViewExtensions
    {
        /// <summary>
        /// method(arg, ...); with each argument as a JavaScript literal. A string that holds a JSON object is
        /// written as an object where InnerFormatJson differs from alternate, else as a string.
        /// </summary>
        public static string GetScriptForJavascriptMethodWithArgs(string method, object[] args, bool alternate)
        {
            // With alternate false, which is what ExecuteScriptAsync passes, JSON object strings
            // are inlined exactly when InnerFormatJson is true. Passing true inverts the rule.
            var jsonAsObject = CefSharpSetting.InnerFormatJson != alternate;
            var literals = (args ?? new object[0]).Select(arg => ToJavascriptLiteral(arg, jsonAsObject));
            return $"{method}({string.Join(", ", literals)});";
        }

        public static Task<string> ExecuteScriptAsync(this WebView2 webView, string method, params object[] args)
        {
            return webView.ExecuteScriptAsync(GetScriptForJavascriptMethodWithArgs(method, args, false));
        }

        private static string ToJavascriptLiteral(object arg, bool jsonAsObject)
        {
            if (arg == null)
                return "null";
            if (arg is bool b)
                return b ? "true" : "false";
            var typeCode = Convert.GetTypeCode(arg);
            // TypeCode values SByte through Decimal cover every numeric type and exclude Char.
            // Invariant culture means 1.5 prints as 1.5 even where the current culture uses a
            // comma.
            if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal)
                return Convert.ToString(arg, CultureInfo.InvariantCulture);
            var text = arg.ToString();
            // Only text that parses as a JSON object is inlined, after trimming. A string holding
            // "[1]" or "5" still goes through the quoting branch.
            if (jsonAsObject && JsonParser.ParseString(text) != null)
                return text.Trim();
            // The true argument wraps the escaped text in double quotes, so ab"c becomes "ab\"c".
            return HttpUtility.JavaScriptStringEncode(text, true);
        }
    }
}
