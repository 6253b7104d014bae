/*
 * Code-behind of the configuration page; its constructor builds the XAML-defined elements.
 */
namespace VelviRio
{
    public partial class ConfigView
    {
        public ConfigView()
        {
            InitializeComponent();
        }
    }
}
