/*
 * Converts between JSON text and the wrapper types. ParseString accepts only objects, SaveString
 * writes compact text or null, and Wrap maps a token to JsonObject, JsonArray, JsonString or a
 * plain .NET value. Date parsing is off in the shared settings, so date-like strings stay strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Json
{
    public static class JsonParser
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// null when the text is not a JSON object
        /// </summary>
        public static JsonObject ParseString(string text)
        {
            try
            {
                // Arrays, scalars, malformed text, empty text and null text all give null. For
                // example, "[1]" and "5" are rejected, and only {...} produces a JsonObject.
                return JsonConvert.DeserializeObject<JToken>(text, _settings) is JObject obj ? new JsonObject(obj) : null;
            }
            catch
            {
                return null;
            }
        }

        public static string SaveString(JsonObject json)
        {
            return json?.Token.ToString(Formatting.None);
        }

        internal static object Wrap(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return new JsonObject(obj);
                case JArray array:
                    return new JsonArray(array);
                case JValue value when value.Type == JTokenType.String:
                    return new JsonString((string)value);
                case JValue value:
                    // Other scalars give their underlying value, such as a long for an integer
                    // that fits, a double, a bool, or null for a JSON null.
                    return value.Value;
            }
            // Any other token kind, such as a property, maps to null.
            return null;
        }
    }
}
