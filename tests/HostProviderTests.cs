/*
 * Runs pram's host provider commands as a separate process against applications built under Root
 * from copies of this machine's programs. Most app tests first create a folder with MakeApp and
 * deploy it with app-deploy. They then start, query, kill or pull files from the installed copy,
 * whose folder InstallDir finds from an id of the form "folder:executable". Processes and output
 * are checked with pgrep, CountRunning, time limits and files the launched scripts create.
 * TestPluginProvider is the provider that the load-path test finds after copying this test
 * assembly into a plugin folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NiceIO;
using Xunit;

namespace Pram.Tests
{
    /// <summary>
    /// The provider and env-* and app-* commands, run as `dotnet pram.dll` on copies of this
    /// machine's programs.
    /// </summary>
    public class HostProviderTests : PramTest
    {
        [Fact]
        public void ProviderCommands_ListDescribeAndRefuseUnknownSpecificCommand()
        {
            // The provider name is padded to 20 characters before ": ". For example, "host" plus
            // 16 spaces gives 20, as does "testplugin" plus 10 spaces in the plugin test.
            Assert.Equal("host                : Native applications on the machine pram runs on\n", Run("provider-list").StdOut);

            var info = Run("provider-info", "host");
            Assert.Equal(0, info.ExitCode);
            Assert.Contains("appname:path/within/app/to/exe", info.StdOut);
            Assert.Contains("### Alias names\n-------------------------------------------------------------------------------\n* host\n", info.StdOut);
            Assert.Contains("### Environment variables", info.StdOut);

            // An unknown provider-specific command exits 2, while the command-line errors in
            // CommandTests exit 1.
            Assert.Contains("No such provider specific command `x`", Fails(2, "provider-specific-command", "host", "x"));
        }

        [Fact]
        public void EnvDetectAndDefault_PrintLocal()
        {
            // Detection and the default pick print the same single local environment, whether or
            // not the host provider is named.
            foreach (var arguments in new[] { new[] { "env-detect" }, new[] { "env-detect", "host" }, new[] { "env-default" }, new[] { "env-default", "host" } })
                Assert.Equal("host                : local\n", Run(arguments).StdOut);
        }

        [Fact]
        public void EnvProps_PrintsStandardizedAndMemInfoProperties_BriefDropsCustom()
        {
            // Splitting on newlines leaves an empty last element after the final newline. The
            // brief comparison below relies on that element.
            var lines = Run("env-props", "host").StdOut.Split('\n');
            var arch = ArchitectureId.Host.ToString();
            Assert.StartsWith("env.name: ", lines[0]);
            Assert.Matches(@"^env\.version: [\d.]+$", lines[1]);
            Assert.Equal($"cpu.arch: {arch}", lines[2]);
            Assert.Equal($"env.supported_archs: [{arch}]", lines[3]);
            Assert.StartsWith("custom.meminfo.MemTotal: ", lines[4]);

            // With -b, the output must be exactly the first four standardized lines plus that
            // trailing empty element, so only the custom.* lines are dropped.
            Assert.Equal(lines.Take(4).Append(""), Run("env-props", "-b", "host").StdOut.Split('\n'));
        }

        [Fact]
        public void EnvironmentResolution_ById_ByArchitecture_AndTheirErrors()
        {
            // An environment can be picked by its id "local" or by the host architecture. Asking
            // for an unknown architecture, an unknown id, or both -e and -a together exits 2.
            Assert.Equal(0, Run("env-props", "-b", "-e", "local", "host").ExitCode);
            Assert.Equal(0, Run("env-props", "-b", "-a", ArchitectureId.Host.ToString(), "host").ExitCode);
            Assert.Contains("No environment with architecture 'wasm' available for 'host'", Fails(2, "env-props", "-a", "wasm", "host"));
            Assert.Contains("Invalid environment id: other", Fails(2, "env-props", "-e", "other", "host"));
            Assert.Contains("not allowed", Fails(2, "env-props", "-e", "local", "-a", "x86_64", "host"));
        }

        [Fact]
        public void EnvFilePull_CopiesAbsoluteFile_IntoDirectoryUnderItsName_AndRefusesRelativeOrMissing()
        {
            var source = Write("source.txt", "content");
            Directory.CreateDirectory(Path.Combine(Root, "dir"));

            // The destination is relative and ends up under Root. When the destination is an
            // existing directory, the copy goes inside it under the source's file name.
            Assert.Equal(0, Run("env-file-pull", "host", source, "copy.txt").ExitCode);
            Assert.Equal(0, Run("env-file-pull", "host", source, "dir").ExitCode);

            Assert.Equal("content", File.ReadAllText(Path.Combine(Root, "copy.txt")));
            Assert.Equal("content", File.ReadAllText(Path.Combine(Root, "dir", "source.txt")));
            // A relative source path is refused, and a missing absolute source is reported by its
            // file name.
            Assert.Contains("is relative", Fails(2, "env-file-pull", "host", "source.txt", "other.txt"));
            Assert.Contains("missing.txt", Fails(2, "env-file-pull", "host", Path.Combine(Root, "missing.txt"), "other.txt"));
        }

        [Fact]
        public void AppId_DetectsExecutableInFolder_AndFailsWithoutOne()
        {
            MakeApp("sh1", "/bin/sh");
            Directory.CreateDirectory(Path.Combine(Root, "empty"));

            // The id is the folder name, a colon, and the detected executable's path within the
            // folder. A folder without an executable fails.
            Assert.Equal("sh1:sh1\n", Run("app-id", "host", "./sh1").StdOut);
            Assert.Contains("Unable to determine main executable", Fails(2, "app-id", "host", "empty"));
        }

        [Fact]
        public void AppDeploy_CopiesFolderAndSnapshot_RedeployRemovesDeletedFiles()
        {
            var app = MakeApp("sh1", "/bin/sh");
            Write("sh1/data.txt", "data");

            Assert.Equal(0, Run("app-deploy", "host", "./sh1").ExitCode);
            Assert.Equal("data", File.ReadAllText(Path.Combine(InstallDir("sh1:sh1"), "data.txt")));
            // The deploy snapshot is stored under the pram directory by controller, environment id
            // "local" and application id.
            var snapshot = Path.Combine(PramDirectory, "NativeDesktopApplicationController", "Cache", "local", "sh1:sh1", "pram-deploystate.txt");
            // The third tab-separated field of each snapshot line is the file's path within the
            // app. That gives the data file and the copied executable.
            Assert.Equal(new[] { "data.txt", "sh1" }, File.ReadAllLines(snapshot).Select(l => l.Split('\t')[2]).OrderBy(p => p));

            File.Delete(Path.Combine(app, "data.txt"));
            // The redeploy names the id explicitly and passes -d retail. A file deleted from the
            // source folder must disappear from the install folder.
            Assert.Equal(0, Run("app-deploy", "-d", "retail", "host", "sh1:sh1", "./sh1").ExitCode);
            Assert.False(File.Exists(Path.Combine(InstallDir("sh1:sh1"), "data.txt")));

            Assert.Contains("nope", Fails(2, "app-deploy", "host", "./nope"));
        }

        [Fact]
        public void AppStartAttached_ForwardsOutputAndExitCode_InInstallFolder()
        {
            MakeApp("sh1", "/bin/sh");
            Run("app-deploy", "host", "sh1");

            // Everything after "--" goes to the application, here as an sh -c script. Its exit
            // code 3 and both output streams are forwarded, and pwd shows that it runs in the
            // install folder.
            var result = Run("app-start-attached", "host", "sh1", "--", "-c", "echo hi; pwd; echo err >&2; exit 3");

            Assert.Equal(3, result.ExitCode);
            Assert.Equal("hi\n" + InstallDir("sh1:sh1") + "\n", result.StdOut);
            Assert.Contains("err\n", result.StdErr);
        }

        [Fact]
        public void AppStartAttached_PastTimeout_FailsAndLeavesNoProcess()
        {
            MakeApp("sh1", "/bin/sh");
            Run("app-deploy", "host", "sh1");

            // The -w value is in seconds. A 0.5 second limit against a 37 second sleep makes the
            // start exit 2.
            Assert.Contains("didn't finish within timeout", Fails(2, "app-start-attached", "host", "sh1", "-w", "0.5", "--", "-c", "sleep 37; echo done"));

            // After the timeout neither the application nor its child may remain. pgrep -x -f
            // matches the whole command line "sleep 37", so empty output means that sleep is gone.
            Assert.Equal(0, CountRunning(Path.Combine(InstallDir("sh1:sh1"), "sh1")));
            Assert.Equal("", RunToEnd(new ProcessStartInfo("pgrep", "-x -f \"sleep 37\"") { RedirectStandardOutput = true, RedirectStandardError = true }).StdOut);

            // A process that left the application's tree still holds its output pipes.
            var started = Stopwatch.StartNew();
            // The 20 second limit is below both sleeps, so pram must give up after its timeout
            // even though the escaped sleep 38 keeps the pipes open.
            Assert.Contains("didn't finish within timeout", Fails(2, "app-start-attached", "host", "sh1", "-w", "0.5", "--", "-c", "(sleep 38 &); sleep 37"));
            Assert.True(started.Elapsed < TimeSpan.FromSeconds(20));
        }

        [Fact]
        public void DetachedApplication_OutlivesPram_StatusAndKillFollowIt()
        {
            MakeApp("sleep1", "/bin/sleep");
            Run("app-deploy", "host", "sleep1");
            MakeApp("other", "/bin/sleep");
            Run("app-deploy", "host", "other");
            var executable = Path.Combine(InstallDir("sleep1:sleep1"), "sleep1");

            // Run reads pram's stdout and stderr to their end, so it returns only if the application holds neither.
            var started = Stopwatch.StartNew();
            // With a 30 second sleep, returning within 20 seconds shows that the detached start
            // neither waits for the application nor keeps pram's pipes.
            Assert.Equal(0, Run("app-start-detached", "host", "sleep1", "--", "30").ExitCode);
            Assert.True(started.Elapsed < TimeSpan.FromSeconds(20));
            // The second start uses -w and the full id while the first instance is still running.
            // The count of 1 below shows that no second instance was added.
            Assert.Equal(0, Run("app-start-detached", "-w", "host", "sleep1:sleep1", "--", "30").ExitCode);

            Assert.Equal(1, CountRunning(executable));
            Assert.Equal("running\n", Run("app-status", "host", "sleep1").StdOut);
            // A deployed application that is not running gives empty status output, and an
            // attached start is refused while a detached one runs.
            Assert.Equal("", Run("app-status", "host", "other").StdOut);
            Assert.Contains("already running", Fails(2, "app-start-attached", "host", "sleep1"));

            Assert.Equal(0, Run("app-kill", "host", "sleep1").ExitCode);
            Assert.Equal(0, CountRunning(executable));
            // After the kill, status exits 0 with both streams empty.
            Assert.Equal(new PramTest.Result(0, "", ""), Run("app-status", "host", "sleep1"));
        }

        [Fact]
        public void AppStartDetachedWithWait_ReturnsOnceRunning()
        {
            MakeApp("sleep1", "/bin/sleep");
            Run("app-deploy", "host", "sleep1");

            // With -w the start returns only once the application runs, so status right afterwards
            // already reports it running.
            Assert.Equal(0, Run("app-start-detached", "-w", "host", "sleep1", "--", "30").ExitCode);

            Assert.Equal("running\n", Run("app-status", "host", "sleep1").StdOut);
            // The kill keeps the 30 second sleep from outliving the test.
            Run("app-kill", "host", "sleep1");
        }

        [Fact]
        public void DetachedApplication_WritingMuchOutput_RunsToItsEnd()
        {
            MakeApp("sh1", "/bin/sh");
            Run("app-deploy", "host", "sh1");

            // Each stream gets 300000 bytes, more than a pipe buffer usually holds. The script
            // only reaches "touch done" if its output keeps being consumed after pram has
            // returned.
            Assert.Equal(0, Run("app-start-detached", "host", "sh1", "--", "-c", "head -c 300000 /dev/zero; head -c 300000 /dev/zero >&2; touch done").ExitCode);

            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(InstallDir("sh1:sh1"), "done")), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void AppFilePull_CopiesFilesWrittenSinceDeploy_RelativeAndAbsolutePaths()
        {
            MakeApp("sh1", "/bin/sh");
            // Before any deploy there is no deploy snapshot, so the pull fails and names the
            // snapshot file.
            Assert.Contains("pram-deploystate.txt", Fails(2, "app-file-pull", "host", "sh1:sh1", "pulled"));
            Run("app-deploy", "host", "sh1");
            Run("app-start-attached", "host", "sh1", "--", "-c", "mkdir out; echo a > out/new.txt");

            Assert.Equal(0, Run("app-file-pull", "host", "sh1:sh1", "pulled").ExitCode);
            // Only the file written after deploying is pulled, kept at its path relative to the
            // install folder. The deployed executable is not pulled.
            Assert.Equal(new[] { "out/new.txt" }, Directory.GetFiles(Path.Combine(Root, "pulled"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Path.Combine(Root, "pulled"), f)));

            // A relative source is taken from the install folder. An absolute source, here a file
            // under Root, is copied from where it lies.
            Assert.Equal(0, Run("app-file-pull", "host", "sh1:sh1", "out/new.txt", "relative.txt").ExitCode);
            Assert.Equal("a\n", File.ReadAllText(Path.Combine(Root, "relative.txt")));
            Assert.Equal(0, Run("app-file-pull", "host", "sh1:sh1", Path.Combine(Root, "relative.txt"), "absolute.txt").ExitCode);
            Assert.Equal("a\n", File.ReadAllText(Path.Combine(Root, "absolute.txt")));
        }

        [Fact]
        public void ApplicationIdOrPath_ExistingPathIsDetected_OtherTextIsAnId()
        {
            MakeApp("sh1", "/bin/sh");
            // The "custom" id is paired with an explicit path, so the app is deployed under that
            // id.
            Assert.Equal(0, Run("app-deploy", "host", "custom:sh1", "./sh1").ExitCode);

            // "custom:sh1" is not an existing path, so it is used as an id.
            Assert.Equal(5, Run("app-start-attached", "host", "custom:sh1", "--", "-c", "exit 5").ExitCode);
            // "sh1" is an existing folder under Root, so it is taken as a path. That path detects
            // as the undeployed "sh1:sh1", which the error names.
            Assert.Contains("sh1:sh1", Fails(2, "app-start-attached", "host", "sh1"));
        }

        [Fact]
        public void ProviderLoadPath_LoadsPramFoldersFromDirectory()
        {
            // The plugin folder and its dll share the name Pram.TestPlugin and sit inside the
            // folder passed with -l. This test assembly is copied in under that name.
            var plugin = Directory.CreateDirectory(Path.Combine(Root, "plugins", "Pram.TestPlugin")).FullName;
            File.Copy(typeof(TestPluginProvider).Assembly.Location, Path.Combine(plugin, "Pram.TestPlugin.dll"));

            var result = Run("-l", Path.Combine(Root, "plugins"), "provider-list");

            Assert.Contains("testplugin          : Provider from a test assembly\n", result.StdOut);
            Assert.Contains("host", result.StdOut);
        }

        [Fact]
        public void StartedFromShellWithJobControl_EndsCleanly_AndLeavesPipelineAlone()
        {
            // set -m turns on bash job control. Pram's output is piped into a group that sleeps 2
            // seconds before reading, so pram finishes before its reader starts.
            var startInfo = new ProcessStartInfo("bash") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add($"set -m; dotnet {PramDll} env-default host | {{ sleep 2; cat; }}");

            var result = RunToEnd(startInfo);

            // The output must still arrive intact, and stderr must not contain the "unexpectedly
            // started processes" message.
            Assert.Equal("host                : local\n", result.StdOut);
            Assert.DoesNotContain("unexpectedly started processes", result.StdErr);
        }
    }

    /// <summary>
    /// Only Blurb and Description carry content, and that is all provider-list prints. Every other
    /// member returns an empty list or null.
    /// </summary>
    public class TestPluginProvider : Provider
    {
        public override string Blurb => "Provider from a test assembly";
        public override string Description => Blurb;
        public override IEnumerable<EnvironmentId> Detect() => Array.Empty<EnvironmentId>();
        public override EnvironmentId GetDefault() => null;
        public override ApplicationId DetectApplicationId(NPath applicationPath) => null;
        public override EnvironmentController EnvironmentControllerFor(EnvironmentId environmentId) => null;
        public override ApplicationController ApplicationControllerFor(EnvironmentId environmentId, ApplicationId applicationId) => null;
    }
}
