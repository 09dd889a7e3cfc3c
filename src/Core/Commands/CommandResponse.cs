/*
 * Holds an HTTP status, description and JSON body for a command's outcome. WriteTo copies these
 * into an HttpResponse, optionally replacing the body with an encrypted envelope for the
 * requesting site. Static factories build the common statuses.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Core.Validation;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.Core.Commands {
    class CommandResponse : IHttpResponse {
        private const string RandomSalt = "RANDOM_SALT_PLACEHOLDER";
        public HttpStatusCode StatusCode { get; set; }

        public string StatusDescription { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// An empty or null Body writes no content type, length or body, so only the status line is
        /// sent.
        /// </summary>
        public void WriteTo(HttpResponse httpResponse, bool encryptResponseBody, string origin) {
            httpResponse.StatusCode = (int)this.StatusCode;
            if (StatusDescription != null) {
                // CRLF is replaced before LF so each Windows line break becomes a single tag
                // rather than a stray carriage return followed by a tag.
                httpResponse.StatusMessage = StatusDescription.Replace("\r\n", "<br />").Replace("\n", "<br />");
            }
            if (!string.IsNullOrEmpty(this.Body)) {
                httpResponse.ContentEncoding = Encoding.UTF8;
                httpResponse.Headers.Add(new HttpHeader("Content-Type", "application/json"));
                if (encryptResponseBody) {
                    // A trailing slash is added before comparing, so an origin given without one
                    // still matches a stored site address that ends with a slash; the comparison
                    // ignores case.
                    string siteHost = origin;
                        if (!siteHost.EndsWith(@"/")) {
                        siteHost += @"/";
                    }
                    SiteEntry siteEntry = null;
                    foreach (var site in SiteDataManager.LoadSites())
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(site.Address, siteHost))
                        {
                            siteEntry = site;
                            break;
                        }
                    }
                    // Encryption needs a matching site that has a certificate; otherwise the
                    // method throws instead of sending the body in plain text.
                    if (siteEntry != null && !string.IsNullOrEmpty(siteEntry.Certificate)) {
                        string dataHash;
                        using (SHA256 mySha256 = new OwnSha256CryptoServiceProvider()) {
                            // The hash covers the plain body plus the salt and is written as
                            // uppercase hex: 32 SHA-256 bytes give 64 characters.
                            var saltedHash = mySha256.ComputeHash(Encoding.UTF8.GetBytes(this.Body + RandomSalt));
                            StringBuilder sBuilder = new StringBuilder(64);
                            for (int i = 0; i < saltedHash.Length; i++) {
                                sBuilder.Append(saltedHash[i].ToString("X2"));
                            }

                            dataHash = sBuilder.ToString();
                        }

                        // The envelope is {"EncryptedData":"<base64 of the ciphertext's UTF-8
                        // bytes>", "DataHash":"<hex>"}; ASCII encoding suffices because base64 and
                        // hex use only ASCII characters.
                        var tmpBody = Encoding.ASCII.GetBytes("{\"EncryptedData\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(CommandEncryptionHelper.Encrypt(Body, siteEntry))) + "\", \"DataHash\":\"" + dataHash + "\"}");
                        httpResponse.Body = tmpBody;
                        httpResponse.ContentLength = tmpBody.Length;
                        return;
                    }
                    throw new InvalidOperationException("Unable to encrypt command response.");
                }
                httpResponse.Body = Encoding.UTF8.GetBytes(this.Body);
                httpResponse.ContentLength = httpResponse.Body.Length;
            }
        }

        public static CommandResponse Ok() {
            return new CommandResponse { StatusCode = HttpStatusCode.OK, StatusDescription = "OK", Body = string.Empty };
        }

        public static CommandResponse Ok(string message) {
            return
                new CommandResponse { StatusCode = HttpStatusCode.OK, StatusDescription = "OK", Body = message };
        }

        public static CommandResponse Forbidden() {
            return new CommandResponse { StatusCode = HttpStatusCode.Forbidden, StatusDescription = "Forbidden", Body = string.Empty };
        }

        public static CommandResponse InternalServerError() {
            return
                new CommandResponse { StatusCode = HttpStatusCode.InternalServerError, StatusDescription = "Internal server error", Body = string.Empty };
        }

        /// <summary>
        /// The only factory with a non-empty default body: the JSON {"error":"Unknown command"},
        /// which Execute returns for a null command.
        /// </summary>
        public static CommandResponse NotFound() {
            return new CommandResponse {
                StatusCode = HttpStatusCode.NotFound,
                StatusDescription = "Not Found",
                Body = JsonConvert.SerializeObject(new { error = "Unknown command" })
            };
        }

        /// <summary>
        /// Body is left null, so WriteTo sends the status and description with no content.
        /// </summary>
        public static CommandResponse BadRequest() {
            return new CommandResponse { StatusCode = HttpStatusCode.BadRequest, StatusDescription = "Bad request" };
        }

        public static CommandResponse BadRequest(string message) {
            return new CommandResponse { StatusCode = HttpStatusCode.BadRequest, StatusDescription = message };
        }
    }
}
