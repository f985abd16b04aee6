/*
 * Keys for the WhatsApp bulk-send and overdue-reminder settings. Each value comes from nameof of
 * its own member, so renaming a member also changes the key text.
 */
namespace RalveDor.AppClasses.Sharing
{
    /// <summary>Setting keys named by their callers: each key is its own name.</summary>
    internal static class SettingsFormKeys
    {
        internal const string WhatsAppBulkDailyCap = nameof(WhatsAppBulkDailyCap);
        internal const string WhatsAppBulkDelayMs = nameof(WhatsAppBulkDelayMs);
        internal const string WhatsAppOverdueAutoEnabled = nameof(WhatsAppOverdueAutoEnabled);
        internal const string WhatsAppOverdueMinBalanceBC = nameof(WhatsAppOverdueMinBalanceBC);
        internal const string WhatsAppOverdueMinUnpaidDays = nameof(WhatsAppOverdueMinUnpaidDays);
        internal const string WhatsAppOverdueRepeatDays = nameof(WhatsAppOverdueRepeatDays);
    }
}
