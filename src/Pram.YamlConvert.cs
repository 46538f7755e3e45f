using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pram
{
    public static class YamlExtensions
    {
        /// <summary>
        /// A scalar stays plain only if every character is a letter, digit, space or one of _ . ( )
        /// / \, or is a -, : or ? followed by a non-space. "C:\Temp" stays plain, while "a: b"
        /// becomes 'a: b' and it's becomes 'it''s'.
        /// </summary>
        private static Regex SafeScalar => new Regex(@"^(?:-\S|:\S|\?\S|[0-9a-zA-Z _.()\/\\])*$");

        public static string ToYaml(this object obj)
        {
            // Collections will automatically be serialized into inlined arrays
            if (obj is IEnumerable enumerable && !(obj is string))
            {
                // Strings are excluded above because they are IEnumerable of char. Elements are
                // converted recursively, so a list of "a" and "b c" gives "[a, b c]".
                return "[" + enumerable.Cast<object>().Select(ToYaml).SeparateWith(", ") + "]";
            }

            // Ensure all values are serialized in string form eg. `true` (boolean) to `"true"` (string).
            var value = obj.ToString();

            // Some strings do not need to be quoted, primarily operating system paths. I originally
            // had this regex to scan against various indicator characters though a bunch of them were
            // required to be quoted it seems. The original code was better translated to constructing
            // regular expressions at run-time but instead the known unquotable characters where left.
            // https://github.com/ruby/psych/blob/master/lib/psych/visitors/yaml_tree.rb#L482
            return SafeScalar.IsMatch(value)
                ? value
                : "'" + value.Replace("'", "''") + "'";
        }
    }
}
