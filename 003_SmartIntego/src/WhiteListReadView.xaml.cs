/*
 * Code-behind of the white list read view; it only loads its XAML.
 */
namespace SmartIntego
{
    public partial class WhiteListReadView
    {
        public WhiteListReadView()
        {
            InitializeComponent();
        }
    }
}
