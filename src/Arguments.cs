/*
 * Static argument descriptors that the command-line layer reuses across commands, each pairing a
 * display name with help text. Several come in required and optional pairs that share the same
 * name and text, such as Provider and OptionalProvider. Keeping them in one place means commands
 * that take the same input show identical help.
 */
namespace Pram {
    static class Arguments {
        /// <summary>
        /// The trailing boolean is the only difference from OptionalProvider; true here and false
        /// there, matching the required and optional naming.
        /// </summary>
        public static readonly PramCommandArgument Provider =
            new PramCommandArgument("provider", "Environment provider. Usually a platform or protocol name.", true);
        public static readonly PramCommandArgument OptionalProvider =
            new PramCommandArgument("provider", "Environment provider. Usually a platform or protocol name.", false);
        
        public static readonly PramCommandArgument OptionalApplicationId =
            new PramCommandArgument( "application id",
                @"Unique application identifier.
If no application id was provided, the app-id command is run internally to determine it from the application path.
   
Common notations for application ids:
folder with exe - appname:path/within/app/to/exe
bundle id       - com.company.appname

See also: app-id",
                false);
        
        /// <summary>
        /// Help text states the rule: an argument that names an existing file or directory is
        /// treated as a path and run through app-id, and anything else is taken as an id as-is.
        /// </summary>
        public static readonly PramCommandArgument ApplicationIdOrLocalPath =
            new PramCommandArgument( "application id or path",
                @"Unique application identifier or application path on disk. If the argument does not point to an existing file or directory, it is assumed to be an application id.
Otherwise, the app-id command is run internally to determine an application id from the application path.

Common notations for application ids:
folder with exe - appname:path/within/app/to/exe
bundle id       - com.company.appname

See also: app-id",
                true);

        public static readonly PramCommandArgument Command =
            new PramCommandArgument("command", "Command to invoke.", true);
        
        /// <summary>
        /// A multi-argument descriptor, so it can take several values rather than one, and it is
        /// optional.
        /// </summary>
        public static readonly PramCommandMultiArgument OptionalCommandArgs =
            new PramCommandMultiArgument("args", "Command arguments.", false);
        
        public static readonly PramCommandArgument ApplicationPath =
            new PramCommandArgument("application path",
                "Application path, file or directory. Should match a format supported by the selected provider. Use provider-info to list formats supported by a specific provider.", true);

        /// <summary>
        /// Takes no required flag, unlike the other descriptors, and uses its own argument type.
        /// </summary>
        public static readonly PramCommandArgumentsAfterDoubleHyphen OptionalLaunchArgs =
            new PramCommandArgumentsAfterDoubleHyphen("args", "Application launch arguments. Translates into whatever is the closest match to command line arguments depending on the target environment.");
        
        /// <summary>
        /// Required and optional source-path variants share name and help text and differ only in
        /// the final flag.
        /// </summary>
        public static readonly PramCommandArgument EnvironmentSourcePath =
            new PramCommandArgument("environment source path", "Source path on the specified environment.", true);
        public static readonly PramCommandArgument OptionalEnvironmentSourcePath =
            new PramCommandArgument("environment source path", "Source path on the specified environment.", false);
        public static readonly PramCommandArgument HostDestinationPath =
            new PramCommandArgument("host destination path", "Destination path on the local machine.", true);

        
    }
}
