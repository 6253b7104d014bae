/*
 * Wraps three native lock-programming libraries for managed callers through P/Invoke, together
 * with the structs and enums whose sequential layouts must match what those libraries read and
 * write. Most internal wrappers allocate a fixed buffer (MaxItems entries, TextSize characters per
 * text, CardBlockSize or KeySize bytes) and pass the extern its capacity. They then cut the result
 * to the count the library reports, so callers get arrays of exact length. Wrappers that send
 * arrays pass each array's Length as its count argument, and outgoing ID fields are resized with
 * Fit first. Every wrapper hands back the raw int result, and GetErrorString and Win32Exception
 * turn a nonzero code into text or an exception type.
 */
using System;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// The lock hardware's device libraries: SVBaltechLib.dll (card templates), SVIKProgLockLib.dll
    /// (online locks) and SVOFProgLockLib.dll (offline locks). Every call returns 0 or an error code.
    /// Texts are UTF-16; texts and lists come back in buffers the caller gives with their sizes
    /// (TextSize characters a text, MaxItems entries a list) and the library writes the count.
    /// </summary>
    public static partial class NativeMethods
    {
        /// <summary>
        /// The DLL named here is loaded by the normal Windows library search the first time one of
        /// its functions is called, not at startup.
        /// </summary>
        private const string BaltechLib = "SVBaltechLib.dll";
        private const string IKLib = "SVIKProgLockLib.dll";
        private const string OFLib = "SVOFProgLockLib.dll";
        /// <summary>
        /// Stride of every text buffer: text i of a list buffer starts at character i * TextSize,
        /// so the third text (i = 2) starts at character 512.
        /// </summary>
        private const int TextSize = 256;
        /// <summary>
        /// Capacity of every list buffer. A library count above it is clipped by Take and Texts, so
        /// no wrapper returns more than MaxItems entries.
        /// </summary>
        private const int MaxItems = 1024;
        /// <summary>
        /// Byte length of the inline id fields; outgoing WhiteListCard and SBlackListItem ids are
        /// fitted to it with Fit.
        /// </summary>
        private const int IdSize = 10;
        private const int LocalDataSize = 16;
        /// <summary>
        /// Length of the byte[] that CreateKey and CreateKey2 hand back, whatever the result code.
        /// </summary>
        private const int KeySize = 16;
        /// <summary>
        /// Capacity of the card block buffer that ProgramLock sends and receives.
        /// </summary>
        private const int CardBlockSize = 1024;

        /// <summary>
        /// Looks up error texts by name in the assembly's resource table for the current UI
        /// culture.
        /// </summary>
        private static readonly ResourceManager ErrorTexts = new ResourceManager("SmartIntego.Properties.Resources", typeof(NativeMethods).Assembly);

        /// <summary>
        /// A device-library call that returned an error code.
        /// </summary>
        public sealed class Win32Exception : Exception
        {
            /// <summary>
            /// Internal, so only code of this assembly can create it. The message becomes
            /// Exception.Message, while function and code are kept apart for ToString.
            /// </summary>
            internal Win32Exception(string function, int code, string message)
                : base(message)
            {
                Function = function;
                Code = code;
            }

            internal string Function { get; }

            /// <summary>
            /// Raw result code; ToString prints it as eight uppercase hex digits, so a negative int
            /// such as -1 shows as FFFFFFFF.
            /// </summary>
            internal int Code { get; }

            /// <summary>
            /// Carries the function and code (e.g. 0x80004011) that callers look for in the text.
            /// </summary>
            public override string ToString() => string.Format("{0} returned 0x{1:X8}. {2}", Function, Code, base.ToString());
        }

        /// <summary>
        /// The text of a device-library error code: the resource "Err" + the code in eight hex
        /// digits (e.g. Err80004005), else the code itself.
        /// </summary>
        internal static string GetErrorString(int code) =>
            ErrorTexts.GetString("Err" + code.ToString("X8")) ?? string.Format("Error 0x{0:X8}", code);

        /// <summary>
        /// The device an online call goes through.
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// No explicit values, so these marshal as 0, 1 and 2 by position, and reordering the
            /// members changes what the library receives.
            /// </summary>
            LockNode,
            SmartCdMp,
            BleStick,
        }

        /// <summary>
        /// The USB device an offline call goes through.
        /// </summary>
        public enum DeviceType2
        {
            /// <summary>
            /// Also numbered by position, 0 and 1.
            /// </summary>
            UsbSmartCdMp,
            UsbSmartCdVPlus,
        }

        /// <summary>
        /// The card template of the offline card configuration (the value of CardCfg2.Type).
        /// </summary>
        public enum CardName2
        {
            /// <summary>
            /// The explicit value is what the library receives, not the member's position.
            /// </summary>
            DESFire = 3,
        }

        /// <summary>
        /// Offline lock configuration bits.
        /// </summary>
        [Flags]
        public enum LockCfg : uint
        {
            /// <summary>
            /// Bits are combined with |; for example, UseDls | NoReleaseBeep sends 0x21. The uint
            /// base makes the value 32 bits wide.
            /// </summary>
            UseDls = 0x01,
            OfficeModeDisable = 0x02,
            NoAccRecording = 0x04,
            NoEscAndRetRelease = 0x08,
            NoEscAndRetSignalling = 0x10,
            NoReleaseBeep = 0x20,
            NoLowBattWarning = 0x40,
            NoEntryAtAccessListFull = 0x80,
        }

        /// <summary>
        /// The device of an online call; address and version are 0 unless it is a lock node.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Device
        {
            /// <summary>
            /// Marshalled as the enum's 32-bit int. The whole struct is passed by value to each
            /// online call that takes a Device.
            /// </summary>
            public DeviceType DeviceType;
            public int WnAddress;
            public int LockNodeVersion;
            /// <summary>
            /// Part of the fixed four-int layout; it stays 0 unless a caller sets it.
            /// </summary>
            public int Reserved;
        }

        /// <summary>
        /// A card template parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CardParam
        {
            /// <summary>
            /// An inline array of TextSize UTF-16 characters, not a pointer, so the two texts take
            /// 1024 bytes of each CardParam before Flags.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string Value;
            public int Flags;
            public int Type;
        }

        /// <summary>
        /// A card parameter value to program.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CardParam2
        {
            /// <summary>
            /// Same inline layout as the first two fields of CardParam, without Flags and Type;
            /// this is the form sent by ProgramLock, VerifyLockSetup and OFLockProgExt.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string Value;
        }

        /// <summary>
        /// Online lock settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LockParam
        {
            /// <summary>
            /// Passed by value to ProgramLock, so the library gets a copy and cannot change the
            /// caller's settings.
            /// </summary>
            public uint SidExt;
            public uint ReturnTimeout;
            public uint BasicCfg;
            public int ScanFiremodeTime;
            public int CouplingTime200ms;
        }

        /// <summary>
        /// Where a card setup's data lies on the card and in the lock.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LockSetup
        {
            /// <summary>
            /// Sent as an array; ProgramLock and VerifyLockSetup pass its Length as the setup
            /// count.
            /// </summary>
            public uint OffsetRemote;
            public uint LengthRemote;
            public uint OffsetLocal;
            public uint LengthLocal;
        }

        /// <summary>
        /// A white-list card; the UID is sent zero-padded to IdSize bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WhiteListCard
        {
            /// <summary>
            /// ByValArray puts IdSize bytes inline in the struct, and an array of another length
            /// cannot be marshalled, which is why ProgramLockWhiteListCards passes each Uid through
            /// Fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdSize)]
            public byte[] Uid;
        }

        /// <summary>
        /// Door monitoring settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDoorMonCfg
        {
            /// <summary>
            /// Without MarshalAs, each bool below marshals as a 4-byte Win32 BOOL, so the native
            /// struct has 4 bytes per flag after the two bolt-position bytes, aligned to 4.
            /// </summary>
            public int ScanCycleMS;
            public int DoorOpenAlarmS;
            public byte MaxBoltPos;
            public byte SecureBoltPos;
            public bool IsRightDoorHinge;
            public bool IsOnDoorOpenEventLog;
            public bool IsOnDoorOpenEventWN;
            public bool IsOnBoltEventLog;
            public bool IsOnBoltEventWN;
            public bool IsOnAlarm;
            public bool DmEventQueueingDisabled;
            public bool AccessEventQueueingEnabled;
        }

        /// <summary>
        /// Extended door monitoring settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDoorMonCfgExt
        {
            /// <summary>
            /// These bools are also 4-byte values; this struct goes by value to IKLockProgDoorMon
            /// together with SDoorMonCfg.
            /// </summary>
            public short ScandFireMode;
            public bool OnDoorHandleLog;
            public bool OnDoorHandleWN;
            public bool DoorOpenSensInv;
            public bool BoltSensInv;
            public byte ExternalSensorType;
        }

        /// <summary>
        /// An entry of an online lock's access list (times are OLE Automation dates).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SAccessItem
        {
            /// <summary>
            /// Filled by IKLockReadAccessList; Id and LocalData come back as inline arrays of
            /// IdSize and LocalDataSize bytes.
            /// </summary>
            public double UtcPc;
            public double UtcLock;
            public double UtcEntry;
            public uint SetupNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdSize)]
            public byte[] Id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LocalDataSize)]
            public byte[] LocalData;
        }

        /// <summary>
        /// An entry of an offline lock's access list (times are OLE Automation dates).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SAccessItem2
        {
            /// <summary>
            /// Filled by OFLockGetAccessList; Tid is an inline IdSize-byte array, and unlike the
            /// online entry there is no setup number or local data.
            /// </summary>
            public double UtcPc;
            public double UtcLock;
            public double UtcEntry;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdSize)]
            public byte[] Tid;
            public int Reason;
        }

        /// <summary>
        /// A device of an offline lock, sent and given back by programming.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LockData
        {
            /// <summary>
            /// Entries are copied into OFLockProgExt's buffer and copied back out, so values the
            /// library writes into any entry reach the caller.
            /// </summary>
            public int Phi;
            public int Sid;
            public int Lid;
            /// <summary>
            /// Each of the three texts is an inline field of TextSize characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string Equipment;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TextSize)]
            public string VersionCR;
            public int State;
            public int SlaveAddr;
        }

        /// <summary>
        /// Daylight saving rule of an offline lock (passed by reference).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public sealed class LockDls
        {
            /// <summary>
            /// Being a class, it marshals as a pointer to these fields, and a null reference goes
            /// out as a null pointer.
            /// </summary>
            public int StandardBias;
            public ushort StandardWeek;
            public ushort StandardDayOfWeek;
            public ushort StandardMonth;
            public int DaylightBias;
            public ushort DaylightWeek;
            public ushort DaylightDayOfWeek;
            public ushort DaylightMonth;
        }

        /// <summary>
        /// A black-listed card of an offline lock; the card id is sent zero-padded to IdSize bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SBlackListItem
        {
            /// <summary>
            /// OFLockProgExt sends these only after fitting CardId with Fit; ExpiryWeeks is copied
            /// unchanged.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdSize)]
            public byte[] CardId;
            public int ExpiryWeeks;
        }

        /// <summary>
        /// Value zero-padded (or cut) to size bytes, as a fixed-size field needs it.
        /// </summary>
        private static byte[] Fit(byte[] value, int size)
        {
            // Array.Resize copies into a new array when the size differs, so the caller's array is
            // not changed. A 7-byte id comes back as 10 bytes with three trailing zeros, a 12-byte
            // id as its first 10, and null as size zero bytes. An array already of size bytes is
            // returned as the same array.
            Array.Resize(ref value, size);
            return value;
        }

        /// <summary>
        /// The first count texts of a buffer of MaxItems texts of TextSize characters, each cut at
        /// its first '\0'.
        /// </summary>
        private static string[] Texts(char[] buffer, int count) =>
            Enumerable.Range(0, MaxItems).Take(count).Select(i => new string(buffer, i * TextSize, TextSize).Split('\0')[0]).ToArray();

        #region SVBaltechLib.dll
        /// <summary>
        /// Lends the library a MaxItems-entry buffer, then keeps only the first count entries. The
        /// copy happens whatever the result is, so a nonzero result can come with a partial or
        /// empty array.
        /// </summary>
        internal static int GetCardTypeParams(int cardTmplId, out CardParam[] cardParams)
        {
            var buffer = new CardParam[MaxItems];
            var result = GetCardTypeParams(cardTmplId, buffer, MaxItems, out var count);
            cardParams = buffer.Take(count).ToArray();
            return result;
        }

        /// <summary>
        /// [Out] makes the marshaler copy the native entries back into the buffer, which is needed
        /// because CardParam holds strings and is not blittable.
        /// </summary>
        [DllImport(BaltechLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetCardTypeParams(int cardTmplId, [Out] CardParam[] cardParams, int capacity, out int count);

        /// <summary>
        /// Sends one CardParam by value; only the return code comes back, and the struct is not
        /// copied back.
        /// </summary>
        [DllImport(BaltechLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int VerifyCardTypeParam(int cardTmplId, CardParam cardParam);

        /// <summary>
        /// The library writes up to MaxItems texts into one flat char buffer, TextSize characters
        /// apart, and Texts splits it. For example, count 2 gives characters 0 to 255 and 256 to
        /// 511, each cut at its first '\0'.
        /// </summary>
        internal static int GetCardTypeParamValues(int cardTmplId, string cardParamName, out string[] values)
        {
            // 1024 × 256 = 262,144 characters, 512 KiB, are allocated on every call.
            var buffer = new char[MaxItems * TextSize];
            var result = GetCardTypeParamValues(cardTmplId, cardParamName, buffer, MaxItems, TextSize, out var count);
            values = Texts(buffer, count);
            return result;
        }

        [DllImport(BaltechLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetCardTypeParamValues(int cardTmplId, string cardParamName, [Out] char[] values, int capacity, int textSize, out int count);

        /// <summary>
        /// Same buffer handling as GetCardTypeParams, but the template is chosen by CardName2
        /// instead of a numeric id.
        /// </summary>
        internal static int GetCardTypeParams2(CardName2 cardName, out CardParam[] cardParams)
        {
            var buffer = new CardParam[MaxItems];
            var result = GetCardTypeParams2(cardName, buffer, MaxItems, out var count);
            cardParams = buffer.Take(count).ToArray();
            return result;
        }

        [DllImport(BaltechLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetCardTypeParams2(CardName2 cardName, [Out] CardParam[] cardParams, int capacity, out int count);

        [DllImport(BaltechLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int VerifyCardTypeParam2(CardName2 cardName, CardParam cardParam);

        /// <summary>
        /// Same flat-buffer handling as GetCardTypeParamValues, keyed by CardName2.
        /// </summary>
        internal static int GetCardTypeParamValues2(CardName2 cardName, string cardParamName, out string[] values)
        {
            var buffer = new char[MaxItems * TextSize];
            var result = GetCardTypeParamValues2(cardName, cardParamName, buffer, MaxItems, TextSize, out var count);
            values = Texts(buffer, count);
            return result;
        }

        [DllImport(BaltechLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetCardTypeParamValues2(CardName2 cardName, string cardParamName, [Out] char[] values, int capacity, int textSize, out int count);
        #endregion

        #region SVIKProgLockLib.dll
        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int WnmInitialize(string workingDirectory);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int WnmRelease();

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int WnmPreProcess(string workingDirectory);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int WnmPostProcess(string workingDirectory);

        /// <summary>
        /// The version text is written into a StringBuilder of TextSize characters, and the same
        /// TextSize is passed as the size argument.
        /// </summary>
        internal static int ReadConDevice(Device device, out string conDeviceVersion)
        {
            var version = new StringBuilder(TextSize);
            var result = ReadConDevice(device, version, TextSize);
            conDeviceVersion = version.ToString();
            return result;
        }

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadConDevice(Device device, StringBuilder version, int textSize);

        /// <summary>
        /// Both StringBuilders get TextSize characters and share one size argument; the ints come
        /// straight back as out parameters.
        /// </summary>
        internal static int ReadLock(Device device, byte[] pwd, out int phi, out int sid, out int lid, out string lockVersion, out string lockEquipment, out int lockFeatures, out int lockType)
        {
            StringBuilder version = new StringBuilder(TextSize), equipment = new StringBuilder(TextSize);
            var result = ReadLock(device, pwd, out phi, out sid, out lid, version, equipment, TextSize, out lockFeatures, out lockType);
            lockVersion = version.ToString();
            lockEquipment = equipment.ToString();
            return result;
        }

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadLock(Device device, byte[] pwd, out int phi, out int sid, out int lid, StringBuilder version, StringBuilder equipment, int textSize, out int lockFeatures, out int lockType);

        /// <summary>
        /// Fills six parallel buffers in one call. Entry i of phis, sids, lids, lockVersions,
        /// lockEquipments and versionCrs describes the same device, and all six are cut to the one
        /// reported count, so they always have equal lengths.
        /// </summary>
        internal static int ReadLockExt(Device device, byte[] pwd, out int[] phis, out int[] sids, out int[] lids, out string[] lockVersions, out string[] lockEquipments, out string[] versionCrs, out int lockFeatures, out int lockType)
        {
            int[] phiBuffer = new int[MaxItems], sidBuffer = new int[MaxItems], lidBuffer = new int[MaxItems];
            // Three text buffers of MaxItems × TextSize characters each, 786,432 characters in all
            // for each call.
            char[] versionBuffer = new char[MaxItems * TextSize], equipmentBuffer = new char[MaxItems * TextSize], versionCrBuffer = new char[MaxItems * TextSize];
            var result = ReadLockExt(device, pwd, phiBuffer, sidBuffer, lidBuffer, versionBuffer, equipmentBuffer, versionCrBuffer, MaxItems, TextSize, out var count, out lockFeatures, out lockType);
            phis = phiBuffer.Take(count).ToArray();
            sids = sidBuffer.Take(count).ToArray();
            lids = lidBuffer.Take(count).ToArray();
            lockVersions = Texts(versionBuffer, count);
            lockEquipments = Texts(equipmentBuffer, count);
            versionCrs = Texts(versionCrBuffer, count);
            return result;
        }

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ReadLockExt(Device device, byte[] pwd, [Out] int[] phis, [Out] int[] sids, [Out] int[] lids, [Out] char[] versions, [Out] char[] equipments, [Out] char[] versionCrs, int capacity, int textSize, out int count, out int lockFeatures, out int lockType);

        /// <summary>
        /// Takes no Device struct; the lock node is chosen by its address alone.
        /// </summary>
        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ReadLockNode(int wnAddress, out int lockNodeVersion);

        /// <summary>
        /// cardBlock carries data both ways. Its bytes are copied into a CardBlockSize buffer and
        /// its current length is sent in length; after the call it is replaced by the first length
        /// bytes the library reports. cardBlock must not be null, because its Length is read.
        /// </summary>
        internal static int ProgramLock(Device device, int phi, int sid, int lid, int cardTmplId, CardParam2[] cardParams, byte[] pwd, LockParam lockParam, LockSetup[] lockSetups, ref byte[] cardBlock)
        {
            var buffer = Fit(cardBlock, CardBlockSize);
            // Taken from the original array, not the padded buffer, so the library is told how
            // many bytes are real data, for example 40 of 1024.
            var length = cardBlock.Length;
            var result = ProgramLock(device, phi, sid, lid, cardTmplId, cardParams, cardParams.Length, pwd, lockParam, lockSetups, lockSetups.Length, buffer, CardBlockSize, ref length);
            // Take caps at the buffer size, so a reported length above 1024 still yields at most
            // 1024 bytes, and a negative one yields none.
            cardBlock = buffer.Take(length).ToArray();
            return result;
        }

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ProgramLock(Device device, int phi, int sid, int lid, int cardTmplId, CardParam2[] cardParams, int cardParamCount, byte[] pwd, LockParam lockParam, LockSetup[] lockSetups, int lockSetupCount, [In, Out] byte[] cardBlock, int capacity, ref int length);

        /// <summary>
        /// Builds new WhiteListCard values with each Uid fitted to IdSize bytes, leaving the
        /// caller's array untouched; cards must not be null.
        /// </summary>
        internal static int ProgramLockWhiteListCards(Device device, int phi, byte[] pwd, WhiteListCard[] cards) =>
            ProgramLockWhiteListCards(device, phi, pwd, Array.ConvertAll(cards, x => new WhiteListCard { Uid = Fit(x.Uid, IdSize) }), cards.Length);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int ProgramLockWhiteListCards(Device device, int phi, byte[] pwd, WhiteListCard[] cards, int count);

        /// <summary>
        /// Both configuration structs go by value, so neither is changed by the call.
        /// </summary>
        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IKLockProgDoorMon(Device device, int phi, byte[] pwd, SDoorMonCfg doorMonCfg, SDoorMonCfgExt doorMonCfgExt);

        /// <summary>
        /// Takes the same device, phi and pwd arguments as the other per-lock online calls.
        /// </summary>
        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int ResetLock(Device device, int phi, byte[] pwd);

        /// <summary>
        /// Each array's Length is sent as its count. For errCodes, the Length is sent as the room
        /// for codes, and because int[] is blittable the written codes show up in the caller's
        /// array.
        /// </summary>
        internal static int VerifyLockSetup(int cardTmplId, int setupIndex, LockSetup[] lockSetups, CardParam2[] cardParams, int[] errCodes) =>
            VerifyLockSetup(cardTmplId, setupIndex, lockSetups, lockSetups.Length, cardParams, cardParams.Length, errCodes, errCodes.Length);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int VerifyLockSetup(int cardTmplId, int setupIndex, LockSetup[] lockSetups, int lockSetupCount, CardParam2[] cardParams, int cardParamCount, [Out] int[] errCodes, int errCodeCount);

        /// <summary>
        /// Gives null, not an empty array, when the lock has no entries.
        /// </summary>
        internal static int IKLockReadAccessList(Device device, int phi, byte[] pwd, int startId, out SAccessItem[] accessItems)
        {
            var buffer = new SAccessItem[MaxItems];
            var result = IKLockReadAccessList(device, phi, pwd, startId, buffer, MaxItems, out var count);
            // Only count > 0 copies entries, so a zero or negative count gives null.
            accessItems = count > 0 ? buffer.Take(count).ToArray() : null;
            return result;
        }

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IKLockReadAccessList(Device device, int phi, byte[] pwd, int startId, [Out] SAccessItem[] accessItems, int capacity, out int count);

        /// <summary>
        /// The key array is created before the call, so key is always KeySize bytes, even when the
        /// result code is nonzero.
        /// </summary>
        internal static int CreateKey(string pwd, out byte[] key)
        {
            key = new byte[KeySize];
            return CreateKey(pwd, key, KeySize);
        }

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int CreateKey(string pwd, [Out] byte[] key, int keySize);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int EmergencyOpenLock(Device device, int phi, byte[] pwd);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IKLockSetTime(Device device, int phi, byte[] pwd);

        [DllImport(IKLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetLockTypeByEquipStr(string equipment);
        #endregion

        #region SVOFProgLockLib.dll
        /// <summary>
        /// Same as CreateKey, but the key is derived by the offline library.
        /// </summary>
        internal static int CreateKey2(string pwd, out byte[] key)
        {
            key = new byte[KeySize];
            return CreateKey2(pwd, key, KeySize);
        }

        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int CreateKey2(string pwd, [Out] byte[] key, int keySize);

        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern int OFSetFolders(string folder0, string folder1, string logFolder, string folder3);

        /// <summary>
        /// phis.Length is sent as the phi count, so phis must not be null; OFLockEmergOpen,
        /// OFLockSetTime and OFLockGetAccessList follow the same pattern.
        /// </summary>
        internal static int OFLockReset(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, byte[] pwd) =>
            OFLockReset(deviceType, doorCode, exportId, phis, phis.Length, pwd);

        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int OFLockReset(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, int phiCount, byte[] pwd);

        /// <summary>
        /// lockDatas goes both ways: its entries are copied into a MaxItems buffer with count set
        /// to their number, and afterwards lockDatas is replaced by the first count entries the
        /// library reports. cardParams, grpAccsIds, cardParamsDesfireOld and lockDatas must be
        /// non-null because their Length is read; only blackList may be null.
        /// </summary>
        internal static int OFLockProgExt(DeviceType2 deviceType, string doorCode, int exportId, int sid, int lid, int areaId, int logLevel, int couplingTime, int couplingTimeLong, int officeModeTimeThreshold, int officeModeTimeThresholdRelease, int toggleDoorStateTimeThreshold, int cardTemplId, int cardDevVariantId, CardParam2[] cardParams, byte[] pwd, LockCfg lockCfg, short[] grpAccsIds, ref LockData[] lockDatas, LockDls lockDls, int escapeAndReturnTimeout, CardParam2[] cardParamsDesfireOld, SBlackListItem[] blackList)
        {
            var buffer = new LockData[MaxItems];
            // More than MaxItems entries make CopyTo throw before any native call; buffer slots
            // past the caller's entries stay default.
            lockDatas.CopyTo(buffer, 0);
            var count = lockDatas.Length;
            // A null blackList is sent as a null pointer with count 0. Otherwise each CardId is
            // fitted to IdSize bytes in a new array, so ids of 4 and 10 bytes both go out as 10
            // bytes.
            var result = OFLockProgExt(deviceType, doorCode, exportId, sid, lid, areaId, logLevel, couplingTime, couplingTimeLong, officeModeTimeThreshold, officeModeTimeThresholdRelease, toggleDoorStateTimeThreshold, cardTemplId, cardDevVariantId,
                cardParams, cardParams.Length, pwd, lockCfg, grpAccsIds, grpAccsIds.Length, buffer, MaxItems, ref count, lockDls, escapeAndReturnTimeout, cardParamsDesfireOld, cardParamsDesfireOld.Length,
                blackList == null ? null : Array.ConvertAll(blackList, x => new SBlackListItem { CardId = Fit(x.CardId, IdSize), ExpiryWeeks = x.ExpiryWeeks }), blackList?.Length ?? 0);
            // For example, 2 devices sent and 3 reported gives lockDatas of 3 entries.
            lockDatas = buffer.Take(count).ToArray();
            return result;
        }

        /// <summary>
        /// [In, Out] on lockDatas copies the entries in before the call and back afterwards, which
        /// [Out] alone would not do for the incoming data.
        /// </summary>
        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int OFLockProgExt(DeviceType2 deviceType, string doorCode, int exportId, int sid, int lid, int areaId, int logLevel, int couplingTime, int couplingTimeLong, int officeModeTimeThreshold, int officeModeTimeThresholdRelease, int toggleDoorStateTimeThreshold, int cardTemplId, int cardDevVariantId,
            CardParam2[] cardParams, int cardParamCount, byte[] pwd, LockCfg lockCfg, short[] grpAccsIds, int grpAccsIdCount, [In, Out] LockData[] lockDatas, int capacity, ref int count, LockDls lockDls, int escapeAndReturnTimeout, CardParam2[] cardParamsDesfireOld, int cardParamDesfireOldCount,
            SBlackListItem[] blackList, int blackListCount);

        /// <summary>
        /// Unlike IKLockReadAccessList, no entries give an empty array, not null, and startId is a
        /// uint here.
        /// </summary>
        internal static int OFLockGetAccessList(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, byte[] pwd, uint startId, out SAccessItem2[] accessItems)
        {
            var buffer = new SAccessItem2[MaxItems];
            var result = OFLockGetAccessList(deviceType, doorCode, exportId, phis, phis.Length, pwd, startId, buffer, MaxItems, out var count);
            accessItems = buffer.Take(count).ToArray();
            return result;
        }

        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int OFLockGetAccessList(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, int phiCount, byte[] pwd, uint startId, [Out] SAccessItem2[] accessItems, int capacity, out int count);

        internal static int OFLockEmergOpen(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, byte[] pwd) =>
            OFLockEmergOpen(deviceType, doorCode, exportId, phis, phis.Length, pwd);

        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int OFLockEmergOpen(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, int phiCount, byte[] pwd);

        /// <summary>
        /// Same phis handling as OFLockReset, with standardBias sent as an extra int after pwd.
        /// </summary>
        internal static int OFLockSetTime(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, byte[] pwd, int standardBias) =>
            OFLockSetTime(deviceType, doorCode, exportId, phis, phis.Length, pwd, standardBias);

        [DllImport(OFLib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int OFLockSetTime(DeviceType2 deviceType, string doorCode, int exportId, int[] phis, int phiCount, byte[] pwd, int standardBias);
        #endregion
    }
}
