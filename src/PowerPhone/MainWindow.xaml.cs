/*
 * Code-behind for the main phone window: it connects the dial pad, call log, settings and about
 * panels and a tray icon to the view model, which does the dialing, logging and provider work. The
 * constructor builds a Windows Forms tray icon with a one-item exit menu. Window_Loaded then takes
 * the view model from DataContext, subscribes to its log-view event, loads settings, hooks the
 * window procedure in single-instance mode, starts the service and may show a connection dialog.
 * Most other handlers only swap visibility, styles or images, but those that call _mainViewModel
 * depend on Window_Loaded having set it first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Converters;
using System.Security.Permissions;

using PowerPhone.ViewModel;
using PowerPhone.Helper;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.Reflection;
using System.Drawing;
using Microsoft.Win32;

namespace PowerPhone
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from DataContext in Window_Loaded and null until then, which is why ExitApplication
        /// checks it before use.
        /// </summary>
        MainWindowViewModel _mainViewModel;
        /// <summary>
        /// Windows Forms tray icon built in the constructor and registered with components; it
        /// stays in the notification area while the window is hidden.
        /// </summary>
        private System.Windows.Forms.NotifyIcon PowerPhoneNotifyIcon;
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem exitMenuItem_tray;
        /// <summary>
        /// Container handed to the NotifyIcon constructor so the icon is registered with it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds the tray icon and its exit menu; the window's own WPF controls come from
        /// InitializeComponent.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            components = new System.ComponentModel.Container();
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.exitMenuItem_tray = new System.Windows.Forms.MenuItem();

            // Initialize contextMenu1
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { this.exitMenuItem_tray });

            // Initialize exitMenuItem_tray
            this.exitMenuItem_tray.Index = 0;
            // The ampersand makes X the access key of the menu item.
            this.exitMenuItem_tray.Text = "E&xit Power Phone";
            this.exitMenuItem_tray.Click += new System.EventHandler(this.exitMenuItem_tray_Click);


            // Create the NotifyIcon.
            this.PowerPhoneNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            // Takes the icon associated with the running executable file, so the tray shows the
            // same icon as the program file.
            this.PowerPhoneNotifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // The ContextMenu property sets the menu that will
            // appear when the systray icon is right clicked.
            this.PowerPhoneNotifyIcon.ContextMenu = this.contextMenu1;

            // The Text property sets the text that will be displayed,
            // in a tooltip, when the mouse hovers over the systray icon.
            this.PowerPhoneNotifyIcon.Text = "Power Phone";
            // Text shown by the balloon that MinimizeToTray_Click raises.
            this.PowerPhoneNotifyIcon.BalloonTipText = "powerPhone";
            // The icon is shown from startup on, not only once the window goes to the tray.
            this.PowerPhoneNotifyIcon.Visible = true;

            // Handle the DoubleClick event to activate the form.
            this.PowerPhoneNotifyIcon.DoubleClick += new System.EventHandler(this.PowerPhoneNotifyIcon_DoubleClick);

        }

        /// <summary>
        /// Window procedure hook, added in Window_Loaded only in single-instance mode; a
        /// WM_SHOWPOWERPHONE message brings this window forward. It never sets handled and returns
        /// zero, so every message still goes on to normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Interop.WM_SHOWPOWERPHONE)
            {
                ActivateWindow();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Shared by the tray double-click and the hook message: restores a minimized window,
        /// including one hidden by MinimizeToTray_Click, then gives it focus.
        /// </summary>
        private void ActivateWindow()
        {
            if (this.WindowState == WindowState.Minimized)
            {
                // Show undoes the Hide from MinimizeToTray_Click; changing WindowState alone does
                // not make a hidden window visible.
                Show();
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        private void PowerPhoneNotifyIcon_DoubleClick(System.Object Sender, EventArgs e) {
            ActivateWindow();
        }

        private void exitMenuItem_tray_Click(System.Object Sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Shared handler for the dial pad buttons: each button's content is a StackPanel whose
        /// first child TextBlock holds the digit, so a button whose first TextBlock reads 5 passes
        /// "5" to SetPhoneNumberDigit. A button whose panel has no children adds nothing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Get the content of the clicked button
            System.Windows.Controls.StackPanel content = (sender as System.Windows.Controls.Button).Content as StackPanel;
            if (content.Children.Count > 0)
            {
                var digitButtonContent = content.Children[0] as System.Windows.Controls.TextBlock;
                _mainViewModel.SetPhoneNumberDigit(digitButtonContent.Text);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e) 
        {
            _mainViewModel.RemovePhoneNumberDigit();
        }

        /// <summary>
        /// The order of steps matters: the view model comes from DataContext before it is used,
        /// LoadSettings runs before SingleInstance is read, and Initialize and InitializeWCFService
        /// run before ConnectionWindow is given AvailableLines and AvailablePhoneSystems. The line
        /// picked in that window is copied back to the view model at the end.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // The view model is not created here; it must already be set as the window's
            // DataContext.
            _mainViewModel = this.DataContext as MainWindowViewModel;

            // Add the event handler to the view model
            _mainViewModel.changeLogControl += new ChangeLogControl(ShowLogControl);

            _mainViewModel.LoadSettings();

            // Add a callback to hook method to listen for messages from other instances
            if (_mainViewModel.SingleInstance)
            {
                WindowInteropHelper wndhelper = new WindowInteropHelper(this);
                // Needs the native window handle, which the window has by the time Loaded fires.
                HwndSource.FromHwnd(wndhelper.Handle).AddHook(new HwndSourceHook(WndProc));
            }

            _mainViewModel.Initialize();

            _mainViewModel.InitializeWCFService();

            ConnectionWindow cw = new ConnectionWindow(_mainViewModel.AvailableLines, _mainViewModel.AvailablePhoneSystems);

            // The dialog is shown modally only when its view model reports no valid connection;
            // either way SelectedLine is read from it afterwards.
            if (!cw.ViewModel.IsValidConnection)
            {
                // Ask for connection parameters
                cw.Owner = this;
                cw.ShowDialog();
                
            }

            // Retrieve the user selected items
            _mainViewModel.SelectedLine = cw.ViewModel.SelectedLine;

        }

        /// <summary>
        /// Handler for the view model's changeLogControl event: verbose shows the detailed rich
        /// text log and hides the list, otherwise the reverse. btnSave_Click and btnClearLog_Click
        /// read this visibility back to decide which log they act on.
        /// </summary>
        private void ShowLogControl(System.Object sender, bool logVerbose)
        {

            if (logVerbose)
            {
                lstCallLog.Visibility = Visibility.Hidden;
                rtbCallLogDetail.Visibility = Visibility.Visible;
            }
            else
            {
                lstCallLog.Visibility = Visibility.Visible;
                rtbCallLogDetail.Visibility = Visibility.Hidden;
            }

        }
        
        private void btnCall_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.MakePhoneCall();
        }

        /// <summary>
        /// Suggests a file name of logFile followed by the current local time as four-digit year,
        /// then two-digit month, day, hour, minute and second, and saves whichever log is on
        /// screen.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e) 
        {
            SaveFileDialog dlg = new SaveFileDialog();

            string filepart = string.Empty;

            string[] segments = new string[] { DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00") };
            filepart = string.Join("", segments);

            // Configure save file dialog box
            dlg.FileName = "logFile" + filepart; // Default file name
            dlg.DefaultExt = ".text"; // Default file extension
            dlg.Filter = "Text documents (.txt)|*.txt"; // Filter files by extension

            // Show save file dialog box
            bool? result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                bool logVerbose = false;
                // The detail view being visible means the verbose log is the one written.
                if (rtbCallLogDetail.Visibility == Visibility.Visible)
                {
                    logVerbose = true;
                }

                string filename = dlg.FileName;

                _mainViewModel.Save(filename, logVerbose);
            }
        }
        
        /// <summary>
        /// The tray icon is hidden before the CTI provider stops and the application shuts down, so
        /// it is removed from the notification area.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            PowerPhoneNotifyIcon.Visible = false;
            _mainViewModel.ShutdownCtiProvider();
            Application.Current.Shutdown();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Clicking a tab swaps the style of the whole tab control: the phone tab uses
        /// TabControlStyleME and the call log tab TabControlCallLog.
        /// </summary>
        private void tbPhoneCall_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlStyleME"] as Style;
        }

        private void tbCallLog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlCallLog"] as Style;
        }


        private void btnAnswer_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnHangup_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Same style swap as the MouseLeftButtonDown handlers, on button release.
        /// </summary>
        private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlCallLog"] as Style;
        }
        private void TabItem_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            tc.Style = this.Resources["TabControlStyleME"] as Style;
        }

        /// <summary>
        /// Clears only the log currently on screen, chosen like btnSave_Click by the detail view's
        /// visibility.
        /// </summary>
        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            bool logVerbose = false;
            if (rtbCallLogDetail.Visibility == Visibility.Visible)
            {
                logVerbose = true;
            }

            _mainViewModel.ClearLog(logVerbose);
        }

        /// <summary>
        /// Stops the CTI provider whenever the window closes, whichever route closed it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _mainViewModel.ShutdownCtiProvider();
        }

        /// <summary>
        /// Hides the tray icon and stops the CTI provider and the WCF service before shutting down;
        /// the null check covers an exit before Window_Loaded has set the view model.
        /// </summary>
        private void ExitApplication()
        {
            PowerPhoneNotifyIcon.Visible = false;
            if (_mainViewModel != null)
            {
                _mainViewModel.ShutdownCtiProvider();
                _mainViewModel.ShutdownWCFService();
            }
            // BeginInvoke queues the shutdown, so it runs after the current click handler has
            // returned rather than inside it.
            this.Dispatcher.BeginInvoke(new Action(() => { Application.Current.Shutdown(); }));
        }

        /// <summary>
        /// LoadSettings runs each time the panel opens, before the settings panel takes the tab
        /// control's place.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.LoadSettings();
            tc.Visibility = Visibility.Hidden;
            spSettings.Visibility = Visibility.Visible;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Saving goes through UpdateSettings before the tab control is shown again.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.UpdateSettings();
            spSettings.Visibility = Visibility.Hidden;
            tc.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cancel only swaps the panels back; UpdateSettings is not called.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            spSettings.Visibility = Visibility.Hidden;
            tc.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the window to the tray; a tray double-click or a WM_SHOWPOWERPHONE message
        /// restores it through ActivateWindow. The 400 passed to ShowBalloonTip is the balloon
        /// timeout in milliseconds.
        /// </summary>
        private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            this.WindowState = WindowState.Minimized;
            PowerPhoneNotifyIcon.Visible = true;
            PowerPhoneNotifyIcon.ShowBalloonTip(400);
        }

        /// <summary>
        /// Lets the window be dragged by a mouse press that reaches it; DragMove is called only
        /// while the left button is down.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Opens the button's own context menu below it and leaves the hover image in place, which
        /// ContextMenu_Closed resets when the menu closes.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button tbb = sender as System.Windows.Controls.Button;
            System.Windows.Controls.ContextMenu tbm = tbb.ContextMenu;
            tbm.PlacementTarget = tbb;
            tbm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            tbm.IsOpen = true;

            Uri resourceUri = new Uri("pack://application:,,,/Images/Settings-Hover.png");
            imgg.Source = new System.Windows.Media.Imaging.BitmapImage(resourceUri);
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            Uri resourceUri = new Uri("pack://application:,,,/Images/Settings.png");
            imgg.Source = new System.Windows.Media.Imaging.BitmapImage(resourceUri);
        }

        /// <summary>
        /// Hover pair with btnSettings_MouseLeave; both load their images from application
        /// resources by pack URI.
        /// </summary>
        private void btnSettings_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri resourceUri = new Uri("pack://application:,,,/Images/Settings-Hover.png");
            imgg.Source = new System.Windows.Media.Imaging.BitmapImage(resourceUri);
        }

        private void btnSettings_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri resourceUri = new Uri("pack://application:,,,/Images/Settings.png");
            imgg.Source = new System.Windows.Media.Imaging.BitmapImage(resourceUri);
        }

        /// <summary>
        /// About hides the whole main grid, and btnOK_Click brings it back.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            grdMain.Visibility = Visibility.Hidden;
            spAbout.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the link with the shell's default handler for the URI and marks the event handled
        /// so the hyperlink does not try to navigate itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            spAbout.Visibility = Visibility.Hidden;
            grdMain.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Mirrors typed digits on the dial pad: a key down gives the matching button
        /// MouseOverStyle from this window's resources, and txtCallNumber_KeyUp gives it its normal
        /// style back. Top-row and numeric keypad digits map to the same button, and Multiply is
        /// the keypad star key; other keys change nothing.
        /// </summary>
        private void txtCallNumber_KeyDown(object sender, KeyEventArgs e)
        {
            switch(e.Key)
            { 
                case Key.D1:
                case Key.NumPad1:
                    btnOne.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D2:
                case Key.NumPad2:
                    btnTwo.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D3:
                case Key.NumPad3:
                    btnThree.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D4:
                case Key.NumPad4:
                    btnFour.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D5:
                case Key.NumPad5:
                    btnFive.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D6:
                case Key.NumPad6:
                    btnSix.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D7:
                case Key.NumPad7:
                    btnSeven.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D8:
                case Key.NumPad8:
                    btnEight.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D9:
                case Key.NumPad9:
                    btnNine.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    btnZero.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
                case Key.Multiply:
                    btnStar.Style = this.Resources["MouseOverStyle"] as Style;
                    break;
            }
        }

        /// <summary>
        /// Each button gets back a specific application resource: digitButton for 1, 2, 4, 5, 7 and
        /// 8, digitButtonLeftTopRightBorder for 3, 6 and 9, and digitButtonLeftTopBottomBorder for
        /// 0 and star.
        /// </summary>
        private void txtCallNumber_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            { 
                case Key.D1:
                case Key.NumPad1:
                    btnOne.Style = Application.Current.FindResource("digitButton") as Style;
                    break;
                case Key.D2:
                case Key.NumPad2:
                    btnTwo.Style = Application.Current.FindResource("digitButton") as Style;
                    break;
                case Key.D3:
                case Key.NumPad3:
                    btnThree.Style = Application.Current.FindResource("digitButtonLeftTopRightBorder") as Style;
                    break;
                case Key.D4:
                case Key.NumPad4:
                    btnFour.Style = Application.Current.FindResource("digitButton") as Style;
                    break;
                case Key.D5:
                case Key.NumPad5:
                    btnFive.Style = Application.Current.FindResource("digitButton") as Style;
                    break;
                case Key.D6:
                case Key.NumPad6:
                    btnSix.Style = Application.Current.FindResource("digitButtonLeftTopRightBorder") as Style;
                    break;
                case Key.D7:
                case Key.NumPad7:
                    btnSeven.Style = Application.Current.FindResource("digitButton") as Style;
                    break;
                case Key.D8:
                case Key.NumPad8:
                    btnEight.Style = Application.Current.FindResource("digitButton") as Style;
                    break;
                case Key.D9:
                case Key.NumPad9:
                    btnNine.Style = Application.Current.FindResource("digitButtonLeftTopRightBorder") as Style;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    btnZero.Style = Application.Current.FindResource("digitButtonLeftTopBottomBorder") as Style;
                    break;
                case Key.Multiply:
                    btnStar.Style = Application.Current.FindResource("digitButtonLeftTopBottomBorder") as Style;
                    break;
            }
        }
    }
}
