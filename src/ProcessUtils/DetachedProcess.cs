using System;
using System.Diagnostics;
using System.Linq;
using Pram.Exceptions;

namespace Pram.ProcessUtils
{
    /// <summary>
    /// A process started to outlive pram. On Linux and macOS pram starts itself with the hidden
    /// detached-process-posix command, which runs the command in a session of its own, prints its
    /// pid and exits with its exit code. Elsewhere the command is started directly.
    /// </summary>
    public class DetachedProcess : IDisposable
    {
        readonly Process _process;

        public int Id { get; }

        DetachedProcess(Process process, int id)
        {
            _process = process;
            Id = id;
        }

        public static DetachedProcess Start(PramShell.Command command)
        {
            var posix = OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();
            var toStart = posix
                ? PramShell.Command.CreateDotnetInvocation(typeof(DetachedProcess).Assembly.Location,
                    CLI.AssemblyLoadPathArguments()
                        .Prepend(CLI.LogLevelOptionName(Log.Level))
                        .Append("detached-process-posix")
                        // As in PramShell.Execute, a bare name such as "sh" is kept for the PATH lookup.
                        .Append(PramShell.ExecutableToUse(command.Executable).ToString())
                        // The harness unwraps "--" again, so it reaches the command.
                        .Concat(command.Arguments.Select(arg => arg == "--" ? "\"--\"" : arg)))
                : command;

            var startInfo = new ProcessStartInfo
            {
                FileName = toStart.Executable.ToString(),
                WorkingDirectory = (command.WorkingDirectory ?? PramUtil.PramDirectory).ToString(),
                UseShellExecute = false,
                // The harness gets pipes of its own, so that nobody reading pram's output waits
                // for the application to end.
                RedirectStandardInput = posix,
                RedirectStandardOutput = posix,
                RedirectStandardError = posix,
            };
            foreach (var arg in toStart.Arguments.Where(arg => !string.IsNullOrEmpty(arg)))
                startInfo.ArgumentList.Add(arg);

            var process = Process.Start(startInfo);
            if (!posix)
                return new DetachedProcess(process, process.Id);

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    Console.Error.WriteLine(e.Data);
            };
            process.BeginErrorReadLine();
            var pid = process.StandardOutput.ReadLine();
            if (!int.TryParse(pid, out var id))
                throw new PramException($"Failed to start {command} detached");

            return new DetachedProcess(process, id);
        }

        public int WaitForExitAndGetExitCode()
        {
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose() => _process.Dispose();
    }
}
