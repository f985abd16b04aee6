namespace RalveDor.AppReports.Report
{
    /// <summary>Hidden-string holder named by RptPosShiftReconciliation80mm.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class SystemDataInfo
    {
        internal const string DefaultMoneyCurrencyCaption = nameof(DefaultMoneyCurrencyCaption);
        internal const string MoneyCurrencyCaption = nameof(MoneyCurrencyCaption);
        internal const string MoneyCurrencyShortCaption = nameof(MoneyCurrencyShortCaption);
    }
}
