/*
 * Runs the program's jobs through MainWindowViewModel and ConnectionViewModel, using the Lync
 * client and FakeOrganizationService, against the real application config file. The constructor
 * keeps the file's text, and Dispose writes it back, so a test may save settings without affecting
 * the next one. StartViewModel loads settings, initializes and picks the first line. ConnectCrm
 * then hands a fake CRM service to the program through the connection dialog's view model. Calls
 * rung in on the client then pass through the provider and view model, and the tests read the
 * results from the fake service's Created and Updated lists, the trace text or the config.
 */
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using PowerPhone.Helper;
using PowerPhone.ViewModel;
using PowerPhoneCti;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using Xunit;

namespace PowerPhone.Tests
{
    /// <summary>
    /// The program's jobs through its view models, joined as MainWindow joins them. Each test puts
    /// the config file back as it found it.
    /// </summary>
    public class PowerPhoneTests : IDisposable
    {
        /// <summary>
        /// The file that ConfigHelper reads and writes, so saved settings land here.
        /// </summary>
        private readonly string _configPath = ConfigHelper.GetConfig().FilePath;
        private readonly string _configText;
        private readonly LyncClient _client = LyncClient.SignIn("sip:alice@example.com");

        public PowerPhoneTests()
        {
            _configText = File.ReadAllText(_configPath);
        }

