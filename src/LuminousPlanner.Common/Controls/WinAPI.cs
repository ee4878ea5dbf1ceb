/*
 * Declares P/Invoke entry points to get a window's device context, query its device capabilities
 * and release it again.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorvolin.LuminousPlanner.Controls
{
    /// <summary>
    /// Win32 API
    /// </summary>
    public static class WinAPI
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    }
}
