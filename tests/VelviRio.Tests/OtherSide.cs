/*
 * Acts as the other party of the key exchange and supplies a small project with two locks.
 * AnswerPublicKey1 reads the program's public key 1 file and writes public key 2 and the encrypted
 * secret key 2. Exchange runs the program's ProjectKeys through every step around that answer.
 * Save and Open move a project to and from a file through AreaConfig2Serializer, using whatever
 * AES and signing key a test passes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using SmartIntego;
using VelviRio.Properties;

namespace VelviRio.Tests
{
    /// <summary>
    /// SmartIntego's side of the key exchange, made with the project's own Encryptor, and a small
    /// project to exchange.
    /// </summary>
    internal sealed class OtherSide
    {
        /// <summary>
        /// A new RSA key pair for each instance; only its public part leaves in the answer file,
        /// and its private part decrypts secret key 1.
        /// </summary>
        public readonly RSAParameters RKey2 = Encryptor.CreatePrivateRsaKey();
        public readonly byte[] SKey2 = Encryptor.GenerateRandom(32);
        /// <summary>
        /// Filled by AnswerPublicKey1 and Exchange, and unset until then.
        /// </summary>
        public RSAParameters RKey1;
        public byte[] SKey1;

        public static AreaConfig2 NewProject()
        {
            var area = new AreaItem2 { AreaId = 1, Name = "Hall", TimeZone = "UTC", Groups = { new GroupItem2 { GroupId = 1, Name = "Staff" } } };
            area.Locks.Add(new LockItem2 { LockId = 1, Name = "Door 1", DoorCode = "D1" });
            // Door 2's code is the item text for (2, 1), which the view tests treat as already
            // taken.
            area.Locks.Add(new LockItem2 { LockId = 2, Name = "Door 2", DoorCode = string.Format(Resources.LockDoorCodeItem, 2, 1) });
            return new AreaConfig2 { Operator = "Op", Areas = { area } };
        }

        public static void Save(string fileName, AreaConfig2 project, byte[] aesKey, RSAParameters? signKey)
        {
            using (var stream = File.Create(fileName))
                AreaConfig2Serializer.Serialize(stream, project, aesKey, signKey);
        }

        public static AreaConfig2 Open(string fileName, byte[] aesKey, RSAParameters? signKey)
        {
            using (var stream = File.OpenRead(fileName))
                return AreaConfig2Serializer.Deserialize(stream, aesKey, signKey);
        }

        /// <summary>Reads our public key 1 and answers with its public key 2 and secret key 2.</summary>
        public void AnswerPublicKey1(string prefix, string answerPrefix)
        {
            var rkey1 = XElement.Load(prefix + "-SIVCNPublicKey1.xml");
            if (rkey1.Name != "RsaKey1")
                throw new System.Xml.XmlException("The 'RsaKey1' element expected.");
            RKey1 = new RSAParameters { Exponent = Convert.FromBase64String(rkey1.Element("Exponent").Value), Modulus = Convert.FromBase64String(rkey1.Element("Modulus").Value) };
            // Only the exponent and modulus of key 2 are written, as Base64, under the root
            // RsaKey2.
            new XElement("RsaKey2",
                new XElement("Exponent", Convert.ToBase64String(RKey2.Exponent)),
                new XElement("Modulus", Convert.ToBase64String(RKey2.Modulus))).Save(answerPrefix + "-SIVCNPublicKey2.xml");
            // Secret key 2 goes out encrypted with the program's public key 1.
            new XElement("SKey2", Convert.ToBase64String(Encryptor.EncryptWithRsa(RKey1, SKey2))).Save(answerPrefix + "-SIVCNSecretKey2.xml");
        }

        /// <summary>The whole exchange in the program's order: save key 1, load key 2 for each key.</summary>
        public ProjectKeys Exchange(string prefix)
        {
            var keys = new ProjectKeys();
            keys.GeneratePublicKey1(prefix);
            AnswerPublicKey1(prefix, prefix);
            // The steps run in the program's order; secret key 1 is read after GenerateSecretKey1
            // writes it and is decrypted with the private key 2.
            keys.LoadPublicKey2(prefix);
            keys.GenerateSecretKey1(prefix);
            var skey1 = XElement.Load(prefix + "-SIVCNSecretKey1.xml");
            if (skey1.Name != "SKey1")
                throw new InvalidDataException(skey1.Name.ToString());
            SKey1 = Encryptor.DecryptWithRsa(RKey2, Convert.FromBase64String(skey1.Value));
            keys.LoadSecretKey2(prefix);
            return keys;
        }
    }
}
