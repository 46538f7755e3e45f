using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        /// Constructing this class makes the current process a session leader. setsid fails when
        /// the process already leads a process group, and that failure throws here.
        /// </summary>
        public ProcessGroupPosix()
        {
            var ret = setsid();
            if (ret == -1)
                throw new PramException($"Failed to create a session with setsid, failed with {Marshal.GetLastWin32Error()}");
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

                if (!child.HasExited)
                    yield return HostProcess.FromProcess(child);
            }
        }
    }
}
