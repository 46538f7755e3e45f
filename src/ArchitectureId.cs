/*
 * Canonical processor architecture ids, each carrying a list of alias labels. Every instance
 * registers itself in a shared set when it is constructed, and From maps a label to the first
 * registered id whose aliases match it case-insensitively. Host detects the current machine's
 * architecture lazily, once, by asking the operating system.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Pram
{
    public sealed class ArchitectureId : StringId<ArchitectureId>
    {
        private List<string> Aliases { get; }

        private ArchitectureId(string architectureId, params string[] aliases) : base(architectureId)
        {
            // The canonical name joins its own aliases, so From("x86_64") finds x64 just as
            // From("amd64") does.
            Aliases = new List<string>(aliases) {architectureId};
            UnificationSet.Add(this);
        }

        public override int GetHashCode() => base.GetHashCode();

        public override bool Equals(object other) => base.Equals(other);

        public static bool operator !=(ArchitectureId id1, ArchitectureId id2) => !(id1 == id2);

        public static bool operator ==(ArchitectureId id1, ArchitectureId id2)
            => ReferenceEquals(id1, null) ? ReferenceEquals(id2, null) : id1.Equals(id2);

        public static ArchitectureId Create(string name, params string[] aliases) => new ArchitectureId(name, aliases);

        public static ArchitectureId From(string architectureLabel)
        {
            if (architectureLabel == null || string.IsNullOrEmpty(architectureLabel))
                return NotAvailable;

            // An unknown label creates a new lowercased id, which the constructor registers, so a
            // later From("RISCV64") or From("riscv64") resolves to that instance.
            return UnificationSet.FirstOrDefault(arch =>
                arch.Aliases.Any(alias => alias.Equals(architectureLabel, StringComparison.InvariantCultureIgnoreCase)))
                   ?? new ArchitectureId(architectureLabel.ToLowerInvariant());
        }

        public static IEnumerable<ArchitectureId> From(IEnumerable<string> architectureLabels)
            => architectureLabels.Select(From);

        public static ArchitectureId Host => _host.Value;

        private static readonly Lazy<ArchitectureId> _host = new Lazy<ArchitectureId>(() =>
        {
            if (OperatingSystem.IsLinux())
                return From(ProcessUtils.PramShell.Execute("uname", "-m").StdOut.Trim());

            // A machine-level value such as "AMD64" becomes "amd64", which is an alias of x64.
            if (OperatingSystem.IsWindows())
                return From(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE",
                    EnvironmentVariableTarget.Machine)?.ToLowerInvariant());

            if (OperatingSystem.IsMacOS())
            {
                var isTranslated =
                    ProcessUtils.PramShell.Execute("sysctl", new [] {"sysctl.proc_translated"}, false);
                // When sysctl reports proc_translated as 1, the process is running translated on
                // Apple silicon and uname -m would report x86_64, so Arm64 is returned directly; a
                // failed query falls through to uname.
                if (isTranslated.Success && isTranslated.StdOut.Trim().EndsWith('1'))
                    return Arm64;
                
                return From(ProcessUtils.PramShell.Execute("uname", "-m").StdOut.Trim());
            }

            // Other systems fall back to pointer size: 4 bytes gives x86, and any other size gives
            // x64.
            return IntPtr.Size == 4 ? x86 : x64;
        });

        /// <summary>
        /// This must stay declared before the architecture properties below: static initializers
        /// run in textual order, and each Create call adds to this set.
        /// </summary>
        private static ConcurrentBag<ArchitectureId> UnificationSet { get; } = new ConcurrentBag<ArchitectureId>();

        public static ArchitectureId x86 { get; } = Create("x86", "i386", "i686");
        public static ArchitectureId x64 { get; } = Create("x86_64", "amd64", "x64");

        public static ArchitectureId Arm64 { get; } = Create("aarch64", "arm64", "arm64-v8a");
        public static ArchitectureId Armv7 { get; } = Create("armv7", "armeabi-v7a", "armv7l");
        public static ArchitectureId Arm { get; } = Create("arm", "armeabi");

        public static ArchitectureId Wasm { get; } = Create("wasm");
        public static ArchitectureId AsmJs { get; } = Create("asmjs");

        public static ArchitectureId NotAvailable { get; } = Create("N/A");
    }
}
