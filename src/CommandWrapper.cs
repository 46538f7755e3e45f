/*
 * Abstract base for anything that turns an argument list into a PramShell command and runs it.
 * Subclasses supply CreateCommand and InvokeCommand. All public Execute overloads build a command
 * first and then invoke it, filling in defaults: PramShell.DefaultTimeout, throwing on failure,
 * and null output and error streams. Because of this split, a wrapper can rewrite arguments in
 * CreateCommand and still reuse another wrapper's invocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;

namespace Pram {
    public abstract class CommandWrapper {
        /// <summary>
        /// Builds the command only and starts nothing. A null working directory is passed on to the
        /// command unchanged.
        /// </summary>
        protected internal abstract PramShell.Command CreateCommand(IEnumerable<string> arguments, NPath workingDirectory = null);
        
        /// <summary>
        /// Runs a command built by CreateCommand. The throwOnFailure flag and the optional streams
        /// are forwarded by every overload below.
        /// </summary>
        protected internal abstract PramShell.Result InvokeCommand(PramShell.Command command, Timeout timeout, bool throwOnFailure, Stream appOutput, Stream appError);
        
        /*
         * Parameterless overloads. Useful for command wrappers defining only a single command such as lipo or codesign.
         */

        public PramShell.Result Execute(bool throwOnFailure, Stream appOutput = null, Stream appError = null) =>
            InvokeCommand(CreateCommand(Array.Empty<string>()), PramShell.DefaultTimeout, throwOnFailure, appOutput, appError);

        /// <summary>
        /// Runs with no arguments but a caller-chosen timeout. It throws on failure unless told
        /// otherwise.
        /// </summary>
        public PramShell.Result Execute(Timeout timeout, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null) =>
            InvokeCommand(CreateCommand(Array.Empty<string>()), timeout, throwOnFailure, appOutput, appError);

        /// <summary>
        /// The params overloads take no streams and always throw on failure, except ExecuteNoThrow,
        /// which returns the failed result instead.
        /// </summary>
        public PramShell.Result Execute(params string[] arguments) =>
            InvokeCommand(CreateCommand(arguments), PramShell.DefaultTimeout, true, null, null);
        
        public PramShell.Result ExecuteNoThrow(params string[] arguments) =>
            InvokeCommand(CreateCommand(arguments), PramShell.DefaultTimeout, false, null, null);

        public PramShell.Result Execute(Timeout timeout, params string[] arguments) =>
            InvokeCommand(CreateCommand(arguments), timeout, true, null, null);

        /// <summary>
        /// Same as the params form, but also takes an enumerable argument list, a choice of
        /// throwOnFailure, and output streams.
        /// </summary>
        public PramShell.Result Execute(IEnumerable<string> arguments, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null) =>
            InvokeCommand(CreateCommand(arguments), PramShell.DefaultTimeout, throwOnFailure, appOutput, appError);
        
        public PramShell.Result Execute(IEnumerable<string> arguments, Timeout timeout, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null) =>
            InvokeCommand(CreateCommand(arguments), timeout, throwOnFailure, appOutput, appError);

        /// <summary>
        /// The only overload that sets a working directory; all the others pass null to
        /// CreateCommand.
        /// </summary>
        public PramShell.Result Execute(IEnumerable<string> arguments, NPath workingDirectory, Timeout timeout, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null) =>
            InvokeCommand(CreateCommand(arguments, workingDirectory), timeout, throwOnFailure, appOutput, appError);
    }
}
