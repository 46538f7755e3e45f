/*
 * Finds plug-in types that implement T, are not abstract and have a public parameterless
 * constructor, and creates one instance of each. AllAssemblies is rebuilt on every enumeration, so
 * folders are rescanned and Assembly.LoadFrom runs again each time. Pram's own assembly comes
 * first, and repeated directories and assemblies are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NiceIO;

namespace Pram
{
    /// <summary>
    /// Finds provider plug-ins: pram.dll itself, and each Pram.*.dll in a Pram.* folder beside
    /// pram.dll or in one of the additional search paths.
    /// </summary>
    public static class PramDynamicLoader
    {
        /// <summary>
        /// Paths added here count only for later enumerations. Relative ones are made absolute
        /// against the current directory at that time.
        /// </summary>
        public static List<NPath> AdditionalSearchPaths { get; } = new List<NPath>();

        static IEnumerable<Assembly> AllAssemblies =>
            AdditionalSearchPaths.Select(p => p.MakeAbsolute())
                .Prepend(new NPath(Path.GetDirectoryName(typeof(PramDynamicLoader).Assembly.Location)))
                .Distinct()
                .SelectMany(directory => directory.Directories("Pram.*"))
                .SelectMany(folder => folder.Files("Pram.*.dll", false))
                .Select(dll => Assembly.LoadFrom(dll.ToString()))
                .Prepend(typeof(PramDynamicLoader).Assembly)
                .Distinct();

        public static IEnumerable<Type> FindInstanceableTypesInAllAssemblies<T>() =>
            AllAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);

        public static IEnumerable<T> FindAndCreateInstanceOfEachInAllAssemblies<T>() =>
            FindInstanceableTypesInAllAssemblies<T>().Select(t => (T)Activator.CreateInstance(t));
    }
}
