/*
 * Reads single members of a JsonObject by key without throwing when the object is null or the key
 * is missing, because the token indexer gives null for an absent key.
 */
using System;

using Newtonsoft.Json.Linq;

using quameVik.CoreCefSharp.Json;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Extension
{
    public static class JsonExtension
    {
        public static string ConvertJsonString(this JsonObject json, string key)
        {
            var token = json?.Token[key];
            if (token == null || token.Type == JTokenType.Null)
                return null;
            // A string token comes back unquoted. Any other token comes back as compact JSON text,
            // so 5 gives "5" and an object gives {"a":1}.
            return token.Type == JTokenType.String ? (string)token : token.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// T is int (numbers may come as 12.5), JsonObject or JsonArray
        /// </summary>
        public static bool ConvertJsonValue<T>(this JsonObject json, string key, out T value)
        {
            value = default(T);
            var token = json?.Token[key];
            if (token == null)
                return false;

            var result = JsonParser.Wrap(token);
            // Wrap yields long or double for numbers, so neither would pass the int test without
            // this step. Truncation goes toward zero: 12.5 gives 12 and -12.5 gives -12.
            if (typeof(T) == typeof(int) && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
                result = (int)Math.Truncate((double)token);
            // A JSON null wraps as null and fails this test, so the method returns false. A string
            // member wraps as JsonString, not as string.
            if (result is T converted)
            {
                value = converted;
                return true;
            }
            return false;
        }
    }
}
