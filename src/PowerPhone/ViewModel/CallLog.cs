using System;

namespace PowerPhone.ViewModel
{
    /// <summary>
    /// A row of the call log list.
    /// </summary>
    public class CallLog
    {
        public string CallId { get; set; }
        public string CallName { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// The time stamp as the list shows it
        /// </summary>
        public string TimeStampText
        {
            get { return TimeStamp.ToString("G"); }
        }
    }
}
