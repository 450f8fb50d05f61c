// Stands in for the Windows Event Log (System.Diagnostics.EventLog) when not on Windows: each entry goes to standard error with its type and source.
namespace System.Diagnostics
{
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4, SuccessAudit = 8, FailureAudit = 16 }

    public class EventInstance
    {
        public EventInstance(long instanceId, int categoryId, EventLogEntryType entryType)
        {
            InstanceId = instanceId;
            EntryType = entryType;
        }
        public long InstanceId { get; }
        public EventLogEntryType EntryType { get; }
    }

    public class EventLog(string logName = "Application", string machineName = ".", string source = "")
    {
        public string Log { get; set; } = logName;
        public string MachineName { get; set; } = machineName;
        public string Source { get; set; } = source;

        public void WriteEntry(string message, EventLogEntryType type) => Console.Error.WriteLine($"{type} {Source}: {message}");

        public void WriteEvent(EventInstance instance, params object[] values) => WriteEntry($"({instance.InstanceId}) {string.Join(Environment.NewLine, values)}", instance.EntryType);
    }
}
