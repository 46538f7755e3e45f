using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NiceIO;

namespace Pram.ProcessUtils
{
    /// <summary>
    /// A process running on this host.
    /// </summary>
    public class HostProcess
    {
        public Process Process { get; }

        HostProcess(Process process) => Process = process;

        public static HostProcess FromProcess(Process process) => new HostProcess(process);

        /// <summary>
        /// The running processes whose executable image is the given file.
        /// </summary>
        public static IEnumerable<HostProcess> FromImage(NPath executable)
        {
            var image = executable.RealPath();
            return Process.GetProcesses().Where(p => ImageOf(p) == image).Select(FromProcess).ToArray();
        }

        static NPath ImageOf(Process process)
        {
            try
            {
                return OperatingSystem.IsLinux() ? new NPath($"/proc/{process.Id}/exe").ReadLink() : process.MainModule?.FileName;
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                // Gone, or not ours to look into.
                return null;
            }
        }

        public bool IsCurrent => Process.Id == Environment.ProcessId;

        /// <summary>
        /// Null where the host doesn't tell.
        /// </summary>
        public string CommandLine
        {
            get
            {
                try
                {
                    return OperatingSystem.IsLinux() ? File.ReadAllText($"/proc/{Process.Id}/cmdline").TrimEnd('\0').Replace('\0', ' ') : null;
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Kills the process and those it started; true when it is gone within the timeout.
        /// </summary>
        public bool Kill(Timeout timeout)
        {
            try
            {
                Process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // It has exited already.
            }

            return Process.WaitForExit(timeout.IsInfinite ? -1 : (int)timeout.Value.TotalMilliseconds);
        }

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);

        public void BringToFront()
        {
            if (OperatingSystem.IsWindows())
                SetForegroundWindow(Process.MainWindowHandle);
            else
                Log.Line($"Process {Process.Id} is already running; bringing a window to the front is not supported on this host.", LogLevel.Verbose);
        }
    }
}
