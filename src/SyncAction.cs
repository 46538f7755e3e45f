namespace Pram
{
    /// <summary>
    /// UpToDate is the zero value, so default(SyncAction) reads as UpToDate.
    /// </summary>
    public enum SyncAction
    {
        UpToDate,
        Synchronized,
        Removed,
        Ignored
    }
}
