/*
 * Wraps a Newtonsoft JArray as a sequence of objects. Enumeration is lazy, through Select, so each
 * pass runs every element through JsonParser.Wrap again instead of handing out the raw JToken
 * values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Json
{
    public class JsonArray : IEnumerable<object>
    {
        internal JArray Token { get; }

        internal JsonArray(JArray token)
        {
            Token = token;
        }

        public IEnumerator<object> GetEnumerator()
        {
            return Token.Select(JsonParser.Wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
