namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class AuditConstants
    {
        public const string ACTION_POST = nameof(ACTION_POST);
        public const string ACTION_REVERSE = nameof(ACTION_REVERSE);
        public const string MODULE_CONTRACTS = nameof(MODULE_CONTRACTS);
    }
}
