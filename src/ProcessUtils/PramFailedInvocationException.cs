/*
 * Exception raised when a process run did not succeed. It keeps the failed Result and builds its
 * message from it; PramShell's Result.ThrowIfNotSuccessful is what raises it.
 */
using System;
using Pram.Exceptions;

namespace Pram.ProcessUtils
{
    public class PramFailedInvocationException : PramException
    {
        public PramShell.Result Result { get; }

        private static string GetMessage(PramShell.Result result, string troubleshootInfo)
        {
            // Timeout and non-zero exit messages include stderr, then stdout, then the
            // troubleshooting text. A Success result gets a one-line message. Any other enum value
            // throws ArgumentOutOfRangeException while the exception is being constructed.
            return result.ExitReason switch
            {
                PramShell.ExitReason.ReachedTimeout =>
                    $"'{result.Command}' didn't finish within timeout of {result.UsedTimeout}.\nErr:\n{result.StdErr}\nOut:" +
                    $"\n{result.StdOut}\n" + troubleshootInfo,
                PramShell.ExitReason.NonZeroExitCode =>
                    $"'{result.Command}' returned with exit code {result.ExitCode}.\nErr:\n{result.StdErr}\nOut:\n{result.StdOut}\n"
                    + troubleshootInfo,
                PramShell.ExitReason.Success => $"'{result.Command}' exited successfully",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public PramFailedInvocationException(PramShell.Result result, string troubleshootInfo = "") : base(GetMessage(result, troubleshootInfo))
        {
            Result = result;
        }
    }
}
