/*
 * Defines a serializable lock sector record that can check itself and write itself out as text,
 * plus WPF dialog view models and a view for reading a lock and moving nodes. Each dialog view
 * model takes a DialogWindowModel, sets itself as its View, sets the title and size, and ends the
 * dialog through commands that set DialogResult. LockReadView2 polls its LockReadViewModel2
 * DataContext once a second and shows the current time shifted by the model's clock difference.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;
using System.Drawing.Printing;
using System.Diagnostics.CodeAnalysis;


namespace SmartIntego
{
    /// <summary>
    /// A sector groups lock ids under an id and a name. Validate and Dump both build on ToString,
    /// so its text appears in error messages and dumps.
    /// </summary>
    [Serializable]
    public sealed class LockSector
    {
        public int Id;
        public string Name;
        public List<int> Locks = new List<int>();
        /// <summary>
        /// This attribute keeps the flag out of formatter-based serialization, so a sector restored
        /// that way starts with IsModified false.
        /// </summary>
        [NonSerialized]
        public bool IsModified;

        /// <summary>
        /// Example: a sector with Id 3, Name "North" and two locks prints "Id=3, Name=North,
        /// Locks.Count=2, IsModified=False".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Id={0}, Name={1}, Locks.Count={2}, IsModified={3}", Id, Name, Locks.Count, IsModified);
        }

        /// <summary>
        /// Throws InvalidOperationException at the first rule broken, checking Id, then Name, then
        /// each lock in order. Only zero is rejected for Id, so negative ids pass. An empty Locks
        /// list passes. The snapshot string is taken once, before the checks, and goes into every
        /// message.
        /// </summary>
        internal void Validate()
        {
            var s = this.ToString();

            if (Id == 0)
            {
                throw new InvalidOperationException(string.Format("Id is not valid. {0}", s));
            }

            if (string.IsNullOrEmpty(Name))
            {
                throw new InvalidOperationException(string.Format("Name is not valid. {0}", s));
            }

            // Each lock id must lie within Lock.LidMin to Lock.LidMax, both ends included. The
            // reported Index is the position in Locks, not the bad id itself.
            for (var i = 0; i < Locks.Count; i++)
            {
                if (Locks[i] < Lock.LidMin || Locks[i] > Lock.LidMax)
                {
                    throw new InvalidOperationException(string.Format("Lock Id is not valid. Index={0}, {1}", i, s));
                }
            }
        }

        /// <summary>
        /// Appends one CRLF-ended line for the sector and one per lock. Doubled braces produce
        /// literal braces: with prefix "S" and Locks [5], the second line is "S.Locks[0]={ 5 }".
        /// </summary>
        internal void Dump(string prefix, StringBuilder sb)
        {
            sb.AppendFormat("{0}={{ {1} }}\r\n", prefix, this);

            for (var i = 0; i < this.Locks.Count; i++)
            {
                sb.AppendFormat("{0}={{ {1} }}\r\n", string.Format("{0}.Locks[{1}]", prefix, i), this.Locks[i]);
            }
        }
    }

    /// <summary>
    /// Dialog model for a lock that was read from a device. Locate and Reset both close the dialog
    /// with a true result, so the caller tells them apart through IsResetCommandExecuted.
    /// </summary>
    public sealed class LockReadViewModel2 : ViewModelBase
    {
        #region Private Fields

        private readonly DialogWindowModel _dialogWindow;
        private readonly MainWindowModel _mainWindow;

        // Lock Data
        private int _id;
        private string _name;
        /// <summary>
        /// "-" stands for a missing door code. The DoorCode setter maps null or empty to "-" as
        /// well.
        /// </summary>
        private string _doorCode = "-";
        private int _sid;
        private int _lid;
        private int _exportId;
        private readonly ObservableCollection<LockDeviceDataViewModel2> _deviceData = new ObservableCollection<LockDeviceDataViewModel2>();

        private DelegateCommand _locateCommand;
        private DelegateCommand _closeCommand;
        public bool IsResetCommandExecuted = false;
        private DelegateCommand _resetCommand;

        #endregion Private Fields

        /// <summary>
        /// Both arguments are checked before either is used. The title reads as the resource text,
        /// then the assembly title, then "V" followed by the assembly version.
        /// </summary>
        public LockReadViewModel2(DialogWindowModel dialogWindow, MainWindowModel mainWindow)
        {
            if (dialogWindow == null)
            {
                throw new ArgumentNullException("dialogWindow");
            }

            if (mainWindow == null)
            {
                throw new ArgumentNullException("mainWindow");
            }

            _mainWindow = mainWindow;
            _dialogWindow = dialogWindow;
            _dialogWindow.View = this;
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(), Properties.Resources.ReadUnknownLock);
            _dialogWindow.Height = 395;
            _dialogWindow.Width = 528;
        }

        #region Public Properties

        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                if (_id != value)
                {
                    _id = value;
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
                    OnPropertyChanged("Name");
                }
            }
        }

        public int Sid
        {
            get
            {
                return _sid;
            }
            set
            {
                if (_sid != value)
                {
                    _sid = value;
                    OnPropertyChanged("Sid");
                }
            }
        }

        public int Lid
        {
            get
            {
                return _lid;
            }
            set
            {
                if (_lid != value)
                {
                    _lid = value;
                    OnPropertyChanged("Lid");
                }
            }
        }

        public int ExportId
        {
            get
            {
                return _exportId;
            }
            set
            {
                if (_exportId != value)
                {
                    _exportId = value;
                    OnPropertyChanged("ExportId");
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
                    // The equality test runs before the substitution. Setting "" while the field
                    // already holds "-" therefore still raises DoorCode changed, even though the
                    // value stays "-".
                    _doorCode = !string.IsNullOrEmpty(value) ? value : "-";
                    OnPropertyChanged("DoorCode");
                }
            }
        }

        /// <summary>
        /// Raises no change notification. LockReadView2 reads it on every timer tick instead. Null
        /// makes the view show "-".
        /// </summary>
        public TimeSpan? ClockTimeDiff { get; set; }

        public ObservableCollection<LockDeviceDataViewModel2> DeviceData
        {
            get
            {
                return _deviceData;
            }
        }

        /// <summary>
        /// Created on first access and cached, so every binding shares one command. It is enabled
        /// only when Id is non-zero.
        /// </summary>
        public DelegateCommand LocateCommand
        {
            get
            {
                if (_locateCommand == null)
                {
                    _locateCommand = new DelegateCommand(OnLocateCommandExecuted, OnLocateCommandCanExecute);
                }

                return _locateCommand;
            }
        }

        public DelegateCommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new DelegateCommand(OnCloseCommandExecuted);
                }

                return _closeCommand;
            }
        }

        /// <summary>
        /// Enabled only when Id is zero, the opposite of Locate's rule, so at most one of the two
        /// is enabled at a time.
        /// </summary>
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

        #endregion Public Properties

        #region Private Methods

        // LocateCommand

        bool OnLocateCommandCanExecute(object parameter)
        {
            return this.Id != 0;
        }

        void OnLocateCommandExecuted(object parameter)
        {
            _dialogWindow.DialogResult = true;
        }

        // CloseCommand

        void OnCloseCommandExecuted(object parameter)
        {
            _dialogWindow.DialogResult = false;
        }

        // ResetCommand

        bool OnResetCommandCanExecute(object parameter)
        {
            return this.Id == 0;
        }

        /// <summary>
        /// The flag is set first so it is already true when the dialog result is delivered.
        /// </summary>
        void OnResetCommandExecuted(object parameter)
        {
            IsResetCommandExecuted = true;
            _dialogWindow.DialogResult = true;
        }

        #endregion Private Methods
    }

    /// <summary>
    /// Interaction logic for LockReadView2.xaml
    /// </summary>
    public partial class LockReadView2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Refreshes the clock text once a second.
        /// </summary>
        DispatcherTimer _timer = null;

        public LockReadView2() : base()
        {
            this.InitializeComponent();
            // Shows "-" until the first tick finds a view model.
            this.UpdateClockTime(null);

            _timer = new DispatcherTimer();
            // The DataContext is read on each tick, so a newly assigned view model is picked up. A
            // DataContext of another type leaves the text unchanged.
            _timer.Tick += (s, e) =>
            {
                var vm = this.DataContext as LockReadViewModel2;
                if (vm != null)
                {
                    this.UpdateClockTime(vm.ClockTimeDiff);
                }
            };
            // With a one-second interval, the shown time can lag by up to a second.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Start();
            // The timer ticks only while the view is shown, so a closed dialog is not kept alive.
            this.Loaded += (s, e) => _timer.Start();
            this.Unloaded += (s, e) => _timer.Stop();
        }

        void UpdateClockTime(TimeSpan? ts)
        {
            // Example: a ClockTimeDiff of 5 minutes shows the local time 5 minutes ago, formatted
            // by DateTime.ToString for the current culture.
            this.clockTimeTextBox.Text = ts.HasValue ? (DateTime.Now - ts.Value).ToString() : "-";
        }
    }

    /// <summary>
    /// Dialog model for picking a target from Items and the nodes to move from Nodes. Move ends the
    /// dialog with a true result.
    /// </summary>
    public sealed class MoveNodeViewModel : ViewModelBase
    {
        #region Private Fields

        readonly DialogWindowModel _dialogWindow;

        /// <summary>
        /// Starts at 0 and is never checked against the size of Items.
        /// </summary>
        int _selectedItemIndex = 0;
        DelegateCommand _moveCommand;
        readonly ObservableCollection<string> _items = new ObservableCollection<string>();
        readonly ObservableCollection<MoveNodeItem> _nodes = new ObservableCollection<MoveNodeItem>();
        bool _isItemsEnabled = true;

        #endregion Private Fields

        public MoveNodeViewModel(DialogWindowModel dialogWindow)
        {
            if (dialogWindow == null)
            {
                throw new ArgumentNullException("dialogWindow");
            }

            _dialogWindow = dialogWindow;
            _dialogWindow.View = this;
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(),
                Utilities.GetAssemblyVersion(), Properties.Resources.MoveNode);
            _dialogWindow.Height = 220;
            _dialogWindow.Width = 365;
        }

        #region Public Properties

        public bool IsItemsEnabled
        {
            get
            {
                return _isItemsEnabled;
            }
            set
            {
                if (_isItemsEnabled != value)
                {
                    _isItemsEnabled = value;
                    OnPropertyChanged("IsItemsEnabled");
                }
            }
        }

        public int SelectedItemIndex
        {
            get
            {
                return _selectedItemIndex;
            }
            set
            {
                if (_selectedItemIndex != value)
                {
                    _selectedItemIndex = value;
                    OnPropertyChanged("SelectedItemIndex");
                }
            }
        }

        public ObservableCollection<string> Items
        {
            get
            {
                return _items;
            }
        }

        public ObservableCollection<MoveNodeItem> Nodes
        {
            get
            {
                return _nodes;
            }
        }

        public DelegateCommand MoveCommand
        {
            get
            {
                if (_moveCommand == null)
                {
                    _moveCommand = new DelegateCommand(OnMoveCommandExecuted, OnMoveCommandCanExecute);
                }

                return _moveCommand;
            }
        }

        #endregion Public Properties

        /// <summary>
        /// Nodes changing IsSelected are not observed here. Callers must call this after changing
        /// selections or the collections, so the Move button's enabled state is re-queried.
        /// </summary>
        internal void RefreshCommands()
        {
            this.MoveCommand.RaiseCanExecuteChanged();
        }

        #region Private Methods

        // MoveCommand

        bool OnMoveCommandCanExecute(object parameter)
        {
            // Move needs at least one item, at least one node, and at least one selected node.
            // Example: 2 items and 3 nodes with none selected gives false.
            if (_items.Count > 0 && _nodes.Count > 0)
            {
                return _nodes.Count(x => x.IsSelected) > 0;
            }

            return false;
        }

        void OnMoveCommandExecuted(object parameter)
        {
            _dialogWindow.DialogResult = true;
        }

        #endregion Private Methods
    }

    /// <summary>
    /// Keeps a reference to the main window model and rejects null.
    /// </summary>
    public sealed class LocksViewModel2 : ViewModelBase
    {
        private readonly MainWindowModel _mainWindow;

        public LocksViewModel2(MainWindowModel mainWindow)
        {
            if (mainWindow == null)
            {
                throw new ArgumentNullException("mainWindow");
            }

            _mainWindow = mainWindow;
        }
    }
}
