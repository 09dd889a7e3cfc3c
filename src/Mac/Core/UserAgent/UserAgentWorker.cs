/*
 * Serves the user agent's named CFMessagePort. Start creates the local port and adds its run loop
 * source to the calling thread's run loop, so that HandleMessageCallback runs on that loop for
 * each request. The callback picks its work by message type: StopAgent schedules shutdown when the
 * installer run flag file exists, StatusInfo returns a JSON dictionary that includes the daemon's
 * version, fetched over a second port, and ProcessCommandUrl hands the URL's site parameter to
 * SiteDataHelper. Stop invalidates and disposes the port under the same lock as Start and clears
 * both fields, so a later Start can open the port again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using CoreFoundation;
using Foundation;
using BelvoVik.Tac.ClientServices.Mac.Core.UserAgent.CsCommands;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.SystemDaemon;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.UserAgent;

namespace BelvoVik.Tac.ClientServices.Mac.Core.UserAgent
{
	/// <summary>
	/// Serves the user agent's message port.
	/// </summary>
	class UserAgentWorker
	{
		/// <summary>
		/// Guards both port fields, because Stop can also run on a thread-pool thread through
		/// StopWithDelay while Start runs on the loop thread.
		/// </summary>
		private readonly object SyncRoot = new object();

		private CFMessagePort _systemServicePort;
		private CFRunLoopSource _systemServicePortLoopSource;

		public void Start()
		{
			Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);

			lock (SyncRoot)
			{
				// A non-null port marks the worker as started, so a second Start creates no second
				// port.
				if (_systemServicePort != null)
				{
					Tracer.WriteLineWithCallerInfo("Already started.", TraceLevel.Verbose);
					return;
				}

				try
				{
					// The source is added to CFRunLoop.Current, so requests are handled only while
					// the calling thread runs its run loop.
					_systemServicePort = CFMessagePort.CreateLocalPort(ServiceConfiguration.UserAgentSystemServiceName, HandleMessageCallback, CFAllocator.Default);
					Tracer.WriteLineWithCallerInfo("localPort: \"" + _systemServicePort + "\".", TraceLevel.Verbose);

					_systemServicePortLoopSource = _systemServicePort.CreateRunLoopSource();
					// The common modes let the source fire in the default mode and also in any
					// mode marked common, such as event tracking.
					CFRunLoop.Current.AddSource(_systemServicePortLoopSource, CFRunLoop.ModeCommon);
				}
				catch (Exception ex)
				{
					// Failures are only logged, and Start returns normally with whatever fields
					// were already set.
					Tracer.DumpExceptionWithCallerInfo("Error during setup.", ex);
				}
			}

			Tracer.WriteLineWithCallerInfo("Exit.", TraceLevel.Verbose);
		}

		NSData HandleMessageCallback(int type, NSData data)
		{
			Tracer.WriteLineWithCallerInfo("Enter. type: " + type + ". length: " + data?.Length + ".", TraceLevel.Verbose);

			// A null or empty payload gets no reply, even for StatusInfo, which does not read its
			// payload.
			if (data == null || data.Length < 1)
			{
				return null;
			}

			try
			{
				switch ((UserAgentCommandTypes)type)
				{
					case UserAgentCommandTypes.StopAgent:
						StopUserAgentCommand stopCommand = CommandHelper.LoadCommand<StopUserAgentCommand>(data.ToArray());
						if (stopCommand != null && stopCommand.Stop)
						{
							// The stop request only takes effect while the installer run flag file
							// exists; otherwise the reply is null and the agent keeps running.
							if (File.Exists(CommonProperties.InstallerRunFlagFile))
							{
								Tracer.WriteLineWithCallerInfo("Will shutdown.", TraceLevel.Info);
								// Shutdown runs on the thread pool so that the callback can return
								// first; the caller gets a null reply.
								ThreadPool.QueueUserWorkItem(new WaitCallback(StopWithDelay));
							}
							else
							{
								Tracer.WriteLineWithCallerInfo("Installer flag doesn't exist.", TraceLevel.Info);
							}
						}
						break;

					case UserAgentCommandTypes.StatusInfo:
						// DataContractJsonSerializer writes a string dictionary as an array of
						// Key/Value objects, e.g. [{"Key":"Status:","Value":"Running"}, ...], with
						// "Daemon:" set to "Not running" when the daemon gives no version.
						var info = new Dictionary<string, string>();
						info.Add("Status:", "Running");
						info.Add("Version:", Utils.GetVersion());
						// This blocks the callback for up to 2 seconds to send and 2 seconds to
						// receive while the daemon is asked.
						info.Add("Daemon:", GetDaemonVersion() ?? "Not running");

						using (MemoryStream dataStream = new MemoryStream())
						{
							new DataContractJsonSerializer(info.GetType()).WriteObject(dataStream, info);
							return NSData.FromArray(dataStream.ToArray());
						}

					case UserAgentCommandTypes.ProcessCommandUrl:
						ProcessCommandUrlCommand urlCommand = CommandHelper.LoadCommand<ProcessCommandUrlCommand>(data.ToArray());
						// A non-empty URL that Uri cannot parse throws, and the catch below turns
						// that into a null reply.
						string site = urlCommand == null || string.IsNullOrEmpty(urlCommand.Url)
							? null
							: Utils.ParseQueryString(new Uri(urlCommand.Url).Query)["site"];
						if (string.IsNullOrEmpty(site))
						{
							// urlCommand can still be null here, hence the null-conditional
							// access.
							Tracer.WriteLineWithCallerInfo("No site in URL: \"" + urlCommand?.Url + "\".", TraceLevel.Warning);
							break;
						}

						// "OK" is sent only after Initialize returns; if it throws, the reply is
						// null.
						new SiteDataHelper().Initialize(site);
						return NSData.FromArray(Encoding.UTF8.GetBytes("OK"));
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged and gives a null reply; the finally block traces the exit
				// on every path, including the returns inside the switch.
				Tracer.DumpExceptionWithCallerInfo("Error during command processing.", ex);
			}
			finally
			{
				Tracer.WriteLineWithCallerInfo("Exit. type: " + type + ".", TraceLevel.Verbose);
			}

			// Unknown types, and the cases that break out of the switch, reply with no data.
			return null;
		}

		/// <summary>
		/// Asks the system daemon for its version; null when it doesn't answer.
		/// </summary>
		private static string GetDaemonVersion()
		{
			// A null port means no process has the daemon's port open, so the caller shows "Not
			// running".
			var remotePort = CFMessagePort.CreateRemotePort(CFAllocator.Default, ServiceConfiguration.DaemonSystemServiceName);
			if (remotePort == null)
			{
				return null;
			}

			using (remotePort)
			using (var request = NSData.FromString(new DaemonInfoCommand().SerializeCommand()))
			{
				NSData reply;
				// Two-second send and receive timeouts; a failed send, an empty reply or a null
				// reply all give null.
				if (remotePort.SendRequest((int)DaemonCommandTypes.StatusInfo, request, 2, 2, new NSString(string.Empty), out reply) != CFMessagePortSendRequestStatus.Success
					|| reply == null || reply.Length == 0)
				{
					return null;
				}

				using (var stream = new MemoryStream(reply.ToArray()))
				{
					// Malformed JSON throws here with no local catch, so the whole StatusInfo
					// reply becomes null in HandleMessageCallback.
					var info = new DataContractJsonSerializer(typeof(Dictionary<string, string>)).ReadObject(stream) as Dictionary<string, string>;
					string version;
					return info != null && info.TryGetValue("Version", out version) ? version : null;
				}
			}
		}

		private void StopWithDelay(Object state)
		{
			Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);

			// Waits 300 ms, then closes the port; Environment.Exit then ends the process with code
			// 0, whatever other threads are still running.
			Thread.Sleep(300);

			Stop();

			Environment.Exit(0);
		}

		public void Stop()
		{
			Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);

			lock (SyncRoot)
			{
				// Both objects are invalidated before either is disposed. The fields are then
				// nulled, so calling Stop again does nothing but trace.
				if (_systemServicePortLoopSource != null)
				{
					_systemServicePortLoopSource.Invalidate();
				}

				if (_systemServicePort != null)
				{
					_systemServicePort.Invalidate();
				}

				if (_systemServicePortLoopSource != null)
				{
					_systemServicePortLoopSource.Dispose();
					_systemServicePortLoopSource = null;
				}

				if (_systemServicePort != null)
				{
					_systemServicePort.Dispose();
					_systemServicePort = null;
				}
			}

			Tracer.WriteLineWithCallerInfo("Exit.", TraceLevel.Verbose);
		}
	}
}
