/*
 * Reports the local machine's properties: its OS description and version, and the host
 * architecture, which is also listed as the only supported architecture. Memory figures are added,
 * parsed from /proc/meminfo, when that file exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NiceIO;

namespace Pram
{
    /// <summary>
    /// The machine pram runs on, as the host provider's environment.
    /// </summary>
    public class LocalEnvironmentController : HostEnvironmentController
    {
        public LocalEnvironmentController(EnvironmentId environmentId) : base(environmentId)
        {
        }

        public override IEnumerable<Property> GetProperties()
        {
            // FileExists is checked first, so hosts without this file simply get no memory
            // properties.
            var memInfo = new NPath("/proc/meminfo");
            return new Property[]
                {
                    new Property.EnvName(RuntimeInformation.OSDescription),
                    new Property.EnvVersion(Environment.OSVersion.Version),
                    new Property.CpuArchitecture(ArchitectureId.Host),
                    new Property.EnvSupportedArchitectures(ArchitectureId.Host),
                }
                .Concat(memInfo.FileExists() ? PropertyParser.MemInfo(memInfo.ReadAllText()) : Enumerable.Empty<Property>());
        }
    }
}
