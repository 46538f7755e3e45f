/*
 * Reads an Info.plist file once, in the constructor, into a dictionary through PListParser, and
 * exposes a few bundle keys from it as strings or a version. Any parse failure that is not already
 * a PramException is wrapped in one that names the file path.
 */
using System;
using System.Collections.Generic;
using NiceIO;
using Pram.Exceptions;

namespace Pram
{
    // https://developer.apple.com/documentation/bundleresources/information_property_list?language=objc
    public class AppBundleInfoPList
    {
        // https://developer.apple.com/documentation/bundleresources/information_property_list/cfbundlename?language=objc
        public const int BundleNameLengthLimit = 15;
        public const string PListFilename = "Info.plist";

        /// <summary>
        /// Holds the whole parsed plist, one entry per top-level key; it is filled once and never
        /// changed afterwards.
        /// </summary>
        readonly Dictionary<string, object> fileContent;

        public AppBundleInfoPList(NPath plistPath)
        {
            try
            {
                fileContent = PListParser.Parse(plistPath);
            }
            catch (Exception ex) when (! (ex is PramException))
            {
                throw new PramException("Failed to parse " + plistPath.InQuotes() + " plist file", ex);
            }
        }

        string TryGetStringProperty(string propertyName)
        {
            object result;
            // If the key is missing, TryGetValue leaves result null, and the `as string` cast
            // turns any non-string value, such as an integer or a nested dict, into null as well.
            fileContent.TryGetValue(propertyName, out result);
            return result as string;
        }

        public string BundleExecutable => TryGetStringProperty("CFBundleExecutable");
        public string BundleName => TryGetStringProperty("CFBundleName");
        public string BundleIdentifier => TryGetStringProperty("CFBundleIdentifier");
        public string BundleDisplayName => TryGetStringProperty("CFBundleDisplayName");

        /// <summary>
        /// A missing key gives null, which FuzzyParse turns into an empty Version (0.0).
        /// </summary>
        public Version BundleShortVersion => VersionParser.FuzzyParse(TryGetStringProperty("CFBundleShortVersionString"));
    }
}
