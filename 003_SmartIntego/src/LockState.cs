namespace SmartIntego
{
    /// <summary>
    /// The Lock.State values a changed system password or ID leaves as they are: a lock still to
    /// program (0) and a failed one (101); a programmed lock is set back to 0.
    /// </summary>
    public enum LockState
    {
        OK = Lock.DefaultState,
        Error = Lock.ErrorState
    }
}
