/*
 * Drives LyncProvider against an in-process Lync client and checks the events it raises. xUnit
 * builds a new instance of the class for each test, so each test signs in a client, creates a
 * provider on its first line, and collects call logs, call states and trace text into its own
 * lists. Calls are rung in, answered and hung up on the client, and the tests then check the
 * recorded lists. The assembly attribute runs all tests one at a time. This matters because
 * PowerPhoneTests in the same assembly rewrites the shared config file and signs in the same
 * client.
 */
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using PowerPhoneCti;
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerPhone.Tests
{
    /// <summary>
    /// LyncProvider as PowerPhone uses it, on the Lync client stand-in.
    /// </summary>
    public class LyncProviderTests
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the client is signed in when the
        /// provider is built; the last test shows construction fails once it is signed out.
        /// </summary>
        private readonly LyncClient _client = LyncClient.SignIn("sip:alice@example.com");
        private readonly LyncProvider.LyncProvider _provider;
        private readonly List<CallLog> _callLogs = new List<CallLog>();
        private readonly List<NewCallStateChangedEventArgs> _states = new List<NewCallStateChangedEventArgs>();
        private readonly List<string> _traces = new List<string>();

        public LyncProviderTests()
        {
            _provider = new LyncProvider.LyncProvider();
            // The expected line name is "Lync:" followed by the signed-in account without its
            // "sip:" prefix, as the first test checks.
            _provider.ActiveLine = _provider.AvailableLines[0];
            _provider.NewCallLog += (sender, e) => _callLogs.Add(e.CallLog);
            _provider.NewCallStateChanged += (sender, e) => _states.Add(e);
            _provider.NewCallTrace += (sender, e) => _traces.Add(e.Text);
        }

        /// <summary>
        /// A full inbound call. Each call the provider reports adds two state events, Incoming and
        /// then Outgoing, as the second test shows.
        /// </summary>
        private Conversation RingIn(Contact caller)
        {
            Conversation call = _client.ConversationManager.RingIn(caller);
            call.Answer();
            call.HangUp();
            return call;
        }

        /// <summary>
        /// The contact's display name is the bare number, and its URI is that number with "tel:" in
        /// front.
        /// </summary>
        private void RingIn(string number)
        {
            RingIn(new Contact("tel:" + number, number));
        }

        [Fact]
        public void DialOutLogsOutboundCallAndReportsItsStates()
        {
            Assert.Equal("Lync:alice@example.com", _provider.ActiveLine.Name);

            _provider.MakeCall("5551234567");
            // MakeCall is expected to start a conversation on the client, and the test answers and
            // ends it itself.
            Conversation call = _client.ConversationManager.Conversations[0];
            call.Answer();
            call.HangUp();

            // Only outbound calls produce a call log; inbound calls produce none.
            CallLog callLog = Assert.Single(_callLogs);
            Assert.Equal("5551234567", callLog.CallId);
            Assert.Equal(CallType.Outbound, callLog.Type);
            Assert.Equal(new[] { PhoneCallState.Incoming, PhoneCallState.Outgoing }, _states.ConvertAll(s => s.CallState).ToArray());
            Assert.All(_states, s => Assert.Equal("5551234567", s.CallId));
            Assert.All(_states, s => Assert.False(s.IsIncomingCallDirection));

            // An empty number does not throw here; the provider is expected to report it as a
            // trace that starts with this text.
            _provider.MakeCall("");
            Assert.Contains(_traces, t => t.StartsWith("LynkException"));
        }

        [Fact]
        public void IncomingCallsReportTheirNumberAsInbound()
        {
            RingIn("5557654321");
            Contact contact = new Contact("sip:bob@example.com", "Bob");
            // When the contact has a work phone, that number without "tel:" is the reported call
            // ID, not the contact's SIP URI.
            contact.Settings[ContactSetting.WorkPhone] = new ContactEndpoint("tel:+4930123456");
            RingIn(contact);

            Assert.Empty(_callLogs);
            Assert.Equal(new[] { "5557654321", "5557654321", "+4930123456", "+4930123456" }, _states.ConvertAll(s => s.CallId));
            Assert.Equal(new[] { PhoneCallState.Incoming, PhoneCallState.Outgoing, PhoneCallState.Incoming, PhoneCallState.Outgoing },
                _states.ConvertAll(s => s.CallState).ToArray());
            Assert.All(_states, s => Assert.True(s.IsIncomingCallDirection));

            // After ShutDown, a further call adds no states and no traces.
            _provider.ShutDown();
            int traces = _traces.Count;
            RingIn("5557654321");
            Assert.Equal(4, _states.Count);
            Assert.Equal(traces, _traces.Count);
        }

        [Fact]
        public void IgnoreRulesFilterCallerIds()
        {
            // "123456" has 6 digits, fewer than 7, so it is ignored. "09001234567" matches the
            // "0900" prefix. Blank entries and spaces in the list are tolerated.
            _provider.IgnoreCallCallIdLength = 7;
            _provider.IgnoreCallCallIdStartsWith = "0800, 0900,,";
            RingIn("123456");
            RingIn("09001234567");
            RingIn(new Contact("sip:carol@example.com", "Carol"));
            Assert.Empty(_states);

            // "+AB12345678" has 11 digits, so length does not rule it out; it is ignored by the
            // "+ab" prefix, which shows that prefix matching ignores case.
            _provider.IgnoreCallCallIdStartsWith = "+ab, ";
            RingIn("+AB12345678");
            Assert.Empty(_states);

            _provider.IgnoreCallCallIdLength = 0;
            // A length of 0 turns the length rule off. The blank entry still in the prefix list
            // does not match "123", so both of its states arrive.
            RingIn("123");
            Assert.Equal(new[] { "123", "123" }, _states.ConvertAll(s => s.CallId));
        }

        [Fact]
        public void RefusesLineOfAnotherAccountAndMissingClient()
        {
            // The line names a different account, so MakeCall throws a plain Exception before any
            // conversation is started.
            _provider.ActiveLine = new Line() { Id = 1, Name = "Lync:mallory@example.com" };
            Assert.Throws<Exception>(() => _provider.MakeCall("5551234567"));
            Assert.Empty(_client.ConversationManager.Conversations);

            _client.SignOut();
            // The provider constructor wraps ClientNotFoundException in an Exception.
            Exception error = Assert.Throws<Exception>(() => new LyncProvider.LyncProvider());
            Assert.IsType<ClientNotFoundException>(error.InnerException);
        }

        [Fact]
        public void TracesModalityAndParticipantChanges()
        {
            RingIn("5557654321");

            Assert.Contains(_traces, t => t.Contains("Participant") && t.Contains("5557654321"));
            // Modality traces carry the new state, the direction and the raw caller URI, including
            // "tel:".
            Assert.Contains(_traces, t => t.Contains("Modality State Changed") && t.Contains("New State: Notified")
                && t.Contains("Inbound Call") && t.Contains("Caller ID:   tel:5557654321"));
            Assert.Contains(_traces, t => t.Contains("Conversation State Changed") && t.Contains("New State: Terminated"));
        }
    }
}
