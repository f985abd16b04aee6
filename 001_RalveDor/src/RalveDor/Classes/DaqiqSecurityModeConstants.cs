namespace RalveDor.Classes
{
    /// <summary>Keys of the security-mode reminders (hidden-style: each is its own name).</summary>
    public static class DaqiqSecurityModeConstants
    {
        public const string ModeNoSecurityReminderKey = nameof(ModeNoSecurityReminderKey);
    }
}
