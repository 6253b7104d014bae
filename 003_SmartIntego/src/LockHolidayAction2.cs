/*
 * Marks a holiday entry as a range start or end, a clock change, or a single day.
 */
namespace SmartIntego
{
    using System;

    [Serializable]
    public enum LockHolidayAction2 : int
    {
        StartDayArea = 0,

        EndDayArea = 1,

        SummerTime = 2,

        WinterTime = 3,

        SingleDay = 4
    }
}
