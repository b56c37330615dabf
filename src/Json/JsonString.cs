////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Json
{
    /// <summary>
    /// Marks a JSON string apart from the other scalars that Wrap returns unwrapped. Only this
    /// assembly can construct one.
    /// </summary>
    public class JsonString
    {
        public string Value { get; private set; }

        internal JsonString(string value)
        {
            Value = value;
        }
    }
}
