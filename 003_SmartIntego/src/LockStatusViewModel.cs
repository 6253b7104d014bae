namespace SmartIntego
{
    /// <summary>
    /// One row of the locks status dialog, filled when the row is made.
    /// </summary>
    public sealed class LockStatusViewModel : ViewModelBase
    {
        public string Sequence { get; set; }

        public string Node { get; set; }

        public string ImageUri { get; set; }

        public string Status { get; set; }
    }
}
