/*
 * Abstract base for driving one application inside one environment. It deploys the application,
 * starts it attached or detached, waits for it to run, kills it, reads its status and pulls files
 * from it, and subclasses supply each platform's steps. Deploy holds a lock file while it checks
 * the package path and then hands off to DeployInternal. The lock, cache, resource and install
 * paths all hang off a base directory taken from the concrete controller type, so each controller
 * type keeps its own tree, split further by environment and application id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using NiceIO;
namespace Pram
{
    public abstract class ApplicationController
    {
        // Messages to be written to the application's stderr and get interpreted by this class as emitted messages that should not propagate
        // to the caller, but instead will change behavior, and be suppressed from the application's stderr stream.
        public const string StartAttachedInstrumentationMessagePrefix = "### Pram ###";
        /// <summary>
        /// Matches a whole stderr line such as "### Pram ### Application Exit Code: -3" and
        /// captures "-3" in the exitcode group; the minus sign is optional, so a code of 0 captures
        /// "0".
        /// </summary>
        public static readonly Regex StartAttachedInstrumentationErrorMessageRegex =
            new Regex($"^{StartAttachedInstrumentationMessagePrefix} Application Exit Code: (?<exitcode>-?\\d+)$");

        public EnvironmentId EnvironmentId => EnvironmentController.EnvironmentId;
        public ApplicationId ApplicationId { get; }

        protected EnvironmentController EnvironmentController { get; }

        protected ApplicationController(EnvironmentController environmentController, ApplicationId applicationId)
        {
            EnvironmentController = environmentController;
            ApplicationId = applicationId;
        }

        /// <summary>
        /// The lock sits under the base directory, named after the environment id with its
        /// extension swapped to .deploy-lock, so each controller type has one lock per environment.
        /// </summary>
        protected NPath DeploymentLockFilePath => BaseDir.Combine(EnvironmentId.ToNPath()).ChangeExtension(".deploy-lock");

        public void Deploy(
            NPath applicationPath,
            DeploymentSchemeHint deploymentSchemeHint)
        {
            // The lock file created inside the profiled section is disposed only when this using
            // block ends, so the path check and DeployInternal both run while it is held.
            using (Profile.Section("Acquiring deployment lock file",
                () => new LockFile(DeploymentLockFilePath),
                null))
            {
                if (!applicationPath.Exists())
                    throw new Exceptions.PramFileNotFoundException(applicationPath);

                DeployInternal(applicationPath, deploymentSchemeHint);
            }
        }

        protected void WaitForApplicationToStart(Timeout waitTimeout)
        {
            // A zero timeout skips the wait entirely, without even one status check.
            if (waitTimeout == Timeout.Zero)
                return;

            Profile.Section($"Wait for {ApplicationId} to start.", () =>
            {
                var started = Stopwatch.StartNew();
                while (true)
                {
                    if (GetStatus() == ApplicationStatus.Running)
                        return;

                    // An infinite timeout never throws, so the loop then ends only once GetStatus
                    // reports Running; with a 5 second timeout the status is polled about every
                    // 100 ms, roughly 50 times, before the exception.
                    if (!waitTimeout.IsInfinite && started.Elapsed > waitTimeout.Value)
                        throw new Exceptions.PramException(
                            $"Launch command was successful, however, within a wait time {waitTimeout}," +
                            $" the application was not detected running. The application likely failed to start," +
                            $" crashed or finished too quickly '{ApplicationId}'.");

                    Thread.Sleep(100);
                }
            });
        }

        // <remarks>This function may throw a PramException if the application fails to open.</remarks>
        protected abstract void DeployInternal(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint);

        public abstract void StartDetached(bool waitForApplicationStart, params string[] arguments);

        // stdout and stderr can be null to explicitly opt out from capturing the output.
        // <remarks>The caller is responsible for disposing stdout and stderr.</remarks>
        public abstract int StartAttached(Timeout startupWaitTimeout, Stream standardOut, Stream standardError, params string[] applicationArguments);

        public abstract void Kill();

        public void PullFile(NPath sourcePath, NPath hostTargetPath)
        {
            // Relative paths are resolved by the subclass against the application, while absolute
            // ones go straight to the environment controller.
            if (sourcePath.IsRelative)
                PullFileWithApplicationRelativePath(sourcePath, hostTargetPath);
            else
                EnvironmentController.PullFile(sourcePath, hostTargetPath);
        }

        protected abstract void PullFileWithApplicationRelativePath(NPath relativeSourcePath, NPath hostTargetPath);

        private NPath BaseDir => PramUtil.PramDirectoryFromType(GetType());
        private NPath CacheDir => BaseDir.Combine("Cache");

        public void ClearCache()
        {
            // Only the contents are removed and the directories themselves remain; the resource
            // and install directories are left untouched.
            ApplicationCacheDir.DeleteContents();
            EnvironmentApplicationCacheDir.DeleteContents();
        }

        /// <summary>
        /// Each access of these directory properties creates the directory if it is missing, so
        /// callers can write into the result at once.
        /// </summary>
        protected NPath ApplicationCacheDir => CacheDir.Combine(ApplicationId.ToNPath()).EnsureDirectoryExists();

        protected NPath EnvironmentApplicationCacheDir => CacheDir
            .Combine(EnvironmentId.ToNPath(), ApplicationId.ToNPath())
            .EnsureDirectoryExists();

        protected NPath ControllerResourceDir => CacheDir.Combine("Resources").EnsureDirectoryExists();

        protected NPath EnvironmentApplicationInstallDir => BaseDir.Combine("Installs")
            .Combine(EnvironmentId.ToNPath(), ApplicationId.ToNPath()).EnsureDirectoryExists();

        public abstract void PullAllApplicationFiles(NPath hostTargetDirectory);

        public abstract ApplicationStatus GetStatus();

        public override string ToString() => $"{EnvironmentId} {ApplicationId}";
    }

    public abstract class ApplicationController<TEnvironmentController> : ApplicationController
        where TEnvironmentController : EnvironmentController
    {
        /// <summary>
        /// The cast always holds because the only constructor accepts a TEnvironmentController and
        /// passes it to the base.
        /// </summary>
        protected new TEnvironmentController EnvironmentController => (TEnvironmentController)base.EnvironmentController;

        protected ApplicationController(TEnvironmentController environmentController, ApplicationId applicationId)
            : base(environmentController, applicationId)
        {
        }
    }
}
