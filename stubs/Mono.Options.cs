// Stand-in for the in-source copy of the Mono.Options parser that pram had changed (the served
// Mono.Options package differs: Run returns void, no hidden commands, no list for what follows
// "--"). Written from pram's calls alone: commands, options, "@file" argument sources and help.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mono.Options
{
    public class OptionContext
    {
        public Option Option { get; set; }
        public string OptionName { get; set; }
        public List<string> OptionValues { get; } = new List<string>();
        public OptionSet OptionSet { get; set; }
    }

    public class OptionException : Exception
    {
        public string OptionName { get; }

        public OptionException(string message, string optionName, Exception innerException = null) : base(message, innerException)
        {
            OptionName = optionName;
        }
    }

    public abstract class Option
    {
        public string Prototype { get; }
        public string Description { get; }
        public string[] Names { get; }
        internal bool ValueRequired => Prototype.EndsWith("=");

        protected Option(string prototype, string description)
        {
            Prototype = prototype;
            Description = description;
            // Only a trailing '=' marks a value here. Mono.Options also reads ':' as an optional
            // value, so a prototype such as "v:" keeps the colon in its name in this stub.
            Names = prototype.TrimEnd('=').Split('|');
        }

        protected abstract void OnParseComplete(OptionContext c);

        internal void Invoke(OptionContext c) => OnParseComplete(c);

        internal string NamesText => string.Join(", ", Names.Select(n => (n.Length == 1 ? "-" : "--") + n)) + (ValueRequired ? "=VALUE" : "");

        protected static T Parse<T>(string value, OptionContext c)
        {
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception e)
            {
                throw new OptionException($"Could not convert string '{value}' to type {typeof(T).Name} for option '{c.OptionName}'.", c.OptionName, e);
            }
        }
    }

    public class CommandOption : Option
    {
        public string CommandName { get; }
        public bool Hidden { get; }

        public CommandOption(Command command, string commandName = null, bool hidden = false) : base(commandName ?? command.Name, command.Help)
        {
            CommandName = commandName ?? command.Name;
            Hidden = hidden;
        }

        protected override void OnParseComplete(OptionContext c) =>
            throw new OptionException($"'{c.OptionName}' names a command, not an option.", c.OptionName);
    }

    public abstract class ArgumentSource
    {
        public abstract string[] GetNames();
        public abstract string Description { get; }
        public abstract bool GetArguments(string value, out IEnumerable<string> replacement);

        /// <summary>
        /// The file's text split at white space; text in single or double quotes stays one argument.
        /// </summary>
        public static IEnumerable<string> GetArgumentsFromFile(string file)
        {
            var arguments = new List<string>();
            var current = new StringBuilder();
            var inArgument = false;
            char? quote = null;
            foreach (var c in File.ReadAllText(file))
            {
                if (quote != null ? c == quote : c == '"' || c == '\'')
                {
                    quote = quote == null ? c : null;
                    inArgument = true;
                }
                else if (quote == null && char.IsWhiteSpace(c))
                {
                    if (inArgument)
                        arguments.Add(current.ToString());
                    current.Clear();
                    inArgument = false;
                }
                else
                {
                    current.Append(c);
                    inArgument = true;
                }
            }

            if (inArgument)
                arguments.Add(current.ToString());
            return arguments;
        }
    }

    public class OptionSet : IEnumerable
    {
        readonly List<object> _items = new List<object>();

        public OptionSet Add(string header)
        {
            _items.Add(header);
            return this;
        }

        /// <summary>
        /// Names already added are not checked. Mono.Options' OptionSet throws ArgumentException on
        /// a duplicate name; here the first option holding the name wins in TryParseOption.
        /// </summary>
        public OptionSet Add(Option option)
        {
            _items.Add(option);
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        /// <summary>
        /// Runs the options found in the arguments and returns the other values in order. All that
        /// follows the first "--" goes, untouched, to afterDoubleHyphen.
        /// </summary>
        public List<string> Parse(IEnumerable<string> arguments, List<string> afterDoubleHyphen)
        {
            var values = new List<string>();
            var list = arguments.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == "--")
                {
                    afterDoubleHyphen.AddRange(list.Skip(i + 1));
                    break;
                }

                if (!TryParseOption(list, ref i))
                    values.Add(list[i]);
            }

            return values;
        }

        /// <summary>
        /// Accepts only "-" and "--" prefixes, with "=" before a value. Unlike Mono.Options, it has
        /// no "/" prefix, no ":" separator, no bundled single-letter flags such as "-abc", and no
        /// "+" or "-" suffix for boolean options.
        /// </summary>
        static readonly Regex OptionForm = new Regex("^(?<flag>--?)(?<name>[^=]+)(=(?<value>.*))?$", RegexOptions.Singleline);

        /// <summary>
        /// Takes the option at arguments[index], and its value from the next argument where it
        /// needs one and has no "=VALUE"; false when the argument names no option of this set.
        /// </summary>
        internal bool TryParseOption(List<string> arguments, ref int index)
        {
            var match = OptionForm.Match(arguments[index]);
            var name = match.Groups["name"].Value;
            var option = _items.OfType<Option>().FirstOrDefault(o => o.Names.Contains(name));
            if (!match.Success || option == null)
                return false;

            var c = new OptionContext { Option = option, OptionName = match.Groups["flag"].Value + name, OptionSet = this };
            if (match.Groups["value"].Success)
                c.OptionValues.Add(match.Groups["value"].Value);
            else if (!option.ValueRequired)
                c.OptionValues.Add(name);
            else if (index + 1 < arguments.Count)
                c.OptionValues.Add(arguments[++index]);
            else
                throw new OptionException($"Missing required value for option '{c.OptionName}'.", c.OptionName);

            option.Invoke(c);
            return true;
        }

        public void WriteOptionDescriptions(TextWriter o)
        {
            foreach (var item in _items)
            {
                if (item is Option option)
                    HelpCommand.WriteEntry(o, option.NamesText, option.Description);
                else
                    o.WriteLine(item);
            }
        }
    }

    public class Command
    {
        public string Name { get; }
        public string Help { get; }
        public OptionSet Options { get; set; }
        public Func<IEnumerable<string>, int> Run { get; set; }
        public CommandSet CommandSet { get; set; }
        public bool Hidden { get; set; }

        public Command(string name, string help = null)
        {
            Name = name;
            Help = help;
        }

        /// <summary>
        /// Hands the arguments to Run unparsed, whereas Mono.Options' Command.Invoke first parses
        /// them with Options.
        /// </summary>
        public virtual int Invoke(IEnumerable<string> arguments) => Run?.Invoke(arguments) ?? 0;
    }

    public class HelpCommand : Command
    {
        public HelpCommand() : base("help", "Show this message and exit")
        {
        }

        /// <summary>
        /// With no argument the whole command set, in the order it was filled; with a command's
        /// name that command's options.
        /// </summary>
        public override int Invoke(IEnumerable<string> arguments)
        {
            var name = arguments.FirstOrDefault();
            if (name == null)
            {
                CommandSet.WriteHelp(Console.Out);
                return 0;
            }

            var command = CommandSet.Find(name);
            if (command == null)
            {
                CommandSet.Error.WriteLine($"{CommandSet.Suite}: Unknown command: {name}");
                return 1;
            }

            if (command.Options == null)
                WriteEntry(Console.Out, command.Name, command.Help);
            else
                command.Options.WriteOptionDescriptions(Console.Out);
            return 0;
        }

        const int NameWidth = 29;

        /// <summary>
        /// A name column 29 wide, then the description wrapped to 80 columns, its later lines
        /// indented two more.
        /// </summary>
        internal static void WriteEntry(TextWriter o, string name, string description)
        {
            var column = $"  {name}";
            var lines = (description ?? "").WrappedLines(80 - NameWidth, 80 - NameWidth - 2).ToList();
            if (column.Length >= NameWidth - 1)
            {
                o.WriteLine(column);
                column = "";
            }

            o.WriteLine(column.PadRight(NameWidth) + lines.FirstOrDefault());
            foreach (var line in lines.Skip(1))
                o.WriteLine(new string(' ', NameWidth + 2) + line);
        }
    }

    public class CommandSet : IEnumerable
    {
        readonly List<object> _items = new List<object>();
        readonly OptionSet _options = new OptionSet();

        public string Suite { get; }
        public TextWriter Error { get; } = Console.Error;

        public CommandSet(string suite)
        {
            Suite = suite;
        }

        public void Add(string header) => _items.Add(header);

        /// <summary>
        /// Duplicate command names are accepted and Find returns the first, whereas Mono.Options'
        /// CommandSet, keyed by name, throws ArgumentException.
        /// </summary>
        public void Add(Command command)
        {
            command.CommandSet = this;
            _items.Add(command);
        }

        public void Add(Option option)
        {
            _items.Add(option);
            _options.Add(option);
        }

        public void Add(ArgumentSource source) => _items.Add(source);

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        internal Command Find(string name) => _items.OfType<Command>().FirstOrDefault(c => c.Name == name);

        /// <summary>
        /// Expands argument sources and runs the set's options up to the first other argument,
        /// which names the command; the rest, "--" included, goes to that command.
        /// </summary>
        public int Run(IEnumerable<string> arguments)
        {
            var list = arguments.ToList();
            var index = 0;
            while (index < list.Count)
            {
                IEnumerable<string> replacement = null;
                if (_items.OfType<ArgumentSource>().Any(s => s.GetArguments(list[index], out replacement)))
                {
                    list.RemoveAt(index);
                    list.InsertRange(index, replacement);
                }
                else if (_options.TryParseOption(list, ref index))
                    index++;
                else
                    break;
            }

            if (index == list.Count)
            {
                Error.WriteLine($"{Suite}: Missing command. Use `{Suite} help` for usage.");
                return 1;
            }

            var command = Find(list[index]);
            if (command == null)
            {
                Error.WriteLine($"{Suite}: Unknown command: {list[index]}");
                Error.WriteLine($"{Suite}: Use `{Suite} help` for usage.");
                return 1;
            }

            return command.Invoke(list.Skip(index + 1));
        }

        internal void WriteHelp(TextWriter o)
        {
            foreach (var item in _items)
            {
                switch (item)
                {
                    case string header:
                        o.WriteLine(header);
                        break;
                    case Command command when !command.Hidden:
                        HelpCommand.WriteEntry(o, command.Name, command.Help);
                        break;
                    case CommandOption commandOption when !commandOption.Hidden:
                        HelpCommand.WriteEntry(o, commandOption.CommandName, commandOption.Description);
                        break;
                    case Option option when !(option is CommandOption):
                        HelpCommand.WriteEntry(o, option.NamesText, option.Description);
                        break;
                    case ArgumentSource source when source.GetNames().Length > 0:
                        HelpCommand.WriteEntry(o, string.Join(", ", source.GetNames()), source.Description);
                        break;
                }
            }
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Breaks the text at '\n' and between words so that line i is at most widths[i] long, the
        /// last width repeating; a word longer than its line is cut.
        /// </summary>
        public static IEnumerable<string> WrappedLines(this string text, params int[] widths)
        {
            var lineIndex = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                var rest = paragraph;
                while (true)
                {
                    var width = widths[Math.Min(lineIndex++, widths.Length - 1)];
                    if (rest.Length <= width)
                    {
                        yield return rest;
                        break;
                    }

                    var breakAt = rest.LastIndexOf(' ', width);
                    if (breakAt <= 0)
                    {
                        yield return rest.Substring(0, width);
                        rest = rest.Substring(width);
                    }
                    else
                    {
                        yield return rest.Substring(0, breakAt);
                        rest = rest.Substring(breakAt + 1);
                    }
                }
            }
        }
    }
}
