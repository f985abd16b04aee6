using System.Collections.Generic;
using System.Linq;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Cross-tab presentation component wrapping <see cref="StatementGrid"/>. Caller declares
    /// a list of <see cref="ReportColumnDefinition"/> (the matrix axis) plus whatever
    /// <see cref="StatementRow"/>s already carry their cell values. Optional per-row
    /// last-column total can be computed automatically by summing the value columns.
    /// </summary>
    public sealed class MatrixGrid : System.Windows.Controls.Grid
    {
        private readonly StatementGrid _grid;

        /// <summary>Pseudo-key the matrix uses for its automatically-computed total column.</summary>
        public const string TotalColumnKey = "__RowTotal";

        public bool ShowTotalColumn { get; set; } = true;

        public string TotalColumnCaption { get; set; } = Tr.ContentControl_Content_Total;

        /// <summary>When true, a totals row is appended at the bottom of the grid.</summary>
        public bool ShowTotalsRow { get; set; } = true;

        public string TotalsRowCaption { get; set; } = Tr.ContentControl_Content_Total;

        public MatrixGrid()
        {
            _grid = new StatementGrid
            {
                ShowDrillColumn = false,
                ShowCodeColumn = false,
                AllowSorting = false
            };
            Children.Add(_grid);
        }

        public StatementGrid Grid => _grid;

        public ReportAmountFormat AmountFormat
        {
            get => _grid.AmountFormat;
            set => _grid.AmountFormat = value;
        }

        public string CaptionHeader
        {
            get => _grid.CaptionHeader;
            set => _grid.CaptionHeader = value;
        }

        public bool ShowCodeColumn
        {
            get => _grid.ShowCodeColumn;
            set => _grid.ShowCodeColumn = value;
        }

        /// <summary>
        /// Sets the matrix layout. <paramref name="valueColumns"/> are the column definitions
        /// (the matrix axis). <paramref name="rows"/> are pre-built rows whose
        /// <c>Amounts</c> dictionary carries values keyed by those column keys.
        /// </summary>
        public void SetMatrix(IEnumerable<ReportColumnDefinition> valueColumns,
                              IEnumerable<StatementRow> rows,
                              IEnumerable<StatementRow> extraSummaryRows = null)
        {
            // Null sequences count as empty and null entries are dropped, so nothing after this
            // point has to check for null.
            var columns = (valueColumns ?? Enumerable.Empty<ReportColumnDefinition>()).Where(c => c != null).ToList();
            var rowList = (rows ?? Enumerable.Empty<StatementRow>()).Where(r => r != null).ToList();

            // Only auto-total Amount columns.
            var totalSourceColumns = columns.Where(c => c.Kind == ReportColumnKind.Amount).ToList();

            // This runs before the grand-total row below, whose leaf filter relies on HasChildren.
            StatementTreeBuilder.LinkParents(rowList);

            // Compute last-column totals per data row.
            if (ShowTotalColumn && totalSourceColumns.Count > 0)
            {
                // Every row gets a total, parents and headers included. Only the grand-total row
                // is limited to leaf rows.
                foreach (var r in rowList)
                {
                    // Row totals use only the caller's Amount columns. For example, cells of 10,
                    // empty and 5 give 15, and all-empty cells give null.
                    r.Set(TotalColumnKey, ComputeRowTotal(r, totalSourceColumns));
                }
                // The total column is added after the loop so that it is never summed into itself.
                // Because it is an Amount column, the grand-total loop also sums it.
                columns.Add(ReportColumnDefinition.Amount(TotalColumnKey, TotalColumnCaption, null, 136));
            }

            // Grand total row at the bottom: every Amount column is summed across the leaf data rows.
            var extras = new List<StatementRow>();
            // With no rows, no grand-total row is added.
            if (ShowTotalsRow && rowList.Count > 0)
            {
                const string grandKey = "__GrandTotal";
                var grand = new StatementRow(StatementRowKind.Grand, TotalsRowCaption, 0) { Key = grandKey };
                // Only leaf data rows are counted, so parent subtotals are not added twice.
                // Summary, header and default-kind rows are left out.
                var dataRows = rowList.Where(r => !r.HasChildren && !r.IsSummary
                                                  && r.Kind != default(StatementRowKind)
                                                  && r.Kind != StatementRowKind.Header).ToList();
                foreach (var def in columns.Where(c => c.Kind == ReportColumnKind.Amount))
                {
                    // The sum stays null when no leaf row has a value, so the cell stays blank
                    // instead of showing 0.
                    decimal? sum = null;
                    foreach (var r in dataRows)
                    {
                        var v = r.Amount(def.Key);
                        if (v.HasValue) sum = (sum ?? 0m) + v.Value;
                    }
                    grand.Set(def.Key, sum);
                }
                extras.Add(grand);
            }
            // Extra summary rows follow the grand-total row and get no computed totals.
            if (extraSummaryRows != null)
            {
                extras.AddRange(extraSummaryRows.Where(r => r != null));
            }

            _grid.SetColumns(columns);
            _grid.SetRows(rowList, extras);
        }

        /// <summary>
        /// Returns null when none of the given columns has a value.
        /// </summary>
        private static decimal? ComputeRowTotal(StatementRow row, IEnumerable<ReportColumnDefinition> valueCols)
        {
            decimal? total = null;
            foreach (var c in valueCols)
            {
                var v = row.Amount(c.Key);
                if (v.HasValue) total = (total ?? 0) + v.Value;
            }
            return total;
        }

    }
}
