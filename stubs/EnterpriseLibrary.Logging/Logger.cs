// Stand-in for the Enterprise Library Logging Application Block, which NuGet here does not serve.
// It holds only the members that SAInstanceManager calls, and writes every entry through
// System.Diagnostics.Trace, so whatever trace listener is set up (MONO_TRACE_LISTENER under Mono) shows it.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public TraceEventType Severity { get; set; }
        public int Priority { get; set; }
        public ICollection<string> Categories { get; } = new List<string>();
        public IDictionary<string, object> ExtendedProperties { get; } = new Dictionary<string, object>();
    }

    public static class Logger
    {
        public static void Write(LogEntry log)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", System.DateTime.Now, log.Severity, log.Title, log.Message),
                            string.Join(",", log.Categories));
        }
    }
}
