/*
 * Checks a file's Authenticode signature through the Windows trust API before the file is used.
 * Validate resolves the name against the program's folder and passes it to VerifySignature.
 * VerifySignature copies a file-info structure into unmanaged memory, points a WINTRUST_DATA at it
 * and calls WinVerifyTrust. Any nonzero result is logged and becomes a SecurityException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace SmartIntego
{
    /// <summary>
    /// Checks the Authenticode signature of a file beside the program (a device library or the
    /// manager) before it is used.
    /// </summary>
    internal static class CertificateValidator
    {
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Throws a SecurityException unless the file carries a valid, trusted code signature.
        /// </summary>
        internal static void Validate(string fileName)
        {
            // A relative name is resolved against the program's folder; Path.Combine returns an
            // absolute name unchanged.
            string path = Path.Combine(Utilities.GetAssemblyPath(), fileName);

            int result = VerifySignature(path);
            // WinVerifyTrust returns 0 only when the signature verifies; any other value is its
            // error code, printed as eight hex digits.
            if (result != 0)
            {
                Logger.Log.Write(Verbosity.Error, "Signature check failed. File=\"{0}\", Result=0x{1:X8}", path, result);
                throw new SecurityException(string.Format("The signature of \"{0}\" is not valid (0x{1:X8}).", path, result));
            }
        }

        private static int VerifySignature(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path,
            };

            // The file info has to live in unmanaged memory because WINTRUST_DATA refers to it
            // only through the pFile pointer.
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // free; the copy allocates unmanaged memory for the path string.
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2,             // WTD_UI_NONE
                    fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                    dwUnionChoice = 1,          // WTD_CHOICE_FILE
                    pFile = pFileInfo,
                    dwStateAction = 0,          // WTD_STATEACTION_IGNORE
                };

                Guid action = WintrustActionGenericVerifyV2;
                // A window handle of -1 asks for no user interaction. The Guid is copied to a
                // local because it is passed by ref.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated, before the
                // block itself is freed; both run even when the call throws.
                Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFileInfo);
            }
        }

        /// <summary>
        /// Sequential layout keeps the field order of the native structure, and cbStruct tells the
        /// native side how large the passed structure is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, [In] ref WINTRUST_DATA pWVTData);
    }
}
