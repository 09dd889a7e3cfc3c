/*
 * Runs a site-approval window. On load it disables the Trust and Don't Trust buttons and starts a
 * background worker that resolves the site's addresses, downloads its discovery XML and checks
 * that document's certificate chain and signature. When the worker completes, the handler either
 * shows an error alert and stops, or fills in the address, identity and owner fields and starts a
 * one-second timer that unlocks both buttons after five ticks. A button choice, or closing the
 * window without one, sends JSON through a Core Foundation message port named after the "key"
 * start argument. Worker results reach the UI only through private fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using AppKit;
using CoreFoundation;
using Foundation;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using BelvoVik.Tac.ClientServices.Core.Utils;
using System.Diagnostics;

namespace BelvoVik.Tac.ClientServices.Mac
{
	/// <summary>
	/// Registers the class with the Objective-C runtime under this name so the XIB can instantiate
	/// it.
	/// </summary>
	[Register("PortalApproveWindowController")]
	public class PortalApproveWindowController : NSWindowController
	{
		#region Private variables
		
		private string _siteAddress;
		/// <summary>
		/// This is in milliseconds. Each of the up to three download attempts in GetDiscoveryData
		/// gets this timeout separately.
		/// </summary>
		private const int RequestTimeout = 40000; // 40 sec.
		/// <summary>
		/// Count of one-second timer ticks before both buttons are enabled.
		/// </summary>
		private const int NumberOfSecondsToUnlockControls = 5;
		/// <summary>
		/// Set by the TLS validation callback when the server certificate had any policy error.
		/// </summary>
		private bool _hasSslValidationErrors;
		private bool _isValidDataFound;
		private bool _isValidIdentity;
		private Exception _loadDataError;
		private X509Certificate2 _remoteCert;
		private string _siteAddressFull;
		private string _siteCert;
		private string _siteId;
		private string _siteOwner;
		private bool _closed;
		private BackgroundWorker _worker;
		/// <summary>
		/// Set after any send attempt, successful or not, so EnsureDataSent does not add an exit
		/// message after a decision.
		/// </summary>
		private bool _dataSent;
		/// <summary>
		/// Incremented by each timer callback and compared with NumberOfSecondsToUnlockControls.
		/// </summary>
		private int _timerTicks;
		/// <summary>
		/// Created disarmed in Initialize and used as a one-shot timer that is rearmed each second.
		/// </summary>
		private Timer _unlockTimer;
		
		#endregion Private variables
		
		#region Constructors
		
		// Called when created from unmanaged code
		public PortalApproveWindowController(IntPtr handle) : base(handle)
		{
			this.Initialize();
		}
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public PortalApproveWindowController(NSCoder coder) : base(coder)
		{
			this.Initialize();
		}
		
		/// <summary>
		/// Sends an exit message when no other message has gone out, so the port's receiver gets an
		/// answer even when the window is closed without a button. Both Close and the window's
		/// WillClose handler call it, and the _dataSent guard keeps it to one message.
		/// </summary>
		internal void EnsureDataSent()
		{
			Tracer.WriteLineWithCallerInfo("Enter. _dataSent: " + _dataSent + ".", TraceLevel.Verbose);
			
			if (!_dataSent)
			{
				try
				{
					this.SendDataToService("{\"exit\": true}");
				}
				catch
				{
				}
			}
		}

		internal bool DataSent
		{
			get {
				return _dataSent;
			}
		}

		/// <summary>
		/// Looks up the remote message port named by the fixed prefix plus the "key" start argument
		/// and posts the message text. When CreateRemotePort yields null, nothing is sent. Errors
		/// are logged and not rethrown.
		/// </summary>
		internal void SendDataToService(string message)
		{
			Tracer.WriteLineWithCallerInfo("Enter. message: \"" + message + "\". Key: \"" + Core.StartArguments.GetValue("key") + "\".", 
				TraceLevel.Verbose);
			
			try
			{
				var msgPort = CFMessagePort.CreateRemotePort(CFAllocator.Default, "com.belvovik.mactaccs.useragent.gui." + Core.StartArguments.GetValue("key"));
				Tracer.WriteLineWithCallerInfo("msgPort: " + msgPort + ".", TraceLevel.Verbose);

				if (msgPort != null)
				{
					using (var data = NSData.FromString(message))
					{
						NSData outdata;
						// Uses message id 0 with two-second send and receive timeouts. The
						// returned status is only logged, and the reply data is not read.
						var postRes = msgPort.SendRequest(0, data, 2, 2, (NSString) string.Empty, out outdata);
						
						Tracer.WriteLineWithCallerInfo("Message sent: \"" + message + "\". postRes: " + postRes + ".", TraceLevel.Verbose);
					}
				}
			}
			catch (Exception e)
			{
				Tracer.DumpExceptionWithCallerInfo("Data sent error", e);
			}
			
			// Reached even when the port was missing or the send threw, so a failed send is not
			// followed by an exit message.
			_dataSent = true;
		}
		
		/// <summary>
		/// Splices the site id and base64 site certificate into the JSON by dropping the last
		/// character of message, which must therefore be its closing brace. Example:
		/// {"dontTrustPerm": true} becomes {"dontTrustPerm": true, "siteId": "&lt;id&gt;",
		/// "siteCert": "&lt;base64&gt;"}. If ValidateSiteXml never finished, both fields are null
		/// and concatenate as empty strings.
		/// </summary>
		private void SendData(string message)
		{
			message = message.Substring(0, message.Length - 1) + ", \"siteId\": \"" + _siteId + "\", \"siteCert\": \"" + _siteCert + "\"}";
			this.SendDataToService(message);
		}

		/// <summary>
		/// Closes the window first, then sends exit if no decision was sent.
		/// </summary>
		public override void Close()
		{
			base.Close();
			
			this.EnsureDataSent();
		}

		// Call to load from the XIB/NIB file
		public PortalApproveWindowController() : base("PortalApproveWindow")
		{
			this.Initialize();
		}

		/// <summary>
		/// Shared by all three constructors. The timer is created with infinite due time and
		/// period, so it stays idle until WorkerRunWorkerCompleted arms it. The worker's handlers
		/// are wired here, and the worker is started in WindowDidLoad.
		/// </summary>
		void Initialize()
		{
			Core.StartArguments.Initialize(MainClass.StartArgs);
			_siteAddress = Core.StartArguments.GetValue("site");
			_unlockTimer = new Timer(this.UnlockTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
			
			_worker = new BackgroundWorker();
			_worker.RunWorkerCompleted += this.WorkerRunWorkerCompleted;
			_worker.DoWork += this.WorkerDoWork;
		}

		/// <summary>
		/// Runs on a timer thread. Each call counts one tick and updates the countdown label on the
		/// main thread. In finally, it rearms the timer for one more second while ticks are below
		/// five and the window isn't flagged closed. Trace: ticks 1 to 4 show 4 down to 1 seconds;
		/// tick 5 shows 0, enables both buttons and hides the label, and 5 &lt; 5 stops rearming.
		/// </summary>
		private void UnlockTimerCallback(object state)
		{
			try
			{
				_timerTicks++;
				
				this.InvokeOnMainThread(
					() => {
						lblMessage.StringValue = string.Format("Controls will unlock in {0} seconds...", NumberOfSecondsToUnlockControls - _timerTicks);
							
						if ((NumberOfSecondsToUnlockControls - _timerTicks) == 0)
						{
							btnTrust.Enabled = true;
							btnDontTrust.Enabled = true;
							lblMessage.Hidden = true;
						}
						
						return;
					}
				);
			}
			catch (Exception e)
			{
				Tracer.DumpExceptionWithCallerInfo("Error.", e);
			}
			finally
			{
				if (!_closed && _timerTicks < NumberOfSecondsToUnlockControls)
				{
					try
					{
						// One-shot rearm with period Infinite; any exception while rearming is
						// ignored.
						_unlockTimer.Change(1000, Timeout.Infinite);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Expect100Continue is process-wide, so it also applies to the worker's later discovery
		/// requests. Any close of the window sends exit if needed and then terminates the
		/// application. Buttons start disabled and the countdown label hidden, and the worker
		/// starts only after the UI and button handlers are set.
		/// </summary>
		public override void WindowDidLoad()
		{
			base.WindowDidLoad();
			
			ServicePointManager.Expect100Continue = false;

			Window.WillClose += (sender, e) => {
				this.EnsureDataSent();
				NSApplication.SharedApplication.Terminate(this);
			};

			Tracer.WriteLineWithCallerInfo("Enter. _siteAddress: \"" + _siteAddress + "\".", TraceLevel.Verbose);
			
			try {
				txtSiteAddress.StringValue = _siteAddress;
				txtOwner.StringValue = txtIdentity.StringValue = "Loading...";
				lblMessage.StringValue = string.Format("Controls will unlock in {0} seconds...", NumberOfSecondsToUnlockControls);
				lblMessage.Hidden = true;
				btnTrust.Enabled = false;
				btnDontTrust.Enabled = false;
				
				btnDontTrust.Activated += BtnDontTrust_Activated;
				btnTrust.Activated += BtnTrust_Activated;

				_worker.RunWorkerAsync();
			}
			catch (Exception e) {
				Tracer.DumpExceptionWithCallerInfo("Error.", e);
			}
		}

		private void BtnTrust_Activated(object sender, EventArgs e)
		{
			// Trusts permanently: trustAlways is true and the today and period options are off.
			// SendData appends the site id and certificate before sending.
			this.SendData("{\"doTrust\":true, \"trustToday\":false, \"trustAlways\":true, " +
			              "\"trustPeriod\":false, \"trustPeriodValue\":0}");
			
			this.Close();
		}

		private void BtnDontTrust_Activated(object sender, EventArgs e)
		{
			var confirm = new NSAlert() {
				AlertStyle = NSAlertStyle.Informational, 
				InformativeText = "Are you sure you want to permanently BLOCK this site?",
				MessageText = "Site Approval", 
			};

			confirm.AddButton("Ok");
			confirm.AddButton("Cancel");

			// NSAlert returns 1000 for the first added button, here Ok. Cancel leaves the window
			// open with nothing sent.
			if (confirm.RunModal() == 1000)
			{
				this.SendData("{\"dontTrustPerm\": true}");

				this.Close();
			}
		}

		/// <summary>
		/// On any recorded load error, this shows an alert and returns before the timer is armed.
		/// The buttons then stay disabled, and the user can only close the window, which sends
		/// exit.
		/// </summary>
		private void WorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (_loadDataError != null)
			{
				var error = new NSAlert() {
					AlertStyle = NSAlertStyle.Warning, 
					InformativeText = "Error during data load: " + _loadDataError,
					MessageText = "Data load error", 
				};

				error.RunModal();
				return;
			}

			// Site address line with up to two resolved IP addresses, as built by WorkerDoWork.
			txtSiteAddress.StringValue = _siteAddressFull;

			if (_remoteCert != null) {
				txtIdentity.StringValue = string.Empty;

				// Either flag marks the identity as untrusted; the subject and issuer lines follow
				// in both cases.
				if (!_isValidIdentity || _hasSslValidationErrors)
				{
					txtIdentity.StringValue = "WARNING! IDENTITY IS NOT TRUSTED.\r\n";
				}

				txtIdentity.StringValue += GetStringFromDistinguishedName(_remoteCert.SubjectName) + "\r\n" + "Issued by: " + GetStringFromDistinguishedName(_remoteCert.IssuerName);
			}
			else {
				txtIdentity.StringValue = "N/A";
				
				if (_siteAddress.StartsWith("http:/", StringComparison.OrdinalIgnoreCase)) {
					txtIdentity.StringValue += " (Non Secure Connection)";
				}
			}
			
			// _siteOwner is set only after the discovery signature is verified; an empty owner
			// element still gets the warning.
			if (string.IsNullOrEmpty(_siteOwner))
			{
				txtOwner.StringValue = "Warning! Site doesn't have valid owner identity.";
			}
			else
			{
				txtOwner.StringValue = _siteOwner + " (Verified)";
			}

			lblMessage.Hidden = false;
			// The countdown starts one second after the results are shown.
			_unlockTimer.Change(1000, Timeout.Infinite);
		}

		/// <summary>
		/// Turns a distinguished name into a comma-separated list of its values without attribute
		/// keys. It splits the decoded text on carriage returns, drops everything up to the first
		/// '=' in each part, trims leftover line feeds and joins with ", ". Example:
		/// "CN=host\r\nO=Org" gives "host, Org"; an empty decode gives an empty string.
		/// </summary>
		private static string GetStringFromDistinguishedName(X500DistinguishedName distinguishedName)
		{
			var dnString = distinguishedName.Decode(
				X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseNewLines);
			
			if (string.IsNullOrEmpty(dnString))
			{
				return string.Empty;
			}

			var result = string.Empty;

			foreach (var part in dnString.Split(new [] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var val = part;
				var idx = val.IndexOf("=", StringComparison.Ordinal);
				
				if (idx > 0)
				{
					val = val.Substring(idx + 1);
				}
				
				val = val.Trim('\n');
				result += val + ", ";
			}

			// Strips the trailing ", " left by the loop.
			return result.Trim(' ', ',');
		}

		/// <summary>
		/// Runs on the worker thread and reports only through fields: _siteAddressFull,
		/// _remoteCert, _isValidIdentity, the values set by ValidateSiteXml, and _loadDataError,
		/// which the completed handler checks first.
		/// </summary>
		private void WorkerDoWork(object sender, DoWorkEventArgs e)
		{
			_loadDataError = null;
			
			HttpWebRequest request = null;
			
			try
			{
				// Builds "site\r\n(ip1, ip2)" from at most two resolved addresses. An empty list
				// gives "site\r\n()", and a DNS failure gives "site\r\n(Unknown IP address)".
				_siteAddressFull = _siteAddress + "\r\n(";
				
				try
				{
					var addresses = Dns.GetHostEntry(new Uri(_siteAddress).DnsSafeHost).AddressList;

					if (addresses != null && addresses.Length > 0)
					{
						for (int i = 0, maxIdx = Math.Min(addresses.Length, 2); i < maxIdx; i++)
						{
							_siteAddressFull += addresses[i] + ", ";
						}

						_siteAddressFull = _siteAddressFull.Trim(',', ' ');
					}
				}
				catch
				{
					_siteAddressFull += "Unknown IP address";
				}
				
				_siteAddressFull += ")";

				var discoveryDataUrl = _siteAddress;
				if (!discoveryDataUrl.EndsWith("/"))
				{
					discoveryDataUrl += "/";
				}

				discoveryDataUrl += "tacgw/cs-discovery.xml";

				// The callback is attached to the process-wide ServicePointManager and stays
				// attached after the download.
				ServicePointManager.ServerCertificateValidationCallback += this.OnServerCertificateValidationCallback;
				
				var discoveryData = this.GetDiscoveryData(out request, discoveryDataUrl);
				
				// request stays null only if every WebRequest.Create call in GetDiscoveryData
				// threw.
				if (request == null)
				{
					throw new InvalidOperationException("Unable to prepare request.");
				}
				
				if (string.IsNullOrEmpty(discoveryData))
				{
					throw new InvalidOperationException("Unable to download site's identification data.");
				}
				
				// The server certificate from the connection used by the last request attempt.
				var remoteCert = request.ServicePoint.Certificate;
				
				if (remoteCert != null)
				{
					_remoteCert = new X509Certificate2(remoteCert);
					
					try
					{
						_remoteCert.Verify();
						_isValidIdentity = true;
					}
					catch (Exception ex)
					{
						// The failure is recorded without throwing, so the XML checks still run.
						// Unless a later exception replaces it, the completed handler shows this
						// error and leaves the buttons locked.
						_loadDataError = new InvalidOperationException("Unable to verify site identity.", ex);
					}
				}
				
				if (string.IsNullOrEmpty(discoveryData))
				{
					throw new InvalidOperationException("Unable to find discovery data.");
				}

				ValidateSiteXml(discoveryData);
			}
			catch (Exception ex)
			{
				// Even on failure, this keeps a copy of the server certificate if the connection
				// produced one; copy errors are ignored.
				if (request != null && request.ServicePoint != null && request.ServicePoint.Certificate != null)
				{
					try
					{
						_remoteCert = new X509Certificate2(request.ServicePoint.Certificate);
					}
					catch
					{
					}
				}

				_loadDataError = ex;
			}
		}

		/// <summary>
		/// Checks the discovery document and, on success, sets _siteOwner, _siteId, _siteCert and
		/// _isValidDataFound; any failed check throws, and WorkerDoWork records it as the load
		/// error. The chain is the site certificate followed by the two certificates embedded as
		/// PEM resources. Each must be currently valid and signed by the next, and the last by
		/// itself. The site certificate's key then verifies the signature over the site element's
		/// content.
		/// </summary>
		private void ValidateSiteXml(string discoveryData)
		{
			var xmlDoc = new XmlDocument();
			// Without a resolver, external DTDs and entities in the downloaded XML are not
			// fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(discoveryData);

			var certificateNode = xmlDoc.SelectSingleNode("//discovery/site/certificate");

			if (certificateNode == null)
			{
				throw new InvalidOperationException("Unable to parse site data. Certificate data is missing.");
			}

			var certificates = new List<X509Certificate2>();
			
			// Site certificate
			certificates.Add(new X509Certificate2(Convert.FromBase64String(certificateNode.InnerText)));

			// Load root and ca certificates from stored resources
			certificates.Add(
				new X509Certificate2(
					Helper.GetResourceData(
						Assembly.GetExecutingAssembly(),
						"BelvoVik.Tac.ClientServices.Mac.Core.UserAgent.CsCommands.Resources.PS-TAC-CA-cert.pem")));
			
			certificates.Add(
				new X509Certificate2(
					Helper.GetResourceData(
						Assembly.GetExecutingAssembly(),
						"BelvoVik.Tac.ClientServices.Mac.Core.UserAgent.CsCommands.Resources.PS-Root-CA-Cert.pem")));

			var x509Cert = DotNetUtilities.FromX509Certificate(certificates[0]);
			
			// Validate certificate
			if (certificates.Count != 3)
			{
				throw new InvalidOperationException("Unable to validate site certificate. Wrong number of certificates.");
			}
			
			// Pairs checked: the site certificate by the first embedded one, the first embedded by
			// the second, and the second by itself. BouncyCastle's Verify throws on a mismatch,
			// which aborts validation.
			for (var idx = 0; idx < certificates.Count; idx++)
			{
				var cert = DotNetUtilities.FromX509Certificate(certificates[idx]);

				// check if the date is within the validity period
				if (!cert.IsValidNow)
				{
					throw new InvalidOperationException("Unable to validate site certificate. Certificate is expired. Subject: " +
					                                    cert.SubjectDN + ".");
				}

				// Last certificate signed by itself
				var issuerX509Cert = DotNetUtilities.FromX509Certificate(idx + 1 < certificates.Count ? 
					certificates[idx + 1] : certificates[idx]);
				
				// Verify the signature to prove that it is made by the holder of 
				// the corresponding private key.
				 cert.Verify(issuerX509Cert.GetPublicKey());
			}
				
			// Get site data to check signature
			var siteNode = xmlDoc.SelectSingleNode("//discovery/site");

			if (siteNode == null)
			{
				throw new InvalidOperationException("Unable to parse site data. Site data is missing.");
			}

			// The signed bytes are the UTF-8 of the site element's InnerXml as re-serialized from
			// the parsed document, so the signer must have signed that exact text.
			var siteData = siteNode.InnerXml;

			var dataBytes = Encoding.UTF8.GetBytes(siteData);
			var signatureNode = xmlDoc.SelectSingleNode("//discovery/signature/algo");

			if (signatureNode == null)
			{
				throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain signature algorithm.");
			}

			// Initialize signature
			var signer = SignerUtilities.GetSigner(signatureNode.InnerText);
			// The algorithm name comes from the algo element. Passing false initializes the signer
			// for verification with the site certificate's public key.
			signer.Init(false, x509Cert.GetPublicKey());
			signer.BlockUpdate(dataBytes, 0, dataBytes.Length);

			// validate hash
			var hashNode = xmlDoc.SelectSingleNode("//discovery/signature/hash");

			if (hashNode == null)
			{
				throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain hash.");
			}

			// The hash element holds the base64 signature bytes.
			var isSigned = signer.VerifySignature(Convert.FromBase64String(hashNode.InnerText));

			// Check if valid
			if (!isSigned)
			{
				throw new InvalidOperationException("Unable to verify site data signature.");
			}

			//=== Signature is OK ===

			var ownerNode = xmlDoc.SelectSingleNode("//discovery/site/owner");

			if (ownerNode == null)
			{
				throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain owner information.");
			}

			// Set before the guid check, so a missing guid still leaves the owner filled in,
			// though the load then fails.
			_siteOwner = ownerNode.InnerText;

			var siteIdNode = xmlDoc.SelectSingleNode("//discovery/site/guid");

			if (siteIdNode == null)
			{
				throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain ID information.");
			}
			
			_siteId = siteIdNode.InnerText;
			// Base64 of the site certificate's DER bytes, which SendData later appends to
			// messages.
			_siteCert = Convert.ToBase64String(certificates[0].RawData);
			
			_isValidDataFound = true;
		}

		/// <summary>
		/// Sets the process-wide TLS protocols, then tries up to three GETs of the discovery URL:
		/// direct with no proxy, through the system proxy with DefaultCredentials, and through it
		/// with DefaultNetworkCredentials. A later attempt runs only while the body is still null
		/// or empty. Every exception is swallowed, so the result is null or empty when all fail.
		/// request ends up as the last request created, whose ServicePoint the caller reads.
		/// </summary>
		private string GetDiscoveryData(out HttpWebRequest request, string discoveryDataUrl)
		{
			request = null;
			string discoveryData = null;

			var secProtocolSet = false;

			try
			{
				// If the runtime rejects this combination by throwing, the next block falls back
				// to SSL 3 and TLS 1.0 only.
				ServicePointManager.SecurityProtocol = 
					SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				
				secProtocolSet = true;
			}
			catch
			{
			}

			if (!secProtocolSet)
			{
				try
				{
					ServicePointManager.SecurityProtocol =
						SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
				}
				catch
				{
				}
			}

			try
			{
				request = (HttpWebRequest) WebRequest.Create(discoveryDataUrl);
				// A null proxy forces a direct connection for the first attempt.
				request.Proxy = null;
				request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
				request.KeepAlive = false;
				request.Timeout = RequestTimeout;

				// Error status codes make GetResponse throw, so only a successful response's body
				// is kept.
				using (var response = (HttpWebResponse) request.GetResponse())
				{
					using (var stream = response.GetResponseStream())
					{
						if (stream != null)
						{
							using (var reader = new StreamReader(stream))
							{
								discoveryData = reader.ReadToEnd();
							}
						}
					}

					response.Close();
				}
			}
			catch
			{
			}

			if (string.IsNullOrEmpty(discoveryData))
			{
				try
				{
					var proxy = WebRequest.GetSystemWebProxy();
					proxy.Credentials = CredentialCache.DefaultCredentials;
					request = (HttpWebRequest) WebRequest.Create(discoveryDataUrl);
					request.Proxy = proxy;
					request.Timeout = RequestTimeout;
					request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
					request.KeepAlive = false;

					using (var response = (HttpWebResponse) request.GetResponse())
					{
						using (var stream = response.GetResponseStream())
						{
							if (stream != null)
							{
								using (var reader = new StreamReader(stream))
								{
									discoveryData = reader.ReadToEnd();
								}
							}
						}

						response.Close();
					}
				}
				catch
				{
				}
			}

			if (string.IsNullOrEmpty(discoveryData))
			{
				try
				{
					var proxy = WebRequest.GetSystemWebProxy();
					proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
					request = (HttpWebRequest) WebRequest.Create(discoveryDataUrl);
					request.Proxy = proxy;
					request.Timeout = RequestTimeout;
					request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
					request.KeepAlive = false;

					using (var response = (HttpWebResponse) request.GetResponse())
					{
						using (var stream = response.GetResponseStream())
						{
							if (stream != null)
							{
								using (var reader = new StreamReader(stream))
								{
									discoveryData = reader.ReadToEnd();
								}
							}
						}

						response.Close();
					}
				}
				catch
				{
				}
			}

			return discoveryData;
		}
		
		/// <summary>
		/// Accepts the server certificate only when there are no policy errors. Otherwise it
		/// records the flag and rejects the certificate, which makes that HTTPS request fail.
		/// </summary>
		private bool OnServerCertificateValidationCallback(object o, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			if (errors == SslPolicyErrors.None)
			{
				return true;
			}

			_hasSslValidationErrors = true;
			return false;
		}
		
		#endregion Constructors

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}

		//strongly typed window accessor
		public new PortalApproveWindow Window
		{
			get {
				return (PortalApproveWindow)base.Window;
			}
		}

		/// <summary>
		/// Outlets are bound from the XIB by property name and are null until the window loads.
		/// Every use here is in WindowDidLoad or in handlers it sets off.
		/// </summary>
		[Outlet]
		private NSButton btnDontTrust { get; set; }

		[Outlet]
		private NSButton btnTrust { get; set; }

		[Outlet]
		private NSTextField lblMessage { get; set; }

		[Outlet]
		private NSTextField txtIdentity { get; set; }

		[Outlet]
		private NSTextField txtOwner { get; set; }

		[Outlet]
		private NSTextField txtSiteAddress { get; set; }

		/// <summary>
		/// Disposes each outlet's managed wrapper and clears it; the null checks make repeated
		/// calls do nothing.
		/// </summary>
		private void ReleaseDesignerOutlets()
		{
			if (btnDontTrust != null)
			{
				btnDontTrust.Dispose();
				btnDontTrust = null;
			}

			if (btnTrust != null)
			{
				btnTrust.Dispose();
				btnTrust = null;
			}

			if (lblMessage != null)
			{
				lblMessage.Dispose();
				lblMessage = null;
			}

			if (txtOwner != null)
			{
				txtOwner.Dispose();
				txtOwner = null;
			}

			if (txtSiteAddress != null)
			{
				txtSiteAddress.Dispose();
				txtSiteAddress = null;
			}

			if (txtIdentity != null)
			{
				txtIdentity.Dispose();
				txtIdentity = null;
			}
		}
	}
}
