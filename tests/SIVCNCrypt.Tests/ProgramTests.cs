/*
 * Runs the key tool's entry point in-process, captures what it prints, and checks its three jobs
 * against files in a fresh temporary directory. /gp writes public key 1. /gs turns a delivered
 * public key 2 into an RSA-encrypted secret key 1. /ec encrypts a plain card configuration with a
 * secret key 2 that arrives encrypted with public key 1. Each test writes the input files the tool
 * expects and decrypts what the tool writes, and the last test checks the messages for missing
 * inputs and bad options.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SmartIntego;
using Xunit;

namespace SIVCNCrypt.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string ProjectName = "Demo project";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random directory;
        /// the constructor creates it and Dispose removes it with everything in it.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        // The tool joins its (absolute) directory with "\\", as here; MONO_IOMAP=all maps it under Mono.
        private string KeyDirectory => Path.Combine(_directory, "SIWOKeys");

        /// <summary>
        /// Example: KeyFile("SIWOPublicKey1.xml") gives &lt;temp dir&gt;\SIWOKeys\Demo
        /// project-SIWOPublicKey1.xml.
        /// </summary>
        private string KeyFile(string suffix) => KeyDirectory + "\\" + ProjectName + "-" + suffix;

        private string Run(params string[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            // Console.Out is swapped for a StringWriter so that everything the entry point prints
            // is returned; the finally restores it even when the run throws, so later tests do not
            // keep writing into this writer.
            Console.SetOut(output);
            try
            {
                // The argument array is wrapped in an object array so that reflection passes it as
                // the single string[] parameter instead of spreading its items as separate
                // arguments.
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        private static RSAParameters LoadPublicKey(string fileName, string name)
        {
            var xkey = XElement.Load(fileName);
            Assert.Equal(name, xkey.Name.LocalName);
            // Only Exponent and Modulus are read, so the result can encrypt but cannot decrypt.
            return new RSAParameters
            {
                Exponent = Convert.FromBase64String(xkey.Element("Exponent").Value),
                Modulus = Convert.FromBase64String(xkey.Element("Modulus").Value),
            };
        }

        private RSAParameters MakePublicKey2()
        {
            // The full key pair is returned so the test can decrypt what the tool writes, while
            // only its public part goes into the file that /gs reads.
            var rkey2 = Encryptor.CreatePrivateRsaKey();
            new XElement("RsaKey2",
                new XElement("Exponent", Convert.ToBase64String(rkey2.Exponent)),
                new XElement("Modulus", Convert.ToBase64String(rkey2.Modulus))).Save(KeyFile("SIWOPublicKey2.xml"));
            return rkey2;
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string output = Run();

            Assert.Contains("/gp:<project name>", output);
            Assert.Contains("/ec:<project name>", output);
            Assert.False(Directory.Exists(KeyDirectory));
        }

        [Fact]
        public void GeneratePublicKey1WritesLoadablePublicKeyAndProtectedPrivateKey()
        {
            string output = Run("/gp:" + ProjectName, KeyDirectory);

            Assert.Contains("[Done]", output);
            var rkey1 = LoadPublicKey(KeyFile("SIWOPublicKey1.xml"), "RsaKey1");
            // Encryption with the loaded parameters must succeed, which shows the file holds a
            // usable public key; the .dat file is only checked for existence.
            Assert.NotEmpty(Encryptor.EncryptWithRsa(rkey1, new byte[] { 1, 2, 3 }));
            Assert.True(File.Exists(KeyFile("SIWOPublicKey1.dat")));

            // a second run keeps the key
            byte[] first = File.ReadAllBytes(KeyFile("SIWOPublicKey1.xml"));
            // A second /gp on the same project only warns, and the byte comparison shows the key
            // file is left as it was.
            Assert.Contains("[Warning]", Run("/gp:" + ProjectName, KeyDirectory));
            Assert.Equal(first, File.ReadAllBytes(KeyFile("SIWOPublicKey1.xml")));
        }

        [Fact]
        public void GenerateSecretKey1EncryptsFreshKeyWithPublicKey2()
        {
            Run("/gp:" + ProjectName, KeyDirectory);
            // /gp must run before /gs, and public key 2 must already be in place; without either,
            // /gs refuses, as the last test shows.
            var rkey2 = MakePublicKey2();

            string output = Run("/gs:" + ProjectName, KeyDirectory);

            Assert.Contains("[Done]", output);
            var xskey1 = XElement.Load(KeyFile("SIWOSecretKey1.xml"));
            Assert.Equal("SKey1", xskey1.Name.LocalName);
            byte[] skey1 = Encryptor.DecryptWithRsa(rkey2, Convert.FromBase64String(xskey1.Value));
            Assert.Equal(32, skey1.Length);
            Assert.True(File.Exists(KeyFile("SIWOSecretKey1.dat")));
        }

        [Fact]
        public void EncryptCardConfigDecryptsWithSecretKey2()
        {
            Run("/gp:" + ProjectName, KeyDirectory);
            var rkey1 = LoadPublicKey(KeyFile("SIWOPublicKey1.xml"), "RsaKey1");
            byte[] skey2 = Encryptor.GenerateRandom(32);
            // A random secret key 2 is encrypted with public key 1, and /ec must decrypt it before
            // it can encrypt the card configuration.
            new XElement("SKey2", Convert.ToBase64String(Encryptor.EncryptWithRsa(rkey1, skey2)))
                .Save(KeyFile("SIWOSecretKey2.xml"));
            var xplain = new XElement("CardConfig", new XElement("CardType", "DESFire"), new XElement("Uid", "1"));
            xplain.Save(KeyFile("SIWOCardConfig-Plain.xml"));

            string output = Run("/ec:" + ProjectName, KeyDirectory);

            Assert.Contains("[Done]", output);
            var xencrypted = XElement.Load(KeyFile("SIWOCardConfig.xml"));
            Assert.Equal("CardConfig", xencrypted.Name.LocalName);
            // The decrypted bytes must equal the plain element serialized without formatting and
            // encoded as UTF-8.
            byte[] plain = Encryptor.DecryptWithAes(Convert.FromBase64String(xencrypted.Value), skey2);
            Assert.Equal(xplain.ToString(SaveOptions.DisableFormatting), Encoding.UTF8.GetString(plain));
        }

        [Fact]
        public void RefusesWhenInputIsMissingOrOptionIsMalformed()
        {
            // secret key 1 before public key 1
            Assert.Contains("Please use /gp option first", Run("/gs:" + ProjectName, KeyDirectory));

            // public key 2 not yet delivered
            Run("/gp:" + ProjectName, KeyDirectory);
            Assert.Contains("SIWOPublicKey2.xml", Run("/gs:" + ProjectName, KeyDirectory));
            Assert.False(File.Exists(KeyFile("SIWOSecretKey1.xml")));

            // card configuration without its plain input
            Assert.Contains("SIWOCardConfig-Plain.xml' input file is missing", Run("/ec:" + ProjectName, KeyDirectory));

            // malformed and unknown options
            Assert.Contains("Invalid option syntax", Run("/gp", KeyDirectory));
            // A switch with no colon gives a syntax error, while a well-formed but unknown switch
            // gives a different message.
            Assert.Contains("invalid option", Run("/xx:" + ProjectName, KeyDirectory));
        }
    }
}
