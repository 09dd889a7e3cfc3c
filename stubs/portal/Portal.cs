// Stand-in for the TAC gateway portal, a web site that can't be had here: it serves the site's
// discovery data signed with the stand-in site key, and sends commands as a portal page would.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace PortalStandIn
{
	public class Portal
	{
		public const string DefaultGuid = "5f0b7a52-2c1e-4f39-9a6e-3d8f1c0b7e21";
		public const string Owner = "BelvoVik stand-in portal";
		private const string ClientKeyName = "TAC-CS";
		private const string ResponseSalt = "RANDOM_SALT_PLACEHOLDER";

		private readonly AsymmetricCipherKeyPair _siteKey;
		private readonly X509Certificate2 _tlsCertificate;

		public Portal(string folder)
		{
			SiteCertificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "site-cert.pem")));
			_tlsCertificate = new X509Certificate2(Path.Combine(folder, "tls-cert.pfx"), string.Empty);
			using (var reader = new StreamReader(Path.Combine(folder, "site-key.pem")))
			{
				_siteKey = (AsymmetricCipherKeyPair)new PemReader(reader).ReadObject();
			}
		}

		public X509Certificate2 SiteCertificate { get; private set; }

		/// <summary>
		/// The discovery document: the site element (certificate, owner, guid) and the site key's
		/// SHA256WithRSA signature of its inner XML.
		/// </summary>
		public string DiscoveryXml(string guid)
		{
			var doc = new XmlDocument();
			var discovery = doc.AppendChild(doc.CreateElement("discovery"));
			var site = discovery.AppendChild(doc.CreateElement("site"));
			site.AppendChild(doc.CreateElement("certificate")).InnerText = Convert.ToBase64String(SiteCertificate.RawData);
			site.AppendChild(doc.CreateElement("owner")).InnerText = Owner;
			site.AppendChild(doc.CreateElement("guid")).InnerText = guid;
			var signature = discovery.AppendChild(doc.CreateElement("signature"));
			signature.AppendChild(doc.CreateElement("algo")).InnerText = "SHA256WithRSA";
			signature.AppendChild(doc.CreateElement("hash")).InnerText = Convert.ToBase64String(Sign(site.InnerXml));
			return doc.OuterXml;
		}

		/// <summary>
		/// Serves the document as /tacgw/cs-discovery.xml on the loopback port until the listener
		/// is stopped.
		/// </summary>
		public static HttpListener ServeDiscovery(int port, string discoveryXml)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try
					{
						context = listener.GetContext();
					}
					catch (Exception)
					{
						return;
					}

					var found = context.Request.Url.AbsolutePath == "/tacgw/cs-discovery.xml";
					var body = Encoding.UTF8.GetBytes(found ? discoveryXml : "Not found");
					context.Response.StatusCode = found ? 200 : 404;
					context.Response.ContentType = "text/xml";
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		/// <summary>
		/// Serves the document as ServeDiscovery does, over TLS as https://localhost:PORT/ with the
		/// stand-in TLS certificate (tls-cert.pfx), until the returned socket is closed. A client
		/// trusts it once tls-cert.pem is in its trust store (cert-sync --user tls-cert.pem).
		/// </summary>
		public IDisposable ServeDiscoveryOverTls(int port, string discoveryXml)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client;
					try
					{
						client = listener.AcceptTcpClient();
					}
					catch (Exception)
					{
						return;
					}

					using (client)
					using (var stream = new SslStream(client.GetStream()))
					{
						try
						{
							stream.AuthenticateAsServer(_tlsCertificate);
							var reader = new StreamReader(stream);
							var found = reader.ReadLine().Split(' ')[1] == "/tacgw/cs-discovery.xml";
							while (!string.IsNullOrEmpty(reader.ReadLine()))
							{
							}

							var body = Encoding.UTF8.GetBytes(found ? discoveryXml : "Not found");
							var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") +
								"\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
							stream.Write(head, 0, head.Length);
							stream.Write(body, 0, body.Length);
						}
						catch (Exception)
						{
						}
					}
				}
			}) { IsBackground = true }.Start();
			return listener.Server;
		}

		public byte[] Sign(string data)
		{
			var signer = SignerUtilities.GetSigner("SHA256WithRSA");
			signer.Init(true, _siteKey.Private);
			var bytes = Encoding.UTF8.GetBytes(data);
			signer.BlockUpdate(bytes, 0, bytes.Length);
			return signer.GenerateSignature();
		}

		/// <summary>
		/// The command path with its query: sig, the Ascii85 signature of the path, and crt, the
		/// site certificate's thumbprint.
		/// </summary>
		public string SignedUrl(string path)
		{
			return path + "?sig=" + Uri.EscapeDataString(Ascii85Encode(Sign(path))) + "&crt=" + SiteCertificate.Thumbprint;
		}

		/// <summary>
		/// {"EncryptedData": ...}: the parameters in a "data" element, AES-256 encrypted, the key
		/// encrypted to the client certificate under the key name the client maps to its key.
		/// </summary>
		public static string EncryptParameters(string json, X509Certificate2 clientCertificate)
		{
			var doc = new XmlDocument();
			var element = (XmlElement)doc.AppendChild(doc.CreateElement("data"));
			element.InnerText = json;

			using (var aes = new RijndaelManaged { KeySize = 256 })
			{
				var encryptedKey = new EncryptedKey
				{
					CipherData = new CipherData(EncryptedXml.EncryptKey(aes.Key, (RSA)clientCertificate.PublicKey.Key, false)),
					EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url),
				};
				encryptedKey.KeyInfo.AddClause(new KeyInfoName(ClientKeyName));

				var encryptedData = new EncryptedData
				{
					Type = EncryptedXml.XmlEncElementUrl,
					EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
				};
				encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
				encryptedData.CipherData.CipherValue = new EncryptedXml().EncryptData(element, aes, false);

				return "{\"EncryptedData\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(encryptedData.GetXml().OuterXml)) + "\"}";
			}
		}

		/// <summary>
		/// Opens an encrypted response body with the site key and checks its DataHash.
		/// </summary>
		public string DecryptResponse(string body, out bool hashMatches)
		{
			var encryptedXml = Field(body, "EncryptedData");
			var doc = new XmlDocument();
			doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(encryptedXml)));
			var encryptedData = new EncryptedData();
			encryptedData.LoadXml(doc.DocumentElement);

			EncryptedKey encryptedKey = null;
			foreach (var clause in encryptedData.KeyInfo)
			{
				encryptedKey = encryptedKey ?? (clause as KeyInfoEncryptedKey)?.EncryptedKey;
			}

			var rsa = DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)_siteKey.Private);
			var key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, rsa,
				encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl);
			using (var aes = new RijndaelManaged { Key = key })
			{
				var data = new XmlDocument();
				data.LoadXml(Encoding.UTF8.GetString(new EncryptedXml().DecryptData(encryptedData, aes)));
				var text = data.DocumentElement.InnerText;
				hashMatches = Field(body, "DataHash") == Sha256Hex(text + ResponseSalt);
				return text;
			}
		}

		private static string Field(string json, string name)
		{
			var marker = "\"" + name + "\":\"";
			var start = json.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
			return json.Substring(start, json.IndexOf('"', start) - start);
		}

		private static string Sha256Hex(string text)
		{
			using (var sha = SHA256.Create())
			{
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
			}
		}

		/// <summary>
		/// Ascii85 without delimiters: 'z' for a group of four zero bytes, a short last group.
		/// </summary>
		public static string Ascii85Encode(byte[] data)
		{
			var text = new StringBuilder();
			for (int i = 0; i < data.Length; i += 4)
			{
				int count = Math.Min(4, data.Length - i);
				uint tuple = 0;
				for (int j = 0; j < 4; j++)
				{
					tuple = (tuple << 8) | (j < count ? data[i + j] : 0u);
				}

				if (tuple == 0 && count == 4)
				{
					text.Append('z');
					continue;
				}

				var digits = new char[5];
				for (int j = 4; j >= 0; j--)
				{
					digits[j] = (char)('!' + tuple % 85);
					tuple /= 85;
				}

				text.Append(digits, 0, count + 1);
			}

			return text.ToString();
		}
	}
}
