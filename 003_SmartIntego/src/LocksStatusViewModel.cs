/*
 * View model for a lock status dialog. The constructor attaches it to the given window model as
 * its View, then sets the title and size. It exposes a change-notifying status label and a fixed
 * collection of per-lock status rows.
 */
using System;
using System.Collections.ObjectModel;

namespace SmartIntego
{
    public sealed class LocksStatusViewModel : ViewModelBase
    {
        private readonly DialogWindowModel _dialogWindow;
        /// <summary>
        /// Holds the label text and is set only through StatusLabel, so the constructor's
        /// assignment also raises a change notification.
        /// </summary>
        private string _statusLabel;
        /// <summary>
        /// Created once and never replaced, so bindings stay attached; callers add and remove rows
        /// on this instance.
        /// </summary>
        private readonly ObservableCollection<LockStatusViewModel> _items = new ObservableCollection<LockStatusViewModel>();

        public LocksStatusViewModel(DialogWindowModel dialogWindow, string statusLabel)
        {
            if (dialogWindow == null)
            {
                throw new ArgumentNullException("dialogWindow");
            }
            if (statusLabel == null)
            {
                throw new ArgumentNullException("statusLabel");
            }
            _dialogWindow = dialogWindow;
            // From here the dialog shows this view model.
            _dialogWindow.View = this;
            // The title combines the status caption, the assembly title and a "V" prefix before
            // the version.
            _dialogWindow.Title = string.Format(@"{2} - {0} V{1}", Utilities.GetAssemblyTitle(), Utilities.GetAssemblyVersion(), Properties.Resources.Status);
            _dialogWindow.Height = 350;
            _dialogWindow.Width = 500;
            StatusLabel = statusLabel;
        }

        public string StatusLabel
        {
            get
            {
                return _statusLabel;
            }
            set
            {
                // Notifies only on a real change; setting the same text again raises nothing.
                if (_statusLabel != value)
                {
                    _statusLabel = value;
                    OnPropertyChanged("StatusLabel");
                }
            }
        }

        public ObservableCollection<LockStatusViewModel> Items
        {
            get
            {
                return _items;
            }
        }
    }
}
