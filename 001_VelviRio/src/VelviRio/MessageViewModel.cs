/*
 * Backs a message dialog in which choosing a MessageType picks a matching image and localized
 * title. Setting MessageType calls OnSetMessageType, which sets ImageUri and MessageTitle; the
 * MessageTitle setter then rewrites the dialog window's caption together with the assembly title
 * and version. One assignment therefore updates the image, the body title and the window caption.
 * CloseCommand ends the dialog by setting a false dialog result.
 */
using VelviRio.Properties;
using System;

namespace VelviRio
{
    public sealed class MessageViewModel : ViewModelBase
    {
        #region Private Fields

        private readonly DialogWindowModel _dialogWindow;

        private MessageType _messageType;
        private string _imageUri;
        private string _messageTitle;
        private string _message;

        // Commands
        private DelegateCommand _closeCommand;

        #endregion

        #region Public Constructors

        public MessageViewModel(DialogWindowModel dialogWindow)
        {
            if (dialogWindow == null) throw new ArgumentNullException("dialogWindow");

            _dialogWindow = dialogWindow;
            // Registering as the dialog's View lets the host window display this model; the
            // caption stays unset until MessageType or MessageTitle is assigned.
            _dialogWindow.View = this;

            _dialogWindow.Height = 335;
            _dialogWindow.Width = 450;

        }

        #endregion

        #region Public Properties

        public MessageType MessageType
        {
            get { return _messageType; }
            set
            {
                // Assigning the value already held does nothing. This includes the enum's default
                // before any assignment, in which case ImageUri and MessageTitle stay null.
                if (_messageType != value)
                {
                    _messageType = value;
                    // Runs before the MessageType notification, so listeners already see the new
                    // image and title when that notification arrives.
                    OnSetMessageType(value);
                    OnPropertyChanged("MessageType");
                }
            }
        }

        public string ImageUri
        {
            get { return _imageUri; }
            set
            {
                if (_imageUri != value)
                {
                    _imageUri = value;
                    OnPropertyChanged("ImageUri");
                }
            }
        }

        public string MessageTitle
        {
            get { return _messageTitle; }
            set
            {
                if (_messageTitle != value)
                {
                    _messageTitle = value;
                    // A title set directly replaces the one chosen by MessageType until
                    // MessageType changes again.
                    OnSetMessageTitle(value);
                    OnPropertyChanged("MessageTitle");
                }
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        #endregion

        #region Commands

        public DelegateCommand CloseCommand
        {
            get
            {
                // Created on first access and then reused, so every binding gets the same command
                // instance.
                if (_closeCommand == null)
                {
                    _closeCommand = new DelegateCommand(OnCloseCommandExecuted);
                }

                return _closeCommand;
            }
        }

        #endregion

        #region Actions

        private void OnSetMessageType(MessageType value)
        {
            string imageUri = null;
            string messageTitle = null;

            switch (value)
            {
                case MessageType.Error:
                    // Pack URIs refer to images compiled as resources into the VelviRio assembly.
                    imageUri = "pack://application:,,,/VelviRio;component/Resources/Images/ErrorLarge.png";
                    messageTitle = Resources.Error;
                    break;
                case MessageType.Warning:
                    imageUri = "pack://application:,,,/VelviRio;component/Resources/Images/WarningLarge.png";
                    messageTitle = Resources.Warning;
                    break;
                case MessageType.Info:
                    imageUri = "pack://application:,,,/VelviRio;component/Resources/Images/InfoLarge.png";
                    messageTitle = Resources.Info;
                    break;
                case MessageType.Question:
                    imageUri = "pack://application:,,,/VelviRio;component/Resources/Images/QuestionLarge.png";
                    messageTitle = Resources.Question;
                    break;
            }

            // A value not listed in the switch leaves both locals null, which clears any earlier
            // image and title.
            ImageUri = imageUri;
            MessageTitle = messageTitle;
        }

        private void OnSetMessageTitle(string value)
        {
            // string.Format renders a null title as empty text, so a null value gives " - Rio
            // V1.2" for assembly title Rio and version 1.2.
            _dialogWindow.Title =
                string.Format("{2} - {0} V{1}",
                    Utilities.GetAssemblyTitle(),
                    Utilities.GetAssemblyVersion(),
                    value);
        }

        private void OnCloseCommandExecuted(object parameter)
        {
            // The command parameter is ignored; false is passed through the window model to the
            // dialog window proxy.
            _dialogWindow.DialogResult = false;
        }

        #endregion
    }
}
