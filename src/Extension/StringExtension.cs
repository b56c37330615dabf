/*
 * Provides string helpers for case-insensitive ordinal comparisons, folder creation, MD5 hashing
 * and url normalization. In ContainIgnoreCase and StartsWithIgnoreCase a null on either side gives
 * false, while EqualsIgnoreCase counts two nulls as equal. Only CreateDirectory and FormatUrl
 * touch the file system.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Extension
{
    public static class StringExtension
    {
        #region Compare

        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string NullIfEmpty(this string value)
        {
            return value.IsEmpty() ? null : value;
        }

        public static bool ContainIgnoreCase(this string value, string part)
        {
            return value != null && part != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsWithIgnoreCase(this string value, string prefix)
        {
            return value != null && prefix != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Path and Url

        /// <summary>
        /// Answers false instead of throwing, both for an empty name and for any failure such as an
        /// invalid path or denied access. It answers true when the folder already existed.
        /// </summary>
        public static bool CreateDirectory(this string folder)
        {
            try
            {
                if (folder.IsEmpty())
                    return false;
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the lowercase hex of the MD5 of the UTF-8 bytes, always 32 characters, which is
        /// the folder-name shape CacheCleaner recognizes. Null hashes the same as the empty string.
        /// </summary>
        public static string Md5(this string value)
        {
            using (var md5 = MD5.Create())
            {
                var builder = new StringBuilder();
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")))
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// A local file path becomes a file:/// url, a bare host name gets http://, a url stays as it is.
        /// </summary>
        public static string FormatUrl(this string url)
        {
            // Null, empty, anything containing "://", and about:, javascript:, data: or mailto:
            // values are all returned unchanged.
            if (url.IsEmpty() || url.Contains("://") || Regex.IsMatch(url, "^(about|javascript|data|mailto):", RegexOptions.IgnoreCase))
                return url;
            if (Path.IsPathRooted(url) || File.Exists(url))
                return new Uri(Path.GetFullPath(url)).AbsoluteUri;
            return "http://" + url;
        }

        public static bool IsFileUrl(this string url)
        {
            // True only for absolute file urls, such as those FormatUrl builds from paths.
            // Relative or malformed text gives false.
            return !url.IsEmpty() && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile;
        }

        #endregion
    }
}
