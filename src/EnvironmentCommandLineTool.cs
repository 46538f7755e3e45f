/*
 * Adapts a shared CommandLineTool to one target environment. Each call's arguments pass through
 * InjectEnvironmentArguments before the command is built, and running the command, including its
 * error handling, is left to the wrapped tool.
 */
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Pram.ProcessUtils;

namespace Pram {
    public abstract class EnvironmentCommandLineTool : CommandWrapper {
        public EnvironmentId EnvironmentId { get; }
        public CommandLineTool CommandLineTool { get; }
        
        protected abstract IEnumerable<string> InjectEnvironmentArguments(IEnumerable<string> arguments);

        protected EnvironmentCommandLineTool(EnvironmentId environmentId, CommandLineTool commandLineTool) {
            EnvironmentId = environmentId;
            CommandLineTool = commandLineTool;
        }

        /// <summary>
        /// The argument rewrite happens before the inner tool builds the command, so the built
        /// command already carries the environment arguments.
        /// </summary>
        protected internal override PramShell.Command CreateCommand(IEnumerable<string> arguments, NPath workingDirectory = null)
            => CommandLineTool.CreateCommand(InjectEnvironmentArguments(arguments), workingDirectory);

        /// <summary>
        /// Invocation goes through the wrapped tool, so CRLF normalisation and troubleshooting
        /// hints still apply.
        /// </summary>
        protected internal override PramShell.Result InvokeCommand(PramShell.Command command, Timeout timeout, bool throwOnFailure, Stream appOutput, Stream appError)
            => CommandLineTool.InvokeCommand(command, timeout, throwOnFailure, appOutput, appError);
    }
}
