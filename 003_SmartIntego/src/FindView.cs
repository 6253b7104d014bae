/*
 * Hosts the find view and moves keyboard focus into findNodeTextBox as soon as the control is
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartIntego
{
	/// <summary>
	/// Interaktionslogik für FindView.xaml
	/// </summary>
	public partial class FindView : UserControl
	{
		public FindView()
		{
			InitializeComponent();

			this.Loaded += (sender, args) => this.findNodeTextBox.Focus();
		}
	}
}
