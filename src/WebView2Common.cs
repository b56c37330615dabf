/*
 * Encrypts a string with Windows DPAPI under the current user's scope and returns it as base64, so
 * only that user account can decrypt it. Null is treated as empty.
 */
using System;
using System.Security.Cryptography;
using System.Text;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp
{
    internal static class WebView2Common
    {
        /// <summary>
        /// Protected for the current user (DPAPI), base64
        /// </summary>
        internal static string EncryptString(string content)
        {
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(content ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }
    }
}
