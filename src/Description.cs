/*
 * Builds the help text for environment properties: a fixed sample listing, then a table of every
 * property declared with StandardizedPropertyAttribute in the Property assembly, sorted by group.
 * The table ends with a custom.* catch-all line.
 */
using System.Linq;
using NiceIO;

namespace Pram {
    static class Description {
        /// <summary>
        /// Each table row left-aligns the name in 28 columns and ends with a newline, so the
        /// custom.* line appended last lines up with the rows above it.
        /// </summary>
        public static string Properties => $@"
Sample Output:
  env.name: SHIELD Android TV
  cpu.arch: aarch64
  env.supported_archs: [aarch64, armv7, armv6]
  env.version: 9.0
  custom.ro.product.cpu.abi: arm64-v8a
  custom.ro.product.cpu.abilist: 'arm64-v8a,armeabi-v7a,armeabi'
  custom.ro.product.cpu.abilist32: 'armeabi-v7a,armeabi'
  custom.sysctl.net.ipv4.ip_default_ttl: 64
  custom.sysctl.net.ipv4.ip_dynaddr: 0
  custom.sysctl.net.ipv4.ip_early_demux: 1
  custom.sysctl.net.ipv4.ip_forward: 0
  custom.sysctl.vm.overcommit_memory: 1
  custom.meminfo.MemTotal: 3020956 kB
  custom.meminfo.MemFree: 191388 kB
  custom.meminfo.MemAvailable: 1299560 kB
  'custom.key with unsafe chars & in name?': 'value with unsafe ''chars'''

Standardized Properties:
" + typeof(Property)
                .Assembly.FindAllAttributeInstancesIn<StandardizedPropertyAttribute, Property>()
                .OrderBy(a => a.Group)
                .Select(a => $"  {a.Name,-28} {a.Description}\n")
                .SeparateWith("") + $"  {"custom.*",-28} Platform specific properties.";
    }
}
