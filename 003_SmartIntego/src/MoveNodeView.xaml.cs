/*
 * Code-behind that only builds the view's XAML-defined content when constructed.
 */
namespace SmartIntego
{
    public partial class MoveNodeView
    {
        public MoveNodeView()
        {
            InitializeComponent();
        }
    }
}
