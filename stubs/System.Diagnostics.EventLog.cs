// Stand-in for the Windows Event Log, which these machines lack: each entry is written as one line to standard output.
using System.Collections.Generic;

namespace System.Diagnostics
{
    public enum EventLogEntryType { Error, Warning, SuccessAudit }

    public static class EventLog
    {
        private static readonly HashSet<string> sources = new HashSet<string>();

        public static bool SourceExists(string source)
        {
            lock (sources) return sources.Contains(source);
        }

        public static void CreateEventSource(string source, string logName)
        {
            lock (sources) sources.Add(source);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            Console.WriteLine(source + " " + type + ": " + message);
        }
    }
}
