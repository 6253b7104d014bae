/*
 * Code-behind of the locks view; it only loads its XAML layout.
 */
namespace SmartIntego
{
    public partial class LocksView
    {
        public LocksView()
        {
            InitializeComponent();
        }
    }
}
