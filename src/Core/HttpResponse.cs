using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core
{
	/// <summary>
	/// The server response for a specific request. 
	/// </summary>
	public class HttpResponse : MarshalByRefObject, IHttpResponse, ICustomInvoke
	{
		/// <summary>
		/// Satisfy contract even if not used, we need deny abort in case of error
		/// </summary>
		/// <value><c>true</c> if abort; otherwise, <c>false</c>.</value>
		public bool Abort { get; internal set; }

		// Override InitializeLifetimeService to return a lease with a custom initial lease time.
		public override object InitializeLifetimeService()
		{
			// Lease times can only be changed while the lease is in its initial state.
			ILease lease = (ILease)base.InitializeLifetimeService();
			if (lease != null && lease.CurrentState == LeaseState.Initial)
			{
				// The object lives ten minutes, sponsors get two minutes to answer, and each call
				// extends the lease to at least two seconds remaining.
				lease.InitialLeaseTime = TimeSpan.FromMinutes(10);
				lease.SponsorshipTimeout = TimeSpan.FromMinutes(2);
				lease.RenewOnCallTime = TimeSpan.FromSeconds(2);
			}
			return lease;
		}

		/// <summary>
		/// The default content encoding
		/// </summary>
		public Encoding ContentEncoding
		{
			get
			{
				// Starts as UTF-8; a null assignment is stored as given.
				return this._contentEncoding;
			}
			set
			{
				this._contentEncoding = value;
			}
		}

		// The default content encoding value
		private Encoding _contentEncoding = Encoding.UTF8;

		/// <summary>
		/// The HTTP version of the response
		/// </summary>
		public Version Version
		{
			get
			{
				// Defaults to HTTP 1.1; the shared Version instance is immutable.
				return this._version;
			}
			internal set
			{
				this._version = value;
			}
		}

		// The default version value
		private static readonly Version DefaultVersion = new Version(1, 1);

		// The version of the response
		private Version _version = DefaultVersion;

		/// <summary>
		/// The HTTP response status code
		/// </summary>
		public int StatusCode
		{
			get
			{
				// Defaults to 200 with "OK", and aborted responses keep these values.
				return this._statusCode;
			}
			internal set
			{
				this._statusCode = value;
			}
		}

		// The default status code value
		private int _statusCode = 200;

		/// <summary>
		/// The HTTP response status message
		/// </summary>
		public string StatusMessage
		{
			get
			{
				return this._statusMessage;
			}
			internal set
			{
				this._statusMessage = value;
			}
		}

		// The default status message value
		private string _statusMessage = "OK";

		/// <summary>
		/// Callers add headers straight to this list, as the CORS preflight does.
		/// </summary>
		private readonly IList<IHttpHeader> _httpHeaders = new List<IHttpHeader>();

		/// <summary>
		/// Reference to the server headers list
		/// </summary>
		public IList<IHttpHeader> Headers
		{
			get
			{
				return this._httpHeaders;
			}
		}

		/// <summary>
		/// Gets a value indicating whether  the connection should stay open
		/// </summary>
		public bool KeepAlive
		{
			get
			{
				// Keep-alive is on unless set otherwise.
				return this._keepAlive;
			}
			internal set
			{
				this._keepAlive = value;
			}
		}

		// Default to keep alive value
		private bool _keepAlive = true;

		/// <summary>
		/// The data sent by the server
		/// </summary>
		public byte[] Body { get; internal set; }

		/// <summary>
		/// Describes the response body length
		/// </summary>
		public long ContentLength { get; internal set; }

		/// <summary>
		/// Indicates that there is more data to be sent
		/// </summary>
		public bool HasMoreBodyData { get; internal set; }

		/// <summary>
		/// Indicates that the response should be sent as a chunked http response
		/// </summary>
		public bool IsChunkedResponse { get; internal set; }

		/// <summary>
		/// Allows for custom communication between client and server
		/// </summary>
		public Object CustomInvoke(string invocationName, Object[] parameters)
		{
			return null;
		}
	}
}
