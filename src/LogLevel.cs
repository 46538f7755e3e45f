namespace Pram
{
    /// <summary>
    /// Error is the zero value, so default(LogLevel) is Error.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Info,
        Verbose,
        VeryVerbose
    }
}
