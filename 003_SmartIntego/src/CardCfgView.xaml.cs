/*
 * Code-behind of the card configuration page; its constructor builds the XAML-defined elements.
 */
namespace SmartIntego
{
    public partial class CardCfgView
    {
        public CardCfgView()
        {
            InitializeComponent();
        }
    }
}
