using System;
using System.Collections.Generic;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Summary of information related to an access.
    /// </summary>
    [Serializable]
    public sealed class LockAccess2
    {
        /// <summary>
        /// UTC PC time.
        /// </summary>
        public double UtcPc;

        /// <summary>
        /// UTC lock time.
        /// </summary>
        public double UtcLock;

        /// <summary>
        /// UTC entry time.
        /// </summary>
        public double UtcEntry;

        /// <summary>
        /// Id of the tag having been read.
        /// </summary>
        public byte[] Tid;

        /// <summary>
        /// Modification flag.
        /// </summary>
        [NonSerialized]
        public bool IsModified;


        /// <summary>
        /// Returns this instance as string.
        /// </summary>
        public override string ToString()
        {
            // Renders Tid as contiguous two-digit uppercase hex. For example, bytes 0x0A and 0xFF
            // give "0AFF".
            StringBuilder tid = new StringBuilder();
            if (Tid != null)
            {
                // The empty-array case yields an empty string, which differs from the "-" written
                // for a null Tid.
                Tid.ForEach(x => { tid.AppendFormat("{0:X2}", x); });
            }
            else
            {
                tid.Append("-");
            }

            // Return.
            return (string.Format(
                "UtcPc={0}, UtcLock={1}, UtcEntry={2}, Tid={3}, IsModified={4}",
                UtcPc, UtcLock, UtcEntry, tid, IsModified));
        }


        /// <summary>
        /// Validates this instance.
        /// </summary>
        internal void Validate()
        {
            // Need no validation.
        }


        /// <summary>
        /// Converts this instance to readable String format.
        /// </summary>
        /// <param name="prefix">Descriptive Prefix.</param>
        /// <param name="sb">string builder.</param>
        internal void Dump(string prefix, StringBuilder sb)
        {
            // Properties.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
        }
    }

    /// <summary>
    /// Summary of information related to a Holiday.
    /// </summary>
    [Serializable]
    public sealed class LockHoliday2
    {
        /// <summary>
        /// Holiday day.
        /// </summary>
        public double Day;

        /// <summary>
        /// Id.
        /// </summary>
        public ushort DayId;

        /// <summary>
        /// Action.
        /// </summary>
        public LockHolidayAction2 Action;

        /// <summary>
        /// Modification flag.
        /// </summary>
        [NonSerialized]
        public bool IsModified;


        /// <summary>
        /// Returns this instance as string.
        /// </summary>
        public override string ToString()
        {
            // Return.
            return (string.Format(
                "Day={0}, DayId={1}, Action={2}, IsModified={3}",
                Day, DayId, Action, IsModified));
        }


        /// <summary>
        /// Validates this instance.
        /// </summary>
        internal void Validate()
        {
            // Validate.
            string v = ToString();

            // DayId value must be in the range of 0-7.
            if (DayId > 7)
            {
                // Only the upper bound is checked because DayId is unsigned, so 0 through 7 is the
                // full accepted range.
                throw new InvalidOperationException(string.Format("DayId is not valid. {0}", v));
            }
        }


        /// <summary>
        /// Converts this instance to readable String format.
        /// </summary>
        /// <param name="prefix">Descriptive Prefix.</param>
        /// <param name="sb">string builder.</param>
        internal void Dump(string prefix, StringBuilder sb)
        {
            // Properties.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
        }
    }

    /// <summary>
    /// Summary of information related to a time zone.
    /// </summary>
    [Serializable]
    public sealed class LockTimeZone2
    {
        /// <summary>
        /// Group (1-100).
        /// </summary>
        public byte Group = 1;

        /// <summary>
        /// Array of uints.
        /// One uint for each day.
        /// </summary>
        public uint[] Bits;

        /// <summary>
        /// Modification flag.
        /// </summary>
        [NonSerialized]
        public bool IsModified;


        /// <summary>
        /// Returns this instance as string.
        /// </summary>
        public override string ToString()
        {
            // Return.
            return (string.Format(
                "Group={0}, Bits={1}, IsModified={2}",
                Group, Bits, IsModified));
        }


        /// <summary>
        /// Validates this instance.
        /// </summary>
        internal void Validate()
        {
            // Validate.
            string v = ToString();

            // Group value must be in the range of 1-100.
            if ((Group < 1) || (Group > 100))
            {
                // The lower bound matters because Group is a byte and can be 0. The upper bound
                // matters because it can reach 255. Bits is not checked at all.
                throw new InvalidOperationException(string.Format("Group is not valid. {0}", v));
            }
        }


        /// <summary>
        /// Converts this instance to readable String format.
        /// </summary>
        /// <param name="prefix">Descriptive Prefix.</param>
        /// <param name="sb">string builder.</param>
        internal void Dump(string prefix, StringBuilder sb)
        {
            // Properties.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());
        }
    }

    /// <summary>
    /// Summary of information related to a lock.
    /// </summary>
    [Serializable]
    public sealed class Lock2
    {
        /// <summary>
        /// Lock Id range min.
        /// </summary>
        public const int LidMin = 0x0080;

        /// <summary>
        /// Lock Id range max.
        /// </summary>
        public const int LidMax = 0xff80;

        /// <summary>
        /// Default state.
        /// </summary>
        public const int DefaultState = 0x0000;

        /// <summary>
        /// Command state. Indicates that lock has commands pending.
        /// </summary>
        public const int NewState = 0x0001;

        /// <summary>
        /// Programmed state. Indicates that lock has commands being programmed OK.
        /// </summary>
        public const int ProgammedState = 0x0064;

        /// <summary>
        /// Error state. Indicates that lock has encountered error when having executed commands.
        /// </summary>
        public const int ErrorState = 0x0065;


        /// <summary>
        /// Lock Nr.
        /// </summary>
        public int Nr;

        /// <summary>
        /// Lock Id.
        /// </summary>
        public int Id;

        /// <summary>
        /// Name of the lock.
        /// </summary>
        public string Name;

        /// <summary>
        /// Lock Id.
        /// </summary>
        public int Lid;

        /// <summary>
        /// Lock State.
        /// </summary>
        public int State;

        /// <summary>
        /// Sid .
        /// </summary>
        public int Sid;

        /// <summary>
        /// SidExt .
        /// </summary>
        public int SidExt;

        /// <summary>
        /// Sector Password/Key.
        /// </summary>
        public byte[] Spwd;

        /// <summary>
        /// Phi .
        /// </summary>
        public int Phi;

        /// <summary>
        /// Version.
        /// </summary>
        public string Version;

        /// <summary>
        /// Is Scand-Fire mode enabled.
        /// </summary>
        public bool IsScandFireMode;

        /// <summary>
        /// Is AuditTrail enabled.
        /// </summary>
        public bool IsAuditTrail;

        /// <summary>
        /// Is OfficeMode enabled.
        /// </summary>
        public bool IsOfficeMode;

        /// <summary>
        /// Is Signal Off enabled.
        /// </summary>
        public bool IsSignalOff;

        /// <summary>
        /// Is time switching enabled.
        /// </summary>
        public bool IsTimeSwitching;

        /// <summary>
        /// Battery warning test.
        /// </summary>
        public bool BatteryWarningTest;

        /// <summary>
        /// Equipment type code (DDLE, DC2, DCL, etc).
        /// </summary>
        public string Equipment;


        /// <summary>
        /// Group Ids.
        /// </summary>
        public readonly List<Int16> GroupIds = new List<Int16>();

        /// <summary>
        /// Access list.
        /// </summary>
        public readonly List<LockAccess2> Accesses = new List<LockAccess2>();

        /// <summary>
        /// Holiday list.
        /// </summary>
        public readonly List<LockHoliday2> Holidays = new List<LockHoliday2>();

        /// <summary>
        /// Time zone list.
        /// </summary>
        public readonly List<LockTimeZone2> TimeZones = new List<LockTimeZone2>();

        /// <summary>
        /// Modification flag.
        /// </summary>
        [NonSerialized]
        public bool IsModified;


        /// <summary>
        /// Returns this instance as string.
        /// </summary>
        public override string ToString()
        {
            // Writes only "*" or "-", so the sector password bytes never appear in ToString, Dump
            // output or exception messages.
            StringBuilder spwd = new StringBuilder();
            if (Spwd != null)
            {
                spwd.Append("*");
            }
            else
            {
                spwd.Append("-");
            }

            // Return.
            return (string.Format(
                "Nr={17}, Id={0}, Name={1}, Lid={2}, State={3}, Sid={4}, SidExt={5}, Spwd={6}, Phi={7}, " +
                "Version=\"{8}\", IsScandFireMode={9}, IsAuditTrail={18}, IsOfficeMode={19}, IsSignalOff={20}, " +
                "IsTimeSwitching={21}, , BatteryWarningTest={10}, Equipment={11}, GroupIds.Count={12}, Accesses.Count={13}, " +
                "Holidays.Count={14}, TimeZones.Count={15}, IsModified={16}",
                Id, Name, Lid, State, Sid, SidExt, spwd, Phi,
                Version, IsScandFireMode, BatteryWarningTest, Equipment,
                GroupIds.Count, Accesses.Count, Holidays.Count, TimeZones.Count,
                IsModified, Nr, IsAuditTrail, IsOfficeMode, IsSignalOff, IsTimeSwitching));
		}


        /// <summary>
        /// Validates this instance.
        /// </summary>
        internal void Validate()
        {
            // Validate.
            string v = ToString();

            // Id value must be in the range of 0x0080-0xff80.
            if ((Id < LidMin) || (Id > LidMax))
			{
                // Checks Id, not Lid, against the Lid range constants. The accepted range is 128
                // through 65408 inclusive.
                throw new InvalidOperationException(string.Format("Id is not valid. {0}", v));
            }

            // State value must be one of the pre-defined values.
            if ((State != DefaultState) &&
                (State != NewState) && 
                (State != ErrorState) &&
                (State != ProgammedState))
            {
                // Only these four constants are accepted. Note that they are a different encoding
                // from the device State bit flags used by LockItem2.State.
                throw new InvalidOperationException(string.Format("State is not valid. {0}", v));
            }

            // Sector password must have a length of 16 bytes.
            if ((Spwd != null) && (Spwd.Length != 16))
            {
                // A null password is allowed. A present one must be exactly 16 bytes.
                throw new InvalidOperationException(string.Format("Spwd is not valid. {0}", v));
            }
        }


        /// <summary>
        /// Converts this instance to readable String format.
        /// </summary>
        /// <param name="prefix">Descriptive Prefix.</param>
        /// <param name="sb">string builder.</param>
        internal void Dump(string prefix, StringBuilder sb)
        {
            // Items.
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());

            // Group ids have no Dump method of their own, so each one is written inline under its
            // indexed prefix.
            for (int i = 0; i < GroupIds.Count; i++)
            {
                sb.AppendFormat("{0}.GroupIds[{1}]={{ {2} }}\r\n", prefix, i, GroupIds[i]);
            }

            // Children are dumped after the lock's own line, in the order groups, accesses,
            // holidays, time zones. Each child line carries the full indexed path, for example
            // "X.Holidays[2]".
            for (int i = 0; i < Accesses.Count; i++)
            {
                Accesses[i].Dump(string.Format("{0}.Accesses[{1}]", prefix, i), sb);
            }

            for (int i = 0; i < Holidays.Count; i++)
            {
                Holidays[i].Dump(string.Format("{0}.Holidays[{1}]", prefix, i), sb);
            }

            for (int i = 0; i < TimeZones.Count; i++)
            {
                TimeZones[i].Dump(string.Format("{0}.TimeZones[{1}]", prefix, i), sb);
            }
        }
    }
}
