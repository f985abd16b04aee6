/*
 * Builds and maintains the grid of store and unit rows on the item form, along with the fixed
 * item-type lookup. ConfigureItemsGrid first calls EnsureStoreColumns, which adds missing text
 * columns to xItem.Dt_Stores. It then rebuilds the GcStore columns: a store lookup over
 * xStores.Dt_Get_Lkp, a unit lookup over xItem.Dt_Units, numeric price columns and a delete
 * button. RefreshUnitLookUp later rebinds that same unit lookup when the units table changes.
 * OnInitNewRow seeds each new row, and ValidateGridCell checks every cell edit and enables or
 * disables the save buttons through the shared hasValidationError flag. DeleteFocusedRow removes a
 * row while _isGridDeleteInProgress is raised, and defers the full refresh through BeginInvoke.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Classes;
using RalveDor.Classes.Classes_Executes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using static RalveDor.Classes.ClsMain;
using static System.Windows.Forms.AxHost;
using RalveDor.LsApps;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {

        //=================================  Add Stores Items       ======================================================

        // إعداد شبكة الوحدات
        private void ConfigureItemsGrid()
        {
            // Returns without change when the main view is not a GridView, so no columns are
            // built.
            if (!(GcStore.MainView is GridView view)) return;

            // Runs before the columns are added, so the unit and natural fields exist in the
            // stores table that validation reads by name.
            EnsureStoreColumns();

            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.OptionsView.NewItemRowPosition = NewItemRowPosition.Top; GvStore.NewItemRowText = Language.i8(6603);
            view.OptionsView.ShowGroupPanel = false;

            // Clearing the columns makes every call rebuild the layout from nothing, so any
            // earlier caption, width or editor settings are dropped.
            view.Columns.Clear();

            // ---- الأعمدة المخفية القياسية ----
            view.Columns.AddVisible(cUnitID.cUnitIDName).Visible = false;
            view.Columns.AddVisible(cUnitImage).Visible = false;

            // ---- عمود المخزن: بحث بالاسم (المظهر) مع تخزين الـ ID خلف الستار ----
            DevExpress.XtraGrid.Columns.GridColumn colUnitImg = view.Columns.AddVisible(cStoreID.MasterName, xStores.FilterName);
            // The store cell displays the store name, but the value written to the row is the
            // StoreID, which ValidateGridCell reads as an integer.
            RepositoryItemLookUpEdit rplStoreImg = new RepositoryItemLookUpEdit
            {
                DataSource = xStores.Dt_Get_Lkp,
                // نعرض الاسم (FilterName)، والـ ValueMember هو StoreID المراد تخزينه
                DisplayMember = xStores.GetNameFieldName(),    // FilterName
                ValueMember = cStoreID.MasterName,               // StoreID
                NullText = Language.i8(6599),
                BestFitMode = BestFitMode.BestFitResizePopup,
                PopupWidth = 300
            };
            // PopulateColumns creates one popup column per field of the lookup table; the loop
            // then hides every field except the name.
            rplStoreImg.PopulateColumns();
            foreach (LookUpColumnInfo rplInfo in rplStoreImg.Columns)
            {
                if (rplInfo.FieldName != xStores.GetNameFieldName()) rplInfo.Visible = false;
            }
            if (rplStoreImg.Columns[xStores.GetNameFieldName()] != null)
                rplStoreImg.Columns[xStores.GetNameFieldName()].Caption = xStores.FilterName;
            colUnitImg.ColumnEdit = rplStoreImg;

            // ---- عمود اسم الوحدة: يعرض الكيان الرئيسي في الاختيار (Name) ----
            DevExpress.XtraGrid.Columns.GridColumn colCode = view.Columns.AddVisible(cUnitCode.cUnitCodeIDName, Language.i8(4821));
            // Display and value members are both the unit name field, so the cell stores the
            // chosen unit's name text rather than an ID.
            RepositoryItemLookUpEdit rplUnits = new RepositoryItemLookUpEdit();
            rplUnits.DataSource = xItem.Dt_Units;
            rplUnits.DisplayMember = cUnit.cUnitName.cGetName;
            rplUnits.ValueMember = cUnit.cUnitName.cGetName;
            rplUnits.NullText = Language.i8(6599);
            rplUnits.BestFitMode = BestFitMode.BestFitResizePopup;
            rplUnits.PopupWidth = 420;
            // AutoFilter narrows the popup rows while the user types.
            rplUnits.SearchMode = SearchMode.AutoFilter;
            rplUnits.PopulateColumns();

            foreach (LookUpColumnInfo rplInfo in rplUnits.Columns)
            {
                // Only three fields stay visible in the popup: name, natural and cost. All other
                // fields from Dt_Units are hidden.
                if (rplInfo.FieldName != cUnit.cUnitName.cGetName &&
                    rplInfo.FieldName != cUnit.cUnitNatural.cGetName &&
                    rplInfo.FieldName != cUnit.cUnitCost.cGetName) rplInfo.Visible = false;
            }
            if (rplUnits.Columns[cUnit.cUnitName.cGetName] != null)
                rplUnits.Columns[cUnit.cUnitName.cGetName].Caption = Language.i8(4821);
            if (rplUnits.Columns[cUnit.cUnitNatural.cGetName] != null)
                rplUnits.Columns[cUnit.cUnitNatural.cGetName].Caption = Language.i8(11024);
            if (rplUnits.Columns[cUnit.cUnitCost.cGetName] != null)
                rplUnits.Columns[cUnit.cUnitCost.cGetName].Caption = Language.i8(9309);

            GcStore.RepositoryItems.Add(rplUnits);
            colCode.ColumnEdit = rplUnits;

            // ---- الأعمدة الرقمية والحقول الإضافية ----
            DevExpress.XtraGrid.Columns.GridColumn colUnitCode2 = view.Columns.AddVisible(cUnit.cUnitNatural.cGetName, Language.i8(11024));
            // The natural column is read-only in the grid.
            colUnitCode2.OptionsColumn.AllowEdit = false;

            DevExpress.XtraGrid.Columns.GridColumn colCostPriceA = view.Columns.AddVisible(cUnitCostPriceA, Language.i8(6604));
            colCostPriceA.DisplayFormat.FormatType = FormatType.Numeric;
            colCostPriceA.DisplayFormat.FormatString = cShared.GetNumberFormat;

            DevExpress.XtraGrid.Columns.GridColumn colCostPriceB = view.Columns.AddVisible(cUnitCostPriceB, Language.i8(6605));
            colCostPriceB.DisplayFormat.FormatType = FormatType.Numeric;
            colCostPriceB.DisplayFormat.FormatString = cShared.GetNumberFormat;

            DevExpress.XtraGrid.Columns.GridColumn colCostPriceC = view.Columns.AddVisible(cUnitCostPriceC, Language.i8(6606));
            colCostPriceC.DisplayFormat.FormatType = FormatType.Numeric;
            colCostPriceC.DisplayFormat.FormatString = cShared.GetNumberFormat;

            DevExpress.XtraGrid.Columns.GridColumn colOpenQ = view.Columns.AddVisible(cUnitQStart, Language.i8(10064));
            colOpenQ.DisplayFormat.FormatType = FormatType.Numeric;
            colOpenQ.DisplayFormat.FormatString = cShared.GetNumberFormat;
            // The opening-quantity column is created but hidden, so the value set in OnInitNewRow
            // stays bound without being shown.
            colOpenQ.Visible = false;

            // ---- عمود الحذف بتصميم الأيقونة المتوافق مع XtraGrid ----
            RepositoryItemButtonEdit rplDelete = new RepositoryItemButtonEdit();
            // جعل الحقل غير متاح للكتابة المباشرة لمنع ظهور صندوق النص
            rplDelete.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // استخدام زر الحذف المبسط والعصري
            rplDelete.Buttons[0].Kind = ButtonPredefines.Delete;
            // Clicks on the delete button are routed to OnUnitButtonPressed.
            rplDelete.ButtonClick += OnUnitButtonPressed;

            DevExpress.XtraGrid.Columns.GridColumn colDelete = view.Columns.AddVisible(cUnitDelete.cUnitDeleteCaption, Language.i8(4820));
            colDelete.ColumnEdit = rplDelete;
            colDelete.Width = 60;
            colDelete.MinWidth = 60;
            colDelete.OptionsColumn.FixedWidth = true;
            // ShowAlways draws the delete icon on every row, without the cell first entering edit
            // mode.
            colDelete.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;

            // The store and delete editors are registered here; the unit editor was already added
            // above.
            GcStore.RepositoryItems.AddRange(new RepositoryItem[] { rplStoreImg, rplDelete });

            // Explicit indexes fix the on-screen order: store, unit, natural, prices A to C, then
            // delete. This holds whatever order the columns were added in.
            colUnitImg.VisibleIndex = 0;
            colCode.VisibleIndex = 1;
            colUnitCode2.VisibleIndex = 2;
            colCostPriceA.VisibleIndex = 3;
            colCostPriceB.VisibleIndex = 4;
            colCostPriceC.VisibleIndex = 5;
            colDelete.VisibleIndex = 6;

            // Column widths are fitted only after all columns and editors exist.
            MelroliaUiPerformanceHelper.SafeBestFitColumns(view, null, 300, 100);
        }

        // إضافة الأعمدة النصية الناقصة إلى جدول المخازن
        private void EnsureStoreColumns()
        {
            // Does nothing when there is no item or no stores table.
            if (xItem?.Dt_Stores == null) return;
            // The Contains checks make repeated calls harmless, since adding a column whose name
            // already exists would throw DuplicateNameException.
            if (!xItem.Dt_Stores.Columns.Contains(cUnitCode.cUnitCodeIDName))
                xItem.Dt_Stores.Columns.Add(cUnitCode.cUnitCodeIDName, typeof(string));
            if (!xItem.Dt_Stores.Columns.Contains(cUnit.cUnitNatural.cGetName))
                xItem.Dt_Stores.Columns.Add(cUnit.cUnitNatural.cGetName, typeof(string));
        }

        // تحديث قائمة الوحدات في الشبكة
        private void RefreshUnitLookUp()
        {
            if (!(GcStore.MainView is GridView view)) return;

            // Finds the editor that ConfigureItemsGrid attached to the unit column. If the column
            // is missing or uses another editor, only RefreshData runs.
            RepositoryItemLookUpEdit? newRpl = view.Columns[cUnitCode.cUnitCodeIDName]?.ColumnEdit as RepositoryItemLookUpEdit;
            if (newRpl != null)
            {
                newRpl.DataSource = xItem.Dt_Units;
                newRpl.DisplayMember = cUnit.cUnitName.cGetName;
                newRpl.ValueMember = cUnit.cUnitName.cGetName;
                newRpl.NullText = Language.i8(6599);

                // PopulateColumns rebuilds the popup columns from the new Dt_Units, so the hiding
                // and captions below must be applied again, in the same way as ConfigureItemsGrid.
                newRpl.PopulateColumns();
                foreach (LookUpColumnInfo rplInfo in newRpl.Columns)
                {
                    if (rplInfo.FieldName != cUnit.cUnitName.cGetName &&
                        rplInfo.FieldName != cUnit.cUnitNatural.cGetName &&
                        rplInfo.FieldName != cUnit.cUnitCost.cGetName) rplInfo.Visible = false;
                }
                if (newRpl.Columns[cUnit.cUnitName.cGetName] != null)
                    newRpl.Columns[cUnit.cUnitName.cGetName].Caption = Language.i8(4821);
                if (newRpl.Columns[cUnit.cUnitNatural.cGetName] != null)
                    newRpl.Columns[cUnit.cUnitNatural.cGetName].Caption = Language.i8(11024);
                if (newRpl.Columns[cUnit.cUnitCost.cGetName] != null)
                    newRpl.Columns[cUnit.cUnitCost.cGetName].Caption = Language.i8(9309);
            }
            view.RefreshData();
        }

        // إعداد Lookup الأنواع الثابتة
        private void LoadTypeLookUp()
        {
            // The current value is saved before the data source is replaced, so the user's
            // selection survives a reload.
            object currentVal = LkpType?.EditValue;

            // Six fixed entries with IDs 0 to 5. Entries 2 and 3 take their names from
            // ItemTypePolicy; the rest use localized text.
            LkpType.Properties.DataSource = new List<ClsStatic.ValueAndID>
            {
                new ClsStatic.ValueAndID { ID = 0, Name = Language.i8(5596) },
                new ClsStatic.ValueAndID { ID = 1, Name = Language.i8(5554) },
                new ClsStatic.ValueAndID { ID = 2, Name = ItemTypePolicy.GetDisplayName(ItemTypePolicy.Recipe) },
                new ClsStatic.ValueAndID { ID = 3, Name = ItemTypePolicy.GetDisplayName(ItemTypePolicy.RawMaterial) },
                new ClsStatic.ValueAndID { ID = 4, Name = Language.i8(4823) },
                new ClsStatic.ValueAndID { ID = 5, Name = Language.i8(4801) }
            };
            LkpType.Properties.DisplayMember = ClsMain.cIDs.Name.cGetName;
            LkpType.Properties.ValueMember = ClsMain.cIDs.ID.cGetName;
            LkpType.Properties.ShowFooter = false;
            LkpType.Properties.NullText = string.Empty;
            LkpType.Properties.TextEditStyle = TextEditStyles.Standard;
            LkpType.Properties.ImmediatePopup = true;
            // With ImmediatePopup, typing opens the list and keeps only entries whose name starts
            // with the typed text.
            LkpType.Properties.PopupFilterMode = PopupFilterMode.StartsWith;

            DevExpress.XtraGrid.Views.Grid.GridView view = LkpType.Properties.View;
            if (view != null)
            {
                // Redraw is suspended while the popup view is rebuilt. The finally block always
                // resumes it, even if setup throws.
                view.BeginUpdate();
                try
                {
                    view.Columns.Clear();
                    // Columns are regenerated from the ValueAndID properties, then all are hidden
                    // and only the name column is shown again.
                    LkpType.Properties.PopulateViewColumns();

                    foreach (DevExpress.XtraGrid.Columns.GridColumn col in view.Columns)
                    {
                        col.Visible = false;
                    }

                    var nameCol = view.Columns[cIDs.Name.cGetName];
                    if (nameCol != null)
                    {
                        nameCol.Visible = true;
                        nameCol.VisibleIndex = 0;
                        nameCol.Caption = Language.i8(6355);
                        nameCol.Width = 180;
                    }

                    var idCol = view.Columns[cIDs.ID.cGetName];
                    if (idCol != null) idCol.Visible = false;

                    view.OptionsView.ShowColumnHeaders = false;
                    view.OptionsView.ShowGroupPanel = false;
                    view.OptionsView.ShowIndicator = false;
                    view.OptionsSelection.EnableAppearanceFocusedCell = false;

                    view.OptionsBehavior.Editable = false;
                    view.FocusRectStyle = DrawFocusRectStyle.RowFocus;
                }
                finally
                {
                    view.EndUpdate();
                }
            }

            // Restores the earlier value. If there was none or it was DBNull, it falls back to 0,
            // the first entry; for example, on the first load EditValue is null, so 0 is selected.
            LkpType.EditValue = (currentVal != null && currentVal != DBNull.Value) ? currentVal : 0;
        }

        // دالة مشتركة لتهيئة أي GridLookUpEdit أو LookUpEdit

        private void DeleteFocusedRow(GridView view, GridControl grid, bool save)
        {
            if (view == null) return;

            try
            {
                // Committing the open editor and the current row first makes sure pending cell
                // edits are applied before the row is removed.
                view.CloseEditor();
                view.UpdateCurrentRow();

                int row = view.FocusedRowHandle;
                // Leaves when the focus is not on a data row, such as the new-item row; nothing is
                // deleted or refreshed.
                if (!view.IsDataRow(row)) return;

                // The flag is raised only for the deletion steps and is cleared in the finally
                // block, even if DeleteRow throws.
                _isGridDeleteInProgress = true;
                try
                {
                    // In save mode, ShowUnitPanel and CaptureScaleSettingsFromUi are called before
                    // the row is removed.
                    if (save)
                    {
                        ShowUnitPanel();
                        CaptureScaleSettingsFromUi();
                    }

                    view.DeleteRow(row);
                }
                finally
                {
                    _isGridDeleteInProgress = false;
                }

                // In save mode a full refresh is queued; otherwise only the passed grid is
                // refreshed, and a null grid is skipped.
                if (save)
                    RefreshAfterDelete();
                else
                    grid?.RefreshDataSource();
            }
            catch (RowNotInTableException)
            {
                // Here and in the next handler, a row that is already detached or deleted is
                // treated like a finished delete. The same refresh runs and no error is shown.
                _isGridDeleteInProgress = false;
                if (save)
                    RefreshAfterDelete();
                else
                    grid?.RefreshDataSource();
            }
            catch (DeletedRowInaccessibleException)
            {
                _isGridDeleteInProgress = false;
                if (save)
                    RefreshAfterDelete();
                else
                    grid?.RefreshDataSource();
            }
            catch (Exception ex)
            {
                // Any other failure clears the flag, logs the error with an action text built from
                // the save flag, and shows an alert. No refresh runs in this case.
                _isGridDeleteInProgress = false;
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "FrmItemsAdd.Remove_Unit",
                    Language.i8(4820),
                    null,
                    Language.i8(4798) + (save ? Language.i8(4801) : Language.i8(1001)) + Language.i8(4803),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error
                );
                xClsMain.ShowErrorAlert(Language.i8(4802));
            }
        }

        private void RefreshAfterDelete()
        {
            // BeginInvoke needs a live window handle, so the refresh is skipped while the form is
            // disposing or before its handle exists.
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;
            // Queuing RefreshAllGrids on the message loop lets it run after the current grid event
            // has finished; the returned IAsyncResult is discarded.
            _ = BeginInvoke(new Action(RefreshAllGrids));
        }

        private void OnInitNewRow(object? rpl, InitNewRowEventArgs eventArgs)
        {
            if (rpl is not GridView view) return;
            System.Data.DataRow? row = view.GetDataRow(eventArgs.RowHandle);
            if (row == null) return;

            // Without add permission, the just-created row is deleted at once and a warning is
            // shown, so no defaults are written.
            if (!UserPermission.CanAdd)
            {
                view?.DeleteRow(eventArgs.RowHandle);
                MessageBox.Show(Language.i8(3880), Language.i8(5530), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (row.Table.Columns.Contains(cUnitID.cUnitIDName))
            {
                // Each new row takes the current seed as its temporary ID, and the seed then
                // counts down. For example, with a seed of -1 the row gets -1 and the next row
                // gets -2.
                row[cUnitID.cUnitIDName] = _tempItemUnitIdSeed;
                _tempItemUnitIdSeed--;
            }

            // With auto-code on, the first new row generates a barcode if none is pending. It
            // writes that barcode into the unit-name field, then advances the seed so the next row
            // gets the following number.
            if (CkAutoCode != null && CkAutoCode.Checked)
            {
                if (string.IsNullOrWhiteSpace(_nextBarcodeSeed))
                    _nextBarcodeSeed = GenerateNewBarcode();

                row[cUnit.cUnitName.cGetName] = _nextBarcodeSeed;
                _nextBarcodeSeed = NextBarcode(_nextBarcodeSeed);
            }

            // Prices, opening quantity and conversion start at zero, cost starts at 1, and
            // auto-allocate starts off. The text fields get the same localized placeholder used as
            // NullText.
            row[cUnitCostPriceA] = 0.0M;
            row[cUnitCostPriceB] = 0.0M;
            row[cUnitCostPriceC] = 0.0M;
            row[cUnitQStart] = 0.0M;
            row[cUnitConv] = 0.0M;
            row[cUnit.cUnitCost.cGetName] = 1.0M;
            row[cUnitAutoAllocate.cGetName] = false;
            row[cUnitShortcut.cUnitShortcutLabel] = Language.i8(6599);
            row[cUnitModel.cUnitModelLabel] = Language.i8(6599);
            row[Language.i8(4803)] = Language.i8(6599);

            // The unit grid refresh is deferred until the InitNewRow event has returned.
            _ = BeginInvoke(new Action(RefreshUnitGrid));
        }

        private string? GenerateNewBarcode()
        {
            // Falls back to the localized placeholder when xItem is null or returns null.
            return xItem?.GenerateNextNumericBarcode() ?? Language.i8(6599);
        }

        private string? NextBarcode(string? barcode)
        {
            // Same fallback as GenerateNewBarcode when there is no item or no result.
            return xItem?.IncrementNumericBarcode(barcode) ?? Language.i8(6599);
        }

        private void ValidateGridCell(object? sender, BaseContainerValidateEditorEventArgs e)
        {
            GridView? view = sender as GridView;
            if (view == null) return;

            // The shared flag is reset on every validation, so the buttons reflect only the cell
            // being validated now.
            hasValidationError = false;

            int rowHandle = view.FocusedRowHandle;
            string fieldName = view.FocusedColumn?.FieldName ?? string.Empty;

            // Store and barcode are read from the row, then the one being edited is replaced with
            // e.Value, because the row still holds the old value. For example, changing a store
            // from 3 to 5 checks 5 together with the row's existing barcode.
            int currentStoreID = ToIntOrDefault(view.GetRowCellValue(rowHandle, cStoreID.MasterName), 0);
            string currentBarcode = (view.GetRowCellValue(rowHandle, cUnitCode.cUnitCodeIDName)?.ToString() ?? string.Empty).Trim();

            if (fieldName == cStoreID.MasterName)
            {
                currentStoreID = ToIntOrDefault(e.Value, 0);
            }
            else if (fieldName == cUnitCode.cUnitCodeIDName)
            {
                currentBarcode = (e.Value?.ToString() ?? string.Empty).Trim();
            }

            DataRow? curDataRow = view.GetDataRow(rowHandle);

            // A store ID at or below zero fails, but only when the store cell itself is being
            // edited.
            if (!hasValidationError && fieldName == cStoreID.MasterName && currentStoreID <= 0)
            {
                e.Valid = false;
                e.ErrorText = Language.i8(4795);
                hasValidationError = true;
            }

            // An empty barcode fails. So does one that FindUnitRowByBarcode cannot match to a
            // unit.
            if (!hasValidationError && fieldName == cUnitCode.cUnitCodeIDName)
            {
                if (string.IsNullOrWhiteSpace(currentBarcode))
                {
                    e.Valid = false;
                    e.ErrorText = Language.i8(4796);
                    hasValidationError = true;
                }
                else if (FindUnitRowByBarcode(currentBarcode) == null)
                {
                    e.Valid = false;
                    e.ErrorText = Language.i8(4797);
                    hasValidationError = true;
                }
            }

            // The duplicate check runs for any edited column once both store and barcode are
            // known. It skips deleted rows, whose fields cannot be read, and skips the edited row
            // itself by reference. Barcodes are compared after trimming, so " A1" matches "A1" in
            // the same store.
            if (!hasValidationError && xItem?.Dt_Stores != null && currentStoreID > 0 && !string.IsNullOrWhiteSpace(currentBarcode))
            {
                bool isDuplicate = xItem.Dt_Stores.AsEnumerable()
                    .Where(row => row.RowState != DataRowState.Deleted)
                    .Where(row => row != curDataRow)
                    .Any(row => ToIntOrDefault(row[cStoreID.MasterName], 0) == currentStoreID &&
                                row[cUnitCode.cUnitCodeIDName].ToString()?.Trim() == currentBarcode);

                if (isDuplicate)
                {
                    e.Valid = false;
                    e.ErrorText = Language.i8(4798);
                    hasValidationError = true;
                }
            }

            if (!hasValidationError)
            {
                // Negative prices or opening quantity fail; zero is allowed.
                if (fieldName == cUnitCostPriceA || fieldName == cUnitCostPriceB || fieldName == cUnitCostPriceC || fieldName == cUnitQStart)
                {
                    if (ToDecimalValue(e.Value) < 0)
                    {
                        e.Valid = false;
                        e.ErrorText = Language.i8(4799);
                        hasValidationError = true;
                    }
                }
            }

            // All three buttons follow the result of this one cell. A later valid cell re-enables
            // them.
            BtnSave.Enabled = !hasValidationError;
            BtnNew.Enabled = !hasValidationError;
            BtnUpdate.Enabled = !hasValidationError;
        }

    }
}
