using System;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace SmartIntego
{
    /// <summary>
    /// The key exchange with the key tools, through the files they write and read (the formats of
    /// the SIVCNCrypt tool): key 1 comes from the tool, key 2 is made here.
    /// </summary>
    internal static class KeyFiles
    {
        /// <summary>
        /// Reads public key 1 ("&lt;RsaKey1&gt;" with Exponent and Modulus) or secret key 1 ("&lt;SKey1&gt;",
        /// encrypted with public key 2, decrypted here with the private key 2).
        /// </summary>
        internal static void Import(ProjectContent content, string fileName, bool isPublicKey)
        {
            XElement key = XElement.Load(fileName);
            if (isPublicKey)
            {
                content.RKey1 = new RSAParameters
                {
                    Exponent = Convert.FromBase64String(GetValue(key, "RsaKey1", "Exponent")),
                    Modulus = Convert.FromBase64String(GetValue(key, "RsaKey1", "Modulus"))
                };
            }
            else
            {
                content.SKey1 = Encryptor.DecryptWithRsa(content.RKey2.Value, Convert.FromBase64String(GetValue(key, "SKey1", null)));
            }
        }

        /// <summary>
        /// Makes key 2 and writes public key 2 (the public half of a new RSA key) or secret key 2
        /// (32 random bytes encrypted with public key 1).
        /// </summary>
        internal static void Export(ProjectContent content, string fileName, bool isPublicKey)
        {
            if (isPublicKey)
            {
                RSAParameters rkey2 = Encryptor.CreatePrivateRsaKey();
                new XElement("RsaKey2",
                    new XElement("Exponent", Convert.ToBase64String(rkey2.Exponent)),
                    new XElement("Modulus", Convert.ToBase64String(rkey2.Modulus))).Save(fileName);
                content.RKey2 = rkey2;
            }
            else
            {
                byte[] skey2 = Encryptor.GenerateRandom(32);
                new XElement("SKey2", Convert.ToBase64String(Encryptor.EncryptWithRsa(content.RKey1.Value, skey2))).Save(fileName);
                content.SKey2 = skey2;
            }
        }

        private static string GetValue(XElement key, string name, string child)
        {
            if (key.Name != name)
                throw new XmlException(string.Format("The '{0}' element expected.", name));

            XElement element = child != null ? key.Element(child) : key;
            if (element == null)
                throw new XmlException(string.Format("The '{0}' element expected.", child));

            return element.Value;
        }
    }
}
