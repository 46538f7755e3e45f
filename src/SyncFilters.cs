using NiceIO;

namespace Pram
{
    /// <summary>
    /// Sync visits a source item only when this returns true.
    /// </summary>
    public delegate bool SourceFilter(NPath source);

    /// <summary>
    /// Sync leaves an item alone, on both sides, when this returns true.
    /// </summary>
    public delegate bool IgnoreFilter(NPath source, NPath dest);
}
