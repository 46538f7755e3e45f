/*
 * Runs the pram command line: Main builds a CommandSet of help text, commands, global options and
 * environment-variable entries, runs it on the arguments, and turns the result or a thrown pram
 * exception into the process exit code. Most commands resolve a provider by name through
 * ProviderFrom, then an environment id and an environment or application controller through the
 * helpers at the end of the class. Main's finally block runs after every command, including failed
 * ones. It kills processes still left in the process group, writes the requested chrome trace
 * files and disposes the acquired lock file. LogLevelOptionName and AssemblyLoadPathArguments turn
 * the current settings back into command-line arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;

namespace Pram
{
    public static class CLI
    {
        /// <summary>
        /// Lock file held for the run; the setter is internal and Main's finally block disposes it
        /// through a null-conditional call, so it may stay unset.
        /// </summary>
        public static LockFile AcquiredLockFile { get; internal set; }

        /// <summary>
        /// Maps a log level to the flag that selects it. Info is the default level, so it maps to
        /// an empty string that callers have to skip. Any other level throws.
        /// </summary>
        public static string LogLevelOptionName(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error: return "--quiet";
                case LogLevel.Info: return "";
                case LogLevel.Verbose: return "--verbose";
                case LogLevel.VeryVerbose: return "--very-verbose";
                default: throw new Exception($"Unsupported log level '{level}'");
            }
        }

        /// <summary>
        /// Lazily yields one option/value pair per additional search path, using the last name of
        /// the AssemblyLoadPath option with a "--" prefix and the path made absolute; two search
        /// paths give four strings and none give an empty sequence.
        /// </summary>
        public static IEnumerable<string> AssemblyLoadPathArguments()
        {
            foreach (var path in PramDynamicLoader.AdditionalSearchPaths)
            {
                yield return $"--{Options.AssemblyLoadPath.Names.Last()}";
                yield return path.MakeAbsolute().ToString();
            }
        }

        /// <summary>
        /// Writes one simplified-Yaml "key: value" line with the Yaml-converted key left-aligned
        /// and padded to 20 columns, so a key of 7 characters is followed by 13 spaces before the
        /// colon.
        /// </summary>
        private static void WriteOutputLine(string key, string value) => WriteOutputLine($"{key.ToYaml(),-20}: {value.ToYaml()}");

        /// <summary>
        /// Appends "\n" explicitly instead of using WriteLine, so the line ending is the same on
        /// every platform.
        /// </summary>
        private static void WriteOutputLine(string line) => Console.Out.Write(line + "\n");


        /// <summary>
        /// Wraps free text at 80 columns and writes each wrapped line separately.
        /// </summary>
        private static void WriteConsoleText(string text)
        {
            foreach (var line in text.WrappedLines(80))
            {
               WriteOutputLine(line);
            }
        }

        /// <summary>
        /// Returns 0 on success, 1 for option errors, 2 for other PramException failures, or the
        /// exit code a command returns, such as app-start-attached passing on the application's
        /// code.
        /// </summary>
        static int Main(string[] commandlineArguments)
        {
            // Taken before any command runs; only the chrome-trace-events file uses this offset,
            // while the plain chrome trace file is written with a zero offset.
            var chromeTraceAlign = ChromeTrace.GetTimeOffsetAlignedToTundra();
        
            // Obtained before any command starts processes, so the finally block can find what the
            // command left running in this group.
            var processGroup = ProcessGroup.GetOrCreate();
            // Local captured by the detached-process-posix lambda, which clears it so the finally
            // block skips the leak check for that command.
            var processGroupLeakDetectionEnabled = true;
            // Entries are listed in help order: plain strings such as "Commands:" and "" act as
            // section headings and spacing, followed by the commands, options and
            // environment-variable entries of each section.
            var commandSet = new CommandSet(
                "pram.dll")
            {
                "",
                "Usage: dotnet pram.dll [OPTIONS] <command> [CMD_OPTIONS]",
                "",
                "Commands:",
                new HelpCommand(),
                new Command("help <command>", "Show more information about a specific command"),
                new PramCommand("version", "Print version of pram and it's components")
                {
                    Run = _ =>
                    {
                        // Lists the executing assembly first, then the provider assemblies ordered
                        // by provider name; Distinct drops an assembly shared by several providers
                        // or equal to the executing one. Each line is the assembly name padded to
                        // 30 columns plus its revision.txt resource in brackets.
                        foreach (var a in AllProviders
                            .OrderBy(p => p.Name)
                            .Select(p => p.GetType().Assembly)
                            .Prepend(Assembly.GetExecutingAssembly())
                            .Distinct()
                            .SelectSkipExceptions(d => $"{d.GetName().Name,-30} [{ResourceHelper.ReadTextFromResource(d, "revision.txt")}]"))
                        {
                            WriteOutputLine(a);
                        }

                        return 0;
                    }
                },
                new PramCommand("credits", "Print version and scroll credits")
                {
                    Run = _ => Credits.DisplayCredits()
                },
                "",
                "Provider:",
                new PramCommand("provider-list", "Print a list of available providers. In simplified Yaml format.\n<provider>: <provider description>")
                {
                    Run = _ =>
                    {
                        // One "name: blurb" line per loaded provider; when no provider loads,
                        // AllProviders logs an error and this prints nothing but still returns 0.
                        foreach (var provider in AllProviders)
                        {
                            WriteOutputLine(provider.Name, provider.Blurb);
                        }
                        return 0;
                    }
                },
                new PramCommand("provider-info", Arguments.Provider, "Print information about a provider. Such as \n* Host tool dependencies\n* Environment id formats\n* Command line argument translations\n* Alias names\n* Affecting environment variables")
                {
                    Options = { SeeAlso.Title, SeeAlso.ProviderList, "" },
                    Run = _ =>
                    {
                        // An unknown name makes ProviderFrom throw a PramException, which Main
                        // turns into exit code 2.
                        var provider = ProviderFrom(Arguments.Provider.Value);
                        WriteConsoleText("\n" + provider.Description + "\n");

                       
                        WriteOutputLine("### Alias names");
                        WriteOutputLine("-------------------------------------------------------------------------------");
                        // Each alias becomes a "* alias" line; the joined text gets a blank line
                        // after it before wrapping.
                        WriteConsoleText($"{provider.NameAliases.Select(name => $"* {name}").SeparateWith("\n")}\n\n");

                        WriteOutputLine("### Environment variables");
                        WriteOutputLine("-------------------------------------------------------------------------------");
                        // Variable names are padded to 22 columns so that their descriptions line
                        // up.
                        WriteConsoleText($"{provider.EnvironmentVariables.Select(envVar => $"* {envVar.Name,-22}: {envVar.Description}").SeparateWith("\n")}\n\n");

                        return 0;
                    }
                },
                new PramCommand("provider-specific-command", Arguments.Provider, Arguments.Command, Arguments.OptionalCommandArgs, "Provider specific command. This can be for debugging, an internal command of Pram or a provider command that doesn't fit the normal command set.") 
                {
                    Options = { SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ => ProviderFrom(Arguments.Provider.Value).ProviderSpecificCommand(Arguments.Command.Value, Arguments.OptionalCommandArgs.Values)
                },
                "",
                "Environment:",
                new PramCommand("env-detect", Arguments.OptionalProvider, "Print a list of detected environments. In simplified Yaml format.\n<provider>: <environment id>")
                {
                    Options = { SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        // With a provider argument only that provider is queried; otherwise every
                        // loaded provider is queried.
                        var providers = Arguments.OptionalProvider.IsSet
                            ? new[] { ProviderFrom(Arguments.OptionalProvider.Value) }
                            : AllProviders;

                        // Each provider's detection runs inside its own named Profile.Section and
                        // prints one "provider: environment id" line per detected environment, so
                        // a provider with no environments prints nothing.
                        providers.ForEachLongRunning(provider =>
                        {
                            Profile.Section($"{provider.Name} detect", () =>
                            {
                                foreach (var environmentId in provider.Detect())
                                {
                                    WriteOutputLine(provider.Name, environmentId.ToString());
                                }
                            });
                        });
                        
                        
                        return 0;
                    }
                },
                new PramCommand("env-default", Arguments.OptionalProvider, "Prints the default environment. In simplified Yaml format.\n<provider>: <environment id>")
                {
                    Options = { SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        var providers = Arguments.OptionalProvider.IsSet
                            ? new[] { ProviderFrom(Arguments.OptionalProvider.Value) }
                            : AllProviders;
                        
                        
                        providers.ForEachLongRunning(provider =>
                        {
                            Profile.Section($"{provider.Name} env-default", () =>
                            {
                                var environmentId = provider.GetDefault();
                                // A provider with no default is skipped silently here, unlike
                                // EnvironmentIdFrom, which throws in that case.
                                if (environmentId != null)
                                    WriteOutputLine(provider.Name, environmentId.ToString());
                            });
                        });
                        return 0;
                    }
                },
                new PramCommand("env-props", Arguments.Provider, "Print a list of environment properties. In simplified Yaml format.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, Options.Brief, "", Description.Properties, "", SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        // At most one of environment id and architecture may be given;
                        // EnvironmentIdFrom throws when both are set and falls back to the
                        // provider default when neither is.
                        var environment = EnvironmentControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value);
                        // The if below is the whole body of the foreach; with --brief set,
                        // properties implementing ICustomProperty are left out, and without it
                        // every property is printed.
                        foreach (var property in environment.GetProperties())
                        if (!Options.Brief.Value || !(property is ICustomProperty))
                        {
                            WriteOutputLine(property.ToString());
                        }
                        return 0;
                    }
                },
                new PramCommand("env-file-pull", Arguments.Provider, Arguments.EnvironmentSourcePath, Arguments.HostDestinationPath, "Copies a file from the environment to a local path on the current host. Source path must be absolute. Some Provider may have special rules regarding the exact meaning or format of the source path, check the respective provider info.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, Options.Brief, "", SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, SeeAlso.AppFilePull, "" },
                    Run = _ =>
                    {
                        var environment = EnvironmentControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value);
                        // Source and destination strings are passed on as given; the help text
                        // expects an absolute source path.
                        environment.PullFile(Arguments.EnvironmentSourcePath.Value, Arguments.HostDestinationPath.Value);
                        return 0;
                    }
                },
                "",
                "Application:",
                new PramCommand("app-id", Arguments.Provider, Arguments.ApplicationPath, "Tries to detect the application id for an application file or directory on disk and prints result to stdout if successful. Application format should be supported by the selected provider. Use provider-info to list formats supported by a specific provider.")
                {
                    Run = _ =>
                    {
                        // Prints the bare detected id with Console.WriteLine, not as a Yaml
                        // key/value line.
                        Console.Out.WriteLine(ProviderFrom(Arguments.Provider.Value).DetectApplicationId(Arguments.ApplicationPath.Value));
                        return 0;
                    }
                },
                new PramCommand("app-deploy", Arguments.Provider, Arguments.OptionalApplicationId, Arguments.ApplicationPath, "Deploy application based on data in application path. Waits until any ongoing pram deployment to the same environment is finished.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, Options.DeploymentSchemeHint, SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        var provider = ProviderFrom(Arguments.Provider.Value);
                        // An explicit application id wins; only when it is absent is the id
                        // detected from the application path.
                        var applicationId = Arguments.OptionalApplicationId.Value ??
                                            Profile.Section($"Detect application id from path {Arguments.ApplicationPath.Value.InQuotes()}", () => provider.DetectApplicationId(Arguments.ApplicationPath.Value));
                        // Unlike ApplicationControllerFrom, the path is used for detection only
                        // when no id was given, and there is no check whether it exists; the
                        // environment is resolved by the same EnvironmentIdFrom rules.
                        var controller = Profile.Section($"Lookup environment & application controller with environmentIdDescriptor \"{Options.EnvironmentId.Value}\"  architecture \"{Options.Architecture.Value}\" and applicationId \"{applicationId}\"", () => provider.ApplicationControllerFor(EnvironmentIdFrom(provider, Options.EnvironmentId.Value, Options.Architecture.Value), applicationId));

                        // The same application path that supplied the id is what gets deployed,
                        // with the optional deployment scheme hint.
                        controller.Deploy(Arguments.ApplicationPath.Value, Options.DeploymentSchemeHint.Value);
                        
                        return 0;
                    }
                },
                new PramCommand("app-start-detached", Arguments.Provider, Arguments.ApplicationIdOrLocalPath, Arguments.OptionalLaunchArgs, "Start an already deployed application. If application is already running the application is brought to front. Only pram deployed applications are guaranteed to work. By default this is an _async_ operation. Meaning the application may not yet be running when this command completes.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, Options.WaitForStartup, "", SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        // The last argument may be an id or a local path;
                        // ApplicationIdFromIdOrPath treats it as a path only when it exists on
                        // disk.
                        var controller = ApplicationControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value, Arguments.ApplicationIdOrLocalPath.Value);
                        controller.StartDetached(Options.WaitForStartup.Value, Arguments.OptionalLaunchArgs.Values);
                        return 0;
                    }
                },
                new PramCommand("app-start-attached", Arguments.Provider, Arguments.ApplicationIdOrLocalPath, Arguments.OptionalLaunchArgs, "Start an already deployed application. Fails if the application is already running. Only pram deployed applications are guaranteed to work. This is a _synchronous_ operation, meaning pram will not exit until the application exits. The application's output (for a platform-specific definition of \"output\") will be forwarded to stdout, and stderr if applicable. The exit code of pram will match the exit code of the application, unless pram itself has an error, in which case pram will exit with a nonzero code.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, Options.StartAttachedWaitTimeout, "", SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        var controller = ApplicationControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value, Arguments.ApplicationIdOrLocalPath.Value);

                        // The application's result becomes pram's exit code. Without a timeout
                        // option the wait for startup is infinite; otherwise the option value is
                        // read as seconds. Both console streams are handed to the controller for
                        // forwarding output.
                        return controller.StartAttached(
                            startupWaitTimeout: Options.StartAttachedWaitTimeout.IsSet
                                ? Timeout.FromSeconds(Options.StartAttachedWaitTimeout.Value)
                                : Timeout.Infinite,
                            standardOut: Console.OpenStandardOutput(),
                            standardError: Console.OpenStandardError(),
                            applicationArguments: Arguments.OptionalLaunchArgs.Values);
                    }
                },
                new PramCommand("app-kill", Arguments.Provider, Arguments.ApplicationIdOrLocalPath, "Forcibly quit a running application.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture },
                    Run = _ =>
                    {
                        // Resolves the controller the same way as the other app commands, then
                        // kills the application.
                        var controller = ApplicationControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value,
                            Arguments.ApplicationIdOrLocalPath.Value);
                        controller.Kill();
                        return 0;
                    }
                },
                new PramCommand("app-status", Arguments.Provider, Arguments.ApplicationIdOrLocalPath, "Prints running|<empty string> depending on the status of the application on the specified environment (default if none specified). Note that on some platforms multiple running applications may identify with the same application id. In the future additional status codes like 'deployed' may be added.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, "", SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, "" },
                    Run = _ =>
                    {
                        var controller = ApplicationControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value,
                            Arguments.ApplicationIdOrLocalPath.Value);
                        // Running prints "running" and jumps to the Unknown case to return 0;
                        // Unknown prints nothing. Any other status throws
                        // ArgumentOutOfRangeException, which is not a PramException, so neither
                        // catch handles it, but the finally block still runs.
                        switch (controller.GetStatus())
                        {
                            case ApplicationStatus.Running:
                                Console.WriteLine("running");
                                goto case ApplicationStatus.Unknown;
                            case ApplicationStatus.Unknown:
                                return 0;
                            default:
                                throw new ArgumentOutOfRangeException();
                                
                        }
                    }
                },
                new PramCommand("app-file-pull", Arguments.Provider, Arguments.ApplicationIdOrLocalPath, Arguments.OptionalEnvironmentSourcePath, Arguments.HostDestinationPath, "Copies a file from an application to a local path on the current host.\nIf no source path is specified, all application files are copied. Typically, this includes files from various locations that the application can write to, but does not include any previously deployed files.\nIf the source path is relative, this is forwarded to the `env-file-pull` command. Relative paths are relative to the application's document folder where applicable - the exact semantics are application format specific, for more information check the respective provider info.")
                {
                    Options = { Options.EnvironmentId, Options.Architecture, Options.Brief, "", SeeAlso.Title, SeeAlso.ProviderList, SeeAlso.ProviderInfo, SeeAlso.EnvFilePull, "" },
                    Run = _ =>
                    {
                        var controller = ApplicationControllerFrom(Arguments.Provider.Value, Options.EnvironmentId.Value, Options.Architecture.Value, Arguments.ApplicationIdOrLocalPath.Value);

                        // With a source path only that file is pulled; without one, all
                        // application files are copied to the destination.
                        if (Arguments.OptionalEnvironmentSourcePath.IsSet)
                        {
                            controller.PullFile(Arguments.OptionalEnvironmentSourcePath.Value, Arguments.HostDestinationPath.Value);
                        }
                        else
                        {
                            controller.PullAllApplicationFiles(Arguments.HostDestinationPath.Value);
                        }
                        
                        return 0;
                    }
                },
                "",
                "Options:",
                new ResponseFile(),
                Options.AssemblyLoadPath,
                Options.AcquireLockFile,
                Options.Quiet,
                Options.Verbose,
                Options.VeryVerbose,
                Options.Trace,
                Options.ChromeTrace,
                Options.ChromeTraceEvents,
                "",
                "Environment Variables:",
                EnvVars.LogLevel,
                EnvVars.Trace,
                EnvVars.PramDirectory,
                new PramCommand("detached-process-posix", Arguments.Command, Arguments.OptionalCommandArgs, "internal command to detach a process") {
                    Hidden = true,
                    Run = _ => {
                        // Clears the flag so the finally block does not kill processes this
                        // command leaves running in the group.
                        processGroupLeakDetectionEnabled = false;
                        // Runs the command under nohup with all three standard streams redirected
                        // and no shell, so the arguments are passed without shell interpretation.
                        var startInfo = new ProcessStartInfo {
                            UseShellExecute = false,
                            FileName = "nohup",
                            WindowStyle = ProcessWindowStyle.Hidden,
                            RedirectStandardInput = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                        };
                        // Command and arguments are joined into one list; an argument that is
                        // exactly "--" including its quote characters is passed on as a bare --,
                        // and all others are unchanged.
                        foreach (var arg in Arguments.Command.Value.AsEnumerable().Concat(Arguments.OptionalCommandArgs.Values).Select(arg => {
                            return arg == "\"--\"" ? "--" : arg;
                        })) {
                            // ArgumentList passes each argument separately, so no manual quoting
                            // or escaping is done.
                            startInfo.ArgumentList.Add(arg);
                        }
                        // The Process object is disposed when the lambda returns, after the exit
                        // code has been read.
                        using var process = new Process { StartInfo = startInfo };
                        process.Start();
                        // The command's output is read and dropped, so that it never blocks on a full pipe.
                        process.StandardOutput.BaseStream.CopyToAsync(System.IO.Stream.Null);
                        process.StandardError.BaseStream.CopyToAsync(System.IO.Stream.Null);
                        // harness expects PID to bee printed to stdout once ready & nohup exit sets exit code of pram
                        Console.WriteLine(process.Id);
                        // Blocks until nohup exits and returns its exit code as pram's own.
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }
            };

            // Returns whatever the selected command's Run returns.
            try
            {
                return commandSet.Run(commandlineArguments);
            }
            catch (PramOptionException)
            {
                // Option errors are not logged here and give exit code 1.
                return 1;
            }
            catch (PramException e)
            {
                // Only when the current level is below Info is the full command line logged,
                // before the error message itself.
                if (Log.Level < LogLevel.Info)
                {
                    Log.Text("Pram invocation failed: " + Environment.CommandLine, LogLevel.Info);
                }
                Log.Text(e.Message, LogLevel.Error);
                // The stack trace is logged only at the VeryVerbose level.
                Log.Text(e.StackTrace, LogLevel.VeryVerbose);
                // Exceptions that are not PramException derived are not caught here and leave Main
                // after the finally block runs.
                return 2;
            }
            finally
            {
                // Runs only when detached-process-posix has not cleared the flag.
                if (processGroupLeakDetectionEnabled)
                {
                    var processes = processGroup.GetProcessesInGroup().ToArray();
                    // The group includes pram itself, so one process means nothing was left
                    // behind; with more, each process other than the current one is logged with
                    // its pid and command line and then killed with a one-second timeout.
                    if (processes.Length > 1)
                    {
                        Log.Line("Pram unexpectedly started processes that are still running. Terminating the following processes:", LogLevel.Error);
                        foreach (var process in processes)
                        {
                            if (!process.IsCurrent)
                            {
                                Log.Line($"- pid: {process.Process.Id}, commandline: {process.CommandLine ?? "<unknown>"}", LogLevel.Error);
                                process.Kill(Timeout.FromSeconds(1));
                            }
                        }
                    }
                }

                // Written only when the option was given; a SystemException while writing is
                // logged as a warning and does not change the exit code.
                var chromeTraceLocation = Options.ChromeTrace.Value;
                if (chromeTraceLocation != null)
                {
                    Log.Line($"Writing chrome trace output to '{chromeTraceLocation}'", LogLevel.Info);
                    try
                    {
                        ChromeTrace.WriteChromeTraceFile(chromeTraceLocation, Profile.TraceEvents, TimeSpan.Zero);
                    } catch (SystemException e)
                    {
                        Log.Line($"Warning! Failed to create chrome-trace file at '{chromeTraceLocation}'", LogLevel.Error);
                        Log.Line(e.Message, LogLevel.Info);
                    }
                }

                // Same handling as the trace file above, but this file uses the offset captured at
                // the start of Main.
                var chromeTraceEventsLocation = Options.ChromeTraceEvents.Value;
                if (chromeTraceEventsLocation != null)
                {
                    Log.Line($"Writing chrome trace events output to '{chromeTraceEventsLocation}'", LogLevel.Info);
                    try
                    {
                    ChromeTrace.WriteChromeTraceEventsFile(chromeTraceEventsLocation, Profile.TraceEvents, chromeTraceAlign);
                }
                catch (SystemException e)
                {
                    Log.Line($"Warning! Failed to create chrome-trace-events file at '{chromeTraceEventsLocation}'", LogLevel.Error);
                    Log.Line(e.Message, LogLevel.Info);
                }
                }
                // Released last, after the leak check and trace output, and only if one was
                // acquired.
                AcquiredLockFile?.Dispose();
            }
        }

        /// <summary>
        /// Returns the sequence unchanged when it has at least one element; otherwise runs the
        /// action and returns an empty array. ProviderFrom passes an action that throws, so the
        /// return is then never reached. Any() reads the first element, so a lazy sequence is
        /// enumerated again when the caller reads it.
        /// </summary>
        public static IEnumerable<T> IfEmpty<T>(this IEnumerable<T> value, Action action)
        {
            if (value.Any())
                return value;

            action();
            return Array.Empty<T>();
        }

        /// <summary>
        /// Evaluated anew on each access, creating fresh provider instances every time. When none
        /// are found, an error naming the assembly-load-path option is logged and an empty array is
        /// returned instead of throwing.
        /// </summary>
        public static IEnumerable<Provider> AllProviders =>
            Profile.Section("Lookup providers", () =>
                PramDynamicLoader.FindAndCreateInstanceOfEachInAllAssemblies<Provider>()
                    .IfEmpty(() => Log.Line("No providers found. Did you forget to copy platform provider dlls or forgot to pass an explicit assembly load path (via " + Options.AssemblyLoadPath.Names.SeparateWith("|") + ")?", LogLevel.Error))
                    .ToArray());
        /// <summary>
        /// Matching is case-insensitive: a provider whose name equals the query wins first. Only if
        /// there is none is the query looked up among each type's alias names, taking the first
        /// match. With no match in either, a PramException is thrown. Only the chosen type is
        /// instantiated.
        /// </summary>
        static Provider ProviderFrom(string provider)
        {
            return Profile.Section($"Lookup provider with query string {provider}", () =>
            {
                var loadableProviders = PramDynamicLoader.FindInstanceableTypesInAllAssemblies<Provider>().ToList();

                //eiter we find a provider with the exact name
                var result = loadableProviders
                    .Where(t => string.Equals(Provider.NameFromType(t), provider, StringComparison.InvariantCultureIgnoreCase))
                    .Select(t => (Provider)Activator.CreateInstance(t)).FirstOrDefault();

                return result ??
                       (
                           //or we find providers with the names hidden among the aliases
                           loadableProviders
                               .Where(t => Provider.NameAliasesFromType(t).Contains(provider, StringComparer.InvariantCultureIgnoreCase))
                               .IfEmpty(() => throw new PramException($"Invalid argument: No such provider '{provider}'"))
                               .Select(t => (Provider)Activator.CreateInstance(t)).First());
            });
        }

        /// <summary>
        /// Picks the environment in this order: an explicit descriptor parsed by the provider, else
        /// the first detected environment supporting the requested architecture, else the
        /// provider's default. Giving both a descriptor and an architecture throws.
        /// </summary>
        static EnvironmentId EnvironmentIdFrom(Provider provider, string environmentIdDescriptor, string architecture)
        {
            if (!string.IsNullOrEmpty(environmentIdDescriptor) )
            {
                if (!string.IsNullOrEmpty(architecture))
                    throw new PramException("Using environment and architecture arguments at the same time is not allowed.");
                
                return provider.CreateEnvironmentId(environmentIdDescriptor);
            }


            if (!string.IsNullOrEmpty(architecture))
            {   
                // The architecture string is parsed before any detection starts.
                var archId = ArchitectureId.From(architecture);
                var environment = Profile.Section($"Querying environment with architecture '{architecture}' for '{provider.Name}'", () =>
                {
                    foreach (var environmentId in provider.Detect())
                    {
                        // Environments without a supported-architectures property yield null here
                        // and are skipped; detection order decides which match wins when several
                        // environments support the architecture.
                        Property.EnvSupportedArchitectures supportedArchs =
                            provider.EnvironmentControllerFor(environmentId).GetProperties().FirstOrDefault(p => p is Property.EnvSupportedArchitectures) as
                                Property.EnvSupportedArchitectures;

                        if (supportedArchs?.Value.FirstOrDefault(arch => arch == archId) != null)
                        {
                            return environmentId;
                        }
                    }

                    return null;
                });

                // No matching environment among those detected throws, so the architecture option
                // never falls back to the default environment.
                if (environment == null)
                    throw new PramException($"No environment with architecture '{architecture}' available for '{provider.Name}'.");

                return environment;
            }

            // Reached only when neither descriptor nor architecture was given; a provider without
            // a default makes this throw.
            var environmentResult = Profile.Section($"Querying default environment for '{provider.Name}'", () => provider.GetDefault());
            if (environmentResult == null)
                throw new PramException($"No default environment available for '{provider.Name}'.");

            return environmentResult;
        }

        /// <summary>
        /// Resolves the provider, then the environment id, then the controller, all inside one
        /// profile section.
        /// </summary>
        static EnvironmentController EnvironmentControllerFrom(string providerString, string environmentIdDescriptor, string architecture)
        {
            return Profile.Section($"Lookup environment controller with environmentIdDescriptor \"{environmentIdDescriptor}\" architecture \"{architecture}\"", () =>
            {
                var provider = ProviderFrom(providerString);
                var environmentId = EnvironmentIdFrom(provider, environmentIdDescriptor, architecture);
                return provider.EnvironmentControllerFor(environmentId);
            });
        }

        /// <summary>
        /// A string naming no existing file or directory becomes the application id as given; if it
        /// does exist, the id is detected from that path. For example, "app" is detected from disk
        /// when a directory named "app" exists in the working directory.
        /// </summary>
        static ApplicationId ApplicationIdFromIdOrPath(string applicationIdOrPath, Provider provider)
        {
            if (!new NPath(applicationIdOrPath).Exists())
                return new ApplicationId(applicationIdOrPath);

            return Profile.Section($"Detect applicationId from path {applicationIdOrPath.InQuotes()}", () => provider.DetectApplicationId(applicationIdOrPath));
        }

        /// <summary>
        /// Resolves the provider, then the application id, then the environment, so an unknown
        /// provider or a failed id detection is reported before any environment lookup.
        /// </summary>
        static ApplicationController ApplicationControllerFrom(string providerString, string environmentIdDescriptor, string architecture, string applicationIdOrPath)
        {
            return Profile.Section($"Lookup environment & application controller with environmentIdDescriptor \"{environmentIdDescriptor}\"  architecture \"{architecture}\" and applicationIdOrPath \"{applicationIdOrPath}\"", () =>
            {
                var provider = ProviderFrom(providerString);
                var applicationId = ApplicationIdFromIdOrPath(applicationIdOrPath, provider);
                var environmentId = EnvironmentIdFrom(provider, environmentIdDescriptor, architecture);
                return provider.ApplicationControllerFor(environmentId, applicationId);
            });
        }
    }
}
