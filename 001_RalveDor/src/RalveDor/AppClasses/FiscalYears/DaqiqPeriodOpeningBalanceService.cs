namespace RalveDor.AppClasses.FiscalYears
{
    /// <summary>Written from DaqiqFiscalYearPolicyService's messages, which name the historical-series button; the caption is its own name like the other string holders.</summary>
    public static class DaqiqPeriodOpeningBalanceService
    {
        public static string HistoricalSeriesButtonLabel => nameof(HistoricalSeriesButtonLabel);
    }
}
