namespace SmartIntego
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// The keys of a project, exchanged through files named after it (prefix = directory\name).
    /// Key 1 is made here: RKey1 is a private RSA key whose public half goes to
    /// -SIVCNPublicKey1.xml, SKey1 a secret written RSA-encrypted with RKey2 to -SIVCNSecretKey1.xml;
    /// both are kept protected for the current user in the .dat files beside them. Key 2 comes from
    /// SmartIntego: RKey2 is read from -SIVCNPublicKey2.xml, SKey2 from -SIVCNSecretKey2.xml,
    /// decrypted with RKey1. Projects are read with SKey1/RKey2 and written with SKey2/RKey1.
    /// </summary>
    public sealed class ProjectKeys
    {
        private static readonly byte[] _entropy = { 0, 0, 0, 0, 0, 0, 0 };

        public byte[] SKey1 { get; private set; }

        public byte[] SKey2 { get; private set; }

        public RSAParameters? RKey1 { get; private set; }

        public RSAParameters? RKey2 { get; private set; }

        public bool HasAllKeys() => SKey1 != null && SKey2 != null && RKey1 != null && RKey2 != null;

        /// <summary>
        /// Loads the key files that exist; a key whose file is missing stays null.
        /// </summary>
        public void Load(string prefix)
        {
            if (File.Exists(prefix + "-SIVCNPublicKey1.dat"))
                RKey1 = LoadRKey(new MemoryStream(Unprotect(prefix + "-SIVCNPublicKey1.dat")), "RsaKey", false);
            if (File.Exists(prefix + "-SIVCNSecretKey1.dat"))
                SKey1 = LoadSKey(new MemoryStream(Unprotect(prefix + "-SIVCNSecretKey1.dat")), "SKey");
            if (File.Exists(prefix + "-SIVCNPublicKey2.xml"))
                LoadPublicKey2(prefix);
            if (RKey1 != null && File.Exists(prefix + "-SIVCNSecretKey2.xml"))
                LoadSecretKey2(prefix);
        }

        public void LoadPublicKey2(string prefix)
        {
            using (var stream = File.OpenRead(prefix + "-SIVCNPublicKey2.xml"))
                RKey2 = LoadRKey(stream, "RsaKey2", true);
        }

        public void LoadSecretKey2(string prefix)
        {
            using (var stream = File.OpenRead(prefix + "-SIVCNSecretKey2.xml"))
                SKey2 = Encryptor.DecryptWithRsa(RKey1.Value, LoadSKey(stream, "SKey2"));
        }

        public void GeneratePublicKey1(string prefix)
        {
            var rkey1 = Encryptor.CreatePrivateRsaKey();
            SaveRKey("RsaKey1", rkey1, true).Save(prefix + "-SIVCNPublicKey1.xml");
            Protect(prefix + "-SIVCNPublicKey1.dat", SaveRKey("RsaKey", rkey1, false));
            RKey1 = rkey1;
        }

        public void GenerateSecretKey1(string prefix)
        {
            var skey1 = Encryptor.GenerateRandom(32);
            new XElement("SKey1", Convert.ToBase64String(Encryptor.EncryptWithRsa(RKey2.Value, skey1))).Save(prefix + "-SIVCNSecretKey1.xml");
            Protect(prefix + "-SIVCNSecretKey1.dat", new XElement("SKey", Convert.ToBase64String(skey1)));
            SKey1 = skey1;
        }

        /// <summary>
        /// Forgets all keys and deletes their files, so the exchange starts again.
        /// </summary>
        public void Clear(string prefix)
        {
            foreach (var suffix in new[] { "PublicKey1.xml", "PublicKey1.dat", "SecretKey1.xml", "SecretKey1.dat", "PublicKey2.xml", "SecretKey2.xml" })
                File.Delete(prefix + "-SIVCN" + suffix);
            SKey1 = SKey2 = null;
            RKey1 = RKey2 = null;
        }

        private static void Protect(string fileName, XElement key)
        {
            using (var stream = new MemoryStream())
            {
                key.Save(stream);
                File.WriteAllBytes(fileName, ProtectedData.Protect(stream.ToArray(), _entropy, DataProtectionScope.CurrentUser));
            }
        }

        private static byte[] Unprotect(string fileName) => ProtectedData.Unprotect(File.ReadAllBytes(fileName), _entropy, DataProtectionScope.CurrentUser);

        private static XElement Element(XElement parent, string name) => parent.Element(name) ?? throw new XmlException($"The '{name}' element expected.");

        private static XElement Load(Stream stream, string name)
        {
            var element = XElement.Load(stream);
            if (element.Name != name)
                throw new XmlException($"The '{name}' element expected.");
            return element;
        }

        private static byte[] LoadSKey(Stream stream, string name) => Convert.FromBase64String(Load(stream, name).Value);

        private static RSAParameters LoadRKey(Stream stream, string name, bool rsaPublic)
        {
            var element = Load(stream, name);
            Func<string, byte[]> value = x => Convert.FromBase64String(Element(element, x).Value);
            var key = new RSAParameters { Exponent = value("Exponent"), Modulus = value("Modulus") };
            if (!rsaPublic)
            {
                key.D = value("D");
                key.DP = value("DP");
                key.DQ = value("DQ");
                key.InverseQ = value("InverseQ");
                key.P = value("P");
                key.Q = value("Q");
            }
            return key;
        }

        private static XElement SaveRKey(string name, RSAParameters key, bool rsaPublic)
        {
            Func<string, byte[], XElement> value = (x, y) => new XElement(x, Convert.ToBase64String(y));
            return rsaPublic
                ? new XElement(name, value("Exponent", key.Exponent), value("Modulus", key.Modulus))
                : new XElement(name, value("D", key.D), value("DP", key.DP), value("DQ", key.DQ), value("Exponent", key.Exponent),
                    value("InverseQ", key.InverseQ), value("Modulus", key.Modulus), value("P", key.P), value("Q", key.Q));
        }
    }
}
