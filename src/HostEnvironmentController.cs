/*
 * Base for controllers whose environment is the local host itself: construction rejects any id
 * other than EnvironmentId.Local, and pulling a file becomes a local copy.
 */
using NiceIO;
using Pram.Exceptions;

namespace Pram
{
    using static PramFileNotFoundNPathExtensions;

    public abstract class HostEnvironmentController : EnvironmentController
    {
        protected HostEnvironmentController(EnvironmentId environmentId)
            : base(environmentId)
        {
            if (environmentId != EnvironmentId.Local)
                throw new PramException($"Invalid environment id: {environmentId}");
        }

        public override void PullFile(NPath absoluteEnvironmentSourcePath, NPath hostTargetPath)
        {
            // Rejects a relative source with PramException before copying, because on the host the
            // environment path is an ordinary file system path.
            if (absoluteEnvironmentSourcePath.IsRelative)
                throw new PramException($"Expected an absolute path on local host. {absoluteEnvironmentSourcePath.InQuotes()} is relative.");

            absoluteEnvironmentSourcePath.CopyWithDestinationDirectoryHandling(hostTargetPath);
        }
    }
}
