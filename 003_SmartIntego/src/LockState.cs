namespace SmartIntego
{
    /// <summary>
    /// The Lock.State values of a programming result.
    /// </summary>
    public enum LockState
    {
        OK = Lock.ProgammedState,
        Error = Lock.ErrorState
    }
}
