/*
 * Declares kernel32 and user32 entry points with the constants, enum and struct they take: window
 * ownership and style, enabling a window, bringing it forward, flashing its caption and setting
 * the process error mode. Each call goes straight to the native function, and nothing here holds
 * state.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartIntego
{
    /// <summary>
    /// Window attribute indexes of GetWindowLong and SetWindowLong.
    /// </summary>
    public enum GWL
    {
        /// <summary>
        /// The index values are negative offsets: -8 selects the owner window handle and -16 the
        /// style bits.
        /// </summary>
        HWNDPARENT = -8,
        STYLE = -16,
    }

    /// <summary>
    /// Window styles.
    /// </summary>
    public static class WS
    {
        /// <summary>
        /// A bit (0x80000, bit 19) within the value read or written at GWL.STYLE.
        /// </summary>
        public const int SYSMENU = 0x80000;
    }

    /// <summary>
    /// Windows (kernel32, user32) calls.
    /// </summary>
    public static partial class NativeMethods
    {
        internal const int WM_ACTIVATEAPP = 0x001C;
        /// <summary>
        /// A FLASHWINFO.dwFlags value that flashes only the window caption.
        /// </summary>
        internal const uint FLASHW_CAPTION = 0x00000001;
        internal const GWL GWL_HWNDPARENT = GWL.HWNDPARENT;

        /// <summary>
        /// Flags lets the modes be combined, e.g. SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX is
        /// 0x0003. SetErrorMode returns the previous mode, which can be passed back to restore it.
        /// </summary>
        [Flags]
        internal enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000,
        }

        /// <summary>
        /// Sequential layout keeps the native field order. cbSize must hold Marshal.SizeOf of this
        /// struct before FlashWindowEx reads it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("kernel32.dll")]
        internal static extern ErrorModes SetErrorMode(ErrorModes mode);

        /// <summary>
        /// SetLastError = true makes Marshal.GetLastWin32Error report the cause when the call
        /// returns 0.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int GetWindowLong(IntPtr hWnd, GWL nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int SetWindowLong(IntPtr hWnd, GWL nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bEnable);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
