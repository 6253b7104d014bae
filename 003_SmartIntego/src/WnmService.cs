/*
 * Runs an external manager executable against a project's working directory and merges what it
 * writes back into the project model. LaunchWnm patches the tool's input file, runs the tool as a
 * dialog of the main window and checks whether the output changed. If it did, the output is copied
 * over the input and pruned for the next run. After a successful run the output is parsed into a
 * fresh model and merged into the project by chip id, and the changes are collected in
 * mergeStatuses. Ids, version values and device addresses are then filled in, and ExportDai widens
 * the device address file into a per-lock settings export.
 */
namespace SmartIntego
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Xml.Linq;

    /// <summary>
    ///   Service for launching WNMgr.
    /// </summary>
    [DebuggerStepThrough]
    public sealed class WnmService : ServiceBase
    {
        /// <summary>
        ///   Determines whether DeviceAddressInfo.csv file exists in the temporary directory of the project.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <returns><b>true</b> if DeviceAddressInfo.csv file exists in the temporary directory; otherwise, <b>false</b>.</returns>
        public bool IsWnmDaiFileExist(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            // Checks the fixed name DeviceAddressInfo.csv in the project's temp directory, the
            // same path LoadDai reads and ExportDai requires. ExportDai reads it with
            // File.ReadAllLines, which throws FileNotFoundException when the file is absent, so
            // callers can check here first.
            return File.Exists(Utilities.FormatPath(project.TempDirectory, "DeviceAddressInfo.csv"));
        }

        /// <summary>
        ///   Gets the WNM DAI CSV files filter for <see cref="Microsoft.Win32.OpenFileDialog" /> or <see
        ///    cref="Microsoft.Win32.SaveFileDialog" />.
        /// </summary>
        /// <returns>
        ///   Generated file filter.
        /// </returns>
        public string GetWnmDaiExtFilter()
        {
            // The resource text is a format pattern whose placeholder receives ".csv", giving the
            // filter string for the open and save dialogs.
            return string.Format(Properties.Resources.CsvFiles, ".csv");
        }

        /// <summary>
        ///   Launches WNM application with specified arguments.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="project" /> is <see langword="null" />.
        ///   <para>- or -</para>
        ///   <paramref name="workingDirectory" /> is <see langword="null" />.
        /// </exception>
        public void LaunchWnm(Project project, string workingDirectory, List<Tuple<CenNode, LockNode, string>> mergeStatuses)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            // An empty directory is rejected just like null and is still reported as
            // ArgumentNullException, because every input, output and working path below is built
            // from it.
            if (string.IsNullOrEmpty(workingDirectory))
            {
                throw new ArgumentNullException("workingDirectory");
            }

            // The executable is expected next to the running assembly; the same file name is
            // passed to the certificate check before launch.
            string wnmPath = Utilities.FormatPath(Utilities.GetAssemblyPath(), "SmartIntegoManager.exe");
            int waveNetId = project.Content.NetId;
            Logger.Log.Write(Verbosity.Trace, "waveNetId=0x{0:X4}, wnmPath=\"{1}\", workingDirectory=\"{2}\"", waveNetId, wnmPath, workingDirectory);

            Application application = Application.Current;
            // Without a current WPF application or a main window nothing is launched and the
            // method returns without touching any file or the project; the main window is what
            // hosts the tool as a dialog.
            if (application != null)
            {
                MainWindow mainWindow = (MainWindow)application.MainWindow;
                if (mainWindow != null)
                {
                    // The certificate check runs before the input file is patched or the tool is
                    // started, so an exception here leaves the working files as they were.
                    CertificateValidator.Validate("SmartIntegoManager.exe");

                    // wnmgr.txt is passed as the tool's input and wntop.csv as its output; after a
                    // changed run the output is copied over the input, so the next launch starts
                    // from the latest result.
                    string wnmInputFileName = Utilities.FormatPath(workingDirectory, "wnmgr.txt");
                    string wnmOutputFileName = Utilities.FormatPath(workingDirectory, "wntop.csv");

                    // The stored password bytes are passed as a hex string; when none are set, the
                    // null formats as empty text in string.Format, giving a bare PWD= argument.
                    string wnmPasswd = project.Content.Spwd != null ? Utilities.ConvertToHexString(project.Content.Spwd) : null;
                    var deviceService = ServiceProvider.Current.GetService<DeviceService>();
                    // Pre-processing happens before the arguments are built and the tool starts;
                    // the matching WnmPostProcess call below runs only after a run with error code
                    // 0 and a changed output.
                    deviceService.WnmPreProcess();
                    // Example: NetId 0x1A2 becomes WaveNetID=01A2 because of the X4 specifier. The
                    // paths are quoted so that directories containing spaces stay single
                    // arguments.
                    string arguments = string.Format("APP=SI WaveNetID={0:X4} OutputFile=\"{1}\" InputFile=\"{2}\" PWD={3} WNWorkingDir=\"{4}\"", waveNetId, wnmOutputFileName, wnmInputFileName, wnmPasswd, workingDirectory);

                    if (File.Exists(wnmInputFileName))
                    {
                        // Only an existing input is patched: lock names edited in the project and
                        // the 64 flag for programmed locks are written into it before the tool
                        // reads it. On a first run there is no input yet and this step is skipped.
                        this.PatchLockNodes(project.Content, wnmInputFileName);
                    }

                    // The output's last write time is captured before the run so a change can be
                    // detected afterwards. For a missing file FileInfo reports a fixed default
                    // time, so an output that the run creates also counts as changed.
                    var fileInfo = new FileInfo(wnmOutputFileName);
                    var fileModified = fileInfo.LastWriteTimeUtc;
                    // The output is checked right after this call returns, so the flow relies on
                    // the tool having finished writing by then. The returned code decides below
                    // whether the result is merged into the model.
                    int errorCode = mainWindow.StartProcessAsDialog(wnmPath, arguments, workingDirectory);
                    Logger.Log.Write(Verbosity.Trace, "\"{0}\", ErrorCode=0x{1:X4}", wnmPath, errorCode);
                    
                    // Refresh is required because FileInfo caches its attributes from the first
                    // access; without it, Exists and LastWriteTimeUtc would still hold the values
                    // from before the run.
                    fileInfo.Refresh();
                    // An absent or unchanged output means the tool saved nothing, so the project
                    // is left exactly as it was and is not even flagged as modified.
                    if (fileInfo.Exists && !fileModified.Equals(fileInfo.LastWriteTimeUtc))
                    {
                        // The copy happens even when the tool reports an error, so the input
                        // always mirrors the latest output; the project model itself is updated
                        // only when the error code is 0.
                        File.Copy(wnmOutputFileName, wnmInputFileName, true);
                        if (errorCode == 0)
                        {
                            // Packing rewrites only the input copy, removing deleted rows and the
                            // 64 flag for the next run. LoadLockNodes below still reads the
                            // untouched output, including the deleted rows it needs to fill the
                            // deleted lists.
                            this.PackLockNodes(wnmInputFileName);

                            deviceService.WnmPostProcess(workingDirectory);

                            // The output is parsed into a separate, fresh model (the right side)
                            // so that MergeLockNodes can compare it with the current project
                            // content (the left side) and record each difference in mergeStatuses.
                            var rightProjectContent = new ProjectContent();
                            var deletedCenNodes = new List<CenNode>();
                            var deletedLockNodes = new List<LockNode>();
                            this.LoadLockNodes(rightProjectContent, deletedCenNodes, deletedLockNodes, wnmOutputFileName);
                            this.MergeLockNodes(project.Content, rightProjectContent, deletedCenNodes, deletedLockNodes, mergeStatuses);
                            // Ids are assigned after the merge because added nodes arrive with Id
                            // 0; GenerateIds also derives version values for each lock node.
                            this.GenerateIds(project.Content);
                            // With no central nodes the project network id and the lock defaults
                            // below are left unchanged.
                            if (project.Content.CenNodes.Any())
                            {
                                // Updaate networkId from wnmgr.txt file //
                                project.Content.NetId = project.Content.CenNodes.First().NetId;

                                // A zero in either lock setting counts as unset and is replaced
                                // with 120 and 5. Nonzero values are kept, including values
                                // carried over to re-added chips by the merge.
                                foreach (var lockNode in project.Content.CenNodes.SelectMany(x => x.LockNodes))
                                {
                                    if (lockNode.Lock.ScandFiremodeTime == 0)
                                    {
                                        lockNode.Lock.ScandFiremodeTime = 120;
                                    }

                                    if (lockNode.Lock.CouplingTime200ms == 0)
                                    {
                                        lockNode.Lock.CouplingTime200ms = 5;
                                    }
                                }
                            }

                            // Device addresses are applied last, once the merged lock nodes exist
                            // to be matched by chip id.
                            this.LoadDai(project);
                        }

                        // Set for every changed output, including runs with a nonzero error code,
                        // where only the input file was replaced.
                        project.IsModified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the tool's semicolon-separated output into projectContent in two passes. Column 7
        /// selects the row kind: C for gateway or R for router central nodes, L for lock nodes;
        /// other rows are skipped. Every row needs at least 8 cells, and matched rows need 18
        /// because cells[17] is read. Central nodes are built first so the lock pass can attach
        /// each lock to its parent.
        /// </summary>
        private void LoadLockNodes(ProjectContent projectContent, List<CenNode> deletedCenNodes, List<LockNode> deletedLockNodes, string csvFileName)
        {
            // The same Encoding.Default is used by every reader and writer in this class, so names
            // keep their bytes across the rewrite cycle.
            string[] lines = File.ReadAllLines(csvFileName, Encoding.Default);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split(';');
                if (cells[7] == "C" || cells[7] == "R")
                {
                    // Hex cells may carry a 0x prefix in either case: lowering and then stripping
                    // it turns "0x1F" into "1f", which parses as 31. Decimal cells use plain
                    // int.Parse. State keeps only the low three bits, so "66" becomes 2 and higher
                    // flags such as 64 are dropped.
                    var cenNode = new CenNode()
                    {
                        SegAddrSlave = int.Parse(cells[0].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        InstAddrSlave = int.Parse(cells[1].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        SegAddrMaster = int.Parse(cells[2].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        InstAddrMaster = int.Parse(cells[3].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        Mask = int.Parse(cells[4].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        NetId = int.Parse(cells[5].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        InstAddr = int.Parse(cells[6].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        IsGateway = cells[7] == "C",
                        Name = cells[8],
                        ChipId = cells[9],
                        NodeType = int.Parse(cells[10]),
                        DrvSlaveType = int.Parse(cells[11]),
                        DrvMasterType = int.Parse(cells[12]),
                        Address = cells[13],
                        Freq = int.Parse(cells[14]),
                        State = int.Parse(cells[15]) & 0x7,
                        SwVersion = cells[16],
                        FwVersion = cells[17],
                        IsModified = true
                    };

                    // Central nodes in the deleted state go to a separate list and never enter the
                    // tree, so the merge sees them as reported deletions.
                    if (cenNode.State == LockNode.DeletedState)
                    {
                        deletedCenNodes.Add(cenNode);
                    }
                    else
                    {
                        projectContent.CenNodes.Add(cenNode);
                    }

                    projectContent.IsModified = true;
                }
            }

            // Second pass over the same lines: all central nodes exist by now, so a lock row finds
            // its parent wherever it appears in the file.
            for (int i = 0; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split(';');
                if (cells[7] == "L")
                {
                    var instAddr = int.Parse(cells[6].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber);
                    var lockNodeSegAddrSlave = int.Parse(cells[0].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber);
                    // A lock's parent is the central node with the same InstAddr whose master
                    // segment address equals the lock's slave segment address; if several match,
                    // the first one wins.
                    CenNode cenNode = projectContent.CenNodes.FirstOrDefault(x => x.InstAddr == instAddr && x.SegAddrMaster == lockNodeSegAddrSlave);
                    // Unlike central rows, lock rows may leave the master segment and master
                    // instance address cells empty, and these become 0; IsGateway is not set for
                    // locks.
                    var lockNode = new LockNode()
                    {
                        SegAddrSlave = lockNodeSegAddrSlave,
                        InstAddrSlave = int.Parse(cells[1].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        SegAddrMaster = !string.IsNullOrEmpty(cells[2]) ? int.Parse(cells[2].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber) : 0,
                        InstAddrMaster = !string.IsNullOrEmpty(cells[3]) ? int.Parse(cells[3].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber) : 0,
                        Mask = int.Parse(cells[4].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        NetId = int.Parse(cells[5].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        InstAddr = int.Parse(cells[6].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber),
                        Name = cells[8],
                        ChipId = cells[9],
                        NodeType = int.Parse(cells[10]),
                        DrvSlaveType = int.Parse(cells[11]),
                        DrvMasterType = int.Parse(cells[12]),
                        Address = cells[13],
                        Freq = int.Parse(cells[14]),
                        State = int.Parse(cells[15]) & 0x7,
                        SwVersion = cells[16],
                        FwVersion = cells[17],
                        IsModified = true
                    };

                    // Locks without a parent are handled like deleted ones: they never enter the
                    // tree and end up only in deletedLockNodes, which the merge uses to remove
                    // matching locks.
                    if (cenNode == null || lockNode.State == LockNode.DeletedState)
                    {
                        deletedLockNodes.Add(lockNode);
                    }
                    else
                    {
                        cenNode.LockNodes.Add(lockNode);
                    }

                    projectContent.IsModified = true;
                }
            }
        }

        /// <summary>
        /// Rewrites the tool's input file in place before a run so that project-side edits reach
        /// the tool. A row changes only when its column 9 equals the chip id of a lock node in
        /// projectContent; every other row is written back as read. Rows that are touched need at
        /// least 16 cells.
        /// </summary>
        private void PatchLockNodes(ProjectContent projectContent, string csvFileName)
        {
            var lines = File.ReadAllLines(csvFileName, Encoding.Default).ToList();
            var sb = new StringBuilder();

            // update Module Name and Lock Battery Status
            for (int i = 0; i < lines.Count; i++)
            {
                string[] cells = lines[i].Split(';');
                var lockNode = projectContent.CenNodes.SelectMany(x => x.LockNodes).FirstOrDefault(x => x.ChipId == cells[9]);
                if (lockNode != null)
                {
                    // The project's lock node name replaces the name in column 8, so renames made
                    // in the project reach the tool.
                    cells[8] = lockNode.Name;
                    // For programmed locks, bit 64 is OR-ed into the decimal state in column 15;
                    // for example "2" becomes "66", and a value that already has the bit stays the
                    // same. PackLockNodes clears the bit again after a run.
                    if (lockNode.Lock.State == Lock.ProgammedState)
                    {
                        int nodeStateBits = int.Parse(cells[15]);
                        nodeStateBits |= 64;
                        cells[15] = nodeStateBits.ToString(CultureInfo.InvariantCulture);
                    }

                    // Cells are joined again with semicolons. Split keeps empty cells, so the row
                    // keeps its original cell count and positions.
                    sb.Clear();
                    for (int j = 0; j < cells.Length; j++)
                    {
                        sb.Append(cells[j]);
                        if (j < cells.Length - 1)
                        {
                            sb.Append(';');
                        }
                    }

                    lines[i] = sb.ToString();
                }
            }

            // The whole file is rewritten even when no row matched.
            File.WriteAllLines(csvFileName, lines, Encoding.Default);
        }

        /// <summary>
        /// Cleans the copied output after a run so it can serve as the next input: rows whose state
        /// marks deletion are dropped, and bit 64 is cleared in the rows that remain.
        /// </summary>
        private void PackLockNodes(string csvFileName)
        {
            var lines = File.ReadAllLines(csvFileName, Encoding.Default).ToList();

            // remove deleted lock nodes
            lines.RemoveAll(line =>
            {
                string[] cells = line.Split(';');
                int nodeState = 0;
                // A row whose column 15 does not parse as an integer is kept. A row is dropped
                // when its low three state bits equal the deleted state, whatever higher bits such
                // as 64 it carries.
                return int.TryParse(cells[15], out nodeState) && (nodeState & 7) == LockNode.DeletedState;
            });

            // clear chip battery warning bit
            var sb = new StringBuilder();
            // Starting at index 1 means the first remaining line is never rewritten; every later
            // line must have a numeric column 15, or int.Parse throws.
            for (int i = 1; i < lines.Count; i++)
            {
                string[] cells = lines[i].Split(';');
                int nodeStateBits = int.Parse(cells[15]);
                // Example: "66" has bit 64 set and is rewritten as "2"; rows without the bit keep
                // their text exactly as read.
                if ((nodeStateBits & 64) != 0)
                {
                    nodeStateBits &= ~64;
                    cells[15] = nodeStateBits.ToString(CultureInfo.InvariantCulture);

                    sb.Clear();
                    for (int j = 0; j < cells.Length; j++)
                    {
                        sb.Append(cells[j]);
                        if (j < cells.Length - 1)
                        {
                            sb.Append(';');
                        }
                    }

                    lines[i] = sb.ToString();
                }
            }

            File.WriteAllLines(csvFileName, lines, Encoding.Default);
        }

        /// <summary>
        /// Merges the freshly loaded right model into the project's left model. Central and lock
        /// nodes are matched by ChipId, and each removal, change and addition appends a (central
        /// node, lock node or null, message) entry to mergeStatuses. Order matters: removals run
        /// first, so their lock nodes are collected for chip migration before additions look them
        /// up, and the sector cleanup runs last against the final tree.
        /// </summary>
        private void MergeLockNodes(ProjectContent leftProjectContent, ProjectContent rightProjectContent, IEnumerable<CenNode> rightDeletedCenNodes, IEnumerable<LockNode> rightDeletedLockNodes, List<Tuple<CenNode, LockNode, string>> mergeStatuses)
        {
            // Collects left lock nodes removed because the tool reported them as deleted. Together
            // with leftRemovedCenNodeLockNodes, it is where re-added chips recover their Lock
            // data.
            var leftDeletedLockNodes = new List<LockNode>();

            // remove deleted cen nodes
            var leftRemovedCenNodeLockNodes = new List<LockNode>();

            // A left central node whose ChipId appears nowhere on the right is dropped. ToList
            // materialises the matches first, so the removals do not happen while the same
            // collection is being enumerated.
            leftProjectContent.CenNodes
                .Where(leftCenNode => rightProjectContent.CenNodes.All(rightCenNode => leftCenNode.ChipId != rightCenNode.ChipId))
                .ToList()
                .ForEach(leftCenNode =>
                {
                    Logger.Log.Write(Verbosity.Trace, "Removed CenNode={{ {0} }}", leftCenNode.ToString());
                    mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(leftCenNode, null, leftCenNode.IsGateway ? Properties.Resources.RemovedGatewayNode : Properties.Resources.RemovedRouterNode));

                    leftProjectContent.CenNodes.Remove(leftCenNode);
                    leftProjectContent.IsModified = true;

                    // The dropped node's locks are kept aside rather than discarded, so a lock
                    // that reappears under another central node can recover its settings.
                    leftRemovedCenNodeLockNodes.AddRange(leftCenNode.LockNodes);
                });

            // remove deleted lock nodes
            leftProjectContent.CenNodes.SelectMany(leftCenNode => leftCenNode.LockNodes).Where(leftLockNode => rightProjectContent.CenNodes.SelectMany(rightCenNode => rightCenNode.LockNodes).All(rightLockNode => leftLockNode.ChipId != rightLockNode.ChipId)).ToList().ForEach(leftLockNode =>
            {
                leftProjectContent.CenNodes.Where(leftCenNode => leftCenNode.LockNodes.Contains(leftLockNode)).ToList().ForEach(leftCenNode =>
                {
                    Logger.Log.Write(Verbosity.Trace, "Removed LockNode={{ {0} }}", leftLockNode.ToString());
                    mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(leftCenNode, leftLockNode, Properties.Resources.RemovedLockNode));

                    leftCenNode.LockNodes.Remove(leftLockNode);
                    leftProjectContent.IsModified = true;
                });
            });

            // This pass matches only the reported deleted lock nodes by ChipId; the deleted
            // central node list only decides whether the pass runs.
            if (rightDeletedCenNodes.Any() || rightDeletedLockNodes.Any())
            {
                leftProjectContent.CenNodes.SelectMany(leftCenNode => leftCenNode.LockNodes).Where(leftLockNode => rightDeletedLockNodes.Any(deletedLockNode => leftLockNode.ChipId == deletedLockNode.ChipId)).ToList().ForEach(leftLockNode =>
                {
                    leftProjectContent.CenNodes.Where(leftCenNode => leftCenNode.LockNodes.Contains(leftLockNode)).ToList().ForEach(leftCenNode =>
                    {
                        Logger.Log.Write(Verbosity.Trace, "Removed LockNode={{ {0} }}", leftLockNode.ToString());
                        mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(leftCenNode, leftLockNode, Properties.Resources.RemovedLockNode));

                        leftCenNode.LockNodes.Remove(leftLockNode);
                        leftProjectContent.IsModified = true;

                        leftDeletedLockNodes.Add(leftLockNode);
                    });
                });
            }

            // Each right central node either updates its left counterpart in place or is added
            // whole. Keeping the left object on update preserves its Id and any references to it.
            foreach (var rightCenNode in rightProjectContent.CenNodes)
            {
                // A non-negative index marks a left node with the same ChipId.
                int leftCenNodeIndex = leftProjectContent.CenNodes.IndexOf(leftCenNode => leftCenNode.ChipId == rightCenNode.ChipId);
                if (leftCenNodeIndex >= 0)
                {
                    var leftCenNode = leftProjectContent.CenNodes[leftCenNodeIndex];
                    // Fields are compared and copied only when the left node is not yet flagged as
                    // modified; a node that is already flagged keeps its current values, and the
                    // right-side differences are not applied. ChipId is the match key and Id is
                    // never compared.
                    if (!leftCenNode.IsModified)
                    {
                        // Any difference in the listed fields, from addresses to versions, flags
                        // the node; when all fields are equal, no status is recorded.
                        leftCenNode.IsModified = leftCenNode.SegAddrSlave != rightCenNode.SegAddrSlave || leftCenNode.InstAddrSlave != rightCenNode.InstAddrSlave || leftCenNode.SegAddrMaster != rightCenNode.SegAddrMaster || leftCenNode.InstAddrMaster != rightCenNode.InstAddrMaster || leftCenNode.Mask != rightCenNode.Mask || leftCenNode.NetId != rightCenNode.NetId || leftCenNode.InstAddr != rightCenNode.InstAddr || leftCenNode.IsGateway != rightCenNode.IsGateway || leftCenNode.Name != rightCenNode.Name || leftCenNode.NodeType != rightCenNode.NodeType || leftCenNode.DrvSlaveType != rightCenNode.DrvSlaveType || leftCenNode.DrvMasterType != rightCenNode.DrvMasterType || leftCenNode.Address != rightCenNode.Address || leftCenNode.Freq != rightCenNode.Freq || leftCenNode.State != rightCenNode.State || leftCenNode.SwVersion != rightCenNode.SwVersion || leftCenNode.FwVersion != rightCenNode.FwVersion;
                        if (leftCenNode.IsModified)
                        {
                            Logger.Log.Write(Verbosity.Trace, "Changed CenNode={{ {0} }}", leftCenNode.ToString());
                            mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(leftCenNode, null, leftCenNode.IsGateway ? Properties.Resources.ChangedGatewayNode : Properties.Resources.ChangedRouterNode));

                            leftCenNode.SegAddrSlave = rightCenNode.SegAddrSlave;
                            leftCenNode.InstAddrSlave = rightCenNode.InstAddrSlave;
                            leftCenNode.SegAddrMaster = rightCenNode.SegAddrMaster;
                            leftCenNode.InstAddrMaster = rightCenNode.InstAddrMaster;
                            leftCenNode.Mask = rightCenNode.Mask;
                            leftCenNode.NetId = rightCenNode.NetId;
                            leftCenNode.InstAddr = rightCenNode.InstAddr;
                            leftCenNode.IsGateway = rightCenNode.IsGateway;
                            leftCenNode.Name = rightCenNode.Name;
                            leftCenNode.NodeType = rightCenNode.NodeType;
                            leftCenNode.DrvSlaveType = rightCenNode.DrvSlaveType;
                            leftCenNode.DrvMasterType = rightCenNode.DrvMasterType;
                            leftCenNode.Address = rightCenNode.Address;
                            leftCenNode.Freq = rightCenNode.Freq;
                            leftCenNode.State = rightCenNode.State;
                            leftCenNode.SwVersion = rightCenNode.SwVersion;
                            leftCenNode.FwVersion = rightCenNode.FwVersion;
                            leftProjectContent.IsModified = true;
                        }
                    }

                    // Lock nodes are matched only within this same left central node, so a chip
                    // that appears under a different parent is handled as an addition here.
                    foreach (var rightLockNode in rightCenNode.LockNodes)
                    {
                        int leftLockNodeIndex = leftCenNode.LockNodes.IndexOf(leftLockNode => leftLockNode.ChipId == rightLockNode.ChipId);
                        if (leftLockNodeIndex >= 0)
                        {
                            var leftLockNode = leftCenNode.LockNodes[leftLockNodeIndex];
                            // The same rule as for central nodes applies: only unflagged lock
                            // nodes are compared and overwritten, and the Lock object of a matched
                            // node is never replaced.
                            if (!leftLockNode.IsModified)
                            {
                                leftLockNode.IsModified = leftLockNode.SegAddrSlave != rightLockNode.SegAddrSlave || leftLockNode.InstAddrSlave != rightLockNode.InstAddrSlave || leftLockNode.SegAddrMaster != rightLockNode.SegAddrMaster || leftLockNode.InstAddrMaster != rightLockNode.InstAddrMaster || leftLockNode.Mask != rightLockNode.Mask || leftLockNode.NetId != rightLockNode.NetId || leftLockNode.InstAddr != rightLockNode.InstAddr || leftLockNode.Name != rightLockNode.Name || leftLockNode.NodeType != rightLockNode.NodeType || leftLockNode.DrvSlaveType != rightLockNode.DrvSlaveType || leftLockNode.DrvMasterType != rightLockNode.DrvMasterType || leftLockNode.Address != rightLockNode.Address || leftLockNode.Freq != rightLockNode.Freq || leftLockNode.State != rightLockNode.State || leftLockNode.SwVersion != rightLockNode.SwVersion || leftLockNode.FwVersion != rightLockNode.FwVersion;
                                if (leftLockNode.IsModified)
                                {
                                    Logger.Log.Write(Verbosity.Trace, "Changed LockNode={{ {0} }}", leftLockNode.ToString());
                                    mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(leftCenNode, leftLockNode, Properties.Resources.ChangedLockNode));

                                    leftLockNode.SegAddrSlave = rightLockNode.SegAddrSlave;
                                    leftLockNode.InstAddrSlave = rightLockNode.InstAddrSlave;
                                    leftLockNode.SegAddrMaster = rightLockNode.SegAddrMaster;
                                    leftLockNode.InstAddrMaster = rightLockNode.InstAddrMaster;
                                    leftLockNode.Mask = rightLockNode.Mask;
                                    leftLockNode.NetId = rightLockNode.NetId;
                                    leftLockNode.InstAddr = rightLockNode.InstAddr;
                                    leftLockNode.Name = rightLockNode.Name;
                                    leftLockNode.NodeType = rightLockNode.NodeType;
                                    leftLockNode.DrvSlaveType = rightLockNode.DrvSlaveType;
                                    leftLockNode.DrvMasterType = rightLockNode.DrvMasterType;
                                    leftLockNode.Address = rightLockNode.Address;
                                    leftLockNode.Freq = rightLockNode.Freq;
                                    leftLockNode.State = rightLockNode.State;
                                    leftLockNode.SwVersion = rightLockNode.SwVersion;
                                    leftLockNode.FwVersion = rightLockNode.FwVersion;
                                    leftProjectContent.IsModified = true;
                                }
                            }
                        }
                        else
                        {
                            Logger.Log.Write(Verbosity.Trace, "Added LockNode={{ {0} }}", rightLockNode.ToString());
                            mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(leftCenNode, rightLockNode, Properties.Resources.AddedLockNode));

                            //// Preserve the used version bytes and battery warning status for chip migration  //// 
                            var leftDeleteLockNode = leftDeletedLockNodes.FirstOrDefault(x => x.ChipId == rightLockNode.ChipId) ?? leftRemovedCenNodeLockNodes.FirstOrDefault(x => x.ChipId == rightLockNode.ChipId);
                            // Migration example: a lock removed earlier from a vanished central
                            // node hands its Version, VersionText and Lock object to the new node
                            // with the same ChipId. Its lock settings and a nonzero Lock.Id are
                            // kept rather than regenerated. The deleted list is searched before
                            // the list of removed central node locks.
                            if (leftDeleteLockNode != null)
                            {
                                rightLockNode.Version = leftDeleteLockNode.Version;
                                rightLockNode.VersionText = leftDeleteLockNode.VersionText;
                                rightLockNode.Lock = leftDeleteLockNode.Lock;
                            }

                            leftCenNode.LockNodes.Add(rightLockNode);
                            rightLockNode.IsModified = true;

                            leftProjectContent.IsModified = true;
                        }
                    }
                }
                else
                {
                    Logger.Log.Write(Verbosity.Trace, "Added CenNode={{ {0} }}", rightCenNode.ToString());
                    mergeStatuses.Add(new Tuple<CenNode, LockNode, string>(rightCenNode, null, rightCenNode.IsGateway ? Properties.Resources.AddedGatewayNode : Properties.Resources.AddedRouterNode));

                    // The right central node object becomes part of the project together with its
                    // lock nodes, and each of its locks still gets the migration lookup first.
                    foreach (var rightLockNode in rightCenNode.LockNodes)
                    {
                        // Preserve the used version bytes and battery warning status for chip migration //
                        var leftDeleteLockNode = leftDeletedLockNodes.FirstOrDefault(x => x.ChipId == rightLockNode.ChipId) ?? leftRemovedCenNodeLockNodes.FirstOrDefault(x => x.ChipId == rightLockNode.ChipId);
                        if (leftDeleteLockNode != null)
                        {
                            rightLockNode.Version = leftDeleteLockNode.Version;
                            rightLockNode.VersionText = leftDeleteLockNode.VersionText;
                            rightLockNode.Lock = leftDeleteLockNode.Lock;
                            rightLockNode.IsModified = true;
                        }
                    }

                    leftProjectContent.CenNodes.Add(rightCenNode);
                    rightCenNode.IsModified = true;

                    leftProjectContent.IsModified = true;
                }
            }

            // Sectors may still list ids of locks that were removed, so every id not found on a
            // lock in the final tree is removed from each sector. lockIds is a deferred query and
            // is evaluated again for each entry checked.
            if (leftProjectContent.LockSectors != null)
            {
                var lockIds = leftProjectContent.CenNodes.SelectMany(x => x.LockNodes).Select(x => x.Lock.Id);
                foreach (var lockSector in leftProjectContent.LockSectors)
                {
                    lockSector.Locks.RemoveAll(x => !lockIds.Contains(x));
                }
            }
        }

        /// <summary>
        /// Assigns ids where they are 0, meaning unset: central node ids, lock node ids, and lock
        /// ids within Lock.LidMin to Lock.LidMax. The queries are deferred, so each NewId call sees
        /// the ids assigned earlier in the same loop.
        /// </summary>
        private void GenerateIds(ProjectContent projectContent)
        {
            var cenNodes = projectContent.CenNodes;
            foreach (var cenNode in cenNodes)
            {
                if (cenNode.Id == 0)
                {
                    cenNode.Id = cenNodes.Select(x => x.Id).NewId();
                    Logger.Log.Write(Verbosity.Trace, "New ID for CenNode={{ {0} }}", cenNode.ToString());
                }
            }

            var lockNodes = projectContent.CenNodes.SelectMany(x => x.LockNodes);
            foreach (var lockNode in lockNodes)
            {
                if (lockNode.Id == 0)
                {
                    lockNode.Id = lockNodes.Select(x => x.Id).NewId();
                    Logger.Log.Write(Verbosity.Trace, "New ID for LockNode={{ {0} }}", lockNode.ToString());
                }

                if (lockNode.Lock.Id == 0)
                {
                    lockNode.Lock.Id = lockNodes.Select(x => x.Lock.Id).NewId(Lock.LidMin, Lock.LidMax);

                    Logger.Log.Write(Verbosity.Trace, "New lock ID for LockNode={{ {0} }}", lockNode.ToString());
                }

                // Every lock node, old or new, goes through the version patch, which changes only
                // nodes that lack Version or VersionText.
                this.PatchLockNodeVersion(lockNode);
            }
        }

        /// <summary>
        /// Derives a packed version from FwVersion and SwVersion when Version is 0 or VersionText
        /// is empty. Each string is read as two digits, one separator character, then the rest. For
        /// example, FwVersion "01.23" and SwVersion "02.05" give the bytes 1, 23, 2 and 5, so
        /// Version is 0x01170205 and VersionText is "SW=02.05 TM=01.23".
        /// </summary>
        private void PatchLockNodeVersion(LockNode lockNode)
        {
            // Malformed or null version strings throw in Substring or int.Parse, and the error is
            // only logged. Both fields are assigned only after all four parses succeed, so a
            // failing node keeps its previous values.
            try
            {
                if (lockNode.Version == 0 || string.IsNullOrEmpty(lockNode.VersionText))
                {
                    var fwVersionH = int.Parse(lockNode.FwVersion.Substring(0, 2));
                    var fwVersionL = int.Parse(lockNode.FwVersion.Substring(3));
                    var swVersionH = int.Parse(lockNode.SwVersion.Substring(0, 2));
                    var swVersionL = int.Parse(lockNode.SwVersion.Substring(3));

                    lockNode.Version = (fwVersionH << 24) | (fwVersionL << 16) | (swVersionH << 8) | swVersionL;
                    lockNode.VersionText = string.Format("SW={0} TM={1}", lockNode.SwVersion, lockNode.FwVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, ex.Message);
            }
        }

        /// <summary>
        /// Reads DeviceAddressInfo.csv from the project's temp directory, skipping the first line.
        /// For the lock node whose ChipId equals column 4, it sets Lock.DevAddr from hex column 1.
        /// Rows with no matching lock are ignored, and a missing file changes nothing.
        /// </summary>
        private void LoadDai(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            string fileName = Utilities.FormatPath(project.TempDirectory, "DeviceAddressInfo.csv");
            if (File.Exists(fileName))
            {
                var sb = new StringBuilder();
                var lines = File.ReadAllLines(fileName, Encoding.Default);
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] cells = lines[i].Split(';');
                    var lockNode = project.Content.CenNodes.SelectMany(x => x.LockNodes).FirstOrDefault(x => x.ChipId == cells[4]);
                    if (lockNode != null)
                    {
                        // Example: "0x0000001F" loses its prefix and parses as 31. Each matched
                        // lock is flagged as modified even when the address is unchanged.
                        lockNode.Lock.DevAddr = int.Parse(cells[1].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber);
                        lockNode.Lock.IsModified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a widened copy of DeviceAddressInfo.csv to fileName and returns the number of
        /// rows that matched a lock node. Each output row keeps the first six input cells and
        /// appends 35 generated cells, 41 cells in all, so every input line needs at least seven
        /// cells. The input must exist, because File.ReadAllLines throws otherwise.
        /// </summary>
        public int ExportDai(Project project, string fileName)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            int updatedLockCount = 0;

            string inputFileName = Utilities.FormatPath(project.TempDirectory, "DeviceAddressInfo.csv");
            var sb = new StringBuilder();
            var lines = File.ReadAllLines(inputFileName, Encoding.Default);

            // These are parallel lookup tables: a value's index in the first array selects its
            // label in the second. For example, ScanCycleMS 2000 sits at index 3 and is exported
            // as "2". A value missing from the table yields -1 and, like index 0, is exported as
            // "0".
            int[] scanCycleValues = new[] { 0, 500, 1000, 2000, 3000, 4000, 5000, 10000 };
            string[] scanCycleTexts = new[] { "0", "0.5", "1", "2", "3", "4", "5", "10" };
            // Example: DoorOpenAlarmS 120 sits at index 4 and is exported as "2.0"; any value not
            // in the table gives "0".
            int[] doorOpenAlarmValues = new[] { 0, 12, 30, 60, 120, 300, 480 };
            string[] doorOpenAlarmTexts = new[] { "0", "0.2", "0.5", "1.0", "2.0", "5.0", "8.0" };
            // Only the first card configuration is used, for the return timeout column. First
            // throws when the project has none, even if no row matches a lock.
            CardCfg cardCfg = project.Content.CardCfgs.First();

            for (int i = 0; i < lines.Length; i++)
            {
                var lineCells = lines[i].Split(';');

                // Cells that are never assigned stay null and append as empty text, so every row
                // has the same 41 columns whatever kind of row it is.
                var insertCells = new string[35];
                // The first line is treated as the header and gets column titles; index 32 is
                // filled below with the input's column 6 title.
                if (i == 0)
                {
                    insertCells[0] = "phi";
                    insertCells[1] = "phi string";
                    insertCells[2] = "fw lock";
                    insertCells[3] = "fw node";
                    insertCells[4] = "equipment";
                    insertCells[5] = "phis";
                    insertCells[6] = "phi strings";
                    insertCells[7] = "fw locks";
                    insertCells[8] = "fw cardreader";
                    insertCells[9] = "equipments";
                    insertCells[10] = "reader device address";
                    insertCells[11] = "SID";
                    insertCells[12] = "DM possible";
                    insertCells[13] = "DM ReadInterval";
                    insertCells[14] = "DM Door too long open";
                    insertCells[15] = "DM Invert door open input";
                    insertCells[16] = "DM Invert bolt input";
                    insertCells[17] = "DM Alarms";
                    insertCells[18] = "DM Door open events";
                    insertCells[19] = "DM Lock bolt events";
                    insertCells[20] = "DM Door handle events";
                    insertCells[21] = "ER possible";
                    insertCells[22] = "ER enabled";
                    insertCells[23] = "ER time";
                    insertCells[24] = "ER supress signal";
                    insertCells[25] = "open at empty WL";
                    insertCells[26] = "no beep";
                    insertCells[27] = "Always transmit UID";
                    insertCells[28] = "CardConfig Return timeout";
                    insertCells[29] = "Lock state";
                    insertCells[30] = "Battery warning";
                    insertCells[31] = "CSW programm date";
                    insertCells[33] = "Lock type";

                    insertCells[34] = "Mixed mode";
                }
                else
                {
                    // Column 4 holds the chip id. A lock node match fills the lock columns, a
                    // central node match fills only the node version column, and any other row
                    // gets only index 32.
                    string chipId = lineCells[4];
                    var lockNode = project.Content.CenNodes.SelectMany(x => x.LockNodes).FirstOrDefault(x => x.ChipId == chipId);
                    if (lockNode == null)
                    {
                        var cenNode = project.Content.CenNodes.FirstOrDefault(x => x.ChipId == chipId);
                        if (cenNode != null)
                        {
                            insertCells[3] = string.Format("SW={0} TM={1}", cenNode.SwVersion, cenNode.FwVersion);
                        }
                    }
                    else
                    {
                        // In lock rows, the input name in column 5 is replaced by the project's
                        // lock node name.
                        lineCells[5] = lockNode.Name;
                        insertCells[0] = lockNode.Lock.Phi.ToString(CultureInfo.InvariantCulture);
                        insertCells[1] = Utilities.ConvertPhiToString(lockNode.Lock.Phi);
                        insertCells[2] = lockNode.Lock.Version;
                        insertCells[3] = lockNode.VersionText;
                        insertCells[4] = lockNode.Lock.Equipment;

                        insertCells[11] = project.Content.Sid.ToString(CultureInfo.InvariantCulture);
                        insertCells[12] = lockNode.Lock.IsDoorMonFeature.ToString(CultureInfo.InvariantCulture);

                        var scanCycleIdx = scanCycleValues.IndexOf(x => x == lockNode.Lock.ScanCycleMS);
                        insertCells[13] = scanCycleIdx > 0 ? scanCycleTexts[scanCycleIdx] : "0";

                        var doorOpenAlarmIdx = doorOpenAlarmValues.IndexOf(x => x == lockNode.Lock.DoorOpenAlarmS);
                        insertCells[14] = doorOpenAlarmIdx > 0 ? doorOpenAlarmTexts[doorOpenAlarmIdx] : "0";

                        insertCells[15] = lockNode.Lock.DoorOpenSensInv.ToString(CultureInfo.InvariantCulture);
                        insertCells[16] = lockNode.Lock.BoltSensInv.ToString(CultureInfo.InvariantCulture);
                        insertCells[17] = lockNode.Lock.IsOnAlarm.ToString(CultureInfo.InvariantCulture);
                        insertCells[18] = lockNode.Lock.IsOnDoorOpenEventLog.ToString(CultureInfo.InvariantCulture);
                        insertCells[19] = lockNode.Lock.IsOnBoltEventLog.ToString(CultureInfo.InvariantCulture);
                        insertCells[20] = lockNode.Lock.OnDoorHandleLog.ToString(CultureInfo.InvariantCulture);
                        insertCells[21] = lockNode.Lock.IsIfScandFireMode.ToString(CultureInfo.InvariantCulture);
                        insertCells[22] = lockNode.Lock.IsScandFireMode.ToString(CultureInfo.InvariantCulture);
						insertCells[23] = lockNode.Lock.ScandFiremodeTime.ToString(CultureInfo.InvariantCulture);
						insertCells[24] = lockNode.Lock.IsSuppScanFireModeSign.ToString(CultureInfo.InvariantCulture);
                        insertCells[25] = lockNode.Lock.IsAllAtEmptyWhiteList.ToString(CultureInfo.InvariantCulture);
                        insertCells[26] = lockNode.Lock.IsNoBeep.ToString(CultureInfo.InvariantCulture);
                        insertCells[27] = lockNode.Lock.IsAlwaysTxUid.ToString(CultureInfo.InvariantCulture);
                        insertCells[28] = cardCfg.ReturnTimeout.ToString(CultureInfo.InvariantCulture);

                        // cell[29] Lock state
                        if (lockNode.State == (int)CenNodeState.Conflict || lockNode.State == (int)CenNodeState.ConflictConverted)
                        {
                            insertCells[29] = "4";
                        }
                        else if (lockNode.Lock.State == Lock.DefaultState)
                        {
                            if (lockNode.Lock.Lid == 0)
                            {
                                insertCells[29] = "0"; // Missing login & door open & disabled button = Locked
                            }
                            else
                            {
                                insertCells[29] = "1"; // Missing login = Open
                            }
                        }
                        else if (lockNode.Lock.State == Lock.ProgammedState)
                        {
                            insertCells[29] = "2"; // Unbolt ready normal
                        }
                        else if (lockNode.Lock.State == Lock.ErrorState)
                        {
                            insertCells[29] = "3"; // Hygienic Unbolt ready
                        }

                        // cell[30] Battery warning
                        insertCells[30] = lockNode.Lock.HasBatteryWarning.ToString(CultureInfo.InvariantCulture);

                        // cell[31] CSW programm date
                        insertCells[31] = lockNode.Lock.WhiteListProgTime.HasValue ? lockNode.Lock.WhiteListProgTime.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

						// cell[33] LockType
						insertCells[33] = lockNode.Lock.LockType.ToString(CultureInfo.InvariantCulture);

						// cell[34] Mixed mode
						insertCells[34] = lockNode.Lock.AdvDataAndUidMixedMode.ToString(CultureInfo.InvariantCulture);

						// Phis are written twice in the same order: as comma-separated numbers at
						// index 5 and as converted strings at index 6. A null array leaves both
						// cells empty.
						if (lockNode.Lock.Phis != null)
                        {
                            sb.Clear();
                            for (int j = 0; j < lockNode.Lock.Phis.Length; j++)
                            {
                                int phi = lockNode.Lock.Phis[j];
                                if (j > 0)
                                {
                                    sb.Append(",");
                                }

                                sb.Append(phi.ToString(CultureInfo.InvariantCulture));
                            }

                            insertCells[5] = sb.ToString();

                            sb.Clear();
                            for (int j = 0; j < lockNode.Lock.Phis.Length; j++)
                            {
                                int phi = lockNode.Lock.Phis[j];
                                if (j > 0)
                                {
                                    sb.Append(",");
                                }

                                sb.Append(Utilities.ConvertPhiToString(phi));
                            }

                            insertCells[6] = sb.ToString();
                        }

                        // Fill the list of fw version for all spherical components //
                        if (lockNode.Lock.Versions != null)
                        {
                            sb.Clear();
                            for (int j = 0; j < lockNode.Lock.Versions.Length; j++)
                            {
                                string version = lockNode.Lock.Versions[j];
                                if (j > 0)
                                {
                                    sb.Append(",");
                                }

                                sb.Append(version);
                            }

                            insertCells[7] = sb.ToString();
                        }

                        // Fill the list of fw version for all card readers  //
                        if (lockNode.Lock.VersionChrs != null)
                        {
                            sb.Clear();
                            for (int j = 0; j < lockNode.Lock.VersionChrs.Length; j++)
                            {
                                string versionChr = lockNode.Lock.VersionChrs[j];
                                if (j > 0)
                                {
                                    sb.Append(",");
                                }

                                sb.Append(versionChr);
                            }

                            insertCells[8] = sb.ToString();

                            // Fill the list of device addresses for all card readers //
                            int deviceAddress = 0;
                            // Reader addresses start at this row's own device address from column
                            // 1 and count up once for each nonzero reader. For example, a start of
                            // 0x10 with readers "12", "0" and "7" gives 0x00000010,0,0x00000011.
                            // An entry that is not a number also gets an address, and if column 1
                            // does not parse, index 10 stays empty.
                            if (int.TryParse(lineCells[1].ToLower().Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out deviceAddress))
                            {
                                // k advances together with j, so a comma is placed before every
                                // entry after the first.
                                int k = 0;
                                var readerAddressesText = new StringBuilder();
                                for (int j = 0; j < lockNode.Lock.VersionChrs.Length; j++)
                                {
                                    string versionChr = lockNode.Lock.VersionChrs[j];
                                    if (k > 0)
                                    {
                                        readerAddressesText.Append(",");
                                    }

                                    int intVersionChr = 0;
                                    if (int.TryParse(versionChr, out intVersionChr) && intVersionChr == 0)
                                    {
                                        readerAddressesText.Append("0");
                                    }
                                    else
                                    {
                                        readerAddressesText.Append("0x");
                                        readerAddressesText.Append(deviceAddress.ToString("X8", CultureInfo.InvariantCulture));

                                        deviceAddress++;
                                    }

                                    k++;
                                }

                                insertCells[10] = readerAddressesText.ToString();
                            }
                        }

                        if (lockNode.Lock.Equipments != null)
                        {
                            sb.Clear();
                            for (int j = 0; j < lockNode.Lock.Equipments.Length; j++)
                            {
                                string equipment = lockNode.Lock.Equipments[j];
                                if (j > 0)
                                {
                                    sb.Append(",");
                                }

                                sb.Append(equipment);
                            }

                            insertCells[9] = sb.ToString();
                        }

                        // Only rows matched to a lock node are counted; the header, central node
                        // rows and unmatched rows are not.
                        updatedLockCount++;
                    }
                }

                // Input column 6 moves into the generated block at index 32, which is overall
                // position 38 after the six kept cells.
                insertCells[32] = lineCells[6];

                // Example: an input row a;b;c;d;e;f;g;h becomes a through f followed by the 35
                // generated cells, with g inside them at index 32. Cells after column 6, here h,
                // are dropped.
                lineCells = Enumerable.Concat(lineCells.Take(6), insertCells).ToArray();

                // line build
                sb.Clear();
                for (int j = 0; j < lineCells.Length; j++)
                {
                    sb.Append(lineCells[j]);
                    if (j < lineCells.Length - 1)
                    {
                        sb.Append(';');
                    }
                }

                lines[i] = sb.ToString();
            }

            // The result is written to the caller's file name and the temp input is left
            // unchanged, so the export can be repeated.
            File.WriteAllLines(fileName, lines, Encoding.Default);

            return updatedLockCount;
        }
    }
}
