using System;
using System.Windows;
using System.Windows.Interop;
using CommonLogic.Components;

namespace CommonLogic.Legacy
{
    /// <summary>The calling console's window: its handle comes on the command line; the program
    /// disables it while a window of its own is open and centres that window on it.</summary>
    public static partial class UraniumConsole
    {
        public static IntPtr WindowHandle = IntPtr.Zero;

        public static void SetWindowHandle(string handle)
        {
            long value;
            WindowHandle = long.TryParse(handle, out value) ? new IntPtr(value) : IntPtr.Zero;
        }

        public static void DisableWindow()
        {
            if (WindowHandle != IntPtr.Zero)
                NativeMethods.EnableWindow(WindowHandle, false);
        }

        public static void EnableWindow()
        {
            if (WindowHandle != IntPtr.Zero)
            {
                NativeMethods.EnableWindow(WindowHandle, true);
                NativeMethods.SetForegroundWindow(WindowHandle);
            }
        }

        public static void SetCenterWindow(Window window)
        {
            if (WindowHandle == IntPtr.Zero)
                return;
            new WindowInteropHelper(window).Owner = WindowHandle;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
