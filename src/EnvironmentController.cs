/*
 * Abstract base for per-environment controllers: each one is bound to one EnvironmentId and must
 * supply property listing and file pulling.
 */
using System.Collections.Generic;
using NiceIO;

namespace Pram {
    public abstract class EnvironmentController {
        public EnvironmentId EnvironmentId { get; }

        protected EnvironmentController(EnvironmentId environmentId) => EnvironmentId = environmentId;

        public abstract IEnumerable<Property> GetProperties();
        /// <summary>
        /// The parameter name requires an absolute source path on the environment.
        /// </summary>
        public abstract void PullFile(NPath absoluteEnvironmentSourcePath, NPath hostTargetPath);
    }
}
