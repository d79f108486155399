/*
 * Collects a phone line and phone system choice, then opens a CRM connection. The constructor
 * builds a ConnectionViewModel from the supplied collections and binds it as the DataContext. On
 * Connect, a phone system differing from the saved config value is saved and the user is asked to
 * restart, with no login attempted. Otherwise a modal LoginWindow supplies the CRM service and web
 * endpoint to the view model, and a valid connection saves the settings and closes the dialog with
 * DialogResult true.
 */
using PowerPhone.Helper;
using PowerPhone.ViewModel;
using PowerPhoneCti;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace PowerPhone
{
    /// <summary>
    /// Interaction logic for ConnectionWindow.xaml
    /// </summary>
    public partial class ConnectionWindow : Window
    {
        private ConnectionViewModel _viewModel;
        /// <summary>
        /// Lets the caller read the connection state from the view model after the dialog closes.
        /// </summary>
        public ConnectionViewModel ViewModel
        {
            get { return _viewModel; }
        }

        public ConnectionWindow(ObservableCollection<Line> availableLines, ObservableCollection<PhoneSystem> phoneSystems)
        {
            InitializeComponent();
            _viewModel = new ConnectionViewModel(availableLines, phoneSystems);
            this.DataContext = _viewModel;
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SetFieldFocus();
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Prior to establishing the connection, ensure any change to the Phone
            // System option has been saved.
            var config = ConfigHelper.GetConfig();
            var phoneSystem = ConfigHelper.GetValue("PhoneSystem", config);
            // Returning here means a changed phone system never proceeds to login in the same run.
            if (cboPhoneSystem.Text != phoneSystem)
            {
                _viewModel.SaveSelectedPhoneSystem();
                _viewModel.ErrorMessage = "Please restart for changes to take effect.";
                return;
            }

            LoginWindow loginWindow = new LoginWindow();
            // The window is closed by this handler once its CRM connection completes, which ends
            // the blocking ShowDialog call below.
            loginWindow.ConnectionToCrmCompleted += LoginWindow_ConnectionToCrmCompleted;
            loginWindow.ShowDialog();

            // The && chain reads each later member only when the earlier ones are non-null and the
            // service is ready.
            if (loginWindow.CrmConnectionMgr != null && loginWindow.CrmConnectionMgr.CrmSvc != null &&
                    loginWindow.CrmConnectionMgr.CrmSvc.IsReady &&
                    loginWindow.CrmConnectionMgr.ConnectedOrgPublishedEndpoints[Microsoft.Xrm.Sdk.Discovery.EndpointType.WebApplication] != null)
            {
                _viewModel.CrmSvc = loginWindow.CrmConnectionMgr.CrmSvc;
                _viewModel.CrmUrl = loginWindow.CrmConnectionMgr.ConnectedOrgPublishedEndpoints[Microsoft.Xrm.Sdk.Discovery.EndpointType.WebApplication];

                _viewModel.Connect(true);
            }
            else
            {
                MessageBox.Show("Cannot connect; try again!", "Connection Status");
            }

            // Also checked after a failed login, when Connect was not called, so the dialog stays
            // open unless the view model already reports a valid connection.
            if (_viewModel.IsValidConnection)
            {
                // Save phone system and line choices in settings
                _viewModel.SaveSettings();

                DialogResult = true;
                Close();
            }
        }

        private void LoginWindow_ConnectionToCrmCompleted(object sender, EventArgs e)
        {
            if (sender is LoginWindow)
            {
                // Closes through the dispatcher so the close runs on the window's UI thread,
                // whichever thread raised the event.
                Dispatcher.Invoke(() =>
                {
                    ((LoginWindow)sender).Close();
                });
            }
        }

        private void txtUrl_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxSelectAll(sender as TextBox);
        }

        private void txtUserName_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBoxSelectAll(sender as TextBox);
        }

        private void TextBoxSelectAll(TextBox tb)
        {
            // The as casts in the GotFocus handlers yield null for other sender types.
            if (tb != null)
            {
                tb.SelectAll();
            }
        }

        private void SetFieldFocus()
        {
            // Focus goes to the line combo only when no line is preselected.
            if (cboPhoneLine.SelectedIndex == -1)
            {
                cboPhoneLine.Focus();
            }
        }

        private void pwbPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            ((PasswordBox)sender).SelectAll();
        }
    }
}
