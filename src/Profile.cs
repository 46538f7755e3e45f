/*
 * Times named sections of work. Each Block adds an Event to the shared TraceEvents bag, stamped
 * with its thread and an offset from the shared Timer, logs its description at Verbose level, and
 * finishes the event when disposed. Section wraps a delegate in a Block. When LogTrace is on, the
 * log lines are marked "> " and "< " and the lines in between are indented, with the duration
 * shown on the closing line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Pram
{
    public static class Profile
    {
        public const string DefaultTraceEnvVar = "PRAM_TRACE";
        
        public static bool LogTrace { get; set; } = false;

        static Profile()
        {
            // Only whether the variable is present matters, not its value; the log level is only
            // raised, never lowered.
            if (Environment.GetEnvironmentVariable(DefaultTraceEnvVar) != null)
            {
                LogTrace = true;
                if (Log.Level < LogLevel.Verbose)
                    Log.Level = LogLevel.Verbose;
            }
        }

        public class Event
        {
            TimeSpan _duration;

            public Event(string description, Dictionary<string, string> metadata)
            {
                Description = description;
                Metadata = metadata;
                ThreadId = Thread.CurrentThread.ManagedThreadId;
                TimeStamp = Timer.Elapsed;
                // MaxValue marks the event as still running.
                _duration = TimeSpan.MaxValue;
            }

            public void Finish()
            {
                _duration = Timer.Elapsed - TimeStamp;
            }
            
            public int ThreadId { get; }
            public string Description { get; }
            public Dictionary<string, string> Metadata { get; }
            public TimeSpan TimeStamp { get; }
            /// <summary>
            /// While the event is unfinished, Duration keeps growing with the timer.
            /// </summary>
            public TimeSpan Duration => _duration == TimeSpan.MaxValue ? Timer.Elapsed - TimeStamp : _duration;
        }

        /// <summary>
        /// Started when the class initializes, so TimeStamp values are offsets from then, not
        /// wall-clock times.
        /// </summary>
        public static Stopwatch Timer { get; } = Stopwatch.StartNew();
        public static ConcurrentBag<Event> TraceEvents { get; } = new ConcurrentBag<Event>();

        public class Block : IDisposable
        {
            const int Indentation = 2;
            readonly Event _event;

            public Block(string description, Dictionary<string, string> metadata = null)
            {
                _event = new Event(description, metadata);
                TraceEvents.Add(_event);

                // Dispose undoes the indent only if LogTrace is still true, so the flag must stay
                // the same while a block is open to keep indentation balanced.
                if (LogTrace)
                {
                    Log.Line("> " + description, LogLevel.Verbose);
                    Log.Indent += Indentation;
                }
                else
                    Log.Line(description, LogLevel.Verbose);
            }

            /// <summary>
            /// For example, 450ms gives "450ms", 1.5s gives "1.5s" unrounded, and 3.6s gives "4s".
            /// </summary>
            static string PrettyTime(TimeSpan timespan)
            {
                if (timespan.TotalSeconds < 1)
                    return $"{Math.Round(timespan.TotalMilliseconds)}ms";
                if (timespan.TotalSeconds < 2)
                    return $"{timespan.TotalSeconds}s";
                return $"{Math.Round(timespan.TotalSeconds)}s";
            }

            public void Dispose()
            {
                _event.Finish();
                if (LogTrace)
                {
                    Log.Indent -= Indentation;
                    Log.Line("< " + _event.Description + " [" + PrettyTime(_event.Duration) + "]", LogLevel.Verbose);
                }
            }
        }

        /// <summary>
        /// Measure a section using a lambda.
        /// </summary>
        public static void Section(string description, Action func, Dictionary<string, string> metadata = null)
        {
            // The using disposes the block even when func throws, so the event still gets
            // finished.
            using (new Block(description, metadata))
            {
                func();
            }
        }
        
        /// <summary>
        /// Measure a returning a value section using a lambda.
        /// </summary>
        public static T Section<T>(string description, Func<T> func, Dictionary<string, string> metadata = null)
        {
            using (new Block(description, metadata))
            {
                return func();
            }
        }
    }
}
