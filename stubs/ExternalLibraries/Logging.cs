// Stand-in for the Bgp logging library, an outside library that can't be had here. It writes each
// call as one line to standard error, with its level and message and the context where one is given.
using System;

namespace Bgp
{
    public static class Logging
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error,
            Alert
        }

        public static void Debug(string message)
        {
            Log(message, LogLevel.Debug, null);
        }

        /// <summary>
        /// The flag has no effect in this stand-in.
        /// </summary>
        public static void Debug(string message, bool flag)
        {
            Log(message, LogLevel.Debug, null);
        }

        public static void Info(string message)
        {
            Log(message, LogLevel.Info, null);
        }

        public static void Warning(string message)
        {
            Log(message, LogLevel.Warning, null);
        }

        public static void Error(string message)
        {
            Log(message, LogLevel.Error, null);
        }

        public static void Log(string message, LogLevel level, string context)
        {
            Console.Error.WriteLine(context == null ? $"[{level}] {message}" : $"[{level}] {message} ({context})");
        }
    }
}
