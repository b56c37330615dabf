/*
 * Gives string-to-int dictionaries null-tolerant access: a read falls back to 0 and a write is
 * skipped when the dictionary or the key is null.
 */
using System.Collections.Generic;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Extension
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// 0 on a null dictionary or a missing key
        /// </summary>
        public static int GetValue(this Dictionary<string, int> dictionary, string key)
        {
            if (dictionary == null || key == null)
                return 0;
            return dictionary.TryGetValue(key, out var value) ? value : 0;
        }

        public static void AddValue(this Dictionary<string, int> dictionary, string key, int value)
        {
            // The indexer overwrites an existing key, where Add would throw on a duplicate.
            if (dictionary != null && key != null)
                dictionary[key] = value;
        }
    }
}
