/*
 * Runs the locks page: it keeps the router choice, subnet flag, program option and coupling time,
 * and runs two long jobs over the project's locks, programming them or setting their clocks.
 * Setting CurrentNodeView rebuilds the router list from the project and loads the coupling time.
 * SelectedRouterIndex and IsEntireSubnet then decide which central nodes' locks each command
 * visits. Both commands ask to save, show a progress dialog through the UI scheduler, walk the
 * locks on a worker task between WnmInitialize and WnmRelease, and collect one (node, exception)
 * pair per lock. A UI-scheduler continuation closes the dialog and reports the outcome. The
 * programming path also writes lock states back and saves the project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SmartIntego.Properties;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;

namespace SmartIntego
{
    /// <summary>
    /// Fields such as SelectedRouterIndex, IsEntireSubnet and _routersCache are read by the command
    /// workers off the UI thread. They are set on the UI thread before a command starts.
    /// </summary>
    public sealed class LocksViewModel : ViewModelBase
    {
        /// <summary>
        /// Lock state codes kept in Lock.State. CommitState writes 100 after a successful
        /// programming and 101 after a failure. SetModified(true) moves locks back to 0.
        /// </summary>
        private const int LockStateUnknown = 0;
        private const int LockStateOk = 100;
        private const int LockStateError = 101;
        /// <summary>
        /// Inclusive range for a valid coupling time, checked in CommitCouplingTime. For example, 3
        /// and 25 are accepted and 2 or 26 set an error.
        /// </summary>
        private const int CouplingTimeMinValue = 3;
        private const int CouplingTimeMaxValue = 25;

        private readonly MainWindowModel _mainWindow;
        /// <summary>
        /// Holds the listed central nodes in name order. Position i of this cache matches Routers
        /// entry i + 1, because entry 0 of Routers is the "All" item. The commands pick a node by
        /// position with ElementAt.
        /// </summary>
        private readonly HashSet<CenNode> _routersCache = new HashSet<CenNode>();
        /// <summary>
        /// Display strings for the router selector. Entry 0 is Resources.All and the rest follow
        /// _routersCache one-for-one.
        /// </summary>
        private readonly ObservableCollection<string> _routers = new ObservableCollection<string>();
        private bool _isEnabled;
        private ProgramAllOptions _programAllOptions;
        /// <summary>
        /// 0 means all central nodes. A value n above 0 selects _routersCache element n - 1.
        /// </summary>
        private int _selectedRouterIndex;
        private bool _isEntireSubnet;
        /// <summary>
        /// True only while a specific router is selected (index above 0). It is kept in step by
        /// OnSetSelectedRouterIndex.
        /// </summary>
        private bool _isEntireSubnetEnabled;
        private DelegateCommand _programAllCommand;
        private DelegateCommand _timeSyncCommand;
        /// <summary>
        /// Backing value for CouplingTime. CurrentNodeView writes it directly so that loading a
        /// project value skips CommitCouplingTime.
        /// </summary>
        private int _couplingTime;
        private TreeNodeViewModel _currentNodeView;

        /// <summary>
        /// Throws when mainWindow is null. DeviceService is resolved once here and shared by both
        /// commands.
        /// </summary>
        public LocksViewModel(MainWindowModel mainWindow)
        {
            if (mainWindow == null)
            {
                throw new ArgumentNullException(nameof(mainWindow));
            }
            
            _mainWindow = mainWindow;
            DeviceService = ServiceProvider.Current.GetService<DeviceService>();
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        public ProgramAllOptions ProgramAllOptions
        {
            get
            {
                return _programAllOptions;
            }
            set
            {
                if (_programAllOptions != value)
                {
                    _programAllOptions = value;
                    OnPropertyChanged(nameof(ProgramAllOptions));
                }
            }
        }

        public int SelectedRouterIndex
        {
            get
            {
                return _selectedRouterIndex;
            }
            // Acts only on a real change. IsEntireSubnetEnabled is updated before
            // SelectedRouterIndex raises its own change notice.
            set
            {
                if (_selectedRouterIndex != value)
                {
                    _selectedRouterIndex = value;
                    OnSetSelectedRouterIndex(value);
                    OnPropertyChanged(nameof(SelectedRouterIndex));
                }
            }
        }

        public ObservableCollection<string> Routers
        {
            get
            {
                return _routers;
            }
        }
        
        public bool IsEntireSubnet
        {
            get
            {
                return _isEntireSubnet;
            }
            set
            {
                if (_isEntireSubnet != value)
                {
                    _isEntireSubnet = value;
                    OnPropertyChanged(nameof(IsEntireSubnet));
                }
            }
        }

        public bool IsEntireSubnetEnabled
        {
            get
            {
                return _isEntireSubnetEnabled;
            }
            set
            {
                if (_isEntireSubnetEnabled != value)
                {
                    _isEntireSubnetEnabled = value;
                    OnPropertyChanged(nameof(IsEntireSubnetEnabled));
                }
            }
        }

        /// <summary>
        /// Created on first access and then reused. Its CanExecute returns true, so
        /// RaiseCanExecuteChanged only makes the UI query again.
        /// </summary>
        public DelegateCommand ProgramAllCommand
        {
            get
            {
                if (_programAllCommand == null)
                {
                    _programAllCommand = new DelegateCommand(OnProgramAllCommandExecuted, OnProgramAllCommandCanExecute);
                }
                
                return _programAllCommand;
            }
        }

        public DelegateCommand TimeSyncCommand
        {
            get
            {
                if (_timeSyncCommand == null)
                {
                    _timeSyncCommand = new DelegateCommand(OnTimeSyncCommandExecuted, OnTimeSyncCommandCanExecute);
                }
                
                return _timeSyncCommand;
            }   
        }
        
        public int CouplingTime
        {
            get
            {
                return _couplingTime;
            }
            // The field keeps the new value even when CommitCouplingTime rejects it. The view
            // therefore shows the entered value next to its validation error, while the project
            // keeps the old one.
            set
            {
                if (_couplingTime != value)
                {
                    _couplingTime = value;
                    CommitCouplingTime(value);
                    OnPropertyChanged(nameof(CouplingTime));
                }
            }
        }

        public DeviceService DeviceService { get; private set; }

        /// <summary>
        /// Marks the project and its content as modified; nothing happens when no project is
        /// loaded. With setLocksModified, each lock in any state other than 0 or 101 is reset to 0
        /// and flagged modified, and the view is refreshed. For example, a lock in state 100
        /// becomes 0 and modified, while one in state 101 is left as it is.
        /// </summary>
        private void SetModified(bool setLocksModified = false)
        {
            if (_mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Project content is modified.");
                
                if (setLocksModified)
                {
                    foreach (var lockNode in _mainWindow.View.Project.Content.CenNodes.SelectMany(x => x.LockNodes))
                    {
                        // Failed and unknown locks are skipped because they already show that they
                        // need programming.
                        if (lockNode.Lock.State != LockStateError && lockNode.Lock.State != LockStateUnknown)
                        {
                            Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                            Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());
                            lockNode.Lock.State = LockStateUnknown;
                            lockNode.Lock.IsModified = true;
                            lockNode.IsModified = true;
                        }
                    }
                }

                _mainWindow.View.Project.Content.IsModified = true;
                _mainWindow.View.Project.IsModified = true;
                
                // Only the lock-reset path refreshes here. CommitState calls this with false and
                // does its own refresh afterwards.
                if (setLocksModified)
                { 
                    _mainWindow.View.Refresh(false);
                }
            }
        }

        private void RefreshCommands()
        {
            ProgramAllCommand.RaiseCanExecuteChanged();
        }

        private void OnSetSelectedRouterIndex(int value)
        {
            // Index 0 is the "All" entry, which has no single router whose subnet could be
            // expanded.
            IsEntireSubnetEnabled = value > 0;
        }

        public TreeNodeViewModel CurrentNodeView
        {
            get
            {
                return _currentNodeView;
            }
            // Has no equality check, so each assignment of a non-null node rebuilds the router
            // list and resets the selection. A null value is only stored. Without a loaded project
            // the value is also only stored.
            set
            {
                _currentNodeView = value;

                if (value != null)
                {
                    if (_mainWindow.View.Project != null)
                    {
                        var cenNodes = _mainWindow.View.Project.Content.CenNodes;
                        // The page is enabled only when the project has at least one central node.
                        IsEnabled = cenNodes.Count > 0;

                        // Both lists are cleared together so that positions in Routers and
                        // _routersCache stay aligned.
                        Routers.Clear();
                        _routersCache.Clear();
                        Routers.Add(Resources.All);
                        
                        // Only nodes whose SegAddrMaster and InstAddrMaster are both nonzero are
                        // listed, sorted by Name. IsGateway chooses between the gateway and router
                        // display formats.
                        cenNodes.Where(x => x.SegAddrMaster != 0 && x.InstAddrMaster != 0).OrderBy(x => x.Name).ForEach(x =>
                        {
                            _routersCache.Add(x);
                            Routers.Add(string.Format(x.IsGateway ? Resources.GatewayNodeItem : Resources.RouterNodeItem, x.Name));
                        });
                        
                        // Resets the scope to all locks and turns the subnet option on for when a
                        // router is picked later.
                        SelectedRouterIndex = 0;
                        IsEntireSubnet = true;
                        // The field is set and the change raised by hand, so that showing the
                        // stored value does not run validation, set IsTextBold or mark anything
                        // modified.
                        _couplingTime = _mainWindow.View.Project.Content.CouplingTime;
                        OnPropertyChanged(nameof(CouplingTime));
                        
                        RefreshCommands();
                    }
                }
            }
        }
        
        /// <summary>
        /// Validates and applies a coupling time to the project. Out-of-range values only set an
        /// error under CouplingTime and leave the project unchanged. A valid value clears the error
        /// and is written to the project. If it differs from the stored value, the node text turns
        /// bold, the general lock config is flagged, and each programmed lock is reset to unknown.
        /// Example: the project holds 8 and the user enters 10, so the project gets 10 and locks in
        /// state 100 drop to 0. Entering 8 again clears the bold text.
        /// </summary>
        private void CommitCouplingTime(int value)
        {
            if (_mainWindow.View.Project != null)
            {
                var isValid =
                    value >= CouplingTimeMinValue &&
                    value <= CouplingTimeMaxValue;

                Errors[nameof(CouplingTime)] =
                    !isValid
                        ? string.Format(Resources.ValueMustBeBetween,
                            CouplingTimeMinValue,
                            CouplingTimeMaxValue)
                        : null;

                if (isValid)
                {
                    // The comparison must happen before the project value is overwritten on the
                    // next line. CouplingTime already holds the new value here.
                    var isTextBold = _mainWindow.View.Project.Content.CouplingTime != CouplingTime;
                    _mainWindow.View.Project.Content.CouplingTime = CouplingTime;
                    _currentNodeView.IsTextBold = isTextBold;

                    if (isTextBold)
                    {
                        _mainWindow.View.Project.Content.IsGeneralLockConfigModified = true;
                        // Changing the coupling time makes locks that were already programmed out
                        // of date. Passing true resets them so they count as needing programming.
                        SetModified(true);
                        _mainWindow.View.RefreshCommands();
                    }
                }
            }
        }

        /// <summary>
        /// Writes programming outcomes back to the locks: 100 when the exception is null, 101
        /// otherwise. The new state is always stored. A lock's IsModified is raised only when it
        /// was false and the state changed, and locks that were already modified stay so. Only when
        /// at least one lock was newly flagged is the project marked, optionally saved, and the
        /// view refreshed. Example: a lock that was 100 and succeeds again stays unmodified, and
        /// nothing is saved.
        /// </summary>
        private void CommitState(IEnumerable<Tuple<LockNode, Exception>> value, bool saveProjectFile)
        {
            if (_mainWindow.View.Project != null)
            {
                var isModified = false;
                foreach (var item in value)
                {
                    var lockNode = item.Item1;
                    var state = item.Item2 == null ? LockStateOk : LockStateError;
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.State != state;
                        
                        if (!isModified && lockNode.IsModified)
                        {
                            isModified = true;
                        }
                    }
                    
                    lockNode.Lock.State = state;
                    Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                }
                
                if (isModified)
                {
                    SetModified(false);

                    if (saveProjectFile)
                    {
                        _mainWindow.View.ProjectService.Save(_mainWindow.View.Project, false);
                    }
                    
                    _mainWindow.View.Refresh(false);
                }
            }
        }

        /// <summary>
        /// Reads the feature bitmask returned by ReadLockNode into separate flags, one bit each
        /// from 0x01 to 0x20. Example: 0x05 sets IsAdvCfgFeature and IsCustomSensorsFeature and
        /// clears the other four.
        /// </summary>
        private static void SetLockFeatureAndAccesses(Lock @lock, int lockFeatures)
        {
            @lock.IsAdvCfgFeature = (lockFeatures & 0x01) != 0;
            @lock.IsDoorMonFeature = (lockFeatures & 0x02) != 0;
            @lock.IsCustomSensorsFeature = (lockFeatures & 0x04) != 0;
            @lock.IsIfScandFireMode =  (lockFeatures & 0x08) != 0;
            @lock.HasBatteryWarning =  (lockFeatures & 0x10) != 0;
            @lock.IsDmErConfigFeature = (lockFeatures & 0x20) != 0;
        }

        private bool OnProgramAllCommandCanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Programs the selected locks on a worker task and reports each lock's outcome. The
        /// command ends at once if the user cancels the save prompt. isCancel and lastLockNode are
        /// written by the worker and read by the continuation, which runs after the worker has
        /// finished.
        /// </summary>
        private void OnProgramAllCommandExecuted(object parameter)
        {
            if (_mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Program all locks. ProgramAllOptions={0}", ProgramAllOptions);
                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel)) return;
                var isCancel = false;
                LockNode lastLockNode = null;

                var progressWindow = new DialogWindowModel();
                var progressView = new ProgressViewModel(progressWindow);
                // Captured on the UI thread before the worker starts. It carries the progress
                // dialog, status text, password prompt and final continuation back to the UI.
                var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

                Utilities.TryContinueWith(Task.Factory.StartNew(
                    () =>
                    {
                        // The worker thread gets the application culture, so resource strings
                        // formatted there match the UI language.
                        App.ApplyCurrentCultureForThread();
                        var result = new List<Tuple<LockNode, Exception>>();

                        // Queued and not awaited. The worker goes on while the dialog opens on the
                        // UI thread.
                        Task.Factory.StartNew(() => progressWindow.Show(), CancellationToken.None,
                            TaskCreationOptions.None, uiScheduler);

                        var whiteList = _mainWindow.View.Project.Content.WhiteList;
                        // First throws when CardCfgs is empty. Because this runs inside the task,
                        // that faults the task and leads to the continuation's IsFaulted branch.
                        var cardCfg = _mainWindow.View.Project.Content.CardCfgs.First();

                        IEnumerable<LockNode> lockNodes = null;
                        // Turns the selector index into a cache position. Example: index 0 gives
                        // -1, which is out of range, so every central node's locks are used. Index
                        // 2 gives cache element 1.
                        var routerIndex = SelectedRouterIndex - 1;
                        if (_routersCache.IsIndexInRange(routerIndex))
                        {
                            var routerNode = _routersCache.ElementAt(routerIndex);
                            // The whole subnet is used only when the option is both enabled and
                            // checked. Otherwise only the router's own locks are taken.
                            if (IsEntireSubnetEnabled && IsEntireSubnet)
                            {
                                lockNodes = GetRouterSubnet(routerNode).SelectMany(x => x.LockNodes);
                            }
                            else
                            {
                                lockNodes = routerNode.LockNodes;
                            }
                        }
                        else
                        {
                            // SelectMany is lazy, so the project's lock lists are enumerated
                            // during the loop below.
                            lockNodes = _mainWindow.View.Project.Content.CenNodes.SelectMany(x => x.LockNodes);
                        }
                        
                        // Opens the device session for the loop. It is released after the loop and
                        // also on the password-cancel path before the early return.
                        DeviceService.WnmInitialize(_mainWindow.View.Project.TempDirectory);
                        foreach (var lockNode in lockNodes)
                        {
                            // Kept for the continuation, which inspects the last visited lock when
                            // the task faults.
                            lastLockNode = lockNode;
                            var program = false;
                            // AllLocks programs every lock. OnlyProgrammingDemand takes locks not in
                            // the Ok state or with Lid 0. WithoutProgrammingDemand takes only Ok
                            // locks. Any other option value programs nothing.
                            if (ProgramAllOptions == ProgramAllOptions.AllLocks)
                            {
                                program = true;
                            }
                            else if (ProgramAllOptions == ProgramAllOptions.OnlyProgrammingDemand)
                            {
                                if (lockNode.Lock.State != LockStateOk || lockNode.Lock.Lid == 0)
                                {
                                    program = true;
                                }
                            }
                            else if (ProgramAllOptions == ProgramAllOptions.WithoutProgrammingDemand)
                            {
                                if(lockNode.Lock.State == LockStateOk)
                                {
                                    program = true;
                                }
                            }
                            
                            if (program)
                            {
                                // Copied into locals so that the status update queued to the UI
                                // thread shows this lock, even if it runs after the loop has moved
                                // on.
                                var title = lockNode.Name;
                                var address = lockNode.InstAddrSlave;
                                Task.Factory.StartNew(
                                    () =>
                                        progressView.ProgressStatus =
                                            string.Format(Resources.ProgramLock, title, address), CancellationToken.None,
                                    TaskCreationOptions.None, uiScheduler);

                                Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                                Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());
                                Exception error = null;
                                try
                                {
                                    // The target site ID comes from the project, while oldSid and
                                    // oldSidExt come from the lock as last stored. Together they
                                    // decide below whether the lock must be reset first.
                                    var lockNodeVersion = lockNode.Version;
                                    var sid = _mainWindow.View.Project.Content.Sid;
                                    var oldSid = lockNode.Lock.Sid;
                                    var sidExt = _mainWindow.View.Project.Content.SidExt;
                                    var oldSidExt = lockNode.Lock.SidExt;
                                    var lid = lockNode.Lock.Id;
                                    var phi = lockNode.Lock.Phi;
                                    var equipment = lockNode.Lock.Equipment;
                                    // The lock's own password is used when it has one, and the
                                    // project password otherwise.
                                    var spwd = lockNode.Lock.Spwd ?? _mainWindow.View.Project.Content.Spwd;

                                    // A lock without a known node version, phi or equipment is
                                    // read from the device first. ReadLockNode fills arrays, and
                                    // the first element of each is used. An empty or null array
                                    // falls back to 0 or "-". Example: an empty phis array leaves
                                    // phi 0.
                                    if (lockNodeVersion == 0 || phi == 0 || string.IsNullOrEmpty(equipment))
                                    {
                                        var lockFeatures = 0;
                                        var lockType = 0;
                                        
                                        DeviceService.ReadLockNode(address,
                                            out var phis,
                                            out var sids,
                                            out var lids,
                                            out var version,
                                            out lockNodeVersion,
                                            out var versions,
                                            out var equipments,
                                            lockNode.Lock.Spwd ?? _mainWindow.View.Project.Content.Spwd,
                                            out lockFeatures,
                                            out var lockHWVers,
                                            out lockType);

                                        phi = phis != null && phis.Length > 0 ? phis[0] : 0;
                                        oldSid = sids != null && sids.Length > 0 ? sids[0] : 0;
                                        var lockVersion = versions != null && versions.Length > 0 ? versions[0] : "-";
                                        equipment = equipments != null && equipments.Length > 0 ? equipments[0] : "-";

                                        // The read values are stored on the node, so a later run
                                        // that finds version, phi and equipment set skips the
                                        // read.
                                        lockNode.Version = lockNodeVersion;
                                        lockNode.VersionText = version;
                                        lockNode.Lock.Version = lockVersion;
                                        lockNode.Lock.Phi = phi;
                                        lockNode.Lock.Equipment = equipment;

                                        lockNode.Lock.Phis = phis;
                                        lockNode.Lock.Sids = sids;
                                        lockNode.Lock.Lids = lids;
                                        lockNode.Lock.Versions = versions;
                                        lockNode.Lock.Equipments = equipments;
                                        lockNode.Lock.VersionChrs = lockHWVers;
                                        lockNode.Lock.Features = lockFeatures;
                                        lockNode.Lock.LockType = lockType;

                                        // Turns the raw features value into the separate flags
                                        // that the door monitor choice below depends on.
                                        SetLockFeatureAndAccesses(lockNode.Lock, lockFeatures);
                                    }

                                    // && binds tighter than ||, so this is (oldSid nonzero and
                                    // different) or (oldSidExt nonzero and different). A lock with
                                    // 0 in both has no prior site and goes to the password
                                    // comparison branch instead.
                                    if (oldSid != 0 && oldSid != sid || oldSidExt != 0 && oldSidExt != sidExt)
                                    {
                                        // The password dialog must run on the UI thread. The
                                        // worker polls with Wait(0) and processes application
                                        // events until the dialog task completes.
                                        var promptForPassword =
                                            Task.Factory.StartNew(() => PromptForPassword(), CancellationToken.None,
                                                TaskCreationOptions.None, uiScheduler);
                                        try
                                        {
                                            do
                                            {
                                                Utilities.ProcessAppEvents();
                                            } while (!promptForPassword.Wait(0));
                                        }
                                        catch (AggregateException ex)
                                        {
                                            // The inner exception is rethrown and caught by this
                                            // lock's catch below. It becomes this lock's error,
                                            // and the loop continues.
                                            throw ex.InnerException;
                                        }

                                        // A null result means the dialog was not confirmed. The
                                        // session is released, isCancel is set, and the partial
                                        // result is returned. The continuation then returns
                                        // without committing states or showing a status list.
                                        if (promptForPassword.Result != null)
                                        {
                                            // Resets the lock with a key made from the entered
                                            // password before it is programmed into the project's
                                            // site.
                                            DeviceService.ResetLock(NativeMethods.DeviceType.LockNode, address,
                                                lockNodeVersion, phi,
                                                DeviceService.CreateKey(Utilities.ConvertToString(
                                                    promptForPassword.Result)));
                                        }
                                        else
                                        {
                                            DeviceService.WnmRelease();
                                            isCancel = true;
                                            return result;
                                        }
                                    }
                                    else
                                    {
                                        // Same site, but the lock has its own password that
                                        // differs from the project's. The lock is reset with its
                                        // current password and then programmed with the project
                                        // password. When Lock.Spwd is null, spwd already equals
                                        // the project password and no reset happens.
                                        if (!spwd.SequenceEqual(_mainWindow.View.Project.Content.Spwd))
                                        {
                                            DeviceService.ResetLock(NativeMethods.DeviceType.LockNode, address,
                                                lockNodeVersion, phi, spwd);
                                            spwd = _mainWindow.View.Project.Content.Spwd;
                                        }
                                    }

                                    // The project coupling time is copied onto the lock first,
                                    // because lockParams below reads it from the lock.
                                    lockNode.Lock.CouplingTime200ms = _mainWindow.View.Project.Content.CouplingTime;
                                    lockNode.Lock.AdvSupport14443A = cardCfg.Is14443A;

                                    lockNode.Lock.AdvSupport14443B = cardCfg.Is14443B;
                                    var isUniqueId = cardCfg.IsUniqueId;
                                    // UidIdx 0 forces unique-ID mode and takes 14443-B support
                                    // from Is14443BExt instead of Is14443B.
                                    if (cardCfg.UidIdx == 0)
                                    {
                                        isUniqueId = true;
                                        lockNode.Lock.AdvSupport14443B = cardCfg.Is14443BExt;
                                    }

                                    // BasicCfg packs the lock options into bits. Bit 0 is always
                                    // set, and bits 1, 2, 4 and 8 to 14 follow the flags shown.
                                    // Example: unique ID plus 14443-A only gives 1 | 2 | 8192 =
                                    // 8195.
                                    var lockParams = new NativeMethods.LockParam
                                    {
                                        SidExt = (uint) sidExt,
                                        ReturnTimeout = (uint) cardCfg.ReturnTimeout,
                                        BasicCfg = (uint) ((isUniqueId
                                                               ? 1 << 1
                                                               : 0) | (lockNode.Lock.IsOfficeMode
                                                               ? 1 << 2
                                                               : 0) | (lockNode.Lock.IsScandFireMode
                                                               ? 1 << 4
                                                               : 0) |
                                                           (lockNode.Lock.IsSuppScanFireModeSign
                                                               ? 1 << 10
                                                               : 0) | 1 << 0 |
                                                           (lockNode.Lock.IsAllAtEmptyWhiteList
                                                               ? 1 << 8
                                                               : 0) | (lockNode.Lock.IsNoBeep
                                                               ? 1 << 9
                                                               : 0) | (lockNode.Lock.IsAlwaysTxUid
                                                               ? 1 << 11
                                                               : 0) |
                                                           (lockNode.Lock.AdvDataAndUidMixedMode
                                                               ? 1 << 12
                                                               : 0) | (lockNode.Lock.AdvSupport14443A
                                                               ? 1 << 13
                                                               : 0) |
                                                           (lockNode.Lock.AdvSupport14443B
                                                               ? 1 << 14
                                                               : 0)),
                                        ScanFiremodeTime = lockNode.Lock.ScandFiremodeTime,
                                        CouplingTime200ms = lockNode.Lock.CouplingTime200ms
                                    };
                                    
                                    // Neither struct is sent when the lock has no advanced-config
                                    // or door-monitor feature. Advanced config alone sends
                                    // default-valued structs, and the door-monitor feature sends
                                    // them filled from the lock's settings.
                                    NativeMethods.SDoorMonCfg? doorMonCfgStruct = null;
                                    NativeMethods.SDoorMonCfgExt? doorMonCfgStructExt = null;

                                    if (lockNode.Lock.IsAdvCfgFeature && doorMonCfgStruct == null &&
                                        doorMonCfgStructExt == null)
                                    {
                                        doorMonCfgStruct = new NativeMethods.SDoorMonCfg();
                                        doorMonCfgStructExt = new NativeMethods.SDoorMonCfgExt();
                                    }

                                    // Replaces the defaults set above with the lock's configured
                                    // door monitor and extended sensor settings.
                                    if (lockNode.Lock.IsDoorMonFeature)
                                    {
                                        doorMonCfgStruct = new NativeMethods.SDoorMonCfg
                                        {
                                            ScanCycleMS = lockNode.Lock.ScanCycleMS,
                                            DoorOpenAlarmS = lockNode.Lock.DoorOpenAlarmS,
                                            MaxBoltPos = lockNode.Lock.MaxBoltPos,
                                            SecureBoltPos = lockNode.Lock.SecureBoltPos,
                                            IsRightDoorHinge = lockNode.Lock.IsRightDoorHinge,
                                            IsOnDoorOpenEventLog = lockNode.Lock.IsOnDoorOpenEventLog,
                                            IsOnDoorOpenEventWN = lockNode.Lock.IsOnDoorOpenEventWN,
                                            IsOnBoltEventLog = lockNode.Lock.IsOnBoltEventLog,
                                            IsOnBoltEventWN = lockNode.Lock.IsOnBoltEventWN,
                                            IsOnAlarm = lockNode.Lock.IsOnAlarm,
                                            DmEventQueueingDisabled = lockNode.Lock.DmEventQueueingDisabled,
                                            AccessEventQueueingEnabled = lockNode.Lock.AccessEventQueueingEnabled
                                        };
                                        doorMonCfgStructExt = new NativeMethods.SDoorMonCfgExt
                                        {
                                            ScandFireMode = lockNode.Lock.ScandFireMode,
                                            OnDoorHandleLog = lockNode.Lock.OnDoorHandleLog,
                                            OnDoorHandleWN = lockNode.Lock.OnDoorHandleWN,
                                            DoorOpenSensInv = lockNode.Lock.DoorOpenSensInv,
                                            BoltSensInv = lockNode.Lock.BoltSensInv,
                                            ExternalSensorType = lockNode.Lock.ExternalSensorType
                                        };
                                    }


                                    // With unique ID and a short UID setup present, only that
                                    // setup is sent. Otherwise all of the card config's setups are
                                    // sent.
                                    var cardCfgSetups = cardCfg.IsUniqueId && cardCfg.ShortUidSetup != null
                                        ? new[] {cardCfg.ShortUidSetup}
                                        : cardCfg.Setups.ToArray();
                                    // UidIdx selects the card template ID from the shared
                                    // CardCfg.Uids table, so it must be a valid index into it.
                                    var cardTmplId = CardCfg.Uids[cardCfg.UidIdx];
                                    // Passed by reference so the device call can return an updated
                                    // block. An empty array stands in when none is stored.
                                    var cardBlock = cardCfg.CardBlock != null ? cardCfg.CardBlock : new byte[0];
                                    DeviceService.ProgramLock(NativeMethods.DeviceType.LockNode, address,
                                        lockNodeVersion, phi, sid, lid, cardTmplId, cardCfg.Params.ToArray(), lockParams,
                                        cardCfgSetups, whiteList, spwd, doorMonCfgStruct, doorMonCfgStructExt,
                                        ref cardBlock);

                                    // These values are stored only after ProgramLock returns
                                    // without an exception, so a failed lock keeps its previous
                                    // site data.
                                    lockNode.Lock.Spwd = spwd;
                                    lockNode.Lock.Sid = sid;
                                    lockNode.Lock.SidExt = sidExt;
                                    lockNode.Lock.Lid = lid;

                                    // The white-list programming time is recorded only when the
                                    // list has entries.
                                    if (whiteList.Count > 0)
                                    {
                                        lockNode.Lock.WhiteListProgTime = DateTime.Now;
                                    }

                                    // The returned card block is saved on the shared card config,
                                    // so each following lock in this run receives the updated
                                    // block.
                                    cardCfg.CardBlock = cardBlock;
                                }
                                catch (Exception ex)
                                {
                                    // Any failure, including a rethrown password-dialog error, is
                                    // kept for this lock, and the loop goes on with the next one.
                                    error = ex;
                                    Logger.Log.Write(Verbosity.Error, error.ToString());
                                }

                                // Each selected lock adds one entry, with a null exception meaning
                                // success.
                                result.Add(new Tuple<LockNode, Exception>(lockNode, error));
                            }
                        }
                        DeviceService.WnmRelease();
                        return result;
                    }), x =>
                {
                    // The progress dialog is closed first, in both the success and the fault
                    // branch.
                    progressWindow.DialogResult = false;
                    if (!x.IsFaulted)
                    {
                        // A cancelled password prompt ends the run silently. No states are
                        // committed and no status list is shown.
                        if (isCancel)
                        {
                            return;
                        }
                        
                        Logger.Log.Write(Verbosity.Info, "All locks programmed");
                        // Sets each lock's state and saves the project if any lock's modified flag
                        // was newly raised.
                        CommitState(x.Result, true);

                        // Lists every processed lock, numbered from 1, with an Ok or Error image
                        // and the error message when the lock failed.
                        if (x.Result.Any())
                        {
                            var locksProgStatusWindow = new DialogWindowModel();
                            var locksProgStatusView = new LocksStatusViewModel(locksProgStatusWindow,
                                Resources
                                    .LocksProgrammingStatusLabel);
                            var i = 1;
                            foreach (var item in x.Result)
                            {
                                var lockNode = item.Item1;
                                var error = item.Item2;
                                locksProgStatusView.Items.Add(
                                    new LockStatusViewModel
                                    {
                                        Sequence = i.ToString(),
                                        Node = string.Format(Resources.LockItem, lockNode.Name),
                                        ImageUri = error == null
                                            ? "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png"
                                            : "pack://application:,,,/SmartIntego;component/Resources/Images/Error.png",
                                        Status = error == null
                                            ? string.Format("{0}", Resources.Ok)
                                            : string.Format("{0}, {1}", Resources.Failed, error.Message)
                                    });
                                i++;
                            }

                            locksProgStatusWindow.Show();
                            return;
                        }

                        // Reached when the option selected no locks, so the result list is empty.
                        new MessageWindowModel
                            {
                                Title =
                                    $"{Resources.SaveProject} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}",
                                Message = Resources.NoLocksWereProgrammed,
                                MessageBoxButton = MessageBoxButton.OK,
                                MessageBoxImage = MessageBoxImage.Information,
                                MessageBoxResult = MessageBoxResult.OK
                            }
                            .Show();
                    }
                    else
                    {
                        // The task faulted outside the per-lock handling. When the message
                        // contains the "0x80004012" text and the last lock has hardware version
                        // strings, each string is split on '.' and ' ' and its first three parts
                        // are parsed. A string such as "1.2.4 x" gives version 1.2.4 and replaces
                        // the message with a fixed German-language notice. A parse error is logged
                        // and the formatted message is kept.
                        var message = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, message);
                        if((lastLockNode != null) && message.Contains("0x80004012") && lastLockNode.Lock.VersionChrs != null)
                        {
                            try
                            {
                                foreach (string chrsVersion in lastLockNode.Lock.VersionChrs)
                                {
                                    if (chrsVersion != null)
                                    {
                                        string[] parts = chrsVersion.Split(new char[] { '.', ' ' });
                                        Version version = new Version(Int32.Parse(parts[0]), Int32.Parse(parts[1]), Int32.Parse(parts[2]));
                                        if (version == new Version(1, 2, 4))
                                        {
                                            message = "Diese Schließung wird aufgrund einer nicht freigegeben Version der CardReader FW mit dieser Version des SI Tools nicht unterstützt. Bitte melden Sie sich bei support@lockvendor.example für einen kostenlosen Austausch.";
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Write(Verbosity.Error, "Failed to create SMRI-412 message. {0}", ex.ToString());
                            }
                        }

                        // The message view is bound to the window through its constructor, so the
                        // dialog shows the chosen text.
                        var errWindow = new DialogWindowModel();
                        var errView = new MessageViewModel(errWindow) {MessageType = MessageType.Error, Message = message};
                        errWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler);
            }
        }

        /// <summary>
        /// Returns the given router plus every central node reachable by matching a node's
        /// SegAddrMaster to another's SegAddrSlave, followed transitively. With no project it
        /// returns an empty set. Example: router A has master 5, B has slave 5 and master 7, and C
        /// has slave 7, giving {A, B, C}.
        /// </summary>
        private IEnumerable<CenNode> GetRouterSubnet(CenNode node)
        {
            var result = new HashSet<CenNode>();
            
            if (_mainWindow.View.Project != null)
            {
                var nodes = _mainWindow.View.Project.Content.CenNodes;
                result.Add(node);
                GetRouterSubnet(nodes, nodes.Where(x => node.SegAddrMaster == x.SegAddrSlave), result);
            }
            
            return result;
        }

        /// <summary>
        /// The full node list is searched again for each newly collected child, so every level costs
        /// one pass over the project's nodes.
        /// </summary>
        private void GetRouterSubnet(IEnumerable<CenNode> nodes, IEnumerable<CenNode> childNodes, HashSet<CenNode> result)
        {
            foreach (var childNode in childNodes)
            {
                // Add returns false for a node already collected. This stops loops between nodes
                // and keeps each node once, so no lock is visited twice.
                if (result.Add(childNode))
                    GetRouterSubnet(nodes, nodes.Where(x => childNode.SegAddrMaster == x.SegAddrSlave), result);
            }
        }

        /// <summary>
        /// Must run on the UI thread, where the dialog is shown. It returns the entered password
        /// only when the dialog result is true, and null for false or no result.
        /// </summary>
        private System.Security.SecureString PromptForPassword()
        {
            Logger.Log.Write(Verbosity.Info, "Prompt for password");
            var passwordWindow = new DialogWindowModel();
            var passwordView = new PasswordViewModel(passwordWindow);
            var dialogResult = passwordWindow.Show();
            Logger.Log.Write(Verbosity.Info, "Prompt for password result={0}", dialogResult);
            return (dialogResult == true) ? passwordView.Pwd : null;
        }

        private bool OnTimeSyncCommandCanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Sets the clock of the selected locks, using the same router scope and ProgramAllOptions
        /// filter as programming. It needs no password prompt or reset, and it neither changes lock
        /// states nor saves the project. Each lock with a known node version gets IKLockSetTime
        /// with its phi and password. A nonzero return code becomes that lock's error.
        /// </summary>
        private void OnTimeSyncCommandExecuted(object parameter)
        {
            if (_mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Time sync locks. ProgramAllOptions={0}", ProgramAllOptions);
                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel)) return;

                LockNode lastLockNode = null;

                var progressWindow = new DialogWindowModel();
                var progressView = new ProgressViewModel(progressWindow);
                var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

                Utilities.TryContinueWith(Task.Factory.StartNew(
                    () =>
                    {
                        App.ApplyCurrentCultureForThread();
                        var result = new List<Tuple<LockNode, Exception>>();

                        Task.Factory.StartNew(() => progressWindow.Show(), CancellationToken.None,
                            TaskCreationOptions.None, uiScheduler);

                        IEnumerable<LockNode> lockNodes = null;
                        // Same mapping as programming: index 0 gives -1, which is out of range,
                        // and selects every central node's locks.
                        var routerIndex = SelectedRouterIndex - 1;
                        if (_routersCache.IsIndexInRange(routerIndex))
                        {
                            var routerNode = _routersCache.ElementAt(routerIndex);
                            if (IsEntireSubnetEnabled && IsEntireSubnet)
                            {
                                lockNodes = GetRouterSubnet(routerNode).SelectMany(x => x.LockNodes);
                            }
                            else
                            {
                                lockNodes = routerNode.LockNodes;
                            }
                        }
                        else
                        {
                            lockNodes = _mainWindow.View.Project.Content.CenNodes.SelectMany(x => x.LockNodes);
                        }
                        
                        DeviceService.WnmInitialize(_mainWindow.View.Project.TempDirectory);
                        foreach (var lockNode in lockNodes)
                        {
                            lastLockNode = lockNode;
                            var program = false;
                            if (ProgramAllOptions == ProgramAllOptions.AllLocks)
                            {
                                program = true;
                            }
                            else if (ProgramAllOptions == ProgramAllOptions.OnlyProgrammingDemand)
                            {
                                if (lockNode.Lock.State != LockStateOk || lockNode.Lock.Lid == 0)
                                {
                                    program = true;
                                }
                            }
                            else if (ProgramAllOptions == ProgramAllOptions.WithoutProgrammingDemand)
                            {
                                if(lockNode.Lock.State == LockStateOk)
                                {
                                    program = true;
                                }
                            }

                            if (program)
                            {
                                var title = lockNode.Name;
                                var address = lockNode.InstAddrSlave;
                                // The address is shown as four hex digits. For example, address
                                // 163 appears as 0x00A3.
                                Task.Factory.StartNew(
                                    () =>
                                        progressView.ProgressStatus =
                                            $"Time Synchronizing Lock ({title}, (0x{address:X4})"
                                    , CancellationToken.None,
                                    TaskCreationOptions.None, uiScheduler);

                                Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                                Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());
                                Exception error = null;
                                try
                                {
                                    var version = lockNode.Version;
                                    if (version == 0)   // not identified
                                    {
                                        // continue also skips result.Add, so an unidentified lock
                                        // does not appear in the status list at all.
                                        continue;
                                    }

                                    // Builds the device descriptor straight from the lock's slave
                                    // address and stored version, without a prior device read.
                                    var device = new NativeMethods.Device
                                    {
                                        DeviceType = NativeMethods.DeviceType.LockNode,
                                        WnAddress = lockNode.InstAddrSlave,
                                        LockNodeVersion = version,
                                        Reserved = 0
                                    };

                                    var spwd = lockNode.Lock.Spwd ?? _mainWindow.View.Project.Content.Spwd;
                                    var ret = NativeMethods.IKLockSetTime(device, lockNode.Lock.Phi, spwd);
                                    // Turns a nonzero native return code into an exception
                                    // carrying the native error text. The catch below records it
                                    // against this lock.
                                    if (ret != 0)
                                        throw new NativeMethods.Win32Exception("IKLockSetTime", ret, NativeMethods.GetErrorString(ret));
                                }
                                catch (Exception ex)
                                {
                                    error = ex;
                                    Logger.Log.Write(Verbosity.Error, error.ToString());
                                }

                                result.Add(new Tuple<LockNode, Exception>(lockNode, error));
                            }
                        }
                        DeviceService.WnmRelease();
                        return result;
                    }), x =>
                {
                    // Unlike programming, the success branch only reports results. No lock state
                    // is committed and nothing is saved.
                    progressWindow.DialogResult = false;
                    if (!x.IsFaulted)
                    {
                        Logger.Log.Write(Verbosity.Info, "Time sync locks finished.");
                        // Empty when the option selected no locks or each selected lock had
                        // version 0.
                        if (x.Result.Any())
                        {
                            var locksProgStatusWindow = new DialogWindowModel();
                            var locksProgStatusView = new LocksStatusViewModel(locksProgStatusWindow,
                                "Locks time synchronization status:");
                            var i = 1;
                            foreach (var item in x.Result)
                            {
                                var lockNode = item.Item1;
                                var error = item.Item2;
                                locksProgStatusView.Items.Add(
                                    new LockStatusViewModel
                                    {
                                        Sequence = i.ToString(),
                                        Node = string.Format(Resources.LockItem, lockNode.Name),
                                        ImageUri = error == null
                                            ? "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png"
                                            : "pack://application:,,,/SmartIntego;component/Resources/Images/Error.png",
                                        Status = error == null
                                            ? string.Format("{0}", Resources.Ok)
                                            : string.Format("{0}, {1}", Resources.Failed, error.Message)
                                    });
                                i++;
                            }

                            locksProgStatusWindow.Show();
                            return;
                        }

                        new MessageWindowModel
                            {
                                Title =
                                    $"{Resources.SaveProject} - {Utilities.GetAssemblyTitle()} V{Utilities.GetAssemblyVersion()}",
                                Message = "No locks were time synchronized.",
                                MessageBoxButton = MessageBoxButton.OK,
                                MessageBoxImage = MessageBoxImage.Information,
                                MessageBoxResult = MessageBoxResult.OK
                            }
                            .Show();
                    }
                    else
                    {
                        // Same error handling as programming: a matching error code plus a
                        // last-lock hardware version of 1.2.4 replaces the message with the fixed
                        // notice, and parse failures are logged.
                        var message = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, message);
                        if ((lastLockNode != null) && message.Contains("0x80004012") && lastLockNode.Lock.VersionChrs != null)
                        {
                            try
                            {
                                foreach (string chrsVersion in lastLockNode.Lock.VersionChrs)
                                {
                                    if (chrsVersion != null)
                                    {
                                        string[] parts = chrsVersion.Split(new char[] { '.', ' ' });
                                        Version version = new Version(Int32.Parse(parts[0]), Int32.Parse(parts[1]), Int32.Parse(parts[2]));
                                        if (version == new Version(1, 2, 4))
                                        {
                                            message = "Diese Schließung wird aufgrund einer nicht freigegeben Version der CardReader FW mit dieser Version des SI Tools nicht unterstützt. Bitte melden Sie sich bei support@lockvendor.example für einen kostenlosen Austausch.";
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Write(Verbosity.Error, "Failed to create SMRI-412 message. {0}", ex.ToString());
                            }
                        }
                        var errWindow = new DialogWindowModel();
                        var errView = new MessageViewModel(errWindow){MessageType = MessageType.Error, Message = message};
                        errWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler);
            }
        }
    }
}
