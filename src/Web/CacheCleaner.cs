/*
 * Deletes browser cache data under a log folder: either the *.log files and cache folders last
 * written before a cutoff, or every cache folder. Cache folders are recognized only by a
 * 32-character lowercase hex name, the shape Md5 produces. All failures are swallowed, so a
 * missing folder or a locked file simply stays in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Web
{
    internal static class CacheCleaner
    {
        /// <summary>
        /// Removes the log files and the controls' cache folders in the log folder older than the days
        /// </summary>
        internal static void CleanOldCaches(string folder, long days)
        {
            // A days value of 7 sets the cutoff seven days before now. A value of 0 sets it to
            // now, so almost everything qualifies, and a negative value moves it into the future.
            var oldest = DateTime.Now.AddDays(-days);
            try
            {
                var entries = new DirectoryInfo(folder).GetFiles("*.log").Cast<FileSystemInfo>().Concat(GetCacheFolders(folder));
                // LastWriteTime on a folder reflects changes to its direct entries only, so a
                // cache folder whose nested files changed recently can still count as old.
                foreach (var entry in entries.Where(e => e.LastWriteTime < oldest).ToList())
                    Delete(entry);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the controls' cache folders (the Md5-named user-data folders)
        /// </summary>
        internal static void CleanCaches(string folder)
        {
            try
            {
                foreach (var cache in GetCacheFolders(folder).ToList())
                    Delete(cache);
            }
            catch
            {
            }
        }

        private static IEnumerable<DirectoryInfo> GetCacheFolders(string folder)
        {
            // A folder named with uppercase hex or any other length is never touched.
            return new DirectoryInfo(folder).GetDirectories().Where(d => Regex.IsMatch(d.Name, "^[0-9a-f]{32}$"));
        }

        private static void Delete(FileSystemInfo entry)
        {
            try
            {
                // A folder is removed together with its contents. A failure on one entry skips
                // only that entry, and the loop continues.
                if (entry is DirectoryInfo directory)
                    directory.Delete(true);
                else
                    entry.Delete();
            }
            catch
            {
            }
        }
    }
}
