/*
 * Base for tests that run pram.dll through dotnet as a separate process. Each instance gets a
 * fresh temporary Root, with pram's directory inside it, and a run returns the exit code, stdout
 * and stderr. Helpers create files and copied programs under Root. CountRunning and Dispose read
 * /proc to match processes to executables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Pram.Tests
{
    /// <summary>
    /// Runs pram.dll as a program, in a temporary folder of its own with PRAM_DIRECTORY inside it.
    /// </summary>
    public abstract class PramTest : IDisposable
    {
        public record Result(int ExitCode, string StdOut, string StdErr);

        /// <summary>
        /// pram.dll is expected beside the test assembly's output.
        /// </summary>
        protected static readonly string PramDll = Path.Combine(AppContext.BaseDirectory, "pram.dll");

        /// <summary>
        /// Each test instance makes its own temporary folder, so runs do not share state.
        /// </summary>
        protected readonly string Root = Directory.CreateTempSubdirectory("pram-test-").FullName;

        protected string PramDirectory => Path.Combine(Root, "pram");

        /// <summary>
        /// Only builds the path and creates nothing.
        /// </summary>
        protected string InstallDir(string applicationId) =>
            Path.Combine(PramDirectory, "NativeDesktopApplicationController", "Installs", "local", applicationId);

        protected Result Run(params string[] arguments) => RunWith(null, arguments);

        protected Result RunWith(Action<ProcessStartInfo> configure, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(PramDll);
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            // The two variables are removed so that settings inherited from the test runner's
            // environment do not change pram's output.
            startInfo.Environment.Remove("PRAM_LOG_LEVEL");
            startInfo.Environment.Remove("PRAM_TRACE");
            startInfo.Environment["PRAM_DIRECTORY"] = PramDirectory;
            // configure runs after the defaults are set, so a test can override any of them,
            // PRAM_DIRECTORY included.
            configure?.Invoke(startInfo);
            return RunToEnd(startInfo);
        }

        /// <summary>
        /// Runs pram, checks that it ended with the exit code and returns what it wrote to stderr.
        /// </summary>
        protected string Fails(int exitCode, params string[] arguments)
        {
            var result = Run(arguments);
            Assert.Equal(exitCode, result.ExitCode);
            return result.StdErr;
        }

        protected static Result RunToEnd(ProcessStartInfo startInfo)
        {
            using var process = Process.Start(startInfo);
            // Stderr is read asynchronously while stdout is read to its end. Reading one stream
            // fully before the other can stall if the child fills the unread pipe.
            var stdErr = process.StandardError.ReadToEndAsync();
            var stdOut = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result(process.ExitCode, stdOut, stdErr.Result);
        }

        /// <summary>
        /// A folder Root/name holding a copy of a program of this machine named like the folder.
        /// </summary>
        protected string MakeApp(string name, string program)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
            // The copy is named after the folder. File.Copy throws if that file already exists.
            File.Copy(program, Path.Combine(folder, name));
            return folder;
        }

        protected string Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Compares the /proc/&lt;pid&gt;/exe link text exactly, so executable must be the absolute
        /// path as the link reports it.
        /// </summary>
        protected static int CountRunning(string executable) =>
            Process.GetProcesses().Count(p => ReadLink($"/proc/{p.Id}/exe") == executable);

        /// <summary>
        /// Returns null for a process that has exited or cannot be inspected, so it counts as no
        /// match.
        /// </summary>
        static string ReadLink(string path)
        {
            try
            {
                return new FileInfo(path).LinkTarget;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Ends what a failed test left running from its folder, then removes the folder.
        /// </summary>
        public void Dispose()
        {
            // Matching on Root plus "/" stops a sibling folder whose name starts with the same
            // prefix from matching. Kill(true) also ends each process's descendants.
            foreach (var process in Process.GetProcesses().Where(p => ReadLink($"/proc/{p.Id}/exe")?.StartsWith(Root + "/") == true))
                process.Kill(true);
            // The recursive delete removes Root and everything beneath it.
            Directory.Delete(Root, true);
        }
    }
}
