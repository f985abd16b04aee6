namespace RalveDor.AppForms.Settings
{
    /// <summary>Engagement-type codes of the office master database named by their callers: each code is its own name.</summary>
    internal static class CpaOfficeMasterDbSchema
    {
        internal const string EngagementTypeAudit = nameof(EngagementTypeAudit);
        internal const string EngagementTypeBookkeeping = nameof(EngagementTypeBookkeeping);
        internal const string EngagementTypeConsulting = nameof(EngagementTypeConsulting);
    }
}
