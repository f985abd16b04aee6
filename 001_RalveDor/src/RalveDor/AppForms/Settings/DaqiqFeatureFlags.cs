namespace RalveDor.AppForms.Settings
{
    /// <summary>Feature-flag setting keys and values named by their callers: each member returns its own name; nothing is decoded.</summary>
    internal static class DaqiqFeatureFlags
    {
        internal const string CpaManagedKey = nameof(CpaManagedKey);
        internal const string EnabledKey = nameof(EnabledKey);
        internal const string False = nameof(False);
        internal const string OfficeTypeKey = nameof(OfficeTypeKey);
        internal const string True = nameof(True);
        internal const string TypeKey = nameof(TypeKey);
    }
}
