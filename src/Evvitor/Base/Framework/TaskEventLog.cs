using System;
using System.Diagnostics;
using System.Text;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Serilog.Events;
using Serilog.Parsing;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The event log of one background task (an import, export, automation or calculation run): every
    /// event goes to the system event log, marked with the task item when there is one, and is kept
    /// as a line of text so the task's progress can be read back with <see cref="GetLog"/>.
    /// </summary>
    public class TaskEventLog : IEventLog
    {
        private static readonly MessageTemplateParser _parser = new MessageTemplateParser();

        private readonly IEventLog _log;
        private readonly StringBuilder _text = new StringBuilder();

        public TaskEventLog(ProxyBase taskProxy)
        {
            _log = taskProxy == null ? ExternalServices.SystemEventLog : ExternalServices.SystemEventLog.ForContext(taskProxy);
        }

        public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
        {
            _log.LogEvent(eventSource, eventType, eventId, messageTemplate, propertyValues);
            Append(eventType, messageTemplate, propertyValues, null);
        }

        public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
        {
            _log.LogEvent(eventSource, eventType, eventId, exception, messageTemplate, propertyValues);
            Append(eventType, messageTemplate, propertyValues, exception);
        }

        /// <summary>
        /// All lines logged so far, oldest first.
        /// </summary>
        public string GetLog()
        {
            lock (_text)
            {
                return _text.ToString();
            }
        }

        private void Append(TraceEventType eventType, string messageTemplate, object[] propertyValues, Exception exception)
        {
            var message = Render(messageTemplate, propertyValues);
            if (exception != null) message = string.IsNullOrEmpty(message) ? exception.Message : message + ": " + exception.Message;
            lock (_text)
            {
                _text.AppendLine($"{DateTime.Now:G} {eventType}: {message}");
            }
        }

        /// <summary>
        /// Fills the template's named holes with the values in order, as the system log does.
        /// </summary>
        private static string Render(string messageTemplate, object[] propertyValues)
        {
            if (messageTemplate == null) return null;
            var template = _parser.Parse(messageTemplate);
            var result = new StringBuilder();
            var index = 0;
            foreach (var token in template.Tokens)
            {
                if (token is PropertyToken && propertyValues != null && index < propertyValues.Length)
                    result.Append(propertyValues[index++]);
                else
                    result.Append(token is TextToken text ? text.Text : token.ToString());
            }
            return result.ToString();
        }
    }
}
