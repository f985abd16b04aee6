/*
 * Holds everything needed to render one forecast report as public fields with no logic of its own:
 * the data table, forecast kind, summary figures, display flags, history length, rows, metadata,
 * amount format and column definitions.
 */
using System.Collections.Generic;
using System.Data;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;

namespace ProjectReports
{
    internal sealed class ReportDocument
    {
        public DataTable Table;
        public MelroliaSalesForecastService.ForecastKind Kind;
        public MelroliaSalesForecastService.ForecastSummary Summary;
        /// <summary>
        /// Captions reuses the summary type, so it is a separate ForecastSummary instance from
        /// Summary.
        /// </summary>
        public MelroliaSalesForecastService.ForecastSummary Captions;
        public bool Detailed;
        public bool ShowCost;
        public bool ShowProfit;
        public int HistoryMonths;
        /// <summary>
        /// The field is readonly, so the list object cannot be swapped, but rows can still be added
        /// or removed; Columns, by contrast, may be replaced.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public MelroliaSalesForecastService.ForecastMetadata Meta = new MelroliaSalesForecastService.ForecastMetadata();
        /// <summary>
        /// Defaults to two decimals until a caller assigns another format.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public List<ReportColumnDefinition2> Columns = new List<ReportColumnDefinition2>();
    }
}
