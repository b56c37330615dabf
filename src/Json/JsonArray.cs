using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Json
{
    public class JsonArray : IEnumerable<object>
    {
        private readonly JArray _token;

        internal JArray Token => _token;

        internal JsonArray(JArray token)
        {
            _token = token;
        }

        public IEnumerator<object> GetEnumerator()
        {
            return _token.Select(JsonParser.Wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
