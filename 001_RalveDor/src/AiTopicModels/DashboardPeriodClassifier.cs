namespace AiTopicModels
{
    /// <summary>Period codes named by their callers: each code is its own name.</summary>
    internal static class DashboardPeriodClassifier
    {
        internal const string CodeMonth = nameof(CodeMonth);
        internal const string CodeQuarter = nameof(CodeQuarter);
        internal const string CodeYear = nameof(CodeYear);
    }
}
