/*
 * Options for composing financial statements: the balance sheet's third column, where previous
 * figures come from, the statement kind, and validation severity.
 */
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Core;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// None equals Hide (2) and OpeningPrevious equals Show (1), so those names carry exactly their
    /// targets' values. Budget is 3.
    /// </summary>
    public enum BalanceSheetThirdColumnMode
    {
        Auto,
        Show,
        Hide,
        Budget,
        None = Hide,
        OpeningPrevious = Show,
    }

    public enum FinancialComparisonPreviousSource
    {
        None = 0,
        FiscalYear = 1,
        Manual = 2,
        AnnualStatementSnapshot = 3,
        LastClosedMonth = 4,
        PreviousFiscalYear = FiscalYear,
    }

    public enum FinancialStatementKind
    {
        None = 0,
        BalanceSheet = 1,
        IncomeStatement = 2,
        EquityChanges = 3,
        CashFlow = 4,
        Package = 5,
    }

    public enum FinancialStatementValidationSeverity
    {
        Ok = 0,
        Info = 1,
        Warning = 2,
        Danger = 3,
    }
}
