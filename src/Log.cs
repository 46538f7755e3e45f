/*
 * Static logging shared by the whole process, filtered by a single verbosity level. Level starts
 * as Info and can be overridden, case-insensitively, through the PRAM_LOG_LEVEL environment
 * variable. A message passes the filter only if its level is not greater than Level, and it then
 * goes to every LogLineWritten handler. The default handler writes to standard error with a
 * timestamp and indentation.
 */
using System;
using System.Security;
using System.Linq;
using System.Threading;

namespace Pram
{
    public class Log
    {
        public const string DefaultLogLevelEnvVar = "PRAM_LOG_LEVEL";
        public const LogLevel DefaultLogLevel = LogLevel.Info;

        public delegate void LogLineHandler(string line, LogLevel logLevel, TimeSpan timestamp);

        public static event LogLineHandler LogLineWritten;

        /// <summary>
        /// Per-thread count of spaces that the default handler puts before each line.
        /// </summary>
        [ThreadStatic] public static int Indent;

        public static LogLevel Level { get; set; } = LogLevel.Info;

        static Log()
        {
            // The timestamp shows whole seconds and milliseconds; for example, 75.5 s elapsed
            // prints as "[pram:75.500]".
            LogLineWritten += (line, _, timestamp) => Console.Error.Write($"[pram:{(int) timestamp.TotalSeconds:00}.{timestamp.Milliseconds:000}] {new string(' ', Indent)}{line}\n");

            // Runs after the Level initializer, so a valid environment value replaces the Info
            // default.
            var envVarLevel = Environment.GetEnvironmentVariable(DefaultLogLevelEnvVar);
            if (envVarLevel != null)
            {
                try
                {
                    Level = (LogLevel) Enum.Parse(typeof(LogLevel), envVarLevel, true);
                }
                catch (ArgumentException)
                {
                    // Logged at Error while Level is still the default, so the line is filtered by
                    // that default.
                    Line($"Invalid value of PRAM_LOG_LEVEL `{envVarLevel}`. Should be one of {string.Join(", ", Enum.GetNames(typeof(LogLevel)))}.", LogLevel.Error);
                }
            }
        }

        public static void Line(string line = "", LogLevel logLevel = LogLevel.Info)
        {
            if (logLevel > Level)
                return;

            // Timestamps come from the elapsed time of Profile.Timer.
            LogLineWritten(line, logLevel, Profile.Timer.Elapsed);
        }

        public static void Text(string text = null, LogLevel logLevel = LogLevel.Info)
        {
            if (logLevel > Level)
                return;

            if (string.IsNullOrWhiteSpace(text))
                return;

            // Normalises CRLF to LF so each source line becomes its own indented, timestamped log
            // line.
            foreach (var l in text.Replace("\r\n", "\n").Split('\n'))
                Line(l, logLevel);
        }
        
        /// <summary>
        /// Builds the message only when the level passes, so costly strings are skipped when
        /// filtered out.
        /// </summary>
        public static void Line(Func<string> func, LogLevel logLevel = LogLevel.Info)
        {
            if (logLevel > Level)
                return;

            Line(func(), logLevel);
        }
        
        public static void Text(Func<string> func, LogLevel logLevel = LogLevel.Info)
        {
            if (logLevel > Level)
                return;

            Text(func(), logLevel);
        }

        /// <summary>
        /// Level is static and not per thread, so the temporary level also applies to other threads
        /// until the finally restores the previous value.
        /// </summary>
        public static void With(LogLevel logLevel, Action action)
        {
            var oldLevel = Level;
            try
            {
                Level = logLevel;
                action();
            }
            finally
            {
                Level = oldLevel;
            }
        }
    }
}
