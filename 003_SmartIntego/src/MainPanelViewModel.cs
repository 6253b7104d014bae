/*
 * Exposes two bindable message/view pairs and switches which of two groups of UI elements is
 * visible, based on the selected workflow. Each setter raises PropertyChanged only when the value
 * actually changes. The view supplies the element groups through OnSetUIElements, and both that
 * method and SelectWorkflow reapply visibility, so they can be called in either order.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartIntego
{
    public sealed class MainPanelViewModel : ViewModelBase
    {
        private readonly MainWindowModel _mainWindow;
        private string _messageText;
        private ViewModelBase _view;
        private string _messageText2;
        private ViewModelBase _view2;

        /// <summary>
        /// These stay null until OnSetUIElements is called, and UpdateUIElements skips a null
        /// group.
        /// </summary>
        private UIElement[] _onlineElements;
        private UIElement[] _offlineElements;

        /// <summary>
        /// Zero or a negative value means the online elements; any positive value means the offline
        /// elements.
        /// </summary>
        private int _selectedWorkflow;

        public MainPanelViewModel(MainWindowModel mainWindow)
        {
            _mainWindow = mainWindow ?? throw new System.ArgumentNullException("mainWindow");
        }

        public string MessageText
        {
            get { return _messageText; }
            set
            {
                // Strings compare by value, so assigning an equal string raises no notification.
                if (_messageText != value)
                {
                    _messageText = value;
                    OnPropertyChanged("MessageText");
                }
            }
        }

        public ViewModelBase View
        {
            get { return _view; }
            set
            {
                if (_view != value)
                {
                    _view = value;
                    OnPropertyChanged("View");
                }
            }
        }

        public string MessageText2
        {
            get { return _messageText2; }
            set
            {
                if (_messageText2 != value)
                {
                    _messageText2 = value;
                    OnPropertyChanged("MessageText2");
                }
            }
        }

        public ViewModelBase View2
        {
            get { return _view2; }
            set
            {
                if (_view2 != value)
                {
                    _view2 = value;
                    OnPropertyChanged("View2");    
                }
            }
        }

        internal void OnSetUIElements(UIElement[] onlineElements, UIElement[] offlineElements)
        {
            _onlineElements = onlineElements;
            _offlineElements = offlineElements;

            UpdateUIElements();
        }

        private void UpdateUIElements()
        {
            if (_onlineElements != null)
            {
                // The two groups are complementary: SelectWorkflow(1) collapses the online group
                // and shows the offline group, and SelectWorkflow(0) does the reverse.
                _onlineElements.ForEach(x => x.Visibility = _selectedWorkflow <= 0 ? Visibility.Visible : Visibility.Collapsed);
            }
            if (_offlineElements != null)
            {
                _offlineElements.ForEach(x => x.Visibility = _selectedWorkflow > 0 ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public void SelectWorkflow(int value)
        {
            _selectedWorkflow = value;
            UpdateUIElements();
        }
    }
}
