// Stand-in for the Microsoft.Web.WebView2 SDK (a script's result), used where the OS is not Windows.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2ExecuteScriptResult
    {
        internal CoreWebView2ExecuteScriptResult(string resultAsJson, CoreWebView2ScriptException exception)
        {
            ResultAsJson = resultAsJson;
            Exception = exception;
        }

        public bool Succeeded => Exception == null;

        public string ResultAsJson { get; }

        public CoreWebView2ScriptException Exception { get; }
    }
}
