/*
 * Loads a plist into a dictionary of CLR values. It sniffs the first five characters of the file
 * for "<?xml" and parses XML directly; any other file is treated as binary and, on macOS only,
 * converted to XML by PLutil before parsing. Value elements are mapped to strings, numbers,
 * booleans, byte arrays, dates, lazy sequences or nested dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NiceIO;
using Pram.Exceptions;

namespace Pram
{
    public static class PListParser
    {
        public static Dictionary<string, object> Parse(NPath file)
        {
            try
            {
                using var fileInfoReader = new StreamReader(file.ToString());

                var buf = new char["<?xml".Length];
                // If the file is shorter than five characters, the unfilled slots stay '\0', so
                // the comparison fails and the file is treated as binary.
                fileInfoReader.ReadBlock(buf, 0, buf.Length);

                if ("<?xml".SequenceEqual(buf))
                {
                    return PListParser.Parse(file.ReadAllText());
                }
            }
            catch (Exception e) when (e is DirectoryNotFoundException || e is FileNotFoundException)
            {
                // Only a missing file or directory is converted here; other I/O errors propagate
                // unchanged.
                throw new PramFileNotFoundException("Plist file not found at " + file.InQuotes(), e);
            }

            // Since StreamReader is used, we only need to know if it is an xml file
            // If not xml, then we know its binary
            if (!OperatingSystem.IsMacOS())
            {
                // Can only use binary plist from MacOS
                throw new NotSupportedException("Support for non-xml plist is only implemented for Mac OS");
            }

            // Use plist util to process the raw binary data since it uses the macOS
            // private frameworks
            return PListParser.Parse(new PLutil().ConvertPListToXml(file));
        }

        public static Dictionary<string, Object> Parse(string xmlData)
        {
            XDocument doc = XDocument.Parse(xmlData);
            return ParseDictionary(doc.Element("plist")?.Element("dict")?.Elements());
        }

        private static Dictionary<string, object> ParseDictionary(
            IEnumerable<XElement> elements)
        {
            var result = new Dictionary<string, object>();
            // A plist dict lists its children as alternating key and value elements, so pairs are
            // read two at a time; an odd count makes the ElementAt(i + 1) call throw.
            var elementArray = elements as XElement[] ?? elements.ToArray();
            for (var i = 0; i < elementArray.Length; i += 2)
            {
                var keyElement = elementArray.ElementAt(i);
                var valueElement = elementArray.ElementAt(i + 1);

                // If a key appears twice, the later value replaces the earlier one.
                result[keyElement.Value] = ParseValue(valueElement);

                // The raw value element is also stored under the key plus "<XML>", for example
                // "CFBundleName<XML>", so callers can still reach the original XML.
                result[keyElement.Value + "<XML>"] = valueElement;
            }

            return result;
        }

        static IEnumerable<object> ParseArray(IEnumerable<XElement> elements)
        {
            // Select is lazy, so parse errors inside an array only appear when the array is
            // enumerated.
            return elements.Select(ParseValue);
        }

        private static object ParseValue(XElement val)
        {
            string valueType = val.Name.ToString();
            // integer uses int.Parse in the current culture and throws on values beyond the int
            // range; real is parsed as a float with the invariant culture; date uses the current
            // culture.
            return valueType switch
            {
                "string" => val.Value,
                "integer" => int.Parse(val.Value),
                "real" => float.Parse(val.Value, CultureInfo.InvariantCulture),
                "true" => true,
                "false" => false,
                "data" => Convert.FromBase64String(val.Value),
                "date" => DateTime.Parse(val.Value),
                "array" => ParseArray(val.Elements()),
                "dict" => ParseDictionary(val.Elements()),
                _ => throw new NotSupportedException("Unsupported plist type " + valueType),
            };
        }
    }
}
