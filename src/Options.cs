/*
 * Declares the global command-line options, their help text, and for action options the callback
 * run when the option is parsed. The logging options form a conflict group. Each conflict list is
 * returned by a lambda because static readonly fields start up in order: when Quiet is built,
 * Verbose is still null, and a lambda reads it only later, once the option is parsed. The numeric
 * argument appears to cap how often an option may be given, since the one option passed
 * int.MaxValue is commented as repeatable.
 */
using NiceIO;

namespace Pram {
    static class Options {
        /// <summary>
        /// The callback ignores its value and sets the level to Error. Quiet lists Trace as a
        /// conflict, and Trace lists only Quiet.
        /// </summary>
        public static readonly PramActionOption<bool> Quiet = new PramActionOption<bool>(
            "q|quiet",
            "Silence most pram messages. Only disruptive errors are logged.",
            value => Log.Level = LogLevel.Error,
            1,
            () => new PramOption[] {Verbose, VeryVerbose, Trace}
        );

        public static readonly PramActionOption<bool> Verbose = new PramActionOption<bool>(
            "v|verbose",
            "Log all shell commands and some additional data.",
            _ => Log.Level = LogLevel.Verbose,
            1,
            () => new PramOption[] {Quiet, VeryVerbose}
        );

        /// <summary>
        /// Declared after Verbose, which references it, so Verbose's conflict list must stay
        /// deferred.
        /// </summary>
        public static readonly PramActionOption<bool> VeryVerbose = new PramActionOption<bool>(
            "very-verbose",
            "Log detailed information on all operations.",
            _ => Log.Level = LogLevel.VeryVerbose,
            1,
            () => new PramOption[] {Quiet, Verbose}
        );

        public static readonly PramActionOption<bool> Trace = new PramActionOption<bool>(
            "trace",
            "Enable tracing and log profiling data. Implies verbose logging.",
            _ => {
                // Only raises the level, so a VeryVerbose level already set is kept rather than
                // lowered to Verbose.
                if (Log.Level < LogLevel.Verbose)
                    Log.Level = LogLevel.Verbose;
                Profile.LogTrace = true;
            },
            1,
            () => new PramOption[] {Quiet}
        );

        public static readonly PramOption<string> ChromeTrace = new PramOption<string>(
            "chrome-trace=",
            "Write chrome trace data to file. This option has no dependency on other trace or log options."
        );

        public static readonly PramOption<string> ChromeTraceEvents = new PramOption<string>(
            "chrome-trace-events=",
            "Write chrome trace events data to file. This option has no dependency on other trace or log options."
        );
        
        /// <summary>
        /// Declared with the base option type but built as an action option. A directory that does
        /// not exist only prints a yellow warning on stderr and is skipped, so parsing goes on.
        /// </summary>
        public static readonly PramOption<string> AssemblyLoadPath = new PramActionOption<string>(
            "l|provider-load-path=",
            "Provider load path. Directories passed in with this option will be scanned for Pram.* folders containing Pram.*.dll files.",
            path => {
                if (new NPath(path).DirectoryExists()) {
                    PramDynamicLoader.AdditionalSearchPaths.Add(path);
                } else {
                    System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                    System.Console.Error.WriteLine("Warning! provider-load-path '" + path + "' is not a directory");
                    System.Console.ResetColor();
                }
            },
            int.MaxValue // Option can be repeated.
        );

        /// <summary>
        /// The help text presents this as a hint only, with no promise that a retail setup can be
        /// provided.
        /// </summary>
        public static readonly PramOption<DeploymentSchemeHint> DeploymentSchemeHint = new PramOption<DeploymentSchemeHint>(
            "d|deployment-scheme=",
            @"Application deployment scheme, this can be any of

default - This is as the name indicates the default mode. In most cases this means the application will be pushed to the target environment in development mode.

retail - Application will have a setup that is as close to retail as possible.

Note: Deployment scheme is just a hint, there is no guarantee an application can be hosted or installed in retail mode."
        );
        
        public static readonly PramOption<bool> WaitForStartup = new PramOption<bool>(
            "w|wait-for-startup",
            @"Wait for application to start before exiting.
Note: If an application is short lived pram may never detect the application in a running state and flag start as failed."
        );

        /// <summary>
        /// Not specifying it means waiting with no limit, as the help text states.
        /// </summary>
        public static readonly PramOption<double> StartAttachedWaitTimeout = new PramOption<double>(
            "w|wait-timeout=",
            "Time to wait for application to finish. If not specified pram waits indefinitely."
        );

        public static readonly PramOption<bool> Brief = new PramOption<bool>(
            "b|brief",
            "Brief output, will silence any custom.* properties."
        );

        /// <summary>
        /// The help text says this cannot be combined with the architecture option.
        /// </summary>
        public static readonly PramOption<string> EnvironmentId = new PramOption<string>(
            "e|environment=",
            @"Unique id of target environment. Often an ip address or a serial number. If this argument is not supplied, the default environment is used.
This argument cannot be used with architecture argument.
 local               (host environment)
 10.46.32.23:5555    (android ip address)
 cf10f398c5e478da5afe4d33c08f5399838fa452 (ipad serial number)"
        );
        
        public static readonly PramOption<string> Architecture = new PramOption<string>(
            "a|arch=",
            @"Pick target environment by specified supported CPU architecture. This argument cannot be used with environment argument.
See also: pram env-props"
        );

        /// <summary>
        /// Parsing only creates the LockFile and stores it on CLI. Its help text describes waiting
        /// for the lock, overwriting the file with the process id, leaving the file behind after
        /// exit, and not counting the wait toward timeouts.
        /// </summary>
        public static readonly PramOption<string> AcquireLockFile = new PramActionOption<string>(
            "acquire-lock-file=",
            @"Path to a lock file to be acquired for the length of the operation.
If specified, will delay starting the operation until the lock is successfully acquired.
The lock file will be overwritten with Pram's process id. The file is created if it does not exist yet and will not be deleted upon exit.
Note that this does not count towards any timeouts.",
            path => { CLI.AcquiredLockFile = new LockFile(path); }
        );
    }
}
