/*
 * Builds and maintains the invoice line grid and applies the current user's permissions to it and
 * to the header editors. Column setup adds the columns, sets their widths, fixes their display
 * order and switches auto-width on or off, while CustomUnboundColumnData handlers fill the serial
 * and warranty cells on demand. LoadPermissions stores _permissionRecord and then calls
 * ApplyPermissions, which sets the buttons, grid columns, header editors and the pay-type lookup
 * in turn; SetColumnVisibility records the columns it hides in _permissionHiddenColumns. Other
 * helpers map rows to picked items, choose currency-aware line values, marshal work to the UI
 * thread and run supervisor-backed permission, edit-window and policy-limit checks.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraEditors.Repository;
using RalveDor;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppClasses.Warranty;
using RalveDor.Classes;
using RalveDor.Models;
using ItemEditor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.Items;
using static RalveDor.Models.DaqiqErrorHandling;
namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IDisposable, IMelroliaGridLayoutOwner
    {
        #region Grid Events

        /// <summary>
        /// Unbound-data handler for the serial column. It uses the data-source row index, so the
        /// first source row shows 1, and a row keeps its number when the view is sorted or
        /// filtered.
        /// </summary>
        private void FillRowNumberColumn(object _, CustomColumnDataEventArgs e)
        {
            // Serial is the row index.
            if (e.Column != null && e.Column.FieldName == ProjectDbNames.LnSerial && e.IsGetData)
                e.Value = e.ListSourceRowIndex + 1;
        }
        /// <summary>
        /// Adds a read-only, unfocusable warranty column whose text is computed per row by
        /// FillWarrantyColumn rather than read from the data source.
        /// </summary>
        private void AddWarrantyColumn()
        {
            GridColumn column = gridView.Columns.AddField(ProjectDbNames.WarrantyWithTerms);
            column.Caption = UiText.WarrantyWithTerms;
            column.Visible = true;
            column.Width = 90;
            column.MinWidth = 70;
            // Setting an unbound type makes the grid request this column's values through
            // CustomUnboundColumnData instead of looking for a matching data field.
            column.UnboundType = UnboundColumnType.String;
            column.OptionsColumn.AllowEdit = false;
            column.OptionsColumn.AllowFocus = false;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            column.ToolTip = "شامل شروط الضمان";

            // The handler is removed before it is added, so calling this method more than once
            // still leaves a single subscription and each cell is filled once.
            gridView.CustomUnboundColumnData -= FillWarrantyColumn;
            gridView.CustomUnboundColumnData += FillWarrantyColumn;
        }

        /// <summary>
        /// Answers only get-data requests for the warranty column; other columns and set-data
        /// requests pass through untouched, which is consistent with the column not being editable.
        /// </summary>
        private void FillWarrantyColumn(object _, CustomColumnDataEventArgs e)
        {
            if (e.Column == null || e.Column.FieldName != ProjectDbNames.WarrantyWithTerms || !e.IsGetData)
                return;

            e.Value = GetWarrantyLabel(e.ListSourceRowIndex);
        }

        /// <summary>
        /// Produces the warranty text for one data-source row. It reads the item unit, category and
        /// brand ids, asks WarrantyPolicyService.Resolve for a policy and returns its ShortLabel.
        /// It returns string.Empty when the column is disabled, the index is negative, the unit id
        /// is not positive, or anything throws, so drawing a cell never raises.
        /// </summary>
        private string GetWarrantyLabel(int rowIndex)
        {
            if (!_warrantyColumnEnabled || rowIndex < 0)
                return string.Empty;

            try
            {
                int itemUnitId = SafeConvert.ToInt(gridView.GetListSourceRowCellValue(rowIndex, ProjectDbNames.ItemUnitID));
                if (itemUnitId <= 0)
                    return string.Empty;

                // Category and brand are read only if the line table has those columns. The table
                // checked is Lines or, when Lines is null, xInvoice's Dt_Details; with neither,
                // both ids stay 0.
                DataTable lineSource = Lines ?? xInvoice?.Dt_Details;
                int categoryId = lineSource != null && lineSource.Columns.Contains(ProjectDbNames.CategoryID)
                    ? SafeConvert.ToInt(gridView.GetListSourceRowCellValue(rowIndex, ProjectDbNames.CategoryID))
                    : 0;
                int brandId = lineSource != null && lineSource.Columns.Contains(ProjectDbNames.BrandID)
                    ? SafeConvert.ToInt(gridView.GetListSourceRowCellValue(rowIndex, ProjectDbNames.BrandID))
                    : 0;

                // Resolve always receives three ids. A row with unit 15 and no brand column, for
                // example, is resolved as (15, categoryId, 0).
                ResolvedWarrantyPolicy policy =
                    WarrantyPolicyService.Resolve(itemUnitId, categoryId, brandId);

                // A null policy maps to UiText.Empty rather than to string.Empty.
                return policy == null ? UiText.Empty : policy.ShortLabel;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Adds a column the user cannot see, edit or focus, so the field is part of the view
        /// without appearing in it.
        /// </summary>
        private void AddHiddenGridColumn(string fieldName, string caption)
        {
            GridColumn col = gridView.Columns.AddField(fieldName);
            col.Caption = caption;
            col.Visible = false;
            col.OptionsColumn.AllowEdit = false;
            col.OptionsColumn.AllowFocus = false;
        }
        /// <summary>
        /// Adds a shown column with a centred header. Passing an editor makes the column editable
        /// and focusable; without one it is read-only. For example, a Quantity column added without
        /// an editor is read-only and uses the shared decimal format.
        /// </summary>
        private void AddVisibleGridColumn(string fieldName, string caption, int width, HorzAlignment align, RepositoryItem editor = null)
        {
            GridColumn col = gridView.Columns.AddField(fieldName);
            col.Caption = caption;
            col.Visible = true;
            col.Width = width;
            col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            col.AppearanceCell.TextOptions.HAlignment = align;

            if (editor != null)
            {
                col.ColumnEdit = editor;
                col.OptionsColumn.AllowEdit = true;
                col.OptionsColumn.AllowFocus = true;
            }
            else
            {
                col.OptionsColumn.AllowEdit = false;
                col.OptionsColumn.AllowFocus = false;
            }

            // Only these eight money and quantity fields get a numeric display format; every other
            // field keeps the grid's default formatting.
            if (fieldName == ProjectDbNames.Quantity || fieldName == ProjectDbNames.SalePrice ||
                fieldName == ProjectDbNames.DiscountAmount || fieldName == ProjectDbNames.TotalProfit ||
                fieldName == ProjectDbNames.TotalPrice || fieldName == ProjectDbNames.AvgCost ||
                fieldName == ProjectDbNames.Profit || fieldName == ProjectDbNames.DisAmountItem)
            {
                // TotalProfit is the one field in the list that uses ProjectStyling.QtyFormat; the
                // other seven go through MelroliaGridDecimalFormatHelper.
                if (fieldName == ProjectDbNames.TotalProfit)
                {
                    col.DisplayFormat.FormatType = FormatType.Numeric;
                    col.DisplayFormat.FormatString = ProjectStyling.QtyFormat;
                }
                else
                {
                    RalveDor.Classes.MelroliaGridDecimalFormatHelper.ApplyToColumn(col);
                }
            }
        }
        /// <summary>
        /// Applies width rules to each line-grid field in turn. It does nothing when the view or
        /// its column collection is missing.
        /// </summary>
        private void ConfigureGridColumns()
        {
            if (gridView == null || gridView.Columns == null) return;

            ApplyColumnWidthRules(ProjectDbNames.LnSerial, 36, 40, 48, true);
            ApplyColumnWidthRules(ProjectDbNames.MainBarcode, 85, 110, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.FullItemName, 180, 280, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.ColChangeItem, 48, 56, 66, true);
            ApplyColumnWidthRules(ProjectDbNames.ItemUnitID, 90, 115, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.Quantity, 70, 85, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.SalePrice, 85, 110, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.DiscountAmount, 68, 85, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.TotalProfit, 54, 64, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.TotalPrice, 95, 125, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.DisAmountItem, 70, 85, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.ExpenseShare, 70, 95, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.AvgCost, 75, 95, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.Profit, 80, 105, 0, false);
            ApplyColumnWidthRules(ProjectDbNames.OrderNotes, 72, 95, 125, false);
            ApplyColumnWidthRules(ProjectDbNames.WarrantyWithTerms, 70, 90, 120, false);
            ApplyColumnWidthRules(ProjectDbNames.LineGiftFlag, 42, 48, 56, true);
            ApplyColumnWidthRules(ProjectDbNames.ColDel, 45, 52, 60, true);
        }

        /// <summary>
        /// Turns ColumnAutoWidth on only when the visible columns can fit in the grid. The usable
        /// width is the client width minus 24, or 1200 if the client is 200 pixels or narrower.
        /// Each visible column counts as its MinWidth, but never less than 40. For example, a 1000
        /// pixel client gives 976; twenty columns of 50 sum to 1000, which is within 976 + 80, so
        /// the columns are fitted.
        /// </summary>
        private void UpdateColumnAutoWidth()
        {
            if (gridView == null || gridView.Columns == null) return;
            try
            {
                int viewportWidth = (gridControl != null && gridControl.ClientSize.Width > 200) ? (gridControl.ClientSize.Width - 24) : 1200;
                int totalMinWidth = 0;
                foreach (GridColumn col in gridView.VisibleColumns)
                {
                    if (col != null) totalMinWidth += Math.Max(col.MinWidth, 40);
                }
                bool shouldFit = totalMinWidth <= viewportWidth + 80;
                // The option is assigned only when its value changes, so repeated calls leave the
                // view alone once it is set.
                if (gridView.OptionsView.ColumnAutoWidth != shouldFit) gridView.OptionsView.ColumnAutoWidth = shouldFit;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gives visible columns consecutive VisibleIndex values in the order of displayOrder.
        /// Hidden or absent fields are skipped, so no gaps open in the sequence.
        /// </summary>
        private void ReorderVisibleColumns()
        {
            if (gridView == null) return;
            try
            {
                string[] displayOrder =
                {
                    ProjectDbNames.LnSerial,
                    ProjectDbNames.MainBarcode,
                    ProjectDbNames.FullItemName,
                    ProjectDbNames.ColChangeItem,
                    ProjectDbNames.ItemUnitID,
                    ProjectDbNames.Quantity,
                    ProjectDbNames.SalePrice,
                    ProjectDbNames.DiscountAmount,
                    ProjectDbNames.TotalProfit,
                    ProjectDbNames.DisAmountItem,
                    ProjectDbNames.ExpenseShare,
                    ProjectDbNames.TotalPrice,
                    ProjectDbNames.AvgCost,
                    ProjectDbNames.Profit,
                    ProjectDbNames.OrderNotes,
                    ProjectDbNames.WarrantyWithTerms,
                    ProjectDbNames.StoreID,
                    ProjectDbNames.ItemID,
                    ProjectDbNames.ColPrice1,
                    ProjectDbNames.ColPrice2,
                    ProjectDbNames.ColPrice3,
                    ProjectDbNames.ColPrice4,
                    ProjectDbNames.ColSmallUnit,
                    ProjectDbNames.LineGiftFlag,
                    ProjectDbNames.ColDel
                };

                // The counter advances only for columns that are present and visible. If Quantity
                // is hidden, for example, SalePrice takes the index Quantity would have had.
                int visibleIndex = 0;
                foreach (string fieldName in displayOrder)
                {
                    GridColumn column = gridView.Columns[fieldName];
                    if (column != null && column.Visible)
                        column.VisibleIndex = visibleIndex++;
                }

                // The delete column is then moved to the last visible position, so it stays last
                // even if visible columns missing from displayOrder came after it.
                GridColumn deleteColumn = gridView.Columns[ProjectDbNames.ColDel];
                if (deleteColumn != null && deleteColumn.Visible)
                    deleteColumn.VisibleIndex = gridView.VisibleColumns.Count - 1;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Copies a line or item row into a FrmItemPicker.PickedItem. Missing columns fall back to
        /// 0 or DbKeys.EmptyString rather than throwing, and a null row yields null.
        /// </summary>
        private FrmItemPicker.PickedItem ToPickedItem(DataRow dr)
        {
            if (dr == null)
                return null;

            DataColumnCollection columns = dr.Table.Columns;
            // CellOr returns the raw cell, which can be DBNull, whenever the column exists; it
            // returns the fallback only when the column itself is absent.
            object CellOr(string column, object fallback) => columns.Contains(column) ? dr[column] : fallback;
            string TextOf(string column) => columns.Contains(column)
                ? Convert.ToString(dr[column]) ?? DbKeys.EmptyString
                : DbKeys.EmptyString;

            // ItemName prefers the DisplayItemName column whenever that column exists, even if its
            // value is empty, and uses FullItemName only otherwise. Cost takes AvgCost, then
            // PurPrice, then 0; a table with PurPrice 10 and no AvgCost column gives a Cost of 10.
            return new FrmItemPicker.PickedItem
            {
                StoreID = SafeConvert.ToInt(CellOr(ProjectDbNames.StoreID, 0)),
                ItemUnitID = SafeConvert.ToInt(CellOr(ProjectDbNames.ItemUnitID, 0)),
                ItemID = SafeConvert.ToInt(CellOr(ProjectDbNames.ItemID, 0)),
                Barcode = TextOf(ProjectDbNames.MainBarcode),
                ItemCode = TextOf(ProjectDbNames.MainItemCode),
                ItemName = columns.Contains(ProjectDbNames.DisplayItemName)
                    ? TextOf(ProjectDbNames.DisplayItemName)
                    : TextOf(ProjectDbNames.FullItemName),
                DisplayName = TextOf(ProjectDbNames.DisplayItemName),
                UnitName = TextOf(ProjectDbNames.MainUnitName),
                CategoryName = TextOf(ProjectDbNames.CategoryName),
                CurrQty = SafeConvert.ToDecimal(CellOr(ProjectDbNames.CurrentQuantity, 0)),
                Cost = SafeConvert.ToDecimal(CellOr(ProjectDbNames.AvgCost, CellOr(ProjectDbNames.PurPrice, 0))),
                PurPrice = SafeConvert.ToDecimal(CellOr(ProjectDbNames.PurPrice, 0)),
                SalePrice1 = SafeConvert.ToDecimal(CellOr(ProjectDbNames.SalePrice1, 0)),
                SalePrice2 = SafeConvert.ToDecimal(CellOr(ProjectDbNames.SalePrice2, 0)),
                SalePrice3 = SafeConvert.ToDecimal(CellOr(ProjectDbNames.SalePrice3, 0)),
                SalePrice4 = SafeConvert.ToDecimal(CellOr(ProjectDbNames.SalePrice4, 0)),
                CompositionID = SafeConvert.ToInt(CellOr(ProjectDbNames.CompositionID, 0)),
                CompositionType = SafeConvert.ToInt(CellOr(ProjectDbNames.CompositionType, 0)),
                PickerSelectionMode = SafeConvert.ToInt(CellOr(ProjectDbNames.ModeItem, 0))
            };
        }

        /// <summary>
        /// Writes the picker's pending choice onto a grid row. EnsureAdvancedInvoiceReady runs
        /// first, before the null check, so it also runs for a null row.
        /// </summary>
        private void ApplyPendingPickedItemValues(DataRow dr, bool useDisplayName)
        {
            EnsureAdvancedInvoiceReady();
            if (dr == null)
                return;

            // With no pending picker context, DBNull in CompositionID and ModeItem is replaced by
            // 0 and other values are kept, so these columns never stay DBNull.
            if (_pendingPickedItemContext == null)
            {
                if (dr.Table.Columns.Contains(ProjectDbNames.CompositionID))
                    dr[ProjectDbNames.CompositionID] = dr[ProjectDbNames.CompositionID] == DBNull.Value ? 0 : dr[ProjectDbNames.CompositionID];
                if (dr.Table.Columns.Contains(ProjectDbNames.ModeItem))
                    dr[ProjectDbNames.ModeItem] = dr[ProjectDbNames.ModeItem] == DBNull.Value ? 0 : dr[ProjectDbNames.ModeItem];
                return;
            }

            // With a pending context, its CompositionID and PickerSelectionMode overwrite the
            // row's values whenever the columns exist.
            if (dr.Table.Columns.Contains(ProjectDbNames.CompositionID))
                dr[ProjectDbNames.CompositionID] = _pendingPickedItemContext.CompositionID;
            if (dr.Table.Columns.Contains(ProjectDbNames.ModeItem))
                dr[ProjectDbNames.ModeItem] = _pendingPickedItemContext.PickerSelectionMode;

            // The item name is replaced only when the caller asks for it and the context has a
            // non-blank DisplayName.
            if (useDisplayName && !string.IsNullOrWhiteSpace(_pendingPickedItemContext.DisplayName))
                dr[ProjectDbNames.FullItemName] = _pendingPickedItemContext.DisplayName;
        }
        /// <summary>
        /// Loads this form's permission record and applies it. Any exception, from the lookup or
        /// from any step of ApplyPermissions, is logged under the Business category and reported
        /// with an information message. Controls already changed before the failure keep their new
        /// state.
        /// </summary>
        private void LoadPermissions()
        {
            try
            {
                _permissionRecord = RalveDor.Permission.PermissionService.For(ThisForm);
                ApplyPermissions();
            }
            catch (Exception ex)
            {
                TryLogException(ex, MelroliaErrorCategory.Business, UiText.LoadPermissionSkipped, ProjectDbNames.ThisFormInvoicePro);
                ShowInfoMessage("تعذر تحميل صلاحيات الشاشة.");
            }
        }

        /// <summary>
        /// Binds the pay-type lookup to the allowed pay types, using PayID as the value and
        /// Description as the text.
        /// </summary>
        private void LoadPayTypeLookup()
        {
            var payDt = BuildPayTypeTable();
            RemoveDisallowedSaleTypes(payDt);
            LkpPayType.Properties.DataSource = payDt;
            LkpPayType.Properties.ValueMember = ProjectDbNames.PayID;
            LkpPayType.Properties.DisplayMember = ProjectDbNames.Description;

            // The selection is reset when it is empty or no longer among the remaining rows, so a
            // removed pay type cannot stay selected. It becomes the first row's PayID, or the
            // literal 2 when no rows remain.
            if (LkpPayType.EditValue == null || !payDt.AsEnumerable().Any(MatchesSelectedPayType))
                LkpPayType.EditValue = payDt.Rows.Count > 0 ? payDt.Rows[0][ProjectDbNames.PayID] : 2;
        }

        /// <summary>
        /// Pushes _permissionRecord onto the form. A null record counts as all-false, which
        /// disables Save and printing and hides the permission-controlled columns.
        /// </summary>
        private void ApplyPermissions()
        {
            // Save is enabled by add or edit rights, or, for an invoice already in edit mode, by a
            // record that allows editing with supervisor approval.
            var allowEdit = (_permissionRecord?.CanAdd ?? false) || (_permissionRecord?.CanEdit ?? false) || (_isEditMode && (_permissionRecord?.RequireSupervisorEdit ?? false));
            btnSave.Enabled = allowEdit;
            UpdateDeleteButtonState();
            chkPrint.Enabled = _permissionRecord?.CanPrint ?? false;
            ApplyColumnPermissions();
            ApplyEditPermissions();
            LoadPayTypeLookup();
        }

        /// <summary>
        /// Sets which grid columns are editable and visible for the current record. One flag drives
        /// both discount columns, CanViewCost drives both cost and profit visibility, and
        /// TotalPrice and Profit are always read-only.
        /// </summary>
        private void ApplyColumnPermissions()
        {
            SetColumnEditable(ProjectDbNames.SalePrice, CheckPermissions(p => p.CanChangePrice, p => p.RequireSupervisorChangePrice));
            bool discountAllowed = _permissionRecord?.CanDiscountLine ?? false;
            SetColumnEditable(ProjectDbNames.DiscountAmount, discountAllowed);
            SetColumnVisibility(ProjectDbNames.DiscountAmount, discountAllowed);
            SetColumnVisibility(ProjectDbNames.DisAmountItem, discountAllowed);
            bool giftAllowed = _permissionRecord?.CanGift ?? false;
            SetColumnEditable(ProjectDbNames.LineGiftFlag, giftAllowed);
            SetColumnVisibility(ProjectDbNames.LineGiftFlag, giftAllowed);

            bool canEditItemIdentity = CanAddInvoiceLines();
            SetColumnEditable(ProjectDbNames.MainBarcode, canEditItemIdentity);
            SetColumnEditable(ProjectDbNames.FullItemName, canEditItemIdentity);
            // Average cost is editable only when the user can add lines and can also view cost.
            SetColumnEditable(ProjectDbNames.AvgCost, canEditItemIdentity && (_permissionRecord?.CanViewCost ?? false));
            SetColumnEditable(ProjectDbNames.TotalPrice, false);
            SetColumnEditable(ProjectDbNames.Profit, false);
            SetColumnVisibility(ProjectDbNames.AvgCost, _permissionRecord?.CanViewCost ?? false);
            SetColumnVisibility(ProjectDbNames.Profit, _permissionRecord?.CanViewCost ?? false);
            bool canDeleteLines = CanDeleteLines();
            // The delete and change-item columns are shown and editable only together, so they are
            // never visible but inert, or hidden but editable.
            SetColumnEditable(ProjectDbNames.ColDel, canDeleteLines);
            SetColumnVisibility(ProjectDbNames.ColDel, canDeleteLines);
            bool canEditLines = CanEditLines();
            SetColumnEditable(ProjectDbNames.ColChangeItem, canEditLines);
            SetColumnVisibility(ProjectDbNames.ColChangeItem, canEditLines);
        }

        /// <summary>
        /// Sets edit and focus together, so a read-only column cannot be tabbed into. Unknown field
        /// names are ignored.
        /// </summary>
        private void SetColumnEditable(string fieldName, bool isEditable) { var col = gridView.Columns[fieldName]; if (col != null) { col.OptionsColumn.AllowEdit = isEditable; col.OptionsColumn.AllowFocus = isEditable; } }

        /// <summary>
        /// Attaches OnCellValueChangedFillZero to the grid's CellValueChanged event.
        /// </summary>
        private void SubscribeCellValueChanged()
        {
            gridView.CellValueChanged += OnCellValueChangedFillZero;
        }
        /// <summary>
        /// Turns a cell value into display text. Null and DBNull give DbKeys.EmptyString, the gift
        /// flag gives DbKeys.Yes or DbKeys.No, and quantity and money fields use the shared decimal
        /// formatter. Other fields, and values that fail conversion with a format, cast or overflow
        /// error, fall back to ToString.
        /// </summary>
        private string FormatCellDisplay(object value, string fieldName = null)
        {
            if (value == null || value == DBNull.Value)
                return DbKeys.EmptyString;

            try
            {
                if (fieldName == ProjectDbNames.LineGiftFlag)
                    return SafeConvert.ToBoolean(value) ? DbKeys.Yes : DbKeys.No;

                if (fieldName == ProjectDbNames.Quantity)
                    return RalveDor.Classes.MelroliaGridDecimalFormatHelper.FormatValue(SafeConvert.ToDecimal(value));

                if (fieldName == ProjectDbNames.SalePrice || fieldName == ProjectDbNames.DiscountAmount ||
                    fieldName == ProjectDbNames.TotalPrice || fieldName == ProjectDbNames.AvgCost)
                    return RalveDor.Classes.MelroliaGridDecimalFormatHelper.FormatValue(SafeConvert.ToDecimal(value));

                return value.ToString();
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Maps a grid field name to its UI caption. An unknown name is returned unchanged, so the
        /// caller always receives text.
        /// </summary>
        private string GetPayTypeCaption(string columnName)
        {
            switch (columnName)
            {
                case ProjectDbNames.Quantity: return UiText.Qty;
                case ProjectDbNames.SalePrice: return UiText.Price;
                case ProjectDbNames.DiscountAmount: return UiText.Discount;
                case ProjectDbNames.LineGiftFlag: return UiText.Gift;
                case ProjectDbNames.TotalPrice: return UiText.LineTotal;
                case ProjectDbNames.AvgCost: return UiText.PurchasePrice;
                default: return columnName;
            }
        }
        /// <summary>
        /// Hides or restores a column for permission reasons. Hiding records the field in
        /// _permissionHiddenColumns. Showing makes the column visible only if Remove reports the
        /// field was recorded, so a column hidden by other code stays hidden. For example,
        /// DiscountAmount hidden here and later allowed becomes visible again.
        /// </summary>
        private void SetColumnVisibility(string fieldName, bool visible)
        {
            GridColumn column = gridView.Columns[fieldName];
            if (column == null)
                return;

            if (visible)
            {
                if (_permissionHiddenColumns.Remove(fieldName))
                    column.Visible = true;
            }
            else
            {
                _permissionHiddenColumns.Add(fieldName);
                column.Visible = false;
            }
        }

        /// <summary>
        /// Sets the header editors to read-only from the record. Customer and pay type also allow
        /// the supervisor-required variant through CheckPermissions, while invoice number and date
        /// need the direct rights. Last, it resets the account section for whether the current type
        /// is an adjustment.
        /// </summary>
        private void ApplyEditPermissions()
        {
            accountLookup.Properties.ReadOnly = !CheckPermissions(p => p.CanChangeCustomerAfterSave, p => p.RequireSupervisorChangeCustomer);
            txtInvoiceNo.Properties.ReadOnly = !(_permissionRecord?.CanChangeInvoiceCode ?? false);
            deDate.Properties.ReadOnly = !(_permissionRecord?.CanBackdate ?? false);
            LkpPayType.Properties.ReadOnly = !CheckPermissions(p => p.CanChangePayTypeAfterSave, p => p.RequireSupervisorChangePayType);
            ResetAccountSection(IsAdjustmentInvoiceType(GetCurrentTypeId()));
        }
        /// <summary>
        /// Returns the line's CurrencyID, or DbKeys.ZeroInt when the row is null, the column is
        /// missing or the value is DBNull.
        /// </summary>
        private int GetLineCurrencyId(DataRow dr)
        {
            if (dr == null) return DbKeys.ZeroInt;
            if (dr.Table.Columns.Contains(ProjectDbNames.CurrencyID) && dr[ProjectDbNames.CurrencyID] != DBNull.Value)
                return SafeConvert.ToInt(dr[ProjectDbNames.CurrencyID]);
            return DbKeys.ZeroInt;
        }

        /// <summary>
        /// Chooses the base currency: the row's BaseCurrencyID when present, otherwise the cached
        /// _baseCurrencyId when positive, otherwise _currencyUi.GetBaseCurrencyId(). A null row
        /// gives zero, not the base.
        /// </summary>
        private int GetCurrencyIdOrBase(DataRow dr)
        {
            if (dr == null) return DbKeys.ZeroInt;
            if (dr.Table.Columns.Contains(ProjectDbNames.BaseCurrencyID) && dr[ProjectDbNames.BaseCurrencyID] != DBNull.Value)
                return SafeConvert.ToInt(dr[ProjectDbNames.BaseCurrencyID]);

            if (_baseCurrencyId <= 0)
                return _currencyUi.GetBaseCurrencyId();

            return _baseCurrencyId;
        }

        /// <summary>
        /// Reads a decimal that may be stored in base or foreign currency columns. A line is
        /// foreign only when both ids are positive and differ. For example, currency 3 against base
        /// 1 returns the first non-null candidate, while a same-currency line returns baseColumn.
        /// </summary>
        private decimal GetDecimalWithForeignFallback(DataRow dr, string baseColumn, params string[] foreignCandidates)
        {
            if (dr == null) return 0m;
            int lineCurrencyId = GetLineCurrencyId(dr);
            int baseCurrencyId = GetCurrencyIdOrBase(dr);
            bool isForeign = lineCurrencyId > 0 && baseCurrencyId > 0 && lineCurrencyId != baseCurrencyId;

            if (isForeign)
            {
                foreach (string candidate in foreignCandidates)
                {
                    if (dr.Table.Columns.Contains(candidate) && dr[candidate] != DBNull.Value)
                        return SafeConvert.ToDecimal(dr[candidate]);
                }
            }

            if (dr.Table.Columns.Contains(baseColumn) && dr[baseColumn] != DBNull.Value)
                return SafeConvert.ToDecimal(dr[baseColumn]);

            // When baseColumn is missing or DBNull, the candidates are tried even for a
            // non-foreign line; with none filled, the result is 0.
            foreach (string candidate in foreignCandidates)
            {
                if (dr.Table.Columns.Contains(candidate) && dr[candidate] != DBNull.Value)
                    return SafeConvert.ToDecimal(dr[candidate]);
            }

            return 0m;
        }

        /// <summary>
        /// Picks the expenses bearer from the most specific source. The line's DetailBearerID comes
        /// first, then LegacyBearerIDGlobal, then the header value, which a null row also receives.
        /// </summary>
        private int GetExpensesBearerId(DataRow dr)
        {
            if (dr == null) return _hdrExpensesBearerId;
            if (dr.Table.Columns.Contains(ProjectDbNames.DetailBearerID) && dr[ProjectDbNames.DetailBearerID] != DBNull.Value)
                return SafeConvert.ToInt(dr[ProjectDbNames.DetailBearerID]);
            if (dr.Table.Columns.Contains(ProjectDbNames.LegacyBearerIDGlobal) && dr[ProjectDbNames.LegacyBearerIDGlobal] != DBNull.Value)
                return SafeConvert.ToInt(dr[ProjectDbNames.LegacyBearerIDGlobal]);
            return _hdrExpensesBearerId;      // fall back to header-level setting
        }
        #endregion

        /// <summary>
        /// Runs an action on the form's UI thread. Nothing runs once the form is disposed or before
        /// its handle exists. From another thread, BeginInvoke queues the action and returns before
        /// it has run.
        /// </summary>
        private void InvokeOnUi(Action action)
        {
            if (IsDisposed || !IsHandleCreated || _disposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Like InvokeOnUi, but waits for a result. Invoke blocks the calling thread until func
        /// finishes. An unusable form returns default(T), which callers cannot tell apart from a
        /// real default result.
        /// </summary>
        private T InvokeOnUiWithResult<T>(Func<T> func)
        {
            if (IsDisposed || !IsHandleCreated || _disposed) return default(T);

            if (InvokeRequired)
            {
                return (T)Invoke(func);
            }
            else
            {
                return func();
            }
        }

        /// <summary>
        /// Passes the record, both predicates, RequireSupervisor and ShowWarningMessage to
        /// PermissionCheck.CheckAccessWithFallback and returns its verdict.
        /// </summary>
        private bool CheckPermission(Func<RalveDor.Permission.PermissionRecord, bool> mustAllow, Func<RalveDor.Permission.PermissionRecord, bool> otherPermission, string operationType, string warningMessage, string requestReason)
        {
            return PermissionCheck.CheckAccessWithFallback(
                _permissionRecord, mustAllow, otherPermission, RequireSupervisor, ShowWarningMessage, operationType, warningMessage, requestReason);
        }
        /// <summary>
        /// Returns true only if the user may edit and the invoice is inside its edit window, or a
        /// supervisor approves. A custom reason replaces the default warning text. With no loaded
        /// invoice, the guard receives id 0.
        /// </summary>
        private bool EnsureEditWindowOpen(string reason = null)
        {
            if (!CheckPermission(p => p.CanEdit, p => p.RequireSupervisorEdit, "تعديل فاتورة", string.IsNullOrWhiteSpace(reason) ? "الفاتورة معتمدة وخارج نافذة التعديل المسموح بها" : reason, "طلب تعديل فاتورة"))
                return false;

            int lockDays;
            int elapsedDays;
            try
            {
                // An open window returns true at once; lockDays and elapsedDays are read only when
                // the window is closed.
                if (!InvoiceEditWindowGuard.IsEditWindowClosed(xInvoice?.InvoiceID ?? 0, out lockDays, out elapsedDays))
                    return true;
            }
            catch (InvalidOperationException ex) when (IsUserFacingValidation(ex))
            {
                ShowWarningMessage(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                string logId = LogException(ex, MelroliaErrorCategory.Business, "InvoiceEditWindowCheck", ProjectDbNames.ThisFormInvoicePro);
                string message = ToUserFriendlyMessage(ex, "تعذر التحقق من مدة قفل الفاتورة.", MelroliaErrorCategory.Business);
                ShowWarningMessage(string.IsNullOrWhiteSpace(logId) ? message : message + " رمز الخطأ: " + logId);
                return false;
            }

            // For a closed window, the decision goes to RequireSupervisor with a description built
            // from the lock and elapsed day counts.
            return RequireSupervisor(
                InvoiceEditWindowGuard.DescribeClosedWindow(lockDays, elapsedDays),
                "تعديل فاتورة خارج نافذة السماح");

        }
        /// <summary>
        /// Checks delete rights, falling back to the supervisor-delete rule; a custom reason
        /// replaces the default warning text.
        /// </summary>
        private bool CanDeleteInvoice(string reason = null)
        {
            return CheckPermission(p => p.CanDelete, p => p.RequireSupervisorDelete, "حذف /تلغية فاتورة", string.IsNullOrWhiteSpace(reason) ? "حذف الفاتورة" : reason, "طلب حذف فاتورة");

        }
        /// <summary>
        /// Checks CanPrint, falling back to RequireSupervisorPrint, with print-related texts for
        /// the prompt.
        /// </summary>
        private bool CanReturnInvoice(string reason = null)
        {
            return CheckPermission(
                p => p.CanPrint, p => p.RequireSupervisorPrint, "طباعة فاتورة", string.IsNullOrWhiteSpace(reason) ? "طباعة الفاتورة" : reason, "طلب طباعة فاتورة");
        }

        /// <summary>
        /// Gives the unit price a line is expected to have. A positive ExpectedCostOrPrice is
        /// converted from base currency; a missing column or a value of zero or less falls back to
        /// GetLevelPrice.
        /// </summary>
        private decimal GetExpectedUnitPrice(DataRow invoiceLine)
        {
            if (invoiceLine == null)
                return 0m;

            decimal expectedCostOrPrice = invoiceLine.Table.Columns.Contains(ProjectDbNames.ExpectedCostOrPrice) ? SafeConvert.ToDecimal(invoiceLine[ProjectDbNames.ExpectedCostOrPrice]) : 0m;
            if (expectedCostOrPrice > 0)
                return ConvertFromBaseCurrency(expectedCostOrPrice);

            return GetLevelPrice(invoiceLine);
        }

        /// <summary>
        /// Packs the current lines, the total shown in spTotalInvoice, the header discount,
        /// expenses and additions, and the invoice date into one request for
        /// InvoicePolicyLimitsGuard. GetExpectedUnitPrice is passed as the price resolver, and the
        /// guard's result is returned as is.
        /// </summary>
        private bool ValidatePolicyLimits()
        {
            return InvoicePolicyLimitsGuard.Validate(new InvoicePolicyLimitsRequest
            {
                FormName = ProjectDbNames.ThisFormInvoicePro,
                Lines = Lines,
                LinesTotal = SafeConvert.ToDecimal(spTotalInvoice.EditValue),
                HeaderDiscount = _hdrDiscount,
                HeaderExpenses = _hdrExpenses,
                HeaderAdditions = _hdrAdditions,
                InvoiceDate = SafeConvert.ToDateTime(deDate.EditValue),
                ResolveExpectedUnitPrice = GetExpectedUnitPrice,
                RequireSupervisor = RequireSupervisor,
                ShowAlert = ShowWarningMessage
            });
        }
    }
}
