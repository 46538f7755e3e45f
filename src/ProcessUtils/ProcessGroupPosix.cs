using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Pram.Exceptions;

namespace Pram.ProcessUtils
{
    [SupportedOSPlatform("linux")]
    [SupportedOSPlatform("MacOS")]
    class ProcessGroupPosix : ProcessGroup
    {
        /// <summary>
        /// The POSIX process-group calls come straight from libc. SetLastError lets the failure
        /// code be read after setsid.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int getpgrp();

        [DllImport("libc", SetLastError = true)]
        static extern int setsid();

        /// <summary>
        /// Set when the group is not pram's own: the group it already leads may hold other
        /// processes, such as the rest of a shell pipeline, so only its descendants count.
        /// </summary>
        readonly bool _onlyDescendants;

        /// <summary>
        /// Constructing this class makes the current process a session leader. setsid fails when
        /// the process already leads a process group, as when an interactive shell starts it.
        /// </summary>
        public ProcessGroupPosix()
        {
            var ret = setsid();
            if (ret == -1)
            {
                Log.Line($"Failed to create a session with setsid, failed with {Marshal.GetLastWin32Error()}; tracking only processes started by pram", LogLevel.VeryVerbose);
                _onlyDescendants = true;
            }
        }

        /// <summary>
        /// The fields of /proc/&lt;pid&gt;/stat after the command name, which is in parentheses: the
        /// state comes first, then the parent's pid.
        /// </summary>
        static string[] StatFields(int pid) => File.ReadAllText($"/proc/{pid}/stat").Split(") ").Last().Split(' ');

        static int ParentOf(int pid) => OperatingSystem.IsLinux()
            ? int.Parse(StatFields(pid)[1])
            : int.Parse(PramShell.Execute("ps", "-o", "ppid=", "-p", pid.ToString()).StdOut.Trim());

        /// <summary>
        /// A killed process whose parent ended stays listed until init reaps it, though it has exited.
        /// </summary>
        static bool IsZombie(int pid)
        {
            try
            {
                return OperatingSystem.IsLinux() && StatFields(pid)[0] == "Z";
            }
            catch (IOException)
            {
                return true;
            }
        }

        static bool IsCurrentOrDescendant(int pid)
        {
            try
            {
                for (; pid > 1; pid = ParentOf(pid))
                    if (pid == Environment.ProcessId)
                        return true;
            }
            catch (Exception e) when (e is IOException || e is PramException)
            {
                // The process ended while its ancestry was read.
            }

            return false;
        }

        public override IEnumerable<HostProcess> GetProcessesInGroup()
        {
            var pgid = getpgrp();
            // The group is listed by running pgrep with the -ag flags and this group id. Each
            // output line starts with a pid followed by a space.
            foreach (var pgrep_info in PramShell.Execute("pgrep", "-ag", pgid.ToString()).StdOut.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(pgrep_info))
                    continue;
                var pid = int.Parse(pgrep_info.Split(' ')[0]);
                Process child;
                try
                {
                    child = Process.GetProcessById(pid);
                } catch
                {
                    continue;
                }

                if (!child.HasExited && !IsZombie(pid) && (!_onlyDescendants || IsCurrentOrDescendant(pid)))
                    yield return HostProcess.FromProcess(child);
            }
        }
    }
}
