/*
 * Exception for bad command-line input that reports itself as it is built. Each constructor prints
 * the command line, a blank line, the message in red and then help text. Creating one produces
 * this output even if the exception is later caught.
 */
using System;

namespace Pram
{
    class PramOptionException : Exception
    {
        public PramOptionException(PramCommand command, string message, Exception innerException = null) : base(message, innerException)
        {
            command.CommandSet.Error.WriteLine(Environment.CommandLine);
            command.CommandSet.Error.WriteLine();

            Console.ForegroundColor = ConsoleColor.Red;
            command.CommandSet.Error.WriteLine(message);
            Console.ResetColor();
            // Shows the help for this command alone by passing its name to a fresh HelpCommand on
            // the same command set.
            new HelpCommand(){CommandSet = command.CommandSet}.Invoke(command.Name.AsEnumerable());
        }

        public PramOptionException(OptionContext context, string message, Exception innerException = null) : base(message, innerException)
        {
            Console.Error.WriteLine(Environment.CommandLine);
            Console.Error.WriteLine();

            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine(message);
            Console.ResetColor();
            context.OptionSet.WriteOptionDescriptions(Console.Out);
        }
    }
}
