/*
 * A WebClient whose requests each close their connection after use and share one timeout given in
 * milliseconds.
 */
using System.Net;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Own webclient which forcefully closes connections.
    /// </summary>
    internal class OwnWebClient : WebClient
    {
        private readonly int _timeOut;

        public OwnWebClient(int timeOut)
        {
            _timeOut = timeOut;
        }

        protected override WebRequest GetWebRequest(System.Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.KeepAlive = false;
            // The same value limits both waiting for the response and each read or write on the
            // stream.
            request.Timeout = request.ReadWriteTimeout = _timeOut;

            return request;
        }
    }
}
