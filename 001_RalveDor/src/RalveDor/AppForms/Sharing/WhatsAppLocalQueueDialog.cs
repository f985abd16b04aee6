/*
 * Plain data holders: one describes a queued WhatsApp message (name, phone, text, attachment path,
 * account id), the other the opened, skipped and cancelled outcome plus the account ids that were
 * opened.
 */
using System.Collections.Generic;

namespace RalveDor.AppForms.Sharing
{
    public sealed class WhatsAppLocalQueueItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string AttachmentPath { get; set; } = string.Empty;
        public int AccountId { get; set; }
    }

    public sealed class WhatsAppLocalQueueResult
    {
        public int OpenedCount { get; set; }
        public int SkippedCount { get; set; }
        public bool WasCancelled { get; set; }
        /// <summary>
        /// Getter-only and created empty, so callers add ids to this list instead of replacing it.
        /// </summary>
        public List<int> OpenedAccountIds { get; } = new List<int>();
    }
}
