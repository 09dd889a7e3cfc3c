// Stand-in for the HTTPS bridge host that loads the client services core (a host program with
// tunnels, not part of this program): plain HTTP on a loopback port from its settings, each
// request handed to the core, the core's run loop on the main thread.
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Net;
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

			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + ConfigurationManager.AppSettings["Port"] + "/");
			listener.Start();
			Console.WriteLine("Core " + core.VersionId + " serving " + "http://127.0.0.1:" + ConfigurationManager.AppSettings["Port"] + "/" + "; client certificate in " + certificateFile);

			new Thread(() =>
			{
				while (true)
				{
					var context = listener.GetContext();
					ThreadPool.QueueUserWorkItem(_ => Answer(core, context));
				}
			}) { IsBackground = true }.Start();

			CFRunLoop.Main.Run();
		}

		private static void Answer(ClientServicesCore core, HttpListenerContext context)
		{
			var response = core.ProcessHttpRequest(BridgeRequest.From(context.Request));
			Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl + " -> " + (response.Abort ? "Abort" : response.StatusCode.ToString()));
			if (response.Abort)
			{
				context.Response.Abort();
				return;
			}

			context.Response.StatusCode = response.StatusCode;
			context.Response.StatusDescription = response.StatusMessage;
			foreach (var header in response.Headers)
			{
				if (header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
				{
					context.Response.ContentType = header.Value;
				}
				else
				{
					context.Response.Headers.Add(header.Name, header.Value);
				}
			}

			var body = response.Body ?? new byte[0];
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		public string GetSystemId()
		{
			return SystemIdGenerator.GetSystemId();
		}

		public string GetClientCertificatePath()
		{
			return CommonProperties.UserAgentTargetFolder + GetSystemId() + ".cscrt";
		}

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
