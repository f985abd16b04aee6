/*
 * Shows a report as a read-only WPF DataGrid built in code. The fixed code, caption and note
 * columns come first. After them comes one text column for each visible value column the caller
 * supplies, bound through the row's indexer and formatted with the current amount format. The
 * caller sets the display properties, then calls SetColumns or assigns AmountFormat to rebuild the
 * columns, and calls SetRows to load data. On every refresh both row lists are filtered and joined
 * into a new ItemsSource. The control handles sorting itself so summary rows stay after the data
 * rows, and a double-click on a drillable selected row raises DrillRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Sort keys of the grid's fixed columns (code, caption, note).</summary>
    public static class ReportColumnKeys
    {
        /// <summary>
        /// Each of these strings serves as both a binding path and a sort member path, so each must
        /// match a StatementRow property name exactly.
        /// </summary>
        public const string Code = "Code";
        public const string Caption = "Caption";
        public const string NoteRef = "NoteRef";
    }

    /// <summary>
    /// The statement grid every report surface shows: fixed code / caption / note columns, then
    /// the value columns the report sets, over <see cref="StatementRow"/>s plus summary rows.
    /// A row with a drill target raises <see cref="DrillRequested"/> on double-click.
    /// </summary>
    public sealed class StatementGrid : UserControl
    {
        private readonly DataGrid _body;
        private readonly List<ReportColumnDefinition> _columns = new List<ReportColumnDefinition>();
        private readonly List<StatementRow> _rows = new List<StatementRow>();
        private readonly List<StatementRow> _summaryRows = new List<StatementRow>();
        /// <summary>
        /// The AmountFormat setter falls back to this same format when it is given null.
        /// </summary>
        private ReportAmountFormat _amountFormat = ReportAmountFormat.FromDecimals(2, true, true);

        public StatementGrid()
        {
            _body = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Single
            };
            _body.MouseDoubleClick += OnBodyDoubleClick;
            _body.Sorting += OnBodySorting;
            // The constructor adds no columns, so the grid has none until SetColumns or the
            // AmountFormat setter runs BuildColumns.
            Content = _body;
        }

        public event Action<StatementRow> DrillRequested;

        public DataGrid Body => _body;

        /// <summary>
        /// BuildColumns is the only place that reads the header, width and visibility properties
        /// below. A change made after the last SetColumns call shows only when the columns are
        /// rebuilt.
        /// </summary>
        public bool AllowSorting { get; set; } = true;
        public bool ShowCodeColumn { get; set; } = true;
        public bool ShowDrillColumn { get; set; } = true;
        public bool ShowNoteColumn { get; set; }
        public string CodeHeader { get; set; } = string.Empty;
        public double CodeWidth { get; set; } = 100;
        public string CaptionHeader { get; set; } = string.Empty;
        public double CaptionMinWidth { get; set; } = 200;
        public int CaptionMaxLines { get; set; } = 1;
        public string NoteHeader { get; set; } = string.Empty;

        public ReportAmountFormat AmountFormat
        {
            get { return _amountFormat; }
            set
            {
                _amountFormat = value ?? ReportAmountFormat.FromDecimals(2, true, true);
                BuildColumns();
            }
        }

        public IEnumerable<ReportColumnDefinition> ValueColumns => _columns;
        public IReadOnlyList<StatementRow> Rows => _rows;
        public IReadOnlyList<StatementRow> SummaryRows => _summaryRows;
        /// <summary>
        /// This is null when nothing is selected or when the selected item is not a StatementRow.
        /// </summary>
        public StatementRow SelectedRow => _body.SelectedItem as StatementRow;

        public void SetColumns(IEnumerable<ReportColumnDefinition> columns)
        {
            _columns.Clear();
            if (columns != null)
            {
                // Null entries are dropped, so a list containing nulls builds only its non-null
                // columns.
                _columns.AddRange(columns.Where(c => c != null));
            }
            BuildColumns();
        }

        /// <summary>SetColumns with the columns listed one by one.</summary>
        public void SetColumns(params ReportColumnDefinition[] columns)
        {
            SetColumns((IEnumerable<ReportColumnDefinition>)columns);
        }

        public void SetRows(IEnumerable<StatementRow> rows, IEnumerable<StatementRow> summaryRows = null)
        {
            _rows.Clear();
            _summaryRows.Clear();
            if (rows != null)
            {
                _rows.AddRange(rows.Where(r => r != null));
            }
            if (summaryRows != null)
            {
                _summaryRows.AddRange(summaryRows.Where(r => r != null));
            }
            // Parents are linked before the first refresh because RefreshItems filters the rows
            // through StatementTreeBuilder.AreAncestorsExpanded.
            StatementTreeBuilder.LinkParents(_rows);
            RefreshItems();
        }

        public void ExpandAll()
        {
            foreach (StatementRow row in _rows)
            {
                // Only data rows are changed here, and summary rows keep their own IsExpanded
                // value.
                row.IsExpanded = true;
            }
            RefreshItems();
        }

        private void RefreshItems()
        {
            // A new list is built each time: the data rows that pass the ancestor check, in their
            // current order, followed by every summary row. Summaries therefore sit last whatever
            // the sort.
            _body.ItemsSource = _rows.Where(StatementTreeBuilder.AreAncestorsExpanded).Concat(_summaryRows).ToList();
        }

        private void BuildColumns()
        {
            _body.Columns.Clear();
            if (ShowCodeColumn)
            {
                _body.Columns.Add(new DataGridTextColumn { Header = CodeHeader, Binding = new Binding(ReportColumnKeys.Code), Width = CodeWidth, SortMemberPath = ReportColumnKeys.Code });
            }
            _body.Columns.Add(new DataGridTextColumn { Header = CaptionHeader, Binding = new Binding(ReportColumnKeys.Caption), MinWidth = CaptionMinWidth, Width = new DataGridLength(1, DataGridLengthUnitType.Star), SortMemberPath = ReportColumnKeys.Caption });
            if (ShowNoteColumn)
            {
                _body.Columns.Add(new DataGridTextColumn { Header = NoteHeader, Binding = new Binding(ReportColumnKeys.NoteRef), SortMemberPath = ReportColumnKeys.NoteRef });
            }
            foreach (ReportColumnDefinition column in _columns.Where(c => c.Visible))
            {
                // The binding uses the indexer path, so a column with Key Q1 reads row[Q1] and
                // passes it through a ColumnValueConverter holding this column and the current
                // amount format. A positive Width gives a fixed pixel width. A Width of zero or
                // less uses StarWeight, so weights 2 and 1 split the leftover space two to one.
                _body.Columns.Add(new DataGridTextColumn
                {
                    Header = column.Caption,
                    Binding = new Binding("[" + column.Key + "]") { Converter = new ColumnValueConverter(column, _amountFormat) },
                    Width = column.Width > 0 ? new DataGridLength(column.Width) : new DataGridLength(column.StarWeight, DataGridLengthUnitType.Star),
                    MinWidth = column.MinWidth,
                    SortMemberPath = column.Key
                });
            }
            _body.CanUserSortColumns = AllowSorting;
        }

        private void OnBodySorting(object sender, DataGridSortingEventArgs e)
        {
            // Summary rows stay at the bottom: only the data rows are sorted, by the row comparer.
            e.Handled = true;
            if (!AllowSorting)
            {
                return;
            }
            // The direction flips from the column's last one: Ascending becomes descending, while
            // no direction or Descending becomes ascending, so the first click on a column sorts
            // ascending.
            bool descending = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending;
            StatementRowComparer comparer = new StatementRowComparer(e.Column.SortMemberPath, descending);
            List<StatementRow> sorted = _rows.ToList();
            sorted.Sort((a, b) => comparer.Compare(a, b));
            _rows.Clear();
            _rows.AddRange(sorted);
            RefreshItems();
            // The sort arrow is set here by hand because e.Handled stops the grid's own sort,
            // which would otherwise set it.
            e.Column.SortDirection = descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
        }

        private void OnBodyDoubleClick(object sender, MouseButtonEventArgs e)
        {
            StatementRow row = SelectedRow;
            if (row != null && row.IsDrillable)
            {
                DrillRequested?.Invoke(row);
            }
        }
    }
}
