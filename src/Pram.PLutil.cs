/*
 * Runs plutil to convert a plist to XML1 written to standard output ("-o -"), and returns that
 * text.
 */
using NiceIO;

namespace Pram
{
    public class PLutil : CommandLineTool
    {
        public PLutil() : base("plutil")
        {
        }

        public string ConvertPListToXml(NPath plist)
        {
            return Execute(new[] {"-convert", "xml1", "-o", "-", plist.ToString()}).StdOut;
        }
    }
}
