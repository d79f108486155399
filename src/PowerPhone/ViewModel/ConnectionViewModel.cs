using Microsoft.Xrm.Tooling.Connector;
using PowerPhone.Helper;
using PowerPhoneCti;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;

namespace PowerPhone.ViewModel
{
    /// <summary>
    /// View model for the connection dialog: the phone system and line to use, and the CRM
    /// connection that the sign-in made.
    /// </summary>
    public class ConnectionViewModel : INotifyPropertyChanged
    {
        private PhoneSystem _selectedPhoneSystem;
        private Line _selectedLine;
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Raised when a connection is made, with its CRM connection
        /// </summary>
        public static event Action<CrmServiceClient> OnConnectionChanged;

        /// <summary>
        /// Keeps the lines and phone systems and preselects those stored in the config
        /// </summary>
        public ConnectionViewModel(ObservableCollection<Line> availableLines, ObservableCollection<PhoneSystem> phoneSystems)
        {
            AvailableLines = availableLines;
            AvailablePhoneSystems = phoneSystems;

            Configuration config = ConfigHelper.GetConfig();
            string phoneSystem = ConfigHelper.GetValue("PhoneSystem", config);
            string phoneLine = ConfigHelper.GetValue("PhoneLine", config);
            SelectedPhoneSystem = phoneSystems.FirstOrDefault(p => p.Name == phoneSystem);
            SelectedLine = availableLines.FirstOrDefault(l => l.Name == phoneLine);
        }

        public ObservableCollection<Line> AvailableLines { get; private set; }

        public ObservableCollection<PhoneSystem> AvailablePhoneSystems { get; private set; }

        public PhoneSystem SelectedPhoneSystem
        {
            get
            {
                return _selectedPhoneSystem;
            }
            set
            {
                _selectedPhoneSystem = value;
                NotifyPropertyChanged("SelectedPhoneSystem");
            }
        }

        public Line SelectedLine
        {
            get
            {
                return _selectedLine;
            }
            set
            {
                _selectedLine = value;
                NotifyPropertyChanged("SelectedLine");
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        public CrmServiceClient CrmSvc { get; set; }

        public string CrmUrl { get; set; }

        /// <summary>
        /// True once Connect succeeded
        /// </summary>
        public bool IsValidConnection { get; private set; }

        /// <summary>
        /// The connection is valid when a line is selected and the CRM connection is ready;
        /// otherwise ErrorMessage says what is missing. A valid connection is announced through
        /// OnConnectionChanged when raiseConnectionChanged is true.
        /// </summary>
        public void Connect(bool raiseConnectionChanged)
        {
            if (SelectedLine == null)
            {
                ErrorMessage = "Please select a phone line.";
                return;
            }
            if (CrmSvc == null || !CrmSvc.IsReady)
            {
                ErrorMessage = "Please sign in to the CRM.";
                return;
            }

            ErrorMessage = string.Empty;
            IsValidConnection = true;
            if (raiseConnectionChanged && OnConnectionChanged != null)
            {
                OnConnectionChanged(CrmSvc);
            }
        }

        /// <summary>
        /// Writes the selected phone system into the config
        /// </summary>
        public void SaveSelectedPhoneSystem()
        {
            ConfigHelper.UpdateConfig(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("PhoneSystem", SelectedPhoneSystem.Name)
            }, ConfigHelper.GetConfig());
        }

        /// <summary>
        /// Writes the selected phone system and line and the CRM URL into the config
        /// </summary>
        public void SaveSettings()
        {
            ConfigHelper.UpdateConfig(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("PhoneSystem", SelectedPhoneSystem.Name),
                new KeyValuePair<string, string>("PhoneLine", SelectedLine.Name),
                new KeyValuePair<string, string>("CrmUrl", CrmUrl)
            }, ConfigHelper.GetConfig());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
