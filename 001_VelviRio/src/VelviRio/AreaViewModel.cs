/*
 * Edits one area of the project tree: the Target setter copies an AreaItem2 into bindable fields,
 * and every later field or group change goes through Set or a group row's PropertyChanged into
 * Commit. Commit validates all fields, including ID uniqueness against the sibling areas under the
 * Areas node, and writes back only a valid, actually changed state. A write renames and bolds the
 * tree node, flags the main window modified and recommits the lock pages under this node. When the
 * ID changed, it also recommits the other area pages. Group add and delete run through commands
 * whose availability depends on Target and the selected row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace VelviRio
{
    /// <summary>
    /// Page of an area node: its ID, name, time zone, daylight saving rules and groups, the groups
    /// the area's locks may be assigned to. As on the lock page, edits are written back to the area
    /// only while every field is valid.
    /// </summary>
    public sealed class AreaViewModel : ViewModelBase
    {
        private readonly MainWindowModel _mainWindow;
        private readonly TreeNodeViewModel _areasTreeNodeView;
        private readonly TreeNodeViewModel _treeNodeView;
        private readonly ObservableCollection<GroupViewModel> _groupViews = new ObservableCollection<GroupViewModel>();
        /// <summary>
        /// Null while no area is loaded or while Target copies values in; Commit and both commands
        /// do nothing without it.
        /// </summary>
        private AreaItem2 _target;
        private int _id;
        private string _name;
        private string _timeZone;
        private bool _useDls;
        private bool _isCustomDls;
        /// <summary>
        /// Biases are kept split into signed hours and non-negative minutes; Commit joins them back
        /// into minutes.
        /// </summary>
        private int _standardBiasH;
        private int _standardBiasM;
        private ushort _standardWeek;
        private ushort _standardDayOfWeek;
        private ushort _standardMonth;
        private int _daylightBiasH;
        private int _daylightBiasM;
        private ushort _daylightWeek;
        private ushort _daylightDayOfWeek;
        private ushort _daylightMonth;
        /// <summary>
        /// -1 means no group row is selected, which keeps DeleteGroupCommand disabled.
        /// </summary>
        private int _selectedGroupViewsIndex = -1;
        private DelegateCommand _addGroupCommand;
        private DelegateCommand _deleteGroupCommand;

        /// <summary>
        /// The Areas node holds the sibling areas for the ID uniqueness check; the own node gets
        /// the caption, the bold flag and the lock nodes whose groups depend on this area.
        /// </summary>
        public AreaViewModel(MainWindowModel mainWindow, TreeNodeViewModel areasTreeNodeView, TreeNodeViewModel treeNodeView)
        {
            if (mainWindow == null)
                throw new ArgumentNullException("mainWindow");
            if (areasTreeNodeView == null)
                throw new ArgumentNullException("areasTreeNodeView");
            if (treeNodeView == null)
                throw new ArgumentNullException("treeNodeView");
            _mainWindow = mainWindow;
            _areasTreeNodeView = areasTreeNodeView;
            _treeNodeView = treeNodeView;
        }

        public int Id { get { return _id; } set { Set(ref _id, value, "Id"); } }

        public string Name { get { return _name; } set { Set(ref _name, value, "Name"); } }

        public string TimeZone { get { return _timeZone; } set { Set(ref _timeZone, value, "TimeZone"); } }

        public bool UseDLS { get { return _useDls; } set { Set(ref _useDls, value, "UseDLS"); } }

        public bool IsCustomDls { get { return _isCustomDls; } set { Set(ref _isCustomDls, value, "IsCustomDls"); } }

        public int StandardBiasH { get { return _standardBiasH; } set { Set(ref _standardBiasH, value, "StandardBiasH"); } }

        public int StandardBiasM { get { return _standardBiasM; } set { Set(ref _standardBiasM, value, "StandardBiasM"); } }

        public ushort StandardWeek { get { return _standardWeek; } set { Set(ref _standardWeek, value, "StandardWeek"); } }

        public ushort StandardDayOfWeek { get { return _standardDayOfWeek; } set { Set(ref _standardDayOfWeek, value, "StandardDayOfWeek"); } }

        public ushort StandardMonth { get { return _standardMonth; } set { Set(ref _standardMonth, value, "StandardMonth"); } }

        public int DaylightBiasH { get { return _daylightBiasH; } set { Set(ref _daylightBiasH, value, "DaylightBiasH"); } }

        public int DaylightBiasM { get { return _daylightBiasM; } set { Set(ref _daylightBiasM, value, "DaylightBiasM"); } }

        public ushort DaylightWeek { get { return _daylightWeek; } set { Set(ref _daylightWeek, value, "DaylightWeek"); } }

        public ushort DaylightDayOfWeek { get { return _daylightDayOfWeek; } set { Set(ref _daylightDayOfWeek, value, "DaylightDayOfWeek"); } }

        public ushort DaylightMonth { get { return _daylightMonth; } set { Set(ref _daylightMonth, value, "DaylightMonth"); } }

        public ObservableCollection<GroupViewModel> GroupViews => _groupViews;

        public int SelectedGroupViewsIndex
        {
            get { return _selectedGroupViewsIndex; }
            set
            {
                if (_selectedGroupViewsIndex != value)
                {
                    _selectedGroupViewsIndex = value;
                    // Delete depends on the index lying within GroupViews, so its CanExecute is
                    // re-evaluated on every selection change.
                    RefreshCommands();
                    OnPropertyChanged("SelectedGroupViewsIndex");
                }
            }
        }

        /// <summary>
        /// Adding needs only a loaded area.
        /// </summary>
        public DelegateCommand AddGroupCommand => _addGroupCommand ?? (_addGroupCommand = new DelegateCommand(OnAddGroupCommandExecuted, x => _target != null));

        /// <summary>
        /// Deleting also needs the selection to point at an existing row, which the RemoveAt in
        /// OnDeleteGroupCommandExecuted relies on.
        /// </summary>
        public DelegateCommand DeleteGroupCommand => _deleteGroupCommand ?? (_deleteGroupCommand = new DelegateCommand(OnDeleteGroupCommandExecuted, x => _target != null && SelectedGroupViewsIndex >= 0 && SelectedGroupViewsIndex < GroupViews.Count));

        /// <summary>
        /// As on the lock page, _target is cleared while the fields load, so that no Commit runs.
        /// Biases are split into hours and minutes, e.g. -330 minutes into -5 and 30.
        /// </summary>
        public AreaItem2 Target
        {
            get { return _target; }
            set
            {
                _target = null;
                Id = value.AreaId;
                Name = value.Name;
                TimeZone = value.TimeZone;
                UseDLS = value.UseDls;
                IsCustomDls = value.IsCustomDls;
                // Example: a bias of 90 minutes gives Hours 1 and Minutes 30; Minutes carries the
                // sign of the bias, hence Math.Abs.
                StandardBiasH = TimeSpan.FromMinutes(value.StandardBias).Hours;
                StandardBiasM = Math.Abs(TimeSpan.FromMinutes(value.StandardBias).Minutes);
                StandardWeek = value.StandardWeek;
                StandardDayOfWeek = value.StandardDayOfWeek;
                StandardMonth = value.StandardMonth;
                DaylightBiasH = TimeSpan.FromMinutes(value.DaylightBias).Hours;
                DaylightBiasM = Math.Abs(TimeSpan.FromMinutes(value.DaylightBias).Minutes);
                DaylightWeek = value.DaylightWeek;
                DaylightDayOfWeek = value.DaylightDayOfWeek;
                DaylightMonth = value.DaylightMonth;
                // Rows are rebuilt from the area's groups; AddGroupView hooks each new row to
                // Commit.
                GroupViews.Clear();
                foreach (var group in value.Groups)
                    AddGroupView(group.GroupId, group.Name);
                _target = value;
                // Validation runs once here, because Commit skipped it during loading, so the
                // shown errors match the newly loaded area.
                RefreshValidate();
                RefreshCommands();
            }
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            // The value is stored before Commit so that Commit reads the new state; an equal value
            // neither commits nor notifies.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                Commit();
                OnPropertyChanged(propertyName);
            }
        }

        private void AddGroupView(int id, string name)
        {
            var groupView = new GroupViewModel { Id = id, Name = name };
            // Any edit of a row's ID or name commits the area and raises PropertyChanged for
            // GroupViews, so the collection-level error is re-shown.
            groupView.PropertyChanged += (sender, args) =>
            {
                Commit();
                OnPropertyChanged("GroupViews");
            };
            GroupViews.Add(groupView);
        }

        private void RefreshCommands()
        {
            AddGroupCommand.RaiseCanExecuteChanged();
            DeleteGroupCommand.RaiseCanExecuteChanged();
        }

        private void Validate(string propertyName, int value, int min, int max)
        {
            // Bounds are inclusive: with min 1 and max 5, the values 0 and 6 get the message and 1
            // through 5 clear it.
            Errors[propertyName] = (value < min || value > max) ? string.Format(Properties.Resources.ValueMustBeBetween, min, max) : null;
        }

        /// <summary>
        /// Returns true when no field has an error.
        /// </summary>
        internal bool RefreshValidate()
        {
            // Sibling areas are the page models tagged on the Areas node's children, with this
            // page excluded so an area never collides with itself.
            var areaViews = _areasTreeNodeView.Children.Select(x => x.Tag as AreaViewModel).Where(x => x != null && !ReferenceEquals(x, this));
            Errors["Id"] = areaViews.Any(x => x.Id == Id) ? Properties.Resources.AreaIdMustBeUnique : null;
            Errors["TimeZone"] = string.IsNullOrEmpty(TimeZone) ? "Unknown time zone." : null;
            Validate("StandardBiasH", StandardBiasH, -23, 23);
            Validate("StandardBiasM", StandardBiasM, 0, 59);
            Validate("StandardWeek", StandardWeek, 1, 5);
            Validate("StandardDayOfWeek", StandardDayOfWeek, 0, 6);
            Validate("StandardMonth", StandardMonth, 1, 12);
            Validate("DaylightBiasH", DaylightBiasH, -23, 23);
            Validate("DaylightBiasM", DaylightBiasM, 0, 59);
            Validate("DaylightWeek", DaylightWeek, 1, 5);
            Validate("DaylightDayOfWeek", DaylightDayOfWeek, 0, 6);
            Validate("DaylightMonth", DaylightMonth, 1, 12);
            // Group IDs must be distinct: IDs 1, 2, 2 give 2 distinct values for 3 rows, so
            // GroupViews gets an error.
            Errors["GroupViews"] = GroupViews.Select(x => x.Id).Distinct().Count() != GroupViews.Count ? Properties.Resources.IdMustBeUnique : null;
            // Every entry in Errors counts, so a single remaining message blocks Commit.
            return Errors.Values.All(x => x == null);
        }

        /// <summary>
        /// Writes the fields into the area when all are valid and one differs, then marks the
        /// node and the project modified and commits the area's locks again, as their group IDs
        /// must stand among the area's groups.
        /// </summary>
        private void Commit()
        {
            var target = _target;
            // Invalid input stays in the fields only; the area keeps its last valid state until
            // every error is gone.
            if (target == null || !RefreshValidate())
                return;
            // Joins hours and minutes using the hours' sign: -5 and 30 give -300 - 30 = -330,
            // while 1 and 30 give 90.
            var standardBias = StandardBiasH * 60 + (StandardBiasH < 0 ? -StandardBiasM : StandardBiasM);
            var daylightBias = DaylightBiasH * 60 + (DaylightBiasH < 0 ? -DaylightBiasM : DaylightBiasM);
            // Rebuilt as new GroupItem2 objects, so the area holds its own list and not the row
            // models.
            var groups = GroupViews.Select(x => new GroupItem2 { GroupId = x.Id, Name = x.Name }).ToList();
            // Groups compare as ordered "ID,name" strings, so a changed order, name or ID counts
            // as a change.
            if (target.AreaId == Id && target.Name == Name && target.TimeZone == TimeZone &&
                target.UseDls == UseDLS && target.IsCustomDls == IsCustomDls &&
                target.StandardBias == standardBias && target.StandardWeek == StandardWeek &&
                target.StandardDayOfWeek == StandardDayOfWeek && target.StandardMonth == StandardMonth &&
                target.DaylightBias == daylightBias && target.DaylightWeek == DaylightWeek &&
                target.DaylightDayOfWeek == DaylightDayOfWeek && target.DaylightMonth == DaylightMonth &&
                target.Groups.Select(x => x.GroupId + "," + x.Name).SequenceEqual(groups.Select(x => x.GroupId + "," + x.Name)))
            {
                // Nothing differs, so nothing is marked modified and no locks or areas are
                // recommitted.
                return;
            }
            // Captured before AreaId is overwritten; it decides below whether the other areas are
            // recommitted.
            var isIdChanged = target.AreaId != Id;
            target.AreaId = Id;
            target.Name = Name;
            target.TimeZone = TimeZone;
            target.UseDls = UseDLS;
            target.IsCustomDls = IsCustomDls;
            target.StandardBias = standardBias;
            target.StandardWeek = StandardWeek;
            target.StandardDayOfWeek = StandardDayOfWeek;
            target.StandardMonth = StandardMonth;
            target.DaylightBias = daylightBias;
            target.DaylightWeek = DaylightWeek;
            target.DaylightDayOfWeek = DaylightDayOfWeek;
            target.DaylightMonth = DaylightMonth;
            target.Groups = groups;
            // The node caption follows the new name, and bold marks the node as changed.
            _treeNodeView.Text = string.Format(Properties.Resources.AreaItem, Name);
            _treeNodeView.IsTextBold = true;
            _mainWindow.View.SetAndRefreshModified();
            foreach (var lockView in _treeNodeView.Children.Select(x => x.Tag).OfType<LockViewModel>())
                lockView.Commit();
            // Another area held back by the old ID may be unique now.
            if (isIdChanged)
                foreach (var areaView in _areasTreeNodeView.Children.Select(x => x.Tag).OfType<AreaViewModel>().Where(x => !ReferenceEquals(x, this)))
                    areaView.Commit();
        }

        private void OnAddGroupCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Add area group");
            // The new ID comes from NewId over the current row IDs, and the default name is
            // formatted with it.
            var id = GroupViews.Select(x => x.Id).NewId();
            AddGroupView(id, string.Format(Properties.Resources.GroupItem, id));
            // Adding to GroupViews goes through no Set, so Commit is called explicitly here; it
            // also rechecks group ID uniqueness.
            Commit();
            RefreshCommands();
        }

        private void OnDeleteGroupCommandExecuted(object parameter)
        {
            Logger.Log.Write(Verbosity.Info, "Delete area group");
            // The dialog defaults to Cancel, and only a true result from Show leads to deletion.
            var result = new MessageWindowModel()
            {
                Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Delete),
                Message = Properties.Resources.WouldYouLikeToDeleteSelectedGroup,
                MessageBoxButton = MessageBoxButton.OKCancel,
                MessageBoxImage = MessageBoxImage.Question,
                MessageBoxResult = MessageBoxResult.Cancel,
            }.Show();
            Logger.Log.Write(Verbosity.Info, "result={0}", result.ToString());
            if (result == true)
            {
                // The index is in range, because DeleteGroupCommand is enabled only with a valid
                // selection.
                GroupViews.RemoveAt(SelectedGroupViewsIndex);
                // Removing from the collection goes through no Set, so Commit is called directly,
                // and then the commands are re-evaluated for the changed rows.
                Commit();
                RefreshCommands();
            }
        }
    }
}
