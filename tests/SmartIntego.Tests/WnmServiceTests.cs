/*
 * Tests the WaveNet manager job on its files. One test feeds a manager CSV through the private
 * load, merge and id steps in the order the job runs them. The other exports device address info
 * from a project and an existing address file. The private steps are reached by reflection through
 * Call, and each test owns a fresh temp folder that Dispose removes with all its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using Resources = SmartIntego.Properties.Resources;

namespace SmartIntego.Tests
{
    /// <summary>
    /// What the WaveNet manager job does with the manager's files (the launch itself needs the main window).
    /// </summary>
    public class WnmServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder under
        /// the system temp path.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly WnmService _service = new WnmService();

        public WnmServiceTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Runs a non-public instance method of the service by name; rethrowing the inner exception
        /// lets a test see the method's own exception instead of the reflection wrapper.
        /// </summary>
        private void Call(string method, params object[] args)
        {
            try
            {
                typeof(WnmService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void ManagerOutputIsMergedIntoTheProject()
        {
            ProjectContent project = ProjectFileTests.NewContent();
            project.LockSectors.Add(new LockSector { Id = 1, Name = "Sector 1", Locks = { 300 } });
            string csv = Path.Combine(_directory, "wntop.csv");
            File.WriteAllLines(csv, new[]
            {
                "0x0001;0x0002;0x0010;0x0000;0x0003;0x0001;0x0004;C;Gateway 2;CHIP-C1;1;0;0;A1;868;0;01.00;02.00",
                "0x0010;0x0005;;;0x0003;0x0001;0x0004;L;Lock 2;CHIP-L2;2;0;0;A2;868;1;01.05;02.10",
                "0x0010;0x0006;;;0x0003;0x0001;0x0004;L;Lock 3;CHIP-L3;2;0;0;A3;868;4;01.05;02.10",
            });
            var right = new ProjectContent();
            var deletedCenNodes = new List<CenNode>();
            var deletedLockNodes = new List<LockNode>();
            var statuses = new List<Tuple<CenNode, LockNode, string>>();

            // LoadLockNodes fills right from the CSV, MergeLockNodes compares it with project and
            // records one status per change, and GenerateIds runs last so the added lock node gets
            // its ids.
            Call("LoadLockNodes", right, deletedCenNodes, deletedLockNodes, csv);
            Call("MergeLockNodes", project, right, deletedCenNodes, deletedLockNodes, statuses);
            Call("GenerateIds", project);

            // Of the two lock rows, only CHIP-L2 stays under the gateway; CHIP-L3 is expected
            // among the deleted lock nodes.
            Assert.Equal("CHIP-L3", deletedLockNodes.Single().ChipId);
            Assert.Equal(new[] { Resources.RemovedLockNode, Resources.ChangedGatewayNode, Resources.AddedLockNode }, statuses.Select(x => x.Item3));
            CenNode gateway = project.CenNodes.Single();
            Assert.Equal("Gateway 2", gateway.Name);
            LockNode added = gateway.LockNodes.Single();
            Assert.Equal("CHIP-L2", added.ChipId);
            Assert.NotEqual(0, added.Id);
            Assert.InRange(added.Lock.Id, Lock.LidMin, Lock.LidMax);
            // The expected version has the bytes 02, 0A, 01, 05, which are the numbers 02.10 and
            // 01.05 from the row's last two columns, in that order.
            Assert.Equal(0x020A0105, added.Version);
            // The sector's lock 300 is expected to be dropped by the merge.
            Assert.Empty(project.LockSectors.Single().Locks);

            // a lock that moves from a removed central node keeps its lock settings
            project = ProjectFileTests.NewContent();
            // This lock's chip CHIP-L2 is in the CSV, but there it sits under the gateway CHIP-C1
            // instead of this router.
            var router = new CenNode { Id = 2, Name = "Router", ChipId = "CHIP-C2", NetId = 1 };
            router.LockNodes.Add(new LockNode { Id = 2, Name = "Door 2", ChipId = "CHIP-L2" });
            router.LockNodes[0].Lock.Id = 301;
            project.CenNodes.Add(router);
            right = new ProjectContent();
            Call("LoadLockNodes", right, new List<CenNode>(), new List<LockNode>(), csv);
            Call("MergeLockNodes", project, right, new List<CenNode>(), new List<LockNode>(), statuses);
            Assert.Equal(301, project.CenNodes.Single().LockNodes.Single().Lock.Id);
        }

        [Fact]
        public void DeviceAddressInfoIsExportedWithTheLockData()
        {
            // Utilities.FormatPath drops "/", so the temp folder is given as a name in the current folder.
            string tempDirectory = Directory.CreateDirectory(Path.GetRandomFileName()).Name;
            var project = new Project("Demo", Utilities.ConvertToSecureString("password1"), _directory, tempDirectory)
            {
                Content = ProjectFileTests.NewContent()
            };
            LockNode lockNode = project.Content.CenNodes[0].LockNodes[0];
            lockNode.Lock.Phi = 1234;
            lockNode.Lock.VersionChrs = new[] { "3", "0", "7" };
            project.Content.CenNodes[0].SwVersion = "05.06";
            project.Content.CenNodes[0].FwVersion = "07.08";
            File.WriteAllLines(Path.Combine(tempDirectory, Names.WnmDaiFileName), new[]
            {
                "h0;h1;h2;h3;h4;h5;h6",
                "x;0x10;x;x;CHIP-L1;old name;keep",
                "x;0x20;x;x;CHIP-C1;gateway;keep",
            });
            string file = Path.Combine(_directory, "out.csv");

            // The address file written into the project's temp folder feeds the export, and the
            // test expects a return value of 1.
            Assert.Equal(1, _service.ExportDai(project, file));

            string[][] rows = File.ReadAllLines(file).Select(x => x.Split(';')).ToArray();
            // Every output row, header included, has 41 columns, far more than the seven of the
            // address file.
            Assert.All(rows, x => Assert.Equal(41, x.Length));
            Assert.Equal("phi", rows[0][6]);
            // Column 5 no longer holds the file's old name, and column 6 holds the lock's Phi.
            Assert.Equal(new[] { "Door", "1234" }, rows[1].Skip(5).Take(2));
            Assert.Equal("0x00000010,0,0x00000011", rows[1][16]);
            // The seventh column of the address file, "keep", comes through at column 38.
            Assert.Equal("keep", rows[1][38]);
            // The gateway row carries the SwVersion and FwVersion set above.
            Assert.Equal("SW=05.06 TM=07.08", rows[2][9]);
            Directory.Delete(tempDirectory, true);
        }
    }
}
