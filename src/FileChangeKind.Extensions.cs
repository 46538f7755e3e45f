/*
 * Helpers for FileChangeKind values used as flags.
 */
namespace Pram {
    public static class FileChangeKindExtensions {
        public static bool HasFlag(this FileChangeKind diff, FileChangeKind flag) => (diff & flag) != 0;
        /// <summary>
        /// Uses exact equality, so a value that combines Added or Changed with another flag returns
        /// false.
        /// </summary>
        public static bool ChangedOrAdded(this FileChangeKind diff) => diff == FileChangeKind.Added || diff == FileChangeKind.Changed;
    }
}
