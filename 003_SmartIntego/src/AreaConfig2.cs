namespace SmartIntego
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Part of the Area data.
    /// </summary>
    [Serializable]
    public sealed class AreaConfig2
    {
        /// <summary>
        /// Export running id.
        /// </summary>
        public int ExportId;

        /// <summary>
        /// Exported time (UTC format).
        /// </summary>
        public DateTime ExportTime;

        /// <summary>
        /// Expiry time (UTC format).
        /// </summary>
        public DateTime ExpiryTime;

        /// <summary>
        /// Last changed time (UTC format).
        /// </summary>
        public DateTime LastChangedTime;

        /// <summary>
        /// Operator name that exported.
        /// </summary>
        public string Operator;

        /// <summary>
        /// Custom description info.
        /// </summary>
        public string Description;

        /// <summary>
        /// Signature creator name.
        /// </summary>
        public string SignatureCreator;

        /// <summary>
        /// List of Area items.
        /// </summary>
        public List<AreaItem2> Areas = new List<AreaItem2>();

        /// <summary>
        /// Project item.
        /// </summary>
        public ProjectItem2 Project = new ProjectItem2();
    }

    /// <summary>
    /// AreaItem2 data.
    /// </summary>
    [Serializable]
    public sealed class AreaItem2
    {
        /// <summary>
        /// Id of the area aka. LockSector2.Id.
        /// </summary>
        public int AreaId;

        /// <summary>
        /// Display name of the area.
        /// </summary>
        public string Name;

        /// <summary>
        /// Time zone identifier stored as text and used as given.
        /// </summary>
        public string TimeZone;

        /// <summary>
        /// Turns daylight-saving handling on or off for this area.
        /// </summary>
        public bool UseDls;

        /// <summary>
        /// When set, the Standard* and Daylight* fields below give the transition rules instead of
        /// those of TimeZone.
        /// </summary>
        public bool IsCustomDls;

        /// <summary>
        /// Offset in effect outside daylight saving.
        /// </summary>
        public int StandardBias;

        /// <summary>
        /// Week and month start at 1 so that a new instance already holds an in-range value. The
        /// day-of-week field is left at 0.
        /// </summary>
        public ushort StandardWeek = 1;

        public ushort StandardMonth = 1;

        public ushort StandardDayOfWeek;

        /// <summary>
        /// Offset in effect during daylight saving, paired with the Daylight* transition fields
        /// below.
        /// </summary>
        public int DaylightBias;

        /// <summary>
        /// Starts at 1 for the same reason as StandardWeek and StandardMonth.
        /// </summary>
        public ushort DaylightWeek = 1;

        public ushort DaylightMonth = 1;

        public ushort DaylightDayOfWeek;

        /// <summary>
        /// List of Location data.
        /// </summary>
        public List<GroupItem2> Groups = new List<GroupItem2>();

        /// <summary>
        /// List of Lock data.
        /// </summary>
        public List<LockItem2> Locks = new List<LockItem2>();
    }

    /// <summary>
    /// Summary of Lock data.
    /// </summary>
    [Serializable]
    public sealed class LockItem2
	{
        /// <summary>
        /// Door code.
        /// </summary>
        public string DoorCode;

        /// <summary>
        /// Lock Id.
        /// </summary>
        public int LockId;

        /// <summary>
        /// Name of the lock.
        /// </summary>
        public string Name;

        /// <summary>
        /// Lock state.
        /// </summary>
        public LockItemState2 State
		{
			// Derives the state on every read instead of storing it, so it always reflects the
			// current DeviceData, Tasks and AccessList contents.
			get
            {
                // Device status takes precedence over tasks and access records. A lock with any
                // device entry never reaches the task or access checks below.
                if (DeviceData != null && DeviceData.Count > 0)
                {
                    // Only the first device whose state has one of the tested bits set decides the
                    // result. Later devices are never inspected once a match is found, so list
                    // order matters for clustered locks.
                    foreach (var x in DeviceData)
                    {
                        // Bits are tested in a fixed priority order: 2, 4, 8, 1, then 16. For a
                        // state of 6, bits 2 and 4 are both set, and Error wins over
                        // BatteryWarning.
                        if ((x.State & (int)LockDeviceItemState2.Error) != 0)
                        {
                            return LockItemState2.Error;
                        }
                        if ((x.State & (int)LockDeviceItemState2.BatteryWarning) != 0)
                        {
                            return LockItemState2.BatteryWarning;
                        }
                        if ((x.State & (int)LockDeviceItemState2.Deactivated) != 0)
                        {
                            return LockItemState2.Deactivated;
                        }
                        if ((x.State & (int)LockDeviceItemState2.Progammed) != 0)
                        {
                            // Bit 1 is tested after bits 2, 4 and 8. A state of 9 therefore yields
                            // Deactivated rather than Progammed.
                            return LockItemState2.Progammed;
                        }
                        // Bit 16 has the lowest priority. A state of 17 reports Progammed, and
                        // only a state with none of bits 1, 2, 4 or 8 set can report
                        // PermanentOpen.
                        if ((x.State & (int)LockDeviceItemState2.PermanentOpen) != 0)
                        {
                            return LockItemState2.PermanentOpen;
                        }
                    }
                    // Reached when device entries exist but none of them has any of the five
                    // tested bits set, for example when every device state is 0 or 32.
                    return LockItemState2.Default;
                }

                if (Tasks != null && Tasks.Count > 0)
                {
                    // Every task reporting Result 0 marks the lock as programmed. The default
                    // Result of a new task is 1, so a freshly added task never counts here.
                    if (Tasks.All(x => x.Result == 0))
                    {
                        return LockItemState2.Progammed;
                    }

                    // A mix that includes anything other than 0 or 1 yields Default. When all
                    // results are 1, or 0 and 1 are mixed, evaluation continues to the access-list
                    // check.
                    if (Tasks.Any(x => x.Result != 1))
                    {
                        return LockItemState2.Default;
                    }
                }

                // Access records alone move the lock out of New, even with no device data and no
                // tasks.
                if (AccessList != null && AccessList.Count > 0)
                {
                    return LockItemState2.Default;
                }

                // New is returned only when there are no device entries, no access records, and
                // either no tasks or only tasks in the 0/1 mix described above.
                return LockItemState2.New;
			}
		}

        /// <summary>
        /// Lock config when uploaded.
        /// </summary>
        public LockConfig Config = new LockConfig();

        /// <summary>
        /// Lock group profile (added/removed group information).
        /// </summary>
        public LockGroupProfile2 GroupProfile = new LockGroupProfile2();

        /// <summary>
        /// Task information on upload.
        /// </summary>
        public List<LockTaskItem2> Tasks = new List<LockTaskItem2>();

        /// <summary>
        /// Device information.
        /// May be a list of many when lock is attached to cluster.
        /// </summary>
        public List<LockDeviceItem2> DeviceData = new List<LockDeviceItem2>();

        /// <summary>
        /// Access list information.
        /// </summary>
        public List<LockAccessListItem2> AccessList = new List<LockAccessListItem2>();

        /// <summary>
        /// List of blacklisted card id.
        /// </summary>
        public List<BlackListItem2> BlackList;
    }

    /// <summary>
    /// Lock config summary.
    /// </summary>
    [Serializable]
    public sealed class LockConfig
    {
        /// <summary>
        /// OfficeMode enable.
        /// </summary>
        public bool OfficeModeEnabled;

        /// <summary>
        /// OfficeModeThreshold in weeks.
        /// </summary>
        public int OfficeModeThreshold = 2;

        /// <summary>
        /// OfficeModeThresholdRelease.
        /// </summary>
        public int OfficeModeThresholdRelease = 2;

        /// <summary>
        /// LogLevel.
        /// </summary>
        public int LogLevel;

        /// <summary>
        /// RecordAccessesEnabled.
        /// </summary>
        public bool RecordAccessesEnabled;

        /// <summary>
        /// Entry time in seconds.
        /// </summary>
        public int CouplingTime = 5;

        /// <summary>
        /// Entry time (long access) in seconds.
        /// </summary>
        public int CouplingTimeLong = 10;

        /// <summary>
        /// ToggleDoorStateTimeThreshold in positive seconds.
        /// </summary>
        public int ToggleDoorStateTimeThreshold = 5;

        /// <summary>
        /// EscapeAndReturnEnabled.
        /// </summary>
        public bool EscapeAndReturnEnabled;

        /// <summary>
        /// EscapeAndReturnSignalling.
        /// </summary>
        public bool EscapeAndReturnSignalling = true;

        /// <summary>
        /// EscapeAndReturnTimeout.
        /// </summary>
        public int EscapeAndReturnTimeout = 120;

        /// <summary>
        /// BeepingEnabled.
        /// </summary>
        public bool BeepingEnabled = true;

        /// <summary>
        /// BatteryWarningEnabled.
        /// </summary>
        public bool BatteryWarningEnabled = true;

        /// <summary>
        /// AccessAtAccessListFullEnabled.
        /// </summary>
        public bool AccessAtAccessListFullEnabled = true;
    }

    /// <summary>
    /// Summary of group profile.
    /// </summary>
    [Serializable]
    public sealed class LockGroupProfile2
	{
        /// <summary>
        /// Current groups.
        /// </summary>
        public List<int> Groups = new List<int>();
    }

    /// <summary>
    /// Task information.
    /// </summary>
    [Serializable]
    public sealed class LockTaskItem2
    {
        /// <summary>
        /// Action.
        /// </summary>
        public int Action = 1;

        /// <summary>
        /// Execution time.
        /// </summary>
        public DateTime ExecutionTime;

        /// <summary>
        /// Result.
        /// </summary>
        public int Result = 1;
    }

    /// <summary>
    /// Summary of device information.
    /// </summary>
    [Serializable]
    public sealed class LockDeviceItem2
    {
        /// <summary>
        /// Phi.
        /// </summary>
        public int Phi;

        /// <summary>
        /// Slave address.
        /// </summary>
        public int SlaveAddress;

        /// <summary>
        /// Equipment code.
        /// </summary>
        public string Equipment;

        /// <summary>
        /// State of lock.
        /// </summary>
        public int State;

        /// <summary>
        /// Version of software running in lock.
        /// </summary>
        public string Version;
        
        /// <summary>
        /// Version control running in lock.
        /// </summary>
        public string VersionCR;
    }

    /// <summary>
    /// Summary of grant information.
    /// </summary>
    [Serializable]
    public sealed class LockAccessListItem2
    {
        /// <summary>
        /// UTC PC time.
        /// </summary>
        public DateTime UtcPcTime;

        /// <summary>
        /// UTC lock time.
        /// </summary>
        public DateTime UtcLockTime;

        /// <summary>
        /// UTC access time.
        /// </summary>
        public DateTime UtcAccessTime;

        /// <summary>
        /// Card Id.
        /// </summary>
        public string CardId;

        /// <summary>
        /// Reason.
        /// </summary>
        public string Reason;
    }

    /// <summary>
    /// Location item data.
    /// </summary>
    [Serializable]
    public sealed class GroupItem2
    {
        /// <summary>
        /// Id of the location.
        /// </summary>
        public int GroupId;

        /// <summary>
        /// Name of the location.
        /// </summary>
        public string Name;
	}

    /// <summary>
    /// Project data.
    /// </summary>
    [Serializable]
    public sealed class ProjectItem2
    {
        /// <summary>
        /// Project file name.
        /// </summary>
        [NonSerialized]
        public string FileName;

        /// <summary>
        /// Project version number.
        /// </summary>
        public int Version;

        /// <summary>
        /// Project last changed time.
        /// </summary>
        public DateTime LastChangeTime;

        /// <summary>
        /// Project content.
        /// </summary>
        [NonSerialized]
        public byte[] Content;
    }

    /// <summary>
    /// Black list data.
    /// </summary>
    [Serializable]
    public sealed class BlackListItem2
    {
        /// <summary>
        /// Card id (TID).
        /// </summary>
        public byte[] CardId;

        /// <summary>
        /// Expiry weeks.
        /// </summary>
        public int ExpiryWeeks;
    }
}
