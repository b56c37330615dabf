/*
 * Lets a message string or an exception log itself by handing it, together with the calling
 * function's name, directly to LogContext.
 */
using System;

using quameVik.CoreCefSharp.Logger;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Extension
{
    public static class LogExtension
    {
        public static void Log(this string msg, string funcName)
        {
            LogContext.Log(msg, funcName);
        }

        public static void Log(this Exception ex, string funcName)
        {
            LogContext.Log(ex, funcName);
        }
    }
}
