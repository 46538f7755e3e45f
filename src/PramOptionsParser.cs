/*
 * Entries that appear in a command set's option list. Using PramCommandEnvVar on the command line
 * stops parsing with an error telling the user to set it as an environment variable.
 */
using System;

namespace Pram
{
    /// <summary>
    /// Filter out env vars
    /// </summary>
    class PramCommandEnvVar : PramCommandOption
    {
        public PramCommandEnvVar(string name, string description) : base(name, description)
        {
        }

        protected override void OnParseComplete(OptionContext c)
        {
            throw new PramOptionException(c, $"Invalid Argument: {CommandName}, should be set as an Environment Variable not a parameter.");
        }
    }

    class PramCommandOption : CommandOption
    {
        /// <summary>
        /// Wraps a new Command carrying the same name and description.
        /// </summary>
        protected PramCommandOption(string name, string description) : base(new Command(name, description), name, false)
        {
        }
    }
}
