/*
 * Shows one lock from the project tree as bindable fields and grids, checks the edited values, and
 * runs the lock's queued tasks through native calls to a USB programming device. Setting
 * CurrentNodeView copies a LockItem2 and its area into the fields and into the Tasks, DeviceData
 * and AccessList collections, then refreshes validation, status and commands in that order.
 * PlayCommand runs the unfinished tasks on a background task, which writes results, device data
 * and access entries back into the LockItem2 while progress text is posted to the UI scheduler. A
 * continuation on that scheduler copies the results into the collections, marks and saves the
 * project, and reports success or the error. _areaItem2 and _currentNodeView are the shared state:
 * only the CurrentNodeView setter assigns them, and validation and execution read them.
 */
using SmartIntego.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SmartIntego
{
    /// <summary>
    /// Inherits OnPropertyChanged and the Errors map from ViewModelBase. Each bound property raises
    /// its own name after a change, and RefreshValidate stores its messages in Errors under those
    /// same names, so each field's value and its validation message share one key.
    /// </summary>
    public sealed class LockViewModel2 : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The owner whose View gives access to the open project, to the left panel's state texts
        /// and images, and to project-wide commands. Nearly every method reads it without checks,
        /// which is why the constructor rejects null.
        /// </summary>
        private readonly MainWindowModel _mainWindow;
        private int _id;
        /// <summary>
        /// The string fields start as "-" (or "- / -" for value pairs), so the view shows a
        /// placeholder before any lock is selected. Their setters put the placeholder back when
        /// they are given null or an empty string.
        /// </summary>
        private string _name = "-";
        private string _doorCode = "-";
        private string _couplingTime = "- / -";
        private bool _officeModeEnabled;
        private string _officeModeThreshold = "- / -";
        private int _logLevel;
        private int _toggleDoorStateTimeThreshold;
        private string _groups = "-";
        /// <summary>
        /// Holds either the "id-'name'" lines for the lock's groups or, after a failed check, the
        /// group validation message from RefreshValidate. It is null when neither applies.
        /// </summary>
        private string _groupsDesc;
        private bool _recordAccessesEnabled;
        private bool _escapeAndReturnEnabled;
        private bool _escapeAndReturnSignalling;
        private bool _beepingEnabled;
        private bool _batteryWarningEnabled;
        private bool _accessAtAccessListFullEnabled;
        private int _escapeAndReturnTimeout;
        /// <summary>
        /// The three collections are created once and are only cleared and refilled, so a view
        /// bound to them keeps the same instance across lock selections and task runs.
        /// </summary>
        private readonly ObservableCollection<LockTaskViewModel2> _tasks = new ObservableCollection<LockTaskViewModel2>();
        private readonly ObservableCollection<LockDeviceDataViewModel2> _deviceData = new ObservableCollection<LockDeviceDataViewModel2>();
        private readonly ObservableCollection<AccessListViewModel2> _accessList = new ObservableCollection<AccessListViewModel2>();
        /// <summary>
        /// Row index of the selected task in Tasks. It starts at 0. OnPlayCommandCanExecute reads
        /// it for the selected-row check, and OnPlayCommandExecuted reads it when the command
        /// parameter is 1.
        /// </summary>
        private int _selectedTaskViewsIndex;
        private string _status = "-";
        private string _statusImageUri;
        /// <summary>
        /// Set only as a side effect of OnPlayCommandCanExecute, so it reflects the last enable
        /// check that was made.
        /// </summary>
        private bool _isPlayEnabled;
        private DelegateCommand _playCommand;
        /// <summary>
        /// The area whose Locks contain the current lock. The CurrentNodeView setter finds it, and
        /// it stays null until a lock node is selected. Validation reads its locks and groups.
        /// Execution reads its area id, daylight fields, standard bias and UseDls flag.
        /// </summary>
        private AreaItem2 _areaItem2;
        /// <summary>
        /// Chooses the native device type when tasks run. OnPlayCommandExecuted maps this default
        /// value to one USB device type and every other value to the other one.
        /// </summary>
        private ProgramDeviceOptions _programDeviceOptions = ProgramDeviceOptions.SmartCdMp;
        /// <summary>
        /// The tree node whose Tag is the shown LockItem2. The methods below read the Tag again
        /// each time instead of keeping the lock, and they treat a null node, or a Tag of another
        /// type, as nothing to do.
        /// </summary>
        private TreeNodeViewModel _currentNodeView;

        #endregion Fields

        #region Constructors

        public LockViewModel2(MainWindowModel mainWindow)
        {
            // Rejects a null owner at once, because later calls would otherwise fail deep inside
            // property setters or the task continuation.
            if (mainWindow == null)
            {
                throw new ArgumentNullException("mainWindow");
            }

            _mainWindow = mainWindow;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Raises Id only when the number actually changes. Comparing the number against the stored
        /// LockId, checking its range and checking its uniqueness happen in RefreshValidate, not
        /// here.
        /// </summary>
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
        /// The comparison uses the incoming value, not the coalesced one. So assigning null while
        /// the field already holds "-" still counts as a change: the field stays "-" and Name is
        /// raised again.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = (!String.IsNullOrEmpty(value) ? value : "-");
                    OnPropertyChanged("Name");
                }
            }
        }

        public string DoorCode
        {
            get { return _doorCode; }
            set
            {
                if (_doorCode != value)
                {
                    // An empty or null door code is stored as "-". RefreshValidate then sees "-",
                    // which is non-empty, up to 30 characters and free of ';', so the placeholder
                    // passes the first three door code checks.
                    _doorCode = (!String.IsNullOrEmpty(value) ? value : "-");
                    OnPropertyChanged("DoorCode");
                }
            }
        }

        /// <summary>
        /// Both coupling times are shown as one text, for example "3 / 10" for CouplingTime 3 and
        /// CouplingTimeLong 10. RefreshValidate checks the stored numbers, not this text.
        /// </summary>
        public string CouplingTime
        {
            get { return _couplingTime; }
            set
            {
                if (_couplingTime != value)
                {
                    _couplingTime = (!String.IsNullOrEmpty(value) ? value : "- / -");
                    OnPropertyChanged("CouplingTime");
                }
            }
        }

        public bool OfficeModeEnabled
        {
            get { return _officeModeEnabled; }
            set
            {
                if (_officeModeEnabled != value)
                {
                    _officeModeEnabled = value;
                    OnPropertyChanged("OfficeModeEnabled");
                }
            }
        }

        public string OfficeModeThreshold
        {
            get { return _officeModeThreshold; }
            set
            {
                // There is no equality check here, unlike the other setters, so every assignment
                // raises OfficeModeThreshold even when the text is unchanged.
                _officeModeThreshold = (!String.IsNullOrEmpty(value) ? value : "- / -");
                OnPropertyChanged("OfficeModeThreshold");
            }
        }

        /// <summary>
        /// Copied from the lock's configuration when a node is selected. RefreshValidate checks the
        /// configuration value against 0 to 3, not this property.
        /// </summary>
        public int LogLevel
        {
            get { return _logLevel; }
            set
            {
                if (_logLevel != value)
                {
                    _logLevel = value;
                    OnPropertyChanged("LogLevel");
                }
            }
        }

        public int ToggleDoorStateTimeThreshold
        {
            get { return _toggleDoorStateTimeThreshold; }
            set
            {
                if (_toggleDoorStateTimeThreshold != value)
                {
                    _toggleDoorStateTimeThreshold = value;
                    OnPropertyChanged("ToggleDoorStateTimeThreshold");
                }
            }
        }

        /// <summary>
        /// Comma-separated group ids, built from the lock when a node is selected, for example
        /// "3,7". The value "-" means no groups and makes RefreshValidate skip every group check.
        /// </summary>
        public string Groups
        {
            get { return _groups; }
            set
            {
                if (_groups != value)
                {
                    _groups = (!String.IsNullOrEmpty(value) ? value : "-");
                    OnPropertyChanged("Groups");
                }
            }
        }

        /// <summary>
        /// Unlike the other text properties, this one has no placeholder: null is stored as given,
        /// so an empty description stays null.
        /// </summary>
        public string GroupsDesc
        {
            get { return _groupsDesc; }
            set
            {
                if (_groupsDesc != value)
                {
                    _groupsDesc = value;
                    OnPropertyChanged("GroupsDesc");
                }
            }
        }

        public bool RecordAccessesEnabled
        {
            get { return _recordAccessesEnabled; }
            set
            {
                if (_recordAccessesEnabled != value)
                {
                    _recordAccessesEnabled = value;
                    OnPropertyChanged("RecordAccessesEnabled");
                }
            }
        }

        /// <summary>
        /// The escape-and-return flag, together with the other boolean flags below, is copied from
        /// the lock configuration. During programming, each of these flags that is false turns on
        /// its matching disable bit in the LockCfg word.
        /// </summary>
        public bool EscapeAndReturnEnabled
        {
            get { return _escapeAndReturnEnabled; }
            set
            {
                if (_escapeAndReturnEnabled != value)
                {
                    _escapeAndReturnEnabled = value;
                    OnPropertyChanged("EscapeAndReturnEnabled");
                }
            }
        }

        public bool EscapeAndReturnSignalling
        {
            get { return _escapeAndReturnSignalling; }
            set
            {
                if (_escapeAndReturnSignalling != value)
                {
                    _escapeAndReturnSignalling = value;
                    OnPropertyChanged("EscapeAndReturnSignalling");
                }
            }
        }

        public bool BeepingEnabled
        {
            get { return _beepingEnabled; }
            set
            {
                if (_beepingEnabled != value)
                {
                    _beepingEnabled = value;
                    OnPropertyChanged("BeepingEnabled");
                }
            }
        }

        public bool BatteryWarningEnabled
        {
            get { return _batteryWarningEnabled; }
            set
            {
                if (_batteryWarningEnabled != value)
                {
                    _batteryWarningEnabled = value;
                    OnPropertyChanged("BatteryWarningEnabled");
                }
            }
        }

        public bool AccessAtAccessListFullEnabled
        {
            get { return _accessAtAccessListFullEnabled; }
            set
            {
                if (_accessAtAccessListFullEnabled != value)
                {
                    _accessAtAccessListFullEnabled = value;
                    OnPropertyChanged("AccessAtAccessListFullEnabled");
                }
            }
        }

        public int EscapeAndReturnTimeout
        {
            get { return _escapeAndReturnTimeout; }
            set
            {
                if (_escapeAndReturnTimeout != value)
                {
                    _escapeAndReturnTimeout = value;
                    OnPropertyChanged("EscapeAndReturnTimeout");
                }
            }
        }

        /// <summary>
        /// Calls RefreshCommands before raising the notification, so the play command re-evaluates
        /// its enabled state for the newly selected row. An index of -1, or one past the last task,
        /// makes the selected-row mode report nothing to run.
        /// </summary>
        public int SelectedTaskViewsIndex
        {
            get { return _selectedTaskViewsIndex; }
            set
            {
                if (_selectedTaskViewsIndex != value)
                {
                    _selectedTaskViewsIndex = value;
                    RefreshCommands();
                    OnPropertyChanged("SelectedTaskViewsIndex");
                }
            }
        }

        /// <summary>
        /// Read-only accessors for the three collections. Callers change their content, never the
        /// instance.
        /// </summary>
        public ObservableCollection<LockTaskViewModel2> Tasks { get { return _tasks; } }
        public ObservableCollection<LockDeviceDataViewModel2> DeviceData { get { return _deviceData; } }
        public ObservableCollection<AccessListViewModel2> AccessList { get { return _accessList; } }

        /// <summary>
        /// Status text and image come from the left panel's lock state helpers through
        /// RefreshStatus. Before any lock is shown, the text is "-" and the image is null.
        /// </summary>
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
        /// Bound by the view so the user can choose the programming device before pressing play.
        /// The value is read once per run, when the device type is chosen.
        /// </summary>
        public ProgramDeviceOptions ProgramDeviceOptions
        {
            get { return _programDeviceOptions; }
            set
            {
                if (_programDeviceOptions != value)
                {
                    _programDeviceOptions = value;
                    OnPropertyChanged("ProgramDeviceOptions");
                }
            }
        }

        public bool IsPlayEnabled
        {
            get { return _isPlayEnabled; }
            set
            {
                if (_isPlayEnabled != value)
                {
                    _isPlayEnabled = value;
                    OnPropertyChanged("IsPlayEnabled");
                }
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards, so RaiseCanExecuteChanged in
        /// RefreshCommands always targets the same instance the view bound to. Its enable check and
        /// its action both receive the command parameter as a numeric string.
        /// </summary>
        public DelegateCommand PlayCommand
        {
            get
            {
                if (_playCommand == null) { _playCommand = new DelegateCommand(OnPlayCommandExecuted, OnPlayCommandCanExecute); }
                return _playCommand;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Asks the play command to re-query its enabled state. It is called after a selection
        /// change, after a node change and after a task run finishes.
        /// </summary>
        private void RefreshCommands()
        {
            PlayCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Marks both the project content and the project as modified, then refreshes the main
        /// window's commands. It does nothing when no project is open.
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
        /// Turns a lock access reason code into display text. Codes 0 to 11 are denial reasons,
        /// codes from 100 up are lock events, and 255 shows "-". Any other code comes back as its
        /// decimal text, so 42 gives "42" and 5 gives the blacklist denial text.
        /// </summary>
        private static string GetAccessReason(int reason)
        {
            switch (reason)
            {
                case 0: return "Access denied, other reason";
                case 1: return "Access denied, no matching area";
                case 2: return "Access denied, card expired or not yet valid";
                case 3: return "Access denied, no matching group or lock ID";
                case 4: return "Access denied, no matching time schedule";
                case 5: return "Access denied, card is black listed";
                case 6: return "Access denied, card access list is full & card NoEntryAtAccessListFull is set";
                case 7: return "Access denied, CardFormatReleaseMajor not supported";
                case 8: return "Access denied, low battery";
                case 9: return "Access denied, lock is deactivated";
                case 10: return "Access denied, lock access list is full & lock NoEntryAtAccessListFull is set";
                case 11: return "Access denied, lock permanent active";
                case 100: return "Short opening";
                case 101: return "Office mode started";
                case 102: return "Office mode ended";
                case 103: return "Deactivation";
                case 104: return "Reactivation";
                case 113: return "Special card action";
                case 114: return "Escape return start";
                case 115: return "Escape return stop";
                case 116: return "Permanent activation start";
                case 117: return "Permanent activation stop";
                case 130: return "Housing cover mounted";
                case 131: return "Housing cover removed";
                case 255: return "-";
                default: return reason.ToString();
            }
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Selecting a node copies the lock into every field and collection. Assigning null, or a
        /// node without a LockItem2 tag, leaves the earlier content on screen and only updates the
        /// node and the refreshes.
        /// </summary>
        public TreeNodeViewModel CurrentNodeView
        {
            get { return _currentNodeView; }
            set
            {
                // Cleared first, so that anything reading _currentNodeView while the fields below
                // are filled, such as a CanExecute check started through RefreshCommands, finds no
                // node and reports nothing to run.
                _currentNodeView = null;

                if (value != null)
                {
                    // A Tag of any other type skips the whole copy. The fields, collections and
                    // _areaItem2 keep the values of the previously shown lock.
                    LockItem2 lock2 = value.Tag as LockItem2;
                    if (lock2 != null)
                    {
                        // First throws InvalidOperationException when no area contains this lock,
                        // and it needs an open project. The area found here is kept for validation
                        // and execution until another lock node is selected.
                        _areaItem2 = _mainWindow.View.Project.Content.AreaConfig2.Areas.First(x => x.Locks.Any(y => y == lock2));

                        // Each setter below raises its own change notification. Validation runs
                        // only once, after every field has been filled.
                        Id = lock2.LockId;
                        Name = lock2.Name;
                        DoorCode = lock2.DoorCode;
                        CouplingTime = String.Format(
                            "{0} / {1}", lock2.Config.CouplingTime,
                            lock2.Config.CouplingTimeLong);
                        OfficeModeEnabled = lock2.Config.OfficeModeEnabled;
                        OfficeModeThreshold = String.Format(
                            "{0} / {1}",
                            lock2.Config.OfficeModeThreshold,
                            lock2.Config.OfficeModeThresholdRelease);
                        // LogLevel and ToggleDoorStateTimeThreshold are copied as plain numbers;
                        // out-of-range values are shown unchanged and reported by RefreshValidate.
                        LogLevel = lock2.Config.LogLevel;
                        ToggleDoorStateTimeThreshold = lock2.Config.ToggleDoorStateTimeThreshold;

                        StringBuilder groupsText = new StringBuilder();
                        StringBuilder groupsDescText = new StringBuilder();

                        // For groups 3 and 7 the text becomes "3,7", and GroupsDesc lists only ids
                        // found in the area, one per line.
                        for (int count = lock2.GroupProfile.Groups.Count, j = 0; j < count; j++)
                        {
                            // The group id goes into the text whether or not the area knows it.
                            // Only ids that match one of the area's groups contribute a
                            // description line, such as "3-'Staff'".
                            int id = lock2.GroupProfile.Groups[j];
                            groupsText.Append(id);
                            if (j < count - 1) { groupsText.Append(','); }

                            GroupItem2 groupItem2 = _areaItem2.Groups.FirstOrDefault(x => x.GroupId == id);
                            if (groupItem2 != null)
                            {
                                if (groupsDescText.Length > 0) { groupsDescText.AppendLine(); }
                                groupsDescText.AppendFormat(
                                    "{0}-'{1}'", groupItem2.GroupId,
                                    groupItem2.Name);
                            }
                        }

                        Groups = groupsText.ToString();
                        // Null instead of an empty text when no id matched one of the area's
                        // groups.
                        GroupsDesc = groupsDescText.Length > 0 ? groupsDescText.ToString() : null;

                        RecordAccessesEnabled =
                            lock2.Config.RecordAccessesEnabled;
                        EscapeAndReturnEnabled =
                            lock2.Config.EscapeAndReturnEnabled;
                        EscapeAndReturnSignalling =
                            lock2.Config.EscapeAndReturnSignalling;
                        BeepingEnabled = lock2.Config.BeepingEnabled;
                        BatteryWarningEnabled = lock2.Config.BatteryWarningEnabled;
                        AccessAtAccessListFullEnabled =
                            lock2.Config.AccessAtAccessListFullEnabled;
                        EscapeAndReturnTimeout =
                            lock2.Config.EscapeAndReturnTimeout;

                        // Tasks is rebuilt in the same order as lock2.Tasks, with 1-based Index
                        // values. The execution continuation relies on this by indexing both lists
                        // with the same i.
                        Tasks.Clear();
                        for (int i = 0; i < lock2.Tasks.Count; i++)
                        {
                            // For each task, the Action codes 0 to 4 map to the Reset, Program,
                            // ReadAccessList, EmergencyOpen and SetTime resources, and any other
                            // code is shown as its number, so 7 shows "7". A DateTime whose year
                            // is 1 is the default value, meaning the task never ran, and shows
                            // "-".
                            LockTaskItem2 taskItem = lock2.Tasks[i];
                            // Result 0 shows Ok with the ok image. Result 1 shows "-" with no
                            // image. Any other value, such as the -1 written by a failed run,
                            // shows Error with the error image.
                            Tasks.Add(
                                new LockTaskViewModel2
                                {
                                    Index = i + 1,
                                    Action = taskItem.Action == 0 ? Properties.Resources.Reset
                                        : taskItem.Action == 1 ? Properties.Resources.Program
                                        : taskItem.Action == 2 ? Properties.Resources.ReadAccessList
                                        : taskItem.Action == 3 ? Properties.Resources.EmergencyOpen
                                        : taskItem.Action == 4 ? Properties.Resources.SetTime
                                        : taskItem.Action.ToString(),
                                    ExecutionTime = taskItem.ExecutionTime.Year != 1
                                        ? taskItem.ExecutionTime.ToString()
                                        : "-",
                                    Result = taskItem.Result == 0
                                        ? Properties.Resources.Ok
                                        : taskItem.Result == 1 ? "-"
                                        : Properties.Resources.Error,
                                    ResultImageUri = taskItem.Result == 0
                                        ? "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png"
                                        : taskItem.Result == 1 ? null
                                        : "pack://application:,,,/SmartIntego;component/Resources/Images/Error.png"
                                });
                        }

                        // Each device row gets its status text and image from the left panel
                        // helpers, based on the device's State code, so the grid matches the
                        // tree's wording.
                        DeviceData.Clear();
                        for (int i = 0; i < lock2.DeviceData.Count; i++)
                        {
                            LockDeviceItem2 deviceData = lock2.DeviceData[i];
                            DeviceData.Add(
                                new LockDeviceDataViewModel2
                                {
                                    Index = i + 1,
                                    Phi = deviceData.Phi,
                                    SlaveAddress = deviceData.SlaveAddress.ToString(),
                                    LockEquipment = deviceData.Equipment,
                                    Version = deviceData.Version,
                                    VersionCR = deviceData.VersionCR,
                                    Status = _mainWindow.View.LeftPanelView2
                                        .GetLockDeviceDataState(deviceData.State),
                                    StatusImageUri = _mainWindow.View.LeftPanelView2
                                        .GetLockDeviceDataStateImageUri(deviceData.State)
                                });
                        }

                        // Access entries already carry their reason as text, which was produced by
                        // GetAccessReason when the list was read from the lock. The times are
                        // copied as they are stored.
                        AccessList.Clear();
                        for (int i = 0; i < lock2.AccessList.Count; i++)
                        {
                            LockAccessListItem2 accessItem = lock2.AccessList[i];
                            AccessList.Add(
                                new AccessListViewModel2
                                {
                                    Index = i + 1,
                                    CardId = accessItem.CardId,
                                    PcTime = accessItem.UtcPcTime,
                                    LockTime = accessItem.UtcLockTime,
                                    AccessTime = accessItem.UtcAccessTime,
                                    Reason = accessItem.Reason
                                });
                        }
                    }
                }

                // The node is stored only after all fields are filled. Validation, status and
                // command state are then refreshed in that order, each reading the new node.
                _currentNodeView = value;

                RefreshValidate();
                RefreshStatus();
                RefreshCommands();
            }
        }

        /// <summary>
        /// Recomputes every validation message for the shown lock and stores each one in Errors
        /// under its property name, where null clears the error. It mixes two sources: Id,
        /// DoorCode, EscapeAndReturnTimeout and Groups are checked from the displayed values, while
        /// the coupling, office mode, log level and toggle values are checked from the stored
        /// configuration.
        /// </summary>
        private void RefreshValidate()
        {
            if (_currentNodeView != null)
            {
                LockItem2 lock2 = _currentNodeView.Tag as LockItem2;
                if (lock2 != null)
                {
                    string message = null;

                    // The Id is checked only when it differs from the stored LockId. Right after a
                    // node is selected the two are equal, so no Id error is set then.
                    if (lock2.LockId != _id)
                    {
                        // For example, 0 or 65001 gives ValueMustBeBetween with 1 and 65000. A
                        // value such as 500 goes on to the uniqueness check, which only looks at
                        // the other locks of the same area.
                        if (_id < 1 || _id > 65000)
                        {
                            message = String.Format(
                                Properties.Resources.ValueMustBeBetween, 1, 65000);
                        }
                        else if (_areaItem2.Locks.Where(x => !Object.Equals(x, lock2))
                            .Any(x => x.LockId == _id))
                        {
                            message = Properties.Resources.LockIdMustBeUnique;
                        }
                    }
                    // A null message clears any earlier Id error. The notification is raised even
                    // when nothing changed, so bindings re-read Id.
                    Errors["Id"] = message;
                    OnPropertyChanged("Id");

                    message = null;
                    // Trim only affects the emptiness test, so a code made only of spaces counts
                    // as empty. The 30-character limit below counts the untrimmed length.
                    bool isValid = !String.IsNullOrEmpty(DoorCode.Trim());
                    if (!isValid) { message = Properties.Resources.DoorCodeCannotBeEmpty; }
                    else if (DoorCode.Length > 30)
                    {
                        message = Properties.Resources.MaximumStringLengthIs30;
                    }
                    else if (DoorCode.Any(x => x.Equals(';')))
                    {
                        // A semicolon is rejected anywhere in the code, for example "A;1".
                        message = "Contains invalid chars.";
                    }
                    else if (!String.Equals(lock2.DoorCode, _doorCode, StringComparison.InvariantCulture))
                    {
                        // Checked only when the code differs from the stored one. The trimmed code
                        // is compared with invariant-culture rules against every lock in every
                        // area except this one, so uniqueness is project-wide, unlike the Id
                        // check, which stays within one area.
                        if (_mainWindow.View.Project.Content.AreaConfig2.Areas
                            .SelectMany(x => x.Locks).Where(x => !Object.Equals(x, lock2))
                            .Any(x => String.Equals(
                                x.DoorCode, _doorCode.Trim(), StringComparison.InvariantCulture)))
                        {
                            message = Properties.Resources.DoorCodeMustBeUnique;
                        }
                    }
                    Errors["DoorCode"] = message;
                    OnPropertyChanged("DoorCode");

                    // Both coupling times must be between 1 and 25. For example, CouplingTime 0 or
                    // CouplingTimeLong 26 fails and sets one shared message on CouplingTime.
                    isValid = lock2.Config.CouplingTime >= 1 && lock2.Config.CouplingTime <= 25 &&
                        lock2.Config.CouplingTimeLong >= 1 && lock2.Config.CouplingTimeLong <= 25;
                    Errors["CouplingTime"] = !isValid
                        ? String.Format(
                            Properties.Resources.ValueMustBeBetween, 1, 25)
                        : null;
                    OnPropertyChanged("CouplingTime");

                    // Both office mode thresholds must be between 0 and 10. Either one outside
                    // that range sets the message.
                    isValid = lock2.Config.OfficeModeThreshold >= 0 &&
                        lock2.Config.OfficeModeThreshold <= 10 &&
                        lock2.Config.OfficeModeThresholdRelease >= 0 &&
                        lock2.Config.OfficeModeThresholdRelease <= 10;
                    Errors["OfficeModeThreshold"] = !isValid
                        ? String.Format(Properties.Resources.ValueMustBeBetween, 0, 10)
                        : null;
                    OnPropertyChanged("OfficeModeThreshold");

                    // The log level must be between 0 and 3. For example, 4 gives
                    // ValueMustBeBetween with 0 and 3.
                    isValid = lock2.Config.LogLevel >= 0 && lock2.Config.LogLevel <= 3; 
                    Errors["LogLevel"] = !isValid
                        ? String.Format(Properties.Resources.ValueMustBeBetween, 0, 3)
                        : null;
                    OnPropertyChanged("LogLevel");

                    // The toggle threshold must be between 0 and 10, read from the stored
                    // configuration.
                    isValid = lock2.Config.ToggleDoorStateTimeThreshold >= 0 &&
                        lock2.Config.ToggleDoorStateTimeThreshold <= 10;
                    Errors["ToggleDoorStateTimeThreshold"] = !isValid
                        ? String.Format(Properties.Resources.ValueMustBeBetween, 0, 10)
                        : null;
                    OnPropertyChanged("ToggleDoorStateTimeThreshold");

                    // Read through the property, which holds the value copied from the
                    // configuration. For example, 0 or 241 gives ValueMustBeBetween with 1 and
                    // 240.
                    isValid = EscapeAndReturnTimeout >= 1 &&
                        EscapeAndReturnTimeout <= 240;
                    Errors["EscapeAndReturnTimeout"] = !isValid
                        ? String.Format(Properties.Resources.ValueMustBeBetween, 1, 240)
                        : null;

                    message = null;
                    // "-" means the lock has no groups, so message stays null and any earlier
                    // group error is cleared.
                    if (Groups != "-")
                    {
                        int[] ids = new int[0];
                        try
                        {
                            // Empty pieces are dropped, so "3,,7" yields the ids 3 and 7.
                            // Int32.Parse accepts surrounding spaces, so "3, 7" parses as well.
                            var groups = Groups.Split(new[] { "," },
                                StringSplitOptions.RemoveEmptyEntries);
                            ids = new int[groups.Length];
                            for (int i = 0; i < groups.Length; i++)
                            {
                                // A piece such as "a" throws FormatException, and one beyond the
                                // int range throws OverflowException. Both are caught below.
                                ids[i] = Int32.Parse(groups[i]);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log.Write(Verbosity.Warning, ex.ToString());
                            // Null marks a parse failure. The check after the catch uses it to
                            // choose ValuesMustBeSeparated.
                            ids = null;
                        }

                        if (ids == null)
                        {
                            message = Properties.Resources.ValuesMustBeSeparated;
                        }
                        else if (lock2.GroupProfile.Groups.Count == 0 && ids.Count() > 0)
                        {
                            // Chosen when ids were typed but the lock itself has no groups yet.
                            message = Properties.Resources.AddGroupsFirst;
                        }
                        else if (!ids.All(x => _areaItem2.Groups.Select(y => y.GroupId)
                            .Contains(x)))
                        {
                            // Every id must be the GroupId of a group in the lock's area. For
                            // example, "3,9" fails when the area only has groups 3 and 7.
                            message = "Values must be within area group range.";
                        }
                        else
                        {
                            // The HashSet drops duplicates, so "3,3" gives two ids but one unique
                            // id and the ValuesMustBeUnique message.
                            HashSet<int> uniqueIds = new HashSet<int>(ids);
                            if (ids.Length != uniqueIds.Count)
                            {
                                message = Properties.Resources.ValuesMustBeUnique;
                            }
                        }
                    }

                    // On any group error the message replaces GroupsDesc, so the description shows
                    // the problem instead of the group names. With no error, GroupsDesc keeps what
                    // the CurrentNodeView setter built.
                    if (message != null) { GroupsDesc = message; }
                    Errors["Groups"] = message;
                    OnPropertyChanged("Groups");
                }
            }
        }

        /// <summary>
        /// Copies the lock's State into the status text and image through the left panel helpers.
        /// It is called on node change and after a task run, because running tasks can change that
        /// state.
        /// </summary>
        private void RefreshStatus()
        {
            if (_currentNodeView != null)
            {
                LockItem2 lock2 = _currentNodeView.Tag as LockItem2;
                if (lock2 != null)
                {
                    Status = _mainWindow.View.LeftPanelView2.GetLockState(
                        lock2.State);
                    StatusImageUri = _mainWindow.View.LeftPanelView2
                        .GetLockStateImageUri(lock2.State);
                }
            }
        }

        /// <summary>
        /// The parameter selects the mode: "0" asks whether any task still needs running, and "1"
        /// asks whether the selected row does. A non-numeric parameter makes Int32.Parse throw, and
        /// other numbers fall through to false.
        /// </summary>
        private bool OnPlayCommandCanExecute(object parameter)
        {
            if (_currentNodeView != null)
            {
                LockItem2 lock2 = _currentNodeView.Tag as LockItem2;
                if (lock2 == null)
                {
                    IsPlayEnabled = false;
                    return false;
                }

                // hasPendingTask is true when any task is not yet successful. isSelectedTaskPending
                // is true when the selected row is in range and is not yet successful. An index of
                // -1 (no selection) gives false.
                bool hasPendingTask = lock2.Tasks.Any(x => x.Result != 0);
                bool isSelectedTaskPending = _selectedTaskViewsIndex >= 0 &&
                    _selectedTaskViewsIndex < lock2.Tasks.Count
                    ? lock2.Tasks[_selectedTaskViewsIndex].Result != 0
                    : false;

                // IsPlayEnabled uses both conditions whatever the parameter is, so it is true
                // whenever either mode has work to do. For an unhandled number it is reset to
                // false below.
                IsPlayEnabled = hasPendingTask || isSelectedTaskPending;
                switch (Int32.Parse((string)parameter))
                {
                    case 0: return hasPendingTask;
                    case 1: return isSelectedTaskPending;
                }
            }

            IsPlayEnabled = false;
            return false;
        }

        /// <summary>
        /// Checks the preconditions on the calling thread and returns early if one fails. It then
        /// runs the selected tasks in order on a background task, where the first failing native
        /// call ends the run. A continuation on the calling thread's scheduler then shows the
        /// results, saves the project, and reports success or the error.
        /// </summary>
        private void OnPlayCommandExecuted(object parameter)
        {
            if (_mainWindow.View.Project != null && _currentNodeView != null)
            {
                Logger.Log.Write(Verbosity.Info, "Execute task.");

                // Runs before the input and save prompts, so it happens even when the user later
                // cancels.
                CertificateValidator.Validate("SVOFProgLockLib.dll");

                // Returns early when PromptIfHasInputErrors returns true.
                if (_mainWindow.View.PromptIfHasInputErrors())
                {
                    return;
                }

                // Returns early unless PromptToSaveProject, given OK and Cancel buttons, returns
                // true.
                if (!_mainWindow.View.PromptToSaveProject(MessageBoxButton.OKCancel))
                {
                    return;
                }

                ProjectContent projectContent =
                    _mainWindow.View.Project.Content;

                // Every native lock call below needs both values. A zero Sid2 or a null Spwd2
                // stops here with a warning naming which one is absent.
                int sid2 = projectContent.Sid2;
                byte[] spwd2 = projectContent.Spwd2;
                if (sid2 == 0 || spwd2 == null)
                {
                    ShowSidSpwdWarning(sid2 == 0, spwd2 == null);
                    return;
                }

                // The device type is fixed for the whole run. Changing ProgramDeviceOptions during
                // the run has no effect on it.
                NativeMethods.DeviceType2 deviceType =
                    (ProgramDeviceOptions == ProgramDeviceOptions.SmartCdMp
                    ? NativeMethods.DeviceType2.UsbSmartCdMp
                    : NativeMethods.DeviceType2.UsbSmartCdVPlus);

                LockItem2 lock2 = _currentNodeView.Tag as LockItem2;
                if (lock2 == null)
                {
                    return;
                }

                // Parameter "1" limits the run to the selected row. The index is captured now, so
                // changing the selection during the run does not change which task runs. Any other
                // number runs every unfinished task.
                int? selectedTaskIndex = null;
                if (Int32.Parse((string)parameter) == 1)
                {
                    selectedTaskIndex = _selectedTaskViewsIndex;
                }

                // These flags are set on the background thread as each kind of task is reached.
                // The continuation, which starts only after the background work ends, reads them
                // to decide which grids to rebuild. A flag stays set even when its task then
                // fails.
                bool hasResetTask = false;
                bool hasProgramTask = false;
                bool hasAccessListTask = false;
                bool hasEmergencyOpenTask = false;
                bool hasSetTimeTask = false;

                // The progress view is tied to this window and receives status text updates from
                // the worker through the UI scheduler.
                DialogWindowModel progressWindow = new DialogWindowModel();
                ProgressViewModel progressView = new ProgressViewModel(progressWindow)
                {
                    ProgressStatus = Resources.ExecuteLockTasksBegin
                };

                // Captured on the calling thread. Progress updates and the continuation are queued
                // to it, so they run in that thread's synchronization context rather than on the
                // worker.
                var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

                Utilities.TryContinueWith(Task.Factory.StartNew(() =>
                {
                    App.ApplyCurrentCultureForThread();

                    // Shows the progress window through the UI scheduler without waiting for it,
                    // so the native calls below start while the window opens.
                    Task.Factory.StartNew(() => progressWindow.Show(),
                        CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                    try
                    {
                        // First throws when the project has no card configuration. Inside the try
                        // this faults the task, and the run ends in the error dialog.
                        CardCfg2 cardCfg2 = projectContent.CardCfgs2.First();
                        int exportId = projectContent.AreaConfig2.ExportId;
                        int areaId = _areaItem2.AreaId;
                        string doorCode = lock2.DoorCode;
                        // Captured once before the loop. Later tasks in the same run still use the
                        // devices that were known before a reset or program task changed
                        // lock2.DeviceData.
                        int[] phis = lock2.DeviceData.Select(x => x.Phi).ToArray();
                        int cardTemplId = cardCfg2.Type;
                        // The card device variant is always sent as 0.
                        int cardDevVariantId = 0;

                        List<NativeMethods.CardParam2> cardParams =
                            new List<NativeMethods.CardParam2>();
                        // Copies each name and value pair into the native parameter type, keeping
                        // their order.
                        cardCfg2.Params.ForEach(x =>
                        {
                            cardParams.Add(
                                new NativeMethods.CardParam2
                                {
                                    Name = x.Name,
                                    Value = x.Value
                                });
                        });

                        // Extra card parameters are sent only when the card type is DESFire and the
                        // project is not limited to AX support. Otherwise an empty array is
                        // passed, never null.
                        List<NativeMethods.CardParam2> cardParamsDesfireOld2 =
                            new List<NativeMethods.CardParam2>();
                        if (cardCfg2.Type == CardCfg2.CardCfgType.DESFire &&
                            !_mainWindow.View.Project.Content.IsOnlyAxSupport2)
                        {
                            if (projectContent.CardCfgDesfireOld2 != null)
                            {
                                projectContent.CardCfgDesfireOld2.Params.ForEach(x =>
                                {
                                    cardParamsDesfireOld2.Add(
                                        new NativeMethods.CardParam2
                                        {
                                            Name = x.Name,
                                            Value = x.Value
                                        });
                                });
                            }
                        }

                        Logger.Log.Write(Verbosity.Trace,
                            "OFSetFolders TempDirectory='{0}'", App.LogFileDir);
                        // Only the third argument, the log directory, is set. A nonzero return
                        // becomes a Win32Exception that carries the function name, the code and
                        // its error text, and faults the task before any lock task runs.
                        int retValue = NativeMethods.OFSetFolders(
                            null, null, App.LogFileDir, null);
                        if (retValue != 0)
                        {
                            throw new NativeMethods.Win32Exception(
                                "OFSetFolders", retValue,
                                NativeMethods.GetErrorString(retValue));
                        }

                        // With no index captured, every task is considered. With index 1, only the
                        // second row is, for example.
                        for (int i = 0; i < lock2.Tasks.Count; i++)
                        {
                            if ((selectedTaskIndex != null
                                && selectedTaskIndex == i) || selectedTaskIndex == null)
                            {
                                LockTaskItem2 lockTask = lock2.Tasks[i];
                                // Only tasks whose Result is not 0 run. Tasks that already
                                // succeeded are skipped, while failed (-1) and not-yet-run (1)
                                // tasks are tried again.
                                if (lockTask.Result != 0)
                                {
                                    // The time is stamped before the native call, so a failed
                                    // attempt also keeps its time, and the save in the
                                    // continuation persists it.
                                    lockTask.ExecutionTime = DateTime.Now;

                                    switch (lockTask.Action)
                                    {
                                        case 0:
                                            hasResetTask = true;

                                            // Posts the progress text to the UI scheduler without
                                            // waiting, and the reset call proceeds at once on the
                                            // worker. The other task kinds post their text the
                                            // same way.
                                            Task.Factory.StartNew(() =>
                                                progressView.ProgressStatus = Resources.ExecuteResetLock,
                                                CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                                            // Builds the trace lines only at Trace verbosity. The
                                            // device ids are joined with leading spaces, for
                                            // example " 12 34", and the password is always written
                                            // as "*".
                                            if (Logger.Log.Verbosity >= Verbosity.Trace)
                                            {
                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockReset doorCode='{0}', exportId={1}",
                                                    doorCode, exportId);

                                                StringBuilder sb = new StringBuilder();
                                                phis.ForEach(x =>
                                                {
                                                    sb.AppendFormat(" {0}", x);
                                                });

                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockReset phis={0}, spwd2=*", sb.ToString());
                                            }

                                            // On failure, Result is set to -1 before the throw.
                                            // The throw leaves the loop, so later tasks in this
                                            // run are not attempted and keep their previous
                                            // Result.
                                            retValue = NativeMethods.OFLockReset(
                                                deviceType, doorCode, exportId, phis, spwd2);
                                            if (retValue != 0)
                                            {
                                                lockTask.Result = -1;
                                                throw new NativeMethods.Win32Exception(
                                                    "OFLockReset", retValue,
                                                    NativeMethods.GetErrorString(retValue));
                                            }

                                            // A successful reset empties the lock's device list.
                                            // Because hasResetTask is set, the continuation
                                            // rebuilds the DeviceData grid from the empty list.
                                            lock2.DeviceData.Clear();

                                            lockTask.Result = 0;
                                            break;

                                        case 1:
                                            hasProgramTask = true;

                                            Task.Factory.StartNew(() =>
                                                progressView.ProgressStatus = Resources.ExecuteProgramLock,
                                                CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                                            // The configuration values are copied into locals so
                                            // that the trace log and the native call receive
                                            // exactly the same numbers.
                                            int lid = lock2.LockId;
                                            int logLevel = lock2.Config.LogLevel;
                                            int couplingTime = lock2.Config.CouplingTime;
                                            int couplingTimeLong = lock2.Config.CouplingTimeLong;
                                            int officeModeTimeThreshold = lock2.Config.OfficeModeThreshold;
                                            int officeModeTimeThresholdRelease = lock2.Config.OfficeModeThresholdRelease;
                                            int toggleDoorStateTimeThreshold = lock2.Config.ToggleDoorStateTimeThreshold;
                                            int escapeAndReturnTimeout = lock2.Config.EscapeAndReturnTimeout;

                                            // The flag word is assembled bit by bit. UseDls adds
                                            // its bit when the area uses it; every other setting
                                            // adds its "...Disable" or "No..." bit only when the
                                            // setting is false. For example, if every setting is
                                            // true and the area has UseDls off, the word is 0.
                                            NativeMethods.LockCfg lockCfg =
                                                (NativeMethods.LockCfg)
                                                ((_areaItem2.UseDls
                                                    ? ((uint)NativeMethods.LockCfg.UseDls)
                                                    : 0) |
                                                (lock2.Config.OfficeModeEnabled
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.OfficeModeDisable)) |
                                                (lock2.Config.RecordAccessesEnabled
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.NoAccRecording)) |
                                                (lock2.Config.EscapeAndReturnEnabled
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.NoEscAndRetRelease)) |
                                                (lock2.Config.EscapeAndReturnSignalling
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.NoEscAndRetSignalling)) |
                                                (lock2.Config.BeepingEnabled
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.NoReleaseBeep)) |
                                                (lock2.Config.BatteryWarningEnabled
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.NoLowBattWarning)) |
                                                (lock2.Config.AccessAtAccessListFullEnabled
                                                    ? 0
                                                    : ((uint)NativeMethods.LockCfg.NoEntryAtAccessListFull)));

                                            // The lock's group ids are narrowed to short for the
                                            // native call, keeping their order.
                                            short[] grpAccsIds = lock2.GroupProfile.Groups
                                                .Select(x => (short)x).ToArray();

                                            // One entry per known device. Each entry also carries
                                            // the project's Sid2 and the lock's id. The array is
                                            // passed by ref, so the native call can return updated
                                            // entries in it.
                                            NativeMethods.LockData[] lockDeviceDatas =
                                                lock2.DeviceData.Select(x =>
                                                new NativeMethods.LockData
                                                {
                                                    Phi = x.Phi,
                                                    Sid = sid2,
                                                    Lid = lid,
                                                    Version = x.Version,
                                                    Equipment = x.Equipment,
                                                    VersionCR = x.VersionCR,
                                                    State = x.State,
                                                    SlaveAddr = x.SlaveAddress
                                                }).ToArray();

                                            // The daylight fields are always copied from the area.
                                            // Whether the lock uses them is decided by the UseDls
                                            // bit in the LockCfg word.
                                            NativeMethods.LockDls lockDls = new NativeMethods.LockDls();
                                            lockDls.StandardBias = _areaItem2.StandardBias;
                                            lockDls.StandardWeek = _areaItem2.StandardWeek;
                                            lockDls.StandardDayOfWeek = _areaItem2.StandardDayOfWeek;
                                            lockDls.StandardMonth = _areaItem2.StandardMonth;
                                            lockDls.DaylightBias = _areaItem2.DaylightBias;
                                            lockDls.DaylightWeek = _areaItem2.DaylightWeek;
                                            lockDls.DaylightDayOfWeek = _areaItem2.DaylightDayOfWeek;
                                            lockDls.DaylightMonth = _areaItem2.DaylightMonth;

                                            // A lock without a blacklist passes null to the native
                                            // call. An empty blacklist passes an empty array. Each
                                            // card id is copied into its own array.
                                            List<NativeMethods.SBlackListItem> blackList2 = null;
                                            if (lock2.BlackList != null)
                                            {
                                                blackList2 = new List<NativeMethods.SBlackListItem>();
                                                lock2.BlackList.ForEach(x => blackList2.Add(
                                                    new NativeMethods.SBlackListItem
                                                    {
                                                        ExpiryWeeks = x.ExpiryWeeks,
                                                        CardId = x.CardId.ToArray()
                                                    }));
                                            }

                                            // In the format string, the doubled braces write
                                            // literal braces around the LockCfg value, so the
                                            // flags appear as "lockCfg={...}" in the log.
                                            if (Logger.Log.Verbosity >= Verbosity.Trace)
                                            {
                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockProgExt " +
                                                    "doorCode='{0}', exportId={1}, sid2={2}, lid={3}, " +
                                                    "areaId={4}, logLevel={5}, " +
                                                    "couplingTime={6}, couplingTimeLong={7}, " +
                                                    "officeModeTimeThreshold={8}, " +
                                                    "officeModeTimeThresholdRelease={9}, " +
                                                    "toggleDoorStateTimeThreshold={10}, " +
                                                    "cardTemplId={11}, " +
                                                    "cardDevVariantId={12}, spwd2=*, lockCfg={{{13}}}",
                                                    doorCode, exportId, sid2, lid,
                                                    areaId, logLevel,
                                                    couplingTime, couplingTimeLong,
                                                    officeModeTimeThreshold,
                                                    officeModeTimeThresholdRelease,
                                                    toggleDoorStateTimeThreshold,
                                                    cardTemplId,
                                                    cardDevVariantId, lockCfg);

                                                StringBuilder sb = new StringBuilder();
                                                grpAccsIds.ForEach(x =>
                                                {
                                                    sb.AppendFormat(" {0}", x);
                                                });

                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockProgExt grpAccsId={0}", sb.ToString());

                                                sb.Clear();
                                                lockDeviceDatas.ForEach(x =>
                                                {
                                                    sb.AppendFormat(
                                                        "OFLockProgExt Phi={0}, " +
                                                        "Sid={1}, Lid={2}, Version='{3}', " +
                                                        "Equipment='{4}', VersionCR='{5}', " +
                                                        "State={6}, SlaveAddr={7}\r\n",
                                                        x.Phi, x.Sid, x.Lid, x.Version,
                                                        x.Equipment, x.VersionCR, x.State,
                                                        x.SlaveAddr);
                                                });
                                                Logger.Log.Write(Verbosity.Trace,
                                                    sb.ToString());
                                            }

                                            // The parameter order must match the native signature
                                            // exactly. The extra card parameter array is never
                                            // null, while the blacklist may be.
                                            retValue = NativeMethods.OFLockProgExt(
                                                deviceType, doorCode, exportId,
                                                sid2, lid, areaId, logLevel,
                                                couplingTime, couplingTimeLong,
                                                officeModeTimeThreshold,
                                                officeModeTimeThresholdRelease,
                                                toggleDoorStateTimeThreshold, cardTemplId,
                                                cardDevVariantId, cardParams.ToArray(), spwd2,
                                                lockCfg, grpAccsIds, ref lockDeviceDatas,
                                                lockDls,
                                                escapeAndReturnTimeout,
                                                cardParamsDesfireOld2.ToArray(),
                                                blackList2 != null ? blackList2.ToArray() : null);

                                            // Logs the device entries as the native call returned
                                            // them, so they can be compared with the request lines
                                            // written before the call.
                                            if (Logger.Log.Verbosity >= Verbosity.Trace)
                                            {
                                                StringBuilder sb = new StringBuilder();
                                                lockDeviceDatas.ForEach(x =>
                                                {
                                                    sb.AppendFormat(
                                                        "OFLockProgExt RESULT Phi={0}, " +
                                                        "Sid={1}, Lid={2}, Version='{3}', " +
                                                        "Equipment='{4}', VersionCR='{5}', " +
                                                        "State={6}, SlaveAddr={7}\r\n",
                                                        x.Phi, x.Sid, x.Lid, x.Version,
                                                        x.Equipment, x.VersionCR, x.State,
                                                        x.SlaveAddr);
                                                });
                                                Logger.Log.Write(Verbosity.Trace,
                                                    sb.ToString());
                                            }

                                            // The model's device list is replaced from the
                                            // returned array before the return code is checked.
                                            // Devices reported by the library are therefore kept
                                            // even when programming fails.
                                            lock2.DeviceData = lockDeviceDatas.Select(x =>
                                                new LockDeviceItem2
                                                {
                                                    Phi = x.Phi,
                                                    SlaveAddress = x.SlaveAddr,
                                                    Equipment = x.Equipment,
                                                    State = x.State,
                                                    VersionCR = x.VersionCR,
                                                    Version = x.Version
                                                }).ToList();

                                            // On a nonzero return the task is marked -1 and the
                                            // run ends. The device data copied just above still
                                            // stays in the model.
                                            if (retValue != 0)
                                            {
                                                lockTask.Result = -1;
                                                throw new NativeMethods.Win32Exception(
                                                    "OFLockProgExt", retValue,
                                                    NativeMethods.GetErrorString(retValue));
                                            }
                                            
                                            lockTask.Result = 0;
                                            break;

                                        case 2:
                                            hasAccessListTask = true;

                                            Task.Factory.StartNew(() =>
                                                progressView.ProgressStatus = Resources.ExecuteReadAccessList,
                                                CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                                            // The access list is always read starting from entry
                                            // 1.
                                            uint startId = 1;
                                            NativeMethods.SAccessItem2[] accessListItems = null;

                                            if (Logger.Log.Verbosity >= Verbosity.Trace)
                                            {
                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockGetAccessList " +
                                                    "doorCode='{0}', exportId={1}",
                                                    doorCode, exportId);

                                                StringBuilder sb = new StringBuilder();
                                                phis.ForEach(x =>
                                                {
                                                    sb.AppendFormat(" {0}", x);
                                                });

                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockGetAccessList phis={0}, spwd2=*, startId={1}",
                                                    sb.ToString(), startId);
                                            }

                                            // The entries come back through the out parameter. The
                                            // trace log and the conversion below both read them
                                            // before the return code is checked.
                                            retValue = NativeMethods.OFLockGetAccessList(
                                                deviceType, doorCode, exportId, phis,
                                                spwd2, startId, out accessListItems);

                                            if (Logger.Log.Verbosity >= Verbosity.Trace)
                                            {
                                                StringBuilder sb = new StringBuilder();
                                                accessListItems.ForEach(x =>
                                                {
                                                    sb.AppendFormat(
                                                        "UtcPc={0}, UtcLock={1}, UtcEntry={2}, Tid={3}\r\n",
                                                        x.UtcPc, x.UtcLock, x.UtcEntry,
                                                        Utilities.ConvertToHexString(x.Tid));
                                                });

                                                Logger.Log.Write(Verbosity.Trace,
                                                    "OFLockGetAccessList RESULT accessList=\r\n{0}",
                                                    sb.ToString());
                                            }

                                            // Each time is converted from an OLE Automation date
                                            // with DateTime.FromOADate, the card id becomes hex
                                            // text, and the reason code becomes text through
                                            // GetAccessReason. The list is stored before the
                                            // return code check, just as the device data is for
                                            // programming.
                                            lock2.AccessList = accessListItems.Select(x =>
                                                new LockAccessListItem2
                                                {
                                                    UtcPcTime = DateTime.FromOADate(x.UtcPc),
                                                    UtcLockTime = DateTime.FromOADate(x.UtcLock),
                                                    UtcAccessTime = DateTime.FromOADate(x.UtcEntry),
                                                    CardId = Utilities.ConvertToHexString(x.Tid),
                                                    Reason = GetAccessReason(x.Reason)
                                                }).ToList();

                                            if (retValue != 0)
                                            {
                                                lockTask.Result = -1;
                                                throw new NativeMethods.Win32Exception(
                                                    "OFLockGetAccessList", retValue,
                                                    NativeMethods.GetErrorString(retValue));
                                            }

                                            lockTask.Result = 0;
                                            break;

                                        case 3:
                                            hasEmergencyOpenTask = true;

                                            Task.Factory.StartNew(() =>
                                                progressView.ProgressStatus = "Execute Emergency Open From Lock task ...",
                                                CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                                            // Emergency open sends only the door code, export id,
                                            // device ids and password. It changes no stored lock
                                            // data, so no grid is rebuilt for it.
                                            retValue = NativeMethods.OFLockEmergOpen(
                                                deviceType, doorCode, exportId, phis, spwd2);
                                            if (retValue != 0)
                                            {
                                                lockTask.Result = -1;
                                                throw new NativeMethods.Win32Exception(
                                                    "OFLockEmergOpen", retValue,
                                                    NativeMethods.GetErrorString(retValue));
                                            }

                                            lockTask.Result = 0;
                                            break;

                                        case 4:
                                            hasSetTimeTask = true;

                                            Task.Factory.StartNew(() =>
                                                progressView.ProgressStatus = "Execute Set Lock Time task ...",
                                                CancellationToken.None, TaskCreationOptions.None, uiScheduler);

                                            // Set time also passes the area's StandardBias
                                            // alongside the usual identifiers.
                                            retValue = NativeMethods.OFLockSetTime(
                                                deviceType, doorCode, exportId, phis,
                                                spwd2, _areaItem2.StandardBias);
                                            if (retValue != 0)
                                            {
                                                lockTask.Result = -1;
                                                throw new NativeMethods.Win32Exception(
                                                    "OFLockSetTime", retValue,
                                                    NativeMethods.GetErrorString(retValue));
                                            }

                                            lockTask.Result = 0;
                                            break;

                                        default:
                                            // An action code outside 0 to 4 stops the run here.
                                            // Its Result is left unchanged, because it is never
                                            // set to -1 on this path.
                                            throw new InvalidOperationException(
                                                String.Format(
                                                    "Unknown task action. Number={0}",
                                                    lockTask.Action));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the exception and rethrows it, so the task ends faulted and the
                        // continuation takes its error branch.
                        Logger.Log.Write(Verbosity.Trace,
                            "Exception bei Task.Factory.StartNew: {0}",
                            ex.ToString());
                        throw;
                    }
                }),
                x =>
                {
                    try
                    {
                        // Sets DialogResult to false on the progress window first, whether the
                        // background work succeeded or failed.
                        progressWindow.DialogResult = false;

                        // Indexes Tasks with the positions of lock2.Tasks, so Tasks must still
                        // mirror lock2.Tasks in count and order, as the CurrentNodeView setter
                        // built it. Each row gets the same time and result formatting as on
                        // selection.
                        for (int i = 0; i < lock2.Tasks.Count; i++)
                        {
                            LockTaskItem2 lockTask = lock2.Tasks[i];
                            LockTaskViewModel2 taskViewModel = Tasks[i];

                            taskViewModel.ExecutionTime = lockTask.ExecutionTime.Year != 1
                                ? lockTask.ExecutionTime.ToString()
                                : "-";
                            taskViewModel.Result = lockTask.Result == 0
                                ? Properties.Resources.Ok
                                : lockTask.Result == 1 ? "-"
                                : Properties.Resources.Error;
                            taskViewModel.ResultImageUri
                                = lockTask.Result == 0
                                ? "pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png"
                                : lockTask.Result == 1 ? null
                                : "pack://application:,,,/SmartIntego;component/Resources/Images/Error.png";
                        }

                        // The device grid is rebuilt only when a reset or program task was
                        // reached, because only those two change lock2.DeviceData.
                        if (hasResetTask || hasProgramTask)
                        {
                            DeviceData.Clear();
                            for (int i = 0; i < lock2.DeviceData.Count; i++)
                            {
                                LockDeviceItem2 deviceData = lock2.DeviceData[i];
                                DeviceData.Add(
                                    new LockDeviceDataViewModel2
                                    {
                                        Index = i + 1,
                                        Phi = deviceData.Phi,
                                        SlaveAddress = deviceData.SlaveAddress.ToString(),
                                        LockEquipment = deviceData.Equipment,
                                        Version = deviceData.Version,
                                        VersionCR = deviceData.VersionCR,
                                        Status = _mainWindow.View.LeftPanelView2
                                            .GetLockDeviceDataState(deviceData.State),
                                        StatusImageUri = _mainWindow.View.LeftPanelView2
                                        .GetLockDeviceDataStateImageUri(deviceData.State)
                                    });
                            }
                        }

                        // The access list grid is rebuilt only when a read task was reached. Its
                        // entries are copied in the same form as on node selection.
                        if (hasAccessListTask)
                        {
                            AccessList.Clear();
                            for (int i = 0; i < lock2.AccessList.Count; i++)
                            {
                                LockAccessListItem2 accessItem = lock2.AccessList[i];
                                AccessList.Add(
                                    new AccessListViewModel2
                                    {
                                        Index = i + 1,
                                        CardId = accessItem.CardId,
                                        PcTime = accessItem.UtcPcTime,
                                        LockTime = accessItem.UtcLockTime,
                                        AccessTime = accessItem.UtcAccessTime,
                                        Reason = accessItem.Reason
                                    });
                            }
                        }

                        // The status is refreshed, the project is marked modified, and it is saved
                        // whatever the outcome. Results, -1 entries and execution times written
                        // during a failed run are therefore kept.
                        RefreshStatus();
                        SetAndRefreshModified();

                        _mainWindow.View.ProjectService.Save(_mainWindow.View.Project, false);

                        // The tree node's image follows the lock's new state, and its text is no
                        // longer bold.
                        _currentNodeView.ImageUri =
                            _mainWindow.View.LeftPanelView2.GetLockStateImageUri(
                            lock2.State);
                        _currentNodeView.IsTextBold = false;

                        // Both the main window's commands and the play command are refreshed.
                        // Tasks that now have Result 0 no longer count as pending.
                        _mainWindow.View.RefreshCommands();
                        RefreshCommands();

                        // IsFaulted is true when the background task threw, either from a native
                        // return code, a missing card configuration or an unknown action.
                        if (!x.IsFaulted)
                        {
                            Logger.Log.Write(Verbosity.Info, "Lock tasks executed");

                            new MessageWindowModel
                            {
                                // Placeholder 2 comes first, so the title reads as the Lock
                                // resource, a dash, then the assembly title and "V" followed by
                                // the assembly version.
                                Title = String.Format(
                                    "{2} - {0} V{1}",
                                    Utilities.GetAssemblyTitle(),
                                    Utilities.GetAssemblyVersion(),
                                    Resources.Lock),
                                Message = Resources.TasksExecuted,
                                MessageBoxButton = MessageBoxButton.OK,
                                MessageBoxImage = MessageBoxImage.Information,
                                MessageBoxResult = MessageBoxResult.OK,
                            }.Show();

                            // Area configuration export is triggered only after a successful run,
                            // and only when the project has auto import/export enabled.
                            if (_mainWindow.View.Project.Content.IsAutoImportExport2)
                            {
                                _mainWindow.View.ExportAreaConfig2();
                            }
                        }
                        else
                        {
                            // The error text is formatted from the task's exception, logged, and
                            // then shown in an error dialog.
                            string message = Utilities.FormatErrorMessage(x.Exception);
                            Logger.Log.Write(Verbosity.Error, message);

                            DialogWindowModel dialogWindow = new DialogWindowModel();
                            MessageViewModel messageView = new MessageViewModel(dialogWindow)
                            {
                                MessageType = MessageType.Error,
                                Message = message,
                            };
                            dialogWindow.Show();

                            Logger.Log.Write(Verbosity.Info, "Close error window");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Write(Verbosity.Trace,
                            "Exception bei TryContinueWith: {0}",
                            ex.ToString());
                        throw;
                    }
                }, uiScheduler);
            }
        }

        /// <summary>
        /// Builds the warning from the InvalidSidSpwd format. Placeholder 0 names a missing Sid,
        /// and placeholder 1 names a missing password, using InvalidSidSpwd1 when the Sid is also
        /// missing and InvalidSidSpwd2 otherwise. For example, a missing Sid alone fills only
        /// placeholder 0 and leaves placeholder 1 empty.
        /// </summary>
        private void ShowSidSpwdWarning(bool isSidMissing, bool isSpwdMissing)
        {
            Logger.Log.Write(Verbosity.Info, "Sid spwd warning");

            string message = String.Format(
                Resources.InvalidSidSpwd,
                isSidMissing ? Resources.InvalidSidSpwd0 : "",
                isSpwdMissing ? (isSidMissing ? Resources.InvalidSidSpwd1 : Resources.InvalidSidSpwd2) : "",
                Resources.SetOfflinePasswordAndSid);

            DialogWindowModel dialogWindow = new DialogWindowModel();
            MessageViewModel messageView = new MessageViewModel(dialogWindow)
            {
                MessageType = MessageType.Warning,
                Message = message,
            };
            // The dialog is shown through its window model. The second log line marks the end of
            // the warning.
            dialogWindow.Show();

            Logger.Log.Write(Verbosity.Info, "Close warning window");
        }

        #endregion
    }
}
