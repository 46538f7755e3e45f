/*
 * Options handled by the command-line parser, with conflict checks, limits on how many values are
 * collected, and typed parsing. The option set calls OnParseComplete once per occurrence of an
 * option. Each layer first runs its base: the base records the occurrence and rejects conflicts,
 * then typed values are parsed and collected, then action options run their callback. Collected
 * values stay on the option object for callers to read after parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pram
{
    /// <summary>
    /// Boolean flag that can be set / verified if it has been set
    /// </summary>
    public class PramOption : Option
    {
        /// <summary>
        /// A delegate rather than an array so options can name each other as conflicting even when
        /// declared after this one.
        /// </summary>
        private Func<PramOption[]> ConflictingOptions { get; }
        /// <summary>
        /// Option names used for each occurrence seen so far; other options read this list for
        /// their conflict checks.
        /// </summary>
        private List<string> HasBeenSetUsing { get; } = new List<string>(0);

        protected PramOption(string prototype, string description, Func<PramOption[]> conflictingOptions = null) : base(prototype, description)
        {
            ConflictingOptions = conflictingOptions ?? Array.Empty<PramOption>;
        }

        protected override void OnParseComplete(OptionContext c)
        {
            // Only occurrences already parsed count, so a conflict is reported when the later of
            // the two options on the command line is reached.
            var conflictingOptionArguments = ConflictingOptions().SelectMany(o => o.HasBeenSetUsing).ToArray();
            if (conflictingOptionArguments.Any())
            {
                var conflictingArgumentList = conflictingOptionArguments.Select(o => $"'{o}'").SeparateWithComma();
                throw new PramOptionException(c, $"Invalid argument: '{c.OptionName}' conflicting option(s) found {conflictingArgumentList}.");
            }

            // Recorded only after the conflict check passes.
            HasBeenSetUsing.Add(c.OptionName);
        }
    }

    public class PramOption<T> : PramOption
    {
        /// <summary>
        /// Set only when at least one value was collected, across all occurrences of the option.
        /// </summary>
        public bool IsSet => Values.Any();
        public int MaxValueCount { get; }
        /// <summary>
        /// The last value wins: "-o a -o b" gives Value "b", with Values holding both when
        /// MaxValueCount allows.
        /// </summary>
        public T Value => Values.LastOrDefault();
        public T[] Values { get; private set; } = Array.Empty<T>();

        public PramOption(string prototype, string description, int maxValueCount = 1, Func<PramOption[]> conflictingOptions = null) : base(prototype, description, conflictingOptions)
        {
            MaxValueCount = maxValueCount;
        }

        protected override void OnParseComplete(OptionContext c)
        {
            try
            {
                base.OnParseComplete(c);


                Values = Values.Concat(c.OptionValues.Select(v => ParseValue(v, c))).ToArray();
                // For example, with the default MaxValueCount of 1, a second occurrence makes
                // Values.Length 2 and is rejected.
                if (Values.Length > MaxValueCount)
                    throw new PramOptionException(c, $"Invalid argument: '{c.OptionName}' is specified more than {MaxValueCount} time(s).");
            }
            catch (PramOptionException commandException)
            {
                // Writes the error in red and then lists the options before rethrowing, so parsing
                // still stops.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine();
                Console.Error.WriteLine(commandException.Message);
                Console.ResetColor();
                c.OptionSet.WriteOptionDescriptions(Console.Out);
                throw;
            }
        }

        T ParseValue(string value, OptionContext c)
        {
            // For bool options, a value equal to one of the option's own names is read as true.
            if (typeof(T) == typeof(bool) && Names.Contains(value))
                value = "true";
            try
            {
                return Parse<T>(value, c);
            }
            catch (OptionException commandOptionException)
            {
                var message = commandOptionException.Message;
                // Searches the inner-exception chain for a FormatException; finding one means the
                // text could not be converted to T, so a message naming the value and option
                // replaces the parser's own.
                for (var o = commandOptionException.InnerException; o != null; o = o.InnerException)
                {
                    if (o is FormatException)
                    {
                        message = $"Invalid argument: '{value}' is an invalid value for option '{c.OptionName}'";
                        break;
                    }
                }

                throw new PramOptionException(c, message, commandOptionException);
            }
        }
    }

    /// <summary>
    /// Option which triggers an action as soon as the option is parsed.
    /// 
    /// You can use the Option without arguments. (aka Toggle), as well as with arguments.
    /// 
    /// Examples:
    /// `-h | --help` => Help is triggered.
    /// `-g | --generate` => Generate is triggered.
    /// `-g file1.lua | --generate=file1.lua` => Generate with the file1.lua argument is triggered.
    /// </summary>
    public class PramActionOption<T> : PramOption<T>
    {
        Action<T> Action { get; }

        public PramActionOption(string prototype, string description, Action<T> action, int maxValueCount = 1, Func<PramOption[]> conflictingOptions = null) :
            base(prototype, description, maxValueCount, conflictingOptions)
        {
            Action = action;
        }

        protected override void OnParseComplete(OptionContext c)
        {
            // Runs first so the new values are checked against conflicts and MaxValueCount before
            // the action runs. For example, with one value from an earlier occurrence and one new
            // value, Values.Length is 2 and one value is skipped, so only the new value reaches
            // the action.
            base.OnParseComplete(c);

            // Runs the action for the values of this occurrence alone, the last ones collected.
            foreach (var v in Values.Skip(Values.Length - c.OptionValues.Count))
                Action?.Invoke(v);
        }
    }

}
