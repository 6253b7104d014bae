/*
 * Code-behind of the area page; its constructor builds the XAML-defined elements.
 */
namespace VelviRio
{
    public partial class AreaView
    {
        public AreaView()
        {
            InitializeComponent();
        }
    }
}
