/*
 * These nested classes hold the state that the item form's event handlers and DataRow predicates
 * need: the owning form, a grid, a bundle-or-recipe flag, a unit id or a barcode. The click and
 * grid handlers pass the work to methods on the owner, sending 1 for a bundle and 2 for a recipe.
 * ClearLookUp sets the owner's _advancedUiBinding flag while it changes editor values, and the
 * handlers here return early while that flag is set. The matcher classes compare a row's unit id
 * or trimmed barcode with a stored value, and most of them reject rows in the Deleted state.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        private sealed partial class AddClickHandlers
        {
            /// <summary>
            /// Resets the bundle (1) or recipe (2) section and keeps the current selection, because
            /// clearSelection is false.
            /// </summary>
            internal void StartAdd(object sender, EventArgs e)
            {
                Owner.ResetBundleOrRecipe(isBundle ? 1 : 2, false);
            }

            internal void ConfirmClear(object sender, EventArgs e)
            {
                // Returns while the owner is changing values in code, so a programmatic change to
                // chkClear never opens the confirmation prompt.
                if (Owner._advancedUiBinding)
                {
                    return;
                }
                // Only ticking the box asks for confirmation; unticking it does nothing.
                if (!chkClear.Checked)
                {
                    return;
                }

                string aeg = (isBundle ? Localization2.UiStrings.ClearBundleConfirmText() : Localization2.UiStrings.ClearRecipeConfirmText());
                if (MessageBox.Show(Owner, aeg, Localization2.UiStrings.ConfirmCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // Declining unticks the box again, so it never stays checked without a clear.
                    // Any later call into this method stops at the unchecked test above.
                    chkClear.Checked = false;
                    return;
                }
                // After a confirmed Yes, the section is reset and its selection is cleared as
                // well.
                Owner.ResetBundleOrRecipe(isBundle ? 1 : 2, clearSelection: true);
            }

            internal void OnInitNewRow(object sender, InitNewRowEventArgs e)
            {
                Owner.HandleNewCompositionRow(sender, e, isBundle ? 1 : 2);
            }

            internal void OnCellValueChanged(object sender, CellValueChangedEventArgs e)
            {
                Owner.HandleCompositionCellChanged(sender, e, isBundle ? 1 : 2);
            }
        }

        /// <summary>
        /// On any button press in the editor, deletes the focused row of the stored view and grid.
        /// </summary>
        private sealed class GridButtonHandler
        {
            public FrmItemsAdd Owner;

            public GridView view;

            public GridControl grid;

            internal void OnButtonPressed(object sender, ButtonPressedEventArgs e)
            {
                Owner.DeleteFocusedRow(view, grid, false);
            }
        }

        private sealed class ItemUnitRowFilter
        {
            public int itemUnitId;

            /// <summary>
            /// Reads the column named by UnitIdField and does not check RowState, so the rows it is
            /// given must have readable current values.
            /// </summary>
            internal bool Matches(DataRow row)
            {
                return FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        private sealed class ClearActionHandler
        {
            public FrmItemsAdd Owner;

            public Action clearAction;

            internal void ClearLookUp(GridLookUpEdit lookup)
            {
                if (lookup == null)
                {
                    return;
                }
                // The flag is raised before the editor changes, so the guard tests in this class
                // and in ConfirmClear skip events raised by these changes. The finally block
                // lowers it again even if a setter throws.
                Owner._advancedUiBinding = true;
                try
                {
                    lookup.ClosePopup();
                    lookup.EditValue = null;
                    lookup.Text = string.Empty;
                }
                finally
                {
                    Owner._advancedUiBinding = false;
                }
                // Runs after the flag is lowered and outside the guard; a null clearAction is
                // skipped.
                clearAction?.Invoke();
            }

            internal void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Only Backspace and Delete can trigger a clear; every other key passes through to
                // the editor untouched.
                if (e.KeyCode != Keys.Back && e.KeyCode != Keys.Delete)
                {
                    return;
                }

                if (Owner._advancedUiBinding)
                {
                    return;
                }
                GridLookUpEdit gue = sender as GridLookUpEdit;
                if (gue == null)
                {
                    return;
                }
                // value means a real selection (neither null nor DBNull), and flag means visible
                // non-whitespace text. Example: EditValue DBNull with text "  " gives false and
                // false, so nothing is cleared and the key is left to the editor.
                bool value = gue.EditValue != null && gue.EditValue != DBNull.Value;
                bool flag = !string.IsNullOrWhiteSpace(gue.Text);
                if (!value && !flag)
                {
                    return;
                }
                this.ClearLookUp(gue);
                // Marking the key handled and suppressing the keypress stops the editor from also
                // processing the Backspace or Delete.
                e.Handled = true;
                e.SuppressKeyPress = true;
            }

            internal void OnEditorLeave(object sender, EventArgs e)
            {
                if (Owner._advancedUiBinding)
                {
                    return;
                }
                GridLookUpEdit gue = sender as GridLookUpEdit;
                if (gue == null)
                {
                    return;
                }
                bool value = gue.EditValue != null && gue.EditValue != DBNull.Value;
                bool flag = !string.IsNullOrWhiteSpace(gue.Text);
                // Unlike OnKeyDown, this clears only when the editor is already empty. Example:
                // EditValue null with text "   " gives false and false, so the text is set to
                // string.Empty and clearAction runs.
                if (!value && !flag)
                {
                    this.ClearLookUp(gue);
                }
            }

            internal void OnPopupClosed(object sender, ClosedEventArgs e)
            {
                if (Owner._advancedUiBinding)
                {
                    return;
                }
                GridLookUpEdit gue = sender as GridLookUpEdit;
                if (gue == null)
                {
                    return;
                }
                bool value = gue.EditValue != null && gue.EditValue != DBNull.Value;
                bool flag = !string.IsNullOrWhiteSpace(gue.Text);
                // Same test as OnEditorLeave: an editor left empty when its popup closes is
                // cleared, and clearAction runs.
                if (!value && !flag)
                {
                    this.ClearLookUp(gue);
                }
            }
        }

        /// <summary>
        /// Same comparison as ItemUnitRowFilter, but it reads the column named by UnitIdKey and
        /// also does not check RowState.
        /// </summary>
        private sealed class UnitIdMatcher
        {
            public int unitId;

            internal bool Matches(DataRow row)
            {
                return FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdKey()], 0) == unitId;
            }
        }

        private sealed class BarcodeUnitMatcher
        {
            public string barcode;

            public int unitId;

            internal bool MatchesBarcode(DataRow row)
            {
                // Deleted rows never match, because their current values cannot be read.
                if (row.RowState != DataRowState.Deleted)
                {
                    // A null cell becomes EmptyValueText. The cell text is trimmed and compared
                    // ordinal and case-insensitively, but the stored barcode is not trimmed.
                    // Example: a cell " ab12 " matches "AB12".
                    return string.Equals((row[Localization2.UiStrings.BarcodeField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim(), barcode, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }

            internal bool MatchesLiveUnit(DataRow row)
            {
                // Short-circuit order matters: RowState is tested first, so the unit column of a
                // Deleted row is never read.
                return row.RowState != DataRowState.Deleted && FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdKey()], 0) == unitId;
            }
        }

        /// <summary>
        /// Uses the same barcode test as BarcodeUnitMatcher.MatchesBarcode, holding only the
        /// barcode.
        /// </summary>
        private sealed class LiveRowBarcodeMatcher
        {
            public string Barcode;

            internal bool MatchesBarcode(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return string.Equals((row[Localization2.UiStrings.BarcodeField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim(), this.Barcode, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class ActiveItemUnitRowFilter
        {
            public int itemUnitId;

            /// <summary>
            /// Rows that are not Deleted match when their UnitIdField value equals itemUnitId.
            /// </summary>
            internal bool Matches(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdField()], 0) == itemUnitId;
                }
                return false;
            }
        }

        private sealed class ActiveUnitRowFilter
        {
            public int unitId;

            /// <summary>
            /// Rows that are not Deleted match when their UnitIdKey value equals unitId.
            /// </summary>
            internal bool Matches(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdKey()], 0) == unitId;
                }
                return false;
            }
        }

        private sealed class ItemUnitRowMatcher
        {
            public int itemUnitId;

            /// <summary>
            /// Same test as ActiveItemUnitRowFilter.Matches.
            /// </summary>
            internal bool Matches(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdField()], 0) == itemUnitId;
                }
                return false;
            }
        }

        private sealed class LiveUnitRowFilter
        {
            public int unitId;

            /// <summary>
            /// Same test as ActiveUnitRowFilter.Matches.
            /// </summary>
            internal bool Matches(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return FrmItemsAdd.ToIntOrDefault(row[Localization2.UiStrings.UnitIdKey()], 0) == unitId;
                }
                return false;
            }
        }
    }
}
