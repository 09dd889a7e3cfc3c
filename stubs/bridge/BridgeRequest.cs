// Part of the stand-in for the HTTPS bridge host: one HTTP request as the core receives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using BelvoVik.Tac.ClientServices.Shared;

namespace BridgeStandIn
{
	public class BridgeRequest : MarshalByRefObject, IHttpRequest
	{
		public BridgeRequest(string method, string rawUrl, IEnumerable<KeyValuePair<string, string>> headers, byte[] body)
		{
			Method = method;
			RawUrl = rawUrl;
			Url = new Uri(new Uri("http://127.0.0.1/"), rawUrl);
			Headers = headers.Select(h => (IHttpHeader)new HttpHeader(h.Key, h.Value)).ToList();
			Body = body ?? new byte[0];
			UniqueId = Guid.NewGuid().ToString("N");
			ConnectionId = UniqueId;
		}

		public static BridgeRequest From(HttpListenerRequest request)
		{
			var body = new System.IO.MemoryStream();
			request.InputStream.CopyTo(body);
			return new BridgeRequest(request.HttpMethod, request.RawUrl,
				request.Headers.AllKeys.Select(k => new KeyValuePair<string, string>(k, request.Headers[k])), body.ToArray())
			{
				RemoteEndPoint = request.RemoteEndPoint,
				LocalEndPoint = request.LocalEndPoint,
				ContentEncoding = request.ContentEncoding,
			};
		}

		public bool HasRequestBody
		{
			get { return Body.Length > 0; }
		}

		public long ContentLength
		{
			get { return Body.Length; }
		}

		public byte[] Body { get; private set; }

		public Encoding ContentEncoding { get; private set; } = Encoding.UTF8;

		public bool IsSecureConnection
		{
			get { return false; }
		}

		public bool IsAuthenticated
		{
			get { return false; }
		}

		public IPEndPoint RemoteEndPoint { get; private set; }

		public IPEndPoint LocalEndPoint { get; private set; }

		public string Method { get; private set; }

		public Version Version { get; } = new Version(1, 1);

		public string RawUrl { get; private set; }

		public Uri Url { get; private set; }

		public IList<IHttpHeader> Headers { get; private set; }

		public string ConnectionId { get; private set; }

		public string UniqueId { get; private set; }

		public object CustomInvoke(string invocationName, object[] parameters)
		{
			return null;
		}
	}
}
