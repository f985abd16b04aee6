namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class InstallmentReminderStateSql
    {
        public static string BeginShadowRunInsert() => nameof(BeginShadowRunInsert);
        public static string CompleteShadowRun(string repeatDaysExpression) => nameof(CompleteShadowRun);
        public static string ReserveUpdate(string repeatDaysParameter) => nameof(ReserveUpdate);
        public static string RestorePreviousStampUpdate() => nameof(RestorePreviousStampUpdate);
    }
}
