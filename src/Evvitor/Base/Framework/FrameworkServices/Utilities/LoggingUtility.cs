/*
 * Routes framework logging to Serilog. It maps trace levels, supplies IEventLog wrappers that tag
 * events with a context key and an optional origin key, and keeps a registry of event logs per
 * thread. CreateThreadSpecificEventLog stores, for the current managed thread, one log per context
 * id plus a fallback under the empty key, and returns a scope that removes the entry again;
 * GetThreadSpecificEventLog later finds these through ThreadManager. The Log* helpers reject a
 * null log and forward to IEventLog.LogEvent with the matching TraceEventType.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	using Exceptions;
	using Serilog;
	using Serilog.Core;
	using Serilog.Events;
	using Evvitor.Base.Framework.Services.ContextService;
	using Storage.ApplicationLayer;
	using Evvitor.Base.Framework.Storage.StorageCreation;

	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Threading;
	using Evvitor.Base.Framework.Utilities;

	public static class LoggingUtility
	{
		/// <summary>
		/// The outer key is a managed thread id; the inner key is a context id, with the empty
		/// string holding the thread-wide fallback log.
		/// </summary>
		private static ThreadsafeDictionary<int, ThreadsafeDictionary<string, IEventLog>> _threadSpecificEventLogs = new ThreadsafeDictionary<int, ThreadsafeDictionary<string, IEventLog>>();

		/// <summary>
		/// Verbose moves down to Serilog Debug; Start, Stop, Suspend, Resume, Transfer and any
		/// other value map to Serilog Verbose.
		/// </summary>
		public static LogEventLevel ConvertToLogEventLevel(this TraceEventType eventType)
		{
			switch (eventType)
			{
				case TraceEventType.Critical: return LogEventLevel.Fatal;
				case TraceEventType.Error: return LogEventLevel.Error;
				case TraceEventType.Warning: return LogEventLevel.Warning;
				case TraceEventType.Information: return LogEventLevel.Information;
				case TraceEventType.Verbose: return LogEventLevel.Debug;
				default: return LogEventLevel.Verbose;
			}
		}

		/// <summary>
		/// Returns null and registers nothing when this thread already has a log for the context
		/// id, so a nested call for the same context leaves removal to the outer scope.
		/// </summary>
		public static IDisposable CreateThreadSpecificEventLog(this IContext context, Func<ILogger, ILogger> extender = null)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));

			var thread = Thread.CurrentThread.ManagedThreadId;
			var threadItems = _threadSpecificEventLogs.GetOrAdd(thread, new ThreadsafeDictionary<string, IEventLog>());
			var id = context.Id;
			if (threadItems.ContainsKey(context.Id)) return null;

			var newEventLog = new EventLogForContext(context.EventLog, context, extender);
			threadItems.GetOrAdd(context.Id, _ => newEventLog);
			// The empty-key fallback is added only once per thread; later contexts on that thread
			// keep the extender of the first registration.
			threadItems.GetOrAdd(string.Empty, _ => new ExtendedEventLog(extender));
			// The removal uses the captured thread id, so disposing the scope on another thread
			// still removes this thread's entry.
			return new ResetScope(() => {
				if (!_threadSpecificEventLogs.TryGetValue(thread, out var threadRemoveItems)) return;

				threadRemoveItems.TryRemove(id);
				// A count of 1 means only the empty-key fallback is left, so the whole thread
				// entry is dropped. Example: contexts A and B give 3 entries; disposing A leaves
				// 2, and disposing B leaves 1 and clears the thread.
				if (threadRemoveItems.Count == 1)
				{
					threadRemoveItems.Clear();
					_threadSpecificEventLogs.TryRemove(thread);
				}
			});
		}

		/// <summary>
		/// A null log yields null; a null context makes the wrapper forward every call to log
		/// unchanged.
		/// </summary>
		public static IEventLog ForContext(this IEventLog log, IContext context)
		{
			if (log == null) return null;

			return new EventLogForContext(log, context);
		}

		/// <summary>
		/// Tags events with the proxy's storage context and its OriginKey; entityProxy must not be
		/// null.
		/// </summary>
		public static IEventLog ForContext(this IEventLog log, EntityProxy entityProxy)
		{
			if (log == null) return null;

			return new EventLogForOriginKey(log, entityProxy.Storage.Context, entityProxy.OriginKey);
		}

		public static IEventLog ForContext(this IEventLog log, Framework.BusinessObjects.ProxyBase proxy)
		{
			if (log == null) return null;

			return new EventLogForOriginKey(log, proxy.Context, proxy.OriginKey);
		}

		/// <summary>
		/// The given log is only null-checked; events go straight to the static Serilog logger,
		/// tagged with the metadata key as Context.
		/// </summary>
		public static IEventLog ForContext(this IEventLog log, StorageCollectionMetaData storageCollectionMetaData)
		{
			if (log == null) return null;

			return new EventLogForStorageCollectionMetaData(storageCollectionMetaData);
		}

		public static IEventLog ForContext(this IEventLog log, StorageMetaData storageMetaData)
		{
			if (log == null) return null;

			return new EventLogForStorageMetaData(storageMetaData);
		}

		/// <summary>
		/// Creates a formatted text of the logging info.
		/// </summary>
		public static string FormatLog(this string messageTemplate, params object[] propertyValues)
		{
			// The {Message} template renders only the message with its values filled in, without a
			// timestamp or level.
			var formatter = new Serilog.Formatting.Display.MessageTemplateTextFormatter("{Message}", null);
			// Information is used because a fresh LoggerConfiguration's minimum level is
			// Information, so a lower level would be dropped and leave the event null.
			var logEvent = DelegatingSink.GetLogEvent(l => l.Information(messageTemplate, propertyValues));
			var writer = new System.IO.StringWriter();
			formatter.Format(logEvent, writer);
			return writer.ToString();
		}

		public static IEventLog GetThreadSpecificEventLog(this IContext context)
		{
			ThreadsafeDictionary<string, IEventLog> threadLogs = null;
			// The predicate fills threadLogs as a side effect of TryGetValue; null is returned
			// unless a call succeeded and left a dictionary.
			if (!ThreadManager.Contains(false, i => _threadSpecificEventLogs.TryGetValue(i, out threadLogs)) || threadLogs == null) return null;

			// A log registered for this context wins; otherwise the thread-wide fallback under the
			// empty key is used.
			if (threadLogs.TryGetValue(context.Id, out var log)) return log;
			if (threadLogs.TryGetValue(string.Empty, out log)) return log;
			return null;
		}

		public static IEventLog GetThreadSpecificEventLog()
		{
			ThreadsafeDictionary<string, IEventLog> threadLogs = null;
			if (!ThreadManager.Contains(false, i => _threadSpecificEventLogs.TryGetValue(i, out threadLogs)) || threadLogs == null) return null;

			if (threadLogs.TryGetValue(string.Empty, out var log)) return log;
			return null;
		}

		/// <summary>Writes an event of the given source into the thread's event log, if the thread has one.</summary>
		public static void LogEvent(this object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
		{
			// Does nothing when the thread has no fallback log; the event source passed on is the
			// caller's runtime type.
			GetThreadSpecificEventLog()?.LogEvent(eventSource.GetType(), eventType, eventId, messageTemplate, propertyValues);
		}

		public static void LogError(this IEventLog log, int eventId, string messageTemplate, params object[] propertyValues)
		{
			if (log == null) throw new ParameterException("log", "LogError");
			
			// The event source passed on is the log's own type, not the caller's.
			log.LogEvent(log.GetType(), TraceEventType.Error, eventId, messageTemplate, propertyValues);
		}
		
		/// <summary>
		/// With skipDetails, only the message text is logged, prefixed by exceptionInfo when given;
		/// otherwise the exception object itself is logged, with exceptionInfo, which may be null,
		/// as the message value. In both branches the event type is also passed as the event
		/// source.
		/// </summary>
		public static void LogException(this IEventLog log, Exception exception, int eventId = 0, string exceptionInfo = null, TraceEventType eventType = TraceEventType.Error, bool skipDetails = false)
		{
			if (log == null) throw new ParameterException("log", "LogException");

			if (skipDetails)
			{
				var errorMessage = exceptionInfo == null ? (exception.Message??"") : exceptionInfo + ": " + exception.Message;
				log.LogEvent(eventType, eventType, eventId, "{0}", errorMessage);
			}
			else log.LogEvent(eventType, eventType, eventId, exception, "{0}", exceptionInfo);
		}

		public static void LogException<TException>(this TException exception, int eventId = 0, string exceptionInfo = null, TraceEventType eventType = TraceEventType.Error, bool skipDetails = false) where TException : Exception
		{
			// Goes through ExternalServices.SystemEventLog, so a null system log throws
			// ParameterException.
			LogException(ExternalServices.SystemEventLog, exception, eventId, exceptionInfo, eventType, skipDetails);
		}
		
		public static void LogInformation(this IEventLog log, int eventId, string messageTemplate, params object[] propertyValues)
		{
			if (log == null) throw new ParameterException("log", "LogInformation");
			log.LogEvent(log.GetType(), TraceEventType.Information, eventId, messageTemplate, propertyValues);
		}
		
		/// <summary>
		/// Information without an event id (0), as converters and validators write it.
		/// </summary>
		public static void LogInformation(this IEventLog log, string messageTemplate, params object[] propertyValues)
		{
			log.LogInformation(0, messageTemplate, propertyValues);
		}

		public static void LogVerbose(this IEventLog log, int eventId, string messageTemplate, params object[] propertyValues)
		{
			if (log == null) throw new ParameterException("log", "LogVerbose");
			log.LogEvent(log.GetType(), TraceEventType.Verbose, eventId, messageTemplate, propertyValues);
		}
		
		public static void LogWarning(this IEventLog log, int eventId, string messageTemplate, params object[] propertyValues)
		{
			if (log == null) throw new ParameterException("log", "LogWarning");
			log.LogEvent(log.GetType(), TraceEventType.Warning, eventId, messageTemplate, propertyValues);
		}

		/// <summary>
		/// A warning without an event id (0).
		/// </summary>
		public static void LogWarning(this IEventLog log, string messageTemplate, params object[] propertyValues)
		{
			log.LogWarning(0, messageTemplate, propertyValues);
		}

		/// <summary>
		/// Sink that hands each event to a callback; GetLogEvent uses it to capture the one event a
		/// write action produces, returning null if nothing was written or the level was filtered
		/// out.
		/// </summary>
		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Used to mimic a class.")]
		private class DelegatingSink : ILogEventSink
		{
			private readonly Action<LogEvent> _write;

			public DelegatingSink(Action<LogEvent> write)
			{
				_write = write ?? throw new ArgumentNullException(nameof(write));
			}

			public static LogEvent GetLogEvent(Action<ILogger> writeAction)
			{
				LogEvent result = null;
				var logger = new LoggerConfiguration()
					.WriteTo.Sink(new DelegatingSink(le => result = le))
					.CreateLogger();
				writeAction(logger);
				return result;
			}

			public void Emit(LogEvent logEvent)
			{
				_write(logEvent);
			}
		}

		/// <summary>
		/// With a context, writes go to the static Serilog logger tagged Context = context.Key and
		/// shaped by the extender, dropping event source and id. With no context the extender
		/// receives null, and while the logger stays null every call goes to the base log.
		/// </summary>
		private class EventLogForContext : IEventLog
		{
			private readonly IEventLog _baseLog;
			private readonly ILogger _logger;

			public EventLogForContext(IEventLog baseLog, IContext context, Func<ILogger, ILogger> extender = null)
			{
				_baseLog = baseLog;
				_logger = CreateLogger(context);
				if (extender != null) _logger = extender(_logger);
			}

			private static ILogger CreateLogger(IContext context)
			{
				if (context == null) return null;

				// Log.ForContext binds to whatever Log.Logger is at construction time.
				return Log.ForContext("Context", context.Key);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
			{
				if (_logger == null)
				{
					_baseLog.LogEvent(eventSource, eventType, eventId, messageTemplate, propertyValues);
					return;
				}
				_logger.Write(eventType.ConvertToLogEventLevel(), messageTemplate, propertyValues);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
			{
				if (_logger == null)
				{
					_baseLog.LogEvent(eventSource, eventType, eventId, exception, messageTemplate, propertyValues);
					return;
				}
				_logger.Write(eventType.ConvertToLogEventLevel(), exception, messageTemplate, propertyValues);
			}
		}

		private class EventLogForOriginKey : EventLogForContext
		{
			/// <summary>
			/// Adds OriginKey on top of Context; the null-conditional keeps a null context on the
			/// base-log path.
			/// </summary>
			public EventLogForOriginKey(IEventLog baseLog, IContext context, string originKey) : base(baseLog, context, l => l?.ForContext("OriginKey", originKey)) {}
		}

		private class EventLogForStorageCollectionMetaData : IEventLog
		{
			private readonly ILogger _logger;

			public EventLogForStorageCollectionMetaData(StorageCollectionMetaData storageCollectionMetaData)
			{
				_logger = Log.ForContext("Context", storageCollectionMetaData.Key);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
			{
				_logger.Write(eventType.ConvertToLogEventLevel(), messageTemplate, propertyValues);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
			{
				_logger.Write(eventType.ConvertToLogEventLevel(), exception, messageTemplate, propertyValues);
			}
		}

		private class EventLogForStorageMetaData : IEventLog
		{
			private readonly ILogger _logger;

			public EventLogForStorageMetaData(StorageMetaData storageMetaData)
			{
				_logger = Log.ForContext("Context", storageMetaData.Key);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
			{
				_logger.Write(eventType.ConvertToLogEventLevel(), messageTemplate, propertyValues);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
			{
				_logger.Write(eventType.ConvertToLogEventLevel(), exception, messageTemplate, propertyValues);
			}
		}

		/// <summary>
		/// Thread-wide fallback: wraps Log.Logger as it is at construction, with the extender
		/// applied and no Context property.
		/// </summary>
		private class ExtendedEventLog : IEventLog
		{
			protected readonly ILogger _logger;

			public ExtendedEventLog(Func<ILogger, ILogger> extender = null)
			{
				_logger = Log.Logger;
				if (extender != null) _logger = extender(_logger);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
			{
				_logger.Write(eventType.ConvertToLogEventLevel(), messageTemplate, propertyValues);
			}

			public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
			{
				_logger.Write(eventType.ConvertToLogEventLevel(), exception, messageTemplate, propertyValues);
			}
		}
	}
}
