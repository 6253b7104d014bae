/*
 * Checks the saved project in four ways. A new project from ProjectService is packed into an .ikp
 * file and opened again with the right password and with a wrong one. Its area configuration is
 * exported and read back with the matching key pair. Its content is serialized with a password and
 * read back, which checks conversion on read and refusal of bad files. NewContent builds content
 * that passes Validate, and the last test breaks it one rule at a time; KeyFilesTests and
 * ViewModelRuleTests reuse it as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using VelviRio;
using Xunit;

namespace SmartIntego.Tests
{
    /// <summary>
    /// The project file: the .ikp package and the Config.dat it holds.
    /// </summary>
    public class ProjectFileTests : IDisposable
    {
        /// <summary>
        /// Each test instance has its own random directory, and NewDirectory makes subdirectories
        /// under it so that each unpack starts in an empty folder.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProjectFileTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private string NewDirectory(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_directory, name)).FullName;
        }

        /// <summary>
        /// A content as ProjectService.Create makes it, with one CEN node and lock.
        /// </summary>
        internal static ProjectContent NewContent()
        {
            // These values pass Validate; the rule test changes one field at a time, for example
            // Sid to 127 or Spwd to 8 bytes, and expects a refusal.
            var content = new ProjectContent
            {
                Id = Guid.NewGuid().ToByteArray(),
                Sid = 200,
                SidExt = 12345,
                NetId = 1,
                Spwd = Encryptor.GenerateRandom(16),
            };
            content.CardCfgs.Add(new CardCfg { Id = 1, Name = "Card 1" });
            content.CardCfgs2.Add(new CardCfg2 { Id = 1, Name = "Card 1" });
            var lockNode = new LockNode
            {
                Id = 1, SegAddrSlave = 1, InstAddrSlave = 2, Mask = 3, NetId = 1, InstAddr = 4, Freq = 868,
                Name = "Door", ChipId = "CHIP-L1", SwVersion = "01.02", FwVersion = "03.04",
            };
            // Lock id 300 is the value the conversion test later expects to find in the rebuilt
            // lock sector.
            lockNode.Lock.Id = 300;
            var cenNode = new CenNode { Id = 1, Name = "Gateway", ChipId = "CHIP-C1", IsGateway = true, NetId = 1 };
            cenNode.LockNodes.Add(lockNode);
            content.CenNodes.Add(cenNode);
            return content;
        }

        [Fact]
        public void NewProjectIsSavedAndOpensWithItsPasswordOnly()
        {
            var service = new ProjectService();
            Project project = service.Create("Demo", Utilities.ConvertToSecureString("password1"), Encryptor.GenerateRandom(16), null);
            project.Content.Validate();
            string tempDirectory = project.TempDirectory;
            // The hint, header and dump files are placed in the project's temporary directory
            // before packing; after unpacking, the header comes back but the dump does not.
            File.WriteAllText(Path.Combine(tempDirectory, Names.ProjectFileText), "my hint");
            File.WriteAllText(Path.Combine(tempDirectory, Names.WnmDaiFileName), "header");
            File.WriteAllText(Path.Combine(tempDirectory, Names.ProjectFileDump), "dump");
            string file = Path.Combine(_directory, "Demo.ikp");

            ProjectPackager.Pack(file, tempDirectory, project.Content, project.Pwd);
            // Close must remove the temporary directory, which the next assert checks.
            service.Close(project);
            Assert.False(Directory.Exists(tempDirectory));

            string openDirectory = NewDirectory("open");
            // Each unpack goes into its own fresh directory; with the same password it returns
            // content with the same Id and Sid.
            ProjectContent opened = ProjectPackager.Unpack(file, openDirectory, Utilities.ConvertToSecureString("password1"));
            Assert.Equal(project.Content.Id, opened.Id);
            Assert.Equal(project.Content.Sid, opened.Sid);
            Assert.Equal("header", File.ReadAllText(Path.Combine(openDirectory, Names.WnmDaiFileName)));
            Assert.False(File.Exists(Path.Combine(openDirectory, Names.ProjectFileDump)));

            // a wrong password fails after the hint has been extracted
            string wrongDirectory = NewDirectory("wrong");
            Assert.ThrowsAny<Exception>(() => ProjectPackager.Unpack(file, wrongDirectory, Utilities.ConvertToSecureString("password2")));
            Assert.Equal("my hint", File.ReadAllText(Path.Combine(wrongDirectory, Names.ProjectFileText)));
        }

        [Fact]
        public void AreaConfigurationIsExportedForTheAreaTool()
        {
            var service = new ProjectService();
            Project project = service.Create("Demo", Utilities.ConvertToSecureString("password1"), Encryptor.GenerateRandom(16), null);
            ProjectContent content = project.Content;
            RSAParameters rkey2 = Encryptor.CreatePrivateRsaKey();
            RSAParameters rkey1 = Encryptor.CreatePrivateRsaKey();
            // All four keys are set before export, because the reader later needs secret key 1 and
            // the public half of RSA key 2.
            content.RKey2 = rkey2;
            content.RKey1 = rkey1;
            content.SKey1 = Encryptor.GenerateRandom(32);
            content.SKey2 = Encryptor.GenerateRandom(32);
            content.AreaConfig2.Areas.Add(new AreaItem2 { AreaId = 1, Name = "Hall", TimeZone = "UTC" });
            string file = Path.Combine(_directory, "Demo-SIVCNConfig.xml");

            service.ExportAreaConfig2(project, file);
            service.Close(project);

            // the area tool opens it with its secret key 1 and public key 2, not with the other pair
            using (var stream = File.OpenRead(file))
            {
                // Only Exponent and Modulus are passed, so the reader works with the public half
                // alone; the exported file carries ExportId 1.
                AreaConfig2 read = AreaConfig2Serializer.Deserialize(stream, content.SKey1, new RSAParameters { Exponent = rkey2.Exponent, Modulus = rkey2.Modulus });
                Assert.Equal("Hall", read.Areas[0].Name);
                Assert.Equal(1, read.ExportId);
            }
            using (var stream = File.OpenRead(file))
            {
                // The test does not fix the exception type, only that the mismatched pair fails.
                Assert.ThrowsAny<Exception>(() => AreaConfig2Serializer.Deserialize(stream, content.SKey2, new RSAParameters { Exponent = rkey1.Exponent, Modulus = rkey1.Modulus }));
            }
        }

        [Fact]
        public void ConfigDataIsConvertedWhenReadAndRefusedWhenNewer()
        {
            ProjectContent content = NewContent();
            // Three fields are set to values the reader must replace: CouplingTime 40 reads back
            // as 5, the null LockSectors is rebuilt to hold lock 300, and the empty CardCfgs2 gets
            // a configuration with Id 1.
            content.CouplingTime = 40;
            content.LockSectors = null;
            content.CardCfgs2 = new List<CardCfg2>();
            var pwd = Utilities.ConvertToSecureString("password1");
            var stream = new MemoryStream();

            ProjectSerializer.Serialize(stream, content, pwd);
            // The read reports CurrentVersion 3, and the lock's ScandFiremodeTime reads as 120.
            ProjectContent read = ProjectSerializer.Deserialize(new MemoryStream(stream.ToArray()), pwd);

            Assert.Equal(3, read.CurrentVersion);
            Assert.Equal(5, read.CouplingTime);
            Assert.Equal(new List<int> { 300 }, read.LockSectors[0].Locks);
            Assert.Equal(120, read.CenNodes[0].LockNodes[0].Lock.ScandFiremodeTime);
            Assert.Equal(1, read.CardCfgs2[0].Id);

            // a file of a later version is refused
            var newer = new MemoryStream();
            var plain = new MemoryStream(new byte[] { 115, 0, 4, 0 });
            // The bytes are encrypted with the same password, so decryption succeeds and the
            // refusal has to come from the content itself.
            Encryptor.EncryptWithAes(plain, newer, "password1");
            Assert.Throws<InvalidDataException>(() => ProjectSerializer.Deserialize(new MemoryStream(newer.ToArray()), pwd));

            // a file that holds a type of no project is refused before it is made
            var foreign = new MemoryStream();
            foreign.Write(new byte[] { 115, 0, 3, 0 }, 0, 4);
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(foreign, new System.Collections.ArrayList());
            // The four bytes go in raw ahead of the formatted ArrayList, and Position is reset to
            // 0 afterwards so the stream is read from its first byte.
            foreign.Position = 0;
            var other = new MemoryStream();
            Encryptor.EncryptWithAes(foreign, other, "password1");
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => ProjectSerializer.Deserialize(new MemoryStream(other.ToArray()), pwd));
        }

        [Fact]
        public void ContentRulesRejectWhatCannotBeSaved()
        {
            ProjectContent content = NewContent();
            content.Validate();

            var sb = new System.Text.StringBuilder();
            // Dump writes each value under its path from the given prefix and must leave out the
            // system password; the test checks that its hex form is absent.
            content.Dump("Project.Content", sb);
            Assert.Contains("Project.Content.CenNodes[0].LockNodes[0].Lock=", sb.ToString());
            Assert.DoesNotContain(Utilities.ConvertToHexString(content.Spwd), sb.ToString());

            var cases = new List<Action<ProjectContent>>
            {
                x => x.Sid = 127,
                x => x.Spwd = new byte[8],
                x => x.CenNodes[0].ChipId = null,
                x => x.CenNodes[0].LockNodes[0].Freq = 0,
                x => x.CenNodes[0].LockNodes[0].Lock.Id = 65409,
                x => x.CardCfgs[0].ReturnTimeout = 5,
                x => x.CardCfgs2[0].Name = "",
            };
            // Each case breaks a fresh content, so only one rule is broken at a time and each rule
            // alone must raise InvalidOperationException.
            foreach (Action<ProjectContent> breakIt in cases)
            {
                ProjectContent broken = NewContent();
                breakIt(broken);
                Assert.Throws<InvalidOperationException>(() => broken.Validate());
            }
        }
    }
}
