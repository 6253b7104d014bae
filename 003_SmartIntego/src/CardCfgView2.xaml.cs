/*
 * Code-behind for a control that edits card configuration parameters in a data grid. Pending row
 * edits or additions are committed when the grid's data context changes or keyboard focus enters
 * it from outside. Each cell editor copies its parameter view model's Value in when loaded and
 * writes every change back; text edits also show the view model's error for Value.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SmartIntego
{
    /// <summary>
    /// Interaction logic for CardCfgView2.xaml
    /// </summary>
    public partial class CardCfgView2 : UserControl
    {
        public CardCfgView2()
        {
            InitializeComponent();
            // A row still being edited or added is committed whenever the grid gets a new data
            // context.
            paramsDataGrid.DataContextChanged += (s, e) =>
            {
                CommitNewOrEdit(paramsDataGrid.Items);
            };
            paramsDataGrid.GotKeyboardFocus += (s, e) =>
            {
                // Focus that moves within the grid, such as to a cell's editor, commits nothing.
                if (!(e.OldFocus is System.Windows.Media.Visual oldFocus && paramsDataGrid.IsAncestorOf(oldFocus)))
                    CommitNewOrEdit(paramsDataGrid.Items);
            };
        }

        /// <summary>
        /// An edit in progress is committed first; a pending new item is committed only when no
        /// edit is open, and with neither nothing happens.
        /// </summary>
        private void CommitNewOrEdit(IEditableCollectionView collection)
        {
            if (collection.IsEditingItem)
            {
                collection.CommitEdit();
            }
            else if (collection.IsAddingNew)
            {
                collection.CommitNew();
            }
        }

        /// <summary>
        /// Shows one circle per character of Value, so a five-character value reads as five
        /// circles; a null Value leaves the text as it was.
        /// </summary>
        private void PasswordTextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                if (textBlock.DataContext is CardCfgParamViewModel paramVm)
                {
                    if (paramVm.Value != null)
                    {
                        var sb = new StringBuilder();
                        for (int i = 0; i < paramVm.Value.Length; i++)
                        {
                            sb.Append("\u25CF");
                        }
                        textBlock.Text = sb.ToString();
                    }
                }
            }
        }

        private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Focus goes to the box as soon as it loads, so typing starts in the editor.
                passwordBox.Focus();
                if (passwordBox.DataContext is CardCfgParamViewModel paramVm)
                {
                    passwordBox.Password = paramVm.Value;
                }
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                if (passwordBox.DataContext is CardCfgParamViewModel paramVm)
                {
                    // Every change is written straight back to Value.
                    paramVm.Value = passwordBox.Password;
                }
            }
        }

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (textBox.DataContext is CardCfgParamViewModel paramVm)
                {
                    // Setting Text here raises TextChanged, so the loaded value is validated at
                    // once.
                    textBox.Text = paramVm.Value;
                }
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (textBox.DataContext is CardCfgParamViewModel paramVm)
                {
                    paramVm.Value = textBox.Text;
                    // Without an ellipse by that name the value is still stored, but no error is
                    // shown.
                    if (textBox.FindName("textBoxErrorEllipse") is Ellipse ellipse)
                    {
                        // A non-empty message shows the ellipse and becomes the tooltip; null or
                        // empty hides it and clears the tooltip.
                        var error = paramVm["Value"];
                        if (!string.IsNullOrEmpty(error))
                        {
                            ellipse.Visibility = Visibility.Visible;
                            textBox.ToolTip = error;
                        }
                        else
                        {
                            ellipse.Visibility = Visibility.Collapsed;
                            textBox.ToolTip = null;
                        }
                    }
                }
            }
        }
    }
}
