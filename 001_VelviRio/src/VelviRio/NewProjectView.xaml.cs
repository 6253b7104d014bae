/*
 * Code-behind of the new-project view; its constructor builds the XAML-defined elements.
 */
namespace VelviRio
{
    public partial class NewProjectView
    {
        public NewProjectView()
        {
            InitializeComponent();
        }
    }
}
