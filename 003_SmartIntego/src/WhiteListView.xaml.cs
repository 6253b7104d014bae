/*
 * Hands the list control to a WhiteListViewModel data context and reports every selection change
 * to it as the selected string items.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SmartIntego
{
    /// <summary>
    /// Interaction logic for WhiteListView.xaml
    /// </summary>
    public partial class WhiteListView : UserControl
    {
        public WhiteListView()
        {
            InitializeComponent();

            // The control is handed over on each DataContext change, so a replacement view model
            // gets it too; a context of any other type is ignored.
            DataContextChanged += (sender, args) =>
            {
                var dataContext = DataContext as WhiteListViewModel;
                if (dataContext != null)
                {
                    dataContext.ListView = listView;
                }
            };

            listView.SelectionChanged += (sender, args) =>
            {
                var dataContext = DataContext as WhiteListViewModel;
                if (dataContext != null)
                {
                    // OfType skips non-string items and is deferred, so SelectedItems is read only
                    // when the view model enumerates it.
                    dataContext.OnUidsSelected(listView.SelectedItems.OfType<string>());
                }
            };
        }
    }
}
