using System.Windows;
using System.Windows.Controls;

namespace TelveTec
{
	/// <summary>
	/// Interaction logic for FidoDeviceSelectionUserControl.xaml
	/// </summary>
	public partial class FidoDeviceSelectionUserControl : UserControl
	{
		/// <summary>
		/// Bare control: its XAML holds only an empty Grid.
		/// </summary>
		public FidoDeviceSelectionUserControl()
		{
			InitializeComponent();
		}
	}
}
