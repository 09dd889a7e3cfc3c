/*
 * Extension helpers for the shared HTTP types: appending a response header and looking up a
 * request header by name.
 */
using System;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal static class HttpExtenions
    {
        public static void AddHeader(this HttpResponse response, string headerName, string headerValue)
        {
            response.Headers.Add(new HttpHeader(headerName, headerValue));
        }

        /// <summary>
        /// Returns the value of the first header whose name matches ignoring case, or null when
        /// there are no headers or no match.
        /// </summary>
        public static string GetHeaderValue(this IHttpRequest request, string headerName) 
        {
			if (request.Headers == null)
				return null;
			
			for (var i = 0; i < request.Headers.Count; i++)
			{
                if (StringComparer.OrdinalIgnoreCase.Equals(request.Headers[i].Name, headerName))
				{
					return request.Headers[i].Value;
				}
			}
			
			return null;
		}
    }
}
