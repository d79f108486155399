/*
 * Holds one call's phone number, its phone call activity Guid and its start time.
 */
using System;

using PowerPhone.ViewModel;

namespace PowerPhone._code
{
    public class CallData
    {
        public string PhoneNumber { get; set; }
        public Guid PhoneCallActivityId { get; set; }
        public DateTime StartTime { get; set; }

    }
}
