/*
 * Prints the build revision and a comma-separated contributor list read from embedded resources.
 * On redirected output it prints once and returns 0. On an interactive console it scrolls the list
 * as a marquee in an endless loop, so in that case the method never returns.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Pram {
    public static class Credits {
        private static string Revision => ResourceHelper.ReadTextFromResource(Assembly.GetExecutingAssembly(), "revision.txt");
        private static string Contributors => ResourceHelper.ReadTextFromResource(Assembly.GetExecutingAssembly(), "credits.txt");
                    
        /// <summary>
        /// Takes the text after a leading number on each line as a name, drops one fixed entry, and
        /// joins the rest with ", ".
        /// </summary>
        private static string CreditsLine => (from Match m in new Regex(@"\s*\d+\s(?<name>.*)").Matches(Contributors)
            select m.Groups["name"].Value
            into name
            where name != "GitHub Enterprise"
            select name).SeparateWith(", ");

        public static int DisplayCredits() {
            var credits = CreditsLine;
            Console.Out.Write("Pram (" + Revision + ")\n");
            
            if (Console.IsOutputRedirected) {
                Console.Out.Write(credits);
                return 0;
            }

            // The marquee state is rebuilt whenever the console width changes, which restarts the
            // scroll from offset 0.
            int lastWidth = 0;            
            string paddedCredits = "";
            int offset = 0;
            while (true) {
                int width = Console.WindowWidth - 4;
                if (lastWidth != width) {
                    offset = 0;
                    lastWidth = width;
                    // Padding with one window-width of spaces on each side lets the text scroll in
                    // from the right and fully out to the left.
                    paddedCredits = new string(' ', lastWidth) + credits + new string(' ', lastWidth);
                }
                // The wrap length keeps every window inside the padded string. Example:
                // 10-character credits at width 20 give a padded length of 50 and a wrap of 30.
                // The largest offset, 29, plus 20 ends at 49.
                int remainder = credits.Length + lastWidth;

                // ESC 7 saves the cursor position and ESC 8 restores it, so each frame overwrites
                // the previous one in place.
                Console.Out.Write((char)27);
                Console.Out.Write('7');
                Console.Out.Write("[ " + paddedCredits.Substring(offset % remainder, lastWidth) + " ]");
                
                System.Threading.Thread.Sleep(50);

                Console.Out.Write((char)27);
                Console.Out.Write('8');
                offset++;
            }
        }
    }
}
