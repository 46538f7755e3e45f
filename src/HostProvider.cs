/*
 * Plugs the machine pram runs on into pram as a provider. It reports a single environment,
 * EnvironmentId.Local, as both the detected and the default one. It picks how to recognize an
 * application folder by the host OS, and it builds controllers on demand. ApplicationControllerFor
 * gets its environment controller through EnvironmentControllerFor, so every call creates fresh
 * controllers and none are shared between calls.
 */
using System;
using System.Collections.Generic;
using NiceIO;

namespace Pram
{
    /// <summary>
    /// The machine pram runs on, as the one environment "local", running native programs that are
    /// deployed as a folder.
    /// </summary>
    public class HostProvider : Provider
    {
        public override string Blurb => "Native applications on the machine pram runs on";

        /// <summary>
        /// This is only help text restating rules applied elsewhere, so it does not follow changes
        /// to the code it describes.
        /// </summary>
        public override string Description => @"Host provider: the machine pram runs on.

Environments: one, with the id 'local'.

Applications: a folder holding a native executable (ELF on Linux, Mach-O on macOS, .exe on Windows). The application id is 'appname:path/within/app/to/exe'. When no id is given, app-id and app-deploy take the folder's name as appname and, as the executable, the file named like the folder, else the only executable at the folder's root, else the first of 'program', 'test' and '_test' found there.

app-deploy copies the folder to pram's directory, under NativeDesktopApplicationController/Installs/local/<application id>, and applications run with that copy as their working directory.

File paths: env-file-pull takes absolute paths on this machine. Relative app-file-pull paths are relative to the application's install folder; without a path, app-file-pull copies the files the application wrote into that folder since it was deployed.";

        /// <summary>
        /// Nothing is probed: the local environment is always reported, and it is the only one.
        /// </summary>
        public override IEnumerable<EnvironmentId> Detect()
        {
            yield return EnvironmentId.Local;
        }

        public override EnvironmentId GetDefault() => EnvironmentId.Local;

        /// <summary>
        /// On Windows the folder is searched for PE files with the exe extension. The other calls
        /// pass no extension and choose Mach-O on macOS, or ELF on any other OS such as Linux.
        /// </summary>
        public override ApplicationId DetectApplicationId(NPath applicationPath) =>
            OperatingSystem.IsWindows()
                ? FolderWithExeApplicationId.DetectFromFolder(applicationPath, ExecutableFileType.PE, "exe")
                : FolderWithExeApplicationId.DetectFromFolder(applicationPath, OperatingSystem.IsMacOS() ? ExecutableFileType.MachO : ExecutableFileType.ELF);

        public override EnvironmentController EnvironmentControllerFor(EnvironmentId environmentId) => new LocalEnvironmentController(environmentId);

        public override ApplicationController ApplicationControllerFor(EnvironmentId environmentId, ApplicationId applicationId) =>
            new NativeDesktopApplicationController(EnvironmentControllerFor(environmentId), applicationId);
    }
}
