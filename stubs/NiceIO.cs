// Stand-in for the NiceIO library's NPath, which no package registry serves: a path value over
// System.IO with only the members pram calls. Paths are kept with forward slashes, "." and ".."
// folded away.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode { Forward, Native }

    public enum DeleteMode { Normal }

    public sealed class NPath : IEquatable<NPath>
    {
        readonly string _path;

        /// <summary>
        /// Only '/' separates parts, and only a leading '/' makes a path absolute, so backslashes
        /// and drive letters such as C: stay plain text. NiceIO also takes '\' as a separator and
        /// knows Windows drive roots.
        /// </summary>
        public NPath(string path)
        {
            var absolute = path.StartsWith("/");
            var parts = new List<string>();
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[^1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".." || !absolute)
                    parts.Add(part);
            }

            _path = (absolute ? "/" : "") + string.Join("/", parts);
            if (_path == "")
                _path = ".";
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public static NPath SystemTemp => new NPath(Path.GetTempPath());

        public bool IsRelative => !_path.StartsWith("/");
        public NPath Parent => _path == "/" ? this : Combine("..");
        public string FileName => Path.GetFileName(_path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);

        public NPath Combine(params NPath[] parts)
        {
            if (parts.Any(p => !p.IsRelative))
                throw new ArgumentException("Cannot combine " + this + " with an absolute path " + parts.First(p => !p.IsRelative));
            return new NPath(string.Join("/", parts.Select(p => p._path).Prepend(_path)));
        }

        public NPath MakeAbsolute() => IsRelative ? new NPath(Directory.GetCurrentDirectory()).Combine(this) : this;
        public NPath RelativeTo(NPath basePath) => new NPath(Path.GetRelativePath(basePath._path, _path));

        public NPath ChangeExtension(string extension)
        {
            var withoutExtension = Path.ChangeExtension(_path, null);
            extension = extension.TrimStart('.');
            return new NPath(extension == "" ? withoutExtension : withoutExtension + "." + extension);
        }

        public bool HasExtension(string extension) =>
            string.Equals(Path.GetExtension(_path).TrimStart('.'), extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);

        public bool FileExists() => File.Exists(_path);
        public bool DirectoryExists() => Directory.Exists(_path);
        public bool Exists() => FileExists() || DirectoryExists();

        public IEnumerable<NPath> Files(string filter, bool recursive) =>
            Directory.GetFiles(_path, filter, Option(recursive)).Select(p => new NPath(p));

        public IEnumerable<NPath> Directories(string filter, bool recursive = false) =>
            Directory.GetDirectories(_path, filter, Option(recursive)).Select(p => new NPath(p));

        public IEnumerable<NPath> Directories(bool recursive = false) => Directories("*", recursive);
        public IEnumerable<NPath> Contents(bool recursive) => Files("*", recursive).Concat(Directories(recursive));

        static SearchOption Option(bool recursive) => recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        public NPath CreateDirectory()
        {
            Directory.CreateDirectory(_path);
            return this;
        }

        public NPath EnsureDirectoryExists() => CreateDirectory();

        public NPath EnsureParentDirectoryExists()
        {
            Parent.EnsureDirectoryExists();
            return this;
        }

        public void Delete(DeleteMode deleteMode = DeleteMode.Normal)
        {
            if (DirectoryExists())
                Directory.Delete(_path, true);
            else
                File.Delete(_path);
        }

        public NPath DeleteContents()
        {
            foreach (var entry in EnsureDirectoryExists().Contents(false))
                entry.Delete();
            return this;
        }

        /// <summary>
        /// Copies single files only, since File.Copy fails on a directory; NiceIO's Copy copies
        /// directories recursively.
        /// </summary>
        public NPath Copy(NPath destination)
        {
            destination.EnsureParentDirectoryExists();
            File.Copy(_path, destination._path, true);
            return destination;
        }

        public NPath WriteAllText(string contents)
        {
            EnsureParentDirectoryExists();
            File.WriteAllText(_path, contents);
            return this;
        }

        public string ReadAllText() => File.ReadAllText(_path);
        public DateTime GetLastWriteTimeUtc() => File.GetLastWriteTimeUtc(_path);
        public void SetLastWriteTimeUtc(DateTime time) => File.SetLastWriteTimeUtc(_path, time);

        public override string ToString() => _path;
        public string ToString(SlashMode slashMode) => slashMode == SlashMode.Native ? _path.Replace('/', Path.DirectorySeparatorChar) : _path;
        public string InQuotes(SlashMode slashMode = SlashMode.Forward) => "\"" + ToString(slashMode) + "\"";

        public bool Equals(NPath other) => other is not null && _path == other._path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => _path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NPath a, NPath b) => !(a == b);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);

        public static IEnumerable<string> InQuotes(this IEnumerable<NPath> paths, SlashMode slashMode = SlashMode.Forward) =>
            paths.Select(p => p.InQuotes(slashMode));
    }
}
