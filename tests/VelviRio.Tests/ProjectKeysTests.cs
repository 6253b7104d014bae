/*
 * Checks ProjectKeys after a full exchange with OtherSide. Both sides end with the same keys, a
 * fresh ProjectKeys reloads them from the files at the project prefix, and Clear removes them from
 * memory and disk. A second test shows that a project file opens only with the AES and RSA keys
 * that match the side that saved it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using SmartIntego;
using Xunit;

namespace VelviRio.Tests
{
    public class ProjectKeysTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly OtherSide _other = new OtherSide();

        public ProjectKeysTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private string Prefix => Path.Combine(_directory, "Demo");

        [Fact]
        public void KeyExchangeWithTheOtherSideIsKeptBesideTheProjectUntilCleared()
        {
            var keys = _other.Exchange(Prefix);

            Assert.Equal(_other.SKey1, keys.SKey1);
            Assert.Equal(_other.SKey2, keys.SKey2);
            Assert.Equal(_other.RKey1.Modulus, keys.RKey1.Value.Modulus);
            Assert.Equal(_other.RKey2.Modulus, keys.RKey2.Value.Modulus);

            var loaded = new ProjectKeys();
            loaded.Load(Prefix);
            // Load reads every key back from the files the exchange left at Prefix.
            Assert.True(loaded.HasAllKeys());
            Assert.Equal(keys.SKey1, loaded.SKey1);
            Assert.Equal(keys.SKey2, loaded.SKey2);
            Assert.Equal(keys.RKey1.Value.D, loaded.RKey1.Value.D);
            Assert.Equal(keys.RKey2.Value.Modulus, loaded.RKey2.Value.Modulus);

            keys.Clear(Prefix);
            Assert.False(keys.HasAllKeys() || keys.RKey1 != null || keys.RKey2 != null || keys.SKey1 != null || keys.SKey2 != null);
            // Clear deleted every key file in the folder.
            Assert.Empty(Directory.GetFiles(_directory));
            loaded = new ProjectKeys();
            loaded.Load(Prefix);
            Assert.False(loaded.HasAllKeys() || loaded.RKey1 != null || loaded.RKey2 != null);
        }

        [Fact]
        public void ProjectsOpenOnlyWithTheKeysOfTheSideThatSavedThem()
        {
            var keys = _other.Exchange(Prefix);
            var fileName = Prefix + "-SIVCNConfig.xml";

            // Ours: written with SKey2/RKey1, read by the other side.
            OtherSide.Save(fileName, OtherSide.NewProject(), keys.SKey2, keys.RKey1);
            Assert.Equal("Door 1", OtherSide.Open(fileName, _other.SKey2, _other.RKey1).Areas[0].Locks[0].Name);
            // A wrong AES key, or none at all, makes the file fail to read as XML.
            Assert.Throws<XmlException>(() => OtherSide.Open(fileName, _other.SKey1, _other.RKey1));
            Assert.Throws<XmlException>(() => OtherSide.Open(fileName, null, null));
            // Editing one attribute in the saved text makes the read fail with
            // CryptographicException, even with the right keys.
            File.WriteAllText(fileName, File.ReadAllText(fileName).Replace("Operator=\"Op\"", "Operator=\"Oq\""));
            Assert.Throws<CryptographicException>(() => OtherSide.Open(fileName, _other.SKey2, _other.RKey1));

            // Theirs: written with SKey1/RKey2, read by us.
            OtherSide.Save(fileName, OtherSide.NewProject(), _other.SKey1, _other.RKey2);
            Assert.Equal("Hall", OtherSide.Open(fileName, keys.SKey1, keys.RKey2).Areas[0].Name);
            // Our own public key 1 in place of key 2 is rejected.
            Assert.Throws<CryptographicException>(() => OtherSide.Open(fileName, keys.SKey1, keys.RKey1));
        }
    }
}
