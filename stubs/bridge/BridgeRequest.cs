// Part of the stand-in for the HTTPS bridge host: one HTTP request as the core receives it.
using System;
using System.Collections.Generic;
using System.IO;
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

		/// <summary>
		/// Reads the request line, the headers and a body of Content-Length bytes.
		/// </summary>
		public static BridgeRequest Read(Stream stream, IPEndPoint remote, IPEndPoint local)
		{
			var requestLine = ReadLine(stream).Split(' ');
			var headers = new List<KeyValuePair<string, string>>();
			string line;
			while ((line = ReadLine(stream)).Length > 0)
			{
				var colon = line.IndexOf(':');
				headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon), line.Substring(colon + 1).Trim()));
			}

			var length = headers.Where(h => h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Select(h => int.Parse(h.Value)).FirstOrDefault();
			var body = new byte[length];
			for (int read = 0; read < length;)
			{
				read += stream.Read(body, read, length - read);
			}

			return new BridgeRequest(requestLine[0], requestLine[1], headers, body) { RemoteEndPoint = remote, LocalEndPoint = local };
		}

		private static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			int b;
			while ((b = stream.ReadByte()) >= 0 && b != '\n')
			{
				line.Append((char)b);
			}

			return line.ToString().TrimEnd('\r');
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

		public Encoding ContentEncoding { get; } = Encoding.UTF8;

		/// <summary>
		/// Always false here, since requests arrive as plain HTTP, unlike the HTTPS bridge this
		/// imitates.
		/// </summary>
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
