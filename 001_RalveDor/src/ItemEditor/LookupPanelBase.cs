/*
 * Lays out a right-to-left WPF grid with a header, a search field, a row of subclass buttons, a
 * status line and a read-only data grid, then fills that grid from a MySQL query. A subclass
 * supplies the titles, the base query with its parameters, optional search and ordering clauses,
 * the grid setup and the extra buttons. RunSearch rebuilds and runs the query when the panel loads
 * and on every change to the search text. It then reports either the row count or the error in the
 * status line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using MySql.Data.MySqlClient;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemEditor
{
    /// <summary>
    /// The shared frame of the lookup panels (warranty registrations, serial balancing), written
    /// from what they override and call: a header, a search box, the panel's extra buttons, a
    /// status line and a grid filled by the panel's own query.
    /// </summary>
    internal abstract class LookupPanelBase : Grid
    {
        private readonly TextBox _search;
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly DataGrid _grid = FormKit.MakeGrid();

        /// <summary>
        /// HeaderTitle, HeaderSubtitle, CreateExtraButtons and ConfigureGrid are called here,
        /// before the subclass constructor body runs, so overrides must not rely on fields that
        /// body assigns.
        /// </summary>
        protected LookupPanelBase(bool canEdit)
        {
            CanEdit = canEdit;
            FlowDirection = FlowDirection.RightToLeft;
            Margin = new Thickness(12);
            // Rows 0 to 3 size to their content and row 4 takes the remaining height, so the grid
            // grows with the panel; the header stays in row 0 by default.
            for (int i = 0; i < 4; i++) RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var header = new StackPanel();
            header.Children.Add(FormKit.SectionTitle(HeaderTitle));
            header.Children.Add(FormKit.HelperText(HeaderSubtitle));
            Children.Add(header);
            FrameworkElement searchField = FormKit.Field(MyStr.s("بحث", "Search"), out _search);
            // Each keystroke reruns the full query against the database.
            _search.TextChanged += (s, e) => RunSearch();
            SetRow(searchField, 1);
            Children.Add(searchField);
            var buttons = FormKit.ButtonRow();
            foreach (Button b in CreateExtraButtons()) { b.Margin = new Thickness(0, 0, 6, 0); buttons.Children.Add(b); }
            SetRow(buttons, 2);
            Children.Add(buttons);
            SetRow(_status, 3);
            Children.Add(_status);
            _grid.IsReadOnly = true;
            ConfigureGrid(_grid);
            SetRow(_grid, 4);
            Children.Add(_grid);
            Loaded += (s, e) => RunSearch();
        }

        protected bool CanEdit { get; }

        protected abstract string HeaderTitle { get; }
        protected abstract string HeaderSubtitle { get; }
        protected virtual string SourceView => string.Empty;
        protected virtual string SearchClause => string.Empty;
        protected virtual string OrderByClause => string.Empty;
        protected virtual string LoadErrorMessage => string.Empty;
        protected virtual string CountUnitName => string.Empty;

        protected abstract string BuildBaseQuery(List<MySqlParameter> parameters);
        protected abstract void ConfigureGrid(DataGrid grid);
        protected abstract IEnumerable<Button> CreateExtraButtons();

        /// <summary>Runs the panel's query (plus its search clause when text is typed, with the
        /// text as @search) and shows the rows and their count.</summary>
        protected void RunSearch()
        {
            var parameters = new List<MySqlParameter>();
            string sql = BuildBaseQuery(parameters);
            // An empty base query skips the search and leaves the grid as it was.
            if (string.IsNullOrWhiteSpace(sql)) return;
            string term = _search.Text.Trim();
            // The clause is appended only when both the trimmed text and the clause are non-empty;
            // typing abc binds @search to %abc%.
            if (term.Length > 0 && SearchClause.Length > 0)
            {
                sql += " " + SearchClause;
                parameters.Add(new MySqlParameter("@search", MySqlDbType.VarChar) { Value = "%" + term + "%" });
            }
            // Ordering comes after the search clause, so that clause must continue the base
            // query's filtering.
            sql += " " + OrderByClause;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    DataTable rows = db.GetData(sql, parameters.ToArray());
                    _grid.ItemsSource = rows.DefaultView;
                    // With 12 rows and a unit name of items, the status reads 12 items.
                    SetStatus(rows.Rows.Count + " " + CountUnitName, false);
                }
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its previous rows while the status shows the error
                // text in the danger colour.
                LogError(ex, LoadErrorMessage);
                SetStatus(LoadErrorMessage, true);
            }
        }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        protected DataRowView GetSelectedRow() => _grid.SelectedItem as DataRowView;

        protected void SetStatus(string message, bool isError)
        {
            _status.Text = message ?? string.Empty;
            _status.Foreground = isError ? FormKit.DangerBrush() : FormKit.MutedBrush();
        }

        protected void LogError(Exception ex, string operation) =>
            DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, operation, GetType().Name);

        public static void ShowInfo(string message) =>
            System.Windows.MessageBox.Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);

        public static void ShowWarning(string message) =>
            System.Windows.MessageBox.Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
