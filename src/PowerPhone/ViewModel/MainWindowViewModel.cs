/*
 * Acts as the WPF view model for the phone window: it exposes bindable settings, dial-pad state,
 * line and call-log collections, and links a CTI provider to CRM. LoadSettings fills the settings
 * from the exe's appSettings. Initialize then creates the provider from the PhoneSystem config
 * value, hooks its log, trace and call-state events and passes it the ignore rules. UpdateSettings
 * saves, reloads and runs Initialize again. A CRM connection arriving through
 * ConnectionViewModel's static event decides whether incoming calls are logged and opened.
 * Call-state events then create phone-call activities and close them later through the pending
 * list lstCallData.
 */
using PowerPhone.Helper;
using PowerPhoneCti;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace PowerPhone.ViewModel
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Initialize creates it, and it stays null while the PhoneSystem setting is
        /// empty. MakePhoneCall, ShutdownCtiProvider and SetCtiActiveLine do nothing while it is
        /// null.
        /// </summary>
        private ICtiProvider _ctiProvider;
        /// <summary>
        /// One-shot flag read by the CallTrace setter. While it is set, an empty value replaces the
        /// trace instead of being appended, and the setter then clears the flag.
        /// </summary>
        private bool ClearLogEnteries = false;
        /// <summary>
        /// Created and opened by InitializeWCFService, closed by ShutdownWCFService.
        /// </summary>
        private PowerPhoneService _powerPhoneSvc;
        /// <summary>
        /// Phone-call activities created on Incoming (call connected) and not yet closed by an
        /// Outgoing (call ended) event, matched by phone number.
        /// </summary>
        private List<_code.CallData> lstCallData;
        private Line _selectedLine;
        private PhoneSystem _selectedPhoneSystem;

        /// <summary>
        /// Raised by ChangeCallLogTabText with the current LogVerbose value whenever settings are
        /// loaded or saved.
        /// </summary>
        public event ChangeLogControl changeLogControl;

        /// <summary>
        /// Filled at most once, by Initialize, from the provider's lines, and only when the
        /// provider reports it is initialized.
        /// </summary>
        public ObservableCollection<Line> AvailableLines
        {
            get { return _availableLines; }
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
                // The provider's active line is set before the change notification, so handlers
                // see the provider already switched. With no provider the choice is only stored
                // and is not pushed later when one is created.
                SetCtiActiveLine();
                NotifyPropertyChanged("SelectedLine");
            }
        }

        public ComboBoxLineItems IsLineOpened
        {
            get
            {
                return _isLineOpened;
            }
            set
            {
                _isLineOpened = value;
                NotifyPropertyChanged("IsLineOpened");
            }
        }
        /// <summary>
        /// Initialize adds two fixed entries each time it runs while no provider exists.
        /// </summary>
        public ObservableCollection<PhoneSystem> AvailablePhoneSystems
        {
            get { return _availablePhoneSystems; }
        }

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

        public ObservableCollection<ComboBoxItem> CallType
        {
            get
            {
                return _callType;
            }
            set
            {
                _callType = value;
                NotifyPropertyChanged("CallType");
            }
        }

        public ComboBoxItem SelectedCallType
        {
            get
            {
                return _selectedCallType;
            }
            set
            {
                _selectedCallType = value;
                NotifyPropertyChanged("SelectedCallType");
            }
        }

        public ObservableCollection<ComboBoxItem> LogType
        {
            get
            {
                return _logType;
            }
            set
            {
                _logType = value;
                NotifyPropertyChanged("LogType");
            }
        }

        public ComboBoxItem SelectedLogType
        {
            get
            {
                return _selectedLogType;
            }
            set
            {
                _selectedLogType = value;
                NotifyPropertyChanged("SelectedLogType");
            }
        }

        /// <summary>
        /// Rows are added on the UI thread by the NewCallLog handler, cleared by ClearLog and
        /// written out by Save.
        /// </summary>
        public ObservableCollection<CallLog> CallLogList
        {
            get
            {
                return _callLogList;
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return _version;
            }
        }

        public string CallTrace
        {
            get
            {
                return _callTrace;
            }
            set
            {
                // Every other write appends, and an empty one adds nothing. The trace is replaced
                // only when an empty value arrives while ClearLogEnteries is set, which ClearLog
                // arranges.
                if (value == "" && ClearLogEnteries)
                {
                    _callTrace = "";
                    ClearLogEnteries = false;
                }
                else
                {
                    // Messages are joined exactly as given, with no separator added here.
                    _callTrace += value;
                }
                NotifyPropertyChanged("CallTrace");
            }
        }

        public string CRMUrl
        {
            get
            {
                return _CRMUrl;
            }
            set
            {
                _CRMUrl = value;
                NotifyPropertyChanged("CRMUrl");
            }
        }

        /// <summary>
        /// Assigned when ConnectionViewModel reports a new CRM connection. The activity methods run
        /// only after LogIncomingPhoneCalls is set, which happens after this is assigned.
        /// </summary>
        public Microsoft.Xrm.Tooling.Connector.CrmServiceClient Connection { get; set; }

        public bool LogIncomingPhoneCalls { get; set; }

        public bool OpenIncomingPhoneCallLogs { get; set; }

        public string CallerIDQueryName
        {
            get
            {
                return _callerIDQueryName;
            }
            set
            {
                _callerIDQueryName = value;
                NotifyPropertyChanged("CallerIDQueryName");
            }
        }

        public string DefaultFileLocation
        {
            get
            {
                return _defaultFileLocation;
            }
            set
            {
                _defaultFileLocation = value;
                NotifyPropertyChanged("DefaultFileLocation");
            }
        }

        /// <summary>
        /// Kept as text for binding. Initialize converts it with Convert.ToInt32 when passing it to
        /// the provider.
        /// </summary>
        public string IgnoreNumberLessThan
        {
            get
            {
                return _ignoreNumberLessThan;
            }
            set
            {
                _ignoreNumberLessThan = value;
                NotifyPropertyChanged("IgnoreNumberLessThan");
            }
        }

        public string IgnoreNumberStartsWith
        {
            get
            {
                return _ignoreNumberStartsWith;
            }
            set
            {
                _ignoreNumberStartsWith = value;
                NotifyPropertyChanged("IgnoreNumberStartsWith");
            }
        }

        /// <summary>
        /// Loaded and saved with the other settings, but Initialize passes only the length and
        /// starts-with rules to the provider.
        /// </summary>
        public string IgnoreNumberContaining
        {
            get
            {
                return _ignoreNumberContaining;
            }
            set
            {
                _ignoreNumberContaining = value;
                NotifyPropertyChanged("IgnoreNumberContaining");
            }
        }

        public bool LogVerbose
        {
            get
            {
                return _logVerbose;
            }
            set
            {
                _logVerbose = value;
                NotifyPropertyChanged("LogVerbose");
            }
        }

        /// <summary>
        /// Appended to the caller-ID pair in OpenUri. LoadSettings reads it, but UpdateSettings
        /// does not write it back.
        /// </summary>
        public string ExtraQuery
        {
            get
            {
                return _extraQuery;
            }
            set
            {
                _extraQuery = value;
                NotifyPropertyChanged("ExtraQuery");
            }
        }
        /// <summary>
        /// Saved by UpdateSettings. MakePhoneCall reads the prefix straight from the config file,
        /// so an edit takes effect only once saved.
        /// </summary>
        public string DialNumberForOutgoingCalls
        {
            get
            {
                return _dialNumberForOutgoingCalls;
            }
            set
            {
                _dialNumberForOutgoingCalls = value;
                NotifyPropertyChanged("DialNumberForOutgoingCalls");
            }
        }
        private string returnNumberForOutgoingCalls()
        {
            return _dialNumberForOutgoingCalls;
        }

        public bool SingleInstance
        {
            get
            {
                return _singleInstance;
            }
            set
            {
                _singleInstance = value;
                NotifyPropertyChanged("SingleInstance");
            }
        }

        /// <summary>
        /// Loaded from the PhoneSystem key for display. Initialize reads that key again through
        /// ConfigHelper, and UpdateSettings does not save it.
        /// </summary>
        public string PhoneSystem
        {
            get
            {
                return _phoneSystem;
            }
            set
            {
                _phoneSystem = value;
                NotifyPropertyChanged("PhoneSystem");
            }
        }

        public string CallLogTabText
        {
            get
            {
                return _callLogTabText;
            }
            set
            {
                _callLogTabText = value;
                NotifyPropertyChanged("CallLogTabText");
            }
        }

        /// <summary>
        /// The setter keeps the given text for display and a copy without formatting in
        /// _originalPhoneNumber. The getter formats the stored text again. Example: setting 5551234
        /// reads back as 555-1234, while setting 555-1234 reads back unchanged because its length
        /// of 8 matches no layout.
        /// </summary>
        public string PhoneNumber
        {
            get
            {
                return FormatPhoneNumber(_phoneNumber);
            }
            set
            {
                _phoneNumber = value;
                _originalPhoneNumber = RemovePhoneNumberFormatting(value);
                NotifyPropertyChanged("PhoneNumber");
            }
        }

        /// <summary>
        /// Number without dash, parenthesis and space formatting. SetPhoneNumberDigit and
        /// RemovePhoneNumberDigit edit it, and MakePhoneCall dials it.
        /// </summary>
        private string _originalPhoneNumber = string.Empty;
        public string sectionName = "appSettings";

        // Backing fields
        private ObservableCollection<Line> _availableLines = new ObservableCollection<Line>();
        private ComboBoxLineItems _isLineOpened = new ComboBoxLineItems();
        private ObservableCollection<PhoneSystem> _availablePhoneSystems = new ObservableCollection<PhoneSystem>();
        private ObservableCollection<ComboBoxItem> _callType = new ObservableCollection<ComboBoxItem>();
        private ComboBoxItem _selectedCallType = new ComboBoxItem();
        private ObservableCollection<ComboBoxItem> _logType = new ObservableCollection<ComboBoxItem>();
        private ComboBoxItem _selectedLogType = new ComboBoxItem();
        private ObservableCollection<CallLog> _callLogList = new ObservableCollection<CallLog>();
        /// <summary>
        /// Read from the executing assembly once at construction, giving text of the form Version:
        /// major.minor.build.revision.
        /// </summary>
        private string _version = "Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private string _callTrace = "";
        private string _CRMUrl = string.Empty;

        private string _callerIDQueryName = string.Empty;
        private string _defaultFileLocation = string.Empty;
        private string _ignoreNumberLessThan = string.Empty;
        private string _ignoreNumberStartsWith = string.Empty;
        private string _ignoreNumberContaining = string.Empty;
        private string _extraQuery = string.Empty;
        private string _dialNumberForOutgoingCalls = string.Empty;
        private bool _logVerbose = false;
        private string _phoneSystem = string.Empty;
        private bool _singleInstance = false;
        /// <summary>
        /// ChangeCallLogTabText adds VERBOSE to this caption while LogVerbose is true.
        /// </summary>
        private string _callLogTabText = "CALL LOG";
        private string _phoneNumber = string.Empty;

        /// <summary>
        /// Fills the call-type and log-type lists and selects the first entry of each. It also
        /// subscribes to ConnectionViewModel's static connection event, so a CRM login reaches this
        /// instance.
        /// </summary>
        public MainWindowViewModel()
        {
            #region Add Call Types items

            CallType.Add(new ComboBoxItem()
            {
                DisplayedText = "Asterisk",
                Key = 1
            });
            CallType.Add(new ComboBoxItem()
            {
                DisplayedText = "Cisco",
                Key = 2
            });
            SelectedCallType = CallType[0];

            #endregion

            #region Add Log Types items

            LogType.Add(new ComboBoxItem()
            {
                DisplayedText = "All",
                Key = 1
            });

            SelectedLogType = LogType[0];

            #endregion

            ConnectionViewModel.OnConnectionChanged += OnConnectionChanged;

            lstCallData = new List<_code.CallData>();
        }

        /// <summary>
        /// Picks a layout by trimmed length and otherwise returns the input unchanged. Seven
        /// characters such as 5551234 become 555-1234, ten such as 5551234567 become (555)
        /// 123-4567, and eleven such as 15551234567 become 1-555-123-4567. Regex.Replace returns
        /// text it cannot match as it was, so seven characters that are not all digits come back
        /// unformatted.
        /// </summary>
        private string FormatPhoneNumber(string phoneNumber)
        {
            string newFormat = string.Empty;
            switch (phoneNumber.Trim().Length)
            {
                case 7:
                    newFormat = Regex.Replace(phoneNumber, @"(\d{3})(\d{4})", "$1-$2");
                    break;
                case 10:
                    newFormat = Regex.Replace(phoneNumber, @"(\d{3})(\d{3})(\d{4})", "($1) $2-$3");
                    break;
                case 11:
                    newFormat = Regex.Replace(phoneNumber, @"(\d{1})(\d{3})(\d{3})(\d{4})", "$1-$2-$3-$4");
                    break;
                default:
                    newFormat = phoneNumber;
                    break;
            }

            return newFormat;
        }

        /// <summary>
        /// Strips only dashes, parentheses and spaces, undoing FormatPhoneNumber's layouts: (555)
        /// 123-4567 becomes 5551234567. Any other character stays.
        /// </summary>
        private string RemovePhoneNumberFormatting(string phoneNumber)
        {
            phoneNumber = phoneNumber.Replace("-", "");
            phoneNumber = phoneNumber.Replace("(", "");
            phoneNumber = phoneNumber.Replace(")", "");
            phoneNumber = phoneNumber.Replace(" ", "");

            return phoneNumber;
        }
        /// <summary>
        /// Appends the new text to the unformatted number and assigns the formatted result to
        /// PhoneNumber, whose setter strips it back into _originalPhoneNumber. Example: 555123 plus
        /// 4 gives 5551234, shown as 555-1234.
        /// </summary>
        public void SetPhoneNumberDigit(string phoneNumberNewDigit)
        {
            _originalPhoneNumber = _originalPhoneNumber + phoneNumberNewDigit;
            PhoneNumber = FormatPhoneNumber(_originalPhoneNumber);
        }
        /// <summary>
        /// Dials _originalPhoneNumber with the configured prefix in front, so prefix 9 and 5551234
        /// dial 95551234. An empty prefix dials the number as it is.
        /// </summary>
        public void MakePhoneCall()
        {
            // This lookup runs before the try block, so an exception from it does not reach the
            // message box below.
            var outgoingPrefix = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["DialNumberForOutgoingCalls"].Value;
            string numberToDial = _originalPhoneNumber;
            if (outgoingPrefix != null)
            {
                numberToDial = outgoingPrefix + _originalPhoneNumber;
            }

            try
            {
                // With no provider nothing is dialled. Errors from the provider are shown to the
                // user rather than written to the trace.
                if (_ctiProvider != null)
                {
                    _ctiProvider.MakeCall(numberToDial);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There is some problem in dialing the number. Please retry.\n\r\n\rError Detail:\n\r" + ex.Message);
            }
        }

        /// <summary>
        /// Picks a free local port and builds a localhost http address on it. That address is
        /// stored in the config under the key URI through ConfigHelper.UpdateConfig, and the
        /// service is opened only afterwards. Failures go only to the verbose trace.
        /// </summary>
        public void InitializeWCFService()
        {
            try
            {
                ConfigHelper.GetConfig();
                _powerPhoneSvc = new PowerPhoneService();
                _powerPhoneSvc.Uri = "http://localhost:" + FreeTcpPort();
                ConfigHelper.UpdateConfig(new List<KeyValuePair<string, string>>
                {
                new KeyValuePair<string,string>("URI", _powerPhoneSvc.Uri)
                }, ConfigHelper.GetConfig());
                _powerPhoneSvc.OpenConnection();
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// If InitializeWCFService never created the service, the resulting null reference is
        /// caught here and only reaches the verbose trace.
        /// </summary>
        public void ShutdownWCFService()
        {
            try
            {
                _powerPhoneSvc.CloseConnection();
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns a tcp port that is not in use on this computer.
        /// </summary>
        private static int FreeTcpPort()
        {
            // Binding to port 0 makes the operating system choose an unused port, which is read
            // back from LocalEndpoint. The listener is stopped before returning, so the port is
            // released for the service to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        /// <summary>
        /// On the first successful run this creates the provider, copies its lines and hooks its
        /// three events. Later runs, such as the one from UpdateSettings, only push the ignore
        /// rules again. LoadSettings should run first, since IgnoreNumberLessThan is still empty
        /// before it does.
        /// </summary>
        public void Initialize()
        {
            try
            {
                if (_ctiProvider == null)
                {
                    System.Configuration.Configuration config = ConfigHelper.GetConfig();
                    string sPhoneSystem = ConfigHelper.GetValue("PhoneSystem", config);
                    // An empty PhoneSystem value leaves _ctiProvider null. That ends in the
                    // failure message below and lets a later call try again.
                    if (sPhoneSystem != string.Empty)
                    {
                        _ctiProvider = CtiProviderCreator.Create(sPhoneSystem);
                    }
                    _availablePhoneSystems.Add(new PhoneSystem() { Name = "Tapi Compliant" });
                    _availablePhoneSystems.Add(new PhoneSystem() { Name = "Skype/Lync" });
                    // IsInitialized is checked before reading AvailableLines or hooking events, so
                    // a provider that failed to start gets no lines and no handlers. Such a
                    // provider is kept, so later calls take the else branch and do not create it
                    // again.
                    if (_ctiProvider != null && _ctiProvider.IsInitialized)
                    {
                        foreach (Line line in _ctiProvider.AvailableLines)
                        {
                            _availableLines.Add(line);
                        }
                        _ctiProvider.NewCallLog += _ctiProvider_NewCallLog;
                        _ctiProvider.NewCallTrace += _ctiProvider_NewCallTrace;
                        _ctiProvider.NewCallStateChanged += _ctiProvider_CallStateChanged;
                        // Convert.ToInt32 returns 0 for null but throws on an empty or non-numeric
                        // string; the catch below then logs it and the ignore rules are skipped,
                        // while the events above stay hooked.
                        _ctiProvider.IgnoreCallCallIdLength = Convert.ToInt32(IgnoreNumberLessThan);
                        _ctiProvider.IgnoreCallCallIdStartsWith = IgnoreNumberStartsWith;
                    }
                    else
                    {
                        AddToVerboseLog("CTI Provider initialization failed!");
                    }
                }
                else
                {
                    // Runs on every call once a provider exists. Saved ignore rules reach it
                    // without recreating it or hooking its events a second time.
                    _ctiProvider.IgnoreCallCallIdLength = Convert.ToInt32(IgnoreNumberLessThan);
                    _ctiProvider.IgnoreCallCallIdStartsWith = IgnoreNumberStartsWith;
                }
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Copies the provider's entry into the view's CallLog, with Type as text.
        /// Dispatcher.Invoke runs the add on the UI thread and waits for it, because a WPF-bound
        /// ObservableCollection must be changed on that thread. OpenUri then runs, for inbound
        /// calls only, on the thread that raised the event.
        /// </summary>
        void _ctiProvider_NewCallLog(object sender, NewCallLogEventArgs e)
        {
            var callLog = e.CallLog;

            Application.Current.Dispatcher.Invoke((System.Action)(() =>
            {
                _callLogList.Add(new CallLog()
                {
                    CallId = callLog.CallId,
                    CallName = callLog.CallName,
                    TimeStamp = callLog.TimeStamp,
                    Type = callLog.Type.ToString()
                });
            }));
            if (callLog.Type == PowerPhoneCti.CallType.Inbound)
            {
                OpenUri(callLog);
            }
        }

        /// <summary>
        /// Provider trace text is kept only while LogVerbose is true.
        /// </summary>
        void _ctiProvider_NewCallTrace(object sender, NewCallTraceEventArgs e)
        {
            AddToVerboseLog(e.Text);
        }

        /// <summary>
        /// Incoming (the call connected) creates the CRM phone-call activity; Outgoing (the call
        /// ended) sets its end time on the oldest pending entry for that number and drops it. Both
        /// require LogIncomingPhoneCalls, which is only set after a CRM connection.
        /// </summary>
        void _ctiProvider_CallStateChanged(object sender, NewCallStateChangedEventArgs e)
        {
            if (e.IsIncomingCallDirection && LogIncomingPhoneCalls)
            {
                if (e.CallState == PhoneCallState.Incoming)
                {
                    CreatePhoneActivity(e.CallId, e.TimeStamp);
                }
                if (e.CallState == PhoneCallState.Outgoing)
                {
                    // Several calls from the same number can be pending; ordering by StartTime
                    // pairs the earliest call first.
                    var objCallData = lstCallData.FindAll(c => c.PhoneNumber == e.CallId).OrderBy(c => c.StartTime).FirstOrDefault();
                    // CreatePhoneActivity adds an entry only after the CRM create succeeds. A
                    // failed create therefore leaves nothing to match here and ends in the message
                    // below.
                    if (objCallData != null)
                    {
                        // UpdatePhoneActivity catches its own errors, so the entry is removed even
                        // when the CRM update failed.
                        UpdatePhoneActivity(objCallData, e.TimeStamp);
                        lstCallData.Remove(objCallData);
                    }
                    else
                    {
                        AddToVerboseLog(string.Format("Exception: Phone number activity with {0} cannot be updated", e.CallId));
                    }
                }
            }
        }

        /// <summary>
        /// Shuts the provider down but keeps the instance, so a later Initialize call will not
        /// create a new one.
        /// </summary>
        public void ShutdownCtiProvider()
        {
            if (_ctiProvider != null)
            {
                _ctiProvider.ShutDown();
            }
        }

        private void SetCtiActiveLine()
        {
            if (_ctiProvider != null)
            {
                _ctiProvider.ActiveLine = _selectedLine;
            }
        }
        /// <summary>
        /// With callLogDetail true, the CallTrace text is written. Otherwise each call-log row
        /// gives two lines: its call id, then its type and time, e.g. 5551234 followed by Inbound
        /// and the row's TimeStampText. The message box reports whether LogPayload.WriteLog
        /// returned true.
        /// </summary>
        public void Save(string fileName, bool callLogDetail)
        {
            LogPayload lgPayload = new LogPayload();
            bool isWritten = false;
            if (callLogDetail)
            {
                isWritten = lgPayload.WriteLog(CallTrace, fileName);
            }
            else
            {
                StringBuilder sbCallLogContent = new StringBuilder();
                foreach (var detail in _callLogList)
                {
                    sbCallLogContent.AppendLine(detail.CallId);
                    sbCallLogContent.AppendLine(detail.Type + ", " + detail.TimeStampText);
                }
                isWritten = lgPayload.WriteLog(sbCallLogContent.ToString(), fileName);
            }
            if (isWritten)
            {
                MessageBox.Show("Log Saved");
            }
            else
            {
                MessageBox.Show("Log cannot be Saved");
            }
        }
        /// <summary>
        /// Drops the last character and reformats. For example, 5551234, shown as 555-1234, becomes
        /// 555123, which matches no layout and so shows as typed. An empty number is left alone.
        /// </summary>
        public void RemovePhoneNumberDigit()
        {
            if (_originalPhoneNumber.Trim().Length > 0)
            {
                _originalPhoneNumber = _originalPhoneNumber.Remove(_originalPhoneNumber.Length - 1);
                PhoneNumber = FormatPhoneNumber(_originalPhoneNumber);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty name, the default, tells WPF bindings that every property changed.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clears either the verbose trace or the call-log list. The trace is cleared by setting
        /// the flag and sending an empty message through AddToVerboseLog, which reaches CallTrace
        /// only while LogVerbose is true. Otherwise the trace stays, and the flag waits for the
        /// next empty write.
        /// </summary>
        public void ClearLog(bool callLogDetail)
        {
            if (callLogDetail)
            {
                ClearLogEnteries = true;
                AddToVerboseLog(string.Empty);
            }
            else
            {
                _callLogList.Clear();
            }
        }

        /// <summary>
        /// Reads each setting from the exe's appSettings through its property setter, which raises
        /// a change notification. A missing key throws, as does LogVerbose or SingleInstance text
        /// other than true or false. Settings read before the failure keep their new values and
        /// false is returned. The error goes through AddToVerboseLog, so it is shown only if
        /// LogVerbose is true at that moment.
        /// </summary>
        public bool LoadSettings()
        {
            try
            {
                var exe = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                CRMUrl = exe.AppSettings.Settings["CrmUrl"].Value;
                CallerIDQueryName = exe.AppSettings.Settings["CallerIdQueryName"].Value;
                DefaultFileLocation = exe.AppSettings.Settings["LogFilePath"].Value;
                IgnoreNumberLessThan = exe.AppSettings.Settings["IgnoreCallNumberLengthLessThan"].Value;
                IgnoreNumberStartsWith = exe.AppSettings.Settings["IgnoreCallNumberStartsWith"].Value;
                LogVerbose = Convert.ToBoolean(exe.AppSettings.Settings["LogVerbose"].Value);
                ExtraQuery = exe.AppSettings.Settings["ExtraQuery"].Value;
                IgnoreNumberContaining = exe.AppSettings.Settings["IgnoreNumberContaining"].Value;
                DialNumberForOutgoingCalls = exe.AppSettings.Settings["DialNumberForOutgoingCalls"].Value;
                SingleInstance = Convert.ToBoolean(exe.AppSettings.Settings["SingleInstance"].Value);
                PhoneSystem = exe.AppSettings.Settings["PhoneSystem"].Value;
                // Runs after LogVerbose is loaded, so the tab text and changeLogControl see the
                // new value.
                ChangeCallLogTabText();
                return true;
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Handler for ConnectionViewModel's static event. It stores the connection first, because
        /// InitializeLoggingSettings queries through it.
        /// </summary>
        private void OnConnectionChanged(Microsoft.Xrm.Tooling.Connector.CrmServiceClient crmSvc)
        {
            this.Connection = crmSvc;
            InitializeLoggingSettings();
        }

        private void InitializeLoggingSettings()
        {
            try
            {
                // Uses the web proxy client when present, otherwise the service proxy.
                // CreatePhoneActivity and UpdatePhoneActivity make the same choice.
                var orgService = Connection.OrganizationWebProxyClient != null ? Connection.OrganizationWebProxyClient : (Microsoft.Xrm.Sdk.IOrganizationService)Connection.OrganizationServiceProxy;

                // Both switches are turned off first, so a failed query leaves call logging and
                // opening disabled.
                LogIncomingPhoneCalls = OpenIncomingPhoneCallLogs = false;

                // One query fetches both configuration records by name with an OR filter, and they
                // are split apart below.
                var queryExp_Config = new Microsoft.Xrm.Sdk.Query.QueryExpression("pocall_powerphoneconfiguration")
                {
                    ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("pocall_name", "pocall_value"),
                    Criteria = new Microsoft.Xrm.Sdk.Query.FilterExpression(Microsoft.Xrm.Sdk.Query.LogicalOperator.Or)
                    {
                        Conditions =
                        {
                        new Microsoft.Xrm.Sdk.Query.ConditionExpression("pocall_name", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal,
                                "LogIncomingPhoneCall"),
                        new Microsoft.Xrm.Sdk.Query.ConditionExpression("pocall_name", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal,
                                "OpenIncomingPhoneCallLog"),
                        }
                    }
                };
                var configCollection = orgService.RetrieveMultiple(queryExp_Config);
                var logIncomingPhoneCallEntities = configCollection.Entities.Where(e => e.GetAttributeValue<string>("pocall_name") == "LogIncomingPhoneCall");
                var openIncomingPhoneCallLogEntities = configCollection.Entities.Where(e => e.GetAttributeValue<string>("pocall_name") == "OpenIncomingPhoneCallLog");

                // Only the first record of each name counts, and its value must equal Yes exactly,
                // case included. Any other value, or no record, keeps the switch off.
                if (logIncomingPhoneCallEntities.FirstOrDefault() != null && logIncomingPhoneCallEntities.FirstOrDefault().GetAttributeValue<string>("pocall_value") == "Yes")
                {
                    LogIncomingPhoneCalls = true;
                }
                if (openIncomingPhoneCallLogEntities.FirstOrDefault() != null && openIncomingPhoneCallLogEntities.FirstOrDefault().GetAttributeValue<string>("pocall_value") == "Yes")
                {
                    OpenIncomingPhoneCallLogs = true;
                }
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sets the tab caption from LogVerbose and passes the same flag to any changeLogControl
        /// subscribers.
        /// </summary>
        private void ChangeCallLogTabText()
        {
            if (LogVerbose)
            {
                CallLogTabText = "CALL LOG - VERBOSE";
            }
            else
            {
                CallLogTabText = "CALL LOG";
            }
            if (changeLogControl != null)
            {
                changeLogControl(this, LogVerbose);
            }
        }

        /// <summary>
        /// Writes the editable settings back to the exe config, then reloads and runs Initialize so
        /// the running state follows the file. ExtraQuery and PhoneSystem are not written, so they
        /// keep their file values. True means the save succeeded; the result of LoadSettings is not
        /// checked.
        /// </summary>
        public bool UpdateSettings()
        {
            try
            {
                var exe = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // A key missing from the file gives null here, so its Value throws before Save and
                // nothing is written.
                exe.AppSettings.Settings["LogFilePath"].Value = DefaultFileLocation;
                exe.AppSettings.Settings["IgnoreCallNumberLengthLessThan"].Value = IgnoreNumberLessThan;
                exe.AppSettings.Settings["IgnoreCallNumberStartsWith"].Value = IgnoreNumberStartsWith;
                exe.AppSettings.Settings["CallerIdQueryName"].Value = CallerIDQueryName;
                exe.AppSettings.Settings["CrmUrl"].Value = CRMUrl;
                exe.AppSettings.Settings["LogVerbose"].Value = LogVerbose.ToString();
                exe.AppSettings.Settings["IgnoreNumberContaining"].Value = IgnoreNumberContaining;
                exe.AppSettings.Settings["DialNumberForOutgoingCalls"].Value = DialNumberForOutgoingCalls;
                exe.AppSettings.Settings["SingleInstance"].Value = SingleInstance.ToString();
                // ConfigurationSaveMode.Full writes all configuration properties, not just the
                // changed ones.
                exe.Save(ConfigurationSaveMode.Full);
                ChangeCallLogTabText();
                // Drops the cached appSettings section, so reads through
                // ConfigurationManager.AppSettings see the saved values.
                ConfigurationManager.RefreshSection("appSettings");
                LoadSettings();
                Initialize();
                return true;
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Messages are dropped while LogVerbose is false, and that includes the exceptions caught
        /// throughout this class.
        /// </summary>
        private void AddToVerboseLog(string logMessage)
        {
            if (LogVerbose)
            {
                CallTrace = logMessage;
            }
        }

        /// <summary>
        /// Win32 calls that OpenUri uses to give focus back to whichever window was in front before
        /// the CRM page opened.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Builds the CRM web-resource URL for an inbound call and opens it. Example:
        /// CallerIDQueryName phone, CallId 5551234 and ExtraQuery x=1 give phone=5551234&amp;x=1.
        /// That is escaped to phone%3D5551234%26x%3D1, so the whole query travels in the single
        /// data parameter.
        /// </summary>
        private void OpenUri(PowerPhoneCti.CallLog callLog)
        {
            string crmUrl = CRMUrl;

            string callerIDQueryName = CallerIDQueryName.Trim();
            string crmUrlQuery = ExtraQuery;
            // Adds a leading & when it is missing, so x=1 becomes &x=1 and joins the caller-ID
            // pair.
            if (crmUrlQuery != "" && !crmUrlQuery.StartsWith("&"))
            {
                crmUrlQuery = "&" + crmUrlQuery;
            }

            // Adds the slash before the WebResources path when CRMUrl lacks a trailing one.
            if (!crmUrl.EndsWith("/"))
            {
                crmUrl += "/";
            }

            crmUrl += "WebResources/pocall_/PowerPhone.html?data=" + Uri.EscapeDataString(callerIDQueryName + "=" + callLog.CallId + crmUrlQuery);

            // The foreground window is captured before starting the URL and restored 300 ms later,
            // after the launched handler has had time to take focus.
            IntPtr foregroundWindow = GetForegroundWindow();

            Process.Start(crmUrl);
            System.Threading.Thread.Sleep(300); SetForegroundWindow(foregroundWindow);
        }

        /// <summary>
        /// Records an incoming call as a phone-call activity addressed to the current CRM user,
        /// with direction false, and remembers its id so the Outgoing event can set the end time.
        /// Failures are only written to the verbose trace.
        /// </summary>
        private void CreatePhoneActivity(string callId, DateTime timeStamp)
        {
            try
            {
                var orgService = Connection.OrganizationWebProxyClient != null ? Connection.OrganizationWebProxyClient : (Microsoft.Xrm.Sdk.IOrganizationService)Connection.OrganizationServiceProxy;

                // WhoAmI returns the id of the user the connection acts as, which becomes the
                // party the call is addressed to.
                var userId = ((Microsoft.Crm.Sdk.Messages.WhoAmIResponse)orgService.Execute(
                                new Microsoft.Crm.Sdk.Messages.WhoAmIRequest())).UserId;

                var from = new Microsoft.Xrm.Sdk.Entity("activityparty");
                from["partyid"] = new Microsoft.Xrm.Sdk.EntityReference("systemuser", userId);

                var activity = new Microsoft.Xrm.Sdk.Entity("phonecall");
                // ToUniversalTime treats a local or unspecified time as local and converts it, so
                // CRM receives UTC.
                activity["actualstart"] = timeStamp.ToUniversalTime();
                activity["phonenumber"] = callId;
                activity["to"] = new Microsoft.Xrm.Sdk.Entity[] { from };
                activity["directioncode"] = false;

                Guid phoneCallActivityId = orgService.Create(activity);

                // Added only after Create returns an id, which UpdatePhoneActivity later needs to
                // target the record.
                lstCallData.Add(new _code.CallData
                {
                    PhoneNumber = callId,
                    PhoneCallActivityId = phoneCallActivityId,
                    StartTime = timeStamp
                });

                if (OpenIncomingPhoneCallLogs)
                {
                    string crmUrl = CRMUrl;

                    if (!crmUrl.EndsWith("/"))
                    {
                        crmUrl += "/";
                    }

                    // Guid.ToString gives the id without braces, so the encoded braces %7b and %7D
                    // wrap it in the id parameter.
                    crmUrl = crmUrl + "main.aspx?" + "etn=phonecall&pagetype=entityrecord&id=%7b" + phoneCallActivityId.ToString() + "%7D";
                    Process.Start(crmUrl);
                }
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Updates only actualend: the entity carries just the id and that attribute, so other
        /// fields of the record stay as they are. Errors go to the verbose trace and are not
        /// reported to the caller.
        /// </summary>
        private void UpdatePhoneActivity(_code.CallData callData, DateTime endTime)
        {
            try
            {
                var orgService = Connection.OrganizationWebProxyClient != null ? Connection.OrganizationWebProxyClient : (Microsoft.Xrm.Sdk.IOrganizationService)Connection.OrganizationServiceProxy;

                var activity = new Microsoft.Xrm.Sdk.Entity("phonecall");
                activity.Id = callData.PhoneCallActivityId;
                activity["actualend"] = endTime.ToUniversalTime();
                orgService.Update(activity);
            }
            catch (Exception ex)
            {
                AddToVerboseLog("Exception: " + ex.ToString());
            }
        }
    }

    /// <summary>
    /// Carries a target Uri, fixed by the constructor and exposed read-only through Target.
    /// </summary>
    public class OpenUriRequestedEventArgs : EventArgs
    {
        public OpenUriRequestedEventArgs(Uri target)
        {
            _target = target;
        }

        public Uri Target
        {
            get { return _target; }
        }

        private Uri _target;
    }
}
