namespace RalveDor.AppForms.Settings
{
    /// <summary>Setting keys named by their callers: each key is its own name.</summary>
    internal static class DaqiqCpaCrmKeys
    {
        internal const string ClientContactPerson = nameof(ClientContactPerson);
        internal const string ClientContactPhone = nameof(ClientContactPhone);
        internal const string ClientFileCode = nameof(ClientFileCode);
        internal const string EngagementFee = nameof(EngagementFee);
        internal const string EngagementType = nameof(EngagementType);
    }
}
