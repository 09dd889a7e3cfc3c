/*
 * Subclasses EncryptedXml to change how the symmetric key for an encrypted XML element is found;
 * the constructors only forward to the base ones.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Policy;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    internal class OwnEncryptedXml : EncryptedXml
    {
        public OwnEncryptedXml()
            : base()
        {
        }

        public OwnEncryptedXml(System.Xml.XmlDocument document)
            : base(document)
        {
        }

        public OwnEncryptedXml(System.Xml.XmlDocument document, Evidence evidence)
            : base(document, evidence)
        {
        }

        /// <summary>
        /// Takes the first KeyInfoEncryptedKey clause in the KeyInfo, decrypts that key through the
        /// base DecryptEncryptedKey, and wraps the bytes in a Rijndael instance whatever
        /// symmetricAlgorithmUri says. Returns null when there is no KeyInfo or no encrypted-key
        /// clause, and throws when the key cannot be decrypted.
        /// </summary>
        public override SymmetricAlgorithm GetDecryptionKey(EncryptedData encryptedData, string symmetricAlgorithmUri)
        {
            // same as the base implementation, but without checking issuer 

            if (encryptedData == null)
                throw new ArgumentNullException("encryptedData");

            if (encryptedData.KeyInfo == null)
                return null;

            IEnumerator keyInfoEnum = encryptedData.KeyInfo.GetEnumerator();
            EncryptedKey ek = null;

            while (keyInfoEnum.MoveNext())
            {
                KeyInfoEncryptedKey kiEncKey = keyInfoEnum.Current as KeyInfoEncryptedKey;
                if (kiEncKey != null)
                {
                    ek = kiEncKey.EncryptedKey;
                    break;
                }
            }
            if (ek != null)
            {
                byte[] key = DecryptEncryptedKey(ek);
                if (key == null)
                    throw new CryptographicException("Decryption key is missing.");
                RijndaelManaged rijndaelKey = new RijndaelManaged();
                // The key length sets the key size, so 16, 24 or 32 bytes give a 128-, 192- or
                // 256-bit key.
                rijndaelKey.Key = key;
                return rijndaelKey;
            }

            return null;
        }
    }
}
