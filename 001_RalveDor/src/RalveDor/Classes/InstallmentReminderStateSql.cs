namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class InstallmentReminderStateSql
    {
        public static string BeginShadowRunInsert(params object[] args) => nameof(BeginShadowRunInsert);
        public static string CompleteShadowRun(params object[] args) => nameof(CompleteShadowRun);
        public static string ReserveUpdate(params object[] args) => nameof(ReserveUpdate);
        public static string RestorePreviousStampUpdate(params object[] args) => nameof(RestorePreviousStampUpdate);
    }
}
