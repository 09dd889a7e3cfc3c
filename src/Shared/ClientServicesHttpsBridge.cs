/*
 * Contracts for passing HTTP requests and responses between the host and the client services core.
 * Both expose read-only properties and extend ICustomInvoke for named extra calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Shared
{
    public interface IHttpHeader
    {
        string Name { get; set; }
        string Value { get; set; }
    }

    public interface IHttpRequest : ICustomInvoke
    {
        bool HasRequestBody { get; }

        long ContentLength { get; }

        byte[] Body { get; }

        System.Text.Encoding ContentEncoding { get; }

        bool IsSecureConnection { get; }

        bool IsAuthenticated { get; }

        System.Net.IPEndPoint RemoteEndPoint { get; }

        System.Net.IPEndPoint LocalEndPoint { get; }

        string Method { get; }

        System.Version Version { get; }

        string RawUrl { get; }

        System.Uri Url { get; }

        /// <summary>
        /// Headers are a list of name/value pairs, so a repeated header name can be kept once per
        /// occurrence.
        /// </summary>
        IList<IHttpHeader> Headers { get; }

        string ConnectionId { get; }

        string UniqueId { get; }
    }

    public interface IHttpResponse : ICustomInvoke
    {
        bool Abort { get; }

        System.Text.Encoding ContentEncoding { get; }

        System.Version Version { get; }

        int StatusCode { get; }

        string StatusMessage { get; }

        IList<IHttpHeader> Headers { get; }

        bool KeepAlive { get; }

        byte[] Body { get; }

        long ContentLength { get; }

        bool IsChunkedResponse { get; }

        bool HasMoreBodyData { get; }
    }
}
