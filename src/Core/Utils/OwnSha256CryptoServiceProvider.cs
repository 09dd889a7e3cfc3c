/*
 * Wraps the managed SHA-256 implementation under its own type name and adds no behavior.
 */
using System.Security.Cryptography;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// SHA256 only
    /// </summary>
    internal class OwnSha256CryptoServiceProvider : SHA256Managed
    {
        public OwnSha256CryptoServiceProvider()
        {
        }
    }
}
