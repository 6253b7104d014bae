/*
 * Edits one lock from the project tree. The Target setter copies a lock item's identity, settings,
 * groups, tasks, device data and access list into bindable properties and row collections. Most
 * editable setters call Commit. Commit runs RefreshValidate to fill the Errors table and, only
 * when every entry is null, writes changed values back to the lock item and marks the tree node
 * and main window as modified. Lock ids must be unique among sibling LockViewModels under the
 * parent node, and door codes among all locks in the project. The task commands keep TaskViews and
 * the lock's Tasks in the same order, index for index.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using VelviRio;

namespace VelviRio
{
    /// <summary>
    /// Holds an edited copy of a lock's values. The copy reaches the lock item only through Commit,
    /// after validation passes.
    /// </summary>
    public sealed class LockViewModel : ViewModelBase
    {
        #region Properties
        /// <summary>
        /// Supplies the project, state texts and images, and the modified flag through its View.
        /// </summary>
        private readonly MainWindowModel _mainWindow;
        /// <summary>
        /// Node whose descendants are searched for sibling LockViewModels when checking that lock
        /// ids are unique.
        /// </summary>
        private readonly TreeNodeViewModel _parentTreeNodeView;
        /// <summary>
        /// This lock's own tree node. Its caption, bold flag and image reflect the lock's name,
        /// unsaved state and status.
        /// </summary>
        private readonly TreeNodeViewModel _treeNodeView;
        private int _id;
        private string _name;
        private string _doorCode;
        private int _couplingTime;
        private int _couplingTimeLong;
        private bool _officeModeEnabled;
        private int _officeModeThreshold;
        private int _officeModeThresholdRelease;
        private int _logLevel;
        private int _toggleDoorStateTimeThreshold;
        /// <summary>
        /// Comma-separated group ids as typed. The Groups getter parses this text.
        /// </summary>
        private string _groupsText;
        /// <summary>
        /// Display text rebuilt as a side effect of reading Groups.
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
        /// Selected row in TaskViews. The delete command uses it as the index into both TaskViews
        /// and the lock's Tasks.
        /// </summary>
        private int _selectedTaskViewsIndex;
        /// <summary>
        /// One row per lock task, in the same order as the lock item's Tasks list.
        /// </summary>
        private readonly ObservableCollection<LockTaskViewModel> _taskViews = new ObservableCollection<LockTaskViewModel>();
        private readonly ObservableCollection<LockDeviceDataViewModel> _deviceDataViews = new ObservableCollection<LockDeviceDataViewModel>();
        private readonly ObservableCollection<AccessListViewModel> _accessListViews = new ObservableCollection<AccessListViewModel>();
        /// <summary>
        /// Stays at this value until a loaded lock supplies a state.
        /// </summary>
        private string _status = "-";
        private string _statusImageUri;

        /// <summary>
        /// All three collaborators are required; a null argument throws ArgumentNullException
        /// naming that parameter.
        /// </summary>
        public LockViewModel(MainWindowModel mainWindow, TreeNodeViewModel parentTreeNodeView, TreeNodeViewModel treeNodeView)
        {
            if (mainWindow == null)
                throw new ArgumentNullException("mainWindow");
            if (parentTreeNodeView == null)
                throw new ArgumentNullException("parentTreeNodeView");
            if (treeNodeView == null)
                throw new ArgumentNullException("treeNodeView");
            _mainWindow = mainWindow;
            _parentTreeNodeView = parentTreeNodeView;
            _treeNodeView = treeNodeView;
        }

        public int Id
        {
            get
            {
                return _id;
            }

            set
            {
                // Pattern shared by the editable properties: a real change stores the field, calls
                // Commit to update the lock item, then raises PropertyChanged. While Target is
                // loading, Commit does nothing because _target is null.
                if (_id != value)
                {
                    _id = value;
                    Commit();
                    OnPropertyChanged("Id");
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                if (_name != value)
                {
                    _name = value;
                    Commit();
                    OnPropertyChanged("Name");
                }
            }
        }

        public string DoorCode
        {
            get
            {
                return _doorCode;
            }

            set
            {
                if (_doorCode != value)
                {
                    _doorCode = value;
                    Commit();
                    OnPropertyChanged("DoorCode");
                }
            }
        }

        public int CouplingTime
        {
            get
            {
                return _couplingTime;
            }

            set
            {
                if (_couplingTime != value)
                {
                    _couplingTime = value;
                    Commit();
                    OnPropertyChanged("CouplingTime");
                }
            }
        }

        public int CouplingTimeLong
        {
            get
            {
                return _couplingTimeLong;
            }

            set
            {
                if (_couplingTimeLong != value)
                {
                    _couplingTimeLong = value;
                    Commit();
                    OnPropertyChanged("CouplingTimeLong");
                }
            }
        }

        public bool OfficeModeEnabled
        {
            get
            {
                return _officeModeEnabled;
            }

            set
            {
                if (_officeModeEnabled != value)
                {
                    _officeModeEnabled = value;
                    Commit();
                    OnPropertyChanged("OfficeModeEnabled");
                }
            }
        }

        public int OfficeModeThreshold
        {
            get
            {
                return _officeModeThreshold;
            }

            set
            {
                // Unlike the other setters this one has no change check, so assigning the same
                // value still runs Commit and raises PropertyChanged.
                _officeModeThreshold = value;
                Commit();
                OnPropertyChanged("OfficeModeThreshold");
            }
        }

        public int OfficeModeThresholdRelease
        {
            get
            {
                return _officeModeThresholdRelease;
            }

            set
            {
                if (_officeModeThresholdRelease != value)
                {
                    _officeModeThresholdRelease = value;
                    Commit();
                    OnPropertyChanged("OfficeModeThresholdRelease");
                }
            }
        }

        public int LogLevel
        {
            get
            {
                return _logLevel;
            }

            set
            {
                if (_logLevel != value)
                {
                    _logLevel = value;
                    Commit();
                    OnPropertyChanged("LogLevel");
                }
            }
        }

        public int ToggleDoorStateTimeThreshold
        {
            get
            {
                return _toggleDoorStateTimeThreshold;
            }

            set
            {
                if (_toggleDoorStateTimeThreshold != value)
                {
                    _toggleDoorStateTimeThreshold = value;
                    Commit();
                    OnPropertyChanged("ToggleDoorStateTimeThreshold");
                }
            }
        }
        public string GroupsText
        {
            get
            {
                return _groupsText;
            }

            set
            {
                // Any text change commits, and Commit reparses the text through the Groups getter.
                if (_groupsText != value)
                {
                    _groupsText = value;
                    Commit();
                    OnPropertyChanged("GroupsText");
                }
            }
        }

        public string GroupsDesc
        {
            get
            {
                return _groupsDesc;
            }

            set
            {
                if (_groupsDesc != value)
                {
                    _groupsDesc = value;
                    // No Commit here: the description is display-only and is rewritten each time
                    // Groups is read.
                    OnPropertyChanged("GroupsDesc");
                }
            }
        }

        /// <summary>
        /// Converts between GroupsText and an array of group ids. Reading it also rewrites
        /// GroupsDesc.
        /// </summary>
        internal int[] Groups
        {
            get
            {
                // Starts as the placeholder resource text, which remains the description when
                // GroupsText is blank.
                var desc = new StringBuilder(Properties.Resources.EnterGroupIdHere);
                try
                {
                    // Blank or null text yields an empty array, not null.
                    int[] groups = new int[0];
                    var text = GroupsText;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Empty entries are dropped, so "3,,5" gives [3, 5]. Entries are not
                        // trimmed, but int.Parse accepts surrounding whitespace.
                        var items = text.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        groups = new int[items.Length];
                        desc.Clear();
                        for (int index = 0, count = items.Length; index < count; ++index)
                        {
                            // A non-numeric or out-of-range entry throws, and the catch returns
                            // null. RefreshValidate reports a null result as a separation error.
                            var group = int.Parse(items[index]);
                            groups[index] = group;
                            // Ids missing from the area's groups still go into the array but add
                            // no description line. For "4,7" where only group 4 exists, named N,
                            // the result is [4, 7] and the description is 4-'N'.
                            var groupItem = AreaItem2.Groups.FirstOrDefault(x => x.GroupId.Equals(group));
                            if (groupItem != null)
                            {
                                if (desc.Length > 0)
                                    desc.AppendLine();
                                desc.AppendFormat("{0}-'{1}'", groupItem.GroupId, groupItem.Name);
                            }
                        }
                    }
                    return groups;
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // Runs on both success and failure, so after a mid-list parse error the
                    // description holds only the entries read before it.
                    GroupsDesc = desc.ToString();
                }
            }

            set
            {
                // Joins ids with commas, so [2, 5] becomes "2,5". Null or empty input sets
                // GroupsText to null.
                var text = new StringBuilder();
                if (value != null)
                {
                    for (int index = 0, count = value.Length; index < count; ++index)
                    {
                        text.Append(value[index]);
                        if (index < count - 1)
                            text.Append(',');
                    }
                }
                GroupsText = (text.Length > 0) ? text.ToString() : null;
            }
        }

        public bool RecordAccessesEnabled
        {
            get
            {
                return _recordAccessesEnabled;
            }

            set
            {
                if (_recordAccessesEnabled != value)
                {
                    _recordAccessesEnabled = value;
                    Commit();
                    OnPropertyChanged("RecordAccessesEnabled");
                }
            }
        }

        public bool EscapeAndReturnEnabled
        {
            get
            {
                return _escapeAndReturnEnabled;
            }

            set
            {
                if (_escapeAndReturnEnabled != value)
                {
                    _escapeAndReturnEnabled = value;
                    Commit();
                    OnPropertyChanged("EscapeAndReturnEnabled");
                }
            }
        }

        public bool EscapeAndReturnSignalling
        {
            get
            {
                return _escapeAndReturnSignalling;
            }

            set
            {
                if (_escapeAndReturnSignalling != value)
                {
                    _escapeAndReturnSignalling = value;
                    Commit();
                    OnPropertyChanged("EscapeAndReturnSignalling");
                }
            }
        }

        public bool BeepingEnabled
        {
            get
            {
                return _beepingEnabled;
            }

            set
            {
                if (_beepingEnabled != value)
                {
                    _beepingEnabled = value;
                    Commit();
                    OnPropertyChanged("BeepingEnabled");
                }
            }
        }

        public bool BatteryWarningEnabled
        {
            get
            {
                return _batteryWarningEnabled;
            }

            set
            {
                if (_batteryWarningEnabled != value)
                {
                    _batteryWarningEnabled = value;
                    Commit();
                    OnPropertyChanged("BatteryWarningEnabled");
                }
            }
        }

        public bool AccessAtAccessListFullEnabled
        {
            get
            {
                return _accessAtAccessListFullEnabled;
            }

            set
            {
                if (_accessAtAccessListFullEnabled != value)
                {
                    _accessAtAccessListFullEnabled = value;
                    Commit();
                    OnPropertyChanged("AccessAtAccessListFullEnabled");
                }
            }
        }

        public int EscapeAndReturnTimeout
        {
            get
            {
                return _escapeAndReturnTimeout;
            }

            set
            {
                if (_escapeAndReturnTimeout != value)
                {
                    _escapeAndReturnTimeout = value;
                    Commit();
                    OnPropertyChanged("EscapeAndReturnTimeout");
                }
            }
        }

        public int SelectedTaskViewsIndex
        {
            get
            {
                return _selectedTaskViewsIndex;
            }

            set
            {
                if (_selectedTaskViewsIndex != value)
                {
                    _selectedTaskViewsIndex = value;
                    // The delete command's CanExecute depends on the selection, so bound controls
                    // re-query it.
                    RefreshCommands();
                    OnPropertyChanged("SelectedTaskViewsIndex");
                }
            }
        }

        public ObservableCollection<LockTaskViewModel> TaskViews
        {
            get
            {
                return _taskViews;
            }
        }

        public ObservableCollection<LockDeviceDataViewModel> DeviceDataViews
        {
            get
            {
                return _deviceDataViews;
            }
        }

        public ObservableCollection<AccessListViewModel> AccessListViews
        {
            get
            {
                return _accessListViews;
            }
        }

        /// <summary>
        /// No Commit, since the status comes from the lock's state rather than from an edit.
        /// </summary>
        public string Status
        {
            get
            {
                return _status;
            }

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
            get
            {
                return _statusImageUri;
            }

            set
            {
                if (_statusImageUri != value)
                {
                    _statusImageUri = value;
                    OnPropertyChanged("StatusImageUri");
                }
            }
        }
        #endregion

        #region Commands
        private DelegateCommand _addTaskCommand;
        public DelegateCommand AddTaskCommand
        {
            get
            {
                // Created on first access and reused, so RaiseCanExecuteChanged reaches the
                // instance the view is bound to.
                if (_addTaskCommand == null)
                    _addTaskCommand = new DelegateCommand(OnAddTaskCommandExecuted, OnAddTaskCommandCanExecute);
                return _addTaskCommand;
            }
        }

        private DelegateCommand _deleteTaskCommand;
        public DelegateCommand DeleteTaskCommand
        {
            get
            {
                if (_deleteTaskCommand == null)
                    _deleteTaskCommand = new DelegateCommand(OnDeleteTaskCommandExecuted, OnDeleteTaskCommandCanExecute);
                return _deleteTaskCommand;
            }
        }
        #endregion

        /// <summary>
        /// Area the lock belongs to. The Groups getter and RefreshValidate read its group list, so
        /// it must be assigned before a lock with groups is validated.
        /// </summary>
        internal AreaItem2 AreaItem2;
        /// <summary>
        /// Lock item being edited. It is null while the Target setter loads values.
        /// </summary>
        private LockItem2 _target;

        /// <summary>
        /// Assigning a lock loads its values into this view. Assigning null resets every field and
        /// clears the three row collections.
        /// </summary>
        public LockItem2 Target
        {
            get
            {
                return _target;
            }

            set
            {
                // Clearing _target first makes each Commit triggered by the assignments below
                // return at once. Loading therefore never writes back into the previous lock or
                // the new one.
                _target = null;
                var lockItem = value;
                if (lockItem == null)
                {
                    // RefreshValidate leaves Errors untouched when no lock is loaded, so these
                    // defaults are not checked.
                    Id = default(int);
                    Name = default(string);
                    DoorCode = string.Format(Properties.Resources.LockDoorCodeItem, default(int), default(int));
                    CouplingTime = default(int);
                    CouplingTimeLong = default(int);
                    OfficeModeEnabled = default(bool);
                    OfficeModeThreshold = default(int);
                    OfficeModeThresholdRelease = default(int);
                    LogLevel = default(int);
                    ToggleDoorStateTimeThreshold = default(int);
                    Groups = null;
                    RecordAccessesEnabled = default(bool);
                    EscapeAndReturnEnabled = default(bool);
                    EscapeAndReturnSignalling = default(bool);
                    BeepingEnabled = default(bool);
                    BatteryWarningEnabled = default(bool);
                    AccessAtAccessListFullEnabled = default(bool);
                    // The default timeout is 120, inside the 1 to 240 range that RefreshValidate
                    // checks.
                    EscapeAndReturnTimeout = 120;
                    TaskViews.Clear();
                    DeviceDataViews.Clear();
                    AccessListViews.Clear();
                }
                else
                {
                    Id = lockItem.LockId;
                    Name = lockItem.Name;
                    DoorCode = lockItem.DoorCode;
                    CouplingTime = lockItem.Config.CouplingTime;
                    CouplingTimeLong = lockItem.Config.CouplingTimeLong;
                    OfficeModeEnabled = lockItem.Config.OfficeModeEnabled;
                    OfficeModeThreshold = lockItem.Config.OfficeModeThreshold;
                    OfficeModeThresholdRelease = lockItem.Config.OfficeModeThresholdRelease;
                    LogLevel = lockItem.Config.LogLevel;
                    ToggleDoorStateTimeThreshold = lockItem.Config.ToggleDoorStateTimeThreshold;
                    // The Groups setter turns the list into comma text, so [1, 3] becomes "1,3".
                    Groups = lockItem.GroupProfile.Groups.ToArray();
                    RecordAccessesEnabled = lockItem.Config.RecordAccessesEnabled;
                    EscapeAndReturnEnabled = lockItem.Config.EscapeAndReturnEnabled;
                    EscapeAndReturnSignalling = lockItem.Config.EscapeAndReturnSignalling;
                    BeepingEnabled = lockItem.Config.BeepingEnabled;
                    BatteryWarningEnabled = lockItem.Config.BatteryWarningEnabled;
                    AccessAtAccessListFullEnabled = lockItem.Config.AccessAtAccessListFullEnabled;
                    EscapeAndReturnTimeout = lockItem.Config.EscapeAndReturnTimeout;
                    TaskViews.Clear();
                    // Rows are numbered from 1 and built in lockItem.Tasks order. Commit and the
                    // delete command rely on this to pair rows with tasks by index.
                    for (int index = 0; index < lockItem.Tasks.Count; index++)
                    {
                        var item = lockItem.Tasks[index];
                        // An ExecutionTime in year 1, as default(DateTime) is, is shown as "-".
                        var view = new LockTaskViewModel(this)
                        {
                            Index = index + 1,
                            Action = item.Action,
                            ExecutionTime = (item.ExecutionTime.Year != 1) ? item.ExecutionTime.ToString() : "-",
                            Result = item.Result,
                        };
                        TaskViews.Add(view);
                    }
                    // Device data and access list rows are display copies; Commit never writes
                    // them back.
                    DeviceDataViews.Clear();
                    for (int index = 0; index < lockItem.DeviceData.Count; ++index)
                    {
                        var item = lockItem.DeviceData[index];
                        // The main window's View maps each device's state to a status text and
                        // image.
                        var view = new LockDeviceDataViewModel
                        {
                            Index = index + 1,
                            Phi = item.Phi,
                            SlaveAddress = item.SlaveAddress.ToString(),
                            LockEquipment = item.Equipment,
                            Version = item.Version,
                            VersionCR = item.VersionCR,
                            Status = _mainWindow.View.GetLockDeviceDataState(item.State),
                            StatusImageUri = _mainWindow.View.GetLockDeviceDataStateImageUri(item.State),
                        };
                        DeviceDataViews.Add(view);
                    }
                    AccessListViews.Clear();
                    for (int index = 0; index < lockItem.AccessList.Count; ++index)
                    {
                        var item = lockItem.AccessList[index];
                        var view = new AccessListViewModel
                        {
                            Index = index + 1,
                            CardId = item.CardId,
                            PcTime = item.UtcPcTime,
                            LockTime = item.UtcLockTime,
                            AccessTime = item.UtcAccessTime,
                            Reason = item.Reason,
                        };
                        AccessListViews.Add(view);
                    }
                }
                // The item is attached only after all values are loaded. Validation, status and
                // command states are then computed once for the new lock.
                _target = value;
                RefreshValidate();
                RefreshStatus();
                RefreshCommands();
            }
        }

        /// <summary>
        /// Checks that Id is in 1..65535 and not used by any other LockViewModel under the parent
        /// node. It writes Errors["Id"] only when a lock is loaded. It returns true when no error
        /// is found, including when no lock is loaded.
        /// </summary>
        private bool RefreshValidateLockId()
        {
            string error = null;
            if (_target != null)
            {
                // Collects each LockViewModel attached as a Tag among the parent's descendants,
                // this one included. The reference comparison below skips itself, so two siblings
                // both set to 12 each get the uniqueness error.
                var views = _parentTreeNodeView.Children.Descendants().Select(x => x.Tag as LockViewModel).Where(x => x != null);
                if (_id < 1 || _id > 65535)
                    error = string.Format(Properties.Resources.ValueMustBeBetween, 1, 65535);
                else if (views.Any(x => !object.ReferenceEquals(x, this) && x.Id == this.Id))
                    error = Properties.Resources.LockIdMustBeUnique;
                Errors["Id"] = error;
            }
            return (error == null);
        }

#pragma warning disable CS0168
#pragma warning disable CS0219
        /// <summary>
        /// Recomputes each field's entry in Errors for the loaded lock. It returns true only when
        /// every value in Errors is null; with no lock loaded, the existing entries decide the
        /// result.
        /// </summary>
        internal bool RefreshValidate()
        {
            var target = _target;
            if (target != null)
            {
                RefreshValidateLockId();
                string error = null;
                bool isValid = false;
                // Door code checks stop at the first failure: blank after trimming, longer than 30
                // characters counting spaces, containing ';', then uniqueness. Uniqueness is
                // checked only when the code differs from the stored one. It compares the trimmed
                // code case-sensitively against each other lock in every area.
                if ((isValid = !string.IsNullOrEmpty(this.DoorCode.Trim())) == false)
                    error = Properties.Resources.DoorCodeCannotBeEmpty;
                else if (this.DoorCode.Length > 30)
                    error = Properties.Resources.MaximumStringLengthIs30;
                else if (this.DoorCode.Any(x => x.Equals(';')))
                    error = "Contains invalid chars.";
                else if (!string.Equals(target.DoorCode, this._doorCode, StringComparison.InvariantCulture))
                    if (_mainWindow.View.Project.Areas.SelectMany(x => x.Locks.Where(y => !object.Equals(y, target))).Any(x => string.Equals(x.DoorCode, this._doorCode.Trim(), StringComparison.InvariantCulture)))
                        error = Properties.Resources.DoorCodeMustBeUnique;
                Errors["DoorCode"] = error;
                // Ranges are inclusive: coupling times 1..25, office mode thresholds and toggle
                // threshold 0..10, log level 0..3, escape timeout 1..240.
                isValid = (this.CouplingTime >= 1) && (this.CouplingTime <= 25);
                Errors["CouplingTime"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 1, 25) : null;
                isValid = (this.CouplingTimeLong >= 1) && (this.CouplingTimeLong <= 25);
                Errors["CouplingTimeLong"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 1, 25) : null;
                isValid = (this.OfficeModeThreshold >= 0 && this.OfficeModeThreshold <= 10);
                Errors["OfficeModeThreshold"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 0, 10) : null;
                isValid = (this.OfficeModeThresholdRelease >= 0 && this.OfficeModeThresholdRelease <= 10);
                Errors["OfficeModeThresholdRelease"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 0, 10) : null;
                isValid = (this.LogLevel >= 0 && this.LogLevel <= 3);
                Errors["LogLevel"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 0, 3) : null;
                isValid = (this.ToggleDoorStateTimeThreshold >= 0 && this.ToggleDoorStateTimeThreshold <= 10);
                Errors["ToggleDoorStateTimeThreshold"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 0, 10) : null;
                isValid = (this.EscapeAndReturnTimeout >= 1 && this.EscapeAndReturnTimeout <= 240);
                Errors["EscapeAndReturnTimeout"] = (!isValid) ? string.Format(Properties.Resources.ValueMustBeBetween, 1, 240) : null;
                // Group checks stop at the first failure: unparsable text, ids given while the
                // area has no groups, an id not among the area's group ids, then duplicates.
                error = null;
                var groups = this.Groups;
                if (groups == null)
                    error = Properties.Resources.ValuesMustBeSeparated;
                else if (AreaItem2.Groups.Count == 0 && groups.Count() > 0)
                    error = Properties.Resources.AddGroupsFirst;
                else if (!groups.All(x => AreaItem2.Groups.Select(y => y.GroupId).Contains(x)))
                    error = "Values must be within area group range.";
                else
                {
                    // A set drops duplicates, so "3,3" gives a length of 2 against a count of 1
                    // and is rejected.
                    if (groups.Length != (new HashSet<int>(groups)).Count)
                        error = Properties.Resources.ValuesMustBeUnique;
                }
                Errors["GroupsText"] = error;
            }
            // Checks every value in Errors, so any single remaining message blocks Commit.
            return Errors.Values.All(x => x == null);
        }
#pragma warning restore CS0219
#pragma warning restore CS0168

        /// <summary>
        /// Maps the lock item's State to text and image through the main window's View and copies
        /// the image to the tree node. Does nothing when no lock is loaded.
        /// </summary>
        private void RefreshStatus()
        {
            var lockItem = _target;
            if (lockItem != null)
            {
                Status = _mainWindow.View.GetLockState(lockItem.State);
                StatusImageUri = _mainWindow.View.GetLockStateImageUri(lockItem.State);
                _treeNodeView.ImageUri = StatusImageUri;
            }
        }

        /// <summary>
        /// Makes bound controls re-query CanExecute for both task commands.
        /// </summary>
        private void RefreshCommands()
        {
            AddTaskCommand.RaiseCanExecuteChanged();
            DeleteTaskCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// After this lock's id changes, a sibling blocked as a duplicate may become valid; its
        /// pending Id is then written to its own lock item and its node is marked modified.
        /// Example: A is stored as 5, B is edited to 5 but its item keeps 4. When A changes to 6,
        /// B's item becomes 5. Exceptions are logged, not rethrown.
        /// </summary>
        private void CommitOtherLockIds()
        {
            try
            {
                var views = _parentTreeNodeView.Children.Descendants().Select(x => x.Tag as LockViewModel).Where(x => x != null);
                foreach (var view in views)
                {
                    // RefreshValidateLockId also refreshes the sibling's Errors["Id"], clearing a
                    // stale uniqueness message.
                    if (!object.ReferenceEquals(view, this))
                        if (view.RefreshValidateLockId())
                            if (view._target != null)
                                if (view._target.LockId != view.Id)
                                {
                                    view._target.LockId = view.Id;
                                    view.SetModified();
                                }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Write(Verbosity.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Writes this view's values into the lock item, but only while a lock is loaded and
        /// RefreshValidate passes. An invalid edit stays in the view, and the item keeps its last
        /// valid values.
        /// </summary>
        internal void Commit()
        {
            var target = this._target;
            if (target != null)
            {
                if (RefreshValidate())
                {
                    bool changed = false;
                    // A new id can resolve a sibling's duplicate, so siblings are re-checked and
                    // committed right after it is stored.
                    if (target.LockId != this.Id)
                    {
                        target.LockId = this.Id;
                        CommitOtherLockIds();
                        changed = true;
                    }
                    if (target.Name != this.Name)
                    {
                        target.Name = this.Name;
                        changed = true;
                    }
                    // Compared and stored trimmed, so a difference in surrounding spaces alone
                    // does not mark the lock modified.
                    if (target.DoorCode.Trim() != this.DoorCode.Trim())
                    {
                        target.DoorCode = this.DoorCode.Trim();
                        changed = true;
                    }
                    if (target.Config.CouplingTime != this.CouplingTime)
                    {
                        target.Config.CouplingTime = this.CouplingTime;
                        changed = true;
                    }
                    if (target.Config.CouplingTimeLong != this.CouplingTimeLong)
                    {
                        target.Config.CouplingTimeLong = this.CouplingTimeLong;
                        changed = true;
                    }
                    if (target.Config.OfficeModeEnabled != this.OfficeModeEnabled)
                    {
                        target.Config.OfficeModeEnabled = this.OfficeModeEnabled;
                        changed = true;
                    }
                    if (target.Config.OfficeModeThreshold != this.OfficeModeThreshold)
                    {
                        target.Config.OfficeModeThreshold = this.OfficeModeThreshold;
                        changed = true;
                    }
                    if (target.Config.OfficeModeThresholdRelease != this.OfficeModeThresholdRelease)
                    {
                        target.Config.OfficeModeThresholdRelease = this.OfficeModeThresholdRelease;
                        changed = true;
                    }
                    if (target.Config.LogLevel != this.LogLevel)
                    {
                        target.Config.LogLevel = this.LogLevel;
                        changed = true;
                    }
                    if (target.Config.ToggleDoorStateTimeThreshold != this.ToggleDoorStateTimeThreshold)
                    {
                        target.Config.ToggleDoorStateTimeThreshold = this.ToggleDoorStateTimeThreshold;
                        changed = true;
                    }
                    // Reading Groups reparses GroupsText and refreshes GroupsDesc. SequenceEqual
                    // is order-sensitive, so "2,1" differs from "1,2".
                    if (this.Groups != null && !target.GroupProfile.Groups.SequenceEqual(this.Groups))
                    {
                        target.GroupProfile.Groups = this.Groups.ToList();
                        changed = true;
                    }
                    if (target.Config.RecordAccessesEnabled != this.RecordAccessesEnabled)
                    {
                        target.Config.RecordAccessesEnabled = this.RecordAccessesEnabled;
                        changed = true;
                    }
                    if (target.Config.EscapeAndReturnEnabled != this.EscapeAndReturnEnabled)
                    {
                        target.Config.EscapeAndReturnEnabled = this.EscapeAndReturnEnabled;
                        changed = true;
                    }
                    if (target.Config.EscapeAndReturnSignalling != this.EscapeAndReturnSignalling)
                    {
                        target.Config.EscapeAndReturnSignalling = this.EscapeAndReturnSignalling;
                        changed = true;
                    }
                    if (target.Config.BeepingEnabled != this.BeepingEnabled)
                    {
                        target.Config.BeepingEnabled = this.BeepingEnabled;
                        changed = true;
                    }
                    if (target.Config.BatteryWarningEnabled != this.BatteryWarningEnabled)
                    {
                        target.Config.BatteryWarningEnabled = this.BatteryWarningEnabled;
                        changed = true;
                    }
                    if (target.Config.AccessAtAccessListFullEnabled != this.AccessAtAccessListFullEnabled)
                    {
                        target.Config.AccessAtAccessListFullEnabled = this.AccessAtAccessListFullEnabled;
                        changed = true;
                    }
                    if (target.Config.EscapeAndReturnTimeout != this.EscapeAndReturnTimeout)
                    {
                        target.Config.EscapeAndReturnTimeout = this.EscapeAndReturnTimeout;
                        changed = true;
                    }
                    // Only task actions are written back, each to the task at the same position.
                    // The Target setter and task commands keep rows and tasks the same length.
                    if (!target.Tasks.Select(x => x.Action).SequenceEqual(TaskViews.Select(x => x.Action)))
                    {
                        for (int index = 0; index < TaskViews.Count; ++index)
                            target.Tasks[index].Action = TaskViews[index].Action;
                        changed = true;
                    }
                    Logger.Log.Write(Verbosity.Trace, "Lock={{ {0} }}", target.ToString());
                    // The node and main window are flagged only when some value actually changed.
                    if (changed)
                        SetModified();
                    RefreshStatus();
                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// Refreshes the node caption from the item's name, bolds it as unsaved and notifies the
        /// main window. It needs a loaded lock because it reads _target.Name.
        /// </summary>
        private void SetModified()
        {
            _treeNodeView.Text = string.Format(Properties.Resources.LockItem, _target.Name);
            _treeNodeView.IsTextBold = true;
            _mainWindow.View.SetAndRefreshModified();
        }

        #region CommandAction
        /// <summary>
        /// Tasks can be added only while a lock is loaded.
        /// </summary>
        private bool OnAddTaskCommandCanExecute(object parameter)
        {
            return this.Target != null;
        }

        private void OnAddTaskCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Add lock task");
            // The item and its row are appended together to keep both lists parallel, then all
            // rows are renumbered from 1.
            _target.Tasks.Add(new LockTaskItem2());
            TaskViews.Add(new LockTaskViewModel(this));
            for (int index = 0; index < TaskViews.Count; ++index)
                TaskViews[index].Index = index + 1;
            // Marks the node unsaved directly rather than through SetModified, so the caption is
            // left as it is.
            _treeNodeView.IsTextBold = true;
            _mainWindow.View.SetAndRefreshModified();
            RefreshStatus();
            RefreshCommands();
        }
        
        /// <summary>
        /// Needs a loaded lock, at least one row and a non-negative selection index.
        /// </summary>
        private bool OnDeleteTaskCommandCanExecute(object parameter)
        {
            return this.Target != null && TaskViews.Count > 0 && !(SelectedTaskViewsIndex < 0);
        }

        private void OnDeleteTaskCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Delete lock task");
            // Asks for confirmation, with Cancel as the default answer.
            var result = new MessageWindowModel()
            {
                Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.DeleteNode),
                Message = Properties.Resources.WouldYouLikeToDeleteSelectedTask,
                MessageBoxButton = MessageBoxButton.OKCancel,
                MessageBoxImage = MessageBoxImage.Question,
                MessageBoxResult = MessageBoxResult.Cancel,
            }.Show();
            Logger.Log.Write(Verbosity.Info, "result={0}", result.ToString());
            // Continues only on an explicit true result from the dialog.
            if (result == true)
            {
                var selectedIndex = SelectedTaskViewsIndex;
                // The same index removes both the row and the task, which relies on both lists
                // being in the same order. The remaining rows are renumbered from 1 afterwards.
                TaskViews.Remove(TaskViews[selectedIndex]);
                _target.Tasks.Remove(_target.Tasks[selectedIndex]);
                for (int index = 0; index < TaskViews.Count; ++index)
                    TaskViews[index].Index = index + 1;
                _treeNodeView.IsTextBold = true;
                _mainWindow.View.SetAndRefreshModified();
                RefreshStatus();
                RefreshCommands();
            }
        }
        #endregion
    }
}
