/*
 * Holds the results of a reconciliation load: detail rows, an optional total row, and the source
 * table for printing. It also keeps an amount format built from 2 decimals, a validation state
 * that starts as Empty, and a late count and balance.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace SalesStatements
{
    internal sealed class ReconcileModel
    {
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public StatementRow Total;
        public DataTable PrintTable;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public ReportValidationState Validation = ReportValidationState.Empty;
        public int LateCount;
        public decimal LateBalance;
    }
}
