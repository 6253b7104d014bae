using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace SmartIntego.Tests
{
    /// <summary>
    /// The key exchange with the key tools, against files made as the tools make them.
    /// </summary>
    public class KeyFilesTests : IDisposable
    {
        private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private string File(string name) => Path.Combine(_directory, "Demo-SIWO" + name);

        [Fact]
        public void KeysAreExchangedWithTheKeyTool()
        {
            ProjectContent content = ProjectFileTests.NewContent();

            // the tool's /gp: public key 1
            RSAParameters rkey1 = Encryptor.CreatePrivateRsaKey();
            new XElement("RsaKey1",
                new XElement("Exponent", Convert.ToBase64String(rkey1.Exponent)),
                new XElement("Modulus", Convert.ToBase64String(rkey1.Modulus))).Save(File("PublicKey1.xml"));
            KeyFiles.Import(content, File("PublicKey1.xml"), true);

            // public key 2 for the tool's /gs, which answers with secret key 1
            KeyFiles.Export(content, File("PublicKey2.xml"), true);
            XElement xrkey2 = XElement.Load(File("PublicKey2.xml"));
            var rkey2 = new RSAParameters
            {
                Exponent = Convert.FromBase64String(xrkey2.Element("Exponent").Value),
                Modulus = Convert.FromBase64String(xrkey2.Element("Modulus").Value)
            };
            byte[] skey1 = Encryptor.GenerateRandom(32);
            new XElement("SKey1", Convert.ToBase64String(Encryptor.EncryptWithRsa(rkey2, skey1))).Save(File("SecretKey1.xml"));
            KeyFiles.Import(content, File("SecretKey1.xml"), false);
            Assert.Equal(skey1, content.SKey1);

            // secret key 2, which the tool's /ec decrypts with its private key 1
            KeyFiles.Export(content, File("SecretKey2.xml"), false);
            byte[] skey2 = Encryptor.DecryptWithRsa(rkey1, Convert.FromBase64String(XElement.Load(File("SecretKey2.xml")).Value));
            Assert.Equal(content.SKey2, skey2);
            Assert.True(content.HasAllKeys());

            // a file of another key is refused
            Assert.Throws<XmlException>(() => KeyFiles.Import(content, File("SecretKey1.xml"), true));
        }
    }
}
