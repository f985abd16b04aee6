/*
 * Holds the state of one cash-flow statement screen as public mutable fields: calculation method,
 * rows, table, amount format, validation, comparison settings, fiscal period, publish gating,
 * reconciliation and status flags. Only the per-layout cache of print tables is guarded by a lock;
 * every other field is read and written without synchronization.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;

namespace SalesStatements
{
    internal sealed class CashFlowReportSurface
    {
        /// <summary>
        /// Keeps one print table per layout mode, so storing a mode again replaces its earlier
        /// table.
        /// </summary>
        private readonly Dictionary<CashFlowStatementService.CashFlowLayoutMode, DataTable> _printSources =
            new Dictionary<CashFlowStatementService.CashFlowLayoutMode, DataTable>();
        private readonly object _printLock = new object();
        public CashFlowStatementService.CashFlowMethod Method = CashFlowStatementService.CashFlowMethod.Direct;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public DataTable Table;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public bool HideZero;
        public ReportValidationState Validation = ReportValidationState.Empty;
        public ReportComparisonResolution Comparison = ReportComparisonResolution.Disabled();
        public StatementRow Closing;
        public StatementRow RestrictedMemo;
        public bool CanPublishOfficial = true;
        public string OfficialBlockReason = string.Empty;
        public DateTime FiscalStart;
        public DateTime FiscalEnd;
        public string UnmappedAccounts = string.Empty;
        public ReconciliationReport Reconciliation;
        public string InlineStatus = string.Empty;
        public string StatusTooltip = string.Empty;
        public bool HasUnclassified;
        public bool HasVariance;
        public decimal UnclassifiedAmount;
        public decimal CashVariance;
        /// <summary>
        /// Reads only the two flags, not the amounts, so HasVariance set with CashVariance at zero
        /// still counts as not ready.
        /// </summary>
        public bool ShowsNotReady
        {
            get { return HasUnclassified || HasVariance; }
        }

        public DataTable GetPrintSource(CashFlowStatementService.CashFlowLayoutMode mode)
        {
            lock (_printLock)
            {
                DataTable result;
                // A mode that was never stored gives null instead of throwing.
                return _printSources.TryGetValue(mode, out result) ? result : null;
            }
        }

        public void SetPrintSource(CashFlowStatementService.CashFlowLayoutMode mode, DataTable data)
        {
            lock (_printLock)
                _printSources[mode] = data;
        }
    }
}
