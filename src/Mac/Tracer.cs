/*
 * Writes log lines to a file, filtered by a level that is reread from a configuration file at most
 * once every 15 seconds. Each write first calls CheckLogSettings, compares the message level with
 * the current level, then appends one formatted line. Exception dumps and the caller-info helpers
 * build a message and pass it through the same WriteLine. File and config read errors are
 * swallowed rather than passed to callers.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;

namespace BelvoVik.Tac.ClientServices.Mac
{
    public static class Tracer
	{
        public static readonly TraceLevel DefaultTraceLevel = TraceLevel.Info;
		private static string _logOutputPath;
		private static readonly object SyncRoot = new object();
		/// <summary>
		/// Formatted with at least five digits, zero-padded.
		/// </summary>
		private static readonly string ProcessId = Process.GetCurrentProcess().Id.ToString("D5");
		/// <summary>
		/// MinValue makes the first CheckLogSettings call read the config.
		/// </summary>
		private static DateTime _lastLogSettingCheck = DateTime.MinValue;
		private static bool _verboseFlag;
        /// <summary>
        /// Starts at Error, but the static constructor's first config read sets it to Info or to
        /// the configured level.
        /// </summary>
        private static TraceLevel _currentTraceLevel = TraceLevel.Error;
		private static bool _debugOutput = false;

		static Tracer()
		{
			_logOutputPath = @"/tmp/TAC-CS.log";
			CheckLogSettings();
		}

		private static void CheckLogSettings()
		{
			if (DateTime.UtcNow.Subtract(_lastLogSettingCheck).TotalSeconds < 15)
				return;

			lock (SyncRoot)
			{
				ReadLogSettings();
				_lastLogSettingCheck = DateTime.UtcNow;
			}
		}

		private static void ReadLogSettings()
		{
			// Resetting to the default first means removing the config file or its TraceLevel line
			// returns the level to Info at the next read.
			SetLogLevel(DefaultTraceLevel);

			try
			{
				if (File.Exists(@"/Library/Application Support/BelvoVik/TCS/Config/TraceLog.conf"))
				{
					var contents = File.ReadAllText(@"/Library/Application Support/BelvoVik/TCS/Config/TraceLog.conf");

					if (!string.IsNullOrEmpty(contents))
					{
						using (var reader = new StringReader(contents))
						{
							// Each line that names TraceLevel gives the value after its first "=",
							// with surrounding whitespace and semicolons trimmed.
							string line;
							while ((line = reader.ReadLine()) != null)
							{
								var indexOfItem = line.IndexOf("TraceLevel", StringComparison.OrdinalIgnoreCase);

								if (indexOfItem >= 0)
								{
									// Example: "TraceLevel = 4;" yields "4", which is Verbose;
									// values such as "9" or "high" are skipped and later lines are
									// tried, so the first valid value wins.
									indexOfItem = line.IndexOf("=", StringComparison.Ordinal);

									if (indexOfItem > 0)
										line = line.Substring(indexOfItem + 1);

									line = line.Trim('\r', '\n', ' ', '\t', ';');

									if (!string.IsNullOrEmpty(line))
									{
										var intValue = 0;

										// Enum.IsDefined limits accepted values to 0 through 4,
										// Off through Verbose.
										if (int.TryParse(line, out intValue)
											&& Enum.IsDefined(typeof(TraceLevel), intValue))
										{
											SetLogLevel((TraceLevel)intValue);
											break;
										}
									}
								}
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		public static void SetOutputFile(string path)
		{
			_logOutputPath = path;
		}

		public static void SetLogLevel(TraceLevel newLevel)
		{
			_currentTraceLevel = newLevel;
			_verboseFlag = (newLevel == TraceLevel.Verbose);
		}

		public static TraceLevel CurrentTraceLevel
		{
			get { return _currentTraceLevel; }
		}

		public static bool IsVerbose
		{
			get { return _verboseFlag; }
		}

        public static void WriteLine(string message, TraceLevel category)
        {
            WriteLine(null, message, category);
        }
        
		public static void WriteLine(string prefix, string message, TraceLevel category)
		{
			CheckLogSettings();

			// Lower TraceLevel values are more severe, so at Info an Error message is written and
			// a Verbose one dropped.
			if (category <= _currentTraceLevel)
			{
				// Line layout: level name, local timestamp with seven fractional-second digits,
				// process id, thread hash code, optional prefix followed by "; ", then the
				// message; each line ends in CRLF.
				var logLine = category.ToString("G") + ": "
								+ DateTime.Now.ToString("M/d/yyyy HH:mm:ss.fffffff") + "; "
								+ ProcessId + " (" + Thread.CurrentThread.GetHashCode().ToString("D5") + "); "
								+ prefix + (string.IsNullOrEmpty(prefix) ? "" : "; ") + message;

				if (_debugOutput)
					Console.WriteLine(logLine);

                try
                {
                    File.AppendAllText(_logOutputPath, logLine + "\r\n");
                }
                catch
                { }
			}
		}

        public static void DumpException(string message, Exception exception)
        {
            DumpException(null, message, exception);
        }

		public static void DumpException(string prefix, string message, Exception exception)
		{
			// A null exception writes nothing; otherwise all details go out at Error level as one
			// multi-line message, including each inner exception's full text.
			if (exception != null)
			{
				var eMessage = new StringBuilder();

				if (!string.IsNullOrEmpty(message))
				{
					eMessage.AppendLine("Message: " + message);
				}

				eMessage.AppendFormat("Dump of exception type '{0}'\r\n", exception.GetType().FullName);
				eMessage.AppendFormat("Exception Message: {0}\r\n", exception.Message);
				eMessage.AppendFormat("Stack trace: {0}\r\n", exception.StackTrace);
				var inner = exception.InnerException;

				while (inner != null)
				{
					eMessage.AppendFormat("Inner exception: {0}\r\n", inner.ToString());
					inner = inner.InnerException;
				}

				WriteLine(prefix, eMessage.ToString(), TraceLevel.Error);
			}
		}

		#region Helpers for auto-magically figuring out the caller member name and providing it to the trace log line written.

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void DumpExceptionWithCallerInfo(string message, Exception ex, [CallerMemberName] string callerMemberName = "")
		{
			DumpException(PrepareTraceCallerName(callerMemberName) + message, ex);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void DumpExceptionWithCallerInfo(string prefix, string message, Exception ex, [CallerMemberName] string callerMemberName = "")
		{
			DumpException(prefix, PrepareTraceCallerName(callerMemberName) + message, ex);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteLineWithCallerInfo(string message, TraceLevel category, [CallerMemberName] string callerMemberName = "")
		{
			CheckLogSettings();

			// Checked here as well as in WriteLine so the stack walk in PrepareTraceCallerName is
			// skipped for messages that would be dropped.
			if (category <= _currentTraceLevel)
			{
				WriteLine(PrepareTraceCallerName(callerMemberName) + message, category);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string PrepareTraceCallerName(string callerMemberName)
		{
			var callingType = "[Unknown]";

			// NoInlining on these helpers keeps their frames on the stack, so frame 2 skips this
			// method and the WithCallerInfo helper to reach the code that logged.
			var stackFrame = new StackFrame(2);

			var callingMethod = stackFrame.GetMethod();

			if (String.IsNullOrEmpty(callerMemberName))
				callerMemberName = callingMethod.Name;

			if ((callingMethod != null) && (callingMethod.DeclaringType != null))
			{
				callingType = callingMethod.DeclaringType.Name;

				// For a nested type whose name starts with "<", as the types holding lambda bodies
				// have, the enclosing type's name is used, giving a prefix such as
				// "AppDelegate.HandleGetURLEvent() ".
				if ((callingMethod.DeclaringType.DeclaringType != null) && callingType.StartsWith("<", StringComparison.Ordinal))
					callingType = callingMethod.DeclaringType.DeclaringType.Name;
			}

			return callingType + "." + callerMemberName.TrimStart('.') + "() ";
		}

		#endregion
	}
}
