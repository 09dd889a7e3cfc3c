/*
 * Program entry point: picks a run mode from the first argument and runs it. Agent and Daemon
 * modes start a worker, hook termination signals and block in the main run loop. PostInstallScript
 * relaunches this executable with administrator rights in PostInstall mode. Default mode loads and
 * starts the user launch agent and then runs the Cocoa application. Each mode writes its trace to
 * a /tmp log file named after the mode number.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;

using AppKit;
using Foundation;

using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Mac.Core.UserAgent;
using BelvoVik.Tac.ClientServices.Mac.Core.SystemDaemon;
using System.Runtime.InteropServices;
using System.Threading;
using Security;
using CoreFoundation;

namespace BelvoVik.Tac.ClientServices.Mac
{
	static class MainClass
	{
		#region Nested code.
		/// <summary>
		/// The numeric values are what the first command-line argument must contain; any other
		/// value leaves the mode at Default.
		/// </summary>
		public enum ExecutionType
		{
			Default = 0,
			Agent = 1,
			Daemon = 2,
			PortalApprove = 3,
			AppRemove = 4,

			// Internal codes.
			PostInstall				= 254,
			PostInstallScript		= 255
		}

		#endregion

		#region OnExit hook.
		/// <summary>
		/// Registers the delegate as a C signal handler. The delegate is kept in the static
		/// _onExitHandler field so it stays alive while native code holds a pointer to it.
		/// </summary>
		[DllImport("libc.dylib")]
		private static extern void signal(int code, Action<int> action);
		private const int SIGTERM = 15;
		private const int SIGKILL = 9;
		private static bool _close;

		/// <summary>
		/// In Agent or Daemon mode, stops the running worker, logs any exception, then ends the
		/// process with code 0 after a 200 ms pause; in other modes it only logs.
		/// </summary>
		private static void OnProcessExit(int obj)
		{
			Tracer.WriteLineWithCallerInfo("Enter. Type: " + ExecutionTypeValue + ". obj: " + obj + ".", TraceLevel.Info);
			_close = true;
			if (ExecutionTypeValue == ExecutionType.Agent)
			{
				try
				{
					if (_userAgentWorker != null)
						_userAgentWorker.Stop();
				}
				catch (Exception e)
				{
					Tracer.DumpExceptionWithCallerInfo("Error in OnProcessExit for mode: " + ExecutionTypeValue + ".", e);
				}
				Thread.Sleep(200);
				Environment.Exit(0);
				return;
			}
			if (ExecutionTypeValue == ExecutionType.Daemon)
			{
				try
				{
					if (_daemonWorker != null)
						_daemonWorker.Stop();
				}
				catch (Exception e)
				{
					Tracer.DumpExceptionWithCallerInfo("Error in OnProcessExit for mode: " + ExecutionTypeValue + ".", e);
				}
				Thread.Sleep(200);
				Environment.Exit(0);
				return;
			}
			Tracer.WriteLineWithCallerInfo("Exit. Type: " + ExecutionTypeValue + ".", TraceLevel.Info);
		}
		private static Action<int> _onExitHandler = new Action<int>(OnProcessExit);
		#endregion
		private static ExecutionType _executionType = ExecutionType.Default;
		public static ExecutionType ExecutionTypeValue
		{
			get
			{
				return _executionType;
			}
		}
		private static UserAgentWorker _userAgentWorker;
		private static DaemonWorker _daemonWorker;
		private static string[] _startArgs;

		public static string[] StartArgs
		{
			get
			{
				return _startArgs;
			}
		}
		
		// This is the main entry point of the application.
		static void Main(string[] args)
		{
			NSApplication.Init();
			Tracer.SetLogLevel(Tracer.DefaultTraceLevel);
			// _startArgs is never null: it is a copy of args, or an empty array when no arguments
			// were given.
			if (args != null && args.Length > 0)
			{
				_startArgs = new string[args.Length];
				for(int i = 0; i < args.Length; i++)
					_startArgs[i] = args[i];
			}
			else
				_startArgs = new string[0];
			int typeArg;
			// Example: "2" selects Daemon and "254" selects PostInstall, while "7", "x" or no
			// argument keep Default.
			if (args != null && args.Length > 0 && Int32.TryParse(args[0], out typeArg) && Enum.IsDefined(typeof(ExecutionType), typeArg))
				_executionType = (ExecutionType)typeArg;
			// Output first goes to a file named by mode only, so messages from the modes that exit
			// early have a destination.
			ConfigureTraceOutput(false);
			try
			{
                // The saved trace level replaces the default; any failure to load settings keeps
                // the default level.
                Tracer.SetLogLevel((TraceLevel)AppSettings.Load().TraceLevel);
            }
			catch { }
			// If called from application removal script.
			if(ExecutionTypeValue == ExecutionType.AppRemove)
			{
				Tracer.WriteLine("Main.Main(). App remove detected. UID: " + Installer.GetCurrentUserId() + ".", TraceLevel.Info);
				Tracer.WriteLine("Main.Main(). App remove exit.", TraceLevel.Verbose);
				Environment.Exit(0);
				return;
			}
			// If called from post install script.
			if (ExecutionTypeValue == ExecutionType.PostInstallScript)
			{
				// Relaunches this executable with administrator rights in PostInstall mode,
				// passing the current uid when one is known. The returned status is only logged,
				// and this process exits at once.
				Tracer.WriteLine("Main.Main(). Before elevated process start.", TraceLevel.Verbose);
				List<string> callArgs = new List<string>();
				callArgs.Add(((int)ExecutionType.PostInstall).ToString());
				int uid = Installer.GetCurrentUserId();
				if (uid > -1)
					callArgs.Add(uid.ToString());
				AuthorizationFlags flags = AuthorizationFlags.Defaults;
				int authRet = 0;
				using (Authorization auth = Authorization.Create(flags))
				{
					authRet = auth.ExecuteWithPrivileges(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, flags, callArgs.ToArray());
				}
				Tracer.WriteLine("Main.Main(). Elevated process started. exitCode: " + authRet + ".", TraceLevel.Verbose);
				Environment.Exit(0);
				return;
			}
			if (ExecutionTypeValue == ExecutionType.PostInstall)
			{
				try
				{
					// Receives the full argument list, including the mode "254" and the uid.
					// Exceptions are logged, and the process exits with 0 either way.
					Installer.Install(args);
				}
				catch (Exception e)
				{
					Tracer.DumpExceptionWithCallerInfo("Error during Installer.Install() call for mode: " + ExecutionTypeValue + ".", e);
				}
				Environment.Exit(0);
				return;
			}
			if (ExecutionTypeValue == ExecutionType.Agent)
			{
				ConfigureTraceOutput(true);
				Tracer.WriteLine("Main.Main(). Enter. Type: " + ExecutionTypeValue + ".", TraceLevel.Info);
				// When this file exists, the agent logs an update and exits without starting the
				// worker.
				if (File.Exists("/tmp/belvovik-tcs-install.tmp"))
				{
					Tracer.WriteLine("Main.Main(). Update detected.", TraceLevel.Verbose);
					Environment.Exit(0);
					return;
				}
				Tracer.WriteLine("Main.Main(). After Init call. UID: " + Installer.GetCurrentUserId() + ".", TraceLevel.Verbose);
				_userAgentWorker = new UserAgentWorker();
				_userAgentWorker.Start();
				Tracer.WriteLine("Main.Main(). After worker start.", TraceLevel.Verbose);

				// Handlers are registered after the worker starts. CFRunLoop.Main.Run blocks, so
				// the process normally ends through OnProcessExit.
				signal(SIGTERM, _onExitHandler);
				signal(SIGKILL, _onExitHandler);

				CFRunLoop.Main.Run();
				Tracer.WriteLine("Main.Main(). After main run.", TraceLevel.Verbose);
				return;
			}
			// Works like Agent mode, but the trace file name does not get the uid.
			if (ExecutionTypeValue == ExecutionType.Daemon)
			{
				Tracer.WriteLine("Main.Main(). Enter. Type: " + ExecutionTypeValue + ".", TraceLevel.Info);
				if (File.Exists("/tmp/belvovik-tcs-install.tmp"))
				{
					Tracer.WriteLine("Main.Main(). Update detected.", TraceLevel.Verbose);
					Environment.Exit(0);
					return;
				}
				Tracer.WriteLine("Main.Main(). After Init call. UID: " + Installer.GetCurrentUserId() + ".", TraceLevel.Verbose);
				_daemonWorker = new DaemonWorker();
				_daemonWorker.Start();
				Tracer.WriteLine("Main.Main(). After worker start.", TraceLevel.Verbose);

				signal(SIGTERM, _onExitHandler);
				signal(SIGKILL, _onExitHandler);

				CFRunLoop.Main.Run();
				Tracer.WriteLine("Main.Main(). After main run.", TraceLevel.Verbose);
				return;
			}
			if (ExecutionTypeValue == ExecutionType.PortalApprove)
			{
				ConfigureTraceOutput(true);
				Tracer.WriteLine("Main.Main(). Enter. Type: " + ExecutionTypeValue + ".", TraceLevel.Info);
				// Runs the Cocoa application directly, without touching the launch agent.
				NSApplication.Main(args);
				return;
			}
			ConfigureTraceOutput(true);
			Tracer.WriteLine("Main.Main(). Enter. Type: " + ExecutionTypeValue + ".", TraceLevel.Info);
			// Loads the user launch agent with -w and -F, then kickstarts it in the current user's
			// gui domain; both outputs are only logged before the application UI starts.
			string exit = Installer.RunProcessWithOutputRedirect("/bin/launchctl",
										new string[] { "load", "-wF", "/Library/LaunchAgents/com.belvovik.launchd.tcs-userd.plist" });
			Tracer.WriteLineWithCallerInfo("After agent load. Exit: \"" + exit + "\".", TraceLevel.Verbose);
			exit = Installer.RunProcessWithOutputRedirect("/bin/launchctl",
                                        new string[] { "kickstart", "gui/" + Installer.GetCurrentUserId() + "/com.belvovik.launchd.tcs-userd" });
            Tracer.WriteLineWithCallerInfo("After agent load #2. Exit: \"" + exit + "\".", TraceLevel.Verbose);
            NSApplication.Main(args);
		}
		/// <param name="useUserId">
		/// If <c>true</c> then uid used as part of output file name.
		/// </param>
		private static void ConfigureTraceOutput(bool useUserId)
		{
			if (useUserId)
			{
				int uid = Installer.GetCurrentUserId();
				if (uid > -1)
				{
					// Log file names combine the mode number and uid, as in
					// /tmp/BelvoVik_TCS-1-501.log.
					Tracer.SetOutputFile("/tmp/BelvoVik_TCS-" + (int)_executionType + "-" + uid + ".log");
					return;
				}
			}
			// Fallback when useUserId is false or no uid is available, for example
			// /tmp/BelvoVik_TCS-2.log in Daemon mode.
			Tracer.SetOutputFile("/tmp/BelvoVik_TCS-" + (int)_executionType + ".log");
		}
	}
}
