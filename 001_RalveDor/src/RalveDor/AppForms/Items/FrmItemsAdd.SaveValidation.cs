/*
 * Checks the unit rows of the item being added or edited before a save, and reacts when the
 * background save finishes. ValidateUnitRows first commits any open grid edit, then walks the rows
 * of xItem.Dt_Units. It stops at the first row that has no unit, has no barcode or repeats a
 * barcode, and FocusUnitCell moves the grid to that row and cell. OnSaveCompleted reads errType
 * and errorMessage, which are set elsewhere, to choose the alert and whether to reload the item
 * list and the item.
 */
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace RalveDor.AppForms.Items
{
    // This form is used to add or edit an item.
    public partial class FrmItemsAdd : FrmTmp
    {
        // Validates all unit rows before save; returns false (and focuses the offending row) on first failure
        private bool ValidateUnitRows()
        {
            // If committing the open editor throws, the error is logged and shown and the save is
            // blocked rather than validating stale values.
            try
            {
                if (GvUnit != null)
                {
                    // Closing the editor and updating the row pushes the value still being typed
                    // into its DataRow, so the last entered barcode is checked too.
                    GvUnit.CloseEditor();
                    GvUnit.UpdateCurrentRow();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Localization2.UiStrings.lZr(), Localization2.UiStrings.aGN(), null, Localization2.UiStrings.lZS(), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(Localization2.UiStrings.lZS());
                return false;
            }
            // With no units table there is nothing to check, so the save may continue.
            if (xItem?.Dt_Units == null)
            {
                return true;
            }
            // The comparer ignores case, so "ab12" and "AB12" count as the same barcode.
            HashSet<string> barcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reading a field of a deleted DataRow throws, which is why deleted and detached rows
            // are skipped below.
            foreach (DataRow item in xItem.Dt_Units.Rows.Cast<DataRow>().ToList())
            {
                if (item == null || item.RowState == DataRowState.Deleted || item.RowState == DataRowState.Detached || item.Table == null)
                {
                    continue;
                }
                // If the column is missing, unitId is 0 and the row counts as having no unit.
                int unitId = (item.Table.Columns.Contains(Localization2.UiStrings.boR()) ? ToIntOrDefault(item[Localization2.UiStrings.boR()], 0) : 0);
                // Both texts are trimmed, so a value made only of spaces counts as blank.
                string text = (item.Table.Columns.Contains(Localization2.UiStrings.ItemNameField()) ? (item[Localization2.UiStrings.ItemNameField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim() : Localization2.UiStrings.EmptyValueText());
                string barcode = (item.Table.Columns.Contains(Localization2.UiStrings.MZ()) ? (item[Localization2.UiStrings.MZ()]?.ToString() ?? Localization2.UiStrings.EmptyValueText()).Trim() : Localization2.UiStrings.EmptyValueText());
                // A row with no unit, no text and no barcode is treated as an untouched blank row
                // and ignored rather than rejected.
                if (unitId <= 0 && string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(barcode))
                {
                    continue;
                }
                // Checks run in a fixed order: unit, then barcode, then duplicate. A row with a
                // barcode but unitId 0 therefore reports the missing unit first.
                if (unitId <= 0)
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.lZs());
                    FocusUnitCell(item, Localization2.UiStrings.boR());
                    return false;
                }
                if (string.IsNullOrWhiteSpace(barcode))
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.lZT());
                    FocusUnitCell(item, Localization2.UiStrings.MZ());
                    return false;
                }
                // Add returns false for a barcode already seen. If the first and third rows share
                // a barcode, the third row is the one focused.
                if (!barcodes.Add(barcode))
                {
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.Lgo() + barcode + Localization2.UiStrings.lZt());
                    FocusUnitCell(item, Localization2.UiStrings.MZ());
                    return false;
                }
            }
            return true;
        }
        // Focuses the unit row and cell that failed validation so the user knows where to fix it
        private void FocusUnitCell(DataRow row, string columnName)
        {
            try
            {
                // Focusing is best effort: every guard returns quietly and any exception is
                // swallowed, so the alert already shown is never followed by an error.
                if (row == null || GvUnit == null || xItem?.Dt_Units == null)
                {
                    return;
                }
                if (GvUnit.GridControl == null || GvUnit.GridControl.IsDisposed)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    return;
                }
                // The row's position in the table is mapped to a grid row handle, because sorting
                // or filtering can place it elsewhere in the grid. A negative result means nothing
                // is focused.
                int num = xItem.Dt_Units.Rows.IndexOf(row);
                if (num < 0)
                {
                    return;
                }
                int rowHandle = GvUnit.GetRowHandle(num);
                if (rowHandle < 0)
                {
                    return;
                }
                GvUnit.FocusedRowHandle = rowHandle;
                // If the grid has no column with that name, the row is still focused, but the
                // focused column is left unchanged.
                if (GvUnit.Columns[columnName] != null)
                {
                    GvUnit.FocusedColumn = GvUnit.Columns[columnName];
                }
                GvUnit.MakeRowVisible(rowHandle);
                GvUnit.ShowEditor();
            }
            catch (Exception)
            {
            }
        }
        // Handles the result of the async save/update operation to show the appropriate message based on errType
        private void OnSaveCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // If the worker threw, its message is shown and errType is not read.
            if (e.Error != null)
            {
                xClsMain.ShowErrorAlert(Localization2.UiStrings.lZU() + e.Error.Message);
                return;
            }
            switch (errType)
            {
                case 0:
                    ApplyPendingImageChanges();
                    xClsMain.ShowAlert(Localization2.UiStrings.lZu());
                    LogItemAction(Localization2.UiStrings.cGQ());
                    LoadItemIds();
                    LoadAdvancedLookups();
                    // In edit mode the saved item is reloaded and currentItemIndex is synced to
                    // the refreshed itemIds. Otherwise the form resets for the next new item.
                    if (IsEditMode && itemIds.Contains(xItem.ItemID))
                    {
                        currentItemIndex = itemIds.IndexOf(xItem.ItemID);
                        LoadItemData(xItem.ItemID);
                    }
                    else
                    {
                        ResetToNewItem();
                    }
                    break;
                case 1:
                    ApplyPendingImageChanges();
                    xClsMain.ShowAlert(Localization2.UiStrings.lZV());
                    LogItemAction(Localization2.UiStrings.cGq());
                    LoadItemIds();
                    LoadAdvancedLookups();
                    // When the ID is no longer in the refreshed list, the form is left as it is.
                    if (itemIds.Contains(xItem.ItemID))
                    {
                        currentItemIndex = itemIds.IndexOf(xItem.ItemID);
                        LoadItemData(xItem.ItemID);
                    }
                    break;
                case 2:
                    xClsMain.ShowValidationAlert(Localization2.UiStrings.lZv());
                    break;
                case 3:
                    // Cases 3, 6 and 7 show errorMessage in place of fixed text. Cases 4, 5 and
                    // default add it after their fixed text.
                    xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(errorMessage) ? Localization2.UiStrings.lZW() : errorMessage);
                    break;
                case 4:
                    xClsMain.ShowErrorAlert(Localization2.UiStrings.qs() + ((!string.IsNullOrWhiteSpace(errorMessage)) ? Localization2.UiStrings.oM() + errorMessage : Localization2.UiStrings.EmptyValueText()));
                    break;
                case 5:
                    xClsMain.ShowErrorAlert(Localization2.UiStrings.lZw() + ((!string.IsNullOrWhiteSpace(errorMessage)) ? Localization2.UiStrings.oM() + errorMessage : Localization2.UiStrings.EmptyValueText()));
                    break;
                case 6:
                    xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(errorMessage) ? Localization2.UiStrings.lZX() : errorMessage);
                    break;
                case 7:
                    xClsMain.ShowValidationAlert(string.IsNullOrWhiteSpace(errorMessage) ? Localization2.UiStrings.lZx() : errorMessage);
                    break;
                default:
                    xClsMain.ShowErrorAlert(Localization2.UiStrings.lZY() + ((!string.IsNullOrWhiteSpace(errorMessage)) ? Localization2.UiStrings.oM() + errorMessage : Localization2.UiStrings.EmptyValueText()));
                    break;
            }
        }
        private RalveDor.Permission.PermissionRecord UserPermission
        {
            get
            {
                // When _pr is null, this is looked up again on each read because the result is not
                // stored.
                return _pr ?? RalveDor.Permission.PermissionService.For(Localization2.UiStrings.aGN());
            }
        }
        private bool HasPercentPricing
        {
            get
            {
                // True when any of the four sale percentages is nonzero.
                return _percentSale1 != 0m || _percentSale2 != 0m || _percentSale3 != 0m || _percentSale4 != 0m;
            }
        }
        public int ItemID { get; set; } = 0;
        public bool IsEditMode { get; set; } = false;
        protected override void Dispose(bool disposing)
        {
            // The designer components container is released before the base form disposes.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
