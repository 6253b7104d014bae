/*
 * Declares the Win32 SetErrorMode import and the flag values it takes, so managed code can stop
 * Windows from showing error dialog boxes for this process.
 */
using System;
using System.Runtime.InteropServices;

namespace SIVCNCrypt
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern ErrorModes SetErrorMode(ErrorModes mode);

        [Flags]
        internal enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000,
        }
    }
}
