/*
 * Holds the state of a ledger report: a source data set, a total row, account and transaction
 * counts, statement rows and an amount format.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;

namespace ItemCatalog.Views
{
    internal sealed class LedgerReportSurface
    {
        public DataSet Data;
        public StatementRow Total;
        public int AccountCount;
        public int TransactionCount;
        /// <summary>
        /// Only the list's contents can change, because the reference is readonly.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
