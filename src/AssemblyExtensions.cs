/*
 * Reflection helpers that find attributes on an assembly's types and copy embedded resources to
 * streams or files, skipping file extraction when the target is already current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NiceIO;

namespace Pram
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The TAttribute instances on the assembly's types that derive from TBase.
        /// </summary>
        public static IEnumerable<TAttribute> FindAllAttributeInstancesIn<TAttribute, TBase>(this Assembly assembly) where TAttribute : Attribute =>
            assembly.GetTypes().Where(t => typeof(TBase).IsAssignableFrom(t)).SelectMany(t => t.GetCustomAttributes<TAttribute>(false));

        public static void ExtractResource(this Assembly assembly, string resource, Stream stream)
        {
            using var resStream = assembly.GetManifestResourceStream(resource);
            if (resStream == null)
                throw new FileNotFoundException($"{resource} not found in {assembly.FullName}");

            resStream.CopyTo(stream);
        }

        public static bool ExtractResourceIfNeeded(this Assembly assembly, string resource, NPath file)
        {
            // The check and the write run under a lock on the assembly object, and the write also
            // runs inside a file lock named after the target.
            lock (assembly)
            {
                var assemblyFile = new NPath(assembly.Location);
                if (assemblyFile.IsEqualGetLastWriteTimeUtc(file))
                    return false;

                using var _ = new LockFile($"{file}.resource-lock");

                // FileMode.Create truncates any existing file before the resource is copied in.
                using (var stream = new FileStream(file.ToString(SlashMode.Native), FileMode.Create))
                    assembly.ExtractResource(resource, stream);

                // Stamping the file with the assembly's write time lets the check above skip
                // extraction on later calls until the assembly file changes.
                file.SetLastWriteTimeUtc(assemblyFile.GetLastWriteTimeUtc());
                return true;
            }
        }
    }
}
