/*
 * Binds the Configuration page to an AreaConfig2. The export ID and times are read straight from
 * it, with the times converted to local time for display, while Operator and Description write
 * into it. A real change bolds the tree node, flags the main window modified and notifies the
 * view.
 */
using System;

namespace VelviRio
{
    /// <summary>
    /// Page of the Configuration node: shows the export data of the project and edits its operator
    /// and description.
    /// </summary>
    public sealed class ConfigViewModel : ViewModelBase
    {
        private readonly MainWindowModel _mainWindow;
        private readonly TreeNodeViewModel _treeNodeView;
        private AreaConfig2 _target;

        public ConfigViewModel(MainWindowModel mainWindow, TreeNodeViewModel treeNodeView)
        {
            if (mainWindow == null)
                throw new ArgumentNullException("mainWindow");
            if (treeNodeView == null)
                throw new ArgumentNullException("treeNodeView");
            _mainWindow = mainWindow;
            _treeNodeView = treeNodeView;
        }

        /// <summary>
        /// Setting it again, as a save does, refreshes every shown value.
        /// </summary>
        public AreaConfig2 Target
        {
            get { return _target; }
            set
            {
                _target = value;
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// These read-only getters dereference _target, so they must only be read once Target is
        /// set.
        /// </summary>
        public int ExportId => _target.ExportId;

        /// <summary>
        /// ToLocalTime converts on each read; a value whose Kind is already Local is returned
        /// unchanged.
        /// </summary>
        public DateTime ExportTime => _target.ExportTime.ToLocalTime();

        public DateTime ExpiryTime => _target.ExpiryTime.ToLocalTime();

        public string Operator
        {
            get { return _target.Operator; }
            set
            {
                // Equal text is ignored, so retyping the same operator does not mark the project
                // modified.
                if (_target.Operator != value)
                {
                    _target.Operator = value;
                    SetModified("Operator");
                }
            }
        }

        public string Description
        {
            get { return _target.Description; }
            set
            {
                if (_target.Description != value)
                {
                    _target.Description = value;
                    SetModified("Description");
                }
            }
        }

        private void SetModified(string propertyName)
        {
            _treeNodeView.IsTextBold = true;
            _mainWindow.View.SetAndRefreshModified();
            OnPropertyChanged(propertyName);
        }
    }
}
