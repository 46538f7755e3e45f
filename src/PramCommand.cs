/*
 * Handles one subcommand that takes positional arguments. The constructor builds its help text
 * from the argument list. Invoke lets the option parser pull out options and anything after "--".
 * It then checks how many positional values remain and assigns them to the declared arguments in
 * order. Finally it runs the Run callback inside a Profile section. Argument objects are filled by
 * calling Set or by assigning Values on them, so the callback reads the parsed input from the same
 * instances passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pram
{
    /// <summary>
    /// Capture commands like: `deploy`, `run`, `clean`, etc
    /// </summary>
    class PramCommand : Command
    {
        /// <summary>
        /// Positional arguments in declaration order; binding and missing-argument checks follow
        /// this order.
        /// </summary>
        private PramCommandArgument[] PramCommandArguments { get; }

        public PramCommand(string command, string description) : this(command, description, Array.Empty<PramCommandArgument>())
        {
        }

        public PramCommand(string command, PramCommandArgument commandArg1, string description) : this(command, description, new[]{ commandArg1}) { }
        public PramCommand(string command, PramCommandArgument commandArg1,PramCommandArgument commandArg2, string description) : this(command, description, new[]{ commandArg1, commandArg2}) { }
        public PramCommand(string command, PramCommandArgument commandArg1, PramCommandArgument commandArg2, PramCommandArgument commandArg3, string description) : this(command, description, new[]{ commandArg1, commandArg2, commandArg3}) { }

        public PramCommand(string command, PramCommandArgument commandArg1, PramCommandArgument commandArg2, PramCommandArgument commandArg3, PramCommandArgument commandArg4, string description) : this(command, description, new[]{ commandArg1, commandArg2, commandArg3, commandArg4}) { }


        /// <summary>
        /// The public overloads exist so callers can list up to four arguments before the
        /// description; they all end here.
        /// </summary>
        PramCommand(string command, string description, params PramCommandArgument[] commandArgs) : base(command, description)
        {
            PramCommandArguments = commandArgs;

            //The options of command are initialized in the constructor, as we need to display them in help command
            Options = new OptionSet
            {
                "",
                $"Usage: dotnet pram.dll [OPTIONS] {command} [CMD_OPTIONS] {commandArgs.Select(a => a.NameString).SeparateWithSpace()}",
                "",
                description,
                "",
            };

            //hidden entries are skipped
            foreach (var o in commandArgs.Where(a => !a.IsHidden).Select(a => a.OptionString))
                Options.Add(o);
        }


        public override int Invoke(IEnumerable<string> arguments)
        {
            var argumentsAfterHyphen = new List<string>();
            // Parse returns the values it did not recognise as options; those are the positional
            // values bound below.
            var commandArgValues = Options.Parse(arguments, argumentsAfterHyphen);

            var numConsumedCommandArgs = PramCommandArguments.Length;

            // A trailing multi-argument takes every value from where it binds below, so no
            // value counts as unknown.
            if (PramCommandArguments.LastOrDefault() is PramCommandMultiArgument lastArg)
            {
                lastArg.Values = Array.Empty<string>();
                numConsumedCommandArgs = int.MaxValue;
            }

            if (PramCommandArguments.LastOrDefault() is PramCommandArgumentsAfterDoubleHyphen argumentsAfterDoubleHyphen)
            {
                // Values after "--" go to this argument only; it takes no positional value, so it
                // is removed from the count of accepted values.
                argumentsAfterDoubleHyphen.Values = argumentsAfterHyphen.ToArray();
                numConsumedCommandArgs--;
            }
            else if (argumentsAfterHyphen.Any())
                throw new PramOptionException(this, "Did not expect any additional arguments after '--'");

            // For example, with two plain arguments and three values, the third is reported as
            // unknown.
            if (numConsumedCommandArgs < commandArgValues.Count)
                throw new PramOptionException(this, "Unknown argument(s): " + commandArgValues.Skip(numConsumedCommandArgs).SeparateWithSpace());

            // Optional arguments take a value only when there are more values than required
            // arguments still to come. Example with <a> [b] <c>: for values x y, a=x, b is skipped
            // because one value must be left for c, and c=y; for values x y z, b also binds and
            // gets y.
            int values_consumed = 0;
            for (int i = 0; i < PramCommandArguments.Length; ++i)
            {
                var current_arg = PramCommandArguments[i];
                // A required argument with no value left fails here, even if earlier optional
                // arguments were skipped.
                if (current_arg.Required && commandArgValues.Count <= values_consumed)
                    throw new PramOptionException(this, "Missing argument " + current_arg.NameString);

                if (commandArgValues.Count > values_consumed)
                {
                    //Determine how many required arguments still follow
                    var numRequiredArgsToFollow = PramCommandArguments.Skip(i+1).Count(c => c.Required);

                    if (current_arg.Required || numRequiredArgsToFollow < commandArgValues.Count - values_consumed)
                    {
                        current_arg.Set(commandArgValues[values_consumed]);
                        // A multi-argument takes the rest from here, which is before its own
                        // position where an optional argument took no value.
                        if (current_arg is PramCommandMultiArgument multiArg)
                            multiArg.Values = commandArgValues.Skip(values_consumed).ToArray();
                        ++values_consumed;
                    }
                }
            }

            Log.Text("Successfully parsed commandline: " + Environment.CommandLine, LogLevel.Verbose);
            // Run receives the same positional values, including those already bound to arguments;
            // a null Run gives exit code 0.
            return Profile.Section($"{Name} {commandArgValues.SeparateWithSpace()}", () => Run?.Invoke(commandArgValues) ?? 0);
        }
    }
}
