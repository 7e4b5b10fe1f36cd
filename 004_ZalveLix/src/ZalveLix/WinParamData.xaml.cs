/*
 * Dialog that shows one ParamData and lets the user overwrite its Value after a range check and a
 * confirmation; ParameterData must be set before the window loads, and DialogResult is true only
 * after a confirmed overwrite.
 */
using System.Windows;
using System;

namespace ZalveLix
{
	/// <summary>
    /// Interaction logic for WinParamData.xaml
	/// </summary>
	public partial class WinParamData : Window
	{
        public ParamData ParameterData { get; set; }

		public WinParamData()
		{
			this.InitializeComponent();
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.tbParamName.Text = ParameterData.DisplayName;
            this.tbMin.Text = ParameterData.Min;
            this.tbMax.Text = ParameterData.Max;
            this.tbUnit.Text = ParameterData.Unit;
            this.txtParamValue.Text = ParameterData.Value;
        }

        private void btnOverwrite_Click(object sender, RoutedEventArgs e)
        {
            ushort value;
            bool isNumber = UInt16.TryParse(txtParamValue.Text, out value);
            // Min and Max must be whole numbers from 0 to 65535, since Convert.ToUInt16 throws on
            // other text. Example: with Min 10 and Max 200, an input of 250 or -5 reaches the
            // warning.
            ushort minValue = Convert.ToUInt16(tbMin.Text);
            ushort maxValue = Convert.ToUInt16(tbMax.Text);

            if (isNumber && (value >= minValue) && (value <= maxValue))
            {
                if (MessageBox.Show("Are you sure you want to overwrite " +
                                    ParameterData.DisplayName + "?", "Question",
                                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The entered text is stored, not the parsed number, so an input such as " 50"
                    // is kept with its space.
                    ParameterData.Value = this.txtParamValue.Text;
                    this.DialogResult = true;
                    this.Close();
                }
            }
            else
            {
                MessageBox.Show("Value is out of min/max range.", "Warning");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
	}
}
