/*
 * Lets the user choose logging options: the caller sets the flags before showing the window,
 * Window_Loaded copies the packet and format flags into the controls, and Apply reads them back.
 * The cbPacket Checked and Unchecked handlers keep the format radios and the tester-present box
 * enabled only while packet logging is on. Only a DialogResult of true means the packet and hex
 * flags were updated from the controls.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
    public partial class WinAppLogOption : Window
    {
        public bool AppLogInfo { get; set; }
        public bool AppLogWarning { get; set; }
        public bool AppLogError{ get; set; }
        public bool AppLogPacket { get; set; }
        public bool AppLogHexString { get; set; }
        public bool AppLogTesterPresent { get; set; }
        public WinAppLogOption()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With packet logging off, both format radios are cleared and disabled, so neither
            // format is shown as chosen.
            if(AppLogPacket == false)
            {
                rbHex.IsChecked = false;
                rbBinary.IsChecked = false;
                rbHex.IsEnabled = false;
                rbBinary.IsEnabled = false;
                cbTesterPresent.IsEnabled = false;
            }
            else
            {
                if (AppLogHexString == true)
                {
                    rbHex.IsChecked = true;
                }
                else
                {
                    rbBinary.IsChecked = true;
                }
                cbTesterPresent.IsEnabled = true;
            }
            // Pointing DataContext at the window itself lets XAML bindings resolve against the
            // properties declared above.
            this.DataContext = this;
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // The cast needs cbPacket to hold true or false; a null IsChecked would throw here.
            AppLogPacket = (bool)cbPacket.IsChecked;
            if (AppLogPacket == true)
            {
                if (rbHex.IsChecked == true)
                {
                    AppLogHexString = true;
                }
                else
                {
                    AppLogHexString = false;
                }

            }
            else
            {
                // The hex flag is forced false whenever packets are off, so it only has meaning
                // together with AppLogPacket.
                AppLogHexString = false;
            }
            // Cancel never sets DialogResult, so ShowDialog returns false there and the properties
            // keep the values the caller passed in.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void cbPacket_Checked(object sender, RoutedEventArgs e)
        {
            rbHex.IsEnabled = true;
            rbBinary.IsEnabled = true;
            cbTesterPresent.IsEnabled = true;
            // After an uncheck clears both radios, checking packets again defaults to hex, so one
            // format is always selected while the radios are enabled.
            if (rbHex.IsChecked == false && rbBinary.IsChecked == false)
            {
                rbHex.IsChecked = true;
            }
        }

        private void cbPacket_Unchecked(object sender, RoutedEventArgs e)
        {
            rbHex.IsChecked = false;
            rbBinary.IsChecked = false;
            rbHex.IsEnabled = false;
            rbBinary.IsEnabled = false;
            cbTesterPresent.IsEnabled = false;
        }
    }
}
