/*
 * Builds the general options view, then shows or collapses its log level and log directory
 * controls according to the CanEditLogLevel setting.
 */
using System.Windows;
using System.Windows.Controls;
using SmartIntego.Properties;

namespace SmartIntego
{
    public partial class GeneralOptionsView
    {
        public GeneralOptionsView()
        {
            InitializeComponent();

            logLevelTextBlock.Visibility =
                Settings.Default.CanEditLogLevel ?
                Visibility.Visible :
                Visibility.Collapsed;
            // Copying the text block's value keeps all three controls visible or collapsed
            // together.
            logLevelComboBox.Visibility = logLevelTextBlock.Visibility;
            logDirectoryButton.Visibility = logLevelTextBlock.Visibility;
        } // constructor
    } // class GeneralOptionsView
} // namespace SmartIntego
