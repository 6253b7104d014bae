/*
 * A serializable data model of an exported area configuration. A project holds areas, and each
 * area has time zone and daylight-saving rules, groups and locks. Each lock carries its
 * configuration, group profile, tasks, device data, access records and a block list. Fields are
 * public with defaults in their initializers, so new objects start with empty lists and default
 * lock settings. LockItem2.State derives a display state from device data first, then task
 * results, then access records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace VelviRio
{
	[Serializable]
	public sealed class AreaConfig2
	{
		public List<AreaItem2> Areas = new List<AreaItem2>();
		public int ExportId;
		public DateTime ExportTime;
		public DateTime ExpiryTime;
		public DateTime LastChangedTime;
		public string Operator;
		public string Description;
		public string SignatureCreator;
		public ProjectItem2 Project = new ProjectItem2();
	}

	[Serializable]
	public sealed class AreaItem2
	{
		public int AreaId;
		public string Name;
		public string TimeZone;
		public bool UseDls;
		public bool IsCustomDls;
		public ushort StandardWeek = 1;
		public ushort StandardMonth = 1;
		public ushort DaylightWeek = 1;
		public ushort DaylightMonth = 1;

		public int StandardBias;
		public ushort StandardDayOfWeek;

		public int DaylightBias;
		public ushort DaylightDayOfWeek;


		public List<GroupItem2> Groups = new List<GroupItem2>();
		public List<LockItem2> Locks = new List<LockItem2>();
	}

	[Serializable]
	public sealed class LockItem2
	{
		public LockItemState2 State
		{
			get
			{
				// Device data takes precedence. Devices are checked in order, and the first device
				// with any flag decides the result, with its flags checked as Error,
				// BatteryWarning, Deactivated, Progammed, then PermanentOpen. For example, if
				// device one has only BatteryWarning and device two has Error, BatteryWarning is
				// returned. If no device has any flag, the result is Default.
				if (this.DeviceData != null && this.DeviceData.Count > 0)
				{
					foreach (var item in this.DeviceData)
					{
						if ((item.State & (int)LockDeviceItemState2.Error) != 0)
							return LockItemState2.Error;

						if ((item.State & (int)LockDeviceItemState2.BatteryWarning) != 0)
							return LockItemState2.BatteryWarning;

						if ((item.State & (int)LockDeviceItemState2.Deactivated) != 0)
							return LockItemState2.Deactivated;

						if ((item.State & (int)LockDeviceItemState2.Progammed) != 0)
							return LockItemState2.Progammed;

						if ((item.State & (int)LockDeviceItemState2.PermanentOpen) != 0)
							return LockItemState2.PermanentOpen;
					}

					return LockItemState2.Default;
				}

				if (this.Tasks != null && this.Tasks.Count > 0)
				{
					// If every task result is 0, the state is Progammed; if any result differs
					// from 1, it is Default. Only when every result is 1 does the check fall
					// through to the access list.
					if (this.Tasks.All(x => x.Result == 0)) // OK
						return LockItemState2.Progammed;

					if (this.Tasks.Any(x => x.Result != 1)) // not pending
						return LockItemState2.Default;
				}

				if (this.AccessList != null && this.AccessList.Count > 0)
					return LockItemState2.Default;

				// With no device data, no decisive task and no access records, the lock counts as
				// New.
				return LockItemState2.New;
			}
		}

		public string DoorCode;
		public int LockId;
		public string Name;
		public LockConfig Config = new LockConfig();
		public LockGroupProfile2 GroupProfile = new LockGroupProfile2();

		public List<LockTaskItem2> Tasks = new List<LockTaskItem2>();
		public List<LockDeviceItem2> DeviceData = new List<LockDeviceItem2>();
		public List<LockAccessListItem2> AccessList = new List<LockAccessListItem2>();
		/// <summary>
		/// Unlike the other lists, BlackList has no initializer, so it is null until assigned.
		/// </summary>
		public List<BlackListItem2> BlackList;
	}

	[Serializable]
	public sealed class LockConfig
	{
		public bool OfficeModeEnabled;
		public int LogLevel;
		public bool RecordAccessesEnabled;
		public bool EscapeAndReturnEnabled;

		public int CouplingTime = 5;
		public int CouplingTimeLong = 10;
		public int OfficeModeThreshold = 2;
		public int OfficeModeThresholdRelease = 2;
		public int ToggleDoorStateTimeThreshold = 5;

		public bool EscapeAndReturnSignalling = true;
		public bool BeepingEnabled = true;
		public bool BatteryWarningEnabled = true;
		public bool AccessAtAccessListFullEnabled = true;
		public int EscapeAndReturnTimeout = 120;
	}

	[Serializable]
	public sealed class LockGroupProfile2
	{
		public List<int> Groups = new List<int>();
	}

	[Serializable]
	public sealed class LockTaskItem2
	{
		public DateTime ExecutionTime;
		/// <summary>
		/// New tasks start with Result 1, which State treats as pending and lets fall through to
		/// the access list check.
		/// </summary>
		public int Action = 1;
		public int Result = 1;
	}

	[Serializable]
	public sealed class LockDeviceItem2
	{
		public int Phi;
		public int SlaveAddress;
		public string Equipment;
		/// <summary>
		/// A bit set tested against the LockDeviceItemState2 flags in LockItem2.State.
		/// </summary>
		public int State;
		public string Version;
		public string VersionCR;
	}

	[Serializable]
	public sealed class LockAccessListItem2
	{
		public DateTime UtcPcTime;
		public DateTime UtcLockTime;
		public DateTime UtcAccessTime;
		public string CardId;
		public string Reason;
	}

	[Serializable]
	public sealed class GroupItem2
	{
		public int GroupId;
		public string Name;
	}

	[Serializable]
	public sealed class ProjectItem2
	{
		/// <summary>
		/// [NonSerialized] keeps FileName and Content out of formatter-based serialization.
		/// </summary>
		[NonSerialized]
		public string FileName;
		public int Version;
		public DateTime LastChangeTime;
		[NonSerialized]
		public byte[] Content;
	}

	[Serializable]
	public sealed class BlackListItem2
	{
		public byte[] CardId;
		public int ExpiryWeeks;
	}
}
