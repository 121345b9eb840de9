/*
 * Declares P/Invoke signatures for two user32 functions: FindWindow, which finds a top-level
 * window by class or title, and SendMessage, which sends a message to a window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace HABGSync
{
    class Win32APIs
    {

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);




        [DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd,
           uint Msg,
           IntPtr wParam,
           IntPtr lParam);

    }
}
