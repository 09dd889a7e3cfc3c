/*
 * Decides whether a local HTTP command request may run by checking its method, its URL shape and
 * an RSA signature in its query string against a certificate tied to the requesting portal's base
 * address. ValidateCommandRequest first tries the certificate of a stored site entry. If that
 * fails, it runs a throttled pre-validation that downloads the portal's discovery XML, checks its
 * certificate chain and signature, and verifies the request with the certificate found there. Only
 * then does it ask the user through GuiManager to approve the portal, reload the stored sites and
 * check the signature again. Two lock-guarded dictionaries keep each address from triggering a
 * discovery download more than once per 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Shared;
using System.Net;
using BelvoVik.Tac.ClientServices.Mac.Core;
using BelvoVik.Tac.ClientServices.Core.Gui;

namespace BelvoVik.Tac.ClientServices.Core.Validation
{
    internal static class CommandValidator
    {
        /// <summary>
        /// Shared logger; ValidateCommandRequest sets its RequestId at the start of each call so
        /// later debug lines carry that request's id.
        /// </summary>
        private static readonly CommandMonitor Log = new CommandMonitor("EngineEventSource");
        /// <summary>
        /// Splits the raw URL into path segments. For example "/v1/Run/?sig=abc" gives "", "v1",
        /// "Run" and "?sig=abc".
        /// </summary>
        private static readonly Char[] UrlSplitChar = new Char[] {'/'};
        /// <summary>
        /// Maps a normalized base address (lowercase, ending in '/') to the UTC time of its last
        /// pre-validation attempt; keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<String, DateTime> PreValidationChecks = new Dictionary<String, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Algorithm name given to BouncyCastle SignerUtilities when verifying request signatures;
        /// the discovery XML signature instead uses the algorithm named inside the document.
        /// </summary>
        private const String SignatureHashAlgorithm = "SHA256WithRSA";
        /// <summary>
        /// An empty segment before the leading slash, a version segment and a command segment.
        /// </summary>
        private const Int32 ExpectedMinNumberOfSegments = 3;
        /// <summary>
        /// Maps a stored site address to the UTC time of its last certificate refresh, which is
        /// triggered by a certificate id mismatch in IsValidSignature.
        /// </summary>
        private static readonly Dictionary<String, DateTime> LastSiteRefresh = new Dictionary<String, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Invalid covers missing or malformed input and exceptions; InvalidSignature means
        /// verification ran and failed. Callers here only test for Valid.
        /// </summary>
        private enum SignatureValidationResult
        {
            Invalid,
            InvalidSignature,
            Valid
        };

        /// <summary>
        /// Checks run in order: HTTP method, health-check shortcut, base address, URL shape, stored
        /// site, pre-validation, GUI busy state, user approval and a final signature check. Any
        /// failed step returns false, and true is returned only from the health-check shortcut or a
        /// Valid signature.
        /// </summary>
        public static Boolean ValidateCommandRequest(IHttpRequest httpRequest)
        {
            if (httpRequest == null)
            {
                return false;
            }

            Log.RequestId = httpRequest.UniqueId;

            Log.Debug("CommandValidator.ValidateCommandRequest(). URL: \"" + httpRequest.RawUrl + "\".");

            String httpRequestMethod = httpRequest.Method;
            // Only POST and OPTIONS pass, compared case-insensitively; other methods are rejected
            // before any address or signature work.
            if (!StringComparer.OrdinalIgnoreCase.Equals(httpRequestMethod, "POST")
              && !StringComparer.OrdinalIgnoreCase.Equals(httpRequestMethod, "OPTIONS"))
            {
                Log.Debug("Invalid HTTP method: " + httpRequestMethod + ".");
                return false;
            }

            // This exact raw URL is accepted without a signature only when the registry value
            // PostInstall is the integer 1. Otherwise it falls through to normal validation.
            if (StringComparer.OrdinalIgnoreCase.Equals(httpRequest.RawUrl, "/v0/HealthCheck/?sig=0"))
            {
                Boolean isPostInstall = false;
                try
                {
                    const String key = @"HKEY_LOCAL_MACHINE\SOFTWARE\BelvoVik\TAC\ClientServices";
                    const String value = "PostInstall";
                    // GetValue returns the default 0 when the value is missing and null when the
                    // key is missing. The type test rejects both, and any registry exception is
                    // swallowed, leaving isPostInstall false.
                    Object regValue = Microsoft.Win32.Registry.GetValue(key, value, 0);
                    if (regValue is Int32 && ((Int32)regValue == 1))
                    {
                        isPostInstall = true;
                    }
                }
                catch
                {
                }

                if (isPostInstall)
                {
                    return true;
                }
            }

            // The log text calls this address the Origin. An empty result rejects the request.
            String baseHostAddress = CommandProcessor.GetBasePortalAddress(httpRequest);

            if (String.IsNullOrEmpty(baseHostAddress))
            {
                Log.Debug("No base host address (Origin).");
                return false;
            }

            Log.Debug("Base host address: " + baseHostAddress);

            if (String.IsNullOrEmpty(httpRequest.RawUrl))
            {
                Log.Debug("No RawUrl.");
                return false;
            }

            try
            {
                // For "/v1/Run/?sig=abc", segment 0 is empty because the URL starts with '/',
                // segment 1 starts with 'v' and segment 2 is non-empty, so the URL passes. Only
                // the 'v' prefix is checked, so "version" would also pass.
                String[] urlSegments = httpRequest.RawUrl.Split(UrlSplitChar);
                if (urlSegments.Length < ExpectedMinNumberOfSegments)
                {
                    Log.Debug("Wong number of segments. URL: \"" + httpRequest.RawUrl + "\".");
                    return false;
                }

                if (!String.IsNullOrEmpty(urlSegments[0]))
                {
                    Log.Debug("Invalid first segment. URL: \"" + httpRequest.RawUrl + "\".");
                    return false;
                }

                if (!urlSegments[1].StartsWith("v", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug("Invalid version segment. URL: \"" + httpRequest.RawUrl + "\".");
                    return false;
                }

                if (urlSegments[2].Length < 1)
                {
                    Log.Debug("Invalid command segment. URL: \"" + httpRequest.RawUrl + "\".");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception while splitting or checking segments rejects the request.
                Log.Debug("URL validation error. URL: \"" + httpRequest.RawUrl + "\". Error: " + ex);
                return false;
            }

            // Lowercasing and adding a trailing slash let the address match stored site entries,
            // serve as the throttling dictionary key and take "tacgw/cs-discovery.xml" appended
            // directly.
            baseHostAddress = baseHostAddress.ToLower();

            // We need the closing slash at the end.
            if (!baseHostAddress.EndsWith("/"))
            {
                baseHostAddress += "/";
            }

            Log.Debug("Base host address (Origin): " + baseHostAddress);

            SiteEntry selectedSite = null;
            // Picks the first stored site whose address equals the normalized base address,
            // ignoring case.
            IEnumerable<SiteEntry> sites = SiteDataManager.LoadSites();
            foreach (SiteEntry site in sites)
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(site.Address, baseHostAddress))
                {
                    selectedSite = site;
                    break;
                }
            }

            // A permanently blocked site is rejected at once. A stored site whose entry is invalid
            // or whose signature fails is not rejected here; it goes on to pre-validation and
            // approval.
            if (selectedSite != null)
            {
                // We had a specific block.
                if (selectedSite.ApproveState == SiteApproveState.BlockedPermanently)
                {
                    Log.Debug("Permanent site block.");
                    return false;
                }

                // We've got a valid site entry.
                if (selectedSite.IsValidEntry())
                {
                    if (IsValidSignature(httpRequest.RawUrl, selectedSite) == SignatureValidationResult.Valid)
                    {
                        return true;
                    }
                }
            }

            /*
             * Pre-validation.
             */
            if (!PreValidation(httpRequest.RawUrl, baseHostAddress))
            {
                Log.Debug("Pre-validation check failed. Site: " + baseHostAddress + ".");
                return false;
            }

            /*
             * Approve.
             */

            if (GuiManager.IsBusy)
            {
                return false;
            }

            // The approval prompt receives the address and the current process id. Blocked or
            // BlockedPermanently rejects the request; any other state continues.
            SiteApproveState state = GuiManager.ApprovePortal(baseHostAddress, Installer.GetCurrentProcessId());
            if (state == SiteApproveState.Blocked || state == SiteApproveState.BlockedPermanently)
            {
                Log.Debug("Site block from approval form. State: " + state + ".");
                return false;
            }

            // Sites are reloaded because approval may have stored or changed the entry. If no
            // match is found, selectedSite keeps whatever the first lookup found.
            sites = SiteDataManager.LoadSites();
            foreach (SiteEntry site in sites)
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(site.Address, baseHostAddress))
                {
                    selectedSite = site;
                    break;
                }
            }

            if (selectedSite != null)
            {
                // The final check uses the stored entry's certificate through the site overload,
                // which may refresh it, not the certificate from pre-validation.
                if (IsValidSignature(httpRequest.RawUrl, selectedSite) == SignatureValidationResult.Valid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the discovery XML downloaded from the base address validates and
        /// the request's signature verifies with the site certificate from that XML. The attempt
        /// time is recorded before downloading, so a failed attempt also blocks retries. Example:
        /// attempts at 0 s and 5 s give false at 5 s without a download; an attempt at 12 s
        /// proceeds.
        /// </summary>
        private static Boolean PreValidation(String rawUrl, String baseHostAddress)
        {
            lock (PreValidationChecks)
            {
                DateTime lastCheck;
                if (PreValidationChecks.TryGetValue(baseHostAddress, out lastCheck))
                {
                    if (DateTime.UtcNow.Subtract(lastCheck).TotalSeconds < 10)
                    {
                        return false;
                    }
                }

                // Remove followed by Add replaces the stored timestamp with the current time.
                if (PreValidationChecks.ContainsKey(baseHostAddress))
                {
                    PreValidationChecks.Remove(baseHostAddress);
                }

                PreValidationChecks.Add(baseHostAddress, DateTime.UtcNow);
            }

            Boolean hasSuccessDownload = false;
            
            try
            {
                Byte[] discoveryData = null;

                // The discovery document is fetched from a fixed path under the base address. Null
                // or empty content raises an exception, which the general catch logs before
                // returning false.
                Byte[] content = ContentDownloader.DownloadContent(baseHostAddress + "tacgw/cs-discovery.xml", null, 45000);
                if (content != null && content.Length > 0)
                {
                    discoveryData = content;
                    hasSuccessDownload = true;
                }

                if (!hasSuccessDownload)
                {
                    throw new InvalidOperationException("Unable to download discovery content.");
                }

                X509Certificate2 cert = ValidateSiteXml(discoveryData);

                if (IsValidSignature(rawUrl, cert) == SignatureValidationResult.Valid)
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Web errors log their status. XML, chain and signature exceptions go to the next
                // catch and also end in false.
                Log.Debug("PreValidation web error. Portal: " + baseHostAddress + ". Status: " + ex.Status + ". Error: " + ex);
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("PreValidation error. Portal: " + baseHostAddress + ". Error: " + ex);
            }

            return false;
        }

        /// <summary>
        /// Parses the discovery XML and builds a three-certificate chain: the site certificate,
        /// SiteDataManager.TacCaCert and SiteDataManager.RootCaCert. It checks each validity period
        /// and links, then verifies the signature over the site element with the site certificate
        /// and requires owner and guid nodes. It returns the site certificate; every failure
        /// throws.
        /// </summary>
        private static X509Certificate2 ValidateSiteXml(Byte[] discoveryData)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // document.
            doc.XmlResolver = null;
            using (MemoryStream m = new MemoryStream(discoveryData))
            {
                doc.Load(m);
            }

            XmlNode node = doc.SelectSingleNode("//discovery/site/certificate");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Certificate data is missing.");
            }

            List<X509Certificate2> certs = new List<X509Certificate2>();

            // The certificate node's text is Base64 DER, decoded straight into the first chain
            // entry.
            certs.Add(new X509Certificate2(Convert.FromBase64String(node.InnerText)));
            certs.Add(SiteDataManager.TacCaCert);
            certs.Add(SiteDataManager.RootCaCert);

            Org.BouncyCastle.X509.X509Certificate belvovikCert = DotNetUtilities.FromX509Certificate(certs[0]);

            foreach (X509Certificate2 cert in certs)
            {
                if (!IsValidCertificate(cert))
                {
                    throw new InvalidOperationException("Unable to validate site certificate. Certificate expired: \"" + cert.Subject + "\".");
                }
            }

            if (certs.Count != 3)
            {
                throw new InvalidOperationException("Unable to validate site certificate. Wrong number of certificates.");
            }

            // With 3 certificates: i=0 verifies the site certificate with the TAC CA key, i=1
            // verifies the TAC CA with the root key, and i=2 verifies the root with its own key.
            // Verify throws on a mismatch, which aborts validation.
            for (Int32 i = 0; i < certs.Count; i++)
            {
                var cert = DotNetUtilities.FromX509Certificate(certs[i]);
                var prevCert = DotNetUtilities.FromX509Certificate(i + 1 < certs.Count ? certs[i + 1] : certs[i]);
                cert.Verify(prevCert.GetPublicKey());
            }

            node = doc.SelectSingleNode("//discovery/site");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data is missing.");
            }

            // The signed bytes are the UTF-8 encoding of the site element's InnerXml as
            // XmlDocument serializes it, so the signature must cover exactly that text.
            String data = node.InnerXml;
            Byte[] bytes = Encoding.UTF8.GetBytes(data);

            node = doc.SelectSingleNode("//discovery/signature/algo");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain signature algorithm.");
            }

            // Both the algorithm name, taken from the document, and the public key of the site
            // certificate (certs[0]) are used to check the hash node.
            ISigner signer = SignerUtilities.GetSigner(node.InnerText);
            signer.Init(false, belvovikCert.GetPublicKey());
            signer.BlockUpdate(bytes, 0, bytes.Length);

            node = doc.SelectSingleNode("//discovery/signature/hash");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain hash.");
            }

            if (!signer.VerifySignature(Convert.FromBase64String(node.InnerText)))
            {
                throw new InvalidOperationException("Unable to verify site data signature.");
            }

            // Owner and guid are only required to exist; their values are not read here.
            node = doc.SelectSingleNode("//discovery/site/owner");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain owner information.");
            }

            node = doc.SelectSingleNode("//discovery/site/guid");
            if (node == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain ID information.");
            }

            return certs[0];
        }

        /// <summary>
        /// X509Certificate2.NotBefore and NotAfter are in local time, which matches DateTime.Now.
        /// Both bounds are inclusive, and only this validity window is checked.
        /// </summary>
        private static Boolean IsValidCertificate(X509Certificate2 certificate)
        {
            if (DateTime.Now >= certificate.NotBefore && DateTime.Now <= certificate.NotAfter)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires stored certificate bytes and a query string. A "crt" id in the query that
        /// differs from the stored thumbprint triggers a refresh of the site certificate from its
        /// discovery XML, at most once per 10 seconds per address. The request is then verified
        /// with site.CertificateObj.
        /// </summary>
        private static SignatureValidationResult IsValidSignature(String rawUrl, SiteEntry site)
        {
            if (site.CertificateBytes == null ||
                site.CertificateBytes.Length == 0)
            {
                Log.Debug("Signature incoming data is invalid (site). No valid cert data.");
                return SignatureValidationResult.Invalid;
            }

            Int32 index = rawUrl.IndexOf("?", StringComparison.Ordinal);
            if (index < 0)
            {
                Log.Debug("Signature incoming data is invalid (site). No query data.");
                return SignatureValidationResult.Invalid;
            }

            String query = rawUrl.Substring(index);
            NameValueCollection coll = HttpUtility.ParseQueryString(query);
            String remoteCertId = null;
            if (coll != null)
            {
                remoteCertId = coll["crt"];
                // A crt value shorter than 20 characters counts as absent, so no comparison or
                // refresh happens. For example, crt=ABC becomes null.
                if (remoteCertId != null && remoteCertId.Length < 20)
                {
                    remoteCertId = null;
                }
            }

            if (site.CertificateObj != null && site.CertificateObj.Thumbprint != null && site.IsValidEntry(false))
            {
                // Dashes and spaces are removed from the thumbprint before the case-insensitive
                // comparison with the remote id.
                String certId = site.CertificateObj.Thumbprint.Replace("-", "").Replace(" ", "").Trim();
                if (!String.IsNullOrEmpty(remoteCertId) && !StringComparer.OrdinalIgnoreCase.Equals(certId, remoteCertId))
                {
                    Log.Debug("CommandValidator.IsValidSignature(). Site: \"" + site.Address + "\". Wrong site certificate ID. Remote ID: \"" + remoteCertId + "\". Local: \"" + certId + "\".");
                
                    lock (LastSiteRefresh)
                    {
                        DateTime lastCheck;
                        if (LastSiteRefresh.TryGetValue(site.Address, out lastCheck))
                        {
                            // A mismatch within 10 seconds of the last refresh returns Invalid
                            // without attempting verification.
                            if (DateTime.UtcNow.Subtract(lastCheck).TotalSeconds < 10)
                            {
                                Log.Debug("CommandValidator.IsValidSignature(). Site: \"" + site.Address + "\". Too fast refresh. Last check: \"" + lastCheck + "\".");
                                return SignatureValidationResult.Invalid;
                            }
                        }

                        if (LastSiteRefresh.ContainsKey(site.Address))
                        {
                            LastSiteRefresh.Remove(site.Address);
                        }

                        LastSiteRefresh.Add(site.Address, DateTime.UtcNow);
                    }

                    try
                    {
                        Byte[] content = ContentDownloader.DownloadContent(site.Address + "tacgw/cs-discovery.xml", null, 45000);
                        if (content != null && content.Length > 0)
                        {
                            X509Certificate2 cert = ValidateSiteXml(content);
                            if (cert != null)
                            {
                                Log.Info("CommandValidator.IsValidSignature(). Site: \"" + site.Address + "\". Will update certificate. New ID: \"" + cert.Thumbprint + "\".");

                                // The site is saved again with its address, approve state, period
                                // and guid unchanged and the new Base64 certificate.
                                site.Certificate = Convert.ToBase64String(cert.RawData);
                                SiteDataManager.AddNewSite(site.Address, site.ApproveState, site.ApprovePeriod, site.Guid, site.Certificate);
                            }
                            else
                            {
                                Log.Debug("CommandValidator.IsValidSignature(). Site: \"" + site.Address + "\". Got no certificate after content download.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Download or validation errors are only logged; verification still runs
                        // with the current certificate.
                        Log.Debug("CommandValidator.IsValidSignature(). Site: \"" + site.Address + "\". New content download. Error: " + ex);
                    }
                }
            }
            else
            {
                // Reached when the certificate object or its thumbprint is missing or
                // IsValidEntry(false) fails; verification is still attempted below.
                Log.Debug("CommandValidator.IsValidSignature(). Site: \"" + site.Address + "\". Invalid site data.");
            }

            return IsValidSignature(rawUrl, site.CertificateObj);
        }

        /// <summary>
        /// Takes the sig parameter from the query, decodes it from Ascii85 and verifies it with
        /// SHA256WithRSA and the certificate's public key over the path part of the URL. Returns
        /// Valid or InvalidSignature when verification completes; exceptions during decoding or
        /// verification give Invalid.
        /// </summary>
        private static SignatureValidationResult IsValidSignature(String rawUrl, X509Certificate2 certificate)
        {
            Int32 index = rawUrl.IndexOf("?", StringComparison.Ordinal);
            if (index < 0)
            {
                Log.Debug("Signature incoming data is invalid. No query data.");
                return SignatureValidationResult.Invalid;
            }

            String signature = null;
            try
            {
                String query = rawUrl.Substring(index);
                NameValueCollection coll = HttpUtility.ParseQueryString(query);
                if (coll != null)
                {
                    // ParseQueryString has already URL-decoded the value, so Ascii85 decoding sees
                    // the raw signature text.
                    signature = coll["sig"];
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Signature incoming data is invalid. Query data is invalid. Error: " + ex.Message + ".");
                return SignatureValidationResult.Invalid;
            }

            Boolean isValidSig = false;
            try
            {
                Int32 index1 = rawUrl.IndexOf("/", StringComparison.Ordinal);
                Int32 index2 = rawUrl.LastIndexOf("/", StringComparison.OrdinalIgnoreCase);
                // A URL with no slash is rejected before any signature work.
                if (index1 < 0 || index2 < 0 || (index1 > index2))
                {
                    Log.Debug("Signature incoming data is invalid.");
                    return SignatureValidationResult.Invalid;
                }

                // The signed data runs from the first slash up to the query, so the query string
                // (including sig and crt) is excluded. Example: "/v1/Run/arg/?sig=X" signs
                // "/v1/Run/arg/".
                String dataToSign = rawUrl.Substring(index1, index - index1);

                ISigner signer = SignerUtilities.GetSigner(SignatureHashAlgorithm);
                Org.BouncyCastle.X509.X509Certificate bCert = DotNetUtilities.FromX509Certificate(certificate);
                signer.Init(false, bCert.GetPublicKey());
                // The decoded signature bytes are checked against the UTF-8 bytes of the path
                // computed above.
                Byte[] sigBytes = Ascii85.Decode(signature);
                Byte[] dataBytes = Encoding.UTF8.GetBytes(dataToSign);
                signer.BlockUpdate(dataBytes, 0, dataBytes.Length);
                isValidSig = signer.VerifySignature(sigBytes);
                return isValidSig ? SignatureValidationResult.Valid : SignatureValidationResult.InvalidSignature;
            }
            catch (Exception ex)
            {
                Log.Debug("Signature is invalid. Error. " + ex);
            }

            // Control arrives here only after an exception in the try, so isValidSig is still
            // false.
            if (!isValidSig)
            {
                Log.Debug("Signature is invalid.");
            }

            return SignatureValidationResult.Invalid;
        }
    }
}
