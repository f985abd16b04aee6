/*
 * Helper members for the account add/edit form: keyboard and hint handlers that forward to the
 * form's own save, new, info and layout methods, two static category-id tables, and small nested
 * classes that each hold one captured value so their methods can act as row or text predicates.
 * ContextMenuState ties a grid view and its context menu to the owning form. It opens the menu
 * only on right-clicks that land on a row, and it sends export and print clicks back to the form.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Utils;
using DevExpress.XtraBars;
using RalveDor.KharchLam.Classes;
using RalveDor.KharchLam.Modules;
using Whatsapp.Helpers;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Reports;
using DevExpress.LookAndFeel;

namespace RalveDor.AppForms.Accounts
{
    public partial class FrmAccountAddEdit : FrmTmp
    {
        private void OnCloseClick(object x, EventArgs y) { this.SetControlHints(); }

        /// <summary>
        /// Returns without showing anything when the control is null, disposed, being disposed or
        /// hidden. Otherwise it shows a hint that joins the title and text with a separator string,
        /// waits on a modal message box, and hides the hint only after the box is closed.
        /// </summary>
        internal static void ShowControlHint(Control x, string y, string z)
        {
            if (x == null || x.IsDisposed || x.Disposing || !x.Visible) { return; }
            ToolTipController.DefaultController.ShowHint(y + Localization2.UiStrings.oM() + z, ToolTipLocation.BottomLeft);
            MessageBox.Show(z, y, MessageBoxButtons.OK, MessageBoxIcon.Information);
            ToolTipController.DefaultController.HideHint();
        }

        private void ApplyLayoutTextsOnShown(object x, EventArgs y) { this.ApplyLayoutTexts(); }
        private void HandleHelpKey(object x, KeyEventArgs y)
        {
            if (y.KeyCode == Keys.F1) { this.ShowInfoDialog(); y.Handled = true; }
        }
        /// <summary>
        /// Enter and F3 both click Save, and F2 clicks New, each only with no Ctrl, Alt or Shift
        /// held. So Ctrl+Enter or Shift+F3 passes through unhandled. SuppressKeyPress stops the
        /// handled key from also reaching the focused editor.
        /// </summary>
        private void HandleShortcutKeys(object x, KeyEventArgs y)
        {
            if (y.KeyCode == Keys.Return && !y.Control && !y.Alt && !y.Shift)
            { this.BtnSave.PerformClick(); y.Handled = true; y.SuppressKeyPress = true; return; }
            if (y.KeyCode == Keys.F3 && !y.Control && !y.Alt && !y.Shift)
            { this.BtnSave.PerformClick(); y.Handled = true; y.SuppressKeyPress = true; return; }
            if (y.KeyCode == Keys.F2 && !y.Control && !y.Alt && !y.Shift)
            { this.BtnNew.PerformClick(); y.Handled = true; y.SuppressKeyPress = true; return; }
        }

        /// <summary>
        /// Ids 50, 162, 163, 239, 240 and 241 appear in both tables, so one category can belong to
        /// both sets.
        /// </summary>
        private static readonly int[] CASHBOX_CAT_IDS = new int[] { 8, 9, 50, 162, 163, 239, 240, 241 };
        private static readonly int[] OPTIONAL_FIELDS_CAT_IDS = new int[] { 10, 11, 15, 50, 81, 83, 139, 156, 161, 162, 163, 167, 172, 239, 240, 241, 343 };

        sealed class ContextMenuState
        {
            public FrmAccountAddEdit owner;
            public DevExpress.XtraGrid.Views.Grid.GridView gridView;
            public System.Windows.Forms.ContextMenuStrip contextMenu;

            internal void OnExportPdfClicked(object x, EventArgs y) { owner.ExportAccountsToPdf(); }
            internal void OnExportToFileClicked(object x, EventArgs y) { owner.ExportGridToFile(); }
            internal void OnExportSpreadsheetClicked(object x, EventArgs y) { owner.ExportGridToSpreadsheet(); }
            internal void OnPrintClicked(object x, EventArgs y) { owner.PrintAccounts(); }

            internal void OnGridRightClick(object x, System.Windows.Forms.MouseEventArgs y)
            {
                if (y.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    DevExpress.XtraGrid.Views.Grid.ViewInfo.GridHitInfo z = gridView.CalcHitInfo(y.Location);
                    // A hit on a column header or on empty grid space shows no menu; only a row or
                    // a row cell opens it.
                    if (z.InRow || z.InRowCell) { contextMenu.Show(owner.gridControl, y.Location); }
                }
            }
        }

        sealed class AccountCategoryResult
        {
            public string addedName;
            /// <summary>
            /// Both sides are trimmed and compared ordinally, so " Cash" matches "Cash" but "cash"
            /// does not. A null cell becomes an empty string rather than throwing.
            /// </summary>
            internal bool MatchesAddedName(DataRow x) { return string.Equals((Convert.ToString(x[Localization2.UiStrings.DAt()]) ?? string.Empty).Trim(), addedName.Trim(), StringComparison.Ordinal); }
        }
        sealed class OldIdFilter
        {
            public object oldValue;
            /// <summary>
            /// Both sides go through Convert.ToInt32, so an id stored as a string "12" still equals
            /// 12. A DBNull cell throws instead of returning false.
            /// </summary>
            internal bool MatchesOldId(DataRow x) { return Convert.ToInt32(x[Localization2.UiStrings.ey()]) == Convert.ToInt32(oldValue); }
        }
        sealed class SearchTextMatcher
        {
            public string sourceText;
            /// <summary>
            /// Ordinal, case-sensitive substring test. An empty search term always matches.
            /// </summary>
            internal bool MatchesText(string x) { return sourceText.Contains(x); }
        }
        sealed class CategoryLookupState
        {
            public object oldValue;
            internal bool MatchesOldValue(DataRow x) { return Convert.ToInt32(x[Localization2.UiStrings.CPv()]) == Convert.ToInt32(oldValue); }
        }
    }
}
