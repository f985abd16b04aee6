namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Hidden texts of the workflow cards: each returns its own name; nothing is decoded.</summary>
    public static class DaqiqArabic
    {
        public const string WorkflowCardErrorPrefix = nameof(WorkflowCardErrorPrefix);
        public const string WorkflowCardNavigationFailed = nameof(WorkflowCardNavigationFailed);
    }
}
