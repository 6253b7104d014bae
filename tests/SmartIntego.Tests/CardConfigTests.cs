/*
 * Round-trips an online and an offline card configuration through their serializers, once as plain
 * files and once with a 32-byte key. It also checks that each of these reads fails with
 * XmlException: an encrypted file read without a key, an encrypted file read with a wrong key, and
 * an offline file read by the online reader.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace SmartIntego.Tests
{
    /// <summary>
    /// The card configuration files: plain, or encrypted with a secret key as the key tool's /ec writes them.
    /// </summary>
    public class CardConfigTests
    {
        /// <summary>
        /// One random key is made for the test class and shared by both tests.
        /// </summary>
        private static readonly byte[] Key = Encryptor.GenerateRandom(32);

        [Fact]
        public void OnlineCardConfigReadsBackPlainAndEncrypted()
        {
            // a short UID setup left over from the unique ID type is not written
            var source = new CardCfg { Id = 1, Name = "Card 1", ReturnTimeout = 60, IsUniqueId = false, UidIdx = 0, ShortUidSetup = new CardCfgSetup() };
            source.Setups.Add(new CardCfgSetup { Id = 1, Name = "Setup 1", OffsetLocal = 2, LengthLocal = 4, OffsetRemote = 6, LengthRemote = 8 });
            source.Params.Add(new CardCfgParam { Name = "CardType_1", Value = "MIFARE" });

            // A null key means a plain file; both forms must pass the same checks.
            foreach (byte[] key in new[] { null, Key })
            {
                var stream = new MemoryStream();
                CardConfigSerializer.Serialize(stream, source, key);
                // The read uses a new stream over the written bytes, so it starts at position 0
                // without rewinding the first stream.
                CardCfg read = CardConfigSerializer.Deserialize(new MemoryStream(stream.ToArray()), key);

                Assert.Equal(60, read.ReturnTimeout);
                Assert.Equal(6, read.Setups[0].OffsetRemote);
                Assert.Equal("MIFARE", read.Params[0].Value);
            }

            var encrypted = new MemoryStream();
            CardConfigSerializer.Serialize(encrypted, source, Key);
            Assert.Throws<XmlException>(() => CardConfigSerializer.Deserialize(new MemoryStream(encrypted.ToArray()), null));
            // A different random key also ends in an XmlException rather than a cryptographic one,
            // so a wrong key shows up as unreadable XML.
            Assert.Throws<XmlException>(() => CardConfigSerializer.Deserialize(new MemoryStream(encrypted.ToArray()), Encryptor.GenerateRandom(32)));

            // an offline card configuration is not an online one
            var offline = new MemoryStream();
            CardConfig2Serializer.Serialize(offline, new CardCfg2 { Id = 1, Name = "Card 1", Type = 3 }, null);
            Assert.Throws<XmlException>(() => CardConfigSerializer.Deserialize(new MemoryStream(offline.ToArray()), null));
        }

        [Fact]
        public void OfflineCardConfigReadsBackPlainAndEncrypted()
        {
            var source = new CardCfg2 { Id = 2, Name = "Card 2", Type = CardCfg2.CardCfgType.DESFire };
            source.Params.Add(new CardCfgParam { Name = "AppId", Value = "F51230" });

            foreach (byte[] key in new[] { null, Key })
            {
                var stream = new MemoryStream();
                CardConfig2Serializer.Serialize(stream, source, key);
                CardCfg2 read = CardConfig2Serializer.Deserialize(new MemoryStream(stream.ToArray()), key);

                Assert.Equal(CardCfg2.CardCfgType.DESFire, read.Type);
                Assert.Equal("F51230", read.Params[0].Value);
            }

            var encrypted = new MemoryStream();
            CardConfig2Serializer.Serialize(encrypted, source, Key);
            // For the offline form, only the read without a key is checked.
            Assert.Throws<XmlException>(() => CardConfig2Serializer.Deserialize(new MemoryStream(encrypted.ToArray()), null));
        }
    }
}
