/*
 * Runs a local Core Foundation message port that answers numbered commands from other processes.
 * Start writes a fresh random service key to a file and registers the port on the calling thread's
 * run loop, where HandleMessageCallback then runs. Stop invalidates and disposes the port under
 * the same lock. The callback decodes each command by type and replies with JSON, text or null;
 * stop and list-process requests must carry the key from the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using CoreFoundation;
using Foundation;
using AppKit;
using BelvoVik.Tac.ClientServices.Core;
using System.Threading;
using System.Collections.Generic;

using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.SystemDaemon;
using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands;

namespace BelvoVik.Tac.ClientServices.Mac.Core.SystemDaemon
{
    class DaemonWorker
    {
		private readonly object SyncRoot = new object();

		private CFMessagePort _systemServicePort;
		private CFRunLoopSource _systemServicePortLoopSource;

		private string _serviceKey;

        public void Start()
        {
            Tracer.WriteLineWithCallerInfo("Enter. Runloop.C: " + CFRunLoop.Current?.GetHashCode() + ". Runloop.M: " + CFRunLoop.Main?.GetHashCode() + ".", TraceLevel.Verbose);

			lock (SyncRoot)
            {
                // A non-null port means Start already ran; after Stop clears it, calling Start
                // again makes a new key and a new port.
                if (_systemServicePort != null)
                {
					Tracer.WriteLineWithCallerInfo("Already started.", TraceLevel.Verbose);
                    return;
                }

				// Write service key.
				// To communicate with user daemon.

				try
				{

					// 32 lowercase hex characters; a client must read this file to send commands
					// that ValidateServiceKey accepts. A write failure is only logged, and the
					// port is still set up.
					_serviceKey = Guid.NewGuid().ToString("N").ToLower();
					File.WriteAllText("/Library/Application Support/BelvoVik/TCS/tcs-key.tmp", _serviceKey);

					Tracer.WriteLineWithCallerInfo("Enter. SK written.", TraceLevel.Verbose);
				}
				catch (Exception ex)
				{
					Tracer.DumpExceptionWithCallerInfo("Error during key write.", ex);
				}

				// Setup message port.

				try
                {
                    _systemServicePort = CFMessagePort.CreateLocalPort("com.belvovik.mactaccs.daemon.systemserver", HandleMessageCallback, CFAllocator.Default);

                    Tracer.WriteLineWithCallerInfo("localPort: \"" + _systemServicePort + "\".", TraceLevel.Verbose);

					// Create the run loop source for the port.

					_systemServicePortLoopSource = _systemServicePort.CreateRunLoopSource();

					// Messages arrive only while the current thread's run loop runs, in any of its
					// common modes.
					CFRunLoop.Current.AddSource(_systemServicePortLoopSource, CFRunLoop.ModeCommon);
				}
                catch (Exception ex)
                {
                    Tracer.DumpExceptionWithCallerInfo("Error during setup.", ex);
                }
            }

			Tracer.WriteLineWithCallerInfo("Exit.", TraceLevel.Verbose);
        }

		/// <summary>
		/// Preform cleanup before un-install.
		/// </summary>
		bool ProcessUninstall()
		{
			// Returns false without deleting anything while the app is still in /Applications.
			// Otherwise each of the three deletions is tried on its own, so one failure does not
			// stop the others, and true is returned even if some failed.
			try
			{
				// Check if App exists.

				if (Directory.Exists("/Applications/BelvoVik TAC Client.app"))
				{
					Tracer.WriteLineWithCallerInfo("App exists (un-install).", TraceLevel.Info);
					return false;
				}

				// Try to remove files.

				try
				{
					Directory.Delete("/Library/Application Support/BelvoVik/TCS/BelvoVik TAC Client.app", true);
				}
				catch (Exception e)
				{
					Tracer.WriteLineWithCallerInfo("Error app directory remove. " + e, TraceLevel.Info);
				}

				try
				{
					File.Delete("/Library/LaunchDaemons/com.belvovik.launchd.tcs-daemon.plist");
				}
				catch (Exception e)
				{
					Tracer.WriteLineWithCallerInfo("Error daemon ctl remove. " + e, TraceLevel.Info);
				}

				try
				{
					File.Delete("/Library/LaunchAgents/com.belvovik.launchd.tcs-userd.plist");
				}
				catch (Exception e)
				{
					Tracer.WriteLineWithCallerInfo("Error agent ctl remove. " + e, TraceLevel.Info);
				}
			}
			catch (Exception ex)
			{
				Tracer.DumpExceptionWithCallerInfo("Error during un-install.", ex);
			}

			return true;
		}

		NSData HandleMessageCallback(int type, NSData data)
		{
			Tracer.WriteLineWithCallerInfo("Enter. type: " + type + ". data: \"" + data + "\". length: " + data?.Length + ".", TraceLevel.Verbose);

			if (data == null || data.Length < 1)
			{
				return null;
			}

			if (Tracer.IsVerbose && type != (int)DaemonCommandTypes.ListProcess)
			{
				byte[] rawBytes = data.ToArray();
				string strData = System.Text.Encoding.UTF8.GetString(rawBytes);
				Tracer.WriteLineWithCallerInfo("Content: \"" + strData + "\".", TraceLevel.Verbose);
			}

			try
			{
				// Stop daemon.
				if (type == (int)DaemonCommandTypes.Stop)
				{
					StopDaemonCommand command = CommandHelper.LoadCommand<StopDaemonCommand>(data.ToArray());
					if (command != null && command.Stop && ValidateServiceKey(command.ServiceKey))
					{
						// The stop is honoured only when the installer flag file exists in /tmp,
						// besides a set Stop flag and a matching key; otherwise nothing happens
						// and null is returned.
						if (File.Exists("/tmp/belvovik-tcs-install.tmp"))
						{
							Tracer.WriteLineWithCallerInfo("Will shutdown.", TraceLevel.Info);

							// Stopping runs on a pool thread after a delay, so this callback can
							// return before the port is torn down.
							ThreadPool.QueueUserWorkItem(new WaitCallback(StopWithDelay));
						}
						else
						{
							Tracer.WriteLineWithCallerInfo("Installer flag doen't exist.", TraceLevel.Info);
						}
					}
				}

				// Uninstall.
				if (type == (int)DaemonCommandTypes.Uninstall)
				{
					Tracer.WriteLineWithCallerInfo("Uninstall.", TraceLevel.Info);

					// OK is returned either way; the daemon is stopped only when the cleanup ran,
					// not when the app was still installed.
					if (ProcessUninstall() == false)
					{
						return NSData.FromArray(Encoding.UTF8.GetBytes("OK"));
					}

					ThreadPool.QueueUserWorkItem(new WaitCallback(StopWithDelay));

					return NSData.FromArray(Encoding.UTF8.GetBytes("OK"));
				}

				// Daemon info.
				if (type == (int)DaemonCommandTypes.StatusInfo)
				{
					DaemonInfoCommand command = CommandHelper.LoadCommand<DaemonInfoCommand>(data.ToArray());
					if (command != null)
					{
						Dictionary<string, string> dic = new Dictionary<string, string>();

						dic.Add("Version", Utils.GetVersion());

						using (MemoryStream dataStream = new MemoryStream())
						{
							// DataContractJsonSerializer writes the dictionary as an array of
							// Key/Value objects, here a single entry with key Version.
							System.Runtime.Serialization.Json.DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(dic.GetType());
							jsonSerializer.WriteObject(dataStream, dic);

							return NSData.FromArray(dataStream.ToArray());
						}
					}
				}

				// List processes.
				if (type == (int)DaemonCommandTypes.ListProcess)
				{
					ListProcessCommand command = CommandHelper.LoadCommand<ListProcessCommand>(data.ToArray());
					if (command != null)
					{
						if (ValidateServiceKey(command.ServiceKey))
						{
							// The list goes out as a JSON array of ProcessInfo keyed by their
							// private field names, and may be empty if ps failed.
							List<ProcessInfo> list = ProcessInfo.Load();

							if (Tracer.IsVerbose)
							{
								Tracer.WriteLineWithCallerInfo("Result count: " + list?.Count + ".", TraceLevel.Verbose);
							}

							using (MemoryStream dataStream = new MemoryStream())
							{
								System.Runtime.Serialization.Json.DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(list.GetType());
								jsonSerializer.WriteObject(dataStream, list);

								return NSData.FromArray(dataStream.ToArray());
							}
						}
					}
				}
			}
            catch (Exception ex)
            {
				// Any failure while decoding or replying is logged, and the sender gets null, as
				// it does for an unknown type or a rejected key.
				Tracer.DumpExceptionWithCallerInfo("Error during command processing.", ex);
			}
			finally
			{
				Tracer.WriteLineWithCallerInfo("Exit. type: " + type + ". data: \"" + data + "\". length: " + data?.Length + ".", TraceLevel.Verbose);
			}

			return null;
		}

		private bool ValidateServiceKey(string suppliedKey)
		{
			// Null or empty keys never match, and before Start sets _serviceKey no key matches.
			// The comparison ignores letter case.
			if (string.IsNullOrEmpty(suppliedKey))
			{
				return false;
			}

			if (StringComparer.OrdinalIgnoreCase.Equals(suppliedKey, _serviceKey))
			{
				return true;
			}

			return false;
		}

		private void StopWithDelay(Object state)
		{
			Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);

			// Waits 300 ms, tears down the port, quits the Cocoa application unless running as the
			// daemon, then exits the process with code 0.
			Thread.Sleep(300);

			Stop();

			if (MainClass.ExecutionTypeValue != MainClass.ExecutionType.Daemon)
			{
				NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
			}

			Environment.Exit(0);
		}

		public void Stop()
        {
            Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);

			lock (SyncRoot)
            {
				// Both are invalidated before either is disposed, and each is checked for null, so
				// calling Stop twice or before Start does nothing.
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
