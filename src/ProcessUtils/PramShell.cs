/*
 * Runs external programs and reports how they ended. Every Execute overload fills a Command and
 * forwards to the Command-and-Timeout overload. That overload starts the process with redirected
 * pipes, copies stdout and stderr into caller streams or memory, and waits up to the timeout,
 * asking HostProcess to kill the process when it expires. It packs everything into a Result, which
 * throws PramFailedInvocationException on failure when asked to. ExecuteAndDetachTracked starts a
 * process without waiting, and ExecuteDaemon builds on it to wait only for an exit code. Native
 * start errors in all three paths go through TranslateWin32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NiceIO;
using Pram.Exceptions;

namespace Pram.ProcessUtils
{
    public static class PramShell
    {
        /// <summary>
        /// Appended where a platform file name is built from a bare name, as CreateDotnetInvocation
        /// does for the dotnet host under DOTNET_ROOT.
        /// </summary>
        public static readonly string HostPlatformExe = OperatingSystem.IsWindows() ? ".exe" : "";

        /// <summary>
        /// Native code 0x2 becomes PramFileNotFoundException and 0xc1 becomes
        /// PramIncompatibleExecutableException. Any other code is rethrown with its original stack
        /// trace through ExceptionDispatchInfo. Every branch throws, so a caller never continues
        /// past this call.
        /// </summary>
        private static void TranslateWin32Exception(Command command, Win32Exception nativeError)
        {
            switch (nativeError.NativeErrorCode)
            {
                case 0x2:
                    throw new PramFileNotFoundException($"Executable not found '{command.Executable}'");
                case 0xc1:
                    throw new PramIncompatibleExecutableException(command.Executable);
                default:
                    ExceptionDispatchInfo.Capture(nativeError).Throw();
                    break;
            }
        }

        /// <summary>
        /// The executable made absolute against the current directory where that names a file or
        /// folder, else as given.
        /// </summary>
        internal static NPath ExecutableToUse(NPath executable)
        {
            var absoluteExe = executable.MakeAbsolute();
            return absoluteExe.Exists() ? absoluteExe : executable;
        }

        /// <summary>
        /// Overloads without a Timeout use DefaultTimeout, which is 30 seconds. The params overload
        /// always throws on failure and keeps both outputs in memory.
        /// </summary>
        public static Result Execute(NPath executable, bool throwOnFailure, Stream? appOutput = null, Stream? appError = null) =>
            Execute(new Command { Executable = executable}, DefaultTimeout, throwOnFailure, appOutput, appError);

        public static Result Execute(NPath executable, Timeout timeout, bool throwOnFailure = true, Stream? appOutput = null, Stream? appError = null) =>
            Execute(new Command { Executable = executable }, timeout, throwOnFailure, appOutput, appError);

        public static Result Execute(NPath executable, params string[] arguments) =>
            Execute(new Command { Executable = executable, Arguments = arguments }, DefaultTimeout, true, null, null);

        public static Result Execute(NPath executable, IEnumerable<string> arguments, bool throwOnFailure = true, Stream? appOutput = null, Stream? appError = null) =>
            Execute(new Command { Executable = executable, Arguments = arguments }, DefaultTimeout, throwOnFailure, appOutput, appError);

        public static Result Execute(NPath executable, IEnumerable<string> arguments, Timeout timeout, bool throwOnFailure = true, Stream? appOutput = null, Stream? appError = null) =>
            Execute(new Command { Executable = executable, Arguments = arguments }, timeout, throwOnFailure, appOutput, appError);

        public static Result Execute(Command command, bool throwOnFailure = true, Stream? appOutput = null, Stream? appError = null) =>
            Execute(command, DefaultTimeout, throwOnFailure, appOutput, appError);

        public static Result Execute(Command command, Timeout timeout, bool throwOnFailure = true, Stream? appOutput = null, Stream? appError = null)
        {
            // The whole run is timed as one profile section labelled with the command line,
            // including any kill and the output decoding. The throwOnFailure check happens after
            // the section ends.
            var result = Profile.Section($"Executing: {command}", () =>
            {
                var executableToUse = ExecutableToUse(command.Executable);

                // A command without a working directory runs in PramUtil.PramDirectory. A
                // directory that does not exist fails before any process is created.
                var workingDir = command.WorkingDirectory ?? PramUtil.PramDirectory;
                if (!workingDir.DirectoryExists())
                    throw new PramException($"Invalid working directory '{command.WorkingDirectory}'");

                // UseShellExecute must be false for the three redirections to be allowed. The
                // copies below read BaseStream directly, so the captured bytes are decoded with
                // Encoding.UTF8 at the end.
                var process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        StandardErrorEncoding = Encoding.UTF8,
                        StandardOutputEncoding = Encoding.UTF8,
                        FileName = executableToUse.ToString(),
                        WorkingDirectory = workingDir.ToString()
                    }
                };

                #pragma warning disable CA1416
                try
                {
                    // Null and empty entries are dropped, so an empty string never reaches the
                    // child as an argument. ArgumentList passes each entry as a separate argument,
                    // so the quoting shown by CommandLine plays no part here.
                    foreach (var arg in command.Arguments.Where(arg => !string.IsNullOrEmpty(arg)))
                        process.StartInfo.ArgumentList.Add(arg);

                    // A null EnvVars counts as none. Each entry overwrites any inherited variable
                    // of the same name in the child's environment.
                    foreach (var (key, value) in command.EnvVars ?? new Dictionary<string, string>())
                        process.StartInfo.EnvironmentVariables[key] = value;

                    var reachedTimeout = false;

                    // These buffers receive bytes only for the streams the caller did not supply.
                    var appOutputMemoryStream = new MemoryStream();
                    var appErrorMemoryStream = new MemoryStream();

                    try
                    {
                        process.Start();

                        // Close the input stream since we have no intention of giving any input
                        process.StandardInput.Close();

                        // Both copies start right after Start and run while WaitForExit blocks, so
                        // a child that fills a pipe is drained rather than stalled.
                        var outputCopyTask = process.StandardOutput.BaseStream.CopyToAsync(appOutput ?? appOutputMemoryStream);
                        var errorCopyTask = process.StandardError.BaseStream.CopyToAsync(appError ?? appErrorMemoryStream);

                        // An infinite Timeout waits int.MaxValue milliseconds. DefaultTimeout, for
                        // example, waits 30000 ms.
                        if (!process.WaitForExit(timeout.IsInfinite ? int.MaxValue : (int)timeout.Value.TotalMilliseconds))
                        {
                            reachedTimeout = true;

                            Log.Text($"{command.Executable.FileName} timed out. Sending process kill signal.", LogLevel.Error);

                            // The kill gets its own fixed limit of DefaultTimeout, whatever
                            // timeout the caller passed. A failed kill is only logged, and the run
                            // goes on to collect output.
                            if (!HostProcess.FromProcess(process).Kill(DefaultTimeout))
                                Log.Text($"Failed to kill process {command.Executable} within {DefaultTimeout}", LogLevel.Error);
                        }

                        // The copies end only when the child and what it started close the pipes,
                        // which can be after a kill. They are awaited before decoding, within the
                        // same limit, so a process left holding a pipe cannot stall the run.
                        Task.WaitAll(new[] { outputCopyTask, errorCopyTask }, timeout.IsInfinite ? -1 : (int)timeout.Value.TotalMilliseconds);

                        // GetBuffer with Length decodes exactly the written bytes without copying
                        // the stream. When the caller supplied a stream, the bytes went there and
                        // the Result holds the placeholder text instead.
                        var stdOut = appOutput == null
                            ? Encoding.UTF8.GetString(appOutputMemoryStream.GetBuffer(), 0, (int)appOutputMemoryStream.Length)
                            : "[was redirected]";
                        var stdErr = appError == null
                            ? Encoding.UTF8.GetString(appErrorMemoryStream.GetBuffer(), 0, (int)appErrorMemoryStream.Length)
                            : "[was redirected]";

                        // ExitCode is read after the timeout path too, so a timed-out result still
                        // carries the code of the killed process, or -1 where the kill failed.
                        var result = new Result(command, process.HasExited ? process.ExitCode : -1, process.Id, stdOut, stdErr, reachedTimeout, timeout);

                        // Each completed Result is logged at VeryVerbose, output included, before
                        // any failure check.
                        result.PrintToLog(LogLevel.VeryVerbose);

                        return result;
                    } catch (Win32Exception nativeError)
                    {
                        // TranslateWin32Exception throws on every branch, so the null return below
                        // is never reached. It is there because the lambda must return on every
                        // path.
                        TranslateWin32Exception(command, nativeError);
                    }
                } finally
                {
                    // Releases the process handle after success, timeout and exceptions alike.
                    // Disposing a Process does not stop a child that is still running.
                    process?.Dispose();
                }
                #pragma warning restore CA1416

                return null!;
            });

            // Throws for both NonZeroExitCode and ReachedTimeout. With throwOnFailure false, the
            // caller checks Success or ExitReason itself.
            if (throwOnFailure)
                result!.ThrowIfNotSuccessful();

            return result!;
        }

        /// <summary>
        /// These overloads start the process through ExecuteAndDetachTracked and dispose the
        /// returned handle at once, so the caller keeps nothing to wait on.
        /// </summary>
        public static void ExecuteAndDetach(NPath executable) =>
            ExecuteAndDetachTracked(new Command { Executable = executable}).Dispose();

        public static void ExecuteAndDetach(NPath executable, params string[] arguments) =>
            ExecuteAndDetachTracked(new Command { Executable = executable, Arguments = arguments }).Dispose();

        public static void ExecuteAndDetach(NPath executable, IEnumerable<string> arguments) =>
            ExecuteAndDetachTracked(new Command { Executable = executable, Arguments = arguments }).Dispose();

        public static void ExecuteAndDetach(Command command) => ExecuteAndDetachTracked(command).Dispose();

        /// <summary>
        /// No pipes, timeout or ExecutableToUse apply here: the Command goes to
        /// DetachedProcess.Start as given, after the same working-directory check as Execute. Any
        /// environment variable in the Command rejects the call.
        /// </summary>
        public static DetachedProcess ExecuteAndDetachTracked(Command command)
        {
            return Profile.Section($"{command.CommandLine} (detach)", () =>
            {
                Log.Text(() => $"WorkingDirectory: {command.WorkingDirectory}", LogLevel.VeryVerbose);
                Log.Text(() => $"Executable: {command.Executable}", LogLevel.VeryVerbose);

                var workingDir = command.WorkingDirectory ?? PramUtil.PramDirectory;
                if (!workingDir.DirectoryExists())
                    throw new PramException($"Invalid working directory '{command.WorkingDirectory}'");

                if (command.EnvVars.Any())
                    throw new PramException("Environment variables can't be used with ExecuteAndDetach");

                try
                {
                    return DetachedProcess.Start(command);
                } catch (Win32Exception nativeError)
                {
                    TranslateWin32Exception(command, nativeError);
                    // Reached in form only, since TranslateWin32Exception always throws. The
                    // rethrow lets the lambda end without a return value.
                    throw;
                }
            });
        }

        public static Result ExecuteDaemon(NPath executable, bool throwOnFailure) =>
            ExecuteDaemon(new Command { Executable = executable }, throwOnFailure);

        public static Result ExecuteDaemon(NPath executable, IEnumerable<string> arguments, bool throwOnFailure = true) =>
            ExecuteDaemon(new Command { Executable = executable, Arguments = arguments }, throwOnFailure);

        public static Result ExecuteDaemon(NPath executable, params string[] arguments) =>
            ExecuteDaemon(new Command { Executable = executable, Arguments = arguments });

        /// <summary>
        /// Starts the command detached, then blocks on its exit code; no timeout is passed here.
        /// The Result has empty StdOut and StdErr, an infinite UsedTimeout, and an ExitReason set
        /// by the exit code alone.
        /// </summary>
        public static Result ExecuteDaemon(Command command, bool throwOnFailure = true)
        {
            var result = Profile.Section($"{command.CommandLine} (daemon)", () =>
            {
                // The using disposes the tracked handle once the exit code is read, or when
                // reading it throws.
                using var process = ExecuteAndDetachTracked(command);
                int exitCode;
                try
                {
                    exitCode = Profile.Section("Waiting to get exit code", () => process.WaitForExitAndGetExitCode());
                } catch (Win32Exception nativeError)
                {
                    TranslateWin32Exception(command, nativeError);
                    throw;
                }

                return new Result(command, exitCode, process.Id);
            });

            if (throwOnFailure)
                result.ThrowIfNotSuccessful();

            return result;
        }

        public static NPath? ResolveCommandInPath(string command)
        {
            #pragma warning disable CA1416
            // Runs where or which with DefaultTimeout and without throwing, so any non-zero exit,
            // such as for an unknown name, yields null. Trim removes the final newline and TrimEnd
            // a leftover carriage return. Output "C:\a\git.exe" CRLF "C:\b\git.exe" CRLF therefore
            // gives C:\a\git.exe.
            var result = OperatingSystem.IsWindows() ? Execute("where", new[] { command }, throwOnFailure: false) : Execute("which", new[] { command }, throwOnFailure: false);
            #pragma warning restore CA1416
            // Where a name matches more than once, the lookup gives one path a line; the first
            // is the one a start would run.
            return result.Success ? result.StdOut.Trim().Split('\n')[0].TrimEnd() : null;
        }

        /// <summary>
        /// Used by every overload that takes no Timeout, and as the kill limit after any timeout.
        /// </summary>
        public static readonly Timeout DefaultTimeout = Timeout.FromSeconds(30);

        /// <summary>
        /// A mutable description of one invocation. Executable has no default and must be set;
        /// Arguments and EnvVars start empty.
        /// </summary>
        public class Command
        {
            public NPath Executable { get; set; }
            public IEnumerable<string> Arguments { get; set; } = Array.Empty<string>();
            public NPath? WorkingDirectory { get; set; }
            public Dictionary<string, string> EnvVars { get; set; } = new();

            /// <summary>
            /// Used for profile labels, exception messages and ToString. Execute hands arguments to
            /// the child separately, so this text is not what the child parses.
            /// </summary>
            public string CommandLine
            {
                get
                {
                    var processedArgs = new StringBuilder(1024);
                    // The executable is always quoted, with forward slashes, whatever characters
                    // it holds.
                    processedArgs.Append(Executable.InQuotes(SlashMode.Forward));
                    foreach (var argument in Arguments)
                    {
                        processedArgs.Append(' ');
                        // Arguments such as --verbose or src/main stay bare, while "a b" or C:\x
                        // contain a matched character and get quoted.
                        if (InvertedArgumentQuotationAllowList.IsMatch(argument))
                        {
                            AppendQuotedForProcessStart(processedArgs, argument);
                        }
                        else 
                        {
                            processedArgs.Append(argument);
                        }
                    }

                    return processedArgs.ToString();
                }
            }

            public override string ToString() => CommandLine;

            /// <summary>
            /// The cast to IEnumerable&lt;string&gt; sends the call to the other overload; without
            /// it, the call would resolve back to this one.
            /// </summary>
            public static Command CreateDotnetInvocation(NPath executable, params string[] arguments) => CreateDotnetInvocation(executable, (IEnumerable<string>)arguments);

            public static Command CreateDotnetInvocation(NPath executable, IEnumerable<string> arguments)
            {
                var command = new Command { Executable = executable, Arguments = arguments };

                // Only a path ending in .dll is rewritten; anything else runs directly.
                if (!command.Executable.HasExtension("dll"))
                    return command;

                // The host is chosen in this order: the current process's own executable when its
                // name is dotnet, then dotnet under DOTNET_ROOT, then the bare name dotnet, left
                // for lookup when the process starts.
                NPath dotnetExe = new NPath("dotnet");

                using var currentProcess = Process.GetCurrentProcess();
                var hostExe = currentProcess.MainModule.FileName.ToNPath();

                if (hostExe.FileNameWithoutExtension == "dotnet")
                {
                    dotnetExe = hostExe;
                } else
                {
                    var dotnetRootEnvVar = Environment.GetEnvironmentVariable("DOTNET_ROOT");
                    if (dotnetRootEnvVar != null)
                        dotnetExe = dotnetRootEnvVar.ToNPath().Combine("dotnet" + HostPlatformExe);
                }

                // The assembly path is read before Executable is replaced, so tool.dll with --x
                // becomes dotnet tool.dll --x.
                command.Arguments = command.Arguments.Prepend(command.Executable.ToString());
                command.Executable = dotnetExe;

                return command;
            }

            /// <summary>
            /// Matches any character other than \w, digits, '/' and '-'. One match anywhere in an
            /// argument sends it through AppendQuotedForProcessStart.
            /// </summary>
            private static readonly Regex InvertedArgumentQuotationAllowList = new Regex(@"[^\w\d\/-]");

            // Arguments with spaces need to be appended with double quotation marks.
            // They also need a preceding \ added to all \ that preceded the now added
            // double quotation marks.
            // \\\\server\\folder" and c:\path
            // would become
            // "\\\\server\\folder\" c:\path"
            private static void AppendQuotedForProcessStart(StringBuilder sb, string argument)
            {
                // Outside Windows, the argument is wrapped in single quotes with backslashes
                // doubled and single quotes escaped, so it's becomes 'it\'s'.
                if (!OperatingSystem.IsWindows())
                {
                    sb.Append('\'');
                    sb.Append(argument.Replace(@"\", @"\\").Replace(@"'", @"\'"));
                    sb.Append('\'');
                    return;
                }

                // On Windows, C:\dir\ becomes "C:\dir\\".
                sb.Append('"');
                for (var i = 0; i < argument.Length; ++i)
                {
                    var character = argument[i];
                    // Each backslash directly before a quote is doubled, and one more backslash
                    // escapes the quote itself. So a\"b becomes "a\\\"b".
                    if (character == '"')
                    {
                        for (var backSlashCount = i - 1; backSlashCount >= 0 && argument[backSlashCount] == '\\'; backSlashCount--)
                            sb.Append('\\');

                        sb.Append('\\');
                    }

                    sb.Append(character);
                }

                // Double trailing slashes so they don't escape our closing quote
                for (var trailingSlashCount = argument.Length - 1; trailingSlashCount >= 0 && argument[trailingSlashCount] == '\\'; trailingSlashCount--)
                    sb.Append('\\');

                sb.Append('"');
            }
        }

        /// <summary>
        /// Built either by Execute, with output and timeout, or by ExecuteDaemon, with exit code
        /// and process id only. In the second case the defaults leave both outputs empty and
        /// UsedTimeout infinite.
        /// </summary>
        public class Result
        {
            public Timeout UsedTimeout { get; } = Timeout.Infinite;
            public string StdOut { get; private set; } = "";
            public string StdErr { get; private set; } = "";

            private Result(Command command) => Command = command;

            public Result(Command command, int exitCode, int processId) : this(command)
            {
                ProcessId = processId;
                ExitCode = exitCode;
                // ExitReason starts from the exit code alone; the fuller constructor may then
                // replace it with ReachedTimeout.
                ExitReason = exitCode == 0 ? ExitReason.Success : ExitReason.NonZeroExitCode;
            }

            public Result(Command command, int exitCode, int processId, string stdout, string stderr, bool reachedTimeout, Timeout usedTimeout) : this(command, exitCode, processId)
            {
                StdOut = stdout;
                StdErr = stderr;
                // A timeout outranks the exit code: a process killed after a timeout reports
                // ReachedTimeout even if its code was 0, while ExitCode still keeps that code.
                ExitReason = reachedTimeout ? ExitReason.ReachedTimeout : ExitReason;
                UsedTimeout = usedTimeout;
            }

            public Command Command { get; }
            public ExitReason ExitReason { get; }
            public int ProcessId { get; }
            public int ExitCode { get; }

            /// <summary>
            /// Ordinal substring search over both outputs. A stream the caller redirected holds
            /// only the placeholder text, so matches there are against that text.
            /// </summary>
            public bool AnyOutputContains([NotNull] string value) => StdOut.Contains(value) || StdErr.Contains(value);
            public bool Success => ExitReason == ExitReason.Success;

            /// <summary>
            /// Returns this on success and on a plain non-zero exit. Only a timeout reaches
            /// ThrowIfNotSuccessful, which then throws.
            /// </summary>
            public Result ThrowOnTimeout() => ExitReason != ExitReason.ReachedTimeout ? this : ThrowIfNotSuccessful();

            public Result ThrowIfNotSuccessful(string troubleshootInfo = "") =>
                ExitReason != ExitReason.Success
                    ? throw new PramFailedInvocationException(this, troubleshootInfo)
                    : this;

            /// <summary>
            /// MemberwiseClone gives a shallow copy that shares the same Command. Only the two
            /// output strings differ, and the original Result is unchanged.
            /// </summary>
            public Result ReplaceCRLFWithLF()
            {
                var res = (Result)MemberwiseClone();
                res.StdOut = StdOut.Replace("\r\n", "\n");
                res.StdErr = StdErr.Replace("\r\n", "\n");
                return res;
            }

            /// <summary>
            /// Writes a dashed block at the given level with working directory, executable,
            /// environment, process id, exit code and both outputs. The arguments are not part of
            /// it.
            /// </summary>
            public void PrintToLog(LogLevel level)
            {
                Log.Text(() => new string('-', 80), level);
                Log.Text(() => $"WorkingDirectory: {Command.WorkingDirectory}", level);
                Log.Text(() => $"Executable: {Command.Executable}", level);
                Log.Text(() => $"EnvArguments: {string.Join(", ", Command.EnvVars.Select(i => i.Key + "=" + i.Value))}", level);
                Log.Text(() => $"ProcessId: {ProcessId}", level);
                Log.Text(() => $"ExitCode: {ExitCode}", level);
                Log.Text(() => $"StdOut: {StdOut}", level);
                Log.Text(() => $"StdErr: {StdErr}", level);
                Log.Text(() => new string('-', 80), level);
            }
        }

        /// <summary>
        /// Success is chosen only for exit code 0 without a timeout.
        /// </summary>
        public enum ExitReason
        {
            Success,
            NonZeroExitCode,
            ReachedTimeout
        }
    }
}
