/*
 * Parses version strings leniently. Null or empty input returns the fallback; a strict
 * Version.TryParse is tried first; otherwise the first run of up to four digit groups is rebuilt
 * as dotted text and parsed again. For example, "1.2b3" gives major 1, minor 2 and build 3, which
 * becomes "1.2.3", and "v7" becomes "7.0".
 */
using System;
using System.Text.RegularExpressions;

namespace Pram
{
    public class VersionParser
    {
        static readonly Regex FuzzyVersionExpression =
            new Regex(@"(?<major>\d+)\D*(?<minor>\d*)\D*(?<build>\d*)\D*(?<rev>\d*)");

        public static Version FuzzyParse(string versionString)
            => FuzzyParse(versionString, new Version());

        public static Version FuzzyParse(string versionString, Version fallback)
        {
            if (string.IsNullOrEmpty(versionString))
                return fallback;

            if (Version.TryParse(versionString, out var result))
                return result;

            // FAILURE, attempt to recover!
            var match = FuzzyVersionExpression.Match(versionString);

            if (!match.Success)
                return fallback;

            // Version needs at least two parts, so a missing minor part becomes ".0".
            var nextAttempt = string.IsNullOrEmpty(match.Groups["minor"].Value)
                ? match.Groups["major"].Value + ".0"
                : match.Groups["major"].Value + "." + match.Groups["minor"].Value;

            // The revision part is only appended when a build part exists, because Version cannot
            // take a revision without a build.
            if (!string.IsNullOrEmpty(match.Groups["build"].Value))
            {
                nextAttempt += "." + match.Groups["build"].Value;
                if (!string.IsNullOrEmpty(match.Groups["rev"].Value))
                    nextAttempt += "." + match.Groups["rev"].Value;
            }

            // Can we parse this time around or do we use the original fallback?
            if (!Version.TryParse(nextAttempt, out result))
                return fallback;

            return result;
        }
    }
}
