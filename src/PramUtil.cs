using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NiceIO;
#pragma warning disable 1591
namespace Pram
{
    public static class PramUtil
    {
        /// <summary>
        /// Returns the base64 encoded SHA256 hash of the specified string value with all slashes replaced by underscores.
        /// </summary>
        public static string Hash(string value) => Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("/", "_");
        /// <summary>
        /// Returns the first <see cref="maxLength"/> chars of the SHA256 hash of the specified string value with all
        /// slashes replaced by underscores.
        /// </summary>
        public static string Hash(string value, int maxLength) => Hash(value).Substring(0, maxLength);

        static readonly Lazy<NPath> _pramDirectory = new Lazy<NPath>(() =>
        {
            NPath customPramDir = Provider.PramDirectoryEnvVar.PathValue;
            // The environment variable overrides the temp-folder default. The folder is created
            // once, on first access.
            return (customPramDir?.MakeAbsolute() ?? NPath.SystemTemp.Combine("Contoso.Pram")).EnsureDirectoryExists();
        });
        public static NPath HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        
        /// <summary>
        /// Returns /tmp/Contoso.Pram
        /// </summary>
        public static NPath PramDirectory => _pramDirectory.Value;
        
        /// <summary>
        /// Returns /tmp/Contoso.Pram/<type>
        /// </summary>
        public static NPath PramDirectoryFromType(Type type) => PramDirectory.Combine(type.Name ?? "");

        public static class Windows
        {
            public static NPath ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            public static NPath ProgramFilesX86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            public static NPath ProgramFile(NPath programFilesRelativePath)
            {
                NPath[] programFilesDirs = { ProgramFiles, ProgramFilesX86 };
                foreach (var file in programFilesDirs.Select(programFilesDir => programFilesDir.Combine(programFilesRelativePath)))
                {
                    if (file.Exists())
                        return file;
                }
                return null;
            }
        }
    }
}
