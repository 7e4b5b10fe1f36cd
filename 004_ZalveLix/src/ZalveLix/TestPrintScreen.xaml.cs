using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
	/// <summary>
	/// Interaction logic for TestPrintScreen.xaml
	/// </summary>
	public partial class TestPrintScreen : Window
	{

		/// <summary>
		/// The message is shown in a read-only borderless text box so the text still wraps.
		/// </summary>
		public TestPrintScreen(string text)
		{
			InitializeComponent();
			textBlock1.Text = text;
		}


	}
}
