/*
 * Converts profiler events into Chrome's trace-event JSON. WriteChromeTraceFile writes a complete
 * document whose traceEvents are sorted by timestamp and tagged with the current process id.
 * WriteChromeTraceEventsFile writes a fragment of comma-separated event objects labelled with a
 * fixed "Pram" process, plus process name and sort-index metadata, so it can be appended into
 * another trace. Both shift event timestamps by an optional offset, such as the value from
 * GetTimeOffsetAlignedToTundra.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using NiceIO;
using System.Runtime.InteropServices;

namespace Pram
{
    public static class ChromeTrace
    {
        /// <summary>
        /// Events without metadata share one empty dictionary as their args.
        /// </summary>
        private static Dictionary<string, object> ChromeCompleteEvent(string pid, Profile.Event e, TimeSpan startTimeOffset) => ChromeCompleteEvent(
            e.Description, startTimeOffset + e.TimeStamp, e.Duration,
            pid, e.ThreadId, e.Metadata ?? EmptyDictionary);

        /// <summary>
        /// "X" marks a complete event with a start and a duration, both in microseconds, so a 1.5
        /// ms duration becomes 1500.
        /// </summary>
        private static Dictionary<string, object> ChromeCompleteEvent(string name, TimeSpan ts, TimeSpan dur,
            string pid, int tid, Dictionary<string, string> args) =>
            new Dictionary<string, object>
            {
                ["ph"] = "X",
                ["tid"] = tid,
                ["pid"] = pid,
                ["cat"] = "pram",
                ["ts"] = ts.TotalMilliseconds * 1000,
                ["dur"] = dur.TotalMilliseconds * 1000,
                ["name"] = name,
                ["args"] = args
            };

        /// <summary>
        /// "M" marks a metadata event, which carries a single key/value pair in args.
        /// </summary>
        private static Dictionary<string, object> ChromeProcessMetaData(string pid, string name, string key,
            object value) => new Dictionary<string, object>
        {
            ["cat"] = "",
            ["pid"] = pid,
            ["ph"] = "M",
            ["name"] = name,
            ["args"] = new Dictionary<string, object>
            {
                [key] = value
            }
        };

        public static void WriteChromeTraceFile(string path, IEnumerable<Profile.Event> events, TimeSpan startTimeOffset = default)
        {
            // In the full file, every event carries this process's id as its pid.
            var pid = Process.GetCurrentProcess().Id.ToString();
            var json = TinyJson.JSONWriter.ToJson(new Dictionary<string, object>
            {
                ["instructions_readme"] =
                    "1) Open Chrome, 2) go to chrome://tracing, 3) click Load, 4) navigate to this file.",
                ["traceEvents"] = events
                    .OrderBy(e => e.TimeStamp)
                    .Select(e => ChromeCompleteEvent(pid, e, startTimeOffset))
                    .ToArray()
            });

            ((NPath)path).MakeAbsolute().WriteAllText(json);
        }

        public static void WriteChromeTraceEventsFile(string path, IEnumerable<Profile.Event> events, TimeSpan startTimeOffset = default)
        {
            const string processName = "Pram";

            // The fragment has no enclosing brackets and ends with a trailing comma, so it is
            // meant to be joined with other event lists rather than parsed on its own.
            var json = events
                .Select(e => ChromeCompleteEvent(processName, e, startTimeOffset))
                .Select(TinyJson.JSONWriter.ToJson)
                .Append(TinyJson.JSONWriter.ToJson(ChromeProcessMetaData(processName, "process_name", "name", processName)))
                .Append(TinyJson.JSONWriter.ToJson(ChromeProcessMetaData(processName, "process_sort_index", "sort_index", -1)))
                .SeparateWith(",\n") + ",";

            ((NPath)path).MakeAbsolute().WriteAllText(json);
        }


        [DllImport("Kernel32.dll")]
        internal static extern bool QueryPerformanceCounter(out long ticks);

        [DllImport("Kernel32.dll")]
        internal static extern bool QueryPerformanceFrequency(out long frequency);

        private static readonly Dictionary<string, string> EmptyDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Tundra uses the QPC timer to fill in json traces. We offset our traces by this time to make sure timelines are aligned.
        /// </summary>
        public static TimeSpan GetTimeOffsetAlignedToTundra()
        {
            if (OperatingSystem.IsWindows())
            {
                QueryPerformanceCounter(out var qpcTicks);
                QueryPerformanceFrequency(out var qpcFrequency);
                // QPC ticks divided by the tick frequency give seconds; for example, 30,000,000
                // ticks at 10,000,000 Hz gives 3 seconds.
                return TimeSpan.FromSeconds(((double)qpcTicks / qpcFrequency));
            }

            // Elsewhere the offset is wall-clock Unix time, at millisecond resolution.
            return TimeSpan.FromSeconds(DateTimeOffset.Now.ToUnixTimeMilliseconds() / 1000d);
        }
    }
}
