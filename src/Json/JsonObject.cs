/*
 * Builds a Newtonsoft JObject one key at a time. Being IEnumerable with an Add method lets callers
 * fill it with collection-initializer syntax. Enumeration hands back the raw JObject pairs,
 * unwrapped, unlike JsonArray.
 */
using System.Collections;

using Newtonsoft.Json.Linq;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Json
{
    public class JsonObject : IEnumerable
    {
        internal JObject Token { get; private set; }

        public JsonObject() : this(new JObject())
        {
        }

        internal JsonObject(JObject token)
        {
            Token = token;
        }

        public void Add(string key, object value)
        {
            // The JsonObject and JsonArray wrappers store their own token, and a JsonString stores
            // its Value. A null value becomes a JSON null, and anything else goes through
            // JToken.FromObject. Setting the indexer replaces an existing key, so with a duplicate
            // key the last value wins.
            if (value is JsonObject json)
                Token[key] = json.Token;
            else if (value is JsonArray array)
                Token[key] = array.Token;
            else if (value is JsonString text)
                Token[key] = text.Value;
            else
                Token[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Token.GetEnumerator();
        }
    }
}
