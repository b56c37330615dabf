/*
 * Declares native entry points for the NT version query and for ShowWindow, plus a helper that
 * switches a window's repainting off or on.
 */
using System;
using System.Runtime.InteropServices;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Interop
{
    internal static class NativeMethods
    {
        private const int WM_SETREDRAW = 0x000B;

        [DllImport("ntdll.dll")]
        internal static extern void RtlGetNtVersionNumbers(out uint major, out uint minor, out uint build);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        internal static void Redraw(IntPtr hwnd, bool redraw)
        {
            // For WM_SETREDRAW, a wParam of 1 lets the window repaint and 0 suspends repainting.
            // The result of SendMessage is ignored.
            SendMessage(hwnd, WM_SETREDRAW, redraw ? (IntPtr)1 : IntPtr.Zero, IntPtr.Zero);
        }
    }
}
