/*
 * Handles the events of the item-entry form: it validates and fills the unit and store grids,
 * keeps related prices and store defaults in step, moves between loaded items, and sends save,
 * update and helper-form requests. Unit edits flow from GvUnit_ValidatingEditor, which gates the
 * save buttons, into GvUnit_CellValueChanged, which derives unit codes and prices from other rows.
 * Quick-add and category dialogs refresh the category lookup, and a quick-added item is copied
 * into the form's fields when its form closes. The search box is debounced by a timer:
 * PerformSearch queries active items, ShowSearchResults fills an owner-drawn popup below the box,
 * and HideSearchPopup resets it.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : RalveDor.FrmTmp
    {
        /// <summary>
        /// Validates a single cell edit in the unit grid before it is committed; a rejected value
        /// keeps the editor open with ErrorText shown, and the outcome also enables or disables the
        /// save buttons.
        /// </summary>
        private void GvUnit_ValidatingEditor(object sender, BaseContainerValidateEditorEventArgs e)
        {
            if (!(sender is GridView view)) return;

            // Reset for each edit, so the button state at the end reflects only the cell being
            // validated now, not earlier errors on other cells.
            hasValidationError = false;

            string columnName = view.FocusedColumn.FieldName;
            // Read but not used by any branch below; barcode checks use e.Value, which is the
            // pending edit, not this stored cell value.
            string barcode = view.GetRowCellValue(view.FocusedRowHandle, Classes.clsItems._Barcode)?.ToString()?.Trim();

            // Deleted rows are skipped because reading fields of a deleted DataRow throws; the
            // query is lazy and runs only when the barcode branch counts it.
            var existingRows = xItem.Dt_Units.AsEnumerable().Where(r =>
                r.RowState != DataRowState.Deleted
            );

            switch (columnName)
            {
                // A unit name must be present; null and empty strings are both rejected, but
                // whitespace-only text passes this check.
                case RalveDor.Classes.clsItems._Unit_Name:
                    if (string.IsNullOrEmpty(e.Value?.ToString()))
                    {
                        e.Valid = false;
                        e.ErrorText = clsItems._ItemUnitBlankError;
                        hasValidationError = true;
                    }
                    break;

                case RalveDor.Classes.clsItems._Barcode:
                    // Both the new value and the stored values are trimmed before comparing, so "
                    // 123 " and "123" count as the same barcode; the comparison is case-sensitive.
                    string newBarcode = (e.Value?.ToString() ?? clsItems._Empty).Trim();

                    if (!string.IsNullOrWhiteSpace(newBarcode))
                    {
                        // The focused row is excluded so that re-entering a row's own barcode is
                        // not reported as a duplicate of itself.
                        var duplicateBarcodes = existingRows
                            .Where(r => r != view.GetFocusedDataRow())
                            .Where(r => r.Field<string>(RalveDor.Classes.clsItems._Barcode)?.Trim() == newBarcode)
                            .Count();

                        if (duplicateBarcodes > 0)
                        {
                            e.Valid = false;
                            e.ErrorText = clsItems._ItemBarcodeDuplicateError;
                            hasValidationError = true;
                        }
                    }
                    else
                    {
                        // A blank or whitespace-only barcode is always rejected, so every unit row
                        // must carry a barcode.
                        e.Valid = false;
                        e.ErrorText = clsItems._ItemBarcodeRequiresError;
                        hasValidationError = true;
                    }
                    break;

                case RalveDor.Classes.clsItems._Conversion_Factor:
                    // A null value becomes a null decimal and is rejected below, along with zero
                    // and negatives; for example 0.5 and 12 pass, while 0 and -1 fail.
                    decimal? conversionFactor = e.Value == null ? (decimal?)null : RalveDor.Classes.DaqiqDecimalPrecision.ToDecimalOrZero(e.Value);

                    if (conversionFactor == null || conversionFactor <= 0)
                    {
                        e.Valid = false;
                        e.ErrorText = clsItems._ConversionFactorInvalidError;
                        hasValidationError = true;
                    }
                    break;

                case RalveDor.Classes.clsItems._Price_Sale:
                case RalveDor.Classes.clsItems._Price_Sale1:
                case RalveDor.Classes.clsItems._Price_Sale2:
                case RalveDor.Classes.clsItems._Price_Sale3:
                case RalveDor.Classes.clsItems._Price_Sale4:
                    // Unlike the factor check, a null price passes, because comparing a null
                    // decimal with 0 is false; only values below zero are rejected, so 0 is
                    // allowed.
                    decimal? priceSale = e.Value == null ? (decimal?)null : RalveDor.Classes.DaqiqDecimalPrecision.ToDecimalOrZero(e.Value);
                    if (priceSale < 0)
                    {
                        e.Valid = false;
                        e.ErrorText = clsItems._ItemUnitNegativePriceError;
                        hasValidationError = true;
                    }
                    break;
            }

            // Save, new and update are all disabled while the last validated cell is invalid, and
            // re-enabled by the next edit that passes.
            BtnSave.Enabled = !hasValidationError;
            BtnNew.Enabled = !hasValidationError;
            BtnUpdate.Enabled = !hasValidationError;
        }

        /// <summary>
        /// Setting NoAction suppresses the grid's own error dialog for an invalid row; the row
        /// stays invalid and the error text from validation is what the user sees.
        /// </summary>
        private void Unit_InvalidRowException(object sender, InvalidRowExceptionEventArgs e)
        {
            e.ExceptionMode = DevExpress.XtraEditors.Controls.ExceptionMode.NoAction;
        }

        /// <summary>
        /// Cleans the Model_Default column of the stores table before use: nulls become the empty
        /// value and every surviving value is trimmed, so " A1 " is stored as "A1". Does nothing
        /// when the table or the column is missing.
        /// </summary>
        private void NormalizeStoreModelDefault()
        {
            if (xItem?.Dt_Stores == null || !xItem.Dt_Stores.Columns.Contains(clsItemsStores._Model_Default))
                return;
            foreach (DataRow r in xItem.Dt_Stores.Rows)
            {
                // Deleted rows are skipped because writing to them throws.
                if (r.RowState == DataRowState.Deleted)
                    continue;
                r[clsItemsStores._Model_Default] =
                    Convert.ToString(
                            r[clsItemsStores._Model_Default] == DBNull.Value
                                ? RalveDor.Classes.clsItems._Empty
                                : r[clsItemsStores._Model_Default])
                        .Trim();
            }
        }

        /// <summary>
        /// Runs before an editor opens in either grid; it commits or closes pending edits so that
        /// two grids never hold half-finished editors at the same time.
        /// </summary>
        private void Grid_ShowingEditor(object sender, CancelEventArgs e)
        {
            if (!(sender is GridView view)) return;

            // When the user is about to edit Model_Default in the store grid, any editor still
            // open in the unit grid is closed first.
            if (view == GvStore &&
                view.FocusedColumn != null &&
                view.FocusedColumn.FieldName == clsItemsStores._Model_Default)
            {
                GvUnit.CloseEditor();
            }

            // If the sender view still has an active editor whose value cannot be posted, for
            // example because validation rejected it, opening the new editor is cancelled and the
            // user stays on the invalid cell.
            if (view.IsEditing)
            {
                if (!view.PostEditor())
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Reacts to committed unit-grid edits in three independent branches keyed on the column:
        /// name changes look up the unit code, factor changes derive prices from the primary unit,
        /// and base price changes apply the stored percentages.
        /// </summary>
        private void GvUnit_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (!(sender is GridView gv)) return;

            if (e.Column.FieldName == clsItems._Unit_Name)
            {
                string name = e.Value?.ToString();
                if (string.IsNullOrEmpty(name)) return;

                // Single quotes are doubled because the value is placed inside a DataTable.Select
                // filter literal; a name like O'Neil becomes 'O''Neil'. Only the first match is
                // used, and an unknown name leaves Unit_Code unchanged.
                DataRow[] found = xUnits.Dt_Get_Lkp.Select($"{RalveDor.Classes.clsUnits._Unit_Name} = '{name.Replace("'", "''")}'");
                if (found.Length > 0)
                {
                    string uCode = found[0][RalveDor.Classes.clsUnits._Unit_Code].ToString();
                    gv.SetRowCellValue(e.RowHandle, RalveDor.Classes.clsItems._Unit_Code, uCode);
                }
            }

            if (e.Column.FieldName == clsItems._Conversion_Factor)
            {
                DataRow currentRow = gv.GetDataRow(e.RowHandle);
                if (currentRow == null)
                    return;

                // A null or DBNull factor counts as 1; zero or negative factors end the branch
                // without touching prices.
                decimal newFactor = 1m;
                if (e.Value != null && e.Value != DBNull.Value)
                    newFactor = Convert.ToDecimal(e.Value);

                if (newFactor <= 0)
                    return;

                // The base row is the first non-deleted row flagged Primary; if there is none, or
                // the edited row is itself the primary unit, its prices are left alone.
                DataRow baseRow = xItem.Dt_Units.AsEnumerable().FirstOrDefault(r => r.RowState != DataRowState.Deleted && r.Field<bool>(clsItems._Primary) == true);
                if (baseRow == null || baseRow == currentRow)
                    return;

                // Each of the five base prices is read separately, with DBNull treated as 0; a
                // zero base price is skipped below, so the edited row keeps its own value for that
                // price level.
                decimal basePriceSale = baseRow[clsItems._Price_Sale] == DBNull.Value ? 0 : Convert.ToDecimal(baseRow[RalveDor.Classes.clsItems._Price_Sale]);
                decimal basePriceSale1 = baseRow[clsItems._Price_Sale1] == DBNull.Value ? 0 : Convert.ToDecimal(baseRow[RalveDor.Classes.clsItems._Price_Sale1]);
                decimal basePriceSale2 = baseRow[clsItems._Price_Sale2] == DBNull.Value ? 0 : Convert.ToDecimal(baseRow[RalveDor.Classes.clsItems._Price_Sale2]);
                decimal basePriceSale3 = baseRow[clsItems._Price_Sale3] == DBNull.Value ? 0 : Convert.ToDecimal(baseRow[RalveDor.Classes.clsItems._Price_Sale3]);
                decimal basePriceSale4 = baseRow[clsItems._Price_Sale4] == DBNull.Value ? 0 : Convert.ToDecimal(baseRow[RalveDor.Classes.clsItems._Price_Sale4]);

                // This flag is checked by the Price_Sale branch, which returns at once while it is
                // set, so derived prices are not run through the percentage logic; the finally
                // block clears it even if a write throws.
                _isUnitAutoCalc = true;
                try
                {
                    // Example: a primary-unit price of 2.50 with a factor of 12 gives 30.00 on
                    // this row; prices are written straight to the DataRow and the grid row is
                    // refreshed afterwards.
                    if (basePriceSale > 0) currentRow[clsItems._Price_Sale] = basePriceSale * newFactor;
                    if (basePriceSale1 > 0) currentRow[clsItems._Price_Sale1] = basePriceSale1 * newFactor;
                    if (basePriceSale2 > 0) currentRow[clsItems._Price_Sale2] = basePriceSale2 * newFactor;
                    if (basePriceSale3 > 0) currentRow[clsItems._Price_Sale3] = basePriceSale3 * newFactor;
                    if (basePriceSale4 > 0) currentRow[clsItems._Price_Sale4] = basePriceSale4 * newFactor;
                }
                finally
                {
                    _isUnitAutoCalc = false;
                }

                gv.RefreshRow(e.RowHandle);
            }

            if (e.Column.FieldName == clsItems._Price_Sale)
            {
                // A Price_Sale change made during the factor calculation above is ignored; only a
                // price the user sets directly is passed to ApplyPercentToRow.
                if (_isUnitAutoCalc) return;
                DataRow row = gv.GetDataRow(e.RowHandle);
                ApplyPercentToRow(row);


                gv.RefreshRow(e.RowHandle);
            }
        }

        /// <summary>
        /// When a row's Store_Code changes, fills its Q_Max, Q_Min and, if that column is shown,
        /// Model_Default, either from a matching row or with zeros and the empty value.
        /// </summary>
        private void GvStore_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (!(sender is GridView gv)) return;

            if (e.Column.FieldName == clsItemsStores._Store_Code)
            {
                string code = (e.Value?.ToString() ?? clsItems._Empty).Trim();

                // A blank code resets the row to zeros and an empty default; Model_Default is only
                // written when the grid has that column, because SetRowCellValue needs an existing
                // column.
                if (string.IsNullOrWhiteSpace(code))
                {
                    gv.SetRowCellValue(e.RowHandle, clsItemsStores._Q_Max, 0);
                    gv.SetRowCellValue(e.RowHandle, clsItemsStores._Q_Min, 0);
                    if (gv.Columns[clsItemsStores._Model_Default] != null)
                        gv.SetRowCellValue(e.RowHandle, clsItemsStores._Model_Default, clsItems._Empty);
                    gv.RefreshRow(e.RowHandle);
                    return;
                }

                // The entered code is looked up through FindUnitRowByBarcode; quantities that
                // cannot be read as integers fall back to 0 through ToIntOrDefault.
                DataRow found = FindUnitRowByBarcode(code);
                if (found != null)
                {
                    gv.SetRowCellValue(e.RowHandle, clsItemsStores._Q_Max, ToIntOrDefault(found[clsItemsStores._Q_Max], 0));
                    gv.SetRowCellValue(e.RowHandle, clsItemsStores._Q_Min, ToIntOrDefault(found[clsItemsStores._Q_Min], 0));
                    if (gv.Columns[clsItemsStores._Model_Default] != null)
                        gv.SetRowCellValue(e.RowHandle, clsItemsStores._Model_Default,
                            found[clsItemsStores._Model_Default]?.ToString() ?? clsItems._Empty);
                }
                else
                {
                    // An unmatched code clears the row the same way as a blank one, so values from
                    // an earlier code do not stay behind.
                    gv.SetRowCellValue(e.RowHandle, clsItemsStores._Q_Max, 0);
                    gv.SetRowCellValue(e.RowHandle, clsItemsStores._Q_Min, 0);
                    if (gv.Columns[clsItemsStores._Model_Default] != null)
                        gv.SetRowCellValue(e.RowHandle, clsItemsStores._Model_Default, clsItems._Empty);
                }

                gv.RefreshRow(e.RowHandle);
            }
        }

        /// <summary>
        /// Navigation handlers move currentItemIndex within itemIds and load that ID; each checks
        /// bounds first, so an empty list or a move past either end does nothing.
        /// </summary>
        private void BtnLast_ItemClick(object sender, EventArgs e)
        {
            if (itemIds.Count > 0)
            {
                currentItemIndex = itemIds.Count - 1;
                LoadItemData(itemIds[currentItemIndex]);
            }
        }
        private void BtnNext_ItemClick(object sender, EventArgs e)
        {
            // When itemIds is empty, Count - 1 is -1, so a non-negative index never passes this
            // check.
            if (currentItemIndex < itemIds.Count - 1)
            {
                currentItemIndex++;
                LoadItemData(itemIds[currentItemIndex]);
            }
        }

        private void BtnPrevious_ItemClick(object sender, EventArgs e)
        {
            if (currentItemIndex > 0 && itemIds.Count > 0)
            {
                currentItemIndex--;
                LoadItemData(itemIds[currentItemIndex]);
            }
        }

        private void BtnFirst_ItemClick(object sender, EventArgs e)
        {
            if (itemIds.Count > 0)
            {
                currentItemIndex = 0;
                LoadItemData(itemIds[currentItemIndex]);
            }
        }

        /// <summary>
        /// Saves as an update when the form is in edit mode or the item already has a positive ID,
        /// and as an insert otherwise; only ValidateCompositions runs first on this path.
        /// </summary>
        private void SaveOrUpdateItem_ItemClick(object sender, EventArgs e)
        {
            if (!ValidateCompositions()) return;

            bool isSavedRecord = IsEditMode || xItem.ItemID > 0;
            TrySaveItem(isSavedRecord);
        }

        private void BtnClr_ItemClick(object sender, ItemClickEventArgs e)
        {
            ClearControls();
            ResetToNewItem();
        }

        private void BtnSave_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Composition columns are ensured first so that the three validators, which run in
            // order and stop at the first failure, can read them.
            EnsureCompositionColumns();

            if (!ValidateCompositions() ||
                !AreCompositionsValid() ||
                !ValidateUnitRows())
                return;


            // False requests an insert; BtnUpdate_ItemClick passes true after the same checks.
            TrySaveItem(false);
        }

        private void BtnUpdate_ItemClick(object sender, ItemClickEventArgs e)
        {
            EnsureCompositionColumns();

            if (!ValidateCompositions() ||
                !AreCompositionsValid() ||
                !ValidateUnitRows())
                return;

            TrySaveItem(true);
        }

        private void BtnBarcodes_Click(object sender, EventArgs e)
        {
            // Printing permission is checked before the label form opens; without it only a
            // warning is shown.
            if (!UserPermission.CanPrint)
            {
                MessageBox.Show(clsMain.ResourceManager.GetString("MsgNotPermissionUpdateBarcodes"), clsMain.ResourceManager.GetString("MsgTitleWarning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Opened modally, so this form waits until the label dialog closes.
            FrmPrintBarcodeLabels f = new FrmPrintBarcodeLabels();
            f.ShowDialog();
        }

        private void BtnQuickAddItem_Click(object sender, EventArgs e)
        {
            if (!UserPermission.CanAdd)
            {
                // Each message is looked up in resources with fallbacks; the hard-coded literal is
                // used only when both resource keys are missing.
                MessageBox.Show(clsMain.ResourceManager.GetString("MsgNotPermissionAdd") ?? clsMain.ResourceManager.GetString("fPV") ?? "ليس لديك صلاحيات", clsMain.ResourceManager.GetString("MsgTitleWarning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The quick-add form is shown non-modally, so its results are handled in the
            // FormClosed handler rather than after Show returns.
            FrmItemsQuickAddWpf frm = new FrmItemsQuickAddWpf();

            frm.FormClosed += (s, ea) =>
            {
                this.Activate();
                this.Focus();

                // A newly added category requires reloading the lookup's data;
                // BeginUpdate/EndUpdate batches the data source and column changes, and the popup
                // is then opened so the new entry is visible.
                if (frm.CategoryAdded && !string.IsNullOrEmpty(frm.AddedCategoryName))
                {
                    xItem.Data_Get_LkpCat();
                    LkpCatItem.Properties.BeginUpdate();
                    try
                    {
                        LkpCatItem.Properties.DataSource = xItem.Dt_Categories;
                        LkpCatItem.Properties.PopulateViewColumns();
                    }
                    finally
                    {
                        LkpCatItem.Properties.EndUpdate();
                    }
                    LkpCatItem.Refresh();
                    LkpCatItem.ShowPopup();
                }

                // A newly added item is copied field by field into the form; barcode previews come
                // only from the first row of its Brk table.
                if (frm.ItemAdded && frm.AddedItemData != null)
                {
                    FindItemsByData(frm.AddedItemData);

                    TxtSearch.Text = frm.AddedItemData.ItemName;

                    TxtItemName.Text = frm.AddedItemData.ItemName;
                    TxtItemNameLateny.Text = frm.AddedItemData.ItemNameOriginal;
                    TxtItemCode.Text = frm.AddedItemData.ItemCode;

                    LkpCatItem.EditValue = frm.AddedItemData.CategoryID;
                    LkpManufacturer.EditValue = frm.AddedItemData.ManufacturerID;

                    if (frm.AddedItemData.Brk != null && frm.AddedItemData.Brk.Rows.Count > 0)
                    {
                        FillBarcodesPreviewFromBrkData(frm.AddedItemData.Brk.Rows[0]);
                    }

                    Txt_Old_Price.Text = frm.AddedItemData.PriceOld.ToString();
                    Txt_PricePur.Text = frm.AddedItemData.PricePurchase.ToString();
                    Txt_PriceSale.Text = frm.AddedItemData.PriceSale.ToString();
                    Txt_PricePur1.Text = frm.AddedItemData.PricePurchase1.ToString();
                    Txt_PriceSale1.Text = frm.AddedItemData.PriceSale1.ToString();
                    Txt_PriceSale2.Text = frm.AddedItemData.PriceSale2.ToString();
                    Txt_PriceSale3.Text = frm.AddedItemData.PriceSale3.ToString();
                    Txt_PriceSale4.Text = frm.AddedItemData.PriceSale4.ToString();

                    ChkActive.Checked = frm.AddedItemData.isMActive;

                    // Both barcode-check flags are turned on, so the focus-loss barcode checks run
                    // for the copied codes.
                    MelroliaCheckBarcodeOnItemCodeFocusLoss = true;
                    MelroliaCheckBarcodeOnBarcodeFocusLoss = true;

                    // Clearing the search box with the suppress flag keeps the name just placed in
                    // TxtSearch from starting another search.
                    ClearTxtSearch();

                    // If an existing item was open, the form leaves edit mode and resets ItemID to
                    // 0, so the copied data is not tied to that previous item.
                    if (IsEditMode)
                    {
                        IsEditMode = false;
                        ItemID = 0;
                    }
                }

                _lastQuickAddedCategory = null;
            };

            // Inside an MDI container the child form is shown as a sibling MDI child; otherwise it
            // is owned by this form so it stays above it.
            if (this.MdiParent != null)
            {
                frm.MdiParent = this.MdiParent;
                frm.Show();
            }
            else
            {
                frm.Show(this);
            }
        }

        private void BtnAddItemCat_Click(object sender, EventArgs e)
        {
            // Opening the category form needs only view permission; unlike quick add, nothing is
            // reloaded when it closes.
            if (!UserPermission.CanView)
            {
                MessageBox.Show(clsMain.ResourceManager.GetString("MsgCantViewItemsCategories") ?? clsMain.ResourceManager.GetString("fPV") ?? "ليس لديك الصلاحيات اللازمة لعرض اصناف", clsMain.ResourceManager.GetString("MsgTitleWarning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            FrmItemsWpfHost frm = new FrmItemsWpfHost();

            frm.FormClosed += (s, ea) =>
            {
                this.Activate();
                this.Focus();
            };


            if (this.MdiParent != null)
            {
                frm.MdiParent = this.MdiParent;
                frm.Show();
            }
            else
            {
                frm.Show(this);
            }
        }

        private void BtnSetPricePercent_Click(object sender, EventArgs e)
        {
            if (!UserPermission.CanChangePrice)
            {
                MessageBox.Show(clsMain.ResourceManager.GetString("MsgNotPermissionUpdatePrice"), clsMain.ResourceManager.GetString("MsgTitleWarning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Percentages are stored in local settings first, then through
            // MelroliaSettingsService, then applied to the rows.
            using (FrmSetPricePercent frm = new FrmSetPricePercent())
            {
                // On OK the four percentages are copied to the form fields, then persisted in both
                // places, then applied to the rows; on cancel nothing changes.
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    _percentSale1 = frm.PercentSale1;
                    _percentSale2 = frm.PercentSale2;
                    _percentSale3 = frm.PercentSale3;
                    _percentSale4 = frm.PercentSale4;

                    global::App.AppSettings2.Default.PercentSale1 = _percentSale1;
                    global::App.AppSettings2.Default.PercentSale2 = _percentSale2;
                    global::App.AppSettings2.Default.PercentSale3 = _percentSale3;
                    global::App.AppSettings2.Default.PercentSale4 = _percentSale4;
                    global::App.AppSettings2.Default.Save();

                    SaveSalePricePercentToMelroliaSettings(_percentSale1, _percentSale2, _percentSale3, _percentSale4);
                    ApplySalePercents(_percentSale1, _percentSale2, _percentSale3, _percentSale4);

                    xClsMain.ShowAlert(clsMain.ResourceManager.GetString("MsgAlertUpDatedSuccessfully"));
                }
            }
        }

        /// <summary>
        /// Writes the four sale percentages as per-user "Pricing" settings, formatted with
        /// FormatDecimal. Any exception is logged and shown as an alert but not rethrown, so the
        /// caller still applies the percentages; keys written before a failing call are not rolled
        /// back here.
        /// </summary>
        internal static void SaveSalePricePercentToMelroliaSettings(decimal percentSale1, decimal percentSale2, decimal percentSale3, decimal percentSale4)
        {
            try
            {
                int userId = global::App.AppSettings2.Default.CurrentUserID;
                MelroliaSettingsService.Set("PercentSale1", FormatDecimal(percentSale1), userId, "Pricing");
                MelroliaSettingsService.Set("PercentSale2", FormatDecimal(percentSale2), userId, "Pricing");
                MelroliaSettingsService.Set("PercentSale3", FormatDecimal(percentSale3), userId, "Pricing");
                MelroliaSettingsService.Set("PercentSale4", FormatDecimal(percentSale4), userId, "Pricing");
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    "SaveSalePricePercentToMelroliaSettings",
                    null,
                    null,
                    "Saving sale price percentages failed",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("Saving sale price percentages failed");
            }
        }

        private void AlerterControl1_AlertFormLoaded(object sender, DevExpress.XtraBars.Alerter.AlertFormEventArgs e)
        {
            // Places the alert at the bottom-right of this form with a 20-pixel margin; for a form
            // whose Right is 1000 and an alert 300 wide, X becomes 680.
            e.AlertForm.Location = new System.Drawing.Point(this.Right - e.AlertForm.Width - 20, this.Bottom - e.AlertForm.Height - 20);
        }
        /// <summary>
        /// Called when text typed into the category lookup matches no entry; an existing name,
        /// compared trimmed and case-insensitively over non-deleted rows, is left to the lookup's
        /// normal handling.
        /// </summary>
        private void LkpCatItem_ProcessNewValue(object sender, ProcessNewValueEventArgs e)
        {
            string typed = (e.DisplayValue ?? clsItems._Empty).ToString().Trim();

            if (string.IsNullOrEmpty(typed)) return;

            var dt = xItem?.Dt_Categories;
            if (dt == null) return;
            bool exists = dt.AsEnumerable()
                            .Any(r => r.RowState != DataRowState.Deleted
                                   && string.Equals(r[RalveDor.Classes.clsItems._Cat_Name]?.ToString()?.Trim(),
                                                    typed,
                                                    StringComparison.OrdinalIgnoreCase));
            if (exists) return;

            int? newId = ShowQuickCategoryAddDialog(typed);
            // e.Handled is set only when a category was actually created with a positive ID; after
            // a cancel or failure the lookup treats the typed text as unhandled.
            if (newId == null || newId.Value <= 0) return;

            e.Handled = true;
        }

        /// <summary>
        /// Shows the quick-category dialog prefilled with the typed name and saves the result;
        /// returns the new category ID on success and null on cancel, duplicate, failure or
        /// exception.
        /// </summary>
        private int? ShowQuickCategoryAddDialog(string typedName)
        {
            try
            {
                using (var frm = new RalveDor.AppForms.Partner.FrmItemCatQuickAdd(typedName))
                {
                    frm.StartPosition = FormStartPosition.CenterParent; 
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        // The chosen name is kept in _lastQuickAddedCategory, which the quick-item
                        // FormClosed handler later clears.
                        _lastQuickAddedCategory = frm.CategoryName; 

                        int newCatId = xCategory.AddQuickCategoryToDb(_lastQuickAddedCategory);

                        // AddQuickCategoryToDb returns a positive ID on success, -1 for a
                        // duplicate, and any other value is shown as a general error.
                        if (newCatId > 0)
                        {
                            LkpCatItem.Properties.BeginUpdate();
                            try
                            {
                                // The table is reloaded and EditValue is set inside the same
                                // update block, so the new ID resolves against the refreshed data
                                // source.
                                xItem.Data_Get_LkpCat();
                                LkpCatItem.Properties.DataSource = xItem.Dt_Categories;
                                LkpCatItem.Properties.PopulateViewColumns();
                                LkpCatItem.EditValue = newCatId;
                            }
                            finally
                            {
                                LkpCatItem.Properties.EndUpdate();
                            }

                            LkpCatItem.Refresh();
                            LkpCatItem.ShowPopup();

                            return newCatId;
                        }
                        else if (newCatId == -1)
                        {
                            MessageBox.Show(clsMain.ResourceManager.GetString("fbi") ?? clsMain.ResourceManager.GetString("MsgAlertDuplicateRecord"), clsMain.ResourceManager.GetString("fEG") ?? clsMain.ResourceManager.GetString("MsgTitleWarning"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            MessageBox.Show(clsMain.ResourceManager.GetString("fbj") ?? clsMain.ResourceManager.GetString("MsgTitleError"), clsMain.ResourceManager.GetString("fMX") ?? clsMain.ResourceManager.GetString("MsgErrTitle"),
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog or the insert are logged under the Inventory category
                // and shown as an error; the method then returns null.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "ShowQuickCategoryAddDialog",
                    null,
                    null,
                    "Quick item category add dialog failed",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(clsMain.ResourceManager.GetString("fbk") ?? clsMain.ResourceManager.GetString("MsgTitleError"), clsMain.ResourceManager.GetString("fPS") ?? clsMain.ResourceManager.GetString("MsgErrTitle"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }

        private void SetupSearchPopup()
        {
            // A 500 ms interval debounces typing: the search runs only after typing pauses for
            // that long.
            _searchTimer.Interval = 500;
            _searchTimer.Tick += SearchTimer_Tick;

            _searchPopup.Visible = false;
            _searchPopup.BorderStyle = BorderStyle.FixedSingle;
            _searchPopup.BackColor = System.Drawing.Color.White;
            _searchPopup.ForeColor = System.Drawing.Color.Black;
            _searchPopup.Font = new System.Drawing.Font(clsMain.ResourceManager.GetString("IK") ?? clsMain.ResourceManager.GetString("hD"), 10f);
            // Variable owner drawing lets MeasureSearchPopupItem and DrawSearchPopupItem set the
            // height and layout of each result row.
            _searchPopup.DrawMode = DrawMode.OwnerDrawVariable;

            _searchPopup.MeasureItem += MeasureSearchPopupItem;
            _searchPopup.DrawItem += DrawSearchPopupItem;
            _searchPopup.SelectedIndexChanged += OnSearchPopupSelectedIndexChanged;
            _searchPopup.KeyDown += OnItemSearchKeyDown;
            _searchPopup.MouseClick += SearchPopupMouseClick;

            // The popup is a child of the form, not of the search box, so it can extend past the
            // box; BringToFront keeps it above other controls.
            this.Controls.Add(_searchPopup);
            _searchPopup.BringToFront();

            TxtSearch.TextChanged += Search_TextChanged;
            TxtSearch.KeyDown += HandleSearchPopupKeyDown;
            // Leaving the search box starts a timer that hides the popup unless it has focus.
            TxtSearch.Leave += StartPopupHideTimer;
        }

        private void Search_TextChanged(object sender, EventArgs e)
        {
            // Changes made by ClearTxtSearch are ignored while the flag is set, so clearing the
            // box does not schedule a search.
            if (_suppressSearchTextChanged) return;

            // Stopping before starting restarts the countdown, so each keystroke pushes the search
            // back by the full interval.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchTimer_Tick(object sender, EventArgs e)
        {
            // Stopped at once so the timer fires only once per pause in typing.
            _searchTimer.Stop();

            string searchTerm = TxtSearch.Text.Trim();

            // Terms shorter than two characters after trimming hide the popup instead of querying;
            // "a" hides it, "ab" searches.
            if (searchTerm.Length < 2)
            {
                HideSearchPopup();
                return;
            }

            PerformSearch(searchTerm);
        }

        private void ClearTxtSearch()
        {
            // The flag is reset in finally, so an exception while clearing cannot leave later
            // typing ignored.
            _suppressSearchTextChanged = true;
            try
            {
                _searchTimer.Stop();
                HideSearchPopup();
                if (TxtSearch != null && !string.IsNullOrEmpty(TxtSearch.Text))
                    TxtSearch.Text = string.Empty;
            }
            finally
            {
                _suppressSearchTextChanged = false;
            }
        }

        /// <summary>
        /// Trims, removes several Arabic letter variants (hamza-bearing and wasla alef forms, alef
        /// maqsura and teh marbuta) and lowercases; null, empty or whitespace input returns an
        /// empty string.
        /// </summary>
        private static string NormalizeSearchToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return string.Empty;

            return token.Trim()
                .Replace("ى", string.Empty)
                .Replace("أ", string.Empty)
                .Replace("إ", string.Empty)
                .Replace("آ", string.Empty)
                .Replace("ٱ", string.Empty)
                .Replace("ة", string.Empty)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Searches up to 15 active items, newest ID first, by name or code, matching the raw term
        /// and the normalized term; results replace _searchResults, and the popup is shown when
        /// there are rows and hidden when there are none.
        /// </summary>
        private void PerformSearch(string searchTerm)
        {
            try
            {
                string normalizedSearch = NormalizeSearchToken(searchTerm);
                // GROUP_CONCAT joins an item's active barcodes into one comma-separated column;
                // the LEFT JOINs keep items that have no category or no barcode.
                string sql = @"SELECT i.ItemID, i.Name, i.ItemCode, i.CategoryID, c.Cat_Name,
                         GROUP_CONCAT(b.barcode SEPARATOR ', ') AS Barcodes
                         FROM items i
                         LEFT JOIN Lkp_Cat c ON i.CategoryID = c.Cat_ID
                         LEFT JOIN barcode b ON i.ItemID = b.ItemID AND b.IsActive = 1
                         WHERE i.IsActive = 1 
                         AND (i.Name LIKE @Search1 
                              OR i.ItemCode LIKE @Search2 
                              OR i.Name LIKE @Search3
                              OR i.ItemCode LIKE @Search4
                              OR REPLACE(REPLACE(REPLACE(LOWER(i.Name),'ى','ي'),'أ','ا'),'إ','ا') LIKE @Search5
                              OR REPLACE(REPLACE(REPLACE(LOWER(i.ItemCode),'ى','ي'),'أ','ا'),'إ','ا') LIKE @Search6)
                         GROUP BY i.ItemID 
                         ORDER BY i.ItemID DESC
                         LIMIT 15";

                // For the term "ab12", Search1 and Search3 are the exact "ab12", Search2 is
                // "%ab12%", Search4 is the prefix "ab12%", Search5 is the normalized term as is,
                // and Search6 is the normalized term wrapped in %.
                MySqlParameter[] pars = new MySqlParameter[]
                {
            new MySqlParameter("@Search1", searchTerm),
            new MySqlParameter("@Search2", "%" + searchTerm + "%"),
            new MySqlParameter("@Search3", searchTerm),
            new MySqlParameter("@Search4", searchTerm + "%"),
            new MySqlParameter("@Search5", normalizedSearch),
            new MySqlParameter("@Search6", "%" + normalizedSearch + "%")
                };

                // A new table is created each time, so rows from an earlier search never mix with
                // the current results.
                _searchResults = new DataTable();
                xItem.xClsDb.GetData(sql, pars, _searchResults);

                if (_searchResults.Rows.Count > 0)
                {
                    ShowSearchResults();
                }
                else
                {
                    HideSearchPopup();
                }
            }
            catch (Exception ex)
            {
                // Any query failure is logged, the popup is hidden and an error alert is shown;
                // nothing is rethrown to the timer.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "PerformSearch",
                    null,
                    null,
                    "Inventory search query failed",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                HideSearchPopup();
                xClsMain.ShowErrorAlert(clsMain.ResourceManager.GetString("fMo") ?? clsMain.ResourceManager.GetString("MsgErrSearch"));
            }
        }

        /// <summary>
        /// Rebuilds the popup items from _searchResults and places the list directly under the
        /// search box.
        /// </summary>
        private void ShowSearchResults()
        {
            if (_searchResults.Rows.Count == 0) return;

            _searchPopup.Items.Clear();

            foreach (DataRow row in _searchResults.Rows)
            {
                // Columns the query does not return are checked with Contains first:
                // ItemNameOriginal falls back to the name, and ItemNameLatin falls back to an
                // empty string.
                _searchPopup.Items.Add(new ItemLookupRow
                {
                    ItemID = Convert.ToInt32(row[clsItems._ItemID]),
                    DisplayText = string.Format(clsMain.ResourceManager.GetString("fMr") ?? clsMain.ResourceManager.GetString("MsgSearchDisplayText"),
                        row[clsItems._Name],
                        row[RalveDor.Classes.clsItems._ItemCode],
                        row["Barcodes"] == DBNull.Value ? clsItems._Empty : row["Barcodes"]),
                    ItemName = row[RalveDor.Classes.clsItems._Name].ToString(),
                    ItemNameOriginal = row.Table.Columns.Contains(RalveDor.Classes.clsItems._ItemNameOriginal) ? row[clsItems._ItemNameOriginal].ToString() : row[RalveDor.Classes.clsItems._Name].ToString(),
                    ItemNameLatin = row.Table.Columns.Contains(RalveDor.Classes.clsItems._ItemNameLatin) ? row[clsItems._ItemNameLatin].ToString() : System.String.Empty,
                    UseLatinNameAsDefault = row.Table.Columns.Contains(RalveDor.Classes.clsItems._UseLatinNameAsDefault) && row[clsItems._UseLatinNameAsDefault] != DBNull.Value && Convert.ToInt32(row[clsItems._UseLatinNameAsDefault]) == 1,
                    ItemCode = row[RalveDor.Classes.clsItems._ItemCode].ToString(),
                    CategoryName = row["Cat_Name"]?.ToString() ?? clsItems._Empty,
                    Barcodes = row.Table.Columns.Contains("Barcodes") && row[clsItems._Barcodes] != DBNull.Value ? row[clsItems._Barcodes].ToString() : System.String.Empty
                });
            }

            // The box's bottom-left corner is converted to screen coordinates and then to this
            // form's client coordinates, because the popup is a child of the form.
            Point location = TxtSearch.PointToScreen(new Point(0, TxtSearch.Height));
            location = this.PointToClient(location);

            _searchPopup.Location = location;
            _searchPopup.Width = TxtSearch.Width;
            // Each item is given 40 pixels, capped at 280; three results give 120, and fifteen
            // give 280 with the rest reached by scrolling.
            _searchPopup.Height = Math.Min(280, _searchPopup.Items.Count * 40);

            _searchPopup.Visible = true;
            _isSearchPopupVisible = true;

            _searchPopup.BringToFront();
        }

        /// <summary>
        /// Hides the popup and resets the visible flag and the selected index; -1 means no result
        /// is selected.
        /// </summary>
        private void HideSearchPopup()
        {
            _searchPopup.Visible = false;
            _isSearchPopupVisible = false;
            _selectedSearchIndex = -1;
        }
    }
}
