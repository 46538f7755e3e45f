/*
 * Manages a desktop application that lives in a folder with an executable inside it. Deploying
 * copies the folder into the environment's install directory and saves a snapshot of the deployed
 * files in the cache directory. PullAllApplicationFiles later compares the install directory
 * against that snapshot to pull back only files created since. Starting, killing and status all
 * find the running application by looking up host processes whose image is the installed
 * executable path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;
using static Pram.ProcessUtils.PramShell;

namespace Pram
{
    public class NativeDesktopApplicationController : ApplicationController
    {
        /// <summary>
        /// Built anew from ApplicationId on each access; PathWithinApp gives the executable's path
        /// relative to the application folder.
        /// </summary>
        FolderWithExeApplicationId FolderWithExeApplicationId => new(ApplicationId);
        NPath ExecutableAbsolutePath => EnvironmentApplicationInstallDir.Combine(FolderWithExeApplicationId.PathWithinApp);

        /// <summary>
        /// Snapshot of the files written by the last deployment, used to find files that were added to the
        /// install directory afterwards.
        /// </summary>
        NPath CachedDeployState => EnvironmentApplicationCacheDir.Combine("pram-deploystate.txt");

        public NativeDesktopApplicationController(EnvironmentController environmentController, ApplicationId applicationId) : base(environmentController, applicationId)
        {
        }

        protected override void DeployInternal(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            // Checks the executable in the source folder before copying, so a wrong folder fails
            // before the install directory is touched.
            var executable = applicationPath.Combine(FolderWithExeApplicationId.PathWithinApp);
            if (!executable.FileExists())
                throw new PramFileNotFoundException(executable);

            applicationPath.MakeAbsolute().SyncContents(EnvironmentApplicationInstallDir, null, null);
            // The snapshot lists the source folder's files as deployed; it is the baseline that
            // PullAllApplicationFiles diffs against.
            var snapshot = FileDeployStateLocal.CreateFromFilesystem(new DirectoryMapping(applicationPath)).CreateSnapshot();
            CachedDeployState.WriteAllText(snapshot.ToString());
        }

        public override void StartDetached(bool waitForApplicationStart, params string[] arguments)
        {
            // At most one instance is started; a running one is brought to the front instead, and
            // the new arguments are not passed to it.
            var alreadyRunning = GetProcesses().FirstOrDefault();

            if (alreadyRunning != null)
            {
                alreadyRunning.BringToFront();
                return;
            }

            PramShell.Command command = new PramShell.Command
            {
                Executable = ExecutableAbsolutePath,
                Arguments = arguments,
                WorkingDirectory = EnvironmentApplicationInstallDir
            };

            ExecuteAndDetach(command);
            // With waitForApplicationStart false, the wait runs with a zero timeout rather than
            // being skipped.
            WaitForApplicationToStart(waitForApplicationStart ? Timeout.FromSeconds(5) : Timeout.Zero);
        }

        public override int StartAttached(Timeout waitTimeout, Stream appOutput, Stream appError, params string[] arguments)
        {
            PramShell.Command command = new PramShell.Command
            {
                Executable = ExecutableAbsolutePath,
                Arguments = arguments,
                WorkingDirectory = EnvironmentApplicationInstallDir
            };

            // Refuses to start while any matching process exists, so the exit code returned always
            // belongs to the process started here.
            if (GetProcesses().Any())
                throw new PramException("Application is already running");

            // Failures do not throw here, so a non-zero exit code reaches the caller; a timeout
            // still throws through ThrowOnTimeout.
            return Execute(command, waitTimeout, throwOnFailure: false, appOutput: appOutput, appError: appError).ThrowOnTimeout().ExitCode;
        }

        public override void Kill()
        {
            // Any stops at the first process whose Kill reports it still alive, and that case
            // throws.
            if (GetProcesses().Any(process => !process.Kill(PramShell.DefaultTimeout)))
                throw new PramException($"Attempted to kill application, but application is still alive: {ApplicationId}");
        }

        protected override void PullFileWithApplicationRelativePath(NPath relativeSourcePath, NPath hostTargetPath)
        {
            EnvironmentController.PullFile(EnvironmentApplicationInstallDir.Combine(relativeSourcePath), hostTargetPath);
        }

        public override void PullAllApplicationFiles(NPath hostTargetDirectory)
        {
            var currentState = FileDeployStateLocal.CreateFromFilesystem(new DirectoryMapping(EnvironmentApplicationInstallDir));
            var lastDeployedState = FileDeployStateSnapshot.ParseSnapshotFile(CachedDeployState);
            // Only entries marked Added are pulled, meaning files in the install directory that
            // the last deployment's snapshot lacks; each keeps its relative path under
            // hostTargetDirectory.
            foreach (var d in currentState.Diff(lastDeployedState).Where(d => d.Added()))
            {
                EnvironmentController.PullFile(d.Entry.LocalPath, hostTargetDirectory.Combine(d.Entry.TargetEnvironmentPath));
            }
        }

        public override ApplicationStatus GetStatus()
        {
            // No process found is reported as Unknown rather than a stopped state.
            if (!GetProcesses().Any())
                return ApplicationStatus.Unknown;

            return ApplicationStatus.Running;
        }

        /// <summary>
        /// Matches processes by executable image path, so any process running the installed
        /// executable counts, however it was started.
        /// </summary>
        IEnumerable<HostProcess> GetProcesses() => HostProcess.FromImage(ExecutableAbsolutePath);
    }
}
