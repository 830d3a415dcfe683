using System;
using System.Runtime.InteropServices;

namespace quameVik.CoreCefSharp.Interop
{
    public enum SW_State
    {
        SW_HIDE = 0,
    }

    /// <summary>
    /// user32 wrappers. Where user32 cannot be reached, a call fails quietly and returns false.
    /// </summary>
    internal static class NativeMethods
    {
        private const int WM_SETREDRAW = 0x000B;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Turns a window's redrawing off or back on.
        /// </summary>
        public static bool Redraw(IntPtr hWnd, bool redraw)
        {
            try
            {
                SendMessage(hWnd, WM_SETREDRAW, (IntPtr)(redraw ? 1 : 0), IntPtr.Zero);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            try
            {
                return ShowWindowNative(hWnd, nCmdShow);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
