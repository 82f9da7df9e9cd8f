using System;
using System.Diagnostics;

namespace AlvoNex.Util.Logger
{
    public enum SeverityLevel
    {
        Information,
        Warning,
        Error
    }

    public abstract class Logger
    {
        public abstract void Log(string message, SeverityLevel severityLevel);
    }

    /// <summary>
    /// Writes to the Windows event log under the given source.
    /// </summary>
    public class EventLogLogger : Logger
    {
        private readonly string sourceName;

        public EventLogLogger(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public override void Log(string message, SeverityLevel severityLevel)
        {
            EventLogEntryType entryType = severityLevel == SeverityLevel.Error ? EventLogEntryType.Error
                : severityLevel == SeverityLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;
            try
            {
                EventLog.WriteEntry(sourceName, message, entryType);
            }
            catch (Exception)
            {
                // A source that cannot be created or written must not stop the sign-in.
            }
        }
    }
}
