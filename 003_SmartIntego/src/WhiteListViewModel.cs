using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace SmartIntego
{
    /// <summary>
    /// The white list page: the UIDs of the project's white list as hex strings, read (added) one
    /// by one and removed by selection. Every change marks the white list and the project
    /// modified.
    /// </summary>
    public sealed class WhiteListViewModel : ViewModelBase
    {
        /// <summary>
        /// WhiteList.Count is 0 or from 6 to 240 (ProjectContent).
        /// </summary>
        private const int MaxEntries = 240;

        private readonly MainWindowModel _mainWindow;
        private readonly ObservableCollection<string> _uids = new ObservableCollection<string>();
        private readonly List<string> _selectedUids = new List<string>();
        private TreeNodeViewModel _currentNodeView;
        private DelegateCommand _readWhiteListCommand;
        private DelegateCommand _removeUidsCommand;

        public WhiteListViewModel(MainWindowModel mainWindow)
        {
            if (mainWindow == null) throw new ArgumentNullException(nameof(mainWindow));

            _mainWindow = mainWindow;
        }

        public ObservableCollection<string> Uids
        {
            get { return _uids; }
        }

        /// <summary>
        /// The view's ListView, set by the view; held as object so this model loads without WPF.
        /// </summary>
        public object ListView { get; set; }

        /// <summary>
        /// Loads the UIDs of the open project; null empties the page.
        /// </summary>
        public TreeNodeViewModel CurrentNodeView
        {
            get { return _currentNodeView; }
            set
            {
                _currentNodeView = value;
                _uids.Clear();
                _selectedUids.Clear();

                if (value != null && _mainWindow.View.Project != null)
                {
                    _mainWindow.View.Project.Content.WhiteList.ForEach(x => _uids.Add(Utilities.ConvertToHexString(x)));
                }

                RefreshCommands();
            }
        }

        public DelegateCommand ReadWhiteListCommand
        {
            get
            {
                return _readWhiteListCommand ?? (_readWhiteListCommand = new DelegateCommand(OnReadWhiteListCommandExecuted, x => _currentNodeView != null));
            }
        }

        public DelegateCommand RemoveUidsCommand
        {
            get
            {
                return _removeUidsCommand ?? (_removeUidsCommand = new DelegateCommand(OnRemoveUidsCommandExecuted, x => _selectedUids.Count > 0));
            }
        }

        public void OnUidsSelected(IEnumerable<string> uids)
        {
            _selectedUids.Clear();
            _selectedUids.AddRange(uids);
            RefreshCommands();
        }

        private void RefreshCommands()
        {
            ReadWhiteListCommand.RaiseCanExecuteChanged();
            RemoveUidsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The UID is typed or read into the dialog as hex; an empty one adds nothing.
        /// </summary>
        private void OnReadWhiteListCommandExecuted(object parameter)
        {
            DialogWindowModel dialogWindow = new DialogWindowModel();
            WhiteListReadViewModel view = new WhiteListReadViewModel(dialogWindow);
            if (dialogWindow.Show() != true || string.IsNullOrEmpty(view.Uid)) return;

            string error;
            try
            {
                error = AddUid(view.Uid);
            }
            catch (Exception ex)
            {
                error = Utilities.FormatErrorMessage(ex);
            }

            if (error != null)
            {
                Logger.Log.Write(Verbosity.Warning, error);
                DialogWindowModel messageWindow = new DialogWindowModel();
                new MessageViewModel(messageWindow) { MessageType = MessageType.Warning, Message = error };
                messageWindow.Show();
            }
            else
            {
                ScrollIntoView(_uids.Last());
            }
        }

        /// <summary>
        /// Adds the hex UID to the white list unless the list is full or holds it already; returns
        /// the message for those cases, null once added. Invalid hex throws.
        /// </summary>
        internal string AddUid(string uid)
        {
            List<byte[]> whiteList = _mainWindow.View.Project.Content.WhiteList;
            if (whiteList.Count >= MaxEntries) return Properties.Resources.MaxEntriesToWhiteList;

            byte[] value = Utilities.ConvertFromHexString(uid);
            if (whiteList.Any(x => x.SequenceEqual(value))) return Properties.Resources.TheUidIsAllreadyInTheList;

            whiteList.Add(value);
            _uids.Add(Utilities.ConvertToHexString(value));
            SetModified();
            return null;
        }

        private void ScrollIntoView(string uid)
        {
            System.Windows.Controls.ListView listView = ListView as System.Windows.Controls.ListView;
            if (listView != null) listView.ScrollIntoView(uid);
        }

        private void OnRemoveUidsCommandExecuted(object parameter)
        {
            MessageWindowModel messageWindow = new MessageWindowModel
            {
                Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.TempWhiteList),
                Message = Properties.Resources.WouldYouLikeToRemove,
                MessageBoxButton = MessageBoxButton.YesNo,
                MessageBoxImage = MessageBoxImage.Question,
                MessageBoxResult = MessageBoxResult.Yes
            };

            if (messageWindow.Show() == true) RemoveUids(_selectedUids.ToList());
        }

        /// <summary>
        /// Removes the hex UIDs from the page and the white list.
        /// </summary>
        internal void RemoveUids(IEnumerable<string> uids)
        {
            List<byte[]> whiteList = _mainWindow.View.Project.Content.WhiteList;
            foreach (string uid in uids)
            {
                whiteList.RemoveAll(x => Utilities.ConvertToHexString(x) == uid);
                _uids.Remove(uid);
            }

            SetModified();
        }

        private void SetModified()
        {
            Logger.Log.Write(Verbosity.Info, "White list is modified. Count={0}", _mainWindow.View.Project.Content.WhiteList.Count);
            _mainWindow.View.Project.Content.WhiteListIsModified = true;
            _mainWindow.View.Project.Content.IsModified = true;
            _mainWindow.View.Project.IsModified = true;
            _currentNodeView.IsTextBold = true;
            _mainWindow.View.RefreshCommands();
        }
    }
}
