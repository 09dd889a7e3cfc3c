/*
 * Creates a self-signed RSA certificate with its private key and writes both, password-protected,
 * as a PKCS#12 file. GenerateNewCertificate drives the work. GenerateSelfSignedCertificate builds
 * the key pair and certificate and hands back the private key in CRT form. The store is saved with
 * a password that CreateCharArray copies out of a SecureString, and ResetBigInteger then
 * overwrites key components through reflection. Buffers holding the password, the encoded file and
 * the raw key bytes are zeroed once used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security.Certificates;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
	static class SslHelper
	{
		const string RootCertHashAlgorithm = "SHA256WithRSA";
		const string CertHashAlgorithm = "SHA256WithRSA";

		const int RootCertKeyLength = 2048;
		const int CertKeyLength = 2048; 

		/// <summary>
		/// Cached on first use of ResetBigInteger; they stay null if BouncyCastle's BigInteger has
		/// no field of that name, and then that step is skipped.
		/// </summary>
		static System.Reflection.FieldInfo _bigIntegerSignField;
		static System.Reflection.FieldInfo _bigIntegerMagnitudeField;

        /// <summary>
        /// Returns null for a null or empty SecureString. The characters pass through an unmanaged
        /// BSTR, which is zeroed and freed in the finally block; the returned array is the caller's
        /// to clear.
        /// </summary>
        internal unsafe static char[] CreateCharArray(SecureString secureString)
        {
			IntPtr ptr = IntPtr.Zero;

            if (secureString == null)
            {
                return null;
            }

            var length = secureString.Length;

            if (length == 0)
            {
                return null;
            }

            try
            {
                ptr = Marshal.SecureStringToBSTR(secureString);
				char* bstrPtr = (char*)(void*)ptr;
                char[] res = new char[length];
                for (int i = 0; i < length; ++i)
                {
                    res[i] = bstrPtr[i];
                }
                return res;
            }
            finally
            {
				if (ptr != IntPtr.Zero)
                {
					Marshal.ZeroFreeBSTR(ptr);
                }
            }
        }

		/// <summary>
		/// Either writes the file and returns true or throws InvalidOperationException wrapping the
		/// cause, so false is never returned. commonName is parsed as an X.500 name and must hold a
		/// CN attribute, whose first value becomes the alias of both the certificate entry and the
		/// key entry; without one, indexing the value list throws.
		/// </summary>
		public static bool GenerateNewCertificate(string commonName, string outputPath, SecureString password)
		{
			RsaPrivateCrtKeyParameters rootCertPrivateKey = null;

			try
			{
				X509Certificate rootCert = GenerateSelfSignedCertificate(commonName, RootCertHashAlgorithm, RootCertKeyLength, out rootCertPrivateKey);

				Pkcs12StoreBuilder builder = new Pkcs12StoreBuilder();
				// DER encoding is set for the store, and the saved bytes are also converted to
				// definite-length form before being written.
				builder.SetUseDerEncoding(true);

				Pkcs12Store store = builder.Build();

				X509CertificateEntry[] chain = new X509CertificateEntry[1];
				chain[0] = new X509CertificateEntry(rootCert);

				string subjName = rootCert.SubjectDN.GetValueList(X509Name.CN)[0].ToString();

				store.SetCertificateEntry(subjName, chain[0]);
				// The key entry carries a one-certificate chain holding the self-signed
				// certificate itself.
				store.SetKeyEntry(subjName, new AsymmetricKeyEntry(rootCertPrivateKey), chain);

				using (MemoryStream stream = new MemoryStream())
				{
					char[] passwordChars = null;
					byte[] certBytes = null;

					try
					{
						passwordChars = CreateCharArray(password);

						store.Save(stream, passwordChars, new SecureRandom());

						certBytes = stream.ToArray();
						certBytes = Pkcs12Utilities.ConvertToDefiniteLength(certBytes, passwordChars);

						File.WriteAllBytes(outputPath, certBytes);

						return true;
					}
					finally
					{
						// Both buffers are zeroed whether or not the write succeeded.
						if (passwordChars != null)
						{
							for (int i = 0; i < passwordChars.Length; i++) passwordChars[i] = '\0';
						}

						if (certBytes != null)
						{
							for (int i = 0; i < certBytes.Length; i++) certBytes[i] = 0;
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Unable to generate new certificate.", ex);
			}
			finally
			{
				if (rootCertPrivateKey != null)
				{
					ResetBigInteger(rootCertPrivateKey.DP);
					ResetBigInteger(rootCertPrivateKey.DQ);
					ResetBigInteger(rootCertPrivateKey.Modulus);
					ResetBigInteger(rootCertPrivateKey.P);
					ResetBigInteger(rootCertPrivateKey.Q);
					ResetBigInteger(rootCertPrivateKey.QInv);
				}
			}
		}

		/// <summary>
		/// Sets sign to 0 and zeroes the magnitude words in place before swapping in an empty
		/// array, so the instance reads as zero and its old digits are overwritten rather than just
		/// dropped. A null value is ignored.
		/// </summary>
		static void ResetBigInteger(BigInteger value)
		{
			if (value == null)
			{
				return;
			}

			if (_bigIntegerSignField == null)
			{
				_bigIntegerSignField = value.GetType().GetField("sign", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField);
			}

			if (_bigIntegerSignField != null)
			{
				_bigIntegerSignField.SetValue(value, 0);
			}

			if (_bigIntegerMagnitudeField == null)
			{
				_bigIntegerMagnitudeField = value.GetType().GetField("magnitude", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField);
			}

			if (_bigIntegerMagnitudeField != null)
			{
				int[] tmp = (int[])_bigIntegerMagnitudeField.GetValue(value);

				for (int k = 0; k < tmp.Length; k++)
				{
					tmp[k] = 0;
				}

				_bigIntegerMagnitudeField.SetValue(value, new int[] { });
			}
		}

		/// <summary>
		/// Issuer equals subject and the certificate is signed with the subject's own private key,
		/// making it self-signed. The private key comes back through privateKey, rebuilt from its
		/// DER form.
		/// </summary>
		private static X509Certificate GenerateSelfSignedCertificate(string subjectName, string hashAlgorithm, int keyLengeth, out RsaPrivateCrtKeyParameters privateKey)
		{
			SecureRandom random = new SecureRandom(new CryptoApiRandomGenerator());

			var certificateGenerator = new X509V3CertificateGenerator();

			// The serial number is random between 1 and long.MaxValue, so it stays positive and
			// fits in 63 bits.
			var serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random);
			certificateGenerator.SetSerialNumber(serialNumber);

			certificateGenerator.SetSignatureAlgorithm(hashAlgorithm);
			X509Name subject = new X509Name(subjectName);

			X509Name issuerDn = new X509Name(subjectName);
			certificateGenerator.SetIssuerDN(issuerDn);
			certificateGenerator.SetSubjectDN(subject);

			// Valid from the start of the current UTC day for 49 years.
			DateTime notBefore = DateTime.UtcNow.Date;
			DateTime notAfter = notBefore.AddYears(49);

			certificateGenerator.SetNotBefore(notBefore);
			certificateGenerator.SetNotAfter(notAfter);

			// Key usage and basic constraints are marked critical; basic constraints mark the
			// certificate as not a CA.
			certificateGenerator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));

			certificateGenerator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));

			List<DerObjectIdentifier> purpose = new List<DerObjectIdentifier>();
			purpose.Add(new DerObjectIdentifier("1.3.6.1.5.5.7.3.1")); // Server authentication
			purpose.Add(new DerObjectIdentifier("1.3.6.1.5.5.7.3.2")); // Client authentication

			certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(purpose));

			KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(random, keyLengeth);

			var keyPairGenerator = new RsaKeyPairGenerator();

			keyPairGenerator.Init(keyGenerationParameters);

			AsymmetricCipherKeyPair subjectKeyPair = keyPairGenerator.GenerateKeyPair();

			certificateGenerator.SetPublicKey(subjectKeyPair.Public);

			Org.BouncyCastle.X509.X509Certificate certificate = certificateGenerator.Generate(subjectKeyPair.Private, random);

			byte[] keyBytes = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(subjectKeyPair.Private).PrivateKey.GetDerEncoded();

			try
			{
				Org.BouncyCastle.Asn1.Asn1Sequence sequence = (Org.BouncyCastle.Asn1.Asn1Sequence)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(keyBytes);

				// An RSAPrivateKey structure per PKCS#1 has nine elements: version, modulus,
				// public and private exponents, two primes, two CRT exponents and the coefficient;
				// any other count is rejected.
				if (sequence.Count != 9)
				{
					throw new Org.BouncyCastle.OpenSsl.PemException(string.Format("{0}.GenerateSelfSignedCertificate(). Malformed sequence in RSA private key. Value: {1}.", typeof(SslHelper).Name, sequence.Count));
				}
				else
				{
					Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure rsaPrivateKeyStructure = new Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure(sequence);

					privateKey = new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(
							rsaPrivateKeyStructure.Modulus,
							rsaPrivateKeyStructure.PublicExponent,
							rsaPrivateKeyStructure.PrivateExponent,
							rsaPrivateKeyStructure.Prime1,
							rsaPrivateKeyStructure.Prime2,
							rsaPrivateKeyStructure.Exponent1,
							rsaPrivateKeyStructure.Exponent2,
							rsaPrivateKeyStructure.Coefficient);

					return certificate;
				}
			}
			finally
			{
				// keyBytes holds the private key in plain DER, so it is cleared whether parsing
				// succeeds or throws.
				Array.Clear(keyBytes, 0, keyBytes.Length);
			}
		}
	}
}
