/*
 * Holds one trial-balance view's mutable state as public fields: statement rows, an optional total
 * row, a print table, filter flags, comparison and amount-format settings, validation state and
 * the ledger-balance check outcome.
 */
using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;

namespace ItemCatalog.Views;

internal sealed class TrialBalanceState
{

    public readonly List<StatementRow> Rows = new List<StatementRow>();

    public System.Data.DataTable PrintTable;

    public StatementRow? Total;

    public bool PostClosing;

    public bool ExcludeClosed;

    public bool CenterScoped;

    public string? CenterName;

    /// <summary>
    /// False when Comparison has been set to null, instead of throwing.
    /// </summary>
    public bool HasComparison => Comparison != null && Comparison.HasComparison;

    public ReportComparisonResolution Comparison = ReportComparisonResolution.Disabled();

    public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);

    public ReportValidationState Validation = ReportValidationState.Empty;

    public bool? LedgerBalanced;

    public decimal LedgerBalanceDifference;

    public string? LedgerCheckFailure;
}
