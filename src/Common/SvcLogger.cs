/*
 * Minimal logger that writes each message to standard error as Level: message, which tests capture
 * by redirecting Console.Error.
 */
using System;


namespace Intel.SUR.Common
{
    public class SvcLogger
    {
        public enum LogLevel
        {
            Info,
            Error
        }

        public enum AtlErrorCodes
        {
            GeneralAnalyzerError
        }

        public void Log(LogLevel level, string message)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }
}
