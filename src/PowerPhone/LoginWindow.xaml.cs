using Microsoft.Xrm.Tooling.CrmConnectControl;
using System;
using System.Windows;

namespace PowerPhone
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml: signs in to the CRM
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when the sign-in ended, whether or not it succeeded
        /// </summary>
        public event EventHandler ConnectionToCrmCompleted;

        /// <summary>
        /// The sign-in's connection manager; its CrmSvc is ready only after a successful sign-in
        /// </summary>
        public CrmConnectionManager CrmConnectionMgr { get; private set; }

        private void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            CrmConnectionMgr = new CrmConnectionManager();
            CrmConnectionMgr.ConnectToServer(txtUrl.Text, txtUserName.Text, pwbPassword.Password);
            if (ConnectionToCrmCompleted != null)
            {
                ConnectionToCrmCompleted(this, EventArgs.Empty);
            }
        }
    }
}
