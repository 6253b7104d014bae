/*
 * Holds the editable state of one lock sector area: its id, name, time zone, daylight-saving
 * settings and member groups. Assigning CurrentNodeView with a tree node whose Tag is an AreaItem2
 * copies that item's fields into these properties and splits its minute biases into hour and
 * minute parts. It also rebuilds GroupViews, marking duplicate group ids, and then runs
 * RefreshValidate to fill Errors entries for out-of-range values. SetAndRefreshModified flags the
 * main window's open project as modified.
 */
using SmartIntego.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SmartIntego
{
    /// <summary>Represents a lock sector view model.</summary>
    public sealed class LockSectorViewModel2 : ViewModelBase
    {
        /// <summary>
        /// The owning main window model, used to reach the current project and refresh its
        /// commands; it is set once in the constructor and is non-null from then on.
        /// </summary>
        private readonly MainWindowModel _mainWindow = default(MainWindowModel);

        public LockSectorViewModel2(MainWindowModel mainWindow)
        {
            if (mainWindow == null)
            {
                // Rejecting null here lets SetAndRefreshModified dereference _mainWindow without
                // further checks.
                throw new ArgumentNullException("mainWindow");
            }
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// The area id, copied from AreaItem2.AreaId when an area node is selected.
        /// </summary>
        private int _id = default(int);
        /// <summary>Gets or sets the area Id.</summary>
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                // Like every setter in this class, it compares first, so assigning an equal value
                // raises no PropertyChanged.
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        private string _name = default(string);
        /// <summary>Gets or sets the area name.</summary>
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
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// A null or empty time zone is reported by RefreshValidate as unknown.
        /// </summary>
        private string _timeZone = default(string);
        /// <summary>Gets or sets the time zone.</summary>
        public string TimeZone
        {
            get
            {
                return _timeZone;
            }
            set
            {
                if (_timeZone != value)
                {
                    _timeZone = value;
                    OnPropertyChanged("TimeZone");
                }
            }
        }

        private bool _useDLS = default(bool);
        /// <summary>Gets or sets the UseDLS.</summary>
        public bool UseDLS
        {
            get
            {
                return _useDLS;
            }
            set
            {
                if (_useDLS != value)
                {
                    _useDLS = value;
                    OnPropertyChanged("UseDLS");
                }
            }
        }

        private bool _isCustomDls = default(bool);
        /// <summary>Gets or sets the IsCustomDls.</summary>
        public bool IsCustomDls
        {
            get
            {
                return _isCustomDls;
            }
            set
            {
                if (_isCustomDls != value)
                {
                    _isCustomDls = value;
                    OnPropertyChanged("IsCustomDls");
                }
            }
        }

        /// <summary>
        /// The hour part of the standard bias; RefreshValidate accepts -23 to 23, and the value is
        /// negative when the bias in minutes is at least one hour negative.
        /// </summary>
        private int _standardBiasH = default(int);
        /// <summary>Gets or sets the StandardBiasH.</summary>
        public int StandardBiasH
        {
            get
            {
                return _standardBiasH;
            }
            set
            {
                if (_standardBiasH != value)
                {
                    _standardBiasH = value;
                    OnPropertyChanged("StandardBiasH");
                }
            }
        }

        /// <summary>
        /// The minute part of the standard bias. CurrentNodeView stores it as an absolute value,
        /// and the valid range is 0 to 59.
        /// </summary>
        private int _standardBiasM = default(int);
        /// <summary>Gets or sets the StandardBiasM.</summary>
        public int StandardBiasM
        {
            get
            {
                return _standardBiasM;
            }
            set
            {
                if (_standardBiasM != value)
                {
                    _standardBiasM = value;
                    OnPropertyChanged("StandardBiasM");
                }
            }
        }

        /// <summary>
        /// RefreshValidate accepts 1 to 5 for the week.
        /// </summary>
        private ushort _standardWeek = default(ushort);
        /// <summary>Gets or sets the StandardWeek.</summary>
        public ushort StandardWeek
        {
            get
            {
                return _standardWeek;
            }
            set
            {
                if (_standardWeek != value)
                {
                    _standardWeek = value;
                    OnPropertyChanged("StandardWeek");
                }
            }
        }

        /// <summary>
        /// RefreshValidate accepts 0 to 6 for the day of week.
        /// </summary>
        private ushort _standardDayOfWeek = default(ushort);
        /// <summary>Gets or sets the StandardDayOfWeek.</summary>
        public ushort StandardDayOfWeek
        {
            get
            {
                return _standardDayOfWeek;
            }
            set
            {
                if (_standardDayOfWeek != value)
                {
                    _standardDayOfWeek = value;
                    OnPropertyChanged("StandardDayOfWeek");
                }
            }
        }

        /// <summary>
        /// RefreshValidate accepts 1 to 12 for the month.
        /// </summary>
        private ushort _standardMonth = default(ushort);
        /// <summary>Gets or sets the StandardMonth.</summary>
        public ushort StandardMonth
        {
            get
            {
                return _standardMonth;
            }
            set
            {
                if (_standardMonth != value)
                {
                    _standardMonth = value;
                    OnPropertyChanged("StandardMonth");
                }
            }
        }

        /// <summary>
        /// The hour part of the daylight bias, split the same way as StandardBiasH and with the
        /// same -23 to 23 limit.
        /// </summary>
        private int _daylightBiasH = default(int);
        /// <summary>Gets or sets the DaylightBiasH.</summary>
        public int DaylightBiasH
        {
            get
            {
                return _daylightBiasH;
            }
            set
            {
                if (_daylightBiasH != value)
                {
                    _daylightBiasH = value;
                    OnPropertyChanged("DaylightBiasH");
                }
            }
        }

        private int _daylightBiasM = default(int);
        /// <summary>Gets or sets the DaylightBiasM.</summary>
        public int DaylightBiasM
        {
            get
            {
                return _daylightBiasM;
            }
            set
            {
                if (_daylightBiasM != value)
                {
                    _daylightBiasM = value;
                    OnPropertyChanged("DaylightBiasM");
                }
            }
        }

        private ushort _daylightWeek = default(ushort);
        /// <summary>Gets or sets the DaylightWeek.</summary>
        public ushort DaylightWeek
        {
            get
            {
                return _daylightWeek;
            }
            set
            {
                if (_daylightWeek != value)
                {
                    _daylightWeek = value;
                    OnPropertyChanged("DaylightWeek");
                }
            }
        }

        private ushort _daylightDayOfWeek = default(ushort);
        /// <summary>Gets or sets the DaylightDayOfWeek.</summary>
        public ushort DaylightDayOfWeek
        {
            get
            {
                return _daylightDayOfWeek;
            }
            set
            {
                if (_daylightDayOfWeek != value)
                {
                    _daylightDayOfWeek = value;
                    OnPropertyChanged("DaylightDayOfWeek");
                }
            }
        }

        private ushort _daylightMonth = default(ushort);
        /// <summary>Gets or sets the DaylightMonth.</summary>
        public ushort DaylightMonth
        {
            get
            {
                return _daylightMonth;
            }
            set
            {
                if (_daylightMonth != value)
                {
                    _daylightMonth = value;
                    OnPropertyChanged("DaylightMonth");
                }
            }
        }

        /// <summary>
        /// The same collection instance is cleared and refilled on each area selection, so bindings
        /// to GroupViews stay attached.
        /// </summary>
        private readonly ObservableCollection<GroupViewModel> _groupViews = new ObservableCollection<GroupViewModel>();
        /// <summary>Gets a collection of GroupViewModel.</summary>
        public ObservableCollection<GroupViewModel> GroupViews
        {
            get
            {
                return _groupViews;
            }
        }

        private void RefreshCommands()
        {
        }

        /// <summary>
        /// Does nothing when no project is loaded. Otherwise it logs, marks both the project
        /// content and the project as modified, and asks the main window view to refresh its
        /// commands.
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

        private TreeNodeViewModel _currentNodeView = default(TreeNodeViewModel);
        /// <summary>Gets or sets the currently selected node.</summary>
        public TreeNodeViewModel CurrentNodeView
        {
            get
            {
                return _currentNodeView;
            }
            set
            {
                // The field is cleared before the copy, so anything reading CurrentNodeView while
                // the properties below change sees null rather than the previous node.
                _currentNodeView = null;
                if (value != null)
                {
                    // A node whose Tag is not an AreaItem2 leaves every property and GroupViews as
                    // they were, though the node is still stored below.
                    var item = value.Tag as AreaItem2;
                    if (item != null) 
                    {
                        Id = item.AreaId;
                        Name = item.Name;
                        TimeZone = item.TimeZone;
                        UseDLS = item.UseDls;
                        IsCustomDls = item.IsCustomDls;
                        // The bias is in minutes and is split through TimeSpan. For -90, Hours is
                        // -1 and Minutes is -30, stored as StandardBiasH -1 and StandardBiasM 30,
                        // so the sign sits on the hour part; 150 gives 2 and 30.
                        StandardBiasH = System.TimeSpan.FromMinutes(item.StandardBias).Hours;
                        StandardBiasM = Math.Abs(System.TimeSpan.FromMinutes(item.StandardBias).Minutes);
                        StandardWeek = item.StandardWeek;
                        StandardDayOfWeek = item.StandardDayOfWeek;
                        StandardMonth = item.StandardMonth;
                        // The daylight bias is split the same way as the standard bias.
                        DaylightBiasH = System.TimeSpan.FromMinutes(item.DaylightBias).Hours;
                        DaylightBiasM = Math.Abs(System.TimeSpan.FromMinutes(item.DaylightBias).Minutes);
                        DaylightWeek = item.DaylightWeek;
                        DaylightDayOfWeek = item.DaylightDayOfWeek;
                        DaylightMonth = item.DaylightMonth;

                        // Collects the group ids seen so far in this area to detect repeats.
                        var groupIds = new HashSet<int>();
                        GroupViews.Clear();
                        foreach (var groupItem in item.Groups) 
                        {
                            var groupView = new GroupViewModel
                                {
                                    Id = groupItem.GroupId,
                                    Name = groupItem.Name
                                };
                            // HashSet.Add returns false for an id already seen, so the first
                            // occurrence stays valid and each later repeat gets
                            // GroupIdMustBeUnique. For ids 3, 5, 3, only the third row is marked.
                            // SetError also raises PropertyChanged for Id so the error appears.
                            groupView.SetError("Id", groupIds.Add(groupItem.GroupId) ? null : Resources.GroupIdMustBeUnique);
                            GroupViews.Add(groupView);
                        }
                    }
                }

                // Stored after the copy, so RefreshValidate below sees the new node.
                _currentNodeView = value;
                // Validation runs once per selection, after all values are in place.
                RefreshValidate();
                RefreshCommands();
            }
        }

        private void RefreshValidate()
        {
            // A null selection or a non-area node leaves Errors untouched.
            if (_currentNodeView != null && _currentNodeView.Tag is AreaItem2) 
            {
                bool isValid;
                // Each check writes null for a valid value, clearing any earlier message, or a
                // formatted range message otherwise.
                isValid = !string.IsNullOrEmpty(TimeZone);
                Errors["TimeZone"] = isValid ? null : Resources.UnknownTimeZone;

                // The hour limits of -23 to 23 apply to both the standard and the daylight bias.
                isValid = (StandardBiasH >= -23) && (StandardBiasH <= 23);
                Errors["StandardBiasH"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, -23, 23);

                // Because the minutes are stored as absolute values, only values above 59 can fail
                // this check.
                isValid = (StandardBiasM >= 0) && (StandardBiasM <= 59);
                Errors["StandardBiasM"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 0, 59);

                // A week outside 1 to 5 is reported with the shared range message.
                isValid = (StandardWeek >= 1) && (StandardWeek <= 5);
                Errors["StandardWeek"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 1, 5);

                isValid = (StandardDayOfWeek >= 0) && (StandardDayOfWeek <= 6);
                Errors["StandardDayOfWeek"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 0, 6);

                // A month outside 1 to 12 is reported with the shared range message.
                isValid = (StandardMonth >= 1) && (StandardMonth <= 12);
                Errors["StandardMonth"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 1, 12);

                // The daylight fields below use the same limits as their standard counterparts.
                isValid = (DaylightBiasH >= -23) && (DaylightBiasH <= 23);
                Errors["DaylightBiasH"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, -23, 23);

                isValid = (DaylightBiasM >= 0) && (DaylightBiasM <= 59);
                Errors["DaylightBiasM"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 0, 59);

                isValid = (DaylightWeek >= 1) && (DaylightWeek <= 5);
                Errors["DaylightWeek"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 1, 5);

                isValid = (DaylightDayOfWeek >= 0) && (DaylightDayOfWeek <= 6);
                Errors["DaylightDayOfWeek"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 0, 6);

                isValid = (DaylightMonth >= 1) && (DaylightMonth <= 12);
                Errors["DaylightMonth"] = isValid ? null : string.Format(Resources.ValueMustBeBetween, 1, 12);
            }
        }
    }
}
