/*
 * Runs pram as a separate process through the base class's Run, Fails and RunWith helpers and
 * checks exit codes and the text on stdout and stderr for the commands and options that work
 * without any provider: help, version, credits, option errors, response files, trace files, lock
 * files and log levels. The Git helper reads the revision and contributor names from the
 * repository that holds the test build, so the version and credits checks compare pram's output
 * against that same repository. Files a test writes or expects, such as trace files and the lock
 * file, sit under the base class's Root directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Pram.Tests
{
    /// <summary>
    /// The commands and options that need no provider, run as `dotnet pram.dll`.
    /// </summary>
    public class CommandTests : PramTest
    {
        /// <summary>
        /// Runs git in the test build's folder, so rev-parse and shortlog read the repository the
        /// build came from. It returns only stdout, and an error text from git is dropped.
        /// </summary>
        static string Git(string arguments)
        {
            var startInfo = new ProcessStartInfo("git", arguments) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            return RunToEnd(startInfo).StdOut;
        }

        [Fact]
        public void Help_ListsSectionsInOrder_WithoutHiddenCommand()
        {
            var result = Run("help");

            Assert.Equal(0, result.ExitCode);
            var sections = new[] { "Usage: dotnet pram.dll [OPTIONS] <command>", "Commands:", "  env-props", "Options:", "  -l, --provider-load-path=VALUE", "Environment Variables:", "  PRAM_LOG_LEVEL" };
            // Each entry is where that heading first occurs, or -1 if it is missing, so the next
            // check fails if any heading is absent.
            var positions = sections.Select(s => result.StdOut.IndexOf(s, StringComparison.Ordinal)).ToArray();
            Assert.DoesNotContain(-1, positions);
            // The headings must appear in the listed order: the positions compared with their
            // sorted copy must match element by element.
            Assert.Equal(positions.OrderBy(p => p), positions);
            Assert.DoesNotContain("detached-process-posix", result.StdOut);
        }

        [Fact]
        public void HelpForCommand_PrintsUsageArgumentsOptionsAndProperties()
        {
            var result = Run("help", "env-props");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Usage: dotnet pram.dll [OPTIONS] env-props [CMD_OPTIONS] <provider>", result.StdOut);
            Assert.Contains(" <provider>                  Environment provider.", result.StdOut);
            Assert.Contains("  -e, --environment=VALUE    Unique id of target environment.", result.StdOut);
            Assert.Contains("  env.supported_archs          An array of supported application architectures.", result.StdOut);
        }

        [Fact]
        public void UnknownOrMissingCommand_Exits1WithMessage()
        {
            // An unknown command exits 1 whether it is given to help or on its own, and running
            // with no command at all prints a message that mentions help.
            Assert.Contains("Unknown command: nosuch", Fails(1, "help", "nosuch"));
            Assert.Contains("Unknown command: nosuch", Fails(1, "nosuch"));
            Assert.Contains("help", Fails(1));
        }

        [Fact]
        public void Version_PrintsRevisionFromGit()
        {
            var result = Run("version");

            Assert.Equal(0, result.ExitCode);
            // The program name is padded before the bracketed short hash. The hash is trimmed
            // because git ends its output with a newline.
            Assert.StartsWith($"pram                           [{Git("rev-parse --short HEAD").Trim()}]\n", result.StdOut);
        }

        [Fact]
        public void Credits_Redirected_PrintsRevisionAndContributors()
        {
            var result = Run("credits");

            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith($"Pram ({Git("rev-parse --short HEAD").Trim()})\n", result.StdOut);
            // Each shortlog -sn line has the form "count<TAB>name". Splitting on the tab and
            // taking index 1 leaves the name, and every such name must appear in the credits.
            foreach (var line in Git("shortlog -sn HEAD").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Assert.Contains(line.Split('\t')[1], result.StdOut);
        }

        [Fact]
        public void OptionErrors_Exit1WithTheirMessage()
        {
            // Each malformed command line exits 1 with its own message: -q together with -v, the
            // log level given as an option instead of an environment variable, a missing argument,
            // an extra argument, and a non-numeric value for -w.
            Assert.Contains("'-v' conflicting option(s) found '-q'", Fails(1, "-q", "-v", "provider-list"));
            Assert.Contains("PRAM_LOG_LEVEL, should be set as an Environment Variable", Fails(1, "--PRAM_LOG_LEVEL=Verbose", "version"));
            Assert.Contains("Missing argument <provider>", Fails(1, "env-props"));
            Assert.Contains("Unknown argument(s): c", Fails(1, "app-kill", "a", "b", "c"));
            Assert.Contains("'x' is an invalid value for option '-w'", Fails(1, "app-start-attached", "a", "b", "-w", "x"));
        }

        [Fact]
        public void MissingProviderLoadPath_WarnsAndGoesOn()
        {
            // A load path that does not exist only adds a warning on stderr. The exit code stays 0
            // and the host provider is still listed.
            var result = Run("-l", Path.Combine(Root, "missing"), "provider-list");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("provider-load-path", result.StdErr);
            Assert.Contains("host", result.StdOut);
        }

        [Fact]
        public void ResponseFile_SuppliesArguments()
        {
            // The quoted file name contains a space, so the file only appears under that exact
            // name if the response file is split with its quotes respected.
            var file = Write("args.txt", "--chrome-trace \"trace file.json\"\nversion");

            var result = Run("@" + file);

            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith("pram ", result.StdOut);
            Assert.True(File.Exists(Path.Combine(Root, "trace file.json")));
        }

        [Fact]
        public void ChromeTraceOptions_WriteTraceAndEventList()
        {
            var result = Run("--chrome-trace=trace.json", "--chrome-trace-events=events.json", "version");

            Assert.Equal(0, result.ExitCode);
            var trace = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "trace.json")));
            Assert.Contains(trace.RootElement.GetProperty("traceEvents").EnumerateArray(), e => e.GetProperty("name").GetString() == "Lookup providers");
            // The events file holds comma-terminated JSON objects without brackets. Trimming the
            // final comma and wrapping the text in brackets turns "{a},{b}," into "[{a},{b}]",
            // which parses as an array.
            var events = JsonDocument.Parse("[" + File.ReadAllText(Path.Combine(Root, "events.json")).TrimEnd(',') + "]");
            Assert.Contains(events.RootElement.EnumerateArray(), e => e.GetProperty("name").GetString() == "process_name");
        }

        [Fact]
        public void AcquireLockFile_LeavesPramsPid()
        {
            // The lock file starts with a 12-digit value, so the check below fails unless pram
            // replaces that whole content with its own process id.
            var lockFile = Write("lock", "123456789012");
            // The process is started directly instead of through Run, because the test needs the
            // process's Id.
            var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(PramDll);
            startInfo.ArgumentList.Add("--acquire-lock-file=" + lockFile);
            startInfo.ArgumentList.Add("version");
            using var process = Process.Start(startInfo);
            // Stdout is read to its end before waiting, so pram cannot block on a full output pipe
            // while the test waits for it to exit.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(process.Id.ToString(), File.ReadAllText(lockFile));
        }

        [Fact]
        public void LogOptionsAndVariables_ChangeWhatIsLogged()
        {
            const string parsed = "Successfully parsed commandline";
            // The parse message is logged only at verbose level, which can be chosen with -v or
            // with PRAM_LOG_LEVEL=Verbose. The exit-code line needs --very-verbose, because -v
            // alone leaves it out. Trace lines need --trace or PRAM_TRACE=1.
            Assert.DoesNotContain(parsed, Run("version").StdErr);
            Assert.Contains(parsed, Run("-v", "version").StdErr);
            Assert.Contains(parsed, RunWith(s => s.Environment["PRAM_LOG_LEVEL"] = "Verbose", "version").StdErr);
            Assert.Contains("ExitCode: 0", Run("--very-verbose", "version").StdErr);
            Assert.DoesNotContain("ExitCode: 0", Run("-v", "version").StdErr);
            Assert.Contains("< Lookup providers [", Run("--trace", "version").StdErr);
            Assert.Contains("< Lookup providers [", RunWith(s => s.Environment["PRAM_TRACE"] = "1", "version").StdErr);
        }
    }
}
