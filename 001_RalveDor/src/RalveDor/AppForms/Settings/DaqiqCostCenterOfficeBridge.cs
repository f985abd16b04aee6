namespace RalveDor.AppForms.Settings
{
    /// <summary>Setting keys that carry the accounting office's partner cost center into a client company: each key is its own name.</summary>
    internal static class DaqiqCostCenterOfficeBridge
    {
        internal const string OfficeCcIdKey = nameof(OfficeCcIdKey);
        internal const string OfficeCcNameKey = nameof(OfficeCcNameKey);
    }
}
