using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;

namespace SalesStatements
{
    /// <summary>
    /// One loaded statement of changes in equity: its layout and period, the source table and
    /// the grid rows with their total, the manual-opening and non-controlling-interest flags, and
    /// the checks run on it.
    /// </summary>
    internal sealed class EquityChangesModel
    {
        public EquityChangesComparisonService.EquityChangesLayoutMode Layout;
        public DateTime AsOf;
        public DateTime FiscalStart;
        public DateTime? FiscalEnd;
        public DataTable Table;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public StatementRow Total;
        public bool ManualOpening;
        public DateTime? ManualOpeningAsOf;
        public bool ShowNonControllingInterests;
        public bool HasNonControllingInterest;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public ReportValidationState Validation = ReportValidationState.Empty;
        public ReconciliationReport Reconciliation;
        public string InlineStatus;
        public string StatusTooltip;

        public bool IsDetailed
        {
            get { return Layout == EquityChangesComparisonService.EquityChangesLayoutMode.Detailed; }
        }
    }
}
