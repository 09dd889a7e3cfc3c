/*
 * Downloads a site's signed discovery XML, verifies its certificate chain and signature, and
 * records the site when both the data and the server's TLS identity check out. Initialize drives
 * the flow: GetDiscoveryData fetches the document over up to three connection attempts and hands
 * back the last request, whose service point certificate is then verified. ValidateSiteXml checks
 * the XML and fills the site id, owner and certificate fields. Failures inside Initialize's try
 * block are caught and kept in _loadDataError instead of propagating, and a site is added through
 * SiteDataManager only if its id is not already stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Security;
using BelvoVik.Tac.ClientServices.Core.Validation;

namespace BelvoVik.Tac.ClientServices.Mac.Core.UserAgent.CsCommands
{
    internal class SiteDataHelper
    {
        /// <summary>
        /// Last failure seen by Initialize; an exception caught by the outer handler replaces an
        /// earlier certificate verification error.
        /// </summary>
        private Exception _loadDataError;
        /// <summary>
        /// Certificate the server presented on the discovery request; it is copied even when
        /// loading fails.
        /// </summary>
        private X509Certificate2 _remoteCert;
        /// <summary>
        /// True only when Verify on the server certificate returned true; it stays false when
        /// Verify throws.
        /// </summary>
        private bool _isValidIdentity;

        private string _siteAddressFull;

        /// <summary>
        /// Base64 of the site certificate's raw bytes from the discovery XML, set only after every
        /// signature check has passed.
        /// </summary>
        private string _siteCert;
        private string _siteId;
        private string _siteOwner;

        /// <summary>
        /// Set as the last step of ValidateSiteXml, so any exception before that step leaves it
        /// unset.
        /// </summary>
        private bool _isValidDataFound;

        /// <summary>
        /// Applied as HttpWebRequest.Timeout, in milliseconds, to each download attempt.
        /// </summary>
        private const int RequestTimeout = 40000; // 40 sec

        /// <summary>
        /// A null siteOrigin throws at EndsWith, before the try block, so that exception reaches
        /// the caller.
        /// </summary>
        public void Initialize(string siteOrigin)
        {
            // Fix the address.
            string discoveryDataUrl = siteOrigin;
            // Ensures one trailing slash: an origin "x" becomes "x/" and the request goes to
            // "x/tacgw/cs-discovery.xml". An origin that already ends in a slash is used as is.
            if (!discoveryDataUrl.EndsWith("/"))
            {
                discoveryDataUrl += "/";
            }
            // The slash-terminated origin, without the discovery path, is the address stored for a
            // new site.
            string fixedAddress = discoveryDataUrl;

            discoveryDataUrl += "tacgw/cs-discovery.xml";

            HttpWebRequest request = null;

            try
            {
                // Returns null or empty when every attempt fails. The request still refers to the
                // last request created, so its server certificate can be read below.
                string discoveryData = GetDiscoveryData(out request, discoveryDataUrl);

                // Get certificate.
                X509Certificate cert = request.ServicePoint.Certificate;
                // The certificate is read before the empty-data check, so the identity is captured
                // even when the body is missing.
                if (cert != null)
                {
                    _remoteCert = new X509Certificate2(cert);
                    try
                    {
                        // Verify checks the chain against the machine's trust settings. A throw is
                        // recorded here but does not stop XML validation.
                        _isValidIdentity = _remoteCert.Verify();
                    }
                    catch (Exception ex)
                    {
                        _loadDataError = new InvalidOperationException("Unable to verify site identity.", ex);
                    }
                }

                if (String.IsNullOrEmpty(discoveryData))
                {
                    throw new InvalidOperationException("Unable to find discovery data.");
                }

                // Validate XML.
                ValidateSiteXml(discoveryData);
            }
            catch (Exception ex)
            {
                // Re-reads the certificate on failure so the presented certificate is still kept;
                // any error from that copy is ignored.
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

                // This overwrites any verification error stored in the try block.
                _loadDataError = ex;
            }

            // Only data that came over a connection whose site identity verifies is stored.
            if (_isValidDataFound && _isValidIdentity)
            {
                // Scans every stored site without stopping early; found ends up true if any
                // entry's Guid equals the new id, ignoring case.
                List<SiteEntry> sites = SiteDataManager.LoadSites();
                bool found = false;
                foreach (SiteEntry site in sites)
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(site.Guid, _siteId))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    // The site is added in the always-approved state, together with its id and the
                    // Base64 site certificate.
                    SiteDataManager.AddNewSite(fixedAddress, SiteApproveState.ApprovedAlways, 0, _siteId, _siteCert);
                }
            }
        }

        private void ValidateSiteXml(string discoveryData)
        {
            // Load XML.
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the downloaded XML are
            // not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(discoveryData);

            // Validate certificate chain.
            XmlNode node = xmlDoc.SelectSingleNode("//discovery/site/certificate");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Certificate data is missing.");
            }

            // Prepare certificates.
            List<X509Certificate2> chainCerts = new List<X509Certificate2>();

            // The chain order is site certificate, then TacCaCert, then RootCaCert. Certificate
            // text that is not valid Base64 throws a FormatException here.
            chainCerts.Add(new X509Certificate2(Convert.FromBase64String(node.InnerText)));
            chainCerts.Add(SiteDataManager.TacCaCert);
            chainCerts.Add(SiteDataManager.RootCaCert);

            // Convert site certificate.
            Org.BouncyCastle.X509.X509Certificate bouncySiteCert =
                DotNetUtilities.FromX509Certificate(chainCerts[0]);

            // Verify chain.
            if (chainCerts.Count != 3)
            {
                throw new InvalidOperationException("Unable to validate site certificate. Wrong number of certificates.");
            }

            // For three certificates, index 0 is verified with the key of index 1 and index 1 with
            // the key of index 2. Index 2, having no successor, is verified with its own key.
            for (int i = 0; i < chainCerts.Count; i++)
            {
                // IsValidNow compares the current time with each certificate's validity period, so
                // a certificate that is not yet valid fails as well.
                Org.BouncyCastle.X509.X509Certificate cert =
                    DotNetUtilities.FromX509Certificate(chainCerts[i]);
                // Check certificate expiration date.
                if (!cert.IsValidNow)
                {
                    throw new InvalidOperationException("Unable to validate site certificate." +
                                                        " Certificate is expired. Subject: " + cert.SubjectDN + ".");
                }

                // BouncyCastle's Verify throws when a signature does not match, so a broken link
                // aborts validation through Initialize's catch.
                Org.BouncyCastle.X509.X509Certificate parentCert =
                    DotNetUtilities.FromX509Certificate(i + 1 < chainCerts.Count ? chainCerts[i + 1] : chainCerts[i]);
                // Check signature.
                cert.Verify(parentCert.GetPublicKey());
            }

            // Get site data.
            node = xmlDoc.SelectSingleNode("//discovery/site");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data is missing.");
            }
            // The signed bytes are the UTF-8 encoding of the site element's inner XML as
            // XmlDocument reserializes it. Any change that alters this text breaks the signature
            // match.
            string siteData = node.InnerXml;
            byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(siteData);

            // Get arg.
            node = xmlDoc.SelectSingleNode("//discovery/signature/algo");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain signature algorithm.");
            }

            // The algorithm name is taken from the document and resolved by SignerUtilities; an
            // unknown name throws.
            Org.BouncyCastle.Crypto.ISigner currentSigner = SignerUtilities.GetSigner(node.InnerText);
            // Passing false puts the signer in verify mode, using the site certificate's public
            // key rather than either CA key.
            currentSigner.Init(false, bouncySiteCert.GetPublicKey());
            currentSigner.BlockUpdate(sourceBytes, 0, sourceBytes.Length);

            // Get hash.
            node = xmlDoc.SelectSingleNode("//discovery/signature/hash");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain hash.");
            }

            // The hash element holds the Base64 signature value, which is checked against the site
            // bytes.
            if (!currentSigner.VerifySignature(Convert.FromBase64String(node.InnerText)))
            {
                throw new InvalidOperationException("Unable to verify site data signature.");
            }

            // Get owner.
            node = xmlDoc.SelectSingleNode("//discovery/site/owner");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain owner information.");
            }
            // Owner and id are read only after the signature has passed.
            _siteOwner = node.InnerText;

            // Get GUID.
            node = xmlDoc.SelectSingleNode("//discovery/site/guid");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain ID information.");
            }
            _siteId = node.InnerText;

            // Data is valid.
            _siteCert = Convert.ToBase64String(chainCerts[0].RawData);
            // Reached only when every check above has passed.
            _isValidDataFound = true;
        }

        /// <summary>
        /// Tries a direct connection, then the system proxy with default credentials, then the
        /// system proxy with default network credentials, moving on only while the result is null
        /// or empty. Every exception is swallowed, so the method returns null when all three
        /// attempts fail.
        /// </summary>
        private static string GetDiscoveryData(out HttpWebRequest request, string discoveryDataUrl)
        {
            request = null;
            string res = null;

            // Try without a proxy.
            try
            {
                request = (HttpWebRequest)WebRequest.Create(discoveryDataUrl);
                // A null proxy forces a direct connection for the first attempt.
                request.Proxy = null;
                // The user agent is "TAC CS/" plus the executing assembly version. With KeepAlive
                // off, the server is asked to close the connection after the response.
                request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
                request.KeepAlive = false;
                request.Timeout = RequestTimeout;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        // A null stream leaves res null, which lets the next attempt run.
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                res = reader.ReadToEnd();
                            }
                        }
                    }
                    response.Close();
                }
            }
            catch
            {
            }

            // Try to use the system proxy with default credentials.
            if (String.IsNullOrEmpty(res))
            {
                // Runs whenever the direct attempt produced no text, including when a successful
                // response had an empty body.
                try
                {
                    IWebProxy webProxy = WebRequest.GetSystemWebProxy();
                    webProxy.Credentials = CredentialCache.DefaultCredentials;
                    request = (HttpWebRequest)WebRequest.Create(discoveryDataUrl);
                    request.Proxy = webProxy;
                    request.Timeout = RequestTimeout;
                    request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
                    request.KeepAlive = false;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    res = reader.ReadToEnd();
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

            // Try to use the system proxy with default network credentials.
            if (String.IsNullOrEmpty(res))
            {
                // Same as the previous attempt, except that the proxy uses
                // DefaultNetworkCredentials.
                try
                {
                    IWebProxy webProxy = WebRequest.GetSystemWebProxy();
                    webProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    request = (HttpWebRequest)WebRequest.Create(discoveryDataUrl);
                    request.Proxy = webProxy;
                    request.Timeout = RequestTimeout;
                    request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
                    request.KeepAlive = false;
                    using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    res = reader.ReadToEnd();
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
            
            // May be null; Initialize turns that into an "Unable to find discovery data" error.
            return res;
        }

    }
}
