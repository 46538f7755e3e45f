/*
 * Expands "@file" arguments: "@args.txt" is replaced by the arguments read from args.txt. Other
 * values, including null, are left as they are.
 */
using System;
using System.Collections.Generic;

namespace Pram
{
    public class ResponseFile : ArgumentSource
    {
        /// <summary>
        /// No names, so it responds only to the "@" prefix.
        /// </summary>
        public override string[] GetNames()
        {
            return Array.Empty<string>();
        }

        public override string Description => throw new Exception("should not get here");

        public override bool GetArguments(string value, out IEnumerable<string> replacement)
        {
            replacement = (value ?? "").StartsWith("@") ? ArgumentSource.GetArgumentsFromFile(value.Substring(1)) : null;
            return replacement != null;
        }
    }
}
