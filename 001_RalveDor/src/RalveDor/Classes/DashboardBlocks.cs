/*
 * Mutable containers for what one dashboard tab shows. A DashboardTabView gathers metrics, chart
 * blocks, notes, part failures and an optional table block. Each chart and table block carries its
 * own State, StateText, TraceCode and EmptyText, so one block can report a problem or an empty
 * result while the rest of the tab still renders. Collections start empty rather than null, but
 * the table block and its Rows do not.
 */
using System;

namespace RalveDor.Classes
{
    public sealed class DashboardChartBlock
    {
        public string Key { get; set; }

        public string Title { get; set; }

        public string Basis { get; set; }

        public DashboardChartShape Shape { get; set; }

        /// <summary>
        /// Points and Series start as empty lists, so callers can add to them without a null check,
        /// though the setters still allow null.
        /// </summary>
        public System.Collections.Generic.List<DashboardChartPointDto> Points { get; set; }
            = new System.Collections.Generic.List<DashboardChartPointDto>();

        public System.Collections.Generic.List<DashboardSeries> Series { get; set; }
            = new System.Collections.Generic.List<DashboardSeries>();

        public DashboardNumberKind NumberKind { get; set; }

        public DashboardValueState State { get; set; }
        public string StateText { get; set; }
        public string TraceCode { get; set; }
        public string EmptyText { get; set; }
        public bool IsProfitFigure { get; set; }
        public bool IsCostFigure { get; set; }
        public bool Wide { get; set; }
    }

    public sealed class DashboardTableColumn
    {
        /// <summary>
        /// Key, Caption and Kind are fixed at construction, and only the cost and profit flags can
        /// change afterwards.
        /// </summary>
        public DashboardTableColumn(string key, string caption, DashboardColumnKind kind)
        {
            Key = key; Caption = caption; Kind = kind;
        }

        public string Key { get; }
        public string Caption { get; }
        public DashboardColumnKind Kind { get; }

        public bool IsCostFigure { get; set; }
        public bool IsProfitFigure { get; set; }
    }

    public sealed class DashboardTableBlock
    {
        public string Title { get; set; }
        public string Basis { get; set; }
        public System.Collections.Generic.List<DashboardTableColumn> Columns { get; set; }
            = new System.Collections.Generic.List<DashboardTableColumn>();
        public string CaptionKey { get; set; }
        public string CaptionHeader { get; set; }
        /// <summary>
        /// Rows has no initialiser, so it is null until assigned.
        /// </summary>
        public System.Data.DataTable Rows { get; set; }

        public DashboardValueState State { get; set; }
        public string StateText { get; set; }
        public string TraceCode { get; set; }
        public string EmptyText { get; set; }
    }

    public sealed class DashboardTabView
    {
        public DashboardTabCode Tab { get; set; }
        /// <summary>
        /// These lists are get-only, so they can be filled or cleared but never replaced, and
        /// references held to them stay valid.
        /// </summary>
        public System.Collections.Generic.List<DashboardMetric> Metrics { get; }
            = new System.Collections.Generic.List<DashboardMetric>();
        public System.Collections.Generic.List<DashboardChartBlock> Charts { get; }
            = new System.Collections.Generic.List<DashboardChartBlock>();
        public System.Collections.Generic.List<string> Notes { get; }
            = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<DashboardPartFailure> Failures { get; }
            = new System.Collections.Generic.List<DashboardPartFailure>();
        public DateTime LoadedAt { get; set; }
        /// <summary>
        /// Table defaults to null, unlike the lists above.
        /// </summary>
        public DashboardTableBlock Table { get; set; }
    }
}
