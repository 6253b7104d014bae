/*
 * Code-behind of the message view; its constructor builds the XAML-defined elements.
 */
namespace VelviRio
{
    public partial class MessageView
    {
        public MessageView()
        {
            InitializeComponent();
        }
    }
}
