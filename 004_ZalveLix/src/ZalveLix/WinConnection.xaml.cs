/*
 * Shows a 0 to 100 progress bar that callers step by one on each UpdateProgress call. Once full it
 * wraps back to zero, and closing the window fills it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
	/// <summary>
	/// Interaction logic for WinConnection.xaml
	/// </summary>
	public partial class WinConnection : Window
	{
		public WinConnection()
		{
			this.InitializeComponent();

			// Insert code required on object creation below this point.
			this.pbConnecting.Minimum = 0;
			this.pbConnecting.Maximum = 100;
		}
        
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            pbConnecting.Value = pbConnecting.Maximum;
        }

        public void UpdateProgress()
        {
            // At 100 the next call resets to 0 instead of stepping, so repeated calls cycle 0, 1,
            // …, 100, 0.
            if (this.pbConnecting.Value >= this.pbConnecting.Maximum){
                this.pbConnecting.Value = pbConnecting.Minimum;
                return;
            }
            this.pbConnecting.Value++;
        }
	}
}
