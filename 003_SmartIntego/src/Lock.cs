using System;
using System.Linq;
using System.Text;

namespace SmartIntego
{
    /// <summary>
    /// Represent a SmartIntego lock.
    /// </summary>
    [Serializable()]
    public sealed class Lock
    {
        /// <summary>
        /// Least valid id
        /// </summary>
        public const int LidMin = 128;

        /// <summary>
        /// Highest valid id
        /// </summary>
        public const int LidMax = 65408;

        /// <summary>
        /// When State has this value, Lock has to be Programmed.
        /// </summary>
        public const int DefaultState = 0;

        /// <summary>
        /// After successfully programming of the Lock.
        /// </summary>
        public const int ProgammedState = 100;

        /// <summary>
        /// When State has this value, Lock has to be Repaired or Replaced.
        /// </summary>
        public const int ErrorState = 101;

        /// <summary>
        /// Lock id, a unique identity in the SmartIntego-node network.
        /// </summary>
        public int Id;
        
        /// <summary>
        /// Lock id on the air.
        /// </summary>
        public int Lid;

        /// <summary>
        /// Current state of the lock.
        /// </summary>
        public int State;

        /// <summary>
        /// CEN-lock latest SID.
        /// </summary>
        public int Sid;

        public int SidExt;

        public byte[] Spwd;

        public int Phi;

        public string Version;

        public bool IsOfficeMode;

        public bool IsScandFireMode;

        /// <summary>
        /// Time in milliseconds after End state to stay in ScandFire mode.
        /// </summary>
        public int ScandFiremodeTime;

        /// <summary>
        /// Allows lock to begin transactions through ScanfireMode
        /// </summary>
        public bool IsIfScandFireMode;

        public int CouplingTime200ms;

        /// <summary>
        /// Device address, only for debug purpose.
        /// </summary>
        public int DevAddr;

        /// <summary>
        /// A user equipment name, only for debug purpose.
        /// </summary>
        public string Equipment;

        public bool IsAllAtEmptyWhiteList;

        public bool IsNoBeep;

        public bool IsSuppScanFireModeSign;

        public bool IsAlwaysTxUid;

        public bool AdvDataAndUidMixedMode;

        public bool AdvSupport14443A;

        public bool AdvSupport14443B;

        public LockAccess[] Accesses;

        /// <summary>
        /// The lock support extended advertisement feature.
        /// </summary>
        public bool IsAdvCfgFeature; 

        /// <summary>
        /// The lock support door monitoring feature.
        /// </summary>
        public bool IsDoorMonFeature;

        /// <summary>
        /// The lock supports ExternalSensorType configuration.
        /// </summary>
        public bool IsCustomSensorsFeature;

        /// <summary>
        /// The lock supports some new request externanl reader configuration features.
        /// </summary>
        public bool IsDmErConfigFeature;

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

        /// <summary>
        /// Disable queueing of door monitoring events in lock i.e send only immediately.
        /// </summary>
        public bool DmEventQueueingDisabled;

        /// <summary>
        /// Enable queueing of accesss events in lock i.e send only immediately.
        /// </summary>
        public bool AccessEventQueueingEnabled;

        /// <summary>
        /// Extended entrace mode in Scand fire mode.
        /// </summary>
        public short ScandFireMode;

        /// <summary>
        /// Log handle events before entry attempts.
        /// </summary>
        public bool OnDoorHandleLog;

        /// <summary>
        /// Notify when door should be opened.
        /// </summary>
        public bool OnDoorHandleWN;

        public bool DoorOpenSensInv;

        public bool BoltSensInv;

        /// <summary>
        /// Type of external sensor.
        /// </summary>
        public byte ExternalSensorType;
        
        public int[] Phis;

        public int[] Sids;

        public int[] Lids;

        public string[] Versions;

        public string[] Equipments;

        public string[] VersionChrs;

        /// <summary>
        /// Supported features according to the device name.
        /// </summary>
        public int Features;

        /// <summary>
        /// type of lock
        /// </summary>
        public int LockType;

        /// <summary>
        /// time for last white list programming
        /// </summary>
        public DateTime? WhiteListProgTime;

        /// <summary>
        /// (Version 1.XX.XXXX.06+) Battery voltage below warning level.
        /// </summary>
        public bool HasBatteryWarning;

        /// <summary>
        /// When IsModified is 'true', the lock must be updated in the CEN configuration database.
        /// </summary>
        [NonSerialized()]
        public bool IsModified;

