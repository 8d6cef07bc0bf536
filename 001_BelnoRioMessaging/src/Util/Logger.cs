using System;
using System.IO;

namespace BelnoRio.Messaging.Util
{
    /// <summary>
    /// Diagnostic log of the library, written to standard error. Callers ask IsLoggable for a
    /// category and level before building a message; errors and warnings are logged, the rest not.
    /// </summary>
    internal static class Logger
    {
        public enum Category { Transport, T3, PhysicalMsg, LogicalMsg }

        /// <summary>Ordered from most to least severe.</summary>
        public enum Level { Error, Warning, Info, Verbose }

        private static Level threshold = Level.Warning;
        private static TextWriter output = TextWriter.Synchronized(Console.Error);

        /// <summary>
        /// Takes the standard error stream as it is now, so a caller that redirected it before
        /// creating a context gets the log there.
        /// </summary>
        public static void InitLog()
        {
            output = TextWriter.Synchronized(Console.Error);
        }

        public static bool IsLoggable(Category category, Level level)
        {
            return level <= threshold;
        }

        public static void Log(string text) { output.Write(text); }

        public static void LogLn(string text) { output.WriteLine(text); }

        public static void LogError(string text) { output.WriteLine("ERROR: " + text); }

        public static void LogWarning(string text) { output.WriteLine("WARNING: " + text); }

        public static void LogInfo(string text) { output.WriteLine("INFO: " + text); }
    }
}
