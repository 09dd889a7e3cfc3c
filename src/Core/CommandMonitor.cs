/*
 * Adapts the monitor's Debug, Info, Warning and Error calls to the shared Tracer. Each call
 * formats its message, prefixes it with the current RequestId when formatting is on, and maps the
 * trace event type onto a TraceLevel. CommandProcessor keeps one instance, and the caller sets
 * RequestId before logging for a request.
 */
using System;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Core.Commands;
using BelvoVik.Tac.ClientServices.Mac;

namespace BelvoVik.Tac.ClientServices.Core
{
	internal class CommandMonitor : IMonitor
	{
		public TraceSource Log { get; private set; }
		public string RequestId { get; set; }

		public CommandMonitor(string traceSourceName)
		{
			// An empty name is rejected here too, even though the exception type only names the
			// null case.
			if (string.IsNullOrEmpty(traceSourceName))
			{
				throw new ArgumentNullException("traceSourceName");
			}
			Log = new TraceSource(traceSourceName);
			Log.Switch = new SourceSwitch("Level", "4");
		}

		public CommandMonitor(string traceSourceName, int indentationLevel)
			: this(traceSourceName)
		{
			// Runs after the chained constructor has created Log, so every listener attached to
			// the new source gets the same indent level.
			foreach (TraceListener listener in Log.Listeners)
			{
				listener.IndentLevel = indentationLevel;
			}
		}

		public void Debug(string message, params object[] args)
		{
			// A null args array is replaced by an empty one, so a message without placeholders
			// passes through string.Format unchanged.
			AppendLogEntry(TraceEventType.Verbose, string.Format(message, (args ?? new object[0])), true, 0);
		}

		public void Error(string message, params object[] args)
		{
			AppendLogEntry(TraceEventType.Error, string.Format(message, (args ?? new object[0])), true, 0);
		}

		public void Info(string message, params object[] args)
		{
			AppendLogEntry(TraceEventType.Information, string.Format(message, (args ?? new object[0])), true, 0);
		}

		public void Warning(string message, params object[] args)
		{
			AppendLogEntry(TraceEventType.Warning, string.Format(message, (args ?? new object[0])), true, 0);
		}

		public void AppendLogEntry(TraceEventType eventType, string message, bool applyFormatting, int eventId)
		{
			// With RequestId "42" and message "Responding", the line becomes "42: Responding".
			// Before any id is set, the prefix is "#REQ#".
			Tracer.WriteLine(applyFormatting ? string.Format("{0}: {1}", (RequestId ?? "#REQ#"), message) : message, Convert(eventType));
		}

		public void Debug(string message, bool applyFormatting, params object[] args)
		{
			AppendLogEntry(TraceEventType.Verbose, string.Format(message, (args ?? new object[0])), applyFormatting, 0);
		}

		public void Error(string message, bool applyFormatting, params object[] args)
		{
			if (string.IsNullOrEmpty(message))
			{
				return;
			}

			// Only this overload skips string.Format when args is null or formatting is off, so a
			// raw message containing braces is logged as is.
			if (applyFormatting && args != null)
			{
				AppendLogEntry(TraceEventType.Error, string.Format(message, args ?? new object[0]), applyFormatting, 0);
				return;
			}

			AppendLogEntry(TraceEventType.Error, message, applyFormatting, 0);
		}

		public void Info(string message, bool applyFormatting, params object[] args)
		{
			AppendLogEntry(TraceEventType.Information, string.Format(message, (args ?? new object[0])), applyFormatting, 0);
		}

		public void Warning(string message, bool applyFormatting, params object[] args)
		{
			AppendLogEntry(TraceEventType.Warning, string.Format(message, (args ?? new object[0])), applyFormatting, 0);
		}

		/// <summary>
		/// Critical folds into Error, and every type not listed falls through to Verbose.
		/// </summary>
		private static TraceLevel Convert(TraceEventType eventType)
		{
			switch (eventType)
			{
				case TraceEventType.Error:
				case TraceEventType.Critical:
					return TraceLevel.Error;
				case TraceEventType.Warning:
					return TraceLevel.Warning;
				case TraceEventType.Information:
					return TraceLevel.Info;
				default:
					return TraceLevel.Verbose;
			}
		}
	}
}
