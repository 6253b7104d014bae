/*
 * Code-behind for the options view. It passes each new tree selection to
 * OptionsViewModel.OnItemSelected. The call is skipped when the DataContext is not an
 * OptionsViewModel, or when the new item is not a TreeNodeViewModel, for example null after the
 * selection is cleared.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartIntego
{
    public partial class OptionsView : UserControl
    {
        public OptionsView()
        {
            InitializeComponent();

            // Register SelectedItemChanged event handler
            treeView.SelectedItemChanged += (sender, args) =>
            {
                // Cast DateContext to OptionsViewModel
                OptionsViewModel vm = DataContext as OptionsViewModel;
                if (vm != null)
                {
                    // Cast/act to explicit TreeNodeViewModel
                    TreeNodeViewModel selectedTreeItem = args.NewValue as TreeNodeViewModel;
                    if (selectedTreeItem != null)
                        vm.OnItemSelected(selectedTreeItem);
                }
            };
        }
    }
}
