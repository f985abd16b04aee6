namespace RalveDor.AppClasses.FiscalYears
{
    /// <summary>Hidden-string holder for the fiscal-year SQL named by DaqiqFiscalYearPolicyService.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class FiscalYearSchemaContract
    {
        internal const string CountOtherInstancesCoveringDateSql = nameof(CountOtherInstancesCoveringDateSql);
        internal const string InsertHistoricalSeriesWithOriginSql = nameof(InsertHistoricalSeriesWithOriginSql);
        internal const string InsertStandardWithoutBaseCurrencySql = nameof(InsertStandardWithoutBaseCurrencySql);
        internal const string SelectByCalendarOverlapSql = nameof(SelectByCalendarOverlapSql);
        internal static string SelectMetadataByIdSql(bool hasFinalizedColumn, bool hasOriginColumns) => nameof(SelectMetadataByIdSql);
    }
}
