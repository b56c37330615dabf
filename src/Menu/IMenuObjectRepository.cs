using System.Collections.Generic;
using System.Threading.Tasks;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Menu
{
    /// <summary>
    /// Handed in by the caller: the methods its context menu items call
    /// </summary>
    public interface IMenuObjectRepository
    {
        /// <summary>
        /// The tests key this by a menu item's Name; the pair holds the method name and the value
        /// for TryCallMethodAsync.
        /// </summary>
        IDictionary<string, KeyValuePair<string, object>> MenuMethods { get; }
        string RegisterMenuName { get; }

        void UnRegister(string name);
        Task<bool> TryCallMethodAsync(string methodName, object value);
    }
}
