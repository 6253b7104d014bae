/*
 * Code-behind of the second lock view; it only loads its XAML layout.
 */
namespace SmartIntego
{
    public partial class LockView2
    {
        public LockView2()
        {
            InitializeComponent();
        }
    }
}
