using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Collections.Specialized;
using BelvoVik.Tac.ClientServices.Mac;
using BelvoVik.Tac.ClientServices.Shared;
using BelvoVik.Tac.ClientServices.Mac.Core;
using System.Collections.Generic;
using BelvoVik.Tac.ClientServices.Core.Validation;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Core.Utils;

namespace BelvoVik.Tac.ClientServices.Core
{
	/// <summary>
	/// Client Services Core entry point
	/// </summary>
	public class ClientServicesCore : MarshalByRefObject, IClientServicesCore, ICustomInvoke
	{
		/// <summary>
		/// Stop evend for client services
		/// </summary>
		internal static readonly ManualResetEvent StopEvent = new ManualResetEvent(false);
		/// <summary>
		/// The certificate public key
		/// </summary>
		internal static string ClientCertificatePublicKey { get; private set; }
		/// <summary>
		/// The certificate file path
		/// </summary>
		internal static string ClientCertificateFilePath { get; private set; }
		/// <summary>
		/// The system id
		/// </summary>
		internal static string SystemId { get; private set; }

		/// <summary>
		/// Core version strings; OnNewCoreAvailable keeps them ordered for its binary search, and
		/// readers lock on this list.
		/// </summary>
		private static readonly List<string> AvailableCores = new List<string>();

		private static readonly System.Version VersionHolder = Assembly.GetExecutingAssembly().GetName().Version;
		private static readonly string VersionIdHolder = ("v" + VersionHolder.ToString().Replace(".", "-"));

		private readonly Version _version;

		private readonly string _versionId;

		private static ICoreHostManager _coreHostManager;

		public ClientServicesCore()
		{
			_version = VersionHolder;
			_versionId = VersionIdHolder;
		}

		/// <summary>
		/// The hosting manager for this core
		/// </summary>
		internal static ICoreHostManager CoreHostManager
		{
			get
			{
				return _coreHostManager;
			}
		}

		/// <summary>
		/// Allows for custom communication between client and server
		/// </summary>
		public Object CustomInvoke(string invocationName, Object[] parameters)
		{
			return null;
		}

		public bool IsBusy
		{
			get
			{
				// The counter is static, so this reports in-flight commands across every instance.
				return CommandProcessor.IsBusy;
			}
		}

		/// <summary>
		/// Version identification for this core
		/// </summary>
		public Version Version
		{
			get
			{
				return _version;
			}
		}

		/// <summary>
		/// A string that acts as a version identifier in the HTTP request routing path.
		/// </summary>
		public string VersionId
		{
			get
			{
				return _versionId;
			}
		}

		/// <summary>
		/// Returns a list of the properties for this core
		/// </summary>
		public System.Collections.Specialized.NameValueCollection GetProperties()
		{
			// This method should return the same values always
			return new System.Collections.Specialized.NameValueCollection();
		}

		/// <summary>
		/// Allows this core to be initialized with a host manager
		/// </summary>
		public void Initialize(ICoreHostManager mgr)
		{
			// Each call adds another subscription, so an unhandled exception is logged once per
			// Initialize call made so far.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

			// There is no guarantee the manager instance will be the same call after call.
			// Do not rely on comparing instances by reference
			_coreHostManager = mgr;

			// A null manager leaves SystemId and the certificate path unchanged, null on a first
			// call, and the certificate step below is then skipped.
			if (mgr != null)
			{
				SystemId = mgr.GetSystemId();
				ClientCertificateFilePath = mgr.GetClientCertificatePath();
			}

			if (Tracer.IsVerbose)
			{
				Tracer.WriteLineWithCallerInfo("SystemId: \"" + SystemId + "\". VersionHolder: \"" + VersionHolder + "\". VersionIdHolder: \"" + VersionIdHolder + "\".", TraceLevel.Verbose);
			}

			// Certificate loading needs SystemId to be non-null and at least seven characters
			// long, otherwise the loop below throws out of Initialize.
			if (!string.IsNullOrEmpty(ClientCertificateFilePath))
			{
				using (var certPass = new SecureString())
				{
					certPass.AppendChar('T');
					certPass.AppendChar('A');
					certPass.AppendChar('C');

					// The password is a fixed three-character prefix followed by the first seven
					// characters of SystemId, ten characters in all.
					for (var i = 0; i < 7; i++)
					{
						certPass.AppendChar(SystemId[i]);
					}

					// The X509Certificate2 constructor takes a plain string, so the secure
					// password is copied into one here.
					var cert = new X509Certificate2(File.ReadAllBytes(ClientCertificateFilePath), new string(SslHelper.CreateCharArray(certPass)));
					if (Tracer.IsVerbose)
					{
						Tracer.WriteLineWithCallerInfo("PK: " + cert.HasPrivateKey + ". Subj: \"" + cert.Subject + "\". RAW: " + (cert.RawData?.Length) + ".", TraceLevel.Verbose);
					}

					// This holds the Base64 of the whole certificate encoding from RawData, not
					// only its key.
					ClientCertificatePublicKey = Convert.ToBase64String(cert.RawData);
				}
			}

			// The core's own version is listed so GetAvailableCores reports it too.
			AvailableCores.Add(Version.ToString());
		}

