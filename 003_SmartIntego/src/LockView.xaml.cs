/*
 * Code-behind of the lock view; it only loads its XAML layout.
 */
namespace SmartIntego
{
    public partial class LockView
    {
        public LockView()
        {
            InitializeComponent();
        }
    }
}
