using System;
using System.Diagnostics;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Serilog;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// The system event log: writes to the global Serilog logger as it is at the time of each
    /// event, so the logger that the web application configures at start is used once it exists.
    /// </summary>
    public sealed class SerilogEventLog : IEventLog
    {
        public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
        {
            Log.Logger.Write(eventType.ConvertToLogEventLevel(), messageTemplate, propertyValues);
        }

        public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Log.Logger.Write(eventType.ConvertToLogEventLevel(), exception, messageTemplate, propertyValues);
        }
    }
}
