/*
 * Dialog that edits a domain, user name and password. Each property setter also writes its value
 * into its control, so the properties can only be set after the constructor has run
 * InitializeComponent. OK copies the control contents back through those setters.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
    public partial class WinUserCredential : Window
    {
        private string mDomain;
        public string Domain
        {
            get { return mDomain; }
            set { 
                mDomain = value;
                tbDomain.Text = value;
            }
        }
        private string mUserName;
        public string UserName
        {
            get { return mUserName; }
            set { 
                mUserName = value;
                txtUserName.Text = value;
            }
        }
        private string mPassword;
        public string Password
        {
            get { return mPassword; }
            set { 
                mPassword = value;
                txtPassword.Password = value;
            }
        }
        public WinUserCredential()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Routing the values through the setters also writes the same text back into the controls,
        /// which is harmless.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Domain = tbDomain.Text;
            UserName = txtUserName.Text;
            Password = txtPassword.Password;
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// No DialogResult is set here, so ShowDialog returns false and the properties keep the
        /// values the caller assigned.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus starts on the user name box.
            txtUserName.Focus();
        }
    }
}
