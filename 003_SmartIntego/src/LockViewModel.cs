/*
 * Backs the detail panel for one lock in a project tree. Its properties mirror the LockNode held
 * in the selected tree node's Tag, and its commands talk to the physical lock through
 * DeviceService or NativeMethods: they read, program, reset, emergency-open, time-sync it and
 * fetch its access list. Selecting a node copies its values in through CurrentNodeView. After
 * that, editing a bound property runs a matching Commit method, which writes the value back into
 * the LockNode, marks the node and the project modified and bolds the tree text. Device commands
 * capture values on the UI thread, do device work in a background task between WnmInitialize and
 * WnmRelease, then apply results in continuations on the UI scheduler. Command availability is
 * recomputed through RefreshCommands whenever the node, device option, state or validation errors
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace SmartIntego
{
    public sealed class LockViewModel : ViewModelBase
    {
        // Fields...
        private readonly MainWindowModel _mainWindow;
        private int _id;
        private string _name;
        private int _wnAddress;
        private string _deviceAddress;
        private string _chipId;
        private string _lockNodeVersionText;
        private string _lockVersion;
        private string[] _lockVersions;
        private string[] _chrsVersions;
        private string _versionText;
        private string _versionLockText;
        /// <summary>
        /// Starts as "-" so the panel shows a dash before any node is loaded. The LockEquipment
        /// setter keeps that convention by storing "-" for null or empty input.
        /// </summary>
        private string _lockEquipment = "-";
        private int _sid;
        private int _sidActual;
        private int _sidExt;
        private int _sidExtActual;
        private int _lid;
        private int _lidActual;
        /// <summary>
        /// Raw Phi value of the lock. Zero disables AccessList, DoorMonitoring and
        /// EmergencyOpening. With SmartCdMp or BleStick it also disables Program, while WaveNet
        /// programming reads the Phi from the lock first.
        /// </summary>
        private int _phi;
        private string _phiText;
        private bool _isOfficeMode;
        private bool _isScandFireModeEnabled;
        private bool _isScandFireMode;
        private int _scandFireModeTime;
        private bool _isScandFireModeSignal;
        private bool _isAdvCfgFeature;
        private bool _isDoorMonFeature;
        private bool _isCustomSensorsFeature;
        private bool _isAllAtEmptyWhiteList;
        private bool _isAllAtEmptyWhiteListEnabled;
        private bool _isNoBeep;
        private bool _isAlwaysTxUid;
        private bool _isAlwaysTxUidEnabled;
        private bool _isUidMixedMode;
        private bool _isUidMixedModeEnabled;
        private string _orderData;
        private string _status;
        private string _statusImageUri;
        private bool _isBatteryWarning;

        // Buttons...
        private DelegateCommand _readCommand;
        private DelegateCommand _programCommand;
        private DelegateCommand _resetCommand;
        /// <summary>
        /// Selects the transport for every device command. WaveNet maps to DeviceType.LockNode,
        /// BleStick to DeviceType.BleStick, and any other value falls back to DeviceType.SmartCdMp.
        /// </summary>
        private ProgramDeviceOptions _programDeviceOptions;
        private DelegateCommand _accessListCommand;
        private DelegateCommand _doorMonitoringCommand;
        private DelegateCommand _emergencyOpeningCommand;
        private DelegateCommand _timeSyncCommand;
        /// <summary>
        /// Holds the tree node whose Tag is the LockNode being edited. Every Commit method checks
        /// it for null before writing back, which is what lets CurrentNodeView load values without
        /// marking the node modified.
        /// </summary>
        private TreeNodeViewModel _currentNodeView;


        // Constructors...
        public LockViewModel(MainWindowModel mainWindow)
        {
            // The view-model reaches the project, the left panel and the project service through
            // this reference on almost every path, so a null window is rejected up front.
            if (mainWindow == null)
            {
                throw new ArgumentNullException("mainWindow");
            }

            // Init 
            this._mainWindow = mainWindow;
            // A single DeviceService instance is resolved once and used by all device commands.
            // The constructor then runs OnSetVersionText with every version input still null, so
            // VersionText starts as "-" and VersionLockText as " / -".
            this.DeviceService = ServiceProvider.Current.GetService<DeviceService>();
            // The commands read this entry before any fire mode time is set; null means valid.
            this.Errors["ScandFireModeTime"] = null;

            // OnSetVersionText
            this.OnSetVersionText();
        }


        // Properties...

        public int Id
        {
            get { return _id; }

            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Name is the only identity property with write-back. Id, WnAddress, DeviceAddress and
        /// ChipId only notify bindings and never touch the LockNode.
        /// </summary>
        public string Name
        {
            get { return _name; }

            set
            {
                if (_name != value)
                {
                    _name = value;
                    // The write-back runs before the change notification, so the tree text and
                    // modified flags are already updated when bindings refresh.
                    OnSetName(value);
                    OnPropertyChanged("Name");
                }
            }
        }

        public int WnAddress
        {
            get { return _wnAddress; }

            set
            {
                if (_wnAddress != value)
                {
                    _wnAddress = value;
                    OnPropertyChanged("WnAddress");
                }
            }
        }

        public string DeviceAddress
        {
            get { return _deviceAddress; }

            set
            {
                if (_deviceAddress != value)
                {
                    _deviceAddress = value;
                    OnPropertyChanged("DeviceAddress");
                }
            }
        }

        public string ChipId
        {
            get { return _chipId; }
            set
            {
                if (_chipId != value)
                {
                    _chipId = value;
                    OnPropertyChanged("ChipId");
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification. CommitLock compares and copies it. A
        /// value of 0 disables the Reset, AccessList, DoorMonitoring and EmergencyOpening commands
        /// and makes ProgramCommand read the lock before programming.
        /// </summary>
        public int LockNodeVersion { get; set;}

        /// <summary>
        /// None of the four version inputs (this one, LockVersion, LockVersions, ChrsVersions)
        /// raises a change for itself. Each one rebuilds VersionText and VersionLockText, and those
        /// two carry the notifications.
        /// </summary>
        public string LockNodeVersionText
        {
            get
            {
                return _lockNodeVersionText;
            }

            set
            {
                if (_lockNodeVersionText != value)
                {
                    _lockNodeVersionText = value;
                    this.OnSetVersionText();
                }
            }
        }

        public string LockVersion
        {
            get
            {
                return _lockVersion;
            }

            set
            {
                if (_lockVersion != value)
                {
                    _lockVersion = value;
                    this.OnSetVersionText();
                }
            }
        }

        /// <summary>
        /// The equality check compares array references. Assigning the same array instance again
        /// does not rebuild the text, but a new array with equal contents does.
        /// </summary>
        public string[] LockVersions
        {
            get
            {
                return _lockVersions;
            }

            set
            {
                if (_lockVersions != value)
                {
                    _lockVersions = value;
                    this.OnSetVersionText();
                }
            }
        }

        public string[] ChrsVersions
        {
            get
            {
                return _chrsVersions;
            }

            set
            {
                if (_chrsVersions != value)
                {
                    _chrsVersions = value;
                    this.OnSetVersionText();
                }
            }
        }


        public string VersionText
        {
            get { return _versionText; }

            set
            {
                if (_versionText != value)
                {
                    _versionText = value;
                    OnPropertyChanged("VersionText");
                }
            }
        }

        public string VersionLockText
        {
            get { return _versionLockText; }

            set
            {
                if (_versionLockText != value)
                {
                    _versionLockText = value;
                    OnPropertyChanged("VersionLockText");
                }
            }
        }


        /// <summary>
        /// Holds the project's SID, copied from Project.Content.Sid when a node is selected.
        /// SidActual holds the SID last read from or written to the lock itself.
        /// </summary>
        public int Sid
        {
            get { return _sid; }

            set
            {
                if (_sid != value)
                {
                    _sid = value;
                    OnPropertyChanged("Sid");
                }
            }
        }

        /// <summary>
        /// ValidateSidAndSidExt attaches an error to this property name when the lock reports a
        /// non-zero SID that differs from Sid.
        /// </summary>
        public int SidActual
        {
            get { return _sidActual; }

            set
            {
                if (_sidActual != value)
                {
                    _sidActual = value;
                    OnPropertyChanged("SidActual");
                }
            }
        }

        public int SidExt
        {
            get { return _sidExt; }

            set
            {
                if (_sidExt != value)
                {
                    _sidExt = value;
                    OnPropertyChanged("SidExt");
                }
            }
        }

        public int SidExtActual
        {
            get { return _sidExtActual; }

            set
            {
                if (_sidExtActual != value)
                {
                    _sidExtActual = value;
                    OnPropertyChanged("SidExtActual");
                }
            }
        }

        /// <summary>
        /// Lid is filled from the lock's Id field and LidActual from its Lid field. Program writes
        /// Lid to the lock, and Read and Reset update LidActual.
        /// </summary>
        public int Lid
        {
            get { return _lid; }

            set
            {
                if (_lid != value)
                {
                    _lid = value;
                    OnPropertyChanged("Lid");
                }
            }
        }

        public int LidActual
        {
            get { return _lidActual; }

            set
            {
                if (_lidActual != value)
                {
                    _lidActual = value;
                    OnPropertyChanged("LidActual");
                }
            }
        }

        /// <summary>
        /// Setting Phi raises no change for Phi itself. It rebuilds PhiText, which carries the
        /// notification.
        /// </summary>
        public int Phi
        {
            get { return _phi; }

            set
            {
                if (_phi != value)
                {
                    _phi = value;
                    this.OnSetPhiText();
                }
            }
        }

        public string PhiText
        {
            get { return _phiText; }

            set
            {
                if (_phiText != value)
                {
                    _phiText = value;
                    OnPropertyChanged("PhiText");
                }
            }
        }

        /// <summary>
        /// Like every other Commit-backed setter here, the field is updated before CommitOfficeMode
        /// runs, because the commit reads the new value back through the property.
        /// </summary>
        public bool IsOfficeMode
        {
            get
            {
                return _isOfficeMode;
            }

            set
            {
                if (_isOfficeMode != value)
                {
                    _isOfficeMode = value;
                    this.CommitOfficeMode();
                    OnPropertyChanged("IsOfficeMode");
                }
            }
        }

        /// <summary>
        /// This setter has no write-back. The value comes from the lock's IsIfScandFireMode flag
        /// (feature bit 8) and only reflects whether the fire-mode settings are offered.
        /// </summary>
        public bool IsScandFireModeEnabled
        {
            get
            {
                return _isScandFireModeEnabled;
            }

            set
            {
                if (_isScandFireModeEnabled != value)
                {
                    _isScandFireModeEnabled = value;
                    OnPropertyChanged("IsScandFireModeEnabled");
                }
            }
        }

        public bool IsScandFireMode
        {
            get
            {
                return _isScandFireMode;
            }

            set
            {
                if (_isScandFireMode != value)
                {
                    _isScandFireMode = value;
                    this.CommitScandFireMode();
                    OnPropertyChanged("IsScandFireMode");
                }
            }
        }

        /// <summary>
        /// A value outside 30..240 is still stored and shown, but OnSetScandFireModeTime then
        /// records a validation error instead of committing it to the lock.
        /// </summary>
        public int ScandFireModeTime
        {
            get
            {
                return _scandFireModeTime;
            }

            set
            {
                if (_scandFireModeTime != value)
                {
                    _scandFireModeTime = value;
                    this.OnSetScandFireModeTime(value);
                    OnPropertyChanged("ScandFireModeTime");
                }
            }
        }

        public bool IsScandFireModeSignal
        {
            get
            {
                return _isScandFireModeSignal;
            }

            set
            {
                if (_isScandFireModeSignal != value)
                {
                    _isScandFireModeSignal = value;
                    this.CommitIsScandFireModeSignal();
                    OnPropertyChanged("IsScandFireModeSignal");
                }
            }
        }

        /// <summary>
        /// IsAlwaysTxUidEnabled and IsAllAtEmptyWhiteListEnabled both depend on this flag through
        /// their getters, so their changes are raised here too.
        /// </summary>
        public bool IsAdvCfgFeature
        {
            get
            {
                return _isAdvCfgFeature;
            }

            set
            {
                if (_isAdvCfgFeature != value)
                {
                    _isAdvCfgFeature = value;
                    // Without these two extra notifications, the two dependent checkboxes would
                    // keep their old enabled state after the feature bit changes.
                    OnPropertyChanged("IsAdvCfgFeature");
                    OnPropertyChanged("IsAlwaysTxUidEnabled");
                    OnPropertyChanged("IsAllAtEmptyWhiteListEnabled");
                }
            }
        }

        public bool IsDoorMonFeature
        {
            get
            {
                return _isDoorMonFeature;
            }

            set
            {
                if (_isDoorMonFeature != value)
                {
                    _isDoorMonFeature = value;
                    OnPropertyChanged("IsDoorMonFeature");
                }
            }
        }

        public bool IsCustomSensorsFeature
        {
            get
            {
                return _isCustomSensorsFeature;
            }

            set
            {
                if (_isCustomSensorsFeature != value)
                {
                    _isCustomSensorsFeature = value;
                    OnPropertyChanged("IsCustomSensorsFeature");
                }
            }
        }

        public bool IsAllAtEmptyWhiteList
        {
            get
            {
                return _isAllAtEmptyWhiteList;
            }

            set
            {
                if (_isAllAtEmptyWhiteList != value)
                {
                    _isAllAtEmptyWhiteList = value;
                    CommitAllAtEmptyWhiteList();
                    OnPropertyChanged("IsAllAtEmptyWhiteList");
                }
            }
        }

        /// <summary>
        /// The stored flag alone is not enough. The getter also requires IsAlwaysTxUidEnabled,
        /// which in turn requires IsAdvCfgFeature. For example, if the advanced-config feature is
        /// false, this returns false whatever was stored.
        /// </summary>
        public bool IsAllAtEmptyWhiteListEnabled
        {
            get
            {
                return _isAllAtEmptyWhiteListEnabled && IsAlwaysTxUidEnabled;
            }

            // There is no equality check, so every assignment raises a change. Callers recompute
            // this flag after related edits and rely on that to refresh the binding.
            set
            {
                _isAllAtEmptyWhiteListEnabled = value;
                OnPropertyChanged("IsAllAtEmptyWhiteListEnabled");
            }
        }

        public bool IsNoBeep
        {
            get
            {
                return _isNoBeep;
            }

            set
            {
                if (_isNoBeep != value)
                {
                    _isNoBeep = value;
                    CommitNoBeep();
                    OnPropertyChanged("IsNoBeep");
                }
            }
        }

        public bool IsAlwaysTxUid
        {
            get
            {
                return _isAlwaysTxUid;
            }

            set
            {
                if (_isAlwaysTxUid != value)
                {
                    _isAlwaysTxUid = value;
                    CommitAlwaysTxUid();
                    OnPropertyChanged("IsAlwaysTxUid");
                }
            }
        }

        public bool IsAlwaysTxUidEnabled
        {
            get
            {
                // The option is available only when the lock has the advanced-config feature and
                // the stored flag is set. CurrentNodeView stores !cardCfg.IsUniqueId as that flag.
                return _isAdvCfgFeature && _isAlwaysTxUidEnabled;
            }

            set
            {
                _isAlwaysTxUidEnabled = value;
                OnPropertyChanged("IsAlwaysTxUidEnabled");
            }
        }

        public bool IsUidMixedMode
        {
            get
            {
                return _isUidMixedMode;
            }

            set
            {
                if (_isUidMixedMode != value)
                {
                    _isUidMixedMode = value;
                    CommitUidMixedMode();
                    OnPropertyChanged("IsUidMixedMode");
                }
            }
        }

        /// <summary>
        /// Stores the result computed from IsAllowToSetUidMixedMode, the card configuration's
        /// UidIdx and, in some callers, IsAllAtEmptyWhiteList. The getter applies no further
        /// condition.
        /// </summary>
        public bool IsUidMixedModeEnabled
        {
            get
            {
                return _isUidMixedModeEnabled;
            }

            set
            {
                _isUidMixedModeEnabled = value;
                OnPropertyChanged("IsUidMixedModeEnabled");
            }
        }

        public string OrderData
        {
            get { return _orderData; }

            set
            {
                if (_orderData != value)
                {
                    _orderData = value;
                    OnPropertyChanged("OrderData");
                }
            }
        }

        /// <summary>
        /// The equality test compares against the raw incoming value. For example, with "-" stored,
        /// assigning null passes the test, stores "-" again and raises a change, while assigning
        /// "EQ1" stores "EQ1".
        /// </summary>
        public string LockEquipment
        {
            get { return _lockEquipment; }
            set
            {
                if (_lockEquipment != value)
                {
                    _lockEquipment = !string.IsNullOrEmpty(value) ? value : "-";
                    OnPropertyChanged("LockEquipment");
                }
            }
        }

        public string Status
        {
            get { return _status; }

            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public string StatusImageUri
        {
            get { return _statusImageUri; }

            set
            {
                if (_statusImageUri != value)
                {
                    _statusImageUri = value;
                    OnPropertyChanged("StatusImageUri");
                }
            }
        }

        /// <summary>
        /// Assigned without an equality check, so each assignment notifies. The value comes from
        /// feature bit 16 of the lock.
        /// </summary>
        public bool IsBatteryWarning
        {
            get
            {
                return _isBatteryWarning;
            }
            set
            {
                _isBatteryWarning = value;
                OnPropertyChanged("IsBatteryWarning");
            }
        }

        /// <summary>
        /// Each command is created lazily on first access. RefreshCommands touches all seven
        /// getters, so calling it creates any command that has not yet been bound.
        /// </summary>
        public DelegateCommand ReadCommand
        {
            get
            {
                if (_readCommand == null)
                {
                    _readCommand = new DelegateCommand(OnReadCommandExecuted, OnReadCommandCanExecute);
                }

                return _readCommand;
            }
        }

        public DelegateCommand ProgramCommand
        {
            get
            {
                if (_programCommand == null)
                {
                    _programCommand = new DelegateCommand(OnProgramCommandExecuted, OnProgramCommandCanExecute);
                }

                return _programCommand;
            }
        }

        public DelegateCommand ResetCommand
        {
            get
            {
                if (_resetCommand == null)
                {
                    _resetCommand = new DelegateCommand(OnResetCommandExecuted, OnResetCommandCanExecute);
                }

                return _resetCommand;
            }
        }

        public ProgramDeviceOptions ProgramDeviceOptions
        {
            get
            {
                return _programDeviceOptions;
            }
            set
            {
                if (_programDeviceOptions != value)
                {
                    _programDeviceOptions = value;
                    // Refreshes commands because the Program, AccessList, EmergencyOpening and
                    // other CanExecute checks depend on the chosen transport.
                    OnSetProgramDeviceOptions(value);
                    OnPropertyChanged("ProgramDeviceOptions");
                }
            }
        }

        public DelegateCommand AccessListCommand
        {
            get
            {
                if (_accessListCommand == null)
                {
                    _accessListCommand = new DelegateCommand(OnAccessListCommandExecuted, OnAccessListCommandCanExecute);
                }

                return _accessListCommand;
            }
        }

        public DelegateCommand DoorMonitoringCommand
        {
            get
            {
                if (_doorMonitoringCommand == null)
                {
                    _doorMonitoringCommand = new DelegateCommand(OnDoorMonitoringCommandExecuted, OnDoorMonitoringCommandCanExecute);
                }

                return _doorMonitoringCommand;
            }
        }

        public DelegateCommand EmergencyOpeningCommand
        {
            get
            {
                if (_emergencyOpeningCommand == null)
                {
                    _emergencyOpeningCommand = new DelegateCommand(OnEmergencyOpeningCommandExecuted, OnEmergencyOpeningCommandCanExecute);
                }

                return _emergencyOpeningCommand;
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

        public DeviceService DeviceService { get; private set; }


        // Methods...
        private void RefreshCommands()
        {
            // Makes bound buttons re-query their CanExecute methods. Every Commit method and the
            // node and device-option setters call this after changing state those checks read.
            ReadCommand.RaiseCanExecuteChanged();
            ProgramCommand.RaiseCanExecuteChanged();
            ResetCommand.RaiseCanExecuteChanged();
            AccessListCommand.RaiseCanExecuteChanged();
            DoorMonitoringCommand.RaiseCanExecuteChanged();
            EmergencyOpeningCommand.RaiseCanExecuteChanged();
            TimeSyncCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Propagates a node edit to the project level by flagging both the project content and the
        /// project as modified, then refreshes the main window's commands so save actions become
        /// available. Does nothing when no project is open.
        /// </summary>
        private void SetAndRefreshModified()
        {
            if (_mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Project content is modified.");

                _mainWindow.View.Project.Content.IsModified = true;
                _mainWindow.View.Project.IsModified = true;
                _mainWindow.View.RefreshCommands();
            }
        }

        /// <summary>
        /// Write-back path for Name, run by its setter before notification. While CurrentNodeView
        /// is loading a node, _currentNodeView is null, so assigning Name from the node skips this
        /// body.
        /// </summary>
        private void OnSetName(string value)
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitName
                    if (!lockNode.IsModified)
                    {
                        // The modified flag is recomputed only while it is still false, so methods
                        // in this view-model only ever raise it. For example, with stored name
                        // "A", setting "B" marks it; setting "A" again afterwards keeps it marked.
                        lockNode.IsModified = lockNode.Name != this.Name;
                    }

                    // Tree items are shown bold while their node has unsaved edits; the bold state
                    // simply mirrors the node's modified flag.
                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Name = this.Name;
                    // The tree label is rebuilt from the LockItem resource format, so a rename
                    // shows in the tree immediately.
                    _currentNodeView.Text = string.Format(Properties.Resources.LockItem, lockNode.Name);
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.SetAndRefreshModified();
                    }

                    // ProgramCommand checks lockNode.IsModified, so a rename can enable
                    // programming.
                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Builds two display strings: VersionText, and VersionLockText, which has one "lock /
        /// chrs" row per index. Example: LockVersions {"1.0","2.0"} and ChrsVersions {"3.1"} give
        /// "1.0 / 3.1", a line break, then "2.0 / -".
        /// </summary>
        private void OnSetVersionText()
        {
            this.VersionText = !string.IsNullOrEmpty(this.LockNodeVersionText) ? this.LockNodeVersionText : "-";

            int i = 0;
            // When no version array is set, the single LockVersion forms one row. If that is null
            // too, StringBuilder appends nothing for it, giving " / -".
            string[] versions = this.LockVersions ?? new string[] { this.LockVersion };
            string[] chrsVersions = this.ChrsVersions ?? new string[0];
            var sb = new StringBuilder();
            // Iterates to the length of the longer array. The shorter side is padded with "-" so
            // the rows stay paired by index.
            while (i < versions.Length || i < chrsVersions.Length)
            {
                sb.Append(i < versions.Length ? versions[i] : "-");
                sb.Append(" / ");
                sb.Append(i < chrsVersions.Length ? chrsVersions[i] : "-");
                // A line break is added only when another row follows. With lengths 2 and 1, index
                // 0 gets a break (0 < 1) and index 1 does not (1 < 1 and 1 < 0 are both false).
                if (i < versions.Length - 1
                    || i < chrsVersions.Length - 1)
                {
                    sb.AppendLine();
                }

                i++;
            }

            this.VersionLockText = sb.ToString();
        }

        private void OnSetPhiText()
        {
            // Shows the raw Phi number followed by its Utilities.ConvertPhiToString form in
            // parentheses, for example "1234 (x)" where x is whatever that conversion returns.
            this.PhiText = string.Format("{0} ({1})", this.Phi, Utilities.ConvertPhiToString(this.Phi));
        }

        /// <summary>
        /// Only refreshes commands. Which device is used is read from ProgramDeviceOptions again
        /// each time a command runs.
        /// </summary>
        private void OnSetProgramDeviceOptions(ProgramDeviceOptions value)
        {
            this.RefreshCommands();
        }

        /// <summary>
        /// Selecting a tree node loads its LockNode and Lock values into every property and the
        /// project SIDs into Sid and SidExt. The node reference itself is stored only after
        /// loading.
        /// </summary>
        public TreeNodeViewModel CurrentNodeView
        {
            get
            {
                return _currentNodeView;
            }

            set
            {
                // Clearing the node first disables every Commit method during the load. Without
                // this, each property assignment below would compare against and write back into
                // the node being loaded and could mark it modified.
                _currentNodeView = null;

                if (value != null)
                {
                    LockNode lockNode = value.Tag as LockNode;
                    if (lockNode != null)
                    {
                        Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                        Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                        // Values are loaded only while a project is open. Without one, the
                        // properties keep their previous values, but the node is still stored
                        // below.
                        if (this._mainWindow.View.Project != null)
                        {
                            this.Id = lockNode.Id;
                            this.Name = lockNode.Name;
                            this.WnAddress = lockNode.InstAddrSlave;
                            // A device address is shown as eight upper-case hex digits. For
                            // example, 0x1A2B becomes "00001A2B", and 0 is shown as "-".
                            this.DeviceAddress = lockNode.Lock.DevAddr != 0 ? string.Format("{0:X8}", lockNode.Lock.DevAddr) : "-";
                            this.ChipId = lockNode.ChipId;
                            this.Phi = lockNode.Lock.Phi;
                            this.LockNodeVersion = lockNode.Version;
                            this.LockNodeVersionText = lockNode.VersionText;
                            this.LockVersion = lockNode.Lock.Version;
                            this.LockVersions = lockNode.Lock.Versions;
                            this.ChrsVersions = lockNode.Lock.VersionChrs;
                            this.LockEquipment = lockNode.Lock.Equipment;
                            // Sid and SidExt come from the project, and the *Actual values from
                            // the lock. ValidateSidAndSidExt later compares Sid with SidActual.
                            this.Sid = this._mainWindow.View.Project.Content.Sid;
                            this.SidActual = lockNode.Lock.Sid;
                            this.SidExt = this._mainWindow.View.Project.Content.SidExt;
                            this.SidExtActual = lockNode.Lock.SidExt;
                            this.Lid = lockNode.Lock.Id;
                            this.LidActual = lockNode.Lock.Lid;
                            this.IsOfficeMode = lockNode.Lock.IsOfficeMode;
                            this.IsScandFireModeEnabled = lockNode.Lock.IsIfScandFireMode;
                            this.IsScandFireMode = lockNode.Lock.IsScandFireMode;
                            // This assignment also runs range validation. A stored time outside
                            // 30..240 records an error, which disables the commands that check it.
                            this.ScandFireModeTime = lockNode.Lock.ScandFiremodeTime;
                            this.IsScandFireModeSignal = lockNode.Lock.IsSuppScanFireModeSign;
                            this.IsAdvCfgFeature = lockNode.Lock.IsAdvCfgFeature;
                            this.IsDoorMonFeature = lockNode.Lock.IsDoorMonFeature;
                            this.IsCustomSensorsFeature = lockNode.Lock.IsCustomSensorsFeature;
                            this.IsAllAtEmptyWhiteList = lockNode.Lock.IsAllAtEmptyWhiteList;
                            this.IsNoBeep = lockNode.Lock.IsNoBeep;
                            this.IsAlwaysTxUid = lockNode.Lock.IsAlwaysTxUid;

                            // Card-related availability uses only the project's first card
                            // configuration. First requires at least one entry in CardCfgs.
                            CardCfg cardCfg = this._mainWindow.View.Project.Content.CardCfgs.First();
                            this.IsAlwaysTxUidEnabled = !cardCfg.IsUniqueId;

                            this.IsUidMixedMode = lockNode.Lock.AdvDataAndUidMixedMode;
                            // The order matters: IsAllAllAtEmptyWhiteList was loaded above.
                            // Example: lock type 3 with version "1.1.600", UidIdx 0 and the
                            // white-list option off gives true; turning that option on gives
                            // false.
                            this.IsUidMixedModeEnabled = IsAllowToSetUidMixedMode(lockNode) && cardCfg.UidIdx == 0 && !IsAllAtEmptyWhiteList;
                            // This relies on IsAdvCfgFeature and IsAlwaysTxUidEnabled already
                            // being loaded, and on IsUidMixedMode just above, because the option
                            // is offered only when the lock is not in mixed mode.
                            this.IsAllAtEmptyWhiteListEnabled = this.IsAlwaysTxUidEnabled && !this.IsUidMixedMode;
                            this.StatusImageUri = this._mainWindow.View.LeftPanelView.GetLockNodeStateImageUri(lockNode);
                            this.Status = this._mainWindow.View.LeftPanelView.GetLockNodeState(lockNode);
                            this.IsBatteryWarning = lockNode.Lock.HasBatteryWarning;

                            // Recomputes the SID mismatch error for the newly loaded lock, so a
                            // leftover error from the previous node is cleared or replaced.
                            this.ValidateSidAndSidExt();
                        }
                    }
                }

                // Only now do Commit methods become active for this node, so later edits by the
                // user are written back.
                this._currentNodeView = value;
                this.RefreshCommands();
            }
        }

        /// <summary>
        /// Sets or clears the validation error on SidActual. There is an error only when the lock
        /// reports a non-zero SID different from the project SID. For example, Sid 5 and SidActual
        /// 7 give an error; SidActual 0 or 5 gives none. Raising the SidActual change makes
        /// bindings re-read the error.
        /// </summary>
        private void ValidateSidAndSidExt()
        {
            string error = this.SidActual != 0 && this.SidActual != this.Sid ? Properties.Resources.SidDoesNotMatch : null;
            this.Errors["SidActual"] = error;
            this.OnPropertyChanged("SidActual");
        }

        /// <summary>
        /// Decodes a feature bit mask read from the lock into the Lock flags and the view
        /// properties, marking the node modified if any flag changed. Example: 43 (32+8+2+1) sets
        /// the advanced-config, door-monitoring, fire-mode and DmErConfig flags, and clears the
        /// custom-sensor and battery-warning flags.
        /// </summary>
        private void CommitLockFeatureAndAccesses(int lockFeatures)
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    bool isAdvCfgFeature = (lockFeatures & 1) != 0;
                    bool isDoorMonFeature = (lockFeatures & 2) != 0;
                    bool isCustomSensorsFeature = (lockFeatures & 4) != 0;
                    bool isScandFireMode = (lockFeatures & 8) != 0;
                    bool isBatteryWarning = (lockFeatures & 16) != 0;
                    bool isDmErConfigFeature = (lockFeatures & 32) != 0;

                    // Emulate CommitLockFeatureAndAccesses...
                    if (!lockNode.IsModified)
                    {
                        // Compares all six decoded flags with the stored ones. Any single
                        // difference marks the node, and identical features leave an unmodified
                        // node unmarked.
                        lockNode.IsModified = lockNode.Lock.IsAdvCfgFeature != isAdvCfgFeature
                            || lockNode.Lock.IsDoorMonFeature != isDoorMonFeature
                            || lockNode.Lock.IsCustomSensorsFeature != isCustomSensorsFeature
                            || lockNode.Lock.IsIfScandFireMode != isScandFireMode
                            || lockNode.Lock.HasBatteryWarning != isBatteryWarning
                            || lockNode.Lock.IsDmErConfigFeature != isDmErConfigFeature;
                    }

                    this._currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsAdvCfgFeature = isAdvCfgFeature;
                    lockNode.Lock.IsDoorMonFeature = isDoorMonFeature;
                    lockNode.Lock.IsCustomSensorsFeature = isCustomSensorsFeature;
                    lockNode.Lock.IsIfScandFireMode = isScandFireMode;
                    lockNode.Lock.HasBatteryWarning = isBatteryWarning;
                    lockNode.Lock.IsDmErConfigFeature = isDmErConfigFeature;

                    // Mirrors the flags into the view. IsAdvCfgFeature also refreshes the two
                    // dependent enabled states, and bit 8 drives IsScandFireModeEnabled rather
                    // than IsScandFireMode.
                    this.IsAdvCfgFeature = isAdvCfgFeature;
                    this.IsDoorMonFeature = isDoorMonFeature;
                    this.IsCustomSensorsFeature = isCustomSensorsFeature;
                    this.IsScandFireModeEnabled = isScandFireMode;
                    this.IsBatteryWarning = isBatteryWarning;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.SetAndRefreshModified();
                    }
                }
            }
        }

        /// <summary>
        /// Same bit decoding as CommitLockFeatureAndAccesses, but it only writes the Lock object:
        /// no modified tracking, view properties or tree update. The program task uses it on a
        /// background thread, and the UI continuation later copies the flags into the view.
        /// </summary>
        private static void SetLockFeatureAndAccesses(Lock @lock, int lockFeatures)
        {
            bool isAdvCfgFeature = (lockFeatures & 1) != 0;
            bool isDoorMonFeature = (lockFeatures & 2) != 0;
            bool isCustomSensorsFeature = (lockFeatures & 4) != 0;
            bool isScandFireMode = (lockFeatures & 8) != 0;
            bool isBatteryWarning = (lockFeatures & 16) != 0;
            bool isDmErConfigFeature = (lockFeatures & 32) != 0;

            @lock.IsAdvCfgFeature = isAdvCfgFeature;
            @lock.IsDoorMonFeature = isDoorMonFeature;
            @lock.IsCustomSensorsFeature = isCustomSensorsFeature;
            @lock.IsIfScandFireMode = isScandFireMode;
            @lock.HasBatteryWarning = isBatteryWarning;
            @lock.IsDmErConfigFeature = isDmErConfigFeature;
        }

        /// <summary>
        /// Copies the version, SID, LID, Phi and equipment values from the view into the LockNode,
        /// marking the node modified if any of the eight compared values differ. With
        /// saveProjectFile true, a modified project is saved at once and the bold marker cleared.
        /// </summary>
        private void CommitLock(bool saveProjectFile)
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitLock
                    if (!lockNode.IsModified)
                    {
                        // Values are compared before they are copied below. Once copied, the
                        // comparison could no longer detect the change.
                        lockNode.IsModified = 
                            lockNode.Lock.Phi != this.Phi
                            || lockNode.VersionText != this.LockNodeVersionText
                            || lockNode.Version != this.LockNodeVersion
                            || lockNode.Lock.Version != this.LockVersion
                            || lockNode.Lock.Sid != this.SidActual
                            || lockNode.Lock.SidExt != this.SidExtActual
                            || lockNode.Lock.Lid != this.LidActual
                            || lockNode.Lock.Equipment != this.LockEquipment;
                    }

                    // When saving, the bold state is set after the save instead. Setting it here
                    // would only be undone.
                    if (!saveProjectFile)
                    {
                        _currentNodeView.IsTextBold = lockNode.IsModified;
                    }

                    // Values are copied even when unchanged, so the node matches the view after
                    // every commit.
                    lockNode.Version = this.LockNodeVersion;
                    lockNode.VersionText = this.LockNodeVersionText;
                    lockNode.Lock.Version = this.LockVersion;
                    lockNode.Lock.Sid = this.SidActual;
                    lockNode.Lock.SidExt = this.SidExtActual;
                    lockNode.Lock.Lid = this.LidActual;
                    lockNode.Lock.Phi = this.Phi;
                    lockNode.Lock.Equipment = this.LockEquipment;
                    Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString()); 
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.SetAndRefreshModified();

                        if (saveProjectFile)
                        {
                            // The project is saved only when something changed. The bold marker is
                            // cleared because the saved file now matches the node.
                            this._mainWindow.View.ProjectService.Save(this._mainWindow.View.Project, false);
                            _currentNodeView.IsTextBold = false;
                        }
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Stores a new lock state, updates the status image and text, and marks the node modified
        /// if the state differed. Program and Reset pass saveProjectFile true, so the result is
        /// saved together with the lock data.
        /// </summary>
        private void CommitState(int state, bool saveProjectFile)
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitState
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.State != state;
                    }

                    if (!saveProjectFile)
                    {
                        _currentNodeView.IsTextBold = lockNode.IsModified;
                    }

                    lockNode.Lock.State = state;
                    // The tree icon and the panel status both come from the left panel's view of
                    // the node's state, so they are refreshed right after the state changes.
                    this.RefreshState(lockNode);
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString()); 

                    if (lockNode.IsModified)
                    {
                        this.SetAndRefreshModified();

                        if (saveProjectFile)
                        {
                            this._mainWindow.View.ProjectService.Save(this._mainWindow.View.Project, false);
                            _currentNodeView.IsTextBold = false;
                        }
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Drops a lock out of its current state after a configuration edit, so it has to be
        /// programmed again. Error and default states are left as they are. Example: a lock in
        /// ProgammedState moves to DefaultState, which makes ProgramCommand available. This method
        /// does not check _currentNodeView itself; every caller checks it first.
        /// </summary>
        private void CommitProgramDemandState()
        {
            LockNode lockNode = this._currentNodeView.Tag as LockNode;

            if (lockNode != null && lockNode.Lock.State != Lock.ErrorState && lockNode.Lock.State != Lock.DefaultState)
            {
                Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                // Emulate CommitState...
                lockNode.Lock.State = Lock.DefaultState;
                // Unlike the other commits, this also flags the Lock object itself as modified,
                // besides the node.
                lockNode.Lock.IsModified = true;
                lockNode.IsModified = true;
                this.RefreshState(lockNode);
            }
        }

        /// <summary>
        /// Updates both places that show the lock state: the tree item's icon and this panel's
        /// status image and text.
        /// </summary>
        private void RefreshState(LockNode lockNode)
        {
            _currentNodeView.ImageUri = this._mainWindow.View.LeftPanelView.GetLockNodeStateImageUri(lockNode);
            this.StatusImageUri = this._mainWindow.View.LeftPanelView.GetLockNodeStateImageUri(lockNode);
            this.Status = this._mainWindow.View.LeftPanelView.GetLockNodeState(lockNode);
        }

        /// <summary>
        /// Write-back for IsOfficeMode, following the same compare, bold, copy and notify sequence
        /// as the other Commit methods.
        /// </summary>
        private void CommitOfficeMode()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitOfficeMode
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.IsOfficeMode != this.IsOfficeMode;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsOfficeMode = this.IsOfficeMode;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        // An office-mode change has to reach the lock, so the programmed state is
                        // dropped before the project is marked modified.
                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Write-back for IsScandFireMode. A change makes the lock need programming again, through
        /// CommitProgramDemandState.
        /// </summary>
        private void CommitScandFireMode()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitScandFireMode
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.IsScandFireMode != this.IsScandFireMode;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsScandFireMode = this.IsScandFireMode;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Validates the fire-mode time against 30..240 inclusive. For example, 60 clears the error
        /// entry and commits; 20 or 241 stores the formatted "must be between 30 and 240" message
        /// in Errors.
        /// </summary>
        private void OnSetScandFireModeTime(int value)
        {
            bool isValid = value >= 30 && value <= 240;
            this.Errors["ScandFireModeTime"] = !isValid ? string.Format(Properties.Resources.ValueMustBeBetween, 30, 240) : null;

            if (isValid)
            {
                // Commits only valid values, so the node never receives an out-of-range time from
                // this path.
                this.CommitScandFireModeTime();
            }
            else
            {
                // An invalid value is not written to the node, but the commands still need
                // refreshing because most CanExecute methods check this error entry.
                RefreshCommands();
            }
        }

        /// <summary>
        /// Write-back for the fire-mode time. Its only caller runs it after the 30..240 check
        /// passes.
        /// </summary>
        private void CommitScandFireModeTime()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitScandFireModeTime
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.ScandFiremodeTime != this.ScandFireModeTime;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    // The value has already been validated to 30..240, so the cast to short cannot
                    // overflow.
                    lockNode.Lock.ScandFiremodeTime = (short)this.ScandFireModeTime;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Write-back for the fire-mode signal flag. It is stored in the lock's
        /// IsSuppScanFireModeSign field, which the program step turns into BasicCfg bit 1024.
        /// </summary>
        private void CommitIsScandFireModeSignal()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitIsScandFireModeSignal
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.IsSuppScanFireModeSign != this.IsScandFireModeSignal;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsSuppScanFireModeSign = this.IsScandFireModeSignal;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Write-back for the all-at-empty-white-list flag. When it changes, the mixed-UID option
        /// is recomputed, because the two options exclude each other.
        /// </summary>
        private void CommitAllAtEmptyWhiteList()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitAllAtEmptyWhiteList
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.IsAllAtEmptyWhiteList != this.IsAllAtEmptyWhiteList;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsAllAtEmptyWhiteList = this.IsAllAtEmptyWhiteList;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        CardCfg cardCfg = this._mainWindow.View.Project.Content.CardCfgs.First();
                        // Enabling the white-list option disables the mixed-UID option. For
                        // example, with lock type 3, version 1.1.539 and UidIdx 0, turning the
                        // option on makes IsUidMixedModeEnabled false, and turning it off restores
                        // true.
                        this.IsUidMixedModeEnabled = IsAllowToSetUidMixedMode(lockNode) && cardCfg.UidIdx == 0 && !IsAllAtEmptyWhiteList;

                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Write-back for IsNoBeep, which becomes BasicCfg bit 512 when the lock is programmed.
        /// </summary>
        private void CommitNoBeep()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitNoBeep
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.IsNoBeep != this.IsNoBeep;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsNoBeep = this.IsNoBeep;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Write-back for IsAlwaysTxUid, which becomes BasicCfg bit 2048 when the lock is
        /// programmed.
        /// </summary>
        private void CommitAlwaysTxUid()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitAlwaysTxUid
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.IsAlwaysTxUid != this.IsAlwaysTxUid;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.IsAlwaysTxUid = this.IsAlwaysTxUid;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Allows mixed UID mode only for lock type 3 with a lock version of at least 1.1.539.
        /// Examples: "1.1.600" or "1.2" pass; "1.1.538" fails; an empty version is treated as
        /// "0.0.0" and fails.
        /// </summary>
        internal static bool IsAllowToSetUidMixedMode(LockNode lockNode)
        {
            if (lockNode.Lock.LockType != 3)
            {
                return false;
            }

            // TryParse leaves lockVersion null on failure. Comparing null with a Version gives false, so
            // such locks are rejected.
            Version.TryParse(!string.IsNullOrEmpty(lockNode.Lock.Version) ? lockNode.Lock.Version : "0.0.0", out var lockVersion);
            var minimumVersion = Version.Parse("1.1.539");
            return lockVersion >= minimumVersion;
        }

        /// <summary>
        /// Write-back for IsUidMixedMode. A change disables or re-enables the white-list option and
        /// asks the card configuration view to refresh its related settings.
        /// </summary>
        private void CommitUidMixedMode()
        {
            if (this._currentNodeView != null)
            {
                LockNode lockNode = this._currentNodeView.Tag as LockNode;

                if (lockNode != null)
                {
                    // Emulate CommitUidMixedMode
                    if (!lockNode.IsModified)
                    {
                        lockNode.IsModified = lockNode.Lock.AdvDataAndUidMixedMode != this.IsUidMixedMode;
                    }

                    _currentNodeView.IsTextBold = lockNode.IsModified;
                    lockNode.Lock.AdvDataAndUidMixedMode = this.IsUidMixedMode;
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    if (lockNode.IsModified)
                    {
                        // Mixed mode and the all-at-empty-white-list option are offered only
                        // exclusively. Turning mixed mode on disables the white-list option, even
                        // when always-transmit-UID is available.
                        this.IsAllAtEmptyWhiteListEnabled = this.IsAlwaysTxUidEnabled && !IsUidMixedMode;
                        this._mainWindow.View.LeftPanelView.CardCfgView.RefreshIsAlwaysTxUidAndIsUidMixedMode(true);

                        this.CommitProgramDemandState();
                        this.SetAndRefreshModified();
                    }

                    RefreshCommands();
                }
            }
        }

        private bool OnReadCommandCanExecute(object parameter)
        {
            // Reading does not depend on node state or device option, only on a valid fire-mode
            // time.
            return this.Errors["ScandFireModeTime"] == null;
        }

        /// <summary>
        /// Reads identity, version, feature and lock-type data from the lock, then applies it to
        /// the selected node. It also handles a lock whose Phi differs from the node's, offering to
        /// select the matching node or reset the unknown lock. The work runs as a four-step chain:
        /// the device read, a UI step that shows results, an optional reset, and a UI report of
        /// that reset.
        /// </summary>
        private void OnReadCommandExecuted(object parameter)
        {
            if (this._mainWindow.View.Project != null)
            {
                Logger.Log.Write(Verbosity.Info, "Read lock. Name=\"{0}\"", this.Name);

                // The user may cancel here. Since the read can save the project through
                // CommitLock(true), unsaved edits are settled first.
                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel))
                {
                    return;
                }

                // Init
                string name = this.Name;
                // All inputs are captured on the UI thread, so the background task and
                // continuations work from a snapshot and not from live properties.
                int address = this.WnAddress;
                int lockNodeVersion = this.LockNodeVersion;
                string lockNodeVersionText = this.LockNodeVersionText;
                string lockVersion = this.LockVersion;
                string lockEquipment = this.LockEquipment;
                int sid = this.SidActual;
                int sidExt = this.SidExtActual;
                int lid = this.LidActual;
                int phi = this.Phi;
                // Filled inside the read task and replaced with a password-derived key if the user
                // later asks for a reset.
                byte[] spwd = null;

                CardCfg cardCfg = this._mainWindow.View.Project.Content.CardCfgs.First();
                // Direct cast: this command expects the selected node to carry a LockNode.
                LockNode lockNode = (LockNode)this._currentNodeView.Tag;
                int lockFeatures = 0;
                int lockType = 0;
                // WaveNet uses the lock node device and BleStick uses the BLE stick. Any other option
                // falls back to SmartCdMp.
                NativeMethods.DeviceType deviceType = this.ProgramDeviceOptions == ProgramDeviceOptions.WaveNet ? NativeMethods.DeviceType.LockNode
                    : (this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick ? NativeMethods.DeviceType.BleStick : NativeMethods.DeviceType.SmartCdMp);
                // Cleared when the lock answering on a SmartCdMp or BLE stick is not the one
                // selected. In that case the read data is not written into the selected node.
                bool canCommitLock = true;
                // Set by the UI step when the user confirms resetting an unknown lock. The last
                // two continuations use it to decide whether to run and report that reset.
                bool isResetRequired = false;

                // Init progress window
                DialogWindowModel progressWindow = new DialogWindowModel();
                // The progress dialog is shown from the background task through the UI scheduler
                // and closed in the first continuation by setting DialogResult.
                ProgressViewModel progressView = new ProgressViewModel(progressWindow) {
                    ProgressStatus = string.Format(Properties.Resources.ReadingLock, name, address) };

                // Start working...
                TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                // Chains four steps with Utilities.TryContinueWith. Each step receives the
                // previous task x, so a fault in the read reaches the second step through
                // x.IsFaulted.
                Utilities.TryContinueWith(Utilities.TryContinueWith(Utilities.TryContinueWith(Task.Factory.StartNew(() =>
                {
                    // Apply for respectively thread
                    App.ApplyCurrentCultureForThread();

                    // Show progress
                    Task.Factory.StartNew(() => { return progressWindow.Show(); },
                       System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    // Starts the device session. Every path through this chain is meant to end it
                    // with WnmRelease.
                    this.DeviceService.WnmInitialize(this._mainWindow.View.Project.TempDirectory);

                    // Uses the key stored on the lock if there is one, otherwise the project-wide
                    // key.
                    spwd = lockNode.Lock.Spwd ?? this._mainWindow.View.Project.Content.Spwd; 

                    // Read lock node
                    int[] phis, sids, lids;
                    string[] versions, equipments, chrsVersions;
                    // The WaveNet path reads through the lock node at the captured address. The
                    // WaveNet branch never clears canCommitLock, so its results are always
                    // applied.
                    if (deviceType == NativeMethods.DeviceType.LockNode)
                    {
                        this.DeviceService.ReadLockNode(address, out phis, out sids, out lids,
                            out lockNodeVersionText, out lockNodeVersion, out versions, out equipments, spwd, out lockFeatures, out chrsVersions,
                            out lockType);

                        // Validate
                        phi = phis != null && phis.Length > 0 ? phis[0] : 0;
                        // Only the first element of each returned array is shown. An empty or null
                        // array gives 0 or "-".
                        sid = sids != null && sids.Length > 0 ? sids[0] : 0;
                        lid = lids != null && lids.Length > 0 ? lids[0] : 0;
                        lockVersion = versions != null && versions.Length > 0 ? versions[0] : "-";
                        lockEquipment = equipments != null && equipments.Length > 0 ? equipments[0] : "-";
                    }
                    else
                    {
                        // Holds the Phi reported by the device, kept apart from phi until it has
                        // been compared with the selected node's value.
                        int phiRead = 0;
                        this.DeviceService.ReadLockExt(deviceType, out phis,
                            out sids, out lids, out string chipId, out versions, out equipments, spwd, out lockFeatures,
                            out chrsVersions, out lockType);

                        phiRead = phis != null && phis.Length > 0 ? phis[0] : 0;
                        sid = sids != null && sids.Length > 0 ? sids[0] : 0;
                        lid = lids != null && lids.Length > 0 ? lids[0] : 0;
                        lockVersion = versions != null && versions.Length > 0 ? versions[0] : "-";
                        lockEquipment = equipments != null && equipments.Length > 0 ? equipments[0] : "-";

                        // Validate
                        if (phiRead == 0
                            || phiRead != phi)
                        {
                            // Rejects the read when the device reports no Phi or a different one.
                            // Example: the selected node has Phi 1234; a read of 1234 is applied,
                            // while a read of 5678 or 0 leads to the "lock read" dialog instead.
                            canCommitLock = false;
                        }

                        // phi takes the value read even when the read is rejected, so the UI step
                        // can search the tree for a node with that Phi.
                        phi = phiRead;
                    }

                    if (canCommitLock)
                    {
                        // The full arrays go into the Lock object only for an accepted read, so a
                        // foreign lock's data never overwrites the selected node.
                        lockNode.Lock.Phis = phis;
                        lockNode.Lock.Sids = sids;
                        lockNode.Lock.Lids = lids;
                        lockNode.Lock.Versions = versions;
                        lockNode.Lock.Equipments = equipments;
                        lockNode.Lock.VersionChrs = chrsVersions;
                        lockNode.Lock.Features = lockFeatures;
                        lockNode.Lock.LockType = lockType;

                        // Ends the session for the accepted path. The third step also calls
                        // WnmRelease whenever no reset follows.
                        this.DeviceService.WnmRelease();
                    }
                }), (Task x) =>
                {
                    // Close dialog
                    progressWindow.DialogResult = false;

                    if (!x.IsFaulted)
                    {
                        if (canCommitLock)
                        {
                            // Applied on the UI thread. Each setter notifies bindings, and the
                            // version setters rebuild the combined version text.
                            this.LockNodeVersionText = lockNodeVersionText;
                            this.LockNodeVersion = lockNodeVersion;
                            this.LockVersion = lockVersion;
                            this.LockVersions = lockNode.Lock.Versions;
                            this.ChrsVersions = lockNode.Lock.VersionChrs;
                            this.SidActual = sid;

                            // The read returns no SidExt. sidExt still holds the value captured
                            // before reading, so this only re-applies that value when a SID was
                            // found.
                            if (sid != 0)
                            {
                                this.SidExtActual = sidExt;
                            }

                            // A changed LID means a different identity than the one last
                            // programmed. For example, a stored LidActual of 12 and a read LID of
                            // 15 put the lock back into DefaultState. A 0 on either side leaves
                            // the state alone.
                            if (this.LidActual != 0 && lid != 0 && this.LidActual != lid)
                            {
                                lockNode.Lock.State = Lock.DefaultState;
                                this.RefreshState(lockNode);
                            }

                            this.LidActual = lid;
                            this.Phi = phi;
                            this.LockEquipment = lockEquipment;
                            // The features are committed first so CommitLock sees a node that is
                            // already marked if they changed. CommitLock(true) then saves the
                            // project when anything differs.
                            this.CommitLockFeatureAndAccesses(lockFeatures);
                            this.CommitLock(true);
                            // Unlike CurrentNodeView, this recomputation does not consider
                            // IsAllAtEmptyWhiteList.
                            this.IsUidMixedModeEnabled = IsAllowToSetUidMixedMode(lockNode) && cardCfg.UidIdx == 0;
                            this.ValidateSidAndSidExt();
                            Logger.Log.Write(Verbosity.Info, "Lock readed");

                            // Show ok message
                            var messageWindow = new MessageWindowModel()
                            {
                                Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                                Message = Properties.Resources.LockRead,
                                MessageBoxButton = MessageBoxButton.OK,
                                MessageBoxImage = MessageBoxImage.Information,
                                MessageBoxResult = MessageBoxResult.OK
                            };
                            messageWindow.Show();
                        }
                        else
                        {
                            Logger.Log.Write(Verbosity.Info, "Lock read");
                            // Searches the whole tree for a node whose lock has the Phi just read.
                            // A Phi of 0 matches nothing, so the dialog then shows dashes and
                            // zeros.
                            var lockNodeView = TreeNodeViewModel.Descendants(this._mainWindow.View.LeftPanelView.Items).FirstOrDefault(p => {
                                var lockNodeItem = p.Tag as LockNode;
                                return lockNodeItem != null && phi != 0 && lockNodeItem.Lock.Phi == phi;
                            });

                            // These defaults are shown when no node in the tree matches the read
                            // Phi.
                            int lockNodeId = 0;
                            string lockNodeName = "-";
                            int lockNodeWnAddress = 0;
                            string lockNodeDeviceAddress = "-";
                            string lockNodeChipId = null;
                            if (lockNodeView != null)
                            {
                                var matchedLockNode = lockNodeView.Tag as LockNode;
                                if (matchedLockNode != null)
                                {
                                    lockNodeId = matchedLockNode.Id;
                                    lockNodeName = matchedLockNode.Name;
                                    lockNodeWnAddress = matchedLockNode.InstAddrSlave;
                                    lockNodeDeviceAddress = matchedLockNode.Lock.DevAddr != 0 ? string.Format("{0:X8}", matchedLockNode.Lock.DevAddr) : "-";
                                    lockNodeChipId = matchedLockNode.ChipId;
                                    // The matched node's version text replaces the local value, so
                                    // the dialog's Version field combines that text with the lock
                                    // version just read.
                                    lockNodeVersionText = matchedLockNode.VersionText;
                                }
                            }

                            var lockReadWindow = new DialogWindowModel();
                            var lockReadView = new LockReadViewModel(lockReadWindow, this._mainWindow) {
                                Id = lockNodeId,
                                Name = lockNodeName,
                                WnAddress = lockNodeWnAddress,
                                DeviceAddress = lockNodeDeviceAddress,
                                ChipId = !string.IsNullOrEmpty(lockNodeChipId) ? lockNodeChipId : "-",
                                Version = string.Format("{0} / {1}", lockNodeVersionText, lockVersion),
                                Sid = sid,
                                Lid = lid,
                                Phi = phi
                            };

                            // The dialog's OK result offers two outcomes: reset the unknown lock,
                            // or select the matching node.
                            if (lockReadWindow.Show() == true)
                            {
                                if (lockReadView.IsResetCommandExecuted)
                                {
                                    // Reset lock...
                                    Logger.Log.Write(Verbosity.Info, "Reset lock.");

                                    var messageWindow = new MessageWindowModel()
                                    {
                                        Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                                        Message = Properties.Resources.WouldYouLikeToResetDevice,
                                        MessageBoxButton = MessageBoxButton.YesNo,
                                        MessageBoxImage = MessageBoxImage.Question,
                                        MessageBoxResult = MessageBoxResult.Yes
                                    };

                                    if (messageWindow.Show() == true)
                                    {
                                        // Resetting a foreign lock needs its password. If the user
                                        // cancels here, the step ends without setting
                                        // isResetRequired, so the next step only releases the
                                        // session.
                                        var securePassword = this._mainWindow.View.PromptForPassword();

                                        if (securePassword == null)
                                        {
                                            return;
                                        }

                                        // The key is derived from the entered password and
                                        // replaces spwd for the reset in the next step.
                                        spwd = this.DeviceService.CreateKey(Utilities.ConvertToString(securePassword));
                                        isResetRequired = true;

                                        // Init progress window
                                        progressWindow = new DialogWindowModel();
                                        // A new progress window is needed because the first one
                                        // was closed at the start of this step.
                                        progressView = new ProgressViewModel(progressWindow) {
                                            ProgressStatus = string.Format(Properties.Resources.ResetUnknownLock) };
                                    }
                                }
                                else
                                {
                                    if (lockNodeView != null)
                                    {
                                        Logger.Log.Write(Verbosity.Info, "Select lock node. Text={0}", lockNodeView.Text);
                                        // Selecting the matched tree node triggers that node's own
                                        // loading through the tree, moving the panel to the lock
                                        // that was actually read.
                                        lockNodeView.IsSelected = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Read failures are logged and shown. isResetRequired stays false, so the
                        // following steps release the session and report nothing more.
                        string errorMessage = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, errorMessage);

                        // Show error
                        var errorWindow = new DialogWindowModel();
                        var errorView = new MessageViewModel(errorWindow) {
                            MessageType = MessageType.Error,
                            Message = errorMessage
                        };
                        errorWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler), (Task x) =>
                {
                    // Ends the session and stops when no reset was requested or the UI step
                    // faulted.
                    if (!isResetRequired || x.IsFaulted)
                    {
                        this.DeviceService.WnmRelease();
                        return;
                    }

                    Task.Factory.StartNew(() => { return progressWindow.Show(); },
                        System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    try
                    {
                        // This reset overload receives only the device type, the Phi read and the
                        // password-derived key. The finally block ends the session even if the
                        // reset throws, and the last step reports the fault.
                        this.DeviceService.ResetLock(deviceType, phi, spwd);
                    }
                    finally
                    {
                        this.DeviceService.WnmRelease();
                    }
                }), (Task x) =>
                {
                    // Without a reset there is nothing left to report.
                    if (!isResetRequired)
                    {
                        return;
                    }

                    // Close dialog
                    progressWindow.DialogResult = false;

                    if (!x.IsFaulted)
                    {
                        // Show ok message
                        var messageWindow = new DialogWindowModel();
                        var messageView = new MessageViewModel(messageWindow) {
                            MessageType = MessageType.Info,
                            Message = Properties.Resources.LockResetted
                        };
                        messageWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close info window");
                    }
                    else
                    {
                        var errorMessage = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, errorMessage);

                        // Show error
                        var errorWindow = new DialogWindowModel();
                        var errorView = new MessageViewModel(errorWindow) {
                            MessageType = MessageType.Error,
                            Message = errorMessage
                        };
                        errorWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler);
            }
        }

        /// <summary>
        /// Programming needs a LockNode in a state below ErrorState and a valid fire-mode time. A
        /// lock with no SID, SID extension or LID can always be programmed. Otherwise programming
        /// needs the lock not yet programmed, pending node edits, or a modified first card
        /// configuration.
        /// </summary>
        private bool OnProgramCommandCanExecute(object parameter)
        {
            if (this._currentNodeView == null)
            {
                return false;
            }

            LockNode lockNode = this._currentNodeView.Tag as LockNode;
            if (lockNode != null
                && lockNode.State < LockNode.ErrorState
                && this.Errors["ScandFireModeTime"] == null)
            {
                // SmartCdMp and the BLE stick address the lock by Phi, so a Phi of 0 blocks them.
                // WaveNet addresses the lock node and can read the Phi itself during programming.
                if (this.Phi == 0 && this.ProgramDeviceOptions == ProgramDeviceOptions.SmartCdMp)
                {
                    return false;
                }
                if (this.Phi == 0 && this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick)
                {
                    return false;
                }

                // Set or removed SID?
                if (this.SidActual == 0 && this.SidExtActual == 0 && this.LidActual == 0)
                {
                    // Covers a lock that has never been programmed or has just been reset: every
                    // actual identity value is 0.
                    return true;
                }

                // New or has changes...
                CardCfg cardCfg = this._mainWindow.View.Project.Content.CardCfgs.FirstOrDefault();
                // Otherwise there must be something to send. For example, a lock in ProgammedState
                // with no node or card-configuration edits keeps the button disabled.
                if (lockNode.Lock.State != Lock.ProgammedState
                    || lockNode.IsModified
                    || (cardCfg != null && cardCfg.IsModified))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes project settings, card configuration, white list and door-monitoring
        /// configuration to the lock. When needed it first reads the lock, then resets it with a
        /// password or with its previous key. Results are mirrored into the view and the project is
        /// saved through CommitState.
        /// </summary>
        private void OnProgramCommandExecuted(object parameter)
        {
            if (this._mainWindow.View.Project != null && this._currentNodeView != null)
            {
                Logger.Log.Write(Verbosity.Info, "Program lock. Name=\"{0}\"", this.Name);

                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel))
                {
                    return;
                }

                // Init
                bool isCancel = false;
                // Tracks whether the device session is still open when the task fails. The failure
                // branch of the continuation calls WnmRelease only while this is true.
                bool isReleaseRequired = false;

                NativeMethods.DeviceType deviceType = this.ProgramDeviceOptions == ProgramDeviceOptions.WaveNet ? NativeMethods.DeviceType.LockNode
                    : (this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick ? NativeMethods.DeviceType.BleStick : NativeMethods.DeviceType.SmartCdMp);
                string name = this.Name;
                int address = this.WnAddress;
                int lockNodeVersion = this.LockNodeVersion;
                // sid and lid are the project values to program. sidActual and sidExtActual are
                // what the lock currently holds and decide whether a password reset is needed
                // first.
                int sid = this.Sid;
                int sidActual = this.SidActual;
                // The SID extension to program comes straight from project content, not from the
                // SidExt property.
                int sidExt = this._mainWindow.View.Project.Content.SidExt;
                int sidExtActual = this.SidExtActual;
                int lid = this.Lid;
                int phi = this.Phi;
                string lockVersion = this.LockVersion;
                string lockNodeVersionText = this.LockNodeVersionText;
                string lockEquipment = this.LockEquipment;
                CardCfg cardCfg = this._mainWindow.View.Project.Content.CardCfgs.First();
                // Direct cast: CanExecute has already confirmed the Tag is a LockNode.
                LockNode lockNode = (LockNode)this._currentNodeView.Tag;

                // Init progress window
                DialogWindowModel progressWindow = new DialogWindowModel();
                // Sets up the progress dialog. It is shown from the background task through the UI
                // scheduler and closed at the start of the continuation.
                ProgressViewModel progressView = new ProgressViewModel(progressWindow) {
                    ProgressStatus = string.Format(Properties.Resources.ProgramLock, name, address) };

                // Start working...
                TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Utilities.TryContinueWith(Task.Factory.StartNew(() =>
                {
                    // Apply for respectively thread
                    App.ApplyCurrentCultureForThread();

                    // Show progress
                    Task.Factory.StartNew(() => { return progressWindow.Show(); },
                        System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    // Loads the white list UIDs before the reset.
                    List<byte[]> whiteList = this._mainWindow.View.Project.Content.WhiteList;

                    // Initialize device service
                    this.DeviceService.WnmInitialize(this._mainWindow.View.Project.TempDirectory);
                    // If the task fails from here on, the failure step ends the device session.
                    isReleaseRequired = true;

                    // The lock's own key is used if one was stored by an earlier program run,
                    // otherwise the project key. That decides which key the lock is expected to
                    // accept.
                    byte[] spwd = lockNode.Lock.Spwd ?? this._mainWindow.View.Project.Content.Spwd;

                    // No phi read yet?
                    if (lockNodeVersion == 0 || phi == 0 || string.IsNullOrEmpty(lockEquipment) || lockEquipment == "-")
                    {
                        // Reached when the node lacks a lock node version, a Phi or equipment
                        // data. For example, a new node with Phi 0 is read here first, so
                        // programming can proceed with real values.
                        int lockFeatures = 0;
                        int lockType = 0;

                        if (deviceType == NativeMethods.DeviceType.LockNode)
                        {
                            this.DeviceService.ReadLockNode(address, out int[] phis, out int[] sids, out int[] lids,
                                out lockNodeVersionText, out lockNodeVersion, out string[] versions, out string[] equipments, spwd, out lockFeatures, out string[] chrsVersions,
                                out lockType);

                            phi = phis != null && phis.Length > 0 ? phis[0] : 0;
                            sidActual = sids != null && sids.Length > 0 ? sids[0] : 0;
                            lockVersion = versions != null && versions.Length > 0 ? versions[0] : "-";
                            lockEquipment = equipments != null && equipments.Length > 0 ? equipments[0] : "-";

                            // Results are written directly into the node because this runs on a
                            // background thread. The view properties are updated from them in the
                            // continuation.
                            lockNode.Version = lockNodeVersion;
                            lockNode.VersionText = lockNodeVersionText;
                            lockNode.Lock.Version = lockVersion;
                            lockNode.Lock.Phi = phi;
                            lockNode.Lock.Equipment = lockEquipment;
                            lockNode.Lock.Phis = phis;
                            lockNode.Lock.Sids = sids;
                            lockNode.Lock.Lids = lids;
                            lockNode.Lock.Versions = versions;
                            lockNode.Lock.Equipments = equipments;
                            lockNode.Lock.VersionChrs = chrsVersions;
                            lockNode.Lock.Features = lockFeatures;
                            lockNode.Lock.LockType = lockType;
                            // The feature bits are decoded into the Lock flags only, so the
                            // door-monitoring and advanced-config checks below already see the
                            // lock's real features.
                            SetLockFeatureAndAccesses(lockNode.Lock, lockFeatures);
                        }
                        else
                        {
                            this.DeviceService.ReadLockExt(deviceType, out int[] phis, out int[] sids, out int[] lids,
                                out string chipId, out string[] versions, out string[] equipments, spwd, out lockFeatures, out string[] chrsVersions,
                                out lockType);

                            phi = phis != null && phis.Length > 0 ? phis[0] : 0;
                            sidActual = sids != null && sids.Length > 0 ? sids[0] : 0;
                            lockVersion = versions != null && versions.Length > 0 ? versions[0] : "-";
                            lockEquipment = equipments != null && equipments.Length > 0 ? equipments[0] : "-";

                            // ReadLockExt returns neither a lock node version nor its text, so the
                            // captured values are written back unchanged.
                            lockNode.Version = lockNodeVersion;
                            lockNode.VersionText = lockNodeVersionText;
                            lockNode.Lock.Version = lockVersion;
                            lockNode.Lock.Phi = phi;
                            lockNode.Lock.Equipment = lockEquipment;
                            lockNode.Lock.Phis = phis;
                            lockNode.Lock.Sids = sids;
                            lockNode.Lock.Lids = lids;
                            lockNode.Lock.Versions = versions;
                            lockNode.Lock.Equipments = equipments;
                            lockNode.Lock.VersionChrs = chrsVersions;
                            lockNode.Lock.Features = lockFeatures;
                            lockNode.Lock.LockType = lockType;
                            SetLockFeatureAndAccesses(lockNode.Lock, lockFeatures);
                        }
                    }

                    // Actual not zero and 
                    if (sidActual != 0 && sidActual != sid || sidExtActual != 0 && sidExtActual != sidExt)
                    {
                        // The operator && binds tighter than ||, so a reset is needed when either
                        // identity part is non-zero and differs. Example: sidActual 7 and project
                        // sid 5 ask for a password; sidActual 0 does not.
                        Task<System.Security.SecureString> promptForPasswordTask = Task.Factory.StartNew(() =>
                        {
                            return this._mainWindow.View.PromptForPassword();
                        }, System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                        try
                        {
                            // The prompt runs on the UI scheduler while this background thread
                            // polls. Utilities.ProcessAppEvents is called until the prompt task
                            // finishes.
                            do
                            {
                                Utilities.ProcessAppEvents();
                            }
                            while (!promptForPasswordTask.Wait(0));
                        }
                        catch (AggregateException ex)
                        {
                            // Rethrows the prompt's own exception instead of the
                            // AggregateException wrapper, so the error message shown is the
                            // original one.
                            throw ex.InnerException;
                        }

                        var securePassword = promptForPasswordTask.Result;
                        if (securePassword != null)
                        {
                            // Resets the lock with the password-derived key, clearing the foreign
                            // identity before it is programmed below.
                            this.DeviceService.ResetLock(deviceType, address, lockNodeVersion, phi, 
                                this.DeviceService.CreateKey(Utilities.ConvertToString(securePassword)));
                        }
                        else
                        {
                            // A cancelled password ends the session here and clears the flag, so
                            // the failure path does not release it again. isCancel makes the
                            // continuation skip all updates.
                            isReleaseRequired = false;
                            this.DeviceService.WnmRelease();
                            isCancel = true;
                            return;
                        }
                    }
                    else if (!spwd.SequenceEqual(this._mainWindow.View.Project.Content.Spwd))
                    {
                        // A lock still keyed with a different stored key is reset with that key,
                        // then programmed with the project key. Example: the lock holds key A and
                        // the project key B, so the lock is reset using A and programmed using B.
                        this.DeviceService.ResetLock(deviceType, address, lockNodeVersion, phi, spwd);
                        spwd = this._mainWindow.View.Project.Content.Spwd;
                    }

                    // Project-wide coupling time and card protocol support are stored on the lock
                    // before its parameters are built from those fields.
                    lockNode.Lock.CouplingTime200ms = this._mainWindow.View.Project.Content.CouplingTime;
                    lockNode.Lock.AdvSupport14443A = cardCfg.Is14443A;
                    lockNode.Lock.AdvSupport14443B = cardCfg.Is14443B;
                    bool isUniqueId = cardCfg.IsUniqueId;
                    if (cardCfg.UidIdx == 0)
                    {
                        // UidIdx 0 forces unique-ID mode on, and the 14443B support then comes
                        // from the card configuration's Is14443BExt flag instead of Is14443B.
                        isUniqueId = true;
                        lockNode.Lock.AdvSupport14443B = cardCfg.Is14443BExt;
                    }

                    // BasicCfg combines the lock flags into one bit mask, and bit 1 is always set.
                    // Example: unique ID and office mode on, everything else off, gives 2 | 4 | 1
                    // = 7. Adding no-beep gives 519.
                    NativeMethods.LockParam lockParams = new NativeMethods.LockParam() {
                        SidExt = (uint)sidExt,
                        ReturnTimeout = (uint)cardCfg.ReturnTimeout,
                        BasicCfg = (uint)((isUniqueId ? 2 : 0) |
                                    (lockNode.Lock.IsOfficeMode ? 4 : 0) |
                                    (lockNode.Lock.IsScandFireMode ? 16 : 0) |
                                    (lockNode.Lock.IsSuppScanFireModeSign ? 1024 : 0) |
                                    1 |
                                    (lockNode.Lock.IsAllAtEmptyWhiteList ? 256 : 0) |
                                    (lockNode.Lock.IsNoBeep ? 512 : 0) |
                                    (lockNode.Lock.IsAlwaysTxUid ? 2048 : 0) |
                                    (lockNode.Lock.AdvDataAndUidMixedMode ? 4096 : 0) |
                                    (lockNode.Lock.AdvSupport14443A ? 8192 : 0) |
                                    (lockNode.Lock.AdvSupport14443B ? 16384 : 0)),
                        ScanFiremodeTime = lockNode.Lock.ScandFiremodeTime,
                        CouplingTime200ms = lockNode.Lock.CouplingTime200ms
                    };

                    // Both configs stay null for a lock without the advanced-config or
                    // door-monitoring features, and are passed to ProgramLock as absent.
                    NativeMethods.SDoorMonCfg? doorMonCfg = null;
                    NativeMethods.SDoorMonCfgExt? doorMonCfgExt = null;
                    // With the advanced-config feature alone, default-valued structures are sent.
                    if (lockNode.Lock.IsAdvCfgFeature)
                    {
                        doorMonCfg = new NativeMethods.SDoorMonCfg();
                        doorMonCfgExt = new NativeMethods.SDoorMonCfgExt();
                    }

                    // With door monitoring, the structures built from the lock's stored settings
                    // replace any defaults created above.
                    if (lockNode.Lock.IsDoorMonFeature)
                    {
                        doorMonCfg = new NativeMethods.SDoorMonCfg() {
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

                        doorMonCfgExt = new NativeMethods.SDoorMonCfgExt() {
                            ScandFireMode = lockNode.Lock.ScandFireMode,
                            OnDoorHandleLog = lockNode.Lock.OnDoorHandleLog,
                            OnDoorHandleWN = lockNode.Lock.OnDoorHandleWN,
                            DoorOpenSensInv = lockNode.Lock.DoorOpenSensInv,
                            BoltSensInv = lockNode.Lock.BoltSensInv,
                            ExternalSensorType = lockNode.Lock.ExternalSensorType
                        };
                    }

                    // In unique-ID mode the short UID setup is sent on its own, if one exists.
                    // Otherwise all configured setups are sent.
                    CardCfgSetup[] setups = cardCfg.IsUniqueId && cardCfg.ShortUidSetup != null ?
                        new CardCfgSetup[] { cardCfg.ShortUidSetup } : cardCfg.Setups.ToArray();
                    // UidIdx indexes the static CardCfg.Uids table to pick the card template id.
                    int cardTmplId = CardCfg.Uids[cardCfg.UidIdx];
                    // cardBlock is passed by ref to ProgramLock, and the value it returns is
                    // stored back on the card configuration below.
                    byte[] cardBlock = cardCfg.CardBlock != null ? cardCfg.CardBlock : new byte[0];

                    // Program lock
                    this.DeviceService.ProgramLock(deviceType, address, lockNodeVersion, phi, sid, lid, cardTmplId,
                        cardCfg.Params.ToArray(), lockParams, setups, whiteList, spwd, doorMonCfg, doorMonCfgExt, ref cardBlock);

                    // The key and identity values just programmed are recorded. Later commands
                    // then choose the lock's own key and compare against these values.
                    lockNode.Lock.Spwd = spwd;
                    lockNode.Lock.Sid = sid;
                    lockNode.Lock.SidExt = sidExt;
                    lockNode.Lock.Lid = lid;

                    // The white-list time stamp is set only when a non-empty white list was sent,
                    // and cleared otherwise.
                    if (whiteList.Count > 0)
                    {
                        lockNode.Lock.WhiteListProgTime = DateTime.Now;
                    }
                    else
                    {
                        lockNode.Lock.WhiteListProgTime = null;
                    }
                    cardCfg.CardBlock = cardBlock;

                    // The flag is cleared before the release, so a failure inside WnmRelease is
                    // not followed by a second release in the failure branch.
                    isReleaseRequired = false;
                    this.DeviceService.WnmRelease();
                }), (Task x) =>
                {
                    // Close dialog
                    progressWindow.DialogResult = false;

                    if (!x.IsFaulted)
                    {
                        // A cancelled password returns without touching the view or the lock
                        // state.
                        if (isCancel)
                        {
                            return;
                        }

                        // New values
                        this.SidActual = sid;
                        // The view takes over the values that were just programmed. The property
                        // setters refresh the version text and PhiText.
                        this.SidExtActual = sidExt;
                        this.LidActual = lid;
                        this.LockNodeVersion = lockNodeVersion;
                        this.LockNodeVersionText = lockNodeVersionText;
                        this.LockVersion = lockVersion;
                        this.LockVersions = lockNode.Lock.Versions;
                        this.ChrsVersions = lockNode.Lock.VersionChrs;
                        this.Phi = phi;
                        this.LockEquipment = lockEquipment;
                        // The lock's flags are copied back into the view, because the read before
                        // programming may have changed them. No write-back happens, since the
                        // values already match the node.
                        this.IsScandFireModeEnabled = lockNode.Lock.IsIfScandFireMode;
                        this.IsScandFireMode = lockNode.Lock.IsScandFireMode;
                        this.ScandFireModeTime = lockNode.Lock.ScandFiremodeTime;
                        this.IsScandFireModeSignal = lockNode.Lock.IsSuppScanFireModeSign;
                        this.IsAdvCfgFeature = lockNode.Lock.IsAdvCfgFeature;
                        this.IsDoorMonFeature = lockNode.Lock.IsDoorMonFeature;
                        this.IsCustomSensorsFeature = lockNode.Lock.IsCustomSensorsFeature;
                        this.IsUidMixedModeEnabled = IsAllowToSetUidMixedMode(lockNode) && cardCfg.UidIdx == 0;
                        this.IsBatteryWarning = lockNode.Lock.HasBatteryWarning;

                        // Marks the lock as programmed and saves the project. ProgramCommand then
                        // stays disabled until something changes.
                        this.CommitState(Lock.ProgammedState, true);
                        this.ValidateSidAndSidExt();
                        Logger.Log.Write(Verbosity.Info, "Lock successfully programmed");

                        // Show ok message
                        var messageWindow = new MessageWindowModel()
                        {
                            Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                            Message = Properties.Resources.LockProgrammed,
                            MessageBoxButton = MessageBoxButton.OK,
                            MessageBoxImage = MessageBoxImage.Information,
                            MessageBoxResult = MessageBoxResult.OK
                        };
                        messageWindow.Show();
                    }
                    else
                    {
                        // A failed program puts the lock into ErrorState and saves that.
                        // CanExecute then blocks Program, Reset and EmergencyOpening for it.
                        this.CommitState(Lock.ErrorState, true);
                        this.ValidateSidAndSidExt();

                        string errorMessage = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, errorMessage);

                        // A particular error code in the formatted message is replaced with the
                        // "please reset the lock" resource text. A second code is checked against
                        // the reader firmware versions.
                        if (errorMessage.Contains("0x80004011"))
                        {
                            errorMessage = Properties.Resources.PleaseResetTheLock;
                        }
                        else if (errorMessage.Contains("0x80004012") && lockNode.Lock.VersionChrs != null)
                        {
                            try
                            {
                                foreach (string chrsVersion in lockNode.Lock.VersionChrs)
                                {
                                    if (chrsVersion == null)
                                        continue;
                                    // Each entry is split on '.' and ' ' and its first three parts
                                    // are parsed. For example, "1.2.4 b" gives the parts "1", "2",
                                    // "4" and "b", and so version 1.2.4.
                                    var parts = chrsVersion.Split(new[] { '.', ' ' });
                                    var version = new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
                                    if (version == new Version(1, 2, 4))
                                    {
                                        // Matching version 1.2.4 replaces the message with a fixed
                                        // German text. The loop stops at the first match.
                                        errorMessage = "Diese Schließung wird aufgrund einer nicht freigegeben Version der CardReader FW mit dieser Version des SI Tools nicht unterstützt. Bitte melden Sie sich bei support@lockvendor.example für einen kostenlosen Austausch.";
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A version string that does not parse ends the search. The
                                // exception is logged and the original error message is kept.
                                Logger.Log.Write(Verbosity.Error, "Failed to create SMRI-412 message. {0}", ex.ToString());
                            }
                        }


                        // Show error
                        var errorWindow = new DialogWindowModel();
                        var errorView = new MessageViewModel(errorWindow) {
                            MessageType = MessageType.Error,
                            Message = errorMessage
                        };
                        errorWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");

                        // Ends the session that was still open when the task failed. Paths that
                        // had already released it cleared the flag first.
                        if (isReleaseRequired)
                        {
                            this.DeviceService.WnmRelease();
                        }
                    }
                }, uiScheduler);
            }
        }

        /// <summary>
        /// Reset needs a LockNode below ErrorState, a known lock node version and a valid fire-mode
        /// time. The device option is not checked.
        /// </summary>
        private bool OnResetCommandCanExecute(object parameter)
        {
            if (this._currentNodeView == null)
            {
                return false;
            }
            LockNode lockNode = this._currentNodeView.Tag as LockNode;
            return lockNode != null
                && lockNode.State < LockNode.ErrorState
                && this.LockNodeVersion != 0
                && this.Errors["ScandFireModeTime"] == null;
        }

        /// <summary>
        /// Resets the lock to its unprogrammed state after confirmation and clears the stored
        /// identity, versions and equipment. If the first attempt fails on a lock with no SID or
        /// LID, it can retry once with a password-derived key. The chain mirrors the read command:
        /// reset, UI result, optional second reset, UI report.
        /// </summary>
        private void OnResetCommandExecuted(object parameter)
        {
            if (this._mainWindow.View.Project != null && this._currentNodeView != null)
            {
                Logger.Log.Write(Verbosity.Info, "Reset lock. Name=\"{0}\"", this.Name);

                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel))
                {
                    return;
                }

                // Ask do you want to reset
                var messageWindow = new MessageWindowModel()
                {
                    Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                    Message = Properties.Resources.WouldYouLikeToResetDevice,
                    MessageBoxButton = MessageBoxButton.YesNo,
                    MessageBoxImage = MessageBoxImage.Question,
                    MessageBoxResult = MessageBoxResult.Yes
                };

                // Anything other than a Yes answer, including closing the dialog, cancels the
                // reset before any device work starts.
                if (messageWindow.Show() != true)
                {
                    return;
                }

                // Init
                bool isCancel = false;

                NativeMethods.DeviceType deviceType = this.ProgramDeviceOptions == ProgramDeviceOptions.WaveNet ? NativeMethods.DeviceType.LockNode 
                    : (this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick ? NativeMethods.DeviceType.BleStick : NativeMethods.DeviceType.SmartCdMp);
                string name = this.Name;
                int address = this.WnAddress;
                int lockNodeVersion = this.LockNodeVersion;
                int sid = this.Sid;
                int sidActual = this.SidActual;
                int sidExt = this._mainWindow.View.Project.Content.SidExt;
                int sidExtActual = this.SidExtActual;
                int phi = this.Phi;

                LockNode lockNode = (LockNode)this._currentNodeView.Tag;
                // Filled from the read inside the task. The failure path checks it to decide
                // whether a password retry is offered.
                int lidActual = 0;
                byte[] spwd = null;
                // Set by the UI step when the user supplies a password for the retry. The last two
                // steps run only when it is true.
                bool isAdditionalResetRequired = false;
                bool isReleaseRequired = false;

                // Init progress window
                DialogWindowModel progressWindow = new DialogWindowModel();
                ProgressViewModel progressView = new ProgressViewModel(progressWindow) {
                    ProgressStatus = string.Format(Properties.Resources.ResetLock, name, address) };

                // Start working...
                TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Utilities.TryContinueWith(Utilities.TryContinueWith(Utilities.TryContinueWith(Task.Factory.StartNew(() =>
                {
                    // Apply for respectively thread
                    App.ApplyCurrentCultureForThread();

                    // Show progress
                    Task.Factory.StartNew(() => { return progressWindow.Show(); },
                        System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    // Initialize device service
                    this.DeviceService.WnmInitialize(this._mainWindow.View.Project.TempDirectory);
                    // Until the task releases the device session itself, a failure leaves it open
                    // for the fallback reset, and the third continuation ends it.
                    isReleaseRequired = true;

                    // Starts with the lock's stored key or the project key. A password prompt
                    // below can replace it.
                    spwd = lockNode.Lock.Spwd ?? this._mainWindow.View.Project.Content.Spwd;

                    // Read lock node
                    int[] phis, sids, lids;
                    int lockFeatures = 0;
                    int lockType = 0;
                    int chipIdPhi = 0;
                    string chipId = null;
                    string[] versions = null;
                    string[] equipments = null;

                    if (deviceType == NativeMethods.DeviceType.LockNode)
                    {
                        this.DeviceService.ReadLockNode(address, out phis, out sids, out lids,
                            out chipId, out lockNodeVersion, out versions, out equipments, spwd, out lockFeatures, out string[] chrsVersions,
                            out lockType);
                        // The Phi just read is kept apart, so the reset still uses the node's Phi
                        // unless a password is supplied for a foreign SID.
                        chipIdPhi = phis != null && phis.Length > 0 ? phis[0] : 0;
                        sidActual = sids != null && sids.Length > 0 ? sids[0] : 0;
                        lidActual = lids != null && lids.Length > 0 ? lids[0] : 0;
                    }
                    else
                    {
                        this.DeviceService.ReadLockExt(deviceType, out phis, out sids, out lids,
                            out chipId, out versions, out equipments, spwd, out lockFeatures, out string[] chrsVersions,
                            out lockType);
                        chipIdPhi = phis != null && phis.Length > 0 ? phis[0] : 0;
                        sidActual = sids != null && sids.Length > 0 ? sids[0] : 0;
                        lidActual = lids != null && lids.Length > 0 ? lids[0] : 0;
                    }

                    // Actual not zero and 
                    if (sidActual != 0 && sidActual != sid || sidExtActual != 0 && sidExtActual != sidExt)
                    {
                        // Same mismatch rule as in programming. Example: the lock reports SID 7
                        // while the project uses 5, so a password is requested.
                        Task<System.Security.SecureString> promptForPasswordTask = Task.Factory.StartNew(() =>
                        {
                            return this._mainWindow.View.PromptForPassword();
                        }, System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                        try
                        {
                            do
                            {
                                Utilities.ProcessAppEvents();
                            }
                            while (!promptForPasswordTask.Wait(0));
                        }
                        catch (AggregateException ex)
                        {
                            throw ex.InnerException;
                        }

                        var securePassword = promptForPasswordTask.Result;
                        if (securePassword != null)
                        {
                            // For a lock keyed to another SID, the reset targets the Phi the
                            // device reported and uses the password-derived key.
                            phi = chipIdPhi;
                            spwd = this.DeviceService.CreateKey(Utilities.ConvertToString(securePassword));
                        }
                        else
                        {
                            isReleaseRequired = false;
                            this.DeviceService.WnmRelease();
                            isCancel = true;
                            return;
                        }
                    }

                    // The reset runs with the chosen Phi and key. The lock's identity and version
                    // data are then cleared, while the raw arrays from the read are kept.
                    this.DeviceService.ResetLock(deviceType, address, lockNodeVersion, phi, spwd);

                    lockNode.Lock.Sid = 0;
                    lockNode.Lock.SidExt = 0;
                    lockNode.Lock.Lid = 0;
                    lockNode.Lock.Phis = phis;
                    lockNode.Lock.Sids = sids;
                    lockNode.Lock.Lids = lids;
                    lockNode.Lock.Version = null;
                    lockNode.Lock.Versions = null;
                    lockNode.Lock.VersionChrs = null;
                    lockNode.Lock.Equipment = null;
                    lockNode.Lock.Equipments = null;
                    lockNode.Lock.Features = lockFeatures;
                    lockNode.Lock.LockType = lockType;
                    lockNode.Lock.WhiteListProgTime = null;

                    // Cleared before the release, so the third step does not release the session a
                    // second time after a successful reset.
                    isReleaseRequired = false;
                    this.DeviceService.WnmRelease();
                }), (Task x) =>
                {
                    // Close dialog
                    progressWindow.DialogResult = false;

                    if (!x.IsFaulted)
                    {
                        if (isCancel)
                        {
                            return;
                        }

                        // New values
                        this.SidActual = 0;
                        this.SidExtActual = 0;
                        this.LidActual = 0;
                        // The backing fields are written directly and the text is rebuilt once,
                        // instead of rebuilding it in each of the three setters.
                        this._lockVersion = null;
                        this._lockVersions = null;
                        this._chrsVersions = null;
                        this.OnSetVersionText();
                        // Assigning null shows "-" through the LockEquipment setter.
                        this.LockEquipment = null;
                        this.IsUidMixedModeEnabled = false;

                        // The lock returns to DefaultState and the project is saved, so
                        // ProgramCommand becomes available for it.
                        this.CommitState(Lock.DefaultState, true);
                        this.ValidateSidAndSidExt();
                        Logger.Log.Write(Verbosity.Info, "Lock successfully reset");

                        // Show ok message
                        messageWindow = new MessageWindowModel()
                        {
                            Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                            Message = Properties.Resources.LockResetted,
                            MessageBoxButton = MessageBoxButton.OK,
                            MessageBoxImage = MessageBoxImage.Information,
                            MessageBoxResult = MessageBoxResult.OK
                        };
                        messageWindow.Show();
                    }
                    else
                    {
                        var errorMessage = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, errorMessage);

                        // The password retry is offered only when the project has no SID or the
                        // lock reported no LID, and only for one specific error code in the
                        // message. Otherwise the failure is recorded as ErrorState.
                        if (sid == 0 || lidActual == 0)
                        {
                            if (errorMessage.Contains("0x80004011"))
                            {
                                var securePassword = this._mainWindow.View.PromptForPassword();
                                if (securePassword != null)
                                {
                                    spwd = this.DeviceService.CreateKey(Utilities.ConvertToString(securePassword));
                                    isAdditionalResetRequired = true;

                                    // Init progress window
                                    progressWindow = new DialogWindowModel();
                                    progressView = new ProgressViewModel(progressWindow) {
                                        ProgressStatus = string.Format(Properties.Resources.ResetUnknownLock) };
                                }

                                // Returning here also covers a cancelled password, in which case
                                // isAdditionalResetRequired stays false and the next continuation
                                // only ends the device session opened for the first attempt.
                                return;
                            }
                        }

                        // Records the failed reset as ErrorState and saves it. The third step then
                        // only releases the session, which is still open.
                        this.CommitState(Lock.ErrorState, true);
                        this.ValidateSidAndSidExt();

                        // Show error
                        var errorWindow = new DialogWindowModel();
                        var errorView = new MessageViewModel(errorWindow) {
                            MessageType = MessageType.Error,
                            Message = errorMessage
                        };
                        errorWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler), (Task x) =>
                {
                    if (!isAdditionalResetRequired)
                    {
                        // A failed first attempt left the device session open for the fallback
                        // reset. Without that reset, the session ends here.
                        if (isReleaseRequired)
                        {
                            this.DeviceService.WnmRelease();
                        }

                        return;
                    }

                    // The retry gets its own progress window, created with the password in the
                    // previous step.
                    Task.Factory.StartNew(() => { return progressWindow.Show(); },
                        System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    try
                    {
                        // The retry uses the same captured Phi as the first attempt and the
                        // password-derived key. The finally block ends the session whether or not
                        // the retry succeeds.
                        this.DeviceService.ResetLock(deviceType, address, lockNodeVersion, phi, spwd);

                        lockNode.Lock.Sid = 0;
                        lockNode.Lock.SidExt = 0;
                        lockNode.Lock.Lid = 0;
                        lockNode.Lock.Version = null;
                        lockNode.Lock.Versions = null;
                        lockNode.Lock.VersionChrs = null;
                        lockNode.Lock.Equipment = null;
                        lockNode.Lock.Equipments = null;
                        lockNode.Lock.WhiteListProgTime = null;
                    }
                    finally
                    {
                        this.DeviceService.WnmRelease();
                    }
                }), (Task x) =>
                {
                    // Reports only when a retry actually ran. The first attempt's outcome was
                    // already shown.
                    if (!isAdditionalResetRequired)
                    {
                        return;
                    }

                    // Close dialog
                    progressWindow.DialogResult = false;

                    if (!x.IsFaulted)
                    {
                        // New values
                        this.SidActual = 0;
                        this.SidExtActual = 0;
                        this.LidActual = 0;
                        this._lockVersion = null;
                        this._lockVersions = null;
                        this._chrsVersions = null;
                        this.OnSetVersionText();
                        this.LockEquipment = null;

                        this.CommitState(Lock.DefaultState, true);
                        this.ValidateSidAndSidExt();
                        Logger.Log.Write(Verbosity.Info, "Lock successfully reset");

                        // Show ok message
                        messageWindow = new MessageWindowModel()
                        {
                            Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                            Message = Properties.Resources.LockResetted,
                            MessageBoxButton = MessageBoxButton.OK,
                            MessageBoxImage = MessageBoxImage.Information,
                            MessageBoxResult = MessageBoxResult.OK
                        };
                        messageWindow.Show();
                    }
                    else
                    {
                        this.CommitState(Lock.ErrorState, true);
                        this.ValidateSidAndSidExt();

                        string errorMessage = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, errorMessage);

                        // Same firmware-version check as in programming, with a German message
                        // that mentions reset is possible but programming is not.
                        if (errorMessage.Contains("0x80004012") && lockNode.Lock.VersionChrs != null)
                        {
                            try
                            {
                                foreach (string chrsVersion in lockNode.Lock.VersionChrs)
                                {
                                    if (chrsVersion == null)
                                        continue;
                                    var parts = chrsVersion.Split(new[] { '.', ' ' });
                                    var version = new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
                                    if (version == new Version(1, 2, 4))
                                    {
                                        errorMessage = "Diese Schließung wird aufgrund einer nicht freigegeben Version der CardReader FW mit dieser Version des SI Tools nicht unterstützt. Ein Zurücksetzen ist möglich, ein erneutes Programmieren, jedoch nicht! Bitte melden Sie sich bei support@lockvendor.example für einen kostenlosen Austausch.";
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Write(Verbosity.Error, "Failed to create SMRI-412 message. {0}", ex.ToString());
                            }
                        }

                        // Show error
                        var errorWindow = new DialogWindowModel();
                        var errorView = new MessageViewModel(errorWindow) {
                            MessageType = MessageType.Error,
                            Message = errorMessage
                        };
                        errorWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler);
            }
        }

        /// <summary>
        /// Reading the access list needs a valid fire-mode time, a LockNode with non-zero Phi and
        /// lock node version, and the advanced-config feature.
        /// </summary>
        private bool OnAccessListCommandCanExecute(object parameter)
        {
            if (this._currentNodeView == null || this.Errors["ScandFireModeTime"] != null)
            {
                return false;
            }

            return this._currentNodeView.Tag is LockNode && this.Phi != 0 && this.LockNodeVersion != 0 && this.IsAdvCfgFeature;
        }

        /// <summary>
        /// Reads the lock's access list into the node and marks the project modified. Here the
        /// device descriptor is built directly instead of passing only a device type.
        /// </summary>
        private void OnAccessListCommandExecuted(object parameter)
        {
            var lockNode = (LockNode)this._currentNodeView.Tag;

            // Init
            string name = this.Name;
            int address = this.WnAddress;
            int phi = this.Phi;
            int lockNodeVersion = this.LockNodeVersion;
            string progressMessage = null;

            // The struct is declared without new, so C# allows passing it on only after both
            // branches have assigned each of its fields.
            NativeMethods.Device device;
            if (this.ProgramDeviceOptions == ProgramDeviceOptions.WaveNet)
            {
                // WaveNet reaches the lock through the lock node, so it needs the node's address
                // and version. The direct transports use zeros for both.
                device.DeviceType = NativeMethods.DeviceType.LockNode;
                device.WnAddress = address;
                device.LockNodeVersion = lockNodeVersion;
                device.Reserved = 0;
                progressMessage = string.Format(Properties.Resources.ReadLockAccessListWithAddress, name, address);
            }
            else
            {
                device.DeviceType = this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick ?
                    NativeMethods.DeviceType.BleStick : NativeMethods.DeviceType.SmartCdMp;
                device.WnAddress = 0;
                device.LockNodeVersion = 0;
                device.Reserved = 0;
                progressMessage = string.Format(Properties.Resources.ReadLockAccessList, name);
            }

            // The list is read starting at access id 1.
            int lockAccessStartId = 1;
            LockAccess[] lockAccesses = null;

            // Init progress window
            DialogWindowModel progressWindow = new DialogWindowModel();
            ProgressViewModel progressView =  new ProgressViewModel(progressWindow) {
                ProgressStatus = progressMessage };

            // Start working...
            TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            Utilities.TryContinueWith(Task.Factory.StartNew(() =>
            {
                // Apply for respectively thread
                App.ApplyCurrentCultureForThread();

                // Show progress
                Task.Factory.StartNew(() => { return progressWindow.Show(); },
                    System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                // Initialize device service
                this.DeviceService.WnmInitialize(this._mainWindow.View.Project.TempDirectory);

                // The finally block ends the device session even when reading throws, and the
                // fault then reaches the continuation.
                try
                {
                    byte[] spwd = lockNode.Lock.Spwd ?? this._mainWindow.View.Project.Content.Spwd;

                    lockAccesses = this.DeviceService.ReadAccessList(device, phi, spwd, lockAccessStartId);
                }
                finally
                {
                    this.DeviceService.WnmRelease();
                }
            }), (Task x) =>
            {
                // Close dialog
                progressWindow.DialogResult = false;

                if (!x.IsFaulted)
                {
                    Logger.Log.Write(Verbosity.Info, "Lock access list successfully read");
                    // The node is marked modified after every successful read, even if the list is
                    // unchanged, so the project becomes savable. No lock state is changed.
                    lockNode.Lock.Accesses = lockAccesses;
                    lockNode.IsModified = true;
                    this.SetAndRefreshModified();
                    RefreshCommands();
                    
                    // Show ok message
                    var messageWindow = new MessageWindowModel() {
                        Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                        Message = Properties.Resources.LockAccesListRead,
                        MessageBoxButton = MessageBoxButton.OK,
                        MessageBoxImage = MessageBoxImage.Information,
                        MessageBoxResult = MessageBoxResult.OK
                    };
                    messageWindow.Show();
                }
                else
                {
                    string errorMessage = Utilities.FormatErrorMessage(x.Exception);
                    Logger.Log.Write(Verbosity.Error, errorMessage);

                    // Show error
                    var errorWindow = new DialogWindowModel();
                    var errorView = new MessageViewModel(errorWindow) {
                        MessageType = MessageType.Error,
                        Message = errorMessage
                    };
                    errorWindow.Show();
                    Logger.Log.Write(Verbosity.Info, "Close error window");
                }
            }, uiScheduler);
        }

        /// <summary>
        /// Door-monitoring settings need a valid fire-mode time, a LockNode with non-zero Phi and
        /// lock node version, and the door-monitoring feature.
        /// </summary>
        private bool OnDoorMonitoringCommandCanExecute(object parameter)
        {
            if (this._currentNodeView == null || this.Errors["ScandFireModeTime"] != null)
            {
                return false;
            }

            return this._currentNodeView.Tag is LockNode && this.Phi != 0 && this.LockNodeVersion != 0 && this.IsDoorMonFeature;
        }

        /// <summary>
        /// Edits the door-monitoring settings in a dialog and writes them into the Lock on OK.
        /// There is no device work; the new settings reach the lock at the next programming.
        /// </summary>
        private void OnDoorMonitoringCommandExecuted(object parameter)
        {
            var lockNode = (LockNode)this._currentNodeView.Tag;

            // Init
            bool isCustomSensorsEnabled = !lockNode.Lock.IsDmErConfigFeature && lockNode.Lock.IsCustomSensorsFeature;

            // Window
            var doorMonitoringWindow = new DialogWindowModel();
            // The custom-sensor option is offered only when the DmErConfig feature is absent and
            // the custom-sensor feature is present.
            var doorMonitoringView = new LockDoorMonitoringViewModel(doorMonitoringWindow) {
                IsDmErConfFeature = lockNode.Lock.IsDmErConfigFeature,
                IsCustomSensorsFeature = isCustomSensorsEnabled,
                ScanPeriode = lockNode.Lock.ScanCycleMS,
                DoorOpenLog = lockNode.Lock.DoorOpenAlarmS,
                IsDoorOpenExtInv = lockNode.Lock.DoorOpenSensInv,
                IsBoltExtInv = lockNode.Lock.BoltSensInv,
                IsAlarm = lockNode.Lock.IsOnAlarm,
                IsDoorOpenLog = lockNode.Lock.IsOnDoorOpenEventLog,
                IsBoltEventLog = lockNode.Lock.IsOnBoltEventLog,
                IsHandleSensorLog = lockNode.Lock.OnDoorHandleLog
            };

            if (doorMonitoringWindow.Show() == true)
            {
                // Emulate CommitDoorMonitoring

                if (!lockNode.IsModified)
                {
                    // Confirming the dialog marks the node modified even if nothing was changed.
                    lockNode.IsModified = true;
                }

                this._currentNodeView.IsTextBold = lockNode.IsModified;
                lockNode.Lock.ScanCycleMS = doorMonitoringView.ScanPeriode;
                lockNode.Lock.DoorOpenAlarmS = doorMonitoringView.DoorOpenLog;
                lockNode.Lock.DoorOpenSensInv = doorMonitoringView.IsDoorOpenExtInv;
                lockNode.Lock.BoltSensInv = doorMonitoringView.IsBoltExtInv;
                lockNode.Lock.IsOnAlarm = doorMonitoringView.IsAlarm;
                lockNode.Lock.IsOnDoorOpenEventLog = doorMonitoringView.IsDoorOpenLog;
                // Each WaveNet event flag is set equal to its matching log flag, so the dialog's
                // single checkbox controls both.
                lockNode.Lock.IsOnDoorOpenEventWN = lockNode.Lock.IsOnDoorOpenEventLog;
                lockNode.Lock.IsOnBoltEventLog = doorMonitoringView.IsBoltEventLog;
                lockNode.Lock.IsOnBoltEventWN = lockNode.Lock.IsOnBoltEventLog;
                lockNode.Lock.OnDoorHandleLog = doorMonitoringView.IsHandleSensorLog;
                lockNode.Lock.OnDoorHandleWN = lockNode.Lock.OnDoorHandleLog;
                Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                if (lockNode.IsModified)
                {
                    // New door-monitoring settings must be programmed, so a programmed lock drops
                    // back to DefaultState.
                    this.CommitProgramDemandState();
                    this.SetAndRefreshModified();
                }

                RefreshCommands();
            }
        }

        /// <summary>
        /// Emergency opening works only over SmartCdMp or the BLE stick. It needs an identified and
        /// programmed-looking lock: non-zero SID, LID, Phi and lock node version, with neither the
        /// node nor the lock in error.
        /// </summary>
        private bool OnEmergencyOpeningCommandCanExecute(object parameter)
        {
            if (this._currentNodeView == null || this.Errors["ScandFireModeTime"] != null)
            {
                return false;
            }
            
            var lockNode = this._currentNodeView.Tag as LockNode;
            if (lockNode != null
                && this.SidActual != 0 && this.LidActual != 0
                && this.Phi != 0
                && this.LockNodeVersion != 0
                && (this.ProgramDeviceOptions == ProgramDeviceOptions.SmartCdMp || this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick))
            {
                return lockNode.State < LockNode.ErrorState && lockNode.Lock.State < Lock.ErrorState;
            }

            return false;
        }

        /// <summary>
        /// Sends an emergency-open request to the lock through NativeMethods. No lock or project
        /// data is changed; only the result is reported.
        /// </summary>
        private void OnEmergencyOpeningCommandExecuted(object parameter)
        {
            string name = this.Name;
            int phi = this.Phi;

            // Init progress window
            DialogWindowModel progressWindow = new DialogWindowModel();
            ProgressViewModel progressView = new ProgressViewModel(progressWindow) {
                ProgressStatus = Properties.Resources.EmergencyOpeningLock };

            // Start working...
            TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            Utilities.TryContinueWith(Task.Factory.StartNew(() =>
            {
                // Apply for respectively thread
                App.ApplyCurrentCultureForThread();

                // Show progress
                Task.Factory.StartNew(() => { return progressWindow.Show(); },
                    System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                // Initialize device service
                this.DeviceService.WnmInitialize(this._mainWindow.View.Project.TempDirectory);

                // The key is read from the current node on the background thread. The lock's own
                // key is used if one is stored, otherwise the project key.
                byte[] spwd = ((LockNode)this._currentNodeView.Tag).Lock.Spwd ?? this._mainWindow.View.Project.Content.Spwd;

                // CanExecute only allows the two direct transports, so the WaveNet address fields
                // stay zero.
                var device = new NativeMethods.Device();
                device.DeviceType = this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick ?
                    NativeMethods.DeviceType.BleStick : NativeMethods.DeviceType.SmartCdMp; 
                device.WnAddress = 0;
                device.LockNodeVersion = 0;
                device.Reserved = 0;

                // A non-zero return code is turned into an exception after releasing the session,
                // so the continuation reports it through x.IsFaulted.
                int ret = NativeMethods.EmergencyOpenLock(device, phi, spwd);
                if (ret != 0)
                {
                    this.DeviceService.WnmRelease();
                    throw new NativeMethods.Win32Exception("EmergencyOpenLock", ret, NativeMethods.GetErrorString(ret));
                }

                this.DeviceService.WnmRelease();
            }), (Task x) =>
            {
                // Close dialog
                progressWindow.DialogResult = false;

                if (!x.IsFaulted)
                {
                    Logger.Log.Write(Verbosity.Info, "Lock successfully opened");

                    // Show ok message
                    var messageWindow = new MessageWindowModel()
                    {
                        Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                        Message = Properties.Resources.LockOpened,
                        MessageBoxButton = MessageBoxButton.OK,
                        MessageBoxImage = MessageBoxImage.Information,
                        MessageBoxResult = MessageBoxResult.OK
                    };
                    messageWindow.Show();
                }
                else
                {
                    var errorMessage = Utilities.FormatErrorMessage(x.Exception);
                    Logger.Log.Write(Verbosity.Error, errorMessage);

                    // Show error
                    var errorWindow = new DialogWindowModel();
                    var errorView = new MessageViewModel(errorWindow) {
                        MessageType = MessageType.Error,
                        Message = errorMessage
                    };
                    errorWindow.Show();
                    Logger.Log.Write(Verbosity.Info, "Close error window");
                }
            }, uiScheduler);
        }

        private bool OnTimeSyncCommandCanExecute(object parameter)
        {
            if (this._currentNodeView == null)
            {
                return false;
            }

            // Direct cast followed by a null check. The command is available whenever the node has
            // a non-zero version, whatever the device option.
            var lockNode = (LockNode)this._currentNodeView.Tag;
            return lockNode != null && lockNode.Version != 0;
        }

        /// <summary>
        /// Sets the lock's clock through NativeMethods.IKLockSetTime over the chosen transport and
        /// reports the result. No lock or project data is changed.
        /// </summary>
        private void OnTimeSyncCommandExecuted(object parameter)
        {
            if (this._mainWindow.View.Project != null && this._currentNodeView != null)
            {
                Logger.Log.Write(Verbosity.Info, "Time sync lock. Name=\"{0}\"", this.Name);

                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel))
                {
                    return;
                }

                // Init
                LockNode lockNode = (LockNode)this._currentNodeView.Tag;
                // Uses the same transport mapping as the other commands: WaveNet to LockNode,
                // BleStick to BleStick, anything else to SmartCdMp.
                NativeMethods.DeviceType deviceType = this.ProgramDeviceOptions == ProgramDeviceOptions.WaveNet ? NativeMethods.DeviceType.LockNode 
                    : (this.ProgramDeviceOptions == ProgramDeviceOptions.BleStick ? NativeMethods.DeviceType.BleStick : NativeMethods.DeviceType.SmartCdMp);

                // Init progress window
                DialogWindowModel progressWindow = new DialogWindowModel();
                ProgressViewModel progressView = new ProgressViewModel(progressWindow);

                // Start working...
                TaskScheduler uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Utilities.TryContinueWith(Task.Factory.StartNew(() =>
                {
                    // Apply for respectively thread
                    App.ApplyCurrentCultureForThread();
                    
                    // Show progress
                    Task.Factory.StartNew(() => { return progressWindow.Show(); },
                        System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    // Initialize device service
                    this.DeviceService.WnmInitialize(this._mainWindow.View.Project.TempDirectory);

                    string name = lockNode.Name;
                    int address = lockNode.InstAddrSlave;

                    // The progress text is set through the UI scheduler, because the view-model is
                    // bound to the UI. The address is formatted as four hex digits, for example 26
                    // as "001A".
                    Task.Factory.StartNew(() => { return progressView.ProgressStatus = string.Format("Time Synchronizing Lock ({0}, (0x{1:X4})", name, address); },
                        System.Threading.CancellationToken.None, TaskCreationOptions.None, uiScheduler);
                    Logger.Log.Write(Verbosity.Trace, "LockNode={{ {0} }}", lockNode.ToString());
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", lockNode.Lock.ToString());

                    // Starts from a zeroed descriptor. Only the lock node transport also gets the
                    // node's address and version.
                    NativeMethods.Device device = default(NativeMethods.Device);
                    device.DeviceType = deviceType;

                    if (deviceType == NativeMethods.DeviceType.LockNode)
                    {
                        device.WnAddress = lockNode.InstAddrSlave;
                        device.LockNodeVersion = lockNode.Version;
                    }

                    byte[] spwd = lockNode.Lock.Spwd ?? this._mainWindow.View.Project.Content.Spwd;

                    // Uses the Phi stored on the lock, not the view's Phi property. A non-zero
                    // return releases the session and throws, so the continuation reports a fault.
                    int ret = NativeMethods.IKLockSetTime(device, lockNode.Lock.Phi, spwd);
                    if (ret != 0)
                    {
                        this.DeviceService.WnmRelease();
                        throw new NativeMethods.Win32Exception("IKLockSetTime", ret, NativeMethods.GetErrorString(ret));
                    }

                    this.DeviceService.WnmRelease();
                }), (Task x) =>
                {
                    // Close dialog
                    progressWindow.DialogResult = false;

                    if (!x.IsFaulted)
                    {
                        Logger.Log.Write(Verbosity.Info, "Time sync lock finished.");

                        var messageWindow = new MessageWindowModel()
                        {
                            Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Lock),
                            Message = "Lock time successfully syncronized.",
                            MessageBoxButton = MessageBoxButton.OK,
                            MessageBoxImage = MessageBoxImage.Information,
                            MessageBoxResult = MessageBoxResult.OK
                        };
                        messageWindow.Show();
                    }
                    else
                    {
                        string errorMessage = Utilities.FormatErrorMessage(x.Exception);
                        Logger.Log.Write(Verbosity.Error, errorMessage);
                        // On a particular error code, the reader firmware versions are checked as
                        // in programming, and version 1.2.4 swaps in the fixed German message.
                        if (lockNode != null && errorMessage.Contains("0x80004012") && lockNode.Lock.VersionChrs != null)
                        {
                            try
                            {
                                foreach (string chrsVersion in lockNode.Lock.VersionChrs)
                                {
                                    if (chrsVersion == null)
                                        continue;
                                    var parts = chrsVersion.Split(new[] { '.', ' ' });
                                    var version = new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
                                    if (version == new Version(1, 2, 4))
                                    {
                                        errorMessage = "Diese Schließung wird aufgrund einer nicht freigegeben Version der CardReader FW mit dieser Version des SI Tools nicht unterstützt. Bitte melden Sie sich bei support@lockvendor.example für einen kostenlosen Austausch.";
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Write(Verbosity.Error, "Failed to create SMRI-412 message. {0}", ex.ToString());
                            }
                        }

                        // Show error
                        var errorWindow = new DialogWindowModel();
                        var errorView = new MessageViewModel(errorWindow) {
                            MessageType = MessageType.Error,
                            Message = errorMessage
                        };
                        errorWindow.Show();
                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }, uiScheduler);
            }
        }
    }
}
