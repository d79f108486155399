using System;
using System.Collections.Generic;

namespace PowerPhoneCti
{
    /// <summary>
    /// The contract between PowerPhone and a phone system: lines, dialling, ignore rules and the
    /// call log, call state and trace events.
    /// </summary>
    public interface ICtiProvider
    {
        /// <summary>
        /// The line used for outbound calls and whose conversations are reported
        /// </summary>
        Line ActiveLine { get; set; }

        /// <summary>
        /// The lines this provider offers
        /// </summary>
        List<Line> AvailableLines { get; }

        /// <summary>
        /// Whether the provider connected to its phone system
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Caller ids shorter than this are ignored
        /// </summary>
        int IgnoreCallCallIdLength { get; set; }

        /// <summary>
        /// Comma separated prefixes of caller ids that are ignored
        /// </summary>
        string IgnoreCallCallIdStartsWith { get; set; }

        /// <summary>
        /// Raised when new call information is available
        /// </summary>
        event EventHandler<NewCallLogEventArgs> NewCallLog;

        /// <summary>
        /// Raised when new trace information is available
        /// </summary>
        event EventHandler<NewCallTraceEventArgs> NewCallTrace;

        /// <summary>
        /// Raised when a call changes state
        /// </summary>
        event EventHandler<NewCallStateChangedEventArgs> NewCallStateChanged;

        /// <summary>
        /// Dials the number on the active line
        /// </summary>
        /// <param name="number">The number to dial</param>
        void MakeCall(string number);

        /// <summary>
        /// Releases the phone system
        /// </summary>
        void ShutDown();
    }
}
