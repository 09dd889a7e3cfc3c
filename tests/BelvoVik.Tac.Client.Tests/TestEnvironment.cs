using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Core;
using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Mac.Core.SystemDaemon;
using BelvoVik.Tac.ClientServices.Mac.Core.UserAgent;
using BelvoVik.Tac.ClientServices.Shared;
using BridgeStandIn;
using CoreFoundation;
using Foundation;
using PortalStandIn;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// One process-wide setup (test.runsettings points HOME and the message port folder at a
	/// temporary folder): no stored sites, the stand-in portal's TLS certificate trusted, a client
	/// certificate made as the installer makes it, and the core initialized with it.
	/// </summary>
	internal class TestEnvironment : ICoreHostManager
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "tcs-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string SystemId = Guid.NewGuid().ToString("N").ToUpper() + Guid.NewGuid().ToString("N").ToUpper();
		public static readonly string CertificatePath = Path.Combine(Root, SystemId + ".cscrt");
		public static readonly Portal Portal;
		public static readonly ClientServicesCore Core = new ClientServicesCore();
		public static readonly string CoreVersionId;
		private static Thread _mainLoop;
		public static readonly string ClientCertificatePublicKey;

		static TestEnvironment()
		{
			Directory.CreateDirectory(Root);
			var sites = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Preferences/BelvoVik TAC/agt-settings.xml");
			if (sites.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
			{
				File.Delete(sites);
			}
			var folder = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location);
			Portal = new Portal(folder);
			using (var sync = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(folder, "tls-cert.pem") + "\"") { UseShellExecute = false }))
			{
				sync.WaitForExit();
			}

			using (var password = new SecureString())
			{
				foreach (var c in "TAC" + SystemId.Substring(0, 7))
				{
					password.AppendChar(c);
				}

				SslHelper.GenerateNewCertificate("CN=TAC-CS:" + SystemId, CertificatePath, password);
			}

			Core.Initialize(new TestEnvironment());
			CoreVersionId = Core.VersionId;
			ClientCertificatePublicKey = ClientServicesCore.ClientCertificatePublicKey;
		}

		public static void Ensure()
		{
		}

		/// <summary>
		/// Runs the main run loop on a thread of its own, once.
		/// </summary>
		public static void StartMainLoop()
		{
			lock (Core)
			{
				if (_mainLoop == null)
				{
					_mainLoop = new Thread(() => CFRunLoop.Main.Run()) { IsBackground = true };
					_mainLoop.Start();
				}
			}
		}

		public static void OnMainThread(Action action)
		{
			StartMainLoop();
			new NSObject().InvokeOnMainThread(action);
		}

		/// <summary>
		/// Starts the program from the build output under Mono with no input.
		/// </summary>
		public static System.Diagnostics.Process StartProgram(string arguments)
		{
			var program = Path.Combine(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location), "BelvoVik TAC Client.exe");
			var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
			};
			var process = System.Diagnostics.Process.Start(start);
			process.StandardInput.Close();
			return process;
		}

		/// <summary>
		/// Runs the program as StartProgram does; its exit code.
		/// </summary>
		public static int RunProgram(string arguments)
		{
			using (var process = StartProgram(arguments))
			{
				return process.WaitForExit(30000) ? process.ExitCode : -1;
			}
		}

		public static void WaitUntil(Func<bool> condition, int seconds)
		{
			var end = DateTime.UtcNow.AddSeconds(seconds);
			while (!condition() && DateTime.UtcNow < end)
			{
				Thread.Sleep(100);
			}
		}

		public static string NewOrigin()
		{
			return "http://127.0.0.1:" + FreePort();
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static IHttpResponse Send(string method, string origin, string command, string body = null, string url = null)
		{
			var headers = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Origin", origin) };
			if (body != null)
			{
				headers.Add(new KeyValuePair<string, string>("Content-Type", "application/json"));
			}

			url = url ?? Portal.SignedUrl("/" + CoreVersionId + "/" + command + "/");
			return Core.ProcessHttpRequest(new BridgeRequest(method, url, headers, body == null ? null : Encoding.UTF8.GetBytes(body)));
		}

		/// <summary>
		/// Runs the start action on a new thread, then that thread's run loop.
		/// </summary>
		public static void RunOnOwnLoop(Action start)
		{
			var started = new ManualResetEventSlim();
			new Thread(() =>
			{
				start();
				started.Set();
				CFRunLoop.Current.Run();
			}) { IsBackground = true }.Start();
			started.Wait();
		}

		public static byte[] Request(string portName, int msgId, string payload, out CFMessagePortSendRequestStatus status)
		{
			var port = CFMessagePort.CreateRemotePort(CFAllocator.Default, portName);
			if (port == null)
			{
				status = CFMessagePortSendRequestStatus.IsInvalid;
				return null;
			}

			NSData reply;
			status = port.SendRequest(msgId, NSData.FromString(payload), 10, 10, new NSString(string.Empty), out reply);
			return reply?.ToArray();
		}

		public string GetSystemId()
		{
			return SystemId;
		}

		public string GetClientCertificatePath()
		{
			return CertificatePath;
		}

		public Guid HttpTunnelStart(bool clearPwdCacheOnExit, string url, string token, List<string> addressList, bool enablePacketFilter, bool initializeNetwork, Dictionary<string, object> extraParams)
		{
			throw new NotSupportedException();
		}

		public void HttpTunnelCloseAll()
		{
			throw new NotSupportedException();
		}

		public void HttpTunnelClose(Guid tunnelId)
		{
			throw new NotSupportedException();
		}

		public List<Guid> HttpTunnelGetActive()
		{
			throw new NotSupportedException();
		}

		public string HttpTunnelGetTunnelStatus(Guid tunnelId)
		{
			throw new NotSupportedException();
		}

		public bool HttpTunnelDoesTunnelHasSession(Guid tunnelId)
		{
			throw new NotSupportedException();
		}

		public object CustomInvoke(string invocationName, object[] parameters)
		{
			return null;
		}
	}

	/// <summary>
	/// Starts the user agent and the system daemon, each on its own run loop, and stops them after
	/// the test.
	/// </summary>
	public abstract class RunningServices : IDisposable
	{
		private readonly List<Action> _stops = new List<Action>();

		protected RunningServices()
		{
			TestEnvironment.Ensure();
		}

		public void Dispose()
		{
			_stops.ForEach(stop => stop());
		}

		internal void StartAgent()
		{
			var agent = new UserAgentWorker();
			TestEnvironment.RunOnOwnLoop(agent.Start);
			_stops.Add(agent.Stop);
		}

		internal void StartDaemon()
		{
			Directory.CreateDirectory(CommonProperties.UserAgentTargetFolder);
			var daemon = new DaemonWorker();
			TestEnvironment.RunOnOwnLoop(daemon.Start);
			_stops.Add(daemon.Stop);
		}
	}
}
