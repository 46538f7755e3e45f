using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Pram.Exceptions;

namespace Pram
{
    /// <summary>
    /// The deployed files' target paths and metadata, kept as text: one line a file, size, last
    /// write time and path separated by tabs.
    /// </summary>
    public class FileDeployStateSnapshot
    {
        public IReadOnlyDictionary<NPath, FileMetadata> Files { get; }

        public FileDeployStateSnapshot(IReadOnlyDictionary<NPath, FileMetadata> files) => Files = files;

        public override string ToString() =>
            Files.Select(f => $"{f.Value.Size}\t{f.Value.LastWriteTime}\t{f.Key}\n").SeparateWith("");

        public static FileDeployStateSnapshot ParseSnapshotFile(NPath file)
        {
            file.ThrowIfNotExist();
            return new FileDeployStateSnapshot(file.ReadAllText()
                .Split('\n')
                .Where(line => line != "")
                .Select(line => line.Split('\t', 3))
                .ToDictionary(parts => new NPath(parts[2]), parts => new FileMetadata(long.Parse(parts[0]), long.Parse(parts[1]))));
        }
    }
}
