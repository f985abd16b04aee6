/*
 * Sets up DevExpress grid lookups, a standalone GridLookUpEdit or a RepositoryItemGridLookUpEdit
 * used inside grids, as compact account pickers with a fixed column layout and an optional balance
 * column. Both setup methods store the balance flag in a weak table keyed by the editor's
 * properties object and hook QueryPopUp, so every popup reapplies the same layout through
 * ApplyViewLayout. That layout hooks CustomRowFilter, whose handler replaces the grid's own
 * filtering with an Arabic-tolerant substring match against hidden normalized columns it adds to
 * the bound DataTable on first use.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;

namespace RalveDor
{
    public static class AccountLookupUiHelper
    {
        private const string NormNameColumn = "__MelroliaNormAccountName";
        private const string NormDisplayColumn = "__MelroliaNormDisplayText";

        /// <summary>
        /// The balance flag each editor was set up with, so the popup handlers reapply the same layout.
        /// </summary>
        private static readonly ConditionalWeakTable<RepositoryItemGridLookUpEdit, StrongBox<bool>> BalanceFlags =
            new ConditionalWeakTable<RepositoryItemGridLookUpEdit, StrongBox<bool>>();

        /// <summary>
        /// A null editor is ignored. Properties are set before the view is touched, so an editor
        /// without a popup view still gets the size, filter mode and QueryPopUp hook. The width
        /// grows from 620 to 730, exactly the 110 of the balance column.
        /// </summary>
        public static void ApplyCompactAccountLookup(GridLookUpEdit editor, bool showBalance = false)
        {
            if (editor == null)
            {
                return;
            }

            editor.Properties.BestFitMode = BestFitMode.None;
            editor.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            editor.Properties.TextEditStyle = TextEditStyles.Standard;
            editor.Properties.ImmediatePopup = true;
            editor.Properties.PopupFormSize = new Size(showBalance ? 730 : 620, 360);
            // A later call overwrites the flag, so the last setup wins; the table holds its key
            // weakly and drops the entry when the properties object is collected.
            BalanceFlags.GetOrCreateValue(editor.Properties).Value = showBalance;

            // Removing before adding keeps one handler attached however often setup runs.
            editor.Properties.QueryPopUp -= ApplyPopupEditorHost;
            editor.Properties.QueryPopUp += ApplyPopupEditorHost;

            GridView popupView = editor.Properties.View;
            if (popupView == null)
            {
                return;
            }

            // EndUpdate sits in finally so an exception while rebuilding cannot leave the view
            // locked.
            popupView.BeginUpdate();
            try
            {
                // Columns from an earlier binding are discarded and regenerated from the current
                // data source before the layout hides all but the known fields.
                popupView.Columns.Clear();
                editor.Properties.PopulateViewColumns();
                ApplyViewLayout(popupView, showBalance);
            }
            finally
            {
                popupView.EndUpdate();
            }
        }

        /// <summary>
        /// تهيئة ريبوزيتوري GridLookUpEdit بدون GridLookUpEdit بأعمدة بحث عربي متسامح.
        /// </summary>
        public static void ApplyCompactAccountRepository(RepositoryItemGridLookUpEdit editor, bool showBalance = false)
        {
            if (editor == null)
            {
                return;
            }

            editor.BestFitMode = BestFitMode.None;
            editor.PopupFilterMode = PopupFilterMode.StartsWith;
            editor.TextEditStyle = TextEditStyles.Standard;
            editor.ImmediatePopup = true;
            editor.PopupFormSize = new Size(showBalance ? 730 : 620, 360);
            BalanceFlags.GetOrCreateValue(editor).Value = showBalance;

            editor.QueryPopUp -= ApplyRepositoryPopupHost;
            editor.QueryPopUp += ApplyRepositoryPopupHost;

            GridView popupView = editor.View;
            if (popupView == null)
            {
                return;
            }

            popupView.BeginUpdate();
            try
            {
                // Unlike the standalone path, existing columns are kept; they are generated only
                // when the view has none and a data source is bound.
                if (popupView.Columns.Count == 0 && editor.DataSource != null)
                {
                    popupView.PopulateColumns(editor.DataSource);
                }

                ApplyViewLayout(popupView, showBalance);
            }
            finally
            {
                popupView.EndUpdate();
            }
        }

        /// <summary>
        /// Runs on every popup and reapplies the layout with the balance flag the editor was set up with.
        /// </summary>
        private static void ApplyPopupEditorHost(object sender, CancelEventArgs e)
        {
            // GetOrCreateValue returns a new box holding false for an editor never passed through
            // setup, so such an editor gets the layout without the balance column.
            if (sender is GridLookUpEdit editor)
            {
                ApplyViewLayout(editor.Properties.View, BalanceFlags.GetOrCreateValue(editor.Properties).Value);
            }
        }

        private static void ApplyRepositoryPopupHost(object sender, CancelEventArgs e)
        {
            if (sender is RepositoryItemGridLookUpEdit editor)
            {
                ApplyViewLayout(editor.View, BalanceFlags.GetOrCreateValue(editor).Value);
            }
        }

        /// <summary>
        /// Runs at setup and again before each popup; a null view is ignored. Every column is
        /// hidden first, then up to four fields, five with showBalance, are shown at fixed
        /// positions and widths, so a field the view lacks simply stays hidden.
        /// </summary>
        private static void ApplyViewLayout(GridView view, bool showBalance = false)
        {
            if (view == null)
            {
                return;
            }

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ShowColumnHeaders = true;
            view.OptionsView.ShowAutoFilterRow = true;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.OptionsBehavior.Editable = false;
            view.FocusRectStyle = DrawFocusRectStyle.RowFocus;

            // This runs on every popup, so unhooking first keeps a single filter handler on the
            // view.
            view.CustomRowFilter -= ApplyHiddenLearningFilter;
            view.CustomRowFilter += ApplyHiddenLearningFilter;

            foreach (GridColumn column in view.Columns)
            {
                column.Visible = false;
            }

            ConfigureGridColumn(view, Localization2.UiStrings.z(), Localization2.UiStrings.aA(), 0, 110);
            ConfigureGridColumn(view, Localization2.UiStrings.aa(), Localization2.UiStrings.aB(), 1, 260);
            ConfigureGridColumn(view, Localization2.UiStrings.ab(), Localization2.UiStrings.aC(), 2, 90);
            ConfigureGridColumn(view, Localization2.UiStrings.ac(), Localization2.UiStrings.aD(), 3, 110);

            if (showBalance)
            {
                GridColumn balance = ConfigureGridColumn(
                    view,
                    Localization2.UiStrings.ad(),
                    Localization2.UiStrings.aE(),
                    4,
                    110);
                if (balance != null)
                {
                    balance.DisplayFormat.FormatType = FormatType.Numeric;
                    balance.DisplayFormat.FormatString = MelroliaMoneyPrint.BaseColumnFormat;
                }
            }
        }

        /// <summary>
        /// The normalized-name column doubles as a done marker: once it exists the method returns
        /// at once, so values are filled only on the call that adds the columns. The filter can
        /// then compare folded text without normalizing every row on each keystroke.
        /// </summary>
        private static void EnsureNormalizedColumns(DataTable sourceTable)
        {
            if (sourceTable == null || sourceTable.Columns.Contains(Localization2.UiStrings.ae()))
            {
                return;
            }

            bool hasAlias = sourceTable.Columns.Contains(Localization2.UiStrings.aF());

            DataColumn normName = sourceTable.Columns.Add(Localization2.UiStrings.ae(), typeof(string));
            normName.ColumnMapping = MappingType.Hidden;

            DataColumn normDisplay = null;
            if (hasAlias)
            {
                normDisplay = sourceTable.Columns.Add(Localization2.UiStrings.af(), typeof(string));
                normDisplay.ColumnMapping = MappingType.Hidden;
            }

            foreach (DataRow row in sourceTable.Rows)
            {
                // Deleted rows have no current values to fold; they stay pending for the save.
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                bool unchanged = row.RowState == DataRowState.Unchanged;
                row[normName] = NormalizeArabic(row[Localization2.UiStrings.aa()]?.ToString() ?? Localization2.UiStrings.EmptyValueText());
                if (normDisplay != null)
                {
                    row[normDisplay] = NormalizeArabic(row[Localization2.UiStrings.aF()]?.ToString() ?? Localization2.UiStrings.EmptyValueText());
                }

                // Only a row that had no pending changes is accepted again, so the filled helper
                // values leave it Unchanged while added and edited rows stay pending for the save.
                if (unchanged)
                {
                    row.AcceptChanges();
                }
            }
        }

        /// <summary>
        /// Tashkeel marks U+064B to U+0652 and superscript alef U+0670 are dropped; alef with
        /// hamza, madda or wasla becomes bare alef, teh marbuta becomes heh, alef maksura and yeh
        /// with hamza become yeh, waw with hamza becomes waw. For example 'إِسْلَام' becomes
        /// 'اسلام' and 'مدرسة' becomes 'مدرسه'. The result is trimmed.
        /// </summary>
        public static string NormalizeArabic(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return Localization2.UiStrings.EmptyValueText();
            }

            // Each input character yields at most one output character, so a buffer of the input
            // length always suffices.
            char[] output = new char[input.Length];
            int length = 0;

            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                if ((ch >= '\u064B' && ch <= '\u0652') || ch == '\u0670')
                {
                    continue;
                }

                switch (ch)
                {
                    case 'أ':
                    case 'إ':
                    case 'آ':
                    case '\u0671':
                        output[length++] = 'ا';
                        break;

                    case 'ة':
                        output[length++] = 'ه';
                        break;

                    case 'ى':
                    case 'ئ':
                        output[length++] = 'ي';
                        break;

                    case 'ؤ':
                        output[length++] = 'و';
                        break;

                    default:
                        output[length++] = ch;
                        break;
                }
            }

            return new string(output, 0, length).Trim();
        }

        /// <summary>
        /// The query comes from the find panel, or when that is blank from the auto-filter row cell
        /// of the second layout field. A blank query, or one made only of diacritics, returns
        /// without setting Handled, leaving the grid's own filter in charge.
        /// </summary>
        private static void ApplyHiddenLearningFilter(object sender, RowFilterEventArgs e)
        {
            if (!(sender is GridView view))
            {
                return;
            }

            string raw = view.FindFilterText;
            if (string.IsNullOrWhiteSpace(raw))
            {
                GridColumn nameColumn = view.Columns[Localization2.UiStrings.aa()];
                if (nameColumn != null)
                {
                    object currentValue = view.GetRowCellValue(GridControl.AutoFilterRowHandle, nameColumn);
                    if (currentValue != null)
                    {
                        raw = currentValue.ToString();
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            string normalized = NormalizeArabic(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            // Rows not backed by a DataRowView have no table to hold helper columns and are left
            // to the default filter.
            if (!(view.DataController.GetListSourceRow(e.ListSourceRow) is DataRowView dataRowView))
            {
                return;
            }

            // Called for every row, but only the first call per table does any work.
            EnsureNormalizedColumns(dataRowView.Row.Table);

            string code = dataRowView[Localization2.UiStrings.z()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
            string balance = dataRowView.Row.Table.Columns.Contains(Localization2.UiStrings.ac())
                ? dataRowView[Localization2.UiStrings.ac()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()
                : Localization2.UiStrings.EmptyValueText();
            string normName = dataRowView[Localization2.UiStrings.ae()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
            string normDisplay = dataRowView.Row.Table.Columns.Contains(Localization2.UiStrings.af())
                ? dataRowView[Localization2.UiStrings.af()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()
                : Localization2.UiStrings.EmptyValueText();

            // Matching is an ordinal substring test, so typing 'احمد' finds a stored 'أحمد'
            // anywhere in the name; the first and fourth layout fields are compared raw.
            if (normName.Contains(normalized)
                || normDisplay.Contains(normalized)
                || code.Contains(normalized)
                || balance.Contains(normalized))
            {
                // Handled makes Visible final, so the grid's StartsWith filter is not applied on
                // top of this decision.
                e.Visible = true;
                e.Handled = true;
                return;
            }

            e.Visible = false;
            e.Handled = true;
        }

        /// <summary>
        /// Returns null, leaving the column hidden, for a null view or a field name the view does
        /// not have.
        /// </summary>
        private static GridColumn ConfigureGridColumn(
            GridView view,
            string fieldName,
            string caption,
            int visibleIndex,
            int width)
        {
            if (view == null)
            {
                return null;
            }

            GridColumn column = view.Columns[fieldName];
            if (column == null)
            {
                return null;
            }

            column.Caption = caption;
            column.Visible = true;
            column.VisibleIndex = visibleIndex;
            column.Width = width;
            return column;
        }
    }
}
