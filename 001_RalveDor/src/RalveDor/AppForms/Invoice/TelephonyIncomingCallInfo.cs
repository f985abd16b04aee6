/*
 * Holds the details of one incoming phone call: the caller, the target line, the source, the time
 * and the status. The string fields start empty instead of null.
 */
using System;

namespace RalveDor.AppForms.Invoice
{
    public sealed class TelephonyIncomingCallInfo
    {
        public long CallID { get; set; }
        public string CallGuid { get; set; } = string.Empty;
        public string CallerNumber { get; set; } = string.Empty;
        public string NormalizedPhone { get; set; } = string.Empty;
        public string CallerName { get; set; } = string.Empty;
        public string TargetExtension { get; set; } = string.Empty;
        public string LineName { get; set; } = string.Empty;
        public string SourceSystem { get; set; } = string.Empty;
        public DateTime CallReceivedAt { get; set; }
        public string CallStatus { get; set; } = string.Empty;

        /// <summary>
        /// Prefers the trimmed NormalizedPhone. When it is blank or whitespace, the trimmed
        /// CallerNumber is used, and a null CallerNumber yields an empty string.
        /// </summary>
        public string DisplayPhone
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(NormalizedPhone))
                    return NormalizedPhone.Trim();
                return (CallerNumber ?? string.Empty).Trim();
            }
        }
    }
}
