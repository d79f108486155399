using PowerPhone.Helper;
using PowerPhoneCti;
using System;
using System.Configuration;
using System.Threading;
using System.Windows;

namespace PowerPhone
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const string MUTEX_NAME = "{C25168C7-6C7E-4E8E-A1DA-08B6472E494A}";
        private static Mutex _mutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            HandleAppInstance();
        }

        private static bool IsSingleInstance()
        {
            // If the MUTEX already exists, then a previous instance of BraraVik is running.
            // If not, create the MUTEX to flag this instance as the previous instance for any
            // new BraraVik instances.
            try
            {
                // Any failure to open, not only a missing mutex, is taken to mean no other copy is
                // running.
                Mutex.OpenExisting(MUTEX_NAME);
            }
            catch
            {
                // The mutex is created already owned and kept in a static field so the name stays
                // claimed while this process runs.
                _mutex = new Mutex(true, MUTEX_NAME);
                return true;
            }

            return false;
        }

        private void HandleAppInstance()
        {
            // Should BraraVik be allowed to run in multiple instances?
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["SingleInstance"]))
            {
                // No, only a single instancs is allowed.
                if (IsSingleInstance())
                {
                    // No previous instance so launch the main window.
                    MainWindow mainWindow = new MainWindow();
                    mainWindow.Show();
                }
                else
                {
                    // Ping the previous instance. It will respond by displaying its main window.
                    Interop.PostMessage((IntPtr)0xFFFF, Interop.WM_SHOWPOWERPHONE, IntPtr.Zero, IntPtr.Zero);

                    // Shutdown the duplicate instance.
                    Shutdown();
                }
            }
            else
            {
                // Yes, multiple instances of BraraVik can run.
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }
    }
}