		/// <summary>
		/// Ping interface. Should return true when this core is initialized and running
		/// </summary>
		public bool Ping()
		{
			return true;
		}

		/// <summary>
		/// Start the service
		/// </summary>
		public void Start()
		{
		}

		/// <summary>
		/// Stop the service
		/// </summary>
		public void Stop()
		{
			// The event stays signaled until reset, so later waiters return at once.
			StopEvent.Set();
		}

		/// <summary>
		/// New core was added to the available pool.
		/// </summary>
		public void OnNewCoreAvailable(IClientServicesCore core)
		{
			lock (AvailableCores)
			{
				// BinarySearch only works if the list is sorted with the same case-insensitive
				// ordinal comparer; a negative result is the complement of the insertion point, so
				// duplicates are skipped and order is kept.
				var idx = AvailableCores.BinarySearch(core.Version.ToString(), StringComparer.OrdinalIgnoreCase);
				if (idx < 0)
				{
					AvailableCores.Insert(~idx, core.Version.ToString());
				}
			}
		}

		/// <summary>
		/// Core was removed from the available pool.
		/// </summary>
		public void OnCoreRemoved(IClientServicesCore core)
		{
		}

		/// <summary>
		/// Process a hosting runtime command
		/// </summary>
		public object ProcessHostingCommand(Int32 commandId, Object[] parameters)
		{
			return null;
		}
		/// <summary>
		/// Process an http request
		/// </summary>
		public IHttpResponse ProcessHttpRequest(IHttpRequest httpRequest)
		{
			HttpResponse response;

			// A request that fails validation gets no content, only an aborted connection.
			if (!CommandValidator.ValidateCommandRequest(httpRequest))
			{
				response = new HttpResponse();
				response.Abort = true;
				return response;
			}

			// CORS preflight is answered here without running a command; Max-Age 1800 lets the
			// browser cache it for 30 minutes.
			if (StringComparer.OrdinalIgnoreCase.Equals(httpRequest.Method, "OPTIONS"))
			{
				response = new HttpResponse();
				response.ContentLength = 0L;
				response.StatusCode = 200;

				response.Headers.Add(new HttpHeader("Access-Control-Allow-Origin", CommandProcessor.GetBasePortalAddress(httpRequest).TrimEnd('/')));
				response.Headers.Add(new HttpHeader("Access-Control-Allow-Methods", "POST, OPTIONS"));
				response.Headers.Add(new HttpHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept, Referer"));
				response.Headers.Add(new HttpHeader("Access-Control-Max-Age", "1800"));

				return response;
			}

			return CommandProcessor.ProcessCommand(httpRequest);
		}

		private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			// Only Exception instances are logged; any other thrown object is ignored.
			if (unhandledExceptionEventArgs != null && unhandledExceptionEventArgs.ExceptionObject is Exception)
			{
				Helper.WriteErrorToEventLog((Exception)unhandledExceptionEventArgs.ExceptionObject);
			}
		}

		/// <summary>
		/// Returns a copy so callers can enumerate without holding the lock.
		/// </summary>
		internal static List<string> GetAvailableCores()
		{
			var ret = new List<string>();
			lock (AvailableCores)
			{
				ret.AddRange(AvailableCores);
			}
			return ret;
		}

		/// <summary>
		/// Returns the first header whose name matches case-insensitively, or null when none does.
		/// </summary>
		private static string GetHeaderValue(IHttpRequest httpRequest, string headerName)
		{
			var result = default(string);

			for (var i = 0; i < httpRequest.Headers.Count; i++)
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(httpRequest.Headers[i].Name, headerName))
				{
					result = httpRequest.Headers[i].Value;
					break;
				}
			}

			return result;
		}

		// Override InitializeLifetimeService to force this to live "forever"
		/// <summary>
		/// Allow the instance to live "forever"
		/// </summary>
		/// <returns>null to bypass the default 5 minutes timeout</returns>
		public override Object InitializeLifetimeService()
		{
			return null;
		}
	}
}
