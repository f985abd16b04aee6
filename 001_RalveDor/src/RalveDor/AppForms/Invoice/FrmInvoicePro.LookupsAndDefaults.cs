/*
 * Sets up the invoice form's lookups, header defaults, line repricing by price tier, the item
 * picker popup and the startup sequence. The account and store lookups are rebound only when their
 * source table changes, then get their earlier value back and re-apply their column layout on each
 * popup. New-invoice work runs as a chain: ResetInvoiceForNew clears ids and sets up the screen,
 * and the default helpers fill store, cost center and tier. RunStartupSequence runs these steps in
 * a fixed order and delays the final invoice load. Several methods raise _init while they change
 * values in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, System.IDisposable, RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Prepares the account table before binding: AddLineKeyColumn and EnsureNatureColumn run
        /// on the table first, so the grid view built by PopulateViewColumns includes those
        /// columns.
        /// </summary>
        private void InitAccountLookup()
        {
            AddLineKeyColumn(xAccount.Dt_Get_LkpAcc);
            InvoiceAccountNaturePolicy.EnsureNatureColumn(xAccount.Dt_Get_LkpAcc);
            // The current value is read before any rebinding so SelectLookUpValue can put the same
            // account back afterwards.
            object previousValue = accountLookup.EditValue;
            // DataSource is replaced only when IsBoundToSource reports a different table, so
            // reinitialising with the same table keeps the bound source and its columns.
            bool sourceChanged = !IsBoundToSource(accountLookup, xAccount.Dt_Get_LkpAcc);
            if (sourceChanged)
            {
                accountLookup.Properties.DataSource = xAccount.Dt_Get_LkpAcc;
            }
            // The compact layout is applied here and again through RefreshAccountLookupCompact
            // after the columns may have been rebuilt, because PopulateViewColumns recreates the
            // view columns.
            AccountLookupUiHelper.ApplyCompactAccountLookup(accountLookup, false);
            accountLookup.Properties.DisplayMember = Localization2.UiStrings.AccountNameField();
            accountLookup.Properties.ValueMember = Localization2.UiStrings.AccountIdField();
            accountLookup.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            accountLookup.Properties.ValidateOnEnterKey = true;
            accountLookup.Properties.BestFitMode = BestFitMode.BestFitResizePopup;
            accountLookup.Properties.AllowNullInput = DefaultBoolean.False;
            accountLookup.Properties.ImmediatePopup = false;
            accountLookup.Properties.PopupFormSize = new System.Drawing.Size(650, 340);
            accountLookup.Properties.TextEditStyle = TextEditStyles.Standard;
            accountLookup.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            // Columns are regenerated only for a new source or an empty view, so a repeated call
            // leaves existing column settings alone.
            if (sourceChanged || accountLookup.Properties.View.Columns.Count == 0)
            {
                accountLookup.Properties.PopulateViewColumns();
            }
            RefreshAccountLookupCompact();
            global::ItemEditor.LookUpEditHelper.ConfigureLookUpEdit(accountLookup, true);
            SelectLookUpValue(accountLookup, Localization2.UiStrings.AccountIdField(), previousValue);
            // Removing the handler before adding it keeps one subscription however often
            // InitAccountLookup runs; the same pattern is used for the store lookup, txtItem and
            // the mouse-dismiss wiring.
            accountLookup.Properties.QueryPopUp -= new CancelEventHandler(OnAccountLookupQueryPopUp);
            accountLookup.Properties.QueryPopUp += new CancelEventHandler(OnAccountLookupQueryPopUp);
        }
        /// <summary>
        /// Re-applies the compact layout each time the popup is about to open.
        /// </summary>
        private void OnAccountLookupQueryPopUp(object sender, CancelEventArgs e)
        {
            RefreshAccountLookupCompact();
        }
        /// <summary>
        /// Returns early when the lookup has no grid view, since ApplyCompactAccountLookup works on
        /// that view.
        /// </summary>
        private void RefreshAccountLookupCompact()
        {
            if (accountLookup.Properties.View == null)
            {
                return;
            }
            AccountLookupUiHelper.ApplyCompactAccountLookup(accountLookup, false);
        }
        /// <summary>
        /// Turns the numeric price tier column into its localized label; other columns are left
        /// untouched.
        /// </summary>
        private void FormatPriceTierDisplayText(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column.FieldName != Localization2.UiStrings.PriceTierField())
            {
                return;
            }
            // A missing or DBNull tier is shown as the default tier text.
            if (e.Value == null || e.Value == System.DBNull.Value)
            {
                e.DisplayText = Localization2.UiStrings.DefaultTierText();
                return;
            }
            int tier = default;
            // A value that doesn't parse leaves tier at 0, so it lands in the default branch: "3"
            // shows PriceTier3Text, while "abc", 0 or 5 show DefaultTierText.
            int.TryParse(e.Value.ToString(), out tier);
            switch (tier)
            {
                case 1:
                    e.DisplayText = Localization2.UiStrings.PriceTier1Text();
                    break;
                case 2:
                    e.DisplayText = Localization2.UiStrings.PriceTier2Text();
                    break;
                case 3:
                    e.DisplayText = Localization2.UiStrings.PriceTier3Text();
                    break;
                case 4:
                    e.DisplayText = Localization2.UiStrings.PriceTier4Text();
                    break;
                default:
                    e.DisplayText = Localization2.UiStrings.DefaultTierText();
                    break;
            }
        }
        /// <summary>
        /// Binds the store lookup the same way as the account lookup: keep the previous value,
        /// rebind and repopulate only on a new source, then reset the columns.
        /// </summary>
        private void InitStoreLookup()
        {
            object previousValue = LkpStore.EditValue;
            bool sourceChanged = !IsBoundToSource(LkpStore, xStores.Dt_Get_Lkp);
            if (sourceChanged)
            {
                LkpStore.Properties.DataSource = xStores.Dt_Get_Lkp;
            }
            LkpStore.Properties.DisplayMember = Localization2.UiStrings.StoreNameField();
            LkpStore.Properties.ValueMember = Localization2.UiStrings.StoreIdField();
            LkpStore.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            // Unlike the account lookup, the store popup opens as soon as the user starts typing.
            LkpStore.Properties.ImmediatePopup = true;
            LkpStore.Properties.TextEditStyle = TextEditStyles.Standard;
            if (sourceChanged || LkpStore.Properties.View.Columns.Count == 0)
            {
                LkpStore.Properties.PopulateViewColumns();
            }
            // Column layout is applied after PopulateViewColumns and again on every popup, so a
            // regenerated view still shows only the store name.
            ConfigureStoreLookupColumns();
            SelectLookUpValue(LkpStore, Localization2.UiStrings.StoreIdField(), previousValue);
            LkpStore.Properties.QueryPopUp -= new CancelEventHandler(OnStoreLookupQueryPopUp);
            LkpStore.Properties.QueryPopUp += new CancelEventHandler(OnStoreLookupQueryPopUp);
        }
        private void OnStoreLookupQueryPopUp(object sender, CancelEventArgs e)
        {
            ConfigureStoreLookupColumns();
        }
        /// <summary>
        /// Hides every column, then shows only the store name at width 220; the id and default flag
        /// are hidden once more by name.
        /// </summary>
        private void ConfigureStoreLookupColumns()
        {
            GridView view = LkpStore.Properties.View;
            if (view == null)
            {
                return;
            }
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ShowGroupPanel = false;
            HideAllGridColumns(view);
            ShowGridColumn(view, Localization2.UiStrings.StoreNameField(), Localization2.UiStrings.StoreCaption(), 220, HorzAlignment.Near);
            HideGridColumn(view, Localization2.UiStrings.StoreIdField());
            HideGridColumn(view, Localization2.UiStrings.IsDefaultField());
        }
        /// <summary>
        /// Makes all columns invisible so later ShowGridColumn calls decide exactly which columns
        /// appear and in what order.
        /// </summary>
        private void HideAllGridColumns(GridView view)
        {
            foreach (GridColumn column in view.Columns)
            {
                column.Visible = false;
            }
        }
        /// <summary>
        /// Quietly does nothing when the field isn't in the view.
        /// </summary>
        private void HideGridColumn(GridView view, string fieldName)
        {
            GridColumn column = view.Columns[fieldName];
            if (column != null)
            {
                column.Visible = false;
            }
        }
        /// <summary>
        /// Shows one column with caption, width and cell alignment, with headers always centered; a
        /// format string, when given, sets a numeric display format. A missing field is ignored.
        /// </summary>
        private void ShowGridColumn(GridView view, string fieldName, string caption, int width, HorzAlignment alignment = HorzAlignment.Near, string formatString = null)
        {
            GridColumn column = view.Columns[fieldName];
            if (column == null)
            {
                return;
            }
            column.Visible = true;
            column.Caption = caption;
            column.Width = width;
            column.AppearanceCell.TextOptions.HAlignment = alignment;
            column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            if (!string.IsNullOrWhiteSpace(formatString))
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                column.DisplayFormat.FormatString = formatString;
            }
            // Setting VisibleIndex to the visible count moves the column to the end, so columns
            // appear in the order ShowGridColumn is called.
            column.VisibleIndex = view.VisibleColumns.Count;
        }
        /// <summary>
        /// Renames a column found by field name; an absent column is skipped.
        /// </summary>
        private void SetGridColumnCaption(GridView view, string fieldName, string caption)
        {
            GridColumn column = view.Columns.ColumnByFieldName(fieldName);
            if (column != null)
            {
                column.Caption = caption;
            }
        }
        /// <summary>
        /// Fills the invoice type lookup from a fixed list of eight type ids paired with localized
        /// names.
        /// </summary>
        private void InitInvoiceTypeLookup()
        {
            object previousValue = LkpType.EditValue;
            // Keeps the current type when defaults are suspended, the form is editing or loading,
            // or an invoice id already exists; ApplyNewInvoiceDefaults uses the same test.
            bool keepCurrent = _suspendInitialHeaderDefaults || _isEditMode || _loadingInvoice || _currentInvoiceId > 0;
            // _init stays raised while the source and value are replaced, and the finally block
            // sets it to false, including on the early return below.
            _init = true;
            try
            {
                AccountModels.IdNamePair<int, string>[] types = new AccountModels.IdNamePair<int, string>[]
                {
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.Purchase, Localization2.UiStrings.TaxInvoiceKeyword()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.Sale, Localization2.UiStrings.InvoiceType1Name()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.PurchaseReturn, Localization2.UiStrings.InvoiceType2Name()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.SaleReturn, Localization2.UiStrings.InvoiceType3Name()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.OpeningGoods, Localization2.UiStrings.InvoiceType4Name()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.StockIssue, Localization2.UiStrings.InvoiceType5Name()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.ConsumablePurchase, Localization2.UiStrings.InvoiceType6Name()),
                    new AccountModels.IdNamePair<int, string>(InvoiceTypePolicy.ServiceSale, Localization2.UiStrings.InvoiceType7Name())
                };
                LkpType.Properties.DataSource = types;
                LkpType.Properties.DisplayMember = Localization2.UiStrings.NameField();
                LkpType.Properties.ValueMember = Localization2.UiStrings.IdField();
                LkpType.Properties.ShowFooter = false;
                LkpType.Properties.Columns.Clear();
                LkpType.Properties.Columns.Add(new LookUpColumnInfo(Localization2.UiStrings.NameField(), Localization2.UiStrings.TypeCaption()));
                // The id column is added with width 0 and hidden, so only names show in the popup.
                LkpType.Properties.Columns.Add(new LookUpColumnInfo(Localization2.UiStrings.IdField(), Localization2.UiStrings.IdField(), 0) { Visible = false });
                // A kept type is written back and the method returns without applying the Sale
                // default.
                if (keepCurrent && previousValue != null)
                {
                    LkpType.EditValue = previousValue;
                    return;
                }
                // A new invoice with no type left after rebinding starts as a sale.
                if (LkpType.EditValue == null)
                {
                    LkpType.EditValue = InvoiceTypePolicy.Sale;
                }
            }
            finally
            {
                _init = false;
            }
        }
        /// <summary>
        /// Fills the defaults for a brand-new invoice: default store row, cash box and cost center
        /// from settings, and the price tier. It does nothing for existing, loading or edited
        /// invoices, or while header defaults are suspended.
        /// </summary>
        private void ApplyNewInvoiceDefaults()
        {
            if (_suspendInitialHeaderDefaults || _isEditMode || _loadingInvoice || _currentInvoiceId > 0)
            {
                return;
            }
            SelectDefaultLookupRow(LkpStore, Localization2.UiStrings.StoreIdField(), Localization2.UiStrings.IsDefaultField());
            // The cash box id is copied as is, but the cost center is only set when the setting is
            // positive, so a setting of 0 keeps the current selection.
            _cashBoxId = global::App.AppSettings2.Default.AccCashBoxID;
            if (global::App.AppSettings2.Default.CurrentCostCenterID > 0)
            {
                LkpCostCenter.EditValue = global::App.AppSettings2.Default.CurrentCostCenterID;
            }
            // The tier read here becomes the global default, and the override flag is cleared
            // before ApplyTierFromSettings so the new invoice starts from settings rather than a
            // tier the user picked earlier.
            _globalDefaultTier = GetEffectiveTier();
            _priceTierOverriddenByUser = false;
            ApplyTierFromSettings();
        }
        /// <summary>
        /// Reprices grid lines to the given tier, but only lines whose current price still equals
        /// one of their four tier prices; prices typed by hand are kept.
        /// </summary>
        private void ReapplyTierPricesToLines(int tier)
        {
            PriceRepriceState state = new PriceRepriceState();
            state.owner = this;
            state.tier = tier;
            // No grid, no line table or no rows means nothing to reprice.
            if (Lines == null || gridView == null || Lines.Rows.Count == 0)
            {
                return;
            }
            bool changed = false;
            // _init is raised and the grid update is batched for the whole loop; both are undone
            // in finally even if a row throws.
            _init = true;
            gridView.BeginDataUpdate();
            try
            {
                for (int index = 0; index < gridView.RowCount; index++)
                {
                    // Walks visible rows by index; negative handles and non-data rows (such as
                    // group rows) are skipped.
                    int rowHandle = gridView.GetVisibleRowHandle(index);
                    if (rowHandle < 0 || !gridView.IsDataRow(rowHandle))
                    {
                        continue;
                    }
                    DataRow row = gridView.GetDataRow(rowHandle);
                    // Deleted rows and rows without a positive unit id are left alone, since they
                    // carry no tier price to apply.
                    if (row == null || row.RowState == DataRowState.Deleted || SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()]) <= 0)
                    {
                        continue;
                    }
                    decimal tierPrice = GetLinePrice(row, state.tier);
                    decimal currentPrice = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceField()]);
                    // Example: price 10.00 matches Price2, the tier-3 price is 12.50 and the gap
                    // 2.50 is above 0.01, so the line becomes 12.50; a typed 9.75 matches no tier
                    // and stays; a tier price of 0 or one within 0.01 of the current price is
                    // skipped.
                    if (!MatchesAnyTierPrice(currentPrice, row) || tierPrice <= decimal.Zero || Math.Abs(currentPrice - tierPrice) <= new decimal(1, 0, 0, false, (byte)(2)))
                    {
                        continue;
                    }
                    row[Localization2.UiStrings.PriceField()] = tierPrice;
                    // A repriced row is removed from _inspectorSaleTiers so that row has no
                    // remembered tier entry left.
                    _inspectorSaleTiers.Remove(row);
                    changed = true;
                    RecalculateGridRow(rowHandle);
                }
            }
            finally
            {
                gridView.EndDataUpdate();
                _init = false;
            }
            // Grid refresh, total recalculation and the tier message happen once after the loop,
            // and only if at least one line changed.
            if (changed)
            {
                gridView.RefreshData();
                RecalculateInvoiceTotal();
                InvokeOnUi(new System.Action(state.ShowTierMessage));
            }
        }
        /// <summary>
        /// True when the price equals, within the 0.01 tolerance, any of the four tier price
        /// columns; a detached or deleted row never matches.
        /// </summary>
        private bool MatchesAnyTierPrice(decimal price, DataRow row)
        {
            if (row == null || row.Table == null || row.RowState == DataRowState.Deleted)
            {
                return false;
            }
            return ColumnPriceEquals(row, Localization2.UiStrings.Price1Field(), price) || ColumnPriceEquals(row, Localization2.UiStrings.Price2Field(), price) || ColumnPriceEquals(row, Localization2.UiStrings.Price3Field(), price) || ColumnPriceEquals(row, Localization2.UiStrings.Price4Field(), price);
        }
        /// <summary>
        /// A column absent from the table counts as no match instead of throwing, so a line table
        /// lacking some tier columns still works.
        /// </summary>
        private static bool ColumnPriceEquals(DataRow row, string columnName, decimal price)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                return false;
            }
            decimal columnPrice = SafeConvert.ToDecimal(row[columnName]);
            // Example: 10.004 against 10.00 differs by 0.004, under 0.01, so they are equal; 10.02
            // against 10.00 is not.
            return Math.Abs(price - columnPrice) < new decimal(1, 0, 0, false, (byte)(2));
        }
        /// <summary>
        /// True when a positive price matches none of the four tier prices exactly: 7 with tiers 5,
        /// 6, 8 and 9 is custom, while 0 or 6 is not. Unlike ColumnPriceEquals this uses exact
        /// equality and reads all four columns directly.
        /// </summary>
        private bool HasCustomPrice(DataRow row, decimal price)
        {
            decimal price1 = SafeConvert.ToDecimal(row[Localization2.UiStrings.Price1Field()]);
            decimal price2 = SafeConvert.ToDecimal(row[Localization2.UiStrings.Price2Field()]);
            decimal price3 = SafeConvert.ToDecimal(row[Localization2.UiStrings.Price3Field()]);
            decimal price4 = SafeConvert.ToDecimal(row[Localization2.UiStrings.Price4Field()]);
            return price != price1 && price != price2 && price != price3 && price != price4 && price > decimal.Zero;
        }
        /// <summary>
        /// Selects the first row whose id is nonzero and whose default flag is true; it does
        /// nothing unless the source is a DataTable with both columns, and leaves the value as is
        /// when no row qualifies.
        /// </summary>
        private void SelectDefaultLookupRow(GridLookUpEdit edit, string idColumn, string defaultColumn)
        {
            if (!(edit.Properties.DataSource is DataTable table) || !table.Columns.Contains(idColumn) || !table.Columns.Contains(defaultColumn))
            {
                return;
            }
            foreach (DataRow row in table.Rows)
            {
                if (SafeConvert.ToInt(row[idColumn]) != 0 && SafeConvert.ToBoolean(row[defaultColumn]))
                {
                    edit.EditValue = row[idColumn];
                    return;
                }
            }
        }
        /// <summary>
        /// Returns the form to a new, unsaved invoice: clears the pending attachment, edit flag,
        /// ids and code, origin invoice and installments, and shows the new-number text.
        /// </summary>
        private void ResetInvoiceForNew()
        {
            ResetPendingAttachmentToken();
            _isEditMode = false;
            _currentInvoiceId = 0;
            originalInvoiceType = 0;
            xInvoice.InvoiceID = 0;
            xInvoice.InvoiceRef = 0L;
            xInvoice.InvoiceCode = Localization2.UiStrings.EmptyValueText();
            ClearOriginInvoice();
            ResetInstallments();
            txtInvoiceNo.Text = Localization2.UiStrings.NewInvoiceNumberText();
            SetUpNewInvoiceScreenOnUi();
            // MarkClean comes after the screen setup call, so the clearing done above isn't left
            // as a pending change.
            MarkClean();
        }
        /// <summary>
        /// Finds the id whose name equals the given text among the items bound to LkpType, reading
        /// the name and id properties by reflection so any item type with those properties works.
        /// </summary>
        private System.Nullable<int> FindTierIdByName(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return null;
                }
                if (LkpType.Properties.DataSource is System.Collections.IEnumerable items)
                {
                    foreach (object item in items)
                    {
                        if (item == null)
                        {
                            continue;
                        }
                        Type itemType = item.GetType();
                        PropertyInfo nameProperty = itemType.GetProperty(Localization2.UiStrings.NameField());
                        PropertyInfo idProperty = itemType.GetProperty(Localization2.UiStrings.IdField());
                        if (nameProperty == null || idProperty == null)
                        {
                            continue;
                        }
                        // The name test ignores case, and a null name value compares as empty
                        // text.
                        if ((Convert.ToString(nameProperty.GetValue(item)) ?? string.Empty).Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            object id = idProperty.GetValue(item);
                            // A null id gives null; otherwise it is converted to int, and a failed
                            // conversion falls to the catch below.
                            return id != null ? (System.Nullable<int>)Convert.ToInt32(id) : null;
                        }
                    }
                }
                return null;
            }
            catch (System.Exception ex)
            {
                // Any failure is logged as non-critical at info level and the lookup simply
                // returns null.
                MelroliaErrorHandling.LogNonCritical(ex, Messages.MessageTexts.FindTierIdError(), MelroliaErrorCategory.Ui, Localization2.UiStrings.FormSourceName(), null, MelroliaErrorSeverity.Info);
                return null;
            }
        }
        /// <summary>
        /// Routes new-screen setup through InvokeOnUi so callers on other threads can use it.
        /// </summary>
        private void SetUpNewInvoiceScreenOnUi()
        {
            InvokeOnUi(new System.Action(SetUpNewInvoiceScreen));
        }
        /// <summary>
        /// Zeroes every header total, and nulls the two percentage fields rather than setting them
        /// to zero.
        /// </summary>
        private void ResetHeaderTotals()
        {
            _hdrDiscount = default;
            _hdrDiscountPercent = null;
            _hdrExpensesBearerId = 0;
            _hdrExpenses = default;
            _hdrAdditions = default;
            _hdrTaxAmount = default;
            _hdrWithholdingAmount = default;
            _hdrWithholdingPercent = null;
            _hdrPaid = default;
            _hdrNet = default;
            _hdrRemaining = default;
        }
        /// <summary>
        /// Sets today's date, an empty note and a zero previous balance, then sets the current tier
        /// for the new invoice.
        /// </summary>
        private void ApplyDefaultHeaderValues()
        {
            deDate.EditValue = DateTime.Now;
            txtNote.Text = Localization2.UiStrings.EmptyValueText();
            spPrevBalance.EditValue = (decimal)(0);
            // A session tier saved before a loaded invoice is used once: it is cleared before the
            // range check, so it never carries over to a later reset.
            if (_sessionTierBeforeLoadedInvoice.HasValue)
            {
                int sessionTier = _sessionTierBeforeLoadedInvoice.Value;
                _sessionTierBeforeLoadedInvoice = null;
                // Only tiers 1 to 4 are applied; for example 3 becomes the global default and the
                // dropdown value, while 7 is discarded and the existing default stays.
                if (sessionTier >= 1 && sessionTier <= 4)
                {
                    _globalDefaultTier = sessionTier;
                    // The previous _init value is restored rather than forced to false, so a
                    // caller that already raised _init keeps it raised.
                    bool wasInit = _init;
                    _init = true;
                    try
                    {
                        if (LkpDefaultPriceType != null)
                        {
                            LkpDefaultPriceType.EditValue = sessionTier;
                        }
                    }
                    finally
                    {
                        _init = wasInit;
                    }
                }
            }
            // The current tier always follows the global default, whether or not a session tier
            // was applied.
            _currentTier = _globalDefaultTier;
        }
        /// <summary>
        /// Clears the item text, resets the account lookup and empties the party name, address and
        /// phone boxes.
        /// </summary>
        private void ClearPartyFields()
        {
            ClearItemText();
            ResetAccountLookup();
            txtAccName.Text = Localization2.UiStrings.EmptyValueText();
            txtAddress.Text = Localization2.UiStrings.EmptyValueText();
            txtPhone.Text = Localization2.UiStrings.EmptyValueText();
        }
        /// <summary>
        /// Loads an empty detail table for a new invoice. The line schema and column registration
        /// are set up before the grid is bound to Dt_Details; decimal formatting and the net amount
        /// column come after binding.
        /// </summary>
        private void LoadNewInvoiceState()
        {
            ClearInspectorState();
            xInvoice.Data_Get_NewInvoiceDetails();
            EnsureAdvancedInvoiceReady();
            EnsureLineSchema();
            RegisterInvoiceColumns(xInvoice.Dt_Details);
            gridControl.DataSource = xInvoice.Dt_Details;
            MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(InvoiceView, null);
            EnsureNetAmountColumn();
            ClearOriginalQuantities();
            AttachEmptyGridDrawHandler();
        }
        /// <summary>
        /// Fills the store and cost center only where the user hasn't picked one yet.
        /// </summary>
        private void ApplyDefaultLookupSelections()
        {
            if (LkpStore.EditValue == null)
            {
                if (LkpStore.Properties.DataSource is DataTable stores)
                {
                    // The saved store is read per current invoice type and used only if that id
                    // still exists in the store table.
                    int savedStoreId = LoadIntSetting(Localization2.UiStrings.DefaultStoreSettingKey(), GetCurrentTypeId());
                    if (savedStoreId > 0)
                    {
                        foreach (DataRow row in stores.Rows)
                        {
                            if (SafeConvert.ToInt(row[Localization2.UiStrings.StoreIdField()]) != savedStoreId)
                            {
                                continue;
                            }
                            LkpStore.EditValue = savedStoreId;
                            break;
                        }
                    }
                    // Without a usable saved store, the first row flagged as default with a
                    // positive id is chosen; if none qualifies the store stays empty.
                    if (LkpStore.EditValue == null)
                    {
                        foreach (DataRow row in stores.Rows)
                        {
                            if (SafeConvert.ToBoolean(row[Localization2.UiStrings.IsDefaultField()]) && SafeConvert.ToInt(row[Localization2.UiStrings.StoreIdField()]) > 0)
                            {
                                LkpStore.EditValue = SafeConvert.ToInt(row[Localization2.UiStrings.StoreIdField()]);
                                break;
                            }
                        }
                    }
                }
            }
            // An empty or non-positive cost center gets the setting's cost center, or 1 when that
            // setting is 0 or less.
            if (LkpCostCenter.EditValue == null || SafeConvert.ToInt(LkpCostCenter.EditValue) <= 0)
            {
                LkpCostCenter.EditValue =
                    (global::App.AppSettings2.Default.CurrentCostCenterID > 0
                        ? global::App.AppSettings2.Default.CurrentCostCenterID
                        : 1);
            }
        }
        /// <summary>
        /// Reads the configured focus target after saving and moves focus to it through InvokeOnUi.
        /// </summary>
        private void ApplyFocusAfterSave()
        {
            FocusAfterSaveState state = new FocusAfterSaveState();
            state.owner = this;
            state.target = SafeConvert.ToInt(global::App.AppSettings2.Default.InvFocusAfterSaveTarget);
            InvokeOnUi(new System.Action(state.FocusTarget));
        }
        /// <summary>
        /// Hooks double-click on the item box to open the picker, then wires click-away closing,
        /// live search and the type theme.
        /// </summary>
        private void WireItemPickerTrigger()
        {
            txtItem.DoubleClick -= new System.EventHandler(OnItemTextDoubleClick);
            txtItem.DoubleClick += new System.EventHandler(OnItemTextDoubleClick);
            // Wires the whole form tree so a mouse-down anywhere on it can close the picker.
            WireControlMouseDismiss(this);
            WireLiveItemSearch();
            WireTypeTheme();
        }
        private void OnItemTextDoubleClick(object sender, System.EventArgs e)
        {
            OpenItemPickerPopup(true);
        }
        /// <summary>
        /// Opens the item picker as a popup owned by this form, with one open at a time;
        /// addRowAfterSelect is handed to the host that applies the picked items.
        /// </summary>
        private void OpenItemPickerPopup(bool addRowAfterSelect)
        {
            ItemPickerHost pickerHost = new ItemPickerHost();
            pickerHost.owner = this;
            pickerHost.addRowAfterSelect = addRowAfterSelect;
            try
            {
                ItemPickerPopupState pickerState = new ItemPickerPopupState();
                pickerState.host = pickerHost;
                // A picker that is already open gets focus, and no second one is created.
                if (_itemPickerPopup != null && !_itemPickerPopup.IsDisposed)
                {
                    _itemPickerPopup.Focus();
                    return;
                }
                int storeId = ResolveDefaultStoreId();
                _ = (txtItem.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                // The picker calls back into the host and this form for item counts, item pages,
                // filtered items, cost visibility, the current type, the tier and its label, so it
                // always sees the form's current state.
                pickerState.frm = new FrmItemPicker(
                    new System.Func<string, int, int>(pickerState.host.CountItems),
                    new System.Func<string, int, int, int, DataTable>(pickerState.host.LoadItems),
                    new System.Func<int>(GetCurrentTypeId),
                    storeId,
                    50,
                    null,
                    null,
                    new System.Func<bool>(pickerState.host.CanViewCost),
                    new System.Func<string, int, int, DataTable>(pickerState.host.LoadItemsByFilter),
                    new System.Func<int>(ComputeTier),
                    new System.Func<string>(GetTierLabel)
                );
                _itemPickerPopup = pickerState.frm;
                pickerState.frm.StartPosition = FormStartPosition.Manual;
                pickerState.frm.ShowInTaskbar = false;
                pickerState.frm.Load += new System.EventHandler(pickerState.PositionPicker);
                // Losing focus posts a close, confirmed items go to ApplyPickedItems, and closing
                // clears the host's reference.
                pickerState.frm.Deactivate += new System.EventHandler(pickerState.host.PostCloseItemPicker);
                pickerState.frm.ItemsConfirmed += new System.Action<List<FrmItemPicker.PickedItem>>(pickerState.host.ApplyPickedItems);
                pickerState.frm.FormClosed += new FormClosedEventHandler(pickerState.host.ClearPickerOnClose);
                pickerState.frm.Show(this);
                pickerState.frm.BringToFront();
                pickerState.frm.Focus();
            }
            catch (System.Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.OpenItemPickerError(), Localization2.UiStrings.FormSourceName(), null, Messages.MessageTexts.OpenItemPickerDetails(), null, null, null, MelroliaErrorSeverity.Error);
                // Failure to open is logged as an error and shown to the user as a warning; the
                // form stays usable.
                ShowWarningMessage(Messages.MessageTexts.OpenItemPickerFailed());
            }
        }
        /// <summary>
        /// Closes an open picker. Any exception from Close is swallowed, and _itemPickerPopup is
        /// set to null in every case.
        /// </summary>
        private void CloseItemPicker()
        {
            try
            {
                if (_itemPickerPopup != null && !_itemPickerPopup.IsDisposed)
                {
                    _itemPickerPopup.Close();
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                _itemPickerPopup = null;
            }
        }
        /// <summary>
        /// Subscribes the control and all its descendants, and also hooks ControlAdded so children
        /// created later are wired too.
        /// </summary>
        private void WireControlMouseDismiss(Control control)
        {
            if (control == null)
            {
                return;
            }
            control.MouseDown -= new MouseEventHandler(OnGlobalMouseDownClosePicker);
            control.MouseDown += new MouseEventHandler(OnGlobalMouseDownClosePicker);
            control.ControlAdded -= new ControlEventHandler(OnControlAdded);
            control.ControlAdded += new ControlEventHandler(OnControlAdded);
            foreach (Control child in control.Controls)
            {
                WireControlMouseDismiss(child);
            }
        }
        private void OnControlAdded(object sender, ControlEventArgs e)
        {
            WireControlMouseDismiss(e.Control);
        }
        /// <summary>
        /// Closes the picker on a mouse-down anywhere wired, unless no picker is showing or the
        /// click was on txtItem, which leaves it open.
        /// </summary>
        private void OnGlobalMouseDownClosePicker(object sender, MouseEventArgs e)
        {
            if (_itemPickerPopup == null || _itemPickerPopup.IsDisposed || !_itemPickerPopup.Visible)
            {
                return;
            }
            if (sender == txtItem)
            {
                return;
            }
            CloseItemPicker();
        }
        /// <summary>
        /// Runs form startup as timed steps in a set order: data loads before the lookups that bind
        /// to it, event wiring comes before the invoice is reset and its state loaded, and the
        /// print checkbox hook has its own try so its failure can't stop startup.
        /// </summary>
        private void RunStartupSequence()
        {
            StartupState startup = new StartupState();
            startup.Form = this;
            // anyStepCompleted starts false; the catch below uses it to tell whether anything ran
            // before the failure.
            startup.anyStepCompleted = false;
            try
            {
                FlyoutInitScope flyoutScope = new FlyoutInitScope();
                flyoutScope.StepRunner = startup;
                flyoutScope.StepRunner.RunTimedStep(new System.Action(flyoutScope.StepRunner.ApplyUndoManager), Messages.MessageTexts.StepUndoManager(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(ConfigureRepositoryItems), Messages.MessageTexts.StepRepositoryItems(), true);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(LoadInvoiceData), Messages.MessageTexts.StepLoadInvoiceData(), true);
                // The item picker is wired directly, outside RunTimedStep, so an exception here
                // goes straight to the outer catch.
                WireItemPickerTrigger();
                flyoutScope.StepRunner.RunTimedStep(new System.Action(InitInvoiceTypeLookup), Messages.MessageTexts.StepInvoiceTypes(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(SetupPayTypeLookup), Messages.MessageTexts.StepPayTypes(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(EnsureAdvancedInvoiceReady), Messages.MessageTexts.StepAdvancedInvoice(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(WireWorkerEvents), Messages.MessageTexts.StepWorkerEvents(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(WireAccountLookupEvents), Messages.MessageTexts.StepAccountLookupEvents(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(AttachEventHandlers), Messages.MessageTexts.StepEventHandlers(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(SubscribeCellValueChanged), Messages.MessageTexts.StepCellValueChanged(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(LoadPermissions), Messages.MessageTexts.StepPermissions(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(ResetInvoiceForNew), Messages.MessageTexts.StepResetInvoice(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(LoadInvoiceState), Messages.MessageTexts.StepInvoiceState(), false);
                flyoutScope.StepRunner.RunTimedStep(new System.Action(InitDraftAutoSave), Messages.MessageTexts.StepDraftAutoSave(), false);
                try
                {
                    chkPrint.CheckedChanged -= new System.EventHandler(ApplyUserPreferencesOnLoad);
                    chkPrint.CheckedChanged += new System.EventHandler(ApplyUserPreferencesOnLoad);
                }
                catch (System.Exception)
                {
                }
                flyoutScope.StepRunner.RunTimedStep(new System.Action(EnsureShareWhatsAppCheckBox), Messages.MessageTexts.StepShareCheckBox(), false);
                // Flyouts and theme are built later through ScheduleFlyoutInit instead of during
                // this sequence.
                flyoutScope.initFlyoutsThenTheme = new System.Action(flyoutScope.StepRunner.BuildFlyoutsAndApplyTheme);
                flyoutScope.ScheduleFlyoutInit();
                // The full invoice load is handed to RunDelayed under the delayed-load key instead
                // of running inline.
                MelroliaUiPerformanceHelper.RunDelayed(this, Messages.MessageTexts.DelayedLoadKey(), new System.Action(LoadInvoiceAsync), 500, 700);
            }
            catch (System.Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.StartupError(), Localization2.UiStrings.FormSourceName(), null, Messages.MessageTexts.StartupErrorDetails(), null, null, null, MelroliaErrorSeverity.Error);
                // If an exception reaches here before any step completed, outside the designer,
                // the form falls back to InitializeInvoiceForm and shows a startup error;
                // otherwise it only logs.
                if (!startup.anyStepCompleted && !this.DesignMode)
                {
                    InitializeInvoiceForm();
                    xClsMain.ShowErrorAlert(Messages.MessageTexts.StartupFailed());
                }
            }
        }
        /// <summary>
        /// Ctrl+Q toggles the help flyout, building its content fresh each time, and marks the key
        /// as handled; other keys pass through.
        /// </summary>
        private void OnHelpShortcutKeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Control || e.KeyCode != Keys.Q)
            {
                return;
            }
            _helpFlyout.Toggle(BuildHelpContent());
            e.Handled = true;
        }

    }
}
