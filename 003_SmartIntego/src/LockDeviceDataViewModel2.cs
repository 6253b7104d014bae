namespace SmartIntego
{
    /// <summary>
    /// One row of a lock's device data (the lock and its slave devices), filled when the row is made.
    /// </summary>
    public sealed class LockDeviceDataViewModel2 : ViewModelBase
    {
        public int Index { get; set; }

        public int Phi { get; set; }

        public string SlaveAddress { get; set; }

        public string LockEquipment { get; set; }

        public string Version { get; set; }

        public string VersionCR { get; set; }

        public string Status { get; set; }

        public string StatusImageUri { get; set; }
    }
}
