using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Pram.ProcessUtils
{
    /// <summary>
    /// The processes that pram and what it starts run in, so that pram can find those it leaves
    /// behind. The current process is always one of them.
    /// </summary>
    public abstract class ProcessGroup
    {
        public abstract IEnumerable<HostProcess> GetProcessesInGroup();

        public static ProcessGroup GetOrCreate() =>
            OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() ? new ProcessGroupPosix() : new CurrentProcessOnly();

        /// <summary>
        /// Where no process group is made, only the current process is known to be pram's.
        /// </summary>
        class CurrentProcessOnly : ProcessGroup
        {
            public override IEnumerable<HostProcess> GetProcessesInGroup() => new[] { HostProcess.FromProcess(Process.GetCurrentProcess()) };
        }
    }
}
