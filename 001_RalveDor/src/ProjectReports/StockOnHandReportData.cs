/*
 * Holds one stock-on-hand report result: its rows, an optional total row, display flags, an amount
 * format (FromDecimals(2, true, true) by default) and a cost-method caption.
 */
using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;

namespace ProjectReports
{
    internal sealed class StockOnHandReportData
    {
        public StatementRow Total;
        public bool Detailed;
        public bool HasMeasure;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public string CostMethodCaption = string.Empty;
    }
}
