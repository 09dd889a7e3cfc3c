/*
 * Reads the trace level from config.json in the directory named by MONO_REGISTRY_PATH, and accepts
 * it only within TraceLevel Off through Verbose, that is 0 to 4.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Json;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
	public class AppSettings
	{
		public int TraceLevel { get; set; }
		public static AppSettings Load()
		{
			var result = new AppSettings();

			try
			{
				result.TraceLevel = (int) System.Diagnostics.TraceLevel.Info;

				var settingsDir = Environment.ExpandEnvironmentVariables(@"%MONO_REGISTRY_PATH%");
				var settingsFile = Path.Combine(settingsDir, "config.json");

				if (File.Exists(settingsFile))
				{
					var json = File.ReadAllText(settingsFile);
					var data = JsonValue.Parse(json);

					if (data.ContainsKey("TraceLevel"))
					{
						var val = data["TraceLevel"];

						if (val != null)
						{
							var tmp = (int) val;

							if (tmp >= (int) System.Diagnostics.TraceLevel.Off && tmp <= (int) System.Diagnostics.TraceLevel.Verbose)
							{
								result.TraceLevel = tmp;
								return result;
							}
						}
					}
				}
			}
			catch
			{
			}

			// This is reached on a missing file, a missing key, a null or out-of-range value, or
			// any exception. A fresh object with Tracer.DefaultTraceLevel replaces result, so the
			// Info value set earlier is never returned.
			return new AppSettings() {TraceLevel = (int) Tracer.DefaultTraceLevel};
		}
	}

}
