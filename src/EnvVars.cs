/*
 * Help descriptors for the environment variables the tool reads. They reuse the variable names
 * that Log, Profile and Provider already define.
 */
namespace Pram {
    static class EnvVars {
        public static readonly PramCommandEnvVar LogLevel  = new PramCommandEnvVar(Log.DefaultLogLevelEnvVar, "Set the default log level. Can be any of\n* Error\n* Info\n* Verbose\n* VeryVerbose");
        public static readonly PramCommandEnvVar Trace     = new PramCommandEnvVar(Profile.DefaultTraceEnvVar, "Turn tracing on by default.");
        /// <summary>
        /// Name and description both come from Provider's own descriptor, so the help matches what
        /// Provider reads.
        /// </summary>
        public static readonly PramCommandEnvVar PramDirectory = new PramCommandEnvVar(Provider.PramDirectoryEnvVar.Name,
            Provider.PramDirectoryEnvVar.Description);
    }
}