        public void Dispose()
        {
            File.WriteAllText(_configPath, _configText);
            // Without this refresh, ConfigurationManager could keep serving appSettings values
            // cached during the test after the file was restored.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Starts the view model as MainWindow does and selects the Lync line
        /// </summary>
        private MainWindowViewModel StartViewModel()
        {
            MainWindowViewModel viewModel = new MainWindowViewModel();
            viewModel.LoadSettings();
            viewModel.Initialize();
            // Indexing the first line assumes Initialize filled AvailableLines from the signed-in
            // client; with no lines this throws.
            viewModel.SelectedLine = viewModel.AvailableLines[0];
            return viewModel;
        }

        /// <summary>
        /// Hands in a CRM connection through the connection dialog's view model
        /// </summary>
        private FakeOrganizationService ConnectCrm(MainWindowViewModel viewModel, string logIncomingPhoneCall)
        {
            FakeOrganizationService service = new FakeOrganizationService(logIncomingPhoneCall);
            // The dialog gets the main view model's own collections, so selecting
            // AvailableLines[0] here refers to the same Line object.
            ConnectionViewModel connection = new ConnectionViewModel(viewModel.AvailableLines, viewModel.AvailablePhoneSystems);
            connection.SelectedLine = viewModel.AvailableLines[0];
            connection.CrmSvc = new CrmServiceClient(service);
            // A valid connection needs both a selected line and a ready service, as the dialog
            // test below shows.
            connection.Connect(true);
            Assert.True(connection.IsValidConnection);
            return service;
        }

        private void RingIn(string number)
        {
            Conversation call = _client.ConversationManager.RingIn(new Contact("tel:" + number, number));
            call.Answer();
            call.HangUp();
        }

        [Theory]
        [InlineData("Yes", 1)]
        [InlineData("No", 0)]
        public void IncomingCallIsLoggedToCrmWhenConfigured(string logIncomingPhoneCall, int activities)
        {
            MainWindowViewModel viewModel = StartViewModel();
            FakeOrganizationService service = ConnectCrm(viewModel, logIncomingPhoneCall);

            Conversation call = _client.ConversationManager.RingIn(new Contact("tel:5557654321", "Caller"));
            call.Answer();
            // With "Yes", the phonecall activity is created when the call is answered, and nothing
            // is updated yet. With "No", nothing is ever written.
            Assert.Equal(activities, service.Created.Count);
            Assert.Empty(service.Updated);
            call.HangUp();

            // Hanging up adds the update that closes the activity, only when logging is on.
            Assert.Equal(activities, service.Updated.Count);
            if (activities == 1)
            {
                Entity activity = service.Created[0];
                Assert.Equal("phonecall", activity.LogicalName);
                // The number is stored without "tel:". A directioncode of false marks the call as
                // incoming, and the "to" party is the user that WhoAmI returned.
                Assert.Equal("5557654321", activity["phonenumber"]);
                Assert.Equal(false, activity["directioncode"]);
                Assert.Equal(service.UserId, ((Entity[])activity["to"])[0].GetAttributeValue<EntityReference>("partyid").Id);
                // The update targets the created record by its Id.
                Assert.Equal(activity.Id, service.Updated[0].Id);
                Assert.True(service.Updated[0].Contains("actualend"));
            }
        }

        [Fact]
        public void DialPadFormatsTheNumberAndBackRemovesADigit()
        {
            // No Initialize is needed for the dial pad. Seven digits format as "155-5123", ten as
            // "(155) 512-3456" and eleven as "1-555-123-4567". Removing a digit goes back to the
            // ten-digit form.
            MainWindowViewModel viewModel = new MainWindowViewModel();
            foreach (char digit in "1555123")
            {
                viewModel.SetPhoneNumberDigit(digit.ToString());
            }
            Assert.Equal("155-5123", viewModel.PhoneNumber);

            foreach (char digit in "456")
            {
                viewModel.SetPhoneNumberDigit(digit.ToString());
            }
            Assert.Equal("(155) 512-3456", viewModel.PhoneNumber);

            viewModel.SetPhoneNumberDigit("7");
            Assert.Equal("1-555-123-4567", viewModel.PhoneNumber);

            viewModel.RemovePhoneNumberDigit();
            Assert.Equal("(155) 512-3456", viewModel.PhoneNumber);
        }

        [Fact]
        public void SavedSettingsAreReloadedAndApplyToTheProvider()
        {
            // Clears the threshold first, so a value already saved in the config cannot affect the
            // settings loaded next.
            ConfigHelper.UpdateConfig(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("IgnoreCallNumberLengthLessThan", "")
            }, ConfigHelper.GetConfig());
            MainWindowViewModel viewModel = StartViewModel();
            FakeOrganizationService service = ConnectCrm(viewModel, "Yes");

            viewModel.IgnoreNumberLessThan = "11";
            viewModel.CallerIDQueryName = "telephone1";
            // UpdateSettings both saves the values and applies them to the running provider, as
            // the calls below show.
            Assert.True(viewModel.UpdateSettings());

            // A fresh view model reads the saved values back from the config file.
            MainWindowViewModel reloaded = new MainWindowViewModel();
            Assert.True(reloaded.LoadSettings());
            Assert.Equal("11", reloaded.IgnoreNumberLessThan);
            Assert.Equal("telephone1", reloaded.CallerIDQueryName);

            // "5557654321" has 10 digits, fewer than 11, so no activity is created. "15557654321"
            // has 11 digits, so it is logged.
            RingIn("5557654321");
            Assert.Empty(service.Created);
            RingIn("15557654321");
            Assert.Equal("15557654321", Assert.Single(service.Created)["phonenumber"]);
        }

        [Fact]
        public void TraceIsCollectedOnlyWhenVerbose()
        {
            MainWindowViewModel viewModel = StartViewModel();
            bool? logControlVerbose = null;
            viewModel.changeLogControl += (sender, logVerbose) => logControlVerbose = logVerbose;

            RingIn("5557654321");
            // When not verbose, a call adds no trace text and the tab keeps its plain title.
            Assert.Equal(string.Empty, viewModel.CallTrace);
            Assert.Equal("CALL LOG", viewModel.CallLogTabText);

            viewModel.LogVerbose = true;
            // Applying verbose mode changes the tab title and raises changeLogControl with true.
            viewModel.UpdateSettings();
            Assert.Equal("CALL LOG - VERBOSE", viewModel.CallLogTabText);
            Assert.True(logControlVerbose);

            RingIn("5557654321");
            Assert.Contains("Modality State Changed", viewModel.CallTrace);

            // ClearLog(true) empties the collected trace.
            viewModel.ClearLog(true);
            Assert.Equal(string.Empty, viewModel.CallTrace);
        }

