/*
 * Code-behind of the door monitoring view; it only loads its XAML layout.
 */
namespace SmartIntego
{
    public partial class LockDoorMonitoringView
    {
        public LockDoorMonitoringView()
        {
            InitializeComponent();
        }
    }
}
