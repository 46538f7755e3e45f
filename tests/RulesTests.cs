/*
 * Calls pram's types inside the test process instead of launching pram. It covers how command
 * arguments and options are bound, how directories are synced and deploy snapshots compared, how
 * application executables are detected, and how YAML quoting, version, plist and key-value parsers
 * and shell process starts behave. Every command a test builds is first passed through Joined,
 * which adds it to a CommandSet before Invoke is called. Files are written under Root with the
 * base class's Write.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Options;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;
using Xunit;

namespace Pram.Tests
{
    /// <summary>
    /// The rules the commands rest on, called in this process.
    /// </summary>
    public class RulesTests : PramTest
    {
        /// <summary>
        /// Adds the command to a new CommandSet that is then discarded, and returns the same
        /// command for chaining.
        /// </summary>
        static PramCommand Joined(PramCommand command)
        {
            _ = new CommandSet("test") { command };
            return command;
        }

        [Fact]
        public void Arguments_OptionalBeforeRequired_TakesValueOnlyWhenEnoughRemain()
        {
            var optional = new PramCommandArgument("a", "A", false);
            var required = new PramCommandArgument("b", "B", true);
            // With one value, the value goes to the required argument and the optional one stays
            // unset. With two values, the optional argument takes the first.
            Joined(new PramCommand("c", optional, required, "test")).Invoke(new[] { "x" });
            Assert.False(optional.IsSet);
            Assert.Equal("x", required.Value);

            optional = new PramCommandArgument("a", "A", false);
            required = new PramCommandArgument("b", "B", true);
            Joined(new PramCommand("c", optional, required, "test")).Invoke(new[] { "x", "y" });
            Assert.Equal(("x", "y"), (optional.Value, required.Value));
        }

        [Fact]
        public void Arguments_TrailingMultiArgumentTakesTheRest_MissingRequiredFails()
        {
            var command = new PramCommandArgument("command", "Command", true);
            var rest = new PramCommandMultiArgument("args", "Args", false);
            // After the required argument, the multi-argument takes every remaining value,
            // including "-y", which looks like an option.
            Joined(new PramCommand("c", command, rest, "test")).Invoke(new[] { "x", "-y", "z" });
            Assert.Equal(new[] { "-y", "z" }, rest.Values);

            var required = new PramCommandMultiArgument("args", "Args", true);
            // A required multi-argument after an optional one takes the only value, and a missing
            // required argument throws PramOptionException.
            Joined(new PramCommand("c", new PramCommandArgument("a", "A", false), required, "test")).Invoke(new[] { "x" });
            Assert.Equal(new[] { "x" }, required.Values);

            var missing = Joined(new PramCommand("c", new PramCommandArgument("command", "Command", true), "test"));
            Assert.Throws<PramOptionException>(() => missing.Invoke(Array.Empty<string>()));
        }

        [Fact]
        public void DoubleHyphen_RestGoesToLaunchArguments_ElsewhereRefused()
        {
            var launch = new PramCommandArgumentsAfterDoubleHyphen("args", "Args");
            // Only the first "--" separates. The later "--" is kept as a value, and a command
            // without this argument kind refuses "--" altogether.
            Joined(new PramCommand("c", launch, "test")).Invoke(new[] { "--", "-x", "--", "y" });
            Assert.Equal(new[] { "-x", "--", "y" }, launch.Values);

            var plain = Joined(new PramCommand("c", "test"));
            Assert.Throws<PramOptionException>(() => plain.Invoke(new[] { "--", "x" }));
        }

        [Fact]
        public void Options_ValueFormsFlagsAndRepeats()
        {
            var name = new PramOption<string>("n|name=", "Name", 4);
            var flag = new PramOption<bool>("f|flag", "Flag");
            var command = Joined(new PramCommand("c", "test") { Options = { name, flag } });

            // Short and long names accept the value as the next token or after "=", and repeated
            // values are collected in order: a, b, c, d.
            command.Invoke(new[] { "-n", "a", "--name", "b", "--name=c", "-n=d", "-f" });

            Assert.Equal(new[] { "a", "b", "c", "d" }, name.Values);
            Assert.True(flag.Value);
            // This option is declared without the extra constructor argument, and giving it twice
            // throws.
            var once = new PramOption<string>("o=", "Once");
            var onceCommand = Joined(new PramCommand("c", "test") { Options = { once } });
            Assert.Throws<PramOptionException>(() => onceCommand.Invoke(new[] { "--o=a", "--o=b" }));
        }

        [Fact]
        public void SyncContents_CopiesNewRemovesStaleKeepsIgnored_ThenIsUpToDate()
        {
            Write("src/a.txt", "a");
            Write("src/sub/b.txt", "b");
            Write("dst/stale.txt", "old");
            Write("dst/sub/old.txt", "old");
            Write("dst/keep.txt", "keep");
            var source = new NPath(Root).Combine("src");
            var dest = new NPath(Root).Combine("dst");
            // The filter looks only at the destination side, so keep.txt, which exists only in
            // dst, is left alone.
            IgnoreFilter ignoreKeep = (_, d) => d.FileName == "keep.txt";

            // The results are keyed by path relative to the destination, mapped to the action
            // taken.
            var results = source.SyncContents(dest, null, ignoreKeep).ToDictionary(r => r.Path.RelativeTo(dest).ToString(), r => r.Action);

            Assert.Equal(SyncAction.Synchronized, results["a.txt"]);
            Assert.Equal(SyncAction.Removed, results["stale.txt"]);
            Assert.Equal(SyncAction.Removed, results["sub/old.txt"]);
            Assert.Equal(SyncAction.Ignored, results["keep.txt"]);
            // New files, including the nested sub/b.txt, are copied, stale files are removed and
            // the ignored file stays. A second sync then reports only UpToDate or Ignored entries.
            Assert.Equal(new[] { "a.txt", "keep.txt", "sub/b.txt" }, dest.Files("*", true).Select(f => f.RelativeTo(dest).ToString()).OrderBy(f => f));
            Assert.All(source.SyncContents(dest, null, ignoreKeep), r => Assert.True(r.Action == SyncAction.UpToDate || r.Action == SyncAction.Ignored));
        }

        [Fact]
        public void Sync_IntoExistingDirectoryNestsSource_SourceFilterDropsItems()
        {
            Write("src/a.txt", "a");
            Write("src/b.txt", "b");
            var source = new NPath(Root).Combine("src");
            var dest = new NPath(Root).Combine("dst").CreateDirectory();

            // The destination already exists, so the source is nested as dst/src. The filter on
            // source items drops b.txt.
            source.Sync(dest, s => s.FileName != "b.txt");

            Assert.True(dest.Combine("src", "a.txt").FileExists());
            Assert.False(dest.Combine("src", "b.txt").Exists());
            // A relative source path throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new NPath("relative").Sync(dest));
        }

        [Fact]
        public void DeployState_SnapshotRoundTrips_DiffMarksEachKind()
        {
            Write("app/a.txt", "a");
            Write("app/b.txt", "b");
            Write("app/sub/c.txt", "c");
            // Files are mapped to the target prefix "target", so the diff keys read like
            // "target/a.txt".
            var mapping = new DirectoryMapping(new NPath(Root).Combine("app"), "target");
            // The snapshot of the first state is saved as text and parsed back before diffing, so
            // the round trip through the file is part of the test.
            var snapshotFile = new NPath(Root).Combine("state.txt").WriteAllText(FileDeployStateLocal.CreateFromFilesystem(mapping).CreateSnapshot().ToString());
            Write("app/a.txt", "changed");
            File.Delete(Path.Combine(Root, "app/b.txt"));
            Write("app/d.txt", "d");

            // The current files are compared with the saved snapshot. a.txt was rewritten, b.txt
            // deleted, sub/c.txt left as it was and d.txt added, which gives one entry of each
            // change kind.
            var diff = FileDeployStateLocal.CreateFromFilesystem(mapping).Diff(FileDeployStateSnapshot.ParseSnapshotFile(snapshotFile))
                .ToDictionary(d => d.Entry.TargetEnvironmentPath.ToString(), d => d.Diff);

            Assert.Equal(FileChangeKind.Changed, diff["target/a.txt"]);
            Assert.Equal(FileChangeKind.Deleted, diff["target/b.txt"]);
            Assert.Equal(FileChangeKind.Unchanged, diff["target/sub/c.txt"]);
            Assert.Equal(FileChangeKind.Added, diff["target/d.txt"]);
            Assert.Throws<PramFileNotFoundException>(() => FileDeployStateSnapshot.ParseSnapshotFile(new NPath(Root).Combine("none.txt")));
        }

        [Fact]
        public void FolderWithExe_DetectionOrder_AndIdParsing()
        {
            // Copies /bin/true, an ELF file, under each given name. Creating the same directory
            // again for each file leaves it as it is.
            NPath Folder(string name, params string[] elfFiles)
            {
                foreach (var file in elfFiles)
                    File.Copy("/bin/true", Path.Combine(Directory.CreateDirectory(Path.Combine(Root, name)).FullName, file));
                return new NPath(Root).Combine(name);
            }

            ApplicationId Detect(NPath folder) => FolderWithExeApplicationId.DetectFromFolder(folder, ExecutableFileType.ELF);

            // An executable named like its folder is chosen even when another one is present.
            Assert.Equal("same:same", Detect(Folder("same", "same", "other")).ToString());
            var single = Folder("single", "tool", "lib.so");
            Write("single/readme", "text");
            // lib.so is also an ELF copy but is not chosen, and the readme is not ELF, so "tool"
            // is picked.
            Assert.Equal("single:tool", Detect(single).ToString());
            Assert.Equal("multi:program", Detect(Folder("multi", "x", "test", "program")).ToString());
            // Among x, test and program, "program" is expected. Two executables named a and b
            // cause a failure.
            Assert.Throws<PramException>(() => Detect(Folder("none", "a", "b")));
            Write("win/game.exe", "MZ");
            // For PE detection, a file with the "exe" extension whose content is only "MZ" is
            // enough.
            Assert.Equal("win:game.exe", FolderWithExeApplicationId.DetectFromFolder(new NPath(Root).Combine("win"), ExecutableFileType.PE, "exe").ToString());

            var id = new FolderWithExeApplicationId(new ApplicationId("game:bin/a:b"));
            // The id splits at its first colon only, so "game:bin/a:b" gives the name "game" and
            // the path "bin/a:b". An id without a colon throws.
            Assert.Equal(("game", "bin/a:b"), (id.ApplicationName, id.PathWithinApp.ToString()));
            Assert.Throws<PramException>(() => new FolderWithExeApplicationId(new ApplicationId("no-separator")));
        }

        [Fact]
        public void Yaml_QuotesOnlyUnsafeScalars()
        {
            // Path characters and a leading hyphen stay unquoted. A ": " or an apostrophe forces
            // single quotes, and the apostrophe is doubled. Arrays use flow style with each
            // element quoted on its own.
            Assert.Equal(@"C:\Temp/x_(1).txt", @"C:\Temp/x_(1).txt".ToYaml());
            Assert.Equal("-x", "-x".ToYaml());
            Assert.Equal("'a: b'", "a: b".ToYaml());
            Assert.Equal("'it''s'", "it's".ToYaml());
            Assert.Equal("[a, 'b&c']", new[] { "a", "b&c" }.ToYaml());
            // The key gets the "custom." prefix, and both key and value are quoted because of "?"
            // and "#".
            Assert.Equal("'custom.k?': 'v#'", new CustomProperty<string>("k?", "v#").ToString());
        }

        [Fact]
        public void VersionParser_ExactFuzzyAndFallback()
        {
            var fallback = new Version(9, 9);
            Assert.Equal(new Version(1, 2, 3), VersionParser.FuzzyParse("1.2.3", fallback));
            // Runs of digits become the version parts, so "v1.2-beta3" gives 1.2.3 and a lone "10"
            // gives 10.0. Empty text, text without digits, and 99999999999, which is above
            // int.MaxValue 2147483647, return the fallback.
            Assert.Equal(new Version(1, 2, 3), VersionParser.FuzzyParse("v1.2-beta3", fallback));
            Assert.Equal(new Version(10, 0), VersionParser.FuzzyParse("10", fallback));
            Assert.Equal(fallback, VersionParser.FuzzyParse("", fallback));
            Assert.Equal(fallback, VersionParser.FuzzyParse("beta", fallback));
            Assert.Equal(fallback, VersionParser.FuzzyParse("99999999999.1", fallback));
        }

        [Fact]
        public void PListParser_ReadsXmlPlistTypes_MissingFileIsNotFound()
        {
            var plist = Write("Info.plist", @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict>
  <key>CFBundleName</key><string>Game</string>
  <key>Count</key><integer>42</integer>
  <key>Enabled</key><true/>
  <key>Archs</key><array><string>arm64</string><string>x86_64</string></array>
  <key>Nested</key><dict><key>Inner</key><real>1.5</real></dict>
  <key>CFBundleShortVersionString</key><string>1.2 (beta)</string>
</dict></plist>");

            var values = PListParser.Parse(new NPath(plist));

            Assert.Equal("Game", values["CFBundleName"]);
            // Integers come back as int, true as bool, arrays as object sequences, nested dicts as
            // Dictionary<string, object> and reals as float.
            Assert.Equal(42, values["Count"]);
            Assert.Equal(true, values["Enabled"]);
            Assert.Equal(new object[] { "arm64", "x86_64" }, (System.Collections.Generic.IEnumerable<object>)values["Archs"]);
            Assert.Equal(1.5f, ((System.Collections.Generic.Dictionary<string, object>)values["Nested"])["Inner"]);
            Assert.Contains("CFBundleName<XML>", values.Keys);
            // "1.2 (beta)" reads as version 1.2.
            Assert.Equal(new Version(1, 2), new AppBundleInfoPList(new NPath(plist)).BundleShortVersion);
            Assert.Throws<PramFileNotFoundException>(() => PListParser.Parse(new NPath(Root).Combine("missing.plist")));
        }

        [Fact]
        public void DetachedStarts_LookUpBareNameOnPath()
        {
            // A bare "sh" is found on PATH. ExecuteDaemon reports the exit code 7, and
            // ExecuteAndDetach's child is seen only through the file it creates within 10 seconds.
            Assert.Equal(7, PramShell.ExecuteDaemon(new PramShell.Command { Executable = "sh", Arguments = new[] { "-c", "exit 7" }, WorkingDirectory = Root }, false).ExitCode);

            PramShell.ExecuteAndDetach(new PramShell.Command { Executable = "sh", Arguments = new[] { "-c", "touch started" }, WorkingDirectory = Root });
            Assert.True(System.Threading.SpinWait.SpinUntil(() => File.Exists(Path.Combine(Root, "started")), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void PropertyParser_KeyValueLines()
        {
            // A leading " - " and the padding around values are dropped, and keys get the
            // "custom.meminfo." prefix.
            var memInfo = PropertyParser.MemInfo("MemTotal:       16384 kB\n - SwapTotal: 0 kB\n").ToArray();
            Assert.Equal(new[] { ("custom.meminfo.MemTotal", "16384 kB"), ("custom.meminfo.SwapTotal", "0 kB") }, memInfo.Select(p => (p.Key, p.Value)));

            // sysctl lines accept "=" or ":" as the separator. Matching single quotes are removed,
            // while the mixed quotes in "\"x'" are kept as they are.
            var sysCtl = PropertyParser.SysCtl("kern.name = 'a b'\nkern.quote: \"x'\n").ToArray();
            Assert.Equal(new[] { ("custom.sysctl.kern.name", "a b"), ("custom.sysctl.kern.quote", "\"x'") }, sysCtl.Select(p => (p.Key, p.Value)));
        }
    }
}
