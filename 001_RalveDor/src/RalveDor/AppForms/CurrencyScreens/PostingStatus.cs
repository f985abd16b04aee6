namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>Status of a revaluation posting as stored in its history (by name), named by CurrencyRevaluationWpfSurface.cs.</summary>
    internal enum PostingStatus
    {
        Posted,
        Reversed
    }
}
