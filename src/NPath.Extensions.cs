/*
 * Extension methods on NPath that mirror files and directory trees, search directory trees,
 * compare write times and clean up path text. SyncFile, Sync and SyncContents check their
 * arguments and resolve a relative destination against the source's parent. They then hand off to
 * the recursive SyncInternal, which creates, copies and deletes items on disk. SyncInternal
 * returns a flat list of SyncResult records, each giving a path and the action taken on it. The
 * directory-search helpers recurse by calling themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NiceIO;
using Pram.ProcessUtils;

namespace Pram
{
    public static partial class NPathExtensions
    {
        /// <summary>
        /// If the file already exists it is returned untouched and its contents are not compared;
        /// otherwise the contents (empty by default) are written and the result of WriteAllText is
        /// returned.
        /// </summary>
        public static NPath CreateFileIfNotExists(this NPath file, string contents = "")
        {
            return file.FileExists() ? file : file.WriteAllText(contents);
        }

        public static SyncResult[] SyncFile(this NPath source, IEnumerable<NPath> dest)
        {
            // An empty destination list returns before the source check, so a missing source goes
            // unreported in that case.
            if (!dest.Any())
                return Array.Empty<SyncResult>();
            
            if (!source.FileExists())
                throw new ArgumentException("SyncFile() called for a path that is not a file " + source.InQuotes(SlashMode.Forward));

            return dest.SelectMany(d => source.Sync(d)).ToArray();
        }
        
        /// <summary>
        /// The source is checked to be a file and no filters are passed, so SyncInternal takes its
        /// file branch and its first element always describes the destination itself.
        /// </summary>
        public static SyncResult SyncFile(this NPath source, NPath dest)
        {
            if (!source.FileExists())
                throw new ArgumentException("SyncFile() called for a path that is not a file " + source.InQuotes(SlashMode.Forward));
            
            return source.Sync(dest)[0];
        }
        
        /// <summary>
        /// Synchronizes <paramref name="source"/> with <paramref name="dest"/>.
        /// If either the source or the destination is a directory, it will be created if it doesn't already exist.
        /// Items in destination that do not exist in source will be deleted.
        /// Files will be updated with <see cref="Copy"/> if their modified times or sizes don't match.
        /// In order to synchronize the contents of a directory with a directory, use <see cref="SyncContents"/> instead.
        /// </summary>
        public static SyncResult[] Sync(
            this NPath source, 
            NPath dest, 
            SourceFilter sourceFilter = null,
            IgnoreFilter ignoreFilter = null)
        {
            // The source must be absolute because a relative destination is resolved against
            // source.Parent.
            if (source.IsRelative)
                throw new ArgumentException("You are attempting an operation on a Path that requires an absolute path, but the path is relative " + source.InQuotes(SlashMode.Forward));
            if (dest.IsRelative)
                dest = source.Parent.Combine(dest);
            if (dest.DirectoryExists())
                dest = dest.Combine(source.FileName);
            
            if (!source.Exists())
                throw new ArgumentException("Sync() called for path that doesn't exist " + source.InQuotes(SlashMode.Forward));
            
            // A file is never replaced by a directory here, although a file source may replace a
            // directory destination, which SyncInternal deletes.
            if (source.DirectoryExists() && dest.FileExists())
                throw new IOException("Sync() cannot overwrite non-directory " + dest.InQuotes(SlashMode.Forward) + " with directory " + source.InQuotes(SlashMode.Forward));

            // The flag is needed only as a ref argument; its value is not read at the top level.
            var anythingSynchronized = false;
            return SyncInternal(source, dest, sourceFilter, ignoreFilter, ref anythingSynchronized).ToArray();
        }
        
        /// <summary>
        /// Synchronizes the contents of <paramref name="source"/> with <paramref name="dest"/> (or its contents).
        /// This is different than calling <see cref="Sync"/>, which would synchronize <paramref name="source"/> with
        /// <paramref name="dest"/>: if the destination already exists with a different name it will be removed first.
        /// </summary>
        public static SyncResult[] SyncContents(
            this NPath source, 
            NPath dest,
            SourceFilter sourceFilter = null,
            IgnoreFilter ignoreFilter = null)
        {
            if (source.IsRelative)
                throw new ArgumentException("You are attempting an operation on a Path that requires an absolute path, but the path is relative " + source.InQuotes(SlashMode.Forward));
            // Unlike Sync, no source file name is appended, so dest itself becomes the mirror of
            // source.
            if (dest.IsRelative)
                dest = source.Parent.Combine(dest);
            
            if (!source.Exists())
                throw new ArgumentException("Sync() called for path that doesn't exist " + source.InQuotes(SlashMode.Forward));

            // Contents can only be taken from a directory, so a file source is rejected.
            if (source.FileExists())
                throw new ArgumentException("Sync() cannot synchronize directory contents of a file " + source.InQuotes(SlashMode.Forward));
            
            if (dest.FileExists())
                throw new IOException("Sync() cannot overwrite non-directory " + dest.InQuotes(SlashMode.Forward) + " with directory " + source.InQuotes(SlashMode.Forward));

            var anythingSynchronized = false;
            return SyncInternal(source, dest, sourceFilter, ignoreFilter, ref anythingSynchronized).ToArray();
        }
        
        /// <summary>
        /// Recursive worker. It returns the destination's own result first, followed by the results
        /// for everything below it, and it sets anythingSynchronized when this item or anything
        /// beneath it changed. When neither side exists it returns nothing.
        /// </summary>
        static IEnumerable<SyncResult> SyncInternal(
            NPath source, 
            NPath dest, 
            SourceFilter sourceFilter,
            IgnoreFilter ignoreFilter,
            ref bool anythingSynchronized)
        {
            // The defaults ignore nothing and accept every source item.
            ignoreFilter ??= (_, __) => false;
            
            sourceFilter ??= _ => true;

            // An ignored pair is neither touched nor recursed into, and it does not set the
            // caller's flag.
            if (ignoreFilter(source, dest))
            {
                return new[] { new SyncResult { Path = dest, Action = SyncAction.Ignored } };
            }
            
            var action = SyncAction.UpToDate;
            var recursiveResult = Array.Empty<SyncResult>();
            
            if (source.DirectoryExists() && sourceFilter(source))
            {
                // A file sitting where the directory belongs is deleted so the directory can be
                // created in its place.
                if (dest.Exists() && !dest.DirectoryExists())
                    dest.Delete(DeleteMode.Normal);
                if (!dest.DirectoryExists())
                {
                    dest.CreateDirectory();
                    action = SyncAction.Synchronized;
                }
                
                // synchronize directory
                var anythingRecursivelySynchronized = false;
                recursiveResult = 
                    source.Contents(false).Select(p => p.RelativeTo(source))
                        .Concat(dest.Contents(false).Select(p => p.RelativeTo(dest)))
                        .Distinct()
                        .SelectMany(p => SyncInternal(source.Combine(p), dest.Combine(p), sourceFilter, ignoreFilter, ref anythingRecursivelySynchronized))
                        .ToArray();
                // An existing directory is reported UpToDate unless something below it changed.
                action = anythingRecursivelySynchronized ? SyncAction.Synchronized : action;
            }
            else if (source.FileExists() && sourceFilter(source))
            {
                if (dest.Exists() && !dest.FileExists())
                {
                    // if the destination is directory, mark all of its contents as removed
                    if (dest.DirectoryExists())
                    {
                        // The contents are listed before deletion, because they cannot be
                        // enumerated afterwards.
                        recursiveResult = 
                            dest.Contents(true)
                                .Select(p => new SyncResult
                                {
                                    Path = p,
                                    Action = SyncAction.Removed
                                })
                                .ToArray();
                    }
                    dest.Delete(DeleteMode.Normal);
                }
                
                // synchronize file
                if (!dest.FileExists() || !source.IsEqualGetLastWriteTimeUtc(dest) || source.FileSize() != dest.FileSize())
                {
                    source.Copy(dest);
                    // Copying the source's write time onto the destination lets the next run see
                    // the files as equal and skip the copy.
                    dest.SetLastWriteTimeUtc(source.GetLastWriteTimeUtc());
                    action = SyncAction.Synchronized;
                }
            }
            else
            {
                // The source does not exist or does not pass the filter.
                // In that case delete the destination item (both directories and files).
                if (dest.DirectoryExists())
                {
                    var anythingRecursivelyRemoved = false;
                    // Each child is recursed so that the ignore filter can still protect items
                    // below this directory.
                    recursiveResult = dest.Contents(false).Select(p => p.RelativeTo(dest))
                        .SelectMany(p => SyncInternal(source.Combine(p), dest.Combine(p), sourceFilter, ignoreFilter, ref anythingRecursivelyRemoved))
                        .ToArray();
                    // recursiveResult holds results from all depths, so an ignored item anywhere
                    // below keeps this directory. The directory is then reported Synchronized if
                    // something else was removed, and UpToDate otherwise.
                    if (recursiveResult.Any(r => r.Action == SyncAction.Ignored))
                        action = anythingRecursivelyRemoved ? SyncAction.Synchronized : SyncAction.UpToDate;
                    else
                    {
                        dest.Delete(DeleteMode.Normal);
                        action = SyncAction.Removed;
                    }
                }
                else if (dest.Exists())
                {
                    dest.Delete(DeleteMode.Normal);
                    action = SyncAction.Removed;
                }
                else
                {
                    // Nothing exists on either side, so no entry is produced at all.
                    return Array.Empty<SyncResult>();
                }
            }

            // The |= never resets the flag, so one change among siblings is enough for the parent
            // to report Synchronized.
            anythingSynchronized |= action != SyncAction.UpToDate && action != SyncAction.Ignored;
            return new[] { new SyncResult { Path = dest, Action = action } }.Concat(recursiveResult);
        }

        /// <summary>
        /// FileInfo.Length gives the size in bytes; it throws if the file is missing.
        /// </summary>
        public static long FileSize(this NPath source) => new FileInfo(source.ToString()!).Length;
        
        
        /// <summary>
        /// On Windows, or when the path does not exist, nothing is done; the input path is returned
        /// either way.
        /// </summary>
        public static NPath EnsureExecutableIfExists(this NPath path)
        {
            if (OperatingSystem.IsWindows() || !path.Exists())
                return path;

            PramShell.Execute("chmod", "+x", path.ToString()!);
            return path;
        }
        
        /// <summary>
        /// With recursive set and nested false, only the topmost matches are returned: matching
        /// children are kept without descending into them, and the search continues only inside
        /// non-matching children. For filter "bin" and a/bin/x/bin, only a/bin is returned.
        /// </summary>
        public static IEnumerable<NPath> Directories(this NPath path, string filter, bool recursive, bool nested)
        {
            if (nested || !recursive)
                return path.Directories(filter, recursive);

            var result = path.Directories(filter);
            return result.Concat(path.Directories().Where(p => !result.Contains(p)).SelectMany(p => p.Directories(filter, true, false)));
        }

        /// <summary>
        /// Works like the filter overload, but matches a directory's FileName exactly against any
        /// entry in the name array.
        /// </summary>
        public static IEnumerable<NPath> DirectoriesByName(this NPath path, string[] name, bool recursive, bool nested)
        {
            if (nested || !recursive)
                return path.Directories(recursive).Where(directory => name.Contains(directory.FileName));
            
            return path.Directories().SelectMany(
                d => name.Contains(d.FileName) ? d.AsEnumerable() : d.DirectoriesByName(name, true, false));
        }
        
        /// <summary>
        /// A directory with no subdirectories yields itself; otherwise its leaf descendants are
        /// collected depth-first.
        /// </summary>
        public static IEnumerable<NPath> LeafDirectories(this NPath path)
        {
            var directories = path.Directories();
            if (!directories.Any())
                return path.AsEnumerable();
            return directories.SelectMany(LeafDirectories);
        }
        
        /// <summary>
        /// One tick is 100ns, so dividing by 10 compares at microsecond precision: 1234567 and
        /// 1234569 ticks both become 123456 and count as equal.
        /// </summary>
        public static bool IsEqualGetLastWriteTimeUtc(this NPath path1, NPath path2) =>
            (path1.GetLastWriteTimeUtc().Ticks / 10 == path2.GetLastWriteTimeUtc().Ticks / 10);
        
        private static bool IsSlash(char c) => c == '/' || c == '\\';

        public static NPath WithoutInvalidCharacters(this NPath path, char replacementChar)
        {
            // The double quote is added to the platform's invalid file-name characters.
            var invalidChars = Path.GetInvalidFileNameChars().Concat("\"").ToArray();
            
            // An invalid replacement would leave the result invalid, so it is rejected.
            if (invalidChars.Contains(replacementChar))
                throw new ArgumentException(
                    $"Replacement character '{replacementChar}' is itself an invalid file name character",
                    nameof(replacementChar));

            var pathText = path.ToString()!;
            var stringBuilder = new StringBuilder(pathText.Length);
            for (int i = 0; i < pathText.Length; ++i)
            {
                // Separators pass through unchanged, because GetInvalidFileNameChars includes the
                // directory separator.
                if (!IsSlash(pathText[i]))
                {
                    // keep "C:"
                    if (i == 1 && pathText[i] == ':')
                    {
                        stringBuilder.Append(pathText[i]);
                        continue;
                    }

                    if (invalidChars.Contains(pathText[i]))
                    {
                        stringBuilder.Append(replacementChar);
                        continue;
                    }
                }

                stringBuilder.Append(pathText[i]);
            }

            return new NPath(stringBuilder.ToString());
        }
        
        /// <summary>
        /// Forward slashes are used unless another SlashMode is given.
        /// </summary>
        public static string InSingleQuotes(this NPath self, SlashMode slashMode = SlashMode.Forward) =>
            "'" + self.ToString(slashMode) + "'";
        
        public static IEnumerable<string> InSingleQuotes(this IEnumerable<NPath> self, SlashMode slashMode = SlashMode.Forward) =>
            self.Select(p => p.InSingleQuotes(slashMode));
    }
}
