/*
 * Runs one HTTP command request from start to finish. It reads the portal origin from the Origin
 * or Referer header and parses the raw URL into a CommandContext. The interpreter then builds the
 * command, its parameters are validated globally and for the requesting site, and the command is
 * executed. The result is written into a response that carries CORS headers. Every failure,
 * including any exception, becomes an aborted response. An interlocked counter tracks requests in
 * flight, and the core reads it through IsBusy.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

using BelvoVik.Tac.ClientServices.Core.Commands;
using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Mac;
using BelvoVik.Tac.ClientServices.Shared;
using IHttpResponse = BelvoVik.Tac.ClientServices.Shared.IHttpResponse;

namespace BelvoVik.Tac.ClientServices.Core
{
	internal static class CommandProcessor
	{
		internal static CommandMonitor Monitor { get; private set; }

		static CommandProcessor()
		{
			Monitor = new CommandMonitor("EngineEventSource");
		}

		private static IHttpResponse CreateResetReponse()
		{
			return new HttpResponse
			{
				Abort = true
			};
		}

		/// <summary>
		/// Counts requests currently inside ProcessCommand. It is only changed through Interlocked,
		/// so concurrent requests keep it exact.
		/// </summary>
		private static long _activeRequestsCount = 0L;

		public static bool IsBusy
		{
			get
			{
				return Interlocked.Read(ref _activeRequestsCount) > 0L;
			}
		}

		public static IHttpResponse ProcessCommand(IHttpRequest httpRequest)
		{
			try
			{
				// The increment sits inside the try, so the finally block balances it on every
				// early return and on exceptions.
				Interlocked.Increment(ref _activeRequestsCount);

				// I need the request origin
				var httpOrigin = GetBasePortalAddress(httpRequest);

				var cmdContext = ExtractCommandContext(httpRequest, httpOrigin);
				if (cmdContext == null)
				{
					Monitor.Warning("{0}: The command URL is not valid.", httpRequest.UniqueId);
					return CreateResetReponse();
				}

				// For tracing
				CommandInterpreter.Monitor.RequestId = cmdContext.RequestId;

				// Build and process the command
				Monitor.Debug("{0}: Resolving command...", cmdContext.RequestId);
				var webCommand = CommandInterpreter.BuildCommand(cmdContext);
				if (webCommand == null)
				{
					Monitor.Warning("{0}: The command cannot be resolved.", cmdContext.RequestId);
					return CreateResetReponse();
				}

				// Validation runs twice: first the parameters alone, then against the lowercased
				// site host with a trailing slash. A command without parameters skips both checks.
				if (webCommand.Parameters != null && !webCommand.Parameters.AreValid())
				{
					Monitor.Warning("{0}: The command parameters are not valid.", cmdContext.RequestId);
					return CreateResetReponse();
				}

				if (webCommand.Parameters != null && !webCommand.Parameters.AreValid(cmdContext.SiteHost))
				{
					Monitor.Warning("{0}: The command parameters are not valid per site.", cmdContext.RequestId);
					return CreateResetReponse();
				}

				var commandResult = CommandInterpreter.Execute(webCommand, cmdContext);

				Monitor.Debug("{0}: Request processing complete.", cmdContext.RequestId);

				// Create the actual response
				if (commandResult == null)
				{
					Monitor.Warning("{0}: The request processing yield no command response.", cmdContext.RequestId);
					return CreateResetReponse();
				}

				Monitor.Debug("{0}: Responding...", cmdContext.RequestId);

				var response = new HttpResponse();
				PermitOrigin(response, httpOrigin);

				// Whether the body is encrypted depends only on the command name.
				commandResult.WriteTo(response, CommandInterpreter.ShouldEncryptCommandResponse(cmdContext.CommandName), httpOrigin);

				Monitor.Debug("{0}: Response sent successfully.", cmdContext.RequestId);

				return response;
			}
			catch (Exception ex)
			{
				// The request's UniqueId is used here because the exception may occur before
				// cmdContext exists.
				Monitor.Error("{0}: Request processing error.\n{1}", httpRequest.UniqueId, ex);
				return CreateResetReponse();
			}
			finally
			{
				Interlocked.Decrement(ref _activeRequestsCount);
			}
		}

		private static void PermitOrigin(HttpResponse response, string origin)
		{
			// A trailing slash is trimmed so the header matches the bare origin. An empty origin
			// is still sent as an empty header value.
			if (!string.IsNullOrEmpty(origin) && origin.EndsWith("/"))
				response.AddHeader("Access-Control-Allow-Origin", origin.TrimEnd('/'));
			else
				response.AddHeader("Access-Control-Allow-Origin", origin);
			response.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
			response.AddHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept, Referer");
		}

		/// <summary>
		/// The Origin header wins when present. Otherwise a Referer such as an https page on port
		/// 8443 is reduced to the lowercased scheme, host and ":8443", and the path is dropped. A
		/// default port is omitted.
		/// </summary>
		public static string GetBasePortalAddress(IHttpRequest request)
		{
			var result = request.GetHeaderValue("Origin");

			if (!string.IsNullOrEmpty(result))
			{
				return result.TrimEnd(new[] { '/' });
			}

			result = request.GetHeaderValue("Referer");

			if (!string.IsNullOrEmpty(result))
			{
				try
				{
					var uri = new Uri(result.Replace("\\", "/").ToLower());
					if (uri.Scheme != null && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
					{
						result = uri.Scheme + "://" + uri.DnsSafeHost;
						if (!uri.IsDefaultPort)
							result += ":" + uri.Port;

						return result.TrimEnd(new[] { '/' });
					}
				}
				catch
				{
					// Do not care if it fails
				}
			}

			// Reached when neither header gives an http(s) origin or when the Referer fails to
			// parse.
			return string.Empty;
		}

		private static CommandContext ExtractCommandContext(IHttpRequest httpRequest, string httpOrigin)
		{
			var requestUrl = httpRequest.RawUrl;
			if (string.IsNullOrEmpty(requestUrl))
			{
				return null;
			}

			// Strips the scheme first so the slashes after "://" are not taken as path separators.
			var idx = requestUrl.IndexOf("://", StringComparison.Ordinal);
			if (idx > -1)
			{
				requestUrl = requestUrl.Substring(idx + 3);
			}

			// Skips past the first "/v" of the version segment. For "/v1-2-3-4/ping/" this leaves
			// "1-2-3-4/ping/".
			idx = requestUrl.IndexOf("/v", StringComparison.OrdinalIgnoreCase);
			if (idx > -1)
			{
				// Skip the "/v" marker
				requestUrl = requestUrl.Substring(idx + 2);
			}

			// Continuing that example, slash1 is 7 and slash2 is 12, so the command name is
			// "ping". Without a second slash the method returns null.
			var slash1 = requestUrl.IndexOf("/", StringComparison.Ordinal);
			var slash2 = requestUrl.IndexOf("/", slash1 + 1, StringComparison.Ordinal);

			// In case the client only called Ping() and no other function
			if (slash2 < 0)
			{
				return null;
			}

			var commandName = requestUrl.Substring(slash1 + 1, slash2 - slash1 - 1);

			string parametersJson = null;
			if (httpRequest.HasRequestBody)
			{
				var contentType = httpRequest.GetHeaderValue("content-type");
				// A content type other than JSON is only logged, and the body is still decoded,
				// defaulting to UTF-8.
				if (contentType == null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
				{
					Monitor.Debug("Unexpected ContentType: {0}", contentType);
				}

				parametersJson = (httpRequest.ContentEncoding ?? Encoding.UTF8).GetString(httpRequest.Body);
			}

			var siteHost = httpOrigin;
			if (!string.IsNullOrEmpty(siteHost))
			{
				siteHost = siteHost.ToLower();
				if (!siteHost.EndsWith("/"))
				{
					siteHost += "/";
				}
			}

			return new CommandContext
			{
				CommandName = commandName,
				ParametersJson = parametersJson,
				RequestId = httpRequest.UniqueId,
				SiteHost = siteHost,
				Request = httpRequest
			};
		}
	}
}
