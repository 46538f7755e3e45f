/*
 * Describes positional command-line arguments: their name, whether they are required and their
 * help text. Each also holds the value bound when a command parses its input. Subclasses cover an
 * argument that takes many values and one that takes everything after "--".
 */
using System;

namespace Pram
{
    class PramCommandArgument
    {
        public string Name { get; }
        public string Description { get; }
        public bool Required { get; }
        public bool IsSet { get; private set; }
        public string Value { get; private set; }

        /// <summary>
        /// Help syntax: for example, a required "path" shows as "&lt;path&gt;" and an optional one
        /// as "[path]".
        /// </summary>
        public virtual string NameString => Required ? $"<{Name}>" : $"[{Name}]";
        public string OptionString => CreateOptionString();
        string CreateOptionString()
        {
            const int defaultWidth = 29;
            const int tabWidth = 31;
            // The padding aligns descriptions into a column: one leading space, plus the name,
            // plus this padding always makes 29 characters. NameString must stay under 29
            // characters, or the padding count is negative and the string constructor throws.
            string spacing = new string(' ', defaultWidth - NameString.Length - 1);

            var tabs = new string(' ', tabWidth);
            var lineSeparator = "\n" + tabs;

            return $" {NameString}{spacing}{Description.WrappedLines(51, 49).SeparateWith(lineSeparator)}\n\n";
        }


        /// <summary>
        /// Hidden arguments still bind values; only their help entry is left out.
        /// </summary>
        public bool IsHidden => Description == null;

        public PramCommandArgument(string name, string description = null, bool required = true)
        {
            Name = name;
            Description = description;
            Required = required;
            IsSet = false;
        }

        /// <summary>
        /// Value holds the last value set and IsSet stays true; nothing resets either between
        /// parses.
        /// </summary>
        public void Set(string value)
        {
            IsSet = true;
            Value = value;
        }
    }


    class PramCommandMultiArgument : PramCommandArgument
    {
        /// <summary>
        /// For example "&lt;files...&gt;"; a command binds its first value through Set and all
        /// remaining values through Values.
        /// </summary>
        public override string NameString => Required ? $"<{Name}...>" : $"[{Name}...]";
        public string[] Values { get; set; } = Array.Empty<string>();

        public PramCommandMultiArgument(string name, string description = null, bool required = true) : base(name, description, required) { }
    }

    class PramCommandArgumentsAfterDoubleHyphen : PramCommandArgument
    {
        public override string NameString => "-- [" + Name + "...]";
        public string[] Values { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Always optional, since the values after "--" may be absent.
        /// </summary>
        public PramCommandArgumentsAfterDoubleHyphen(string name, string description = null) : base(name, description, required: false) { }
    }

}
