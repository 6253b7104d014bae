/*
 * Adapts the lock sector editor to the view model bound to it. When the DataContext is a
 * LockSectorViewModel2, the name box becomes read-only on the control background, and the group
 * grid and DLS controls are shown. For any other DataContext, including null, the name is editable
 * and those controls are collapsed.
 */
using System.Windows;
using System.Windows.Controls;
namespace SmartIntego
{
    /// <summary>A view component that creates and deletes lock sectors.</summary>
    public partial class LockSectorView : UserControl
    {
        /// <summary>Initializes a new instance of the <see cref="LockSectorView" /> class.</summary>
        public LockSectorView()
        {
            InitializeComponent();
            // The handler is attached to nameTextBox, which inherits its DataContext, but it tests
            // this control's own DataContext, so the layout is reapplied after each rebinding.
            nameTextBox.DataContextChanged += (sender, args) =>
            {
                    if (this.DataContext is LockSectorViewModel2)
                    {
                        nameTextBox.IsReadOnly = true;
                        nameTextBox.Background = SystemColors.ControlBrush;
                        groupsTextBlock.Visibility = Visibility.Visible;
                        groupsDataGrid.Visibility = Visibility.Visible;
                        dlsTextBlock.Visibility = Visibility.Visible;
                        dlsTextBox.Visibility = Visibility.Visible;
                        dlsStackPanel.Visibility = Visibility.Visible;                                    
                    }
                    else
                    {
                        nameTextBox.IsReadOnly = false;
                        nameTextBox.Background = SystemColors.WindowBrush;
                        groupsTextBlock.Visibility = Visibility.Collapsed;
                        groupsDataGrid.Visibility = Visibility.Collapsed;
                        dlsTextBlock.Visibility = Visibility.Collapsed;
                        dlsTextBox.Visibility = Visibility.Collapsed;
                        dlsStackPanel.Visibility = Visibility.Collapsed;
                    }
            };
        }
    }
}
