using System;

namespace PowerPhoneCti
{
    /// <summary>
    /// A phone line offered by a provider
    /// </summary>
    public class Line
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A phone system that PowerPhone can connect to
    /// </summary>
    public class PhoneSystem
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The direction of a call in the call log
    /// </summary>
    public enum CallType
    {
        Inbound,
        Outbound
    }

    /// <summary>
    /// The call states a provider reports: Incoming once a call is connected, Outgoing once it ended
    /// </summary>
    public enum PhoneCallState
    {
        Incoming,
        Outgoing
    }

    /// <summary>
    /// A call log entry raised by a provider
    /// </summary>
    public class CallLog
    {
        public string CallId { get; set; }
        public string CallName { get; set; }
        public DateTime TimeStamp { get; set; }
        public CallType Type { get; set; }
    }

    /// <summary>
    /// Carries a new call log entry
    /// </summary>
    public class NewCallLogEventArgs : EventArgs
    {
        public NewCallLogEventArgs(CallLog callLog)
        {
            CallLog = callLog;
        }

        public CallLog CallLog { get; private set; }
    }

    /// <summary>
    /// Carries trace text
    /// </summary>
    public class NewCallTraceEventArgs : EventArgs
    {
        public NewCallTraceEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>
    /// Carries a call state change
    /// </summary>
    public class NewCallStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the change; the provider passes whether the call is outbound, so an inbound call
        /// reads true in IsIncomingCallDirection
        /// </summary>
        public NewCallStateChangedEventArgs(string callId, PhoneCallState callState, bool isOutbound, DateTime timeStamp)
        {
            CallId = callId;
            CallState = callState;
            IsIncomingCallDirection = !isOutbound;
            TimeStamp = timeStamp;
        }

        public string CallId { get; private set; }
        public PhoneCallState CallState { get; private set; }
        public bool IsIncomingCallDirection { get; private set; }
        public DateTime TimeStamp { get; private set; }
    }
}
