/*
 * Value type holding a file's size and its last write time as UTC ticks, compared field by field
 * so two snapshots of the same path show whether the file looks modified.
 */
using NiceIO;

namespace Pram
{
    public readonly struct FileMetadata
    {
        public readonly long Size;
        public readonly long LastWriteTime;

        /// <summary>
        /// Sentinel with both fields at -1, a size that no file read through the path constructor
        /// has, so it never equals real metadata.
        /// </summary>
        public static readonly FileMetadata Invalid = new FileMetadata(-1, -1);

        /// <summary>
        /// Reads both values from the file system when constructed; using UTC keeps the ticks from
        /// shifting with the local time zone.
        /// </summary>
        public FileMetadata(NPath path) : this(path.FileSize(), path.GetLastWriteTimeUtc().Ticks)
        {
        }

        public FileMetadata(long size, long lastWriteTime)
        {
            Size = size;
            LastWriteTime = lastWriteTime;
        }

        public override string ToString() => $"Size {Size}, LastWriteTime {LastWriteTime}";
        public static bool operator ==(FileMetadata a, FileMetadata b) => a.Size == b.Size && a.LastWriteTime == b.LastWriteTime;
        public static bool operator !=(FileMetadata a, FileMetadata b) => !(a == b);

        public bool Equals(FileMetadata other)
        {
            return Size == other.Size && LastWriteTime == other.LastWriteTime;
        }

        public override bool Equals(object obj)
        {
            return obj is FileMetadata other && Equals(other);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Size, LastWriteTime);
        }
    }
}
