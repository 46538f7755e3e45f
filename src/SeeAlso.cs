/*
 * Fixed "See also" lines used in help output, each pointing to a related pram command with a short
 * purpose.
 */
namespace Pram {
    static class SeeAlso {
        public static readonly string Title                 = "See also:";
        /// <summary>
        /// Entries start with two spaces and pad the command name so their dashes line up; the two
        /// file-pull lines use a wider pad than the two provider lines.
        /// </summary>
        public static readonly string ProviderList          = $"  pram provider-list   - for a list of available providers";
        public static readonly string ProviderInfo          = $"  pram provider-info   - for more information about a specific provider";
        public static readonly string EnvFilePull           = $"  pram env-file-pull        - to pull a file with an absolute path from a specified environment";
        public static readonly string AppFilePull           = $"  pram app-file-pull        - to pull a file with from a specified application";
    }
}
