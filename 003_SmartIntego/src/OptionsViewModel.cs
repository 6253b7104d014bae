/*
 * Builds the options dialog. It titles and sizes the dialog, adds a General node to the tree and,
 * only when the main window has an open project, a Project node, then selects the first node. Both
 * pages report edits through a callback that re-evaluates OK. OK commits the general page, then
 * the project page when that page can commit, and marks the dialog successful unless the project
 * commit returns false.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SmartIntego
{
    /// <summary>
    /// The options dialog: a tree of the general options and, with an open project, the project
    /// options; OK commits both.
    /// </summary>
    public sealed class OptionsViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;
        private readonly ObservableCollection<TreeNodeViewModel> _items = new ObservableCollection<TreeNodeViewModel>();
        private ViewModelBase _view;
        private DelegateCommand _okCommand;

        public OptionsViewModel(DialogWindowModel dialogWindow, MainWindowModel mainWindow)
        {
            // The dialog model must be present, because the view and the dialog properties are set
            // on it right away.
            _dialogWindow = dialogWindow ?? throw new ArgumentNullException(nameof(dialogWindow));
            if (mainWindow == null) throw new ArgumentNullException(nameof(mainWindow));

            _dialogWindow.View = this;
            // The placeholders are out of order, so the title reads "<Options> - <title>
            // V<version>".
            _dialogWindow.Title = string.Format("{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Options);
            _dialogWindow.Height = 600;
            _dialogWindow.Width = 700;

            // The lambda reaches OkCommand lazily, so each edit on the page re-queries
            // OnOkCommandCanExecute.
            GeneralOptionsView = new GeneralOptionsViewModel(x => OkCommand.RaiseCanExecuteChanged());
            _items.Add(new TreeNodeViewModel { ImageUri = Names.OptionImageUri, Text = Properties.Resources.General, Tag = GeneralOptionsView });

            if (mainWindow.View.Project != null)
            {
                // Starts from the workflow stored in the user settings.
                ProjectOptionsView = new ProjectOptionsViewModel(mainWindow, mainWindow.View.Project, x => OkCommand.RaiseCanExecuteChanged())
                {
                    SelectedWorkflow = Properties.Settings.Default.SelectedWorkflow
                };
                _items.Add(new TreeNodeViewModel { ImageUri = Names.OptionImageUri, Text = Properties.Resources.Project, Tag = ProjectOptionsView });
            }

            // There is always a first node, because the General node is added unconditionally.
            _items.First().IsSelected = true;
        }

        public ObservableCollection<TreeNodeViewModel> Items => _items;

        /// <summary>
        /// The options page of the selected tree node.
        /// </summary>
        public ViewModelBase View
        {
            get { return _view; }
            private set
            {
                if (!ReferenceEquals(_view, value))
                {
                    _view = value;
                    OnPropertyChanged(nameof(View));
                }
            }
        }

        public GeneralOptionsViewModel GeneralOptionsView { get; private set; }

        public ProjectOptionsViewModel ProjectOptionsView { get; private set; }

        /// <summary>
        /// True once Commit changed the project.
        /// </summary>
        public bool ProjectOptionsChanged { get; private set; }

        /// <summary>
        /// Created on first use, either from the binding or from a page callback.
        /// </summary>
        public DelegateCommand OkCommand => _okCommand ?? (_okCommand = new DelegateCommand(OnOkCommandExecuted, OnOkCommandCanExecute));

        public void OnItemSelected(TreeNodeViewModel value)
        {
            View = value.Tag as ViewModelBase;
        }

        private bool OnOkCommandCanExecute(object parameter)
        {
            // OK is enabled when either page can commit. The null checks cover a dialog opened
            // without a project.
            return (GeneralOptionsView != null && GeneralOptionsView.CanCommit())
                || (ProjectOptionsView != null && ProjectOptionsView.CanCommit());
        }

        /// <summary>
        /// A declined password prompt of the project options keeps the dialog open.
        /// </summary>
        private void OnOkCommandExecuted(object parameter)
        {
            // The general page commits first, so a declined project prompt leaves the general
            // options committed while the dialog stays open.
            GeneralOptionsView.Commit();

            if (ProjectOptionsView != null && ProjectOptionsView.CanCommit())
            {
                bool? result = ProjectOptionsView.Commit();
                // Commit returns three states. false means declined, so the method returns without
                // setting DialogResult. true means the project changed. null leaves
                // ProjectOptionsChanged false.
                if (result == false)
                {
                    return;
                }

                ProjectOptionsChanged = result == true;
            }

            _dialogWindow.DialogResult = true;
        }
    }
}
