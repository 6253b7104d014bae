/*
 * Code-behind of the locks status view; it only loads its XAML layout.
 */
namespace SmartIntego
{
    public partial class LocksStatusView
    {
        public LocksStatusView()
        {
            InitializeComponent();
        }
    }
}
