/*
 * Code-behind for the main view that wires tree selection to the view model and adds a hidden
 * shortcut on the Options menu item. Selection changes reach MainViewModel only through the
 * DataContext at event time. When the mouse leaves the Options item, the shift key held decides
 * the action: right shift opens the log file's folder, left shift raises the logging level to
 * Trace.
 */
namespace VelviRio
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();

            // The chained assignment gives the tree and the main grid the same brush.
            treeView.Background = mainPanelGrid.Background = Brushes.Gainsboro;

            // Items that are not TreeNodeViewModel, or a DataContext of another type, are ignored
            // silently.
            treeView.SelectedItemChanged += (sender, args) =>
            {
                var viewModel = DataContext as MainViewModel;
                if (viewModel != null)
                {
                    var treeNodeViewModel = args.NewValue as TreeNodeViewModel;
                    if (treeNodeViewModel != null)
                    {
                        viewModel.OnItemSelected(treeNodeViewModel);
                    }
                }
            };

            optionsMenuItem.MouseLeave += (sender, args) =>
            {
                // Right shift is tested first, so with both shift keys down only the log folder
                // opens.
                if (Keyboard.IsKeyDown(Key.RightShift))
                {
                    try
                    {
                        Logger.Log.Write(Verbosity.Info, "Right shift key pressed: open log directory");
                        // Passing a directory path to Process.Start opens it in the shell; the
                        // folder comes from the log file's full name.
                        System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(Logger.Log.FileName));
                    }
                    catch(Exception ex)
                    {
                        // Any failure is logged and shown to the user in an error message dialog
                        // instead of propagating out of the event handler.
                        string message = Utilities.FormatErrorMessage(ex);
                        Logger.Log.Write(Verbosity.Error, message);

                        DialogWindowModel dialogWindow = new DialogWindowModel();
                        MessageViewModel messageViewModel = new MessageViewModel(dialogWindow);

                        messageViewModel.MessageType = MessageType.Error;
                        messageViewModel.Message = message;

                        dialogWindow.Show();

                        Logger.Log.Write(Verbosity.Info, "Close error window");
                    }
                }
                else if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    Logger.Log.Write(Verbosity.Info, "Left shift key pressed: set extended options");
                    // Changes the setting in memory only; nothing here calls Save.
                    Properties.Settings.Default.LogLevel = (int)Verbosity.Trace;
                }
            };
        }
    }
}
