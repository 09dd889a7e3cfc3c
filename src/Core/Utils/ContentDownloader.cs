using System.Net;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal static class ContentDownloader
    {
        /// <summary>
        /// Downloads the content at the URL; a null proxy means a direct connection. The timeout is
        /// in milliseconds.
        /// </summary>
        public static byte[] DownloadContent(string url, IWebProxy proxy, int timeout)
        {
            using (var client = new OwnWebClient(timeout))
            {
                client.Proxy = proxy;
                return client.DownloadData(url);
            }
        }
    }
}
