/*
 * Wraps an external executable that is found either in configured search directories or through
 * the shell's PATH lookup. The executable path is resolved lazily on first use, so EnvVars and
 * SearchPaths must be filled in before Executable, Exists or any Execute call first touches it.
 * Relative search paths are rooted at the first environment variable that has a value. Commands
 * run through PramShell; output is normalised to LF line endings on Windows. When the tool cannot
 * be found, a hint built from TroubleshootInfo or from the environment variable is attached to the
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;

namespace Pram {
    public class CommandLineTool : CommandWrapper {
        public List<EnvVar> EnvVars { get; } = new List<EnvVar>();

        /// <summary>
        /// Prefers the first variable that currently has a value. If none do, it falls back to the
        /// first one so its name can still go in a hint. An empty list yields null.
        /// </summary>
        public EnvVar EnvVar => EnvVars.FirstOrDefault(e => e.Value != null) ?? EnvVars.FirstOrDefault();

        public string TroubleshootInfo { get; set; }

        private readonly Lazy<NPath> _executable;
        public NPath Executable => _executable.Value;
        /// <summary>
        /// True if the resolved path is an existing file, or if the bare name resolves through the
        /// shell's command lookup.
        /// </summary>
        public bool Exists() => Executable.FileExists() || ProcessUtils.PramShell.ResolveCommandInPath(ExecutableName) != null;

        protected string ExecutableName { get; }
        public List<NPath> SearchPaths { get; } = new List<NPath>();
        
        public CommandLineTool(string executableName) {
            ExecutableName = executableName;
            // Runs once, inside a profiling section. Changes to SearchPaths or EnvVars after the
            // first access to Executable have no effect.
            _executable = new Lazy<NPath>(() => Profile.Section($"Resolving executable for {GetType().Name}", () => {
                // Relative entries are joined to the environment variable's path. If there is no
                // variable, or it is unset, they become null and are dropped, as are directories
                // that do not exist. Example: "bin" with TOOL=/opt/tool gives /opt/tool/bin.
                var directories = SearchPaths
                    .Select(p => p.IsRelative ? EnvVar?.PathValue?.Combine(p) : p)
                    .Where(p => p != null && p.DirectoryExists()).ToArray();

                // Candidates are checked in order: the name directly inside each directory, then a
                // recursive search of those directories, then the bare name. The final Append
                // makes sure First always has a value, so the shell resolves it from PATH when
                // nothing is found on disk.
                return directories.Select(p => p.Combine(ExecutableName))
                    .Where(p => p.FileExists())
                    .Concat(directories.SelectMany(p => p.Files(ExecutableName, true)))
                    .Append(ExecutableName).First();
            }));
        }
        
        /// <summary>
        /// The chained constructor has already set up the lazy lookup. Adding the parent directory
        /// as the only search path makes that lookup find the file directly.
        /// </summary>
        public CommandLineTool(NPath absoluteExecutablePath) : this(absoluteExecutablePath.FileName) {
            if (absoluteExecutablePath.IsRelative)
                throw new ArgumentException($"{absoluteExecutablePath} is not an absolute path!");
            
            ExecutableName = absoluteExecutablePath.FileName;
            SearchPaths.Add(absoluteExecutablePath.Parent);
        }

        protected internal override PramShell.Command CreateCommand(IEnumerable<string> arguments, NPath workingDirectory = null) => new PramShell.Command {
            Executable = Executable,
            Arguments = arguments,
            WorkingDirectory = workingDirectory
        };
        
        /// <summary>
        /// Explicit TroubleshootInfo is tried first. Otherwise the hint says to set the variable
        /// when it is unset, or shows where the value came from. With neither available, the method
        /// returns and the caller rethrows the original exception.
        /// </summary>
        public void RethrowWithTroubleshootInfoIfAvailable(PramFileNotFoundException exception) {
            if (TroubleshootInfo != null)
                exception.RethrowWithTroubleshootInfo(TroubleshootInfo);
            
            if (EnvVar != null)
                exception.RethrowWithTroubleshootInfo(EnvVar.Value == null
                    ? "Please set " + EnvVar.Name + " environment variable."
                    : "Resolved from " + EnvVar.Name + " = " + EnvVar.Value + " environment variable.");
        }
        
        protected internal override PramShell.Result InvokeCommand(PramShell.Command command, Timeout timeout, bool throwOnFailure, Stream appOutput, Stream appError) {
            try {
                var result = PramShell.Execute(command, timeout, throwOnFailure, appOutput, appError);
                // Windows output has CRLF replaced with LF, so callers parsing lines see the same
                // format on every host.
                return OperatingSystem.IsWindows() ? result.ReplaceCRLFWithLF() : result;
            } catch (PramFileNotFoundException e) {
                RethrowWithTroubleshootInfoIfAvailable(e);
                throw;
            }
        }
    }
}
