/*
 * Reads an embedded manifest resource from an assembly as a string, throwing an ArgumentException
 * that names the resource and the assembly location if it is missing.
 */
using System;
using System.IO;
using System.Reflection;
using NiceIO;

namespace Pram
{
    public static class ResourceHelper
    {
        public static string ReadTextFromResource(Assembly assembly, string resourceId)
        {
            using var resource = assembly.GetManifestResourceStream(resourceId);

            if (resource == null)
            {
                throw new ArgumentException($"Unable to find resource {resourceId} in {assembly.Location}");
            }

            using var reader = new StreamReader(resource);
            return reader.ReadToEnd();
        }
    }
}
