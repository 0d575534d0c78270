/*
 * Makes a WPF window's taskbar button flash, or stops the flashing, by calling the Win32
 * FlashWindowEx function from user32.dll. Both public methods get the native handle from the
 * window's HwndSource, fill a FLASHWINFO struct and pass it by reference. They differ only in the
 * flags and counts they set. Stopping uses the zero flag value.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LanmeLia.Utilities
{
    public static class TaskbarHelper
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Sequential layout keeps the fields in native order. cbSize must carry the struct's
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        // Flash Flags
        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_CAPTION = 0x00000001;
        private const uint FLASHW_TRAY = 0x00000002;
        private const uint FLASHW_ALL = 0x00000003;
        private const uint FLASHW_TIMER = 0x00000004;
        /// <summary>
        /// This value combines the TIMER bit 0x04 with the extra bit 0x08.
        /// </summary>
        private const uint FLASHW_TIMERNOFG = 0x0000000C;

        /// <summary>
        /// Flashes the window's entry in the taskbar (Win32) to indicate that attention is needed.
        /// </summary>
        /// <param name="window">The WPF window to flash.</param>
        /// <param name="flashCount">Number of times to flash the window (0 = flash until stopped).</param>
        /// <param name="intervalMs">Interval in milliseconds between flashes (0 = use default).</param>
        public static void FlashTaskbar(Window window, uint flashCount = 0, uint intervalMs = 500)
        {
            // A hidden window is skipped, so calling this before a window is shown does nothing.
            if (window == null || !window.IsVisible)
            {
                return; // window not ready
            }

            // FromVisual yields no HwndSource until the window has a native handle.
            var hwndSource = PresentationSource.FromVisual(window) as HwndSource;
            if (hwndSource == null)
            {
                return;
            }

            IntPtr hWnd = hwndSource.Handle;

            // With flashCount 0, dwFlags is TRAY|TIMER (0x6) and uCount is 0, giving continuous
            // flashing. With flashCount 3, dwFlags is TRAY (0x2) and uCount is 3. dwTimeout passes
            // intervalMs straight through.
            FLASHWINFO fInfo = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = hWnd,
                dwFlags = FLASHW_TRAY | (flashCount == 0 ? FLASHW_TIMER : 0), // TIMER flashes continuously until stopped
                uCount = flashCount,
                dwTimeout = intervalMs
            };

            FlashWindowEx(ref fInfo);
        }

        public static void StopTaskbarFlash(Window window)
        {
            // Unlike FlashTaskbar, visibility is not checked, so a hidden window that has a handle
            // can still be stopped.
            if (window == null)
            {
                return;
            }

            var hwndSource = PresentationSource.FromVisual(window) as HwndSource;
            if (hwndSource == null)
            {
                return;
            }

            IntPtr hWnd = hwndSource.Handle;

            FLASHWINFO fInfo = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = hWnd,
                dwFlags = FLASHW_STOP,
                uCount = 0,
                dwTimeout = 0
            };

            FlashWindowEx(ref fInfo);
        }
    }
}
