using System;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using BelvoVik.Tac.ClientServices.Core.Validation;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// XML encryption of command data: responses go to the site's certificate, parameters come
    /// encrypted to the client certificate.
    /// </summary>
    internal static class CommandEncryptionHelper
    {
        /// <summary>
        /// The key name that the portal puts in the encrypted key's KeyInfo; it maps to the client
        /// certificate's private key.
        /// </summary>
        public const string ClientKeyName = "TAC-CS";

        /// <summary>
        /// Encrypts a "data" element holding the text to the site's certificate and returns the
        /// EncryptedData XML.
        /// </summary>
        public static string Encrypt(string data, SiteEntry site)
        {
            var doc = new XmlDocument();
            var element = doc.CreateElement("data");
            element.InnerText = data;
            doc.AppendChild(element);

            return new EncryptedXml(doc).Encrypt(element, site.CertificateObj).GetXml().OuterXml;
        }

        /// <summary>
        /// Decrypts base64 EncryptedData XML with the client certificate and returns the text of its
        /// "data" element.
        /// </summary>
        /// <exception cref="SecurityException">The site is unknown or its entry is not valid now.</exception>
        public static string Decrypt(string encryptedData, SiteEntry site)
        {
            if (site == null)
            {
                throw new SecurityException("Unknown site.");
            }

            if (!site.IsValidEntry())
            {
                throw new SecurityException("Site entry is not valid now. Site: \"" + site.Address + "\".");
            }

            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(encryptedData)));

            var password = "TAC" + ClientServicesCore.SystemId.Substring(0, 7);
            var cert = new X509Certificate2(File.ReadAllBytes(ClientServicesCore.ClientCertificateFilePath), password);

            var encryptedXml = new OwnEncryptedXml(doc);
            encryptedXml.AddKeyNameMapping(ClientKeyName, cert.PrivateKey);
            encryptedXml.DecryptDocument();

            return doc.DocumentElement.InnerText;
        }
    }
}
