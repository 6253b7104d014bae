/*
 * Integer-backed enums for card options, lock states, message kinds, programming choices and log
 * levels. Of the two lock-state sets, one is a combinable bit set and the other holds single
 * values.
 */
namespace SmartIntego
{
    using System;

    public enum CardCfgDesfireOptions2 : int
    {
        Desfire = 0,

        DesfireAX = 1
    }

    [Flags]
    public enum LockDeviceItemState2 : int
    {
        Progammed = 1,

        Error = 2,

        BatteryWarning = 4,

        Deactivated = 8,

        PermanentOpen = 16
    }

    /// <summary>
    /// These are single values rather than bits, so they should not be OR-ed together. The value
    /// 102 is unused.
    /// </summary>
    public enum LockItemState2 : int
    {
        Default = 0,

        New = 1,

        Progammed = 100,

        Error = 101,

        BatteryWarning = 103,

        Deactivated = 104,

        PermanentOpen = 105
    }

    public enum MessageType : int
    {
        None = 0,

        Error = 1,

        Warning = 2,

        Info = 3,

        Question = 4
    }

    public enum ProgramAllOptions : int
    {
        AllLocks = 0,

        OnlyProgrammingDemand = 1,

        WithoutProgrammingDemand = 2
    }

    public enum ProgramDeviceOptions : int
    {
        WaveNet = 0,

        SmartCdMp = 1,

        BleStick = 2
    }

    public enum Verbosity : int
    {
        None = 0,

        Error = 1,

        Warning = 2,

        Info = 3,

        Trace = 4
    }
}
