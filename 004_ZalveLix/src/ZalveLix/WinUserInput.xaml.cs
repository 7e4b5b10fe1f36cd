/*
 * Simple prompt with a label and a text box; callers set Name and Value after construction, show
 * it as a dialog and read Value once DialogResult is true.
 */
using System.Windows;

namespace ZalveLix
{
    /// <summary>
    /// Interaction logic for WinUserInput.xaml
    /// </summary>
    public partial class WinUserInput : Window
    {
        private string mName;
        private string mValue;

        public string Name
        {
            get { return mName; }
            // The setters write straight into the controls, so they only work after
            // InitializeComponent has run.
            set 
            { 
                mName = value;
                lblName.Content = mName;
            }
        }

        public string Value
        {
            get { return mValue; }
            set 
            { 
                mValue = value;
                txtValue.Text = mValue;
            }
        }

        public WinUserInput()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Value takes the typed text only here; Cancel keeps whatever value the caller last
            // set.
            mValue = txtValue.Text;
            DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
