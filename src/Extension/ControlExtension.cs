using System;
using System.Windows.Forms;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Extension
{
    public static class ControlExtension
    {
        /// <summary>
        /// BeginInvoke where the caller is not on the control's thread, else runs the action at once
        /// </summary>
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.BeginInvoke(action);
            else
                action();
        }

        public static void InvokeSyncOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.Invoke(action);
            else
                action();
        }
    }
}
