/*
 * Extension predicates that classify a FileDeployStateLocal.FileEntryDiff by comparing its Diff
 * value with FileChangeKind members, so callers can filter diff entries by method group instead of
 * repeating the comparison.
 */
namespace Pram
{
    public static class FileEntryDiff
    {
        /// <summary>
        /// Matches two kinds at once, Changed or Added; every other kind, including Deleted and
        /// Unchanged, gives false.
        /// </summary>
        public static bool ChangedOrAdded(this FileDeployStateLocal.FileEntryDiff entry)
        {
            return entry.Diff == FileChangeKind.Changed || entry.Diff == FileChangeKind.Added;
        }

        public static bool Added(this FileDeployStateLocal.FileEntryDiff entry)
        {
            return entry.Diff == FileChangeKind.Added;
        }

        public static bool Changed(this FileDeployStateLocal.FileEntryDiff entry)
        {
            return entry.Diff == FileChangeKind.Changed;
        }

        public static bool Deleted(this FileDeployStateLocal.FileEntryDiff entry)
        {
            return entry.Diff == FileChangeKind.Deleted;
        }

        public static bool Unchanged(this FileDeployStateLocal.FileEntryDiff entry)
        {
            return entry.Diff == FileChangeKind.Unchanged;
        }
    }
}
