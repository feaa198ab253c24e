using System;
using System.Diagnostics;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Structured event logging with a message template and property values.
    /// </summary>
    public interface IEventLog
    {
        /// <exception cref="System.ArgumentNullException">The <paramref name="messageTemplate" /> parameter is null.</exception>
        /// <exception cref="System.FormatException">The log message template is malformed.</exception>
        void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues);

        /// <summary>
        /// Overload that attaches an exception to the logged event.
        /// </summary>
        void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues);
    }
}
