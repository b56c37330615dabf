// Stand-in for the Microsoft.Web.WebView2 SDK (a context-menu item), used where the OS is not Windows.
using System;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2ContextMenuItem
    {
        private static int _lastCommandId = 50000;

        internal CoreWebView2ContextMenuItem(string name, string label, CoreWebView2ContextMenuItemKind kind)
        {
            Name = name;
            Label = label;
            Kind = kind;
            CommandId = Interlocked.Increment(ref _lastCommandId);
        }

        public string Name { get; }

        public string Label { get; }

        public CoreWebView2ContextMenuItemKind Kind { get; }

        public int CommandId { get; }

        public event EventHandler<object> CustomItemSelected;

        /// <summary>Page side: the user chooses this item.</summary>
        public void Select()
        {
            CustomItemSelected?.Invoke(this, null);
        }
    }
}
