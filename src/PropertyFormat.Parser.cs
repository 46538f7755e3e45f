/*
 * Turns "key: value" or "key=value" text, such as sysctl or meminfo output, into
 * CustomProperty<string> items. Every key is prefixed with "custom." and, for the group overloads,
 * the group name. Values lose one pair of surrounding quotes. All results are lazy sequences that
 * run the regex when enumerated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pram
{
    public static class PropertyParser
    {
        enum CustomPropertyGroup
        {
            SysCtl,
            MemInfo
        }

        /// <summary>
        /// Strips one matching pair of single or double quotes; for example, 'x' becomes x, while a
        /// lone quote character is left as it is because of the length check.
        /// </summary>
        static string Unquote(string str)
            => str.Length > 1 && (str.StartsWith("'") && str.EndsWith("'") ||
               str.StartsWith("\"") && str.EndsWith("\""))
                ? str.Substring(1, str.Length - 2)
                : str;

        /// <summary>
        /// Skips leading whitespace and dashes, lazily takes the key up to the first ':' or '=',
        /// skips spaces after the separator, and trims the value; for example, "  - hw.ncpu: 8"
        /// gives the key hw.ncpu and the value 8.
        /// </summary>
        public static readonly Regex ColonSeparatedData = new Regex(
            "^[\\s-]*(?<key>.+?)\\s*?[:=][^\\S\\r\\n]*(?<value>.*?)\\s*$",
            RegexOptions.Multiline
        );

        /// <summary>
        /// The enum name is lower-cased, so SysCtl keys come out as custom.sysctl.&lt;key&gt;.
        /// </summary>
        static IEnumerable<CustomProperty<string>> Parse(
            CustomPropertyGroup customGroup,
            string data,
            Regex keyValueRegex)
            => Parse(customGroup.ToString().ToLower(CultureInfo.InvariantCulture), data, keyValueRegex);

        public static IEnumerable<CustomProperty<string>> Parse(
            string customGroup,
            string data,
            Regex keyValueRegex)
            => keyValueRegex
                .Matches(data)
                .Where(m => m.Success)
                .Select(m =>
                    new CustomProperty<string>(
                        customGroup,
                        m.Groups["key"].Value,
                        Unquote(m.Groups["value"].Value)
                    ));

        /// <summary>
        /// With no group, keys become custom.&lt;key&gt;.
        /// </summary>
        public static IEnumerable<CustomProperty<string>> Parse(
            string data,
            Regex keyValueRegex)
            => keyValueRegex
                .Matches(data)
                .Where(m => m.Success)
                .Select(m =>
                    new CustomProperty<string>(
                        m.Groups["key"].Value,
                        Unquote(m.Groups["value"].Value)
                    ));

        public static IEnumerable<CustomProperty<string>> SysCtl(string data)
            => Parse(CustomPropertyGroup.SysCtl, data, ColonSeparatedData);

        public static IEnumerable<CustomProperty<string>> MemInfo(string data)
            => Parse(CustomPropertyGroup.MemInfo, data, ColonSeparatedData);
    }
}
