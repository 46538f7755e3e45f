/*
 * Lists every file under a mapping's local directory, including subdirectories, and pairs each one
 * with its path on the target environment and its metadata. CreateSnapshot turns these entries
 * into a dictionary from target path to metadata. Diff compares the entries against such a
 * snapshot, which may come from an earlier deployment.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Pram
{
    /// <summary>
    /// The files of a local directory as they are to stand, or stand, on the target environment.
    /// </summary>
    public class FileDeployStateLocal
    {
        public class FileEntry
        {
            public NPath LocalPath { get; init; }
            public NPath TargetEnvironmentPath { get; init; }
            public FileMetadata Metadata { get; init; }
        }

        public record FileEntryDiff(FileEntry Entry, FileChangeKind Diff);

        public FileEntry[] Entries { get; }

        FileDeployStateLocal(FileEntry[] entries) => Entries = entries;

        public static FileDeployStateLocal CreateFromFilesystem(DirectoryMapping mapping)
        {
            // The local path is made absolute so RelativeTo gets a matching root. For example,
            // with local "build", file build/data/a.txt and target /app, the target path is
            // /app/data/a.txt.
            var localPath = mapping.LocalPath.MakeAbsolute();
            return new FileDeployStateLocal(localPath.Files("*", true)
                .Select(file => new FileEntry
                {
                    LocalPath = file,
                    TargetEnvironmentPath = mapping.TargetPath.Combine(file.RelativeTo(localPath)),
                    Metadata = new FileMetadata(file)
                })
                .ToArray());
        }

        /// <summary>
        /// ToDictionary throws on a duplicate target path.
        /// </summary>
        public FileDeployStateSnapshot CreateSnapshot() =>
            new FileDeployStateSnapshot(Entries.ToDictionary(e => e.TargetEnvironmentPath, e => e.Metadata));

        /// <summary>
        /// Each file against the snapshot: Added, Changed when its metadata differs, or Unchanged;
        /// then the snapshot's files that are gone, as Deleted.
        /// </summary>
        public IEnumerable<FileEntryDiff> Diff(FileDeployStateSnapshot snapshot)
        {
            // Entries are yielded in their own order, and all of them come before any Deleted
            // result.
            foreach (var entry in Entries)
            {
                if (!snapshot.Files.TryGetValue(entry.TargetEnvironmentPath, out var metadata))
                    yield return new FileEntryDiff(entry, FileChangeKind.Added);
                else
                    yield return new FileEntryDiff(entry, metadata == entry.Metadata ? FileChangeKind.Unchanged : FileChangeKind.Changed);
            }

            // A hash set lets each snapshot path be checked for presence in constant time.
            var present = Entries.Select(e => e.TargetEnvironmentPath).ToHashSet();
            // Deleted entries have no LocalPath. They carry only the target path and the metadata
            // recorded in the snapshot.
            foreach (var (path, metadata) in snapshot.Files.Where(f => !present.Contains(f.Key)))
                yield return new FileEntryDiff(new FileEntry { TargetEnvironmentPath = path, Metadata = metadata }, FileChangeKind.Deleted);
        }
    }
}
