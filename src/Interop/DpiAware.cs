using System;
using System.Drawing;
using System.Windows.Forms;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Interop
{
    internal static class DpiAware
    {
        /// <summary>
        /// The control's DPI, 96 at 100%; the screen's while the control is null or has no handle
        /// </summary>
        internal static int GetDPI(Control control)
        {
            try
            {
                using (var graphics = Graphics.FromHwnd(control?.IsHandleCreated == true ? control.Handle : IntPtr.Zero))
                {
                    return (int)graphics.DpiX;
                }
            }
            catch
            {
                return 96;
            }
        }
    }
}
