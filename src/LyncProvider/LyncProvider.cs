using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;
using PowerPhoneCti;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LyncProvider
{
    /// <summary>
    /// Bridges the running Lync client to the ICtiProvider contract. Calls are reported through
    /// NewCallLog and NewCallStateChanged. Trace text goes out through NewCallTrace. Caller ids
    /// that are too short or match a blocked prefix are filtered out before any log or state event
    /// is raised.
    /// </summary>
    public class LyncProvider : ICtiProvider
    {
        #region Private Variables

        /// <summary>
        /// Whether the this instance of LyncProvider has been successfully initialized
        /// </summary>
        private bool _IsInitialized = false;

        /// <summary>
        /// The Active Line
        /// </summary>
        private Line _ActiveLine = null;

        /// <summary>
        /// The Lync Client instnace
        /// </summary>
        LyncClient _Client = null;

        /// <summary>
        /// Whether the current call is outbound
        /// </summary>
        private bool _IsOutbound = false;

        /// <summary>
        /// The LyncClient's automation module
        /// </summary>
        private Automation _Automation = null;

        /// <summary>
        /// Lyncs Default Prefix
        /// </summary>
        private string LyncPrefix = "sip:";

        /// <summary>
        /// The Lync Callback Length
        /// </summary>
        private int _IgnoreCallCallIdLength = 7;

        /// <summary>
        /// Callback Starts With
        /// </summary>
        private string _IgnoreCallCallIdStartsWith = "";

        /// <summary>
        /// List of Callbackss that starts with
        /// </summary>
        private List<string> _IgnoreCallCallIdStartsWithList = new List<string>();

        /// <summary>
        /// the list of available lines
        /// </summary>
        private List<Line> _AvailableLines = new List<Line>();

        /// <summary>
        /// Synchronization object for ending a conversation
        /// </summary>
        private object _EndConversationLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the provider and connects to the Lync client
        /// </summary>
        public LyncProvider()
        {
            // Construction connects to the running client at once. It throws if the client is not
            // available, so no instance exists without a client.
            InitializeLync();
        }

        #endregion

        #region External Events

        /// <summary>
        /// This event is raised when new call information is available
        /// </summary>
        public event EventHandler<NewCallLogEventArgs> NewCallLog;

        /// <summary>
        /// This event is raised when new trace information is available
        /// </summary>
        public event EventHandler<NewCallTraceEventArgs> NewCallTrace;

        /// <summary>
        /// This event is raised when a call changes state
        /// </summary>
        public event EventHandler<NewCallStateChangedEventArgs> NewCallStateChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the currently selected Line. This is used to select the line used for making outbound calls.
        /// </summary>
        public Line ActiveLine
        {
            get
            {
                return _ActiveLine;
            }

            set
            {
                SetActiveLine(value);
            }
        }

        public List<Line> AvailableLines
        {
            get
            {
                return _AvailableLines;
            }
        }

        /// <summary>
        /// Gets whether the provider has been successfully initialized
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _IsInitialized;
            }
        }

        /// <summary>
        /// Use this property to ignore the call log entry at a later date.  Set this property various times to ensure
        /// that a call log entry that is placed days after the call was made is still blocked.
        /// </summary>
        public int IgnoreCallCallIdLength
        {
            get
            {
                return _IgnoreCallCallIdLength;
            }
            set
            {
                _IgnoreCallCallIdLength = value;
            }
        }

        /// <summary>
        /// Use this property to ignore the call log entry at a later date.  Set this property various times to ensure
        /// that a call log entry that is placed days after the call was made is still blocked.
        /// </summary>
        public string IgnoreCallCallIdStartsWith
        {
            get
            {
                return _IgnoreCallCallIdStartsWith;
            }
            set
            {
                _IgnoreCallCallIdStartsWith = value;
                // Every assignment replaces the whole prefix list. A null or whitespace value
                // clears all prefixes.
                _IgnoreCallCallIdStartsWithList.Clear();

                if (!string.IsNullOrWhiteSpace(_IgnoreCallCallIdStartsWith))
                {
                    // Empty pieces such as those from ",," or a trailing comma are dropped, and so are
                    // pieces of spaces only. Surrounding spaces are kept here and trimmed at
                    // comparison time.
                    _IgnoreCallCallIdStartsWithList.AddRange(_IgnoreCallCallIdStartsWith.Split(new char[] { ',' },
                       StringSplitOptions.RemoveEmptyEntries).Where(piece => piece.TrimStart(' ').Length > 0));
                }
            }
        }

        #endregion

        #region External Event Helper Methods

        /// <summary>
        /// Raises the NewCallLog event with the specified information
        /// </summary>
        /// <param name="callLog">The new call log entry</param>
        protected void OnNewCallLog(CallLog callLog)
        {
            if (NewCallLog != null)
            {
                NewCallLog(this, new NewCallLogEventArgs(callLog));
            }
        }

        /// <summary>
        /// Raises the NewCallTrace event with the specified traceInformation
        /// </summary>
        /// <param name="text">The trace information</param>
        protected void OnNewCallTrace(string text)
        {
            if (NewCallTrace != null)
            {
                NewCallTrace(this, new NewCallTraceEventArgs(text));
            }
        }

        /// <summary>
        /// Raises the NewCallStateChanged informaion with the specified child event information
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The child event (would be the call state change)</param>
        /// <param name="timeStamp">The timestamp of the change</param>
        protected void OnNewCallStateChanged(object sender, ModalityStateChangedEventArgs e, DateTime timeStamp)
        {
            // Call direction is decided only on the first transition out of Disconnected.
            // Connecting means the local user dialled, and Notified means the call is ringing in.
            // The flag stays set until the next such transition, so later state events for the
            // same call reuse it.
            if (e.OldState == ModalityState.Disconnected)
            {
                if (e.NewState == ModalityState.Connecting)
                {
                    _IsOutbound = true;
                }

                if (e.NewState == ModalityState.Notified)
                {
                    _IsOutbound = false;
                }
            }

            // Only Connected and Disconnected are forwarded. Connected is reported as
            // PhoneCallState.Incoming and Disconnected as PhoneCallState.Outgoing. Direction is
            // carried separately in _IsOutbound.
            if (e.NewState == ModalityState.Connected || e.NewState == ModalityState.Disconnected)
            {
                Modality modality = (Modality)sender;

                string callId = null;

                // If several remote participants are present, the last non-self participant in the
                // collection supplies the call id. The call id stays null when only the local user
                // is present, and CheckCallId then blocks the event.
                foreach (Participant participant in modality.Conversation.Participants)
                {
                    if (!participant.IsSelf)
                    {
                        callId = GetPhoneNumberFromUri(participant);
                    }
                }

                PhoneCallState state;
                if (e.NewState == ModalityState.Connected)
                    state = PhoneCallState.Incoming;
                else
                    state = PhoneCallState.Outgoing;

                // An event is raised only when the id passes the length and prefix rules, so a
                // remote party with no tel: number produces no state event at all.
                if (CheckCallId(callId))
                {
                    if (NewCallStateChanged != null)
                    {
                        NewCallStateChanged(this, new NewCallStateChangedEventArgs(callId,
                            state, _IsOutbound, timeStamp));
                    }
                }
            }
        }

        #endregion

        #region General Helper Methods

        /// <summary>
        /// This method retrieves the phone number from the Lync URI
        /// </summary>
        /// <param name="participant"></param>
        /// <returns>the phone number or null if the Lync URI cant be parsed properly</returns>
        private static string GetPhoneNumberFromUri(Participant participant)
        {
            string fullUri = participant.Contact.Uri;

            string phoneNumber = null;

            // A "tel:" URI carries the number directly. For example, "tel:+12345678" splits on ':'
            // to give "+12345678". Any other URI, such as a sip: contact, falls back to the
            // contact's work phone endpoint. The result is null when neither yields a tel: number.
            if (fullUri.StartsWith("tel:"))
            {
                phoneNumber = fullUri.Split(':')[1];
            }
            else
            {
                ContactEndpoint ce = null;
                if (participant.Contact.Settings.ContainsKey(ContactSetting.WorkPhone))
                {
                    ce = (ContactEndpoint)participant.Contact.Settings[ContactSetting.WorkPhone];
                    if (ce != null)
                    {
                        string newUri = ce.Uri;

                        if (newUri.StartsWith("tel:"))
                        {
                            phoneNumber = newUri.Split(':')[1];
                        }
                    }
                }
            }

            return phoneNumber;
        }

        /// <summary>
        /// Makes a call to the specified number
        /// </summary>
        /// <param name="number"></param>
        public void MakeCall(string number)
        {
            // The active line name has the form "Lync:<user>", as built in InitializeLync. Index 1
            // is the user part. ActiveLine must be set before calling, and the name must contain a
            // ':'.
            string callId = _ActiveLine.Name.Split(':')[1];

            // The call is placed only when the active line belongs to the signed-in client. Its
            // URI is "sip:" followed by the user part from the line name, so a line for another
            // account is refused.
            if (_Client != null && _Client.Uri == LyncPrefix + callId.TrimStart(' '))
            {
                /// Set the Modality the Automation should use to start a new conversation
                AutomationModalities modalities = AutomationModalities.Audio;
                Dictionary<AutomationModalitySettings, object> settings = new Dictionary<AutomationModalitySettings, object>();

                _Automation = LyncClient.GetAutomation();

                if (_Automation != null)
                {
                    /// Initiate the ID of the invitee for the new conversation
                    List<string> invitee = new List<string>(1);
                    invitee.Add(number);

                    try
                    {
                        // The conversation starts asynchronously. Completion is handled in
                        // DispatchMakeCallCallback, which relies on _Automation still holding the
                        // same instance.
                        _Automation.BeginStartConversation(modalities, invitee, settings, DispatchMakeCallCallback, null);
                    }
                    catch (LyncClientException lyncClientException)
                    {
                        // A failure from the Lync client is rethrown as a plain Exception with the
                        // original text appended to the message.
                        throw new Exception("LyncClientException" + lyncClientException);
                    }
                }
                else
                {
                    throw new Exception("LyncProvider configuration error - Unable to call Lync Automation");
                }
            }
            else
            {
                throw new Exception("LyncProvider selected Line is invalid - This Line does not represent " +
                    "a Lync Contact");
            }
        }

        /// <summary>
        /// This method is the private callback for starting a conversation
        /// </summary>
        /// <param name="ar"></param>
        private void DispatchMakeCallCallback(IAsyncResult ar)
        {
            try
            {
                // EndStartConversation must be called to complete the asynchronous start. Any
                // LyncClientException it raises surfaces here, on the callback's thread, where no
                // caller can catch it, so it goes out as trace text.
                _Automation.EndStartConversation(ar);
            }
            catch (LyncClientException ex)
            {
                OnNewCallTrace("LynkException" + ex);
            }
        }

        /// <summary>
        /// Shuts down and unhooks the Lync client
        /// </summary>
        public void ShutDown()
        {
            // After shutdown, AvailableLines returns null, and MakeCall cannot be used until a new
            // line is set. Clearing the line unhooks the client's conversation events and drops the
            // client.
            SetActiveLine(null);
            _AvailableLines = null;
        }

        #endregion

        #region Lync Event Handlers

        /// <summary>
        /// This method is the callback link which responds to an incoming call
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            // Only the audio/video modality is watched, so instant-message-only conversations
            // produce trace events but no call state events. The handlers are attached before
            // ProcessNewCall runs, so state changes that follow are not missed.
            e.Conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged +=
                            new EventHandler<ModalityStateChangedEventArgs>(Modalities_ModalityStateChanged);

            e.Conversation.ParticipantAdded += new EventHandler<ParticipantCollectionChangedEventArgs>(
                Conversation_ParticipantAdded);

            e.Conversation.StateChanged += new EventHandler<ConversationStateChangedEventArgs>(
                Conversation_StateChanged);

            // One timestamp is taken per event on arrival, so every trace block for that event
            // shows the same time.
            DateTime timeStamp = DateTime.Now;

            ProcessNewCall(e.Conversation, timeStamp);
        }

        private void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            DateTime timeStamp = DateTime.Now;
            OnParticipantAdded(sender, e, timeStamp);
        }

        private void Conversation_StateChanged(object sender, ConversationStateChangedEventArgs e)
        {
            DateTime timeStamp = DateTime.Now;
            OnConversationStateChanged(sender, e, timeStamp);
        }

        private void Modalities_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            DateTime timeStamp = DateTime.Now;
            // The state event is raised before the trace text, so subscribers see the call state
            // first.
            OnNewCallStateChanged(sender, e, timeStamp);
            OnModalityStateChanged(sender, e, timeStamp);
        }

        #endregion

        #region Initialization Methods

        /// <summary>
        /// This method connects the Lync Client and ensures proper automation is occurring
        /// </summary>
        private void InitializeLync()
        {
            try
            {
                /// Get the running Lync client and register its line
                LyncClient client = LyncClient.GetClient(false);

                // The provider counts as initialized as soon as the running client is found. A
                // client that was not started by the user, or is missing, makes construction
                // throw.
                _IsInitialized = true;
                // The client URI, for example "sip:user@domain", yields "user@domain". The
                // resulting line name "Lync:user@domain" is what SelectNewActiveClient and
                // MakeCall compare against.
                string lyncUsername = client.Uri.Split(':')[1];
                _AvailableLines.Add(new Line() { Id = 0, Name = "Lync:" + lyncUsername });
            }
            catch (ClientNotFoundException clientNotFoundException)
            {
                throw new Exception("LynkException", clientNotFoundException);
            }
            catch (NotStartedByUserException notStartedByUserException)
            {
                throw new Exception("LynkException", notStartedByUserException);
            }
            catch (LyncClientException lyncClientException)
            {
                throw new Exception("LynkException", lyncClientException);
            }
            catch (SystemException systemException)
            {
                // The exception types listed in IsSystemException are wrapped with their text in
                // the message. Any other SystemException is rethrown unchanged, keeping its stack
                // trace.
                if (IsSystemException(systemException))
                {
                    throw new Exception("LynkException" + systemException);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets the Lync line to new value
        /// </summary>
        /// <param name="newActiveLine"></param>
        private void SetActiveLine(Line newActiveLine)
        {
            // The handler is detached from the previous client first, so switching lines never
            // leaves ConversationAdded subscribed twice.
            if (_Client != null)
            {
                _Client.ConversationManager.ConversationAdded -= ConversationManager_ConversationAdded;
                _Client = null;
            }

            if (newActiveLine != null)
            {
                // A line that does not match the signed-in user gives a null client. That line
                // still becomes active, but no conversation events are hooked and MakeCall will
                // refuse it.
                _Client = SelectNewActiveClient(newActiveLine);

                if (_Client != null)
                {
                    try
                    {
                        _Client.ConversationManager.ConversationAdded += ConversationManager_ConversationAdded;
                    }
                    catch (Exception ex)
                    {
                        // If the subscription fails, the active line is cleared, so the provider
                        // is not left pointing at a line without events.
                        _ActiveLine = null;
                        throw new Exception("LyncProvider configuration error - Unable to register callback events", ex);
                    }
                }
            }

            _ActiveLine = newActiveLine;
        }

        /// <summary>
        /// Returns the Lync client that matches the specified line
        /// </summary>
        /// <param name="newActiveLine"></param>
        private LyncClient SelectNewActiveClient(Line newActiveLine)
        {
            LyncClient client = LyncClient.GetClient(false);
            string callId = client.Uri.Split(':')[1];

            // The match is by exact, case-sensitive string comparison against "Lync:" plus the
            // user part of the client URI.
            if (newActiveLine.Name == "Lync:" + callId)
            {
                return client;
            }

            return null;
        }

        #endregion

        #region Debug & Tracing Methods

        /// <summary>
        /// Returns a string representing the conversation
        /// </summary>
        /// <param name="conversation"></param>
        /// <returns></returns>
        private string GetConversationString(Conversation conversation)
        {
            StringBuilder info = new StringBuilder();
            info.AppendLine("------------------------------------------------------------");
            // Reads the Subject property. A conversation with no subject value shows an empty one.
            info.AppendLine("        Conversation Subject: " +
                Convert.ToString(conversation.Properties[ConversationProperty.Subject]));
            info.AppendLine("        Conversation State: " + conversation.State);
            info.AppendLine("------------------------------------------------------------");

            return info.ToString();
        }

        /// <summary>
        /// Returns a string representing the modality information
        /// </summary>
        /// <param name="state"></param>
        /// <param name="conversation"></param>
        /// <returns></returns>
        private string GetModalityString(ModalityState state, Conversation conversation)
        {
            StringBuilder info = new StringBuilder();
            Participant self = null;
            Participant other = null;

            IList<Participant> participants = conversation.Participants;

            // In any state but Connecting (Notified, as called from OnModalityStateChanged) the
            // remote party rang in, so "self" holds the local user and "other" the caller. In the
            // Connecting state the local user placed the call and the roles are swapped, so the
            // Caller lines always describe whoever initiated the call.
            if (state != ModalityState.Connecting)
            {
                foreach (Participant participant in participants)
                {
                    if (participant.IsSelf)
                        self = participant;
                    else
                        other = participant;
                }
            }
            else
            {
                foreach (Participant participant in participants)
                {
                    if (participant.IsSelf)
                        other = participant;
                    else
                        self = participant;
                }
            }

            info.AppendLine("------------------------------------------------------------");
            if (state == ModalityState.Connecting)
            {
                info.AppendLine("        Outbound Call");
            }
            else
            {
                info.AppendLine("        Inbound Call");
            }

            // At least one self and one non-self participant must be present, or these lines fail
            // on a null participant.
            info.AppendLine("        Caller Name: " + other.Contact.GetContactInformation(ContactInformationType.DisplayName));
            info.AppendLine("        Caller ID:   " + other.Contact.Uri);
            info.AppendLine("        Called Name: " + self.Contact.GetContactInformation(ContactInformationType.DisplayName));
            info.AppendLine("        Called ID:   " + self.Contact.Uri);
            info.AppendLine("------------------------------------------------------------");

            return info.ToString();
        }

        #endregion

        #region Get Information Methods

        /// <summary>
        /// Retrieves the call log entry associated with the current call
        /// </summary>
        /// <param name="callId"></param>
        /// <param name="callName"></param>
        /// <param name="type"></param>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        private CallLog GetCallLog(string callId, string callName, CallType type, DateTime timeStamp)
        {
            return new CallLog()
            {
                CallId = callId,
                CallName = callName,
                TimeStamp = timeStamp,
                Type = type
            };
        }

        #endregion

        #region Trace Methods

        /// <summary>
        /// Writes the contact participant information
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="timeStamp"></param>
        private void OnParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e, DateTime timeStamp)
        {
            Conversation c = (Conversation)sender;
            string name = e.Participant.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString();

            StringBuilder info = new StringBuilder();
            info.AppendLine();
            // "hh" is a 12-hour clock with no AM/PM marker, so morning and evening times look the
            // same. The fraction shows seven digits of sub-second precision.
            info.AppendLine(timeStamp.ToString("hh:mm:ss.fffffff") + " - Participant -------------------");
            info.AppendLine("--------------------------------------------------");
            info.AppendLine("       " + name);
            info.AppendLine("--------------------------------------------------");
            info.AppendLine();
            info.AppendLine(GetConversationString(c));
            info.AppendLine(timeStamp.ToString("hh:mm:ss.fffffff") + " - Participant -------------------");
            OnNewCallTrace(info.ToString());
        }

        /// <summary>
        /// Writes the conversation state information
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="timeStamp"></param>
        private void OnConversationStateChanged(object sender, ConversationStateChangedEventArgs e, DateTime timeStamp)
        {
            Conversation c = (Conversation)sender;
            ConversationState newState = e.NewState;
            ConversationState oldState = e.OldState;

            StringBuilder info = new StringBuilder();
            info.AppendLine();
            info.AppendLine(timeStamp.ToString("hh:mm:ss.fffffff") + " - Conversation State Changed ----");
            info.AppendLine("--------------------------------------------------");
            info.AppendLine("       New State: " + newState.ToString());
            info.AppendLine("       Old State: " + oldState.ToString());
            info.AppendLine("--------------------------------------------------");

            info.AppendLine();
            info.AppendLine(GetConversationString(c));
            info.AppendLine(timeStamp.ToString("hh:mm:ss.fffffff") + " - Conversation State Changed ----");
            OnNewCallTrace(info.ToString());
        }

        /// <summary>
        /// Writes the conversation modal information
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="timeStamp"></param>
        private void OnModalityStateChanged(object sender, ModalityStateChangedEventArgs e, DateTime timeStamp)
        {
            Modality m = (Modality)sender;
            ModalityState newState = e.NewState;
            ModalityState oldState = e.OldState;
            Conversation c = m.Conversation;

            StringBuilder info = new StringBuilder();
            info.AppendLine();
            info.AppendLine(timeStamp.ToString("hh:mm:ss.fffffff") + " - Modality State Changed -------");
            info.AppendLine("--------------------------------------------------");
            info.AppendLine("       New State: " + newState.ToString());
            info.AppendLine("       Old State: " + oldState.ToString());
            info.AppendLine("--------------------------------------------------");

            info.AppendLine();
            info.AppendLine(GetConversationString(c));
            if (newState == ModalityState.Connecting ||
                newState == ModalityState.Notified)
            {
                info.AppendLine(GetModalityString(newState, c));
            }
            info.AppendLine(timeStamp.ToString("hh:mm:ss.fffffff") + " - Modality State Changed -------");
            OnNewCallTrace(info.ToString());
        }

        /// <summary>
        /// Writes out the ProcessNewCall
        /// </summary>
        /// <param name="conversation"></param>
        /// <param name="timeStamp"></param>
        private void ProcessNewCall(Conversation conversation, DateTime timeStamp)
        {
            bool raiseCallLog = false;

            string callId = "";
            string callName = "";
            CallType type = CallType.Outbound;

            // Only an outbound call, where the modality is still Connecting, fills callId. For an
            // inbound call callId stays empty, so CheckCallId rejects it and no call log is raised
            // at this point. callName is never filled and is always sent empty.
            if (conversation.Modalities.ContainsKey(ModalityTypes.AudioVideo))
            {
                if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connecting)
                {
                    // This is an outbound call
                    Participant other = null;
                    foreach (Participant participant in conversation.Participants)
                    {
                        if (!participant.IsSelf)
                        {
                            other = participant;

                            string fullUri = other.Contact.Uri;
                            // This repeats the extraction in GetPhoneNumberFromUri. A change to
                            // the parsing rules needs to be made in both places.
                            if (fullUri.StartsWith("tel:"))
                            {
                                callId = fullUri.Split(':')[1];
                            }
                            else
                            {
                                ContactEndpoint ce = null;
                                if (other.Contact.Settings.ContainsKey(ContactSetting.WorkPhone))
                                {
                                    ce = (ContactEndpoint)other.Contact.Settings[ContactSetting.WorkPhone];
                                    if (ce != null)
                                    {
                                        string newUri = ce.Uri;

                                        if (newUri.StartsWith("tel:"))
                                        {
                                            callId = newUri.Split(':')[1];
                                        }
                                    }
                                }
                            }
                        }
                    }
                    type = CallType.Outbound;
                }
                else
                {
                    // This is an inbound call
                    type = CallType.Inbound;
                }
            }

            if (CheckCallId(callId))
            {
                raiseCallLog = true;
            }

            // The log entry carries the timestamp taken when the conversation was added, not the
            // time of this check.
            if (raiseCallLog)
            {
                // Raise the call log event so that customer can collect a call log entry
                OnNewCallLog(GetCallLog(callId, callName, type, timeStamp));
            }
        }

        #endregion

        #region Security Methods

        /// <summary>
        /// Checks to see whether the callid should be ignored due to Security settings
        /// </summary>
        /// <param name="callId"></param>
        /// <returns></returns>
        private bool CheckCallId(string callId)
        {
            // Returns true when the id may be reported. An id is rejected when it is blank, when
            // it starts with a blocked prefix, or when it is shorter than IgnoreCallCallIdLength
            // after trimming. With the default of 7, "123456" is rejected and "1234567" passes. A
            // length of 0 or less turns the length rule off.
            if (string.IsNullOrWhiteSpace(callId) ||
                CallIgnoreCheck(callId) ||
                (callId.Trim().Length < _IgnoreCallCallIdLength))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true if the callId is to be ignored by this instance of the CTI Provider
        /// </summary>
        /// <param name="callId"></param>
        /// <returns></returns>
        private bool CallIgnoreCheck(string callId)
        {
            bool callIdShouldBeIgnored = false;

            if (!string.IsNullOrWhiteSpace(callId))
            {
                foreach (string preventCallback in _IgnoreCallCallIdStartsWithList)
                {
                    // Prefixes compare case-insensitively with leading spaces removed from the
                    // prefix. For example, the setting "0800, 0900" blocks ids starting with
                    // "0800" or "0900". The call id itself is not trimmed, so an id with a leading
                    // space does not match.
                    if (callId.StartsWith(preventCallback.TrimStart(' '), StringComparison.OrdinalIgnoreCase))
                    {
                        callIdShouldBeIgnored = true;
                        break;
                    }
                }
            }

            return callIdShouldBeIgnored;
        }



        #endregion

        #region Helper Methods

        private bool IsSystemException(SystemException systemException)
        {
            // Returns true only for the listed runtime exception types. InitializeLync wraps these
            // and rethrows everything else as it is.
            if (!(systemException is NotImplementedException) &&
                !(systemException is ArgumentException) &&
                !(systemException is NullReferenceException) &&
                !(systemException is NotSupportedException) &&
                !(systemException is ArgumentOutOfRangeException) &&
                !(systemException is IndexOutOfRangeException) &&
                !(systemException is InvalidOperationException) &&
                !(systemException is TypeLoadException) &&
                !(systemException is TypeInitializationException) &&
                !(systemException is InvalidCastException))
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