        [Fact]
        public void ConnectionDialogChecksAndStoresItsChoices()
        {
            ObservableCollection<Line> lines = new ObservableCollection<Line>
            {
                new Line() { Id = 0, Name = "Lync:alice@example.com" },
                new Line() { Id = 1, Name = "Lync:bob@example.com" }
            };
            ObservableCollection<PhoneSystem> phoneSystems = new ObservableCollection<PhoneSystem>
            {
                new PhoneSystem() { Name = "Tapi Compliant" },
                new PhoneSystem() { Name = "Skype/Lync" }
            };
            ConnectionViewModel connection = new ConnectionViewModel(lines, phoneSystems);
            // With the config as found, the dialog defaults to the second phone system and selects
            // no line.
            Assert.Same(phoneSystems[1], connection.SelectedPhoneSystem);
            Assert.Null(connection.SelectedLine);

            connection.CrmSvc = new CrmServiceClient(new FakeOrganizationService("Yes"));
            // A ready service without a selected line is refused with an error message.
            connection.Connect(true);
            Assert.False(connection.IsValidConnection);
            Assert.NotEmpty(connection.ErrorMessage);

            connection.SelectedLine = lines[1];
            // A connection without a service is not ready, so even with a line selected the dialog
            // stays invalid.
            connection.CrmSvc = new CrmServiceClient(null);
            connection.Connect(true);
            Assert.False(connection.IsValidConnection);

            connection.SelectedPhoneSystem = phoneSystems[0];
            // Saves only the phone system; a new dialog view model picks it up from the config.
            connection.SaveSelectedPhoneSystem();
            Assert.Same(phoneSystems[0], new ConnectionViewModel(lines, phoneSystems).SelectedPhoneSystem);

            connection.SelectedPhoneSystem = phoneSystems[1];
            connection.CrmUrl = "https://crm.example.com/";
            // Saves the phone system, the line and the CRM URL. A reopened dialog restores the
            // same objects from the collections it was given, and the URL keeps its trailing
            // slash.
            connection.SaveSettings();
            ConnectionViewModel reopened = new ConnectionViewModel(lines, phoneSystems);
            Assert.Same(phoneSystems[1], reopened.SelectedPhoneSystem);
            Assert.Same(lines[1], reopened.SelectedLine);
            Assert.Equal("https://crm.example.com/", ConfigHelper.GetValue("CrmUrl", ConfigHelper.GetConfig()));
        }

        [Fact]
        public void LocalServiceIsReachableAtTheUriInTheConfigUntilShutdown()
        {
            MainWindowViewModel viewModel = new MainWindowViewModel();
            // Hosts the local service and stores its localhost HTTP address under the "URI" key.
            viewModel.InitializeWCFService();
            string uri = ConfigHelper.GetValue("URI", ConfigHelper.GetConfig());
            Assert.StartsWith("http://localhost:", uri);

            ChannelFactory<IPowerPhoneService> factory = new ChannelFactory<IPowerPhoneService>(new BasicHttpBinding(), uri);
            // GetVersion returns the version of the assembly that holds PowerPhoneService.
            Assert.Equal(typeof(PowerPhoneService).Assembly.GetName().Version.ToString(), factory.CreateChannel().GetVersion());

            viewModel.ShutdownWCFService();
            // ThrowsAny also accepts exceptions derived from CommunicationException, such as a
            // missing endpoint once the host has closed.
            Assert.ThrowsAny<CommunicationException>(() => factory.CreateChannel().GetVersion());
        }
    }
}
