/*
 * Code-behind of the read-lock view; it only loads its XAML layout.
 */
namespace SmartIntego
{
    public partial class LockReadView
    {
        public LockReadView()
        {
            InitializeComponent();
        }
    }
}