        /// <summary>
        /// Covers only part of the lock's settings. Fields such as the feature flags, the array
        /// fields, Features, LockType, WhiteListProgTime and HasBatteryWarning do not appear in
        /// dumps or validation messages.
        /// </summary>
        public override string ToString()
        {
            // The password is shown only as "*" when set or "-" when null, so its bytes never
            // reach dumps or exception messages.
            StringBuilder hasSpwd = new StringBuilder(); if (Spwd != null) { hasSpwd.Append("*"); } else { hasSpwd.Append("-"); }

            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Id={0}, ", Id);
            sb.AppendFormat("Lid={0}, ", Lid);
            sb.AppendFormat("State={0}, ", State);
            sb.AppendFormat("Sid={0}, ", Sid);
            sb.AppendFormat("SidExt={0}, ", SidExt);
            sb.AppendFormat("Spwd={0}, ", hasSpwd);
            sb.AppendFormat("Phi={0}, ", Phi);
            sb.AppendFormat("Version=\"{0}\", ", Version);
            sb.AppendFormat("IsOfficeMode={0}, ", IsOfficeMode);
            sb.AppendFormat("IsScandFireMode={0}, ", IsScandFireMode);
            // Eight zero-padded hex digits, for example 0x1A4 prints as "DevAddr=0x000001A4".
            sb.AppendFormat("DevAddr=0x{0:X8}, ", DevAddr);
            sb.AppendFormat("Equipment={0}, ", Equipment);
            sb.AppendFormat("IsAllAtEmptyWhiteList={0}, ", IsAllAtEmptyWhiteList);
            sb.AppendFormat("IsNoBeep={0}, ", IsNoBeep);
            sb.AppendFormat("IsSuppScanFireModeSign={0}, ", IsSuppScanFireModeSign);
            sb.AppendFormat("IsAlwaysTxUid={0}, ", IsAlwaysTxUid);
            // -1 tells a null Accesses array apart from an empty one, which prints 0.
            sb.AppendFormat("Accesses.Length={0}, ", Accesses != null ? Accesses.Length : -1);
            sb.AppendFormat("ScanCycleMS={0}, ", ScanCycleMS);
            sb.AppendFormat("DoorOpenAlarmS={0}, ", DoorOpenAlarmS);
            sb.AppendFormat("MaxBoltPos={0}, ", MaxBoltPos);
            sb.AppendFormat("SecureBoltPos={0}, ", SecureBoltPos);
            sb.AppendFormat("IsRightDoorHinge={0}, ", IsRightDoorHinge);
            sb.AppendFormat("IsOnDoorOpenEventLog={0}, ", IsOnDoorOpenEventLog);
            sb.AppendFormat("IsOnDoorOpenEventWN={0}, ", IsOnDoorOpenEventWN);
            sb.AppendFormat("IsOnBoltEventLog={0}, ", IsOnBoltEventLog);
            sb.AppendFormat("IsOnBoltEventWN={0}, ", IsOnBoltEventWN);
            sb.AppendFormat("IsOnAlarm={0}, ", IsOnAlarm);
            sb.AppendFormat("DmEventQueueingDisabled={0}, ", DmEventQueueingDisabled);
            sb.AppendFormat("AccessEventQueueingEnabled={0}, ", AccessEventQueueingEnabled);
            sb.AppendFormat("ScandFireMode={0}, ", ScandFireMode);
            sb.AppendFormat("OnDoorHandleLog={0}, ", OnDoorHandleLog);
            sb.AppendFormat("OnDoorHandleWN={0}, ", OnDoorHandleWN);
            sb.AppendFormat("DoorOpenSensInv={0}, ", DoorOpenSensInv);
            sb.AppendFormat("BoltSensInv={0}, ", BoltSensInv);
            sb.AppendFormat("ExternalSensorType={0}, ", ExternalSensorType);
            sb.AppendFormat("IsModified={0}", IsModified);
            
            return sb.ToString();
        }

        /// <summary>
        /// Id must lie in LidMin..LidMax inclusive. State must be exactly 0, 100 or 101, so a value
        /// in between such as 1 is rejected. Spwd may be null, but when set it must be exactly 16
        /// bytes. Accesses and the remaining settings are not checked.
        /// </summary>
        internal void Validate()
        {
            string s = ToString();

            if ((Id < LidMin) || (Id > LidMax)) throw new InvalidOperationException(string.Format("Id is not valid. {0}", s));
            if ((State != DefaultState) && (State != ErrorState) && (State != ProgammedState)) throw new InvalidOperationException(string.Format("State is not valid. {0}", s));
            if ((Spwd != null) && Spwd.Length != 16) throw new InvalidOperationException(string.Format("Spwd is not valid. {0}", s));
        }
        
        internal void Dump(string prefix, StringBuilder sb)
        {
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, ToString());

            // A null array writes no access lines. Each element must be non-null because Dump is
            // called on every one.
            if (Accesses != null)
            {
                for (int i = 0; i < Accesses.Length; ++i)
                {
                    // Each access gets its own line under "prefix.Accesses[i]", in array order.
                    Accesses[i].Dump(string.Format("{0}.Accesses[{1}]", prefix, i), sb);
                }
            }
        }
    }
}
