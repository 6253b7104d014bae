/*
 * Code-behind for the lock view; builds its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelviRio
{
    public partial class LockView : UserControl
    {
        public LockView()
        {
            InitializeComponent();
        }
    }
}
