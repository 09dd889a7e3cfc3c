// Stand-in for the HTTPS bridge host that loads the client services core (a host program with
// tunnels, not part of this program): plain HTTP on a loopback port from its settings, each
// request handed to the core, the core's run loop on the main thread.
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Core;
using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Shared;
using CoreFoundation;

namespace BridgeStandIn
{
	public class Program : ICoreHostManager
	{
		public static void Main(string[] args)
		{
			var core = new ClientServicesCore();
			core.Initialize(new Program());
			core.Start();

			var certificateFile = ConfigurationManager.AppSettings["ClientCertificateFile"];
			File.WriteAllBytes(certificateFile, Convert.FromBase64String(ClientServicesCore.ClientCertificatePublicKey));

			var port = int.Parse(ConfigurationManager.AppSettings["Port"]);
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Core " + core.VersionId + " serving http://127.0.0.1:" + port + "/; client certificate in " + certificateFile);

			new Thread(() =>
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					new Thread(() => Answer(core, client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();

			CFRunLoop.Main.Run();
		}

		/// <summary>
		/// One request a connection; Abort resets the connection.
		/// </summary>
		private static void Answer(ClientServicesCore core, TcpClient client)
		{
			using (client)
			{
				var stream = client.GetStream();
				var request = BridgeRequest.Read(stream, (IPEndPoint)client.Client.RemoteEndPoint, (IPEndPoint)client.Client.LocalEndPoint);
				var response = core.ProcessHttpRequest(request);
				Console.WriteLine(request.Method + " " + request.RawUrl.Split('?')[0] + " -> " + (response.Abort ? "Abort" : response.StatusCode.ToString()));
				if (response.Abort)
				{
					client.Client.LingerState = new LingerOption(true, 0);
					return;
				}

				var body = response.Body ?? new byte[0];
				var head = new StringBuilder("HTTP/1.1 " + response.StatusCode + " " + response.StatusMessage + "\r\n");
				foreach (var header in response.Headers)
				{
					head.Append(header.Name + ": " + header.Value + "\r\n");
				}

				head.Append("Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
				var headBytes = Encoding.ASCII.GetBytes(head.ToString());
				stream.Write(headBytes, 0, headBytes.Length);
				stream.Write(body, 0, body.Length);
			}
		}

		public string GetSystemId()
		{
			return SystemIdGenerator.GetSystemId();
		}

		public string GetClientCertificatePath()
		{
			return CommonProperties.UserAgentTargetFolder + GetSystemId() + ".cscrt";
		}

		/// <summary>
		/// Each tunnel method throws NotSupportedException here, where the bridge host it imitates
		/// runs tunnels.
		/// </summary>
		public Guid HttpTunnelStart(bool clearPwdCacheOnExit, string url, string token, List<string> addressList, bool enablePacketFilter, bool initializeNetwork, Dictionary<string, object> extraParams)
		{
			throw new NotSupportedException("The stand-in bridge has no tunnels.");
		}

		public void HttpTunnelCloseAll()
		{
			throw new NotSupportedException("The stand-in bridge has no tunnels.");
		}

		public void HttpTunnelClose(Guid tunnelId)
		{
			throw new NotSupportedException("The stand-in bridge has no tunnels.");
		}

		public List<Guid> HttpTunnelGetActive()
		{
			throw new NotSupportedException("The stand-in bridge has no tunnels.");
		}

		public string HttpTunnelGetTunnelStatus(Guid tunnelId)
		{
			throw new NotSupportedException("The stand-in bridge has no tunnels.");
		}

		public bool HttpTunnelDoesTunnelHasSession(Guid tunnelId)
		{
			throw new NotSupportedException("The stand-in bridge has no tunnels.");
		}

		public object CustomInvoke(string invocationName, object[] parameters)
		{
			return null;
		}
	}
}
