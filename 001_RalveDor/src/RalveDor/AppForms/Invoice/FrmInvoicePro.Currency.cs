/*
 * Runs the invoice form's currency handling: it chooses the document currency and exchange rate,
 * shows or locks the currency editors by feature flag and permission, and restates each invoice
 * line's amounts in that currency. InitCurrencyUi binds the lookup and hooks its change handlers,
 * then RefreshCurrencyDefaults selects the base currency and asks RefreshExchangeRate for a rate.
 * A saved invoice's row goes through ApplyCurrencyFromRow instead. Each of these ends in
 * UpdateCurrencyVisibility, which can still reset the selection to the base currency and the rate
 * to 1. RecalculateGridRows and ApplyCurrencyToRows then write the current currency id, base id
 * and rate into every line row.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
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
using DevExpress.XtraRichEdit;
using App;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.Custmer;
using RalveDor.AppForms.Product;
using RalveDor.Classes;
using RalveDor.GlobalClasses;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.Services;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IMelroliaGridLayoutOwner
    {
        public string InvType { get; set; }
        public string InvOfferSale { get; set; } = "S";
        /// <summary>
        /// Uses the cached permission record when one is set; otherwise it asks PermissionService
        /// again on every read.
        /// </summary>
        PermissionRecord CurrentPermission => _permissionRecord ?? PermissionService.For(ThisForm);

        /// <summary>
        /// Treats zero, negative and unconvertible ids alike, so for example 0 gives null and 7
        /// gives 7.
        /// </summary>
        int? ToNullableId(object id)
        {
            int i = SafeConvert.ToInt(id);
            return i <= 0 ? (int?)null : i;
        }

        /// <summary>
        /// Locking sets ReadOnly and disables the editor. Unlocking clears ReadOnly and enables the
        /// editor, only while the fiscal year is open. The account lookup's ReadOnly is left to
        /// ApplyEditPermissions, which sets it from the change-customer permission.
        /// </summary>
        private void SetEditableState(BaseEdit edit, bool locked)
        {
            if (edit == null)
                return;

            // A locked editor is both read-only and disabled, so the user can neither type in it
            // nor focus it.
            if (locked)
            {
                edit.Properties.ReadOnly = true;
                edit.Enabled = false;
                return;
            }

            // While the fiscal year is closed, unlocking changes nothing and the editor keeps
            // whatever state it already had.
            if (!_isFiscalYearClosed)
            {
                if (edit != accountLookup)
                    edit.Properties.ReadOnly = false;
                edit.Enabled = true;
            }
        }

        private void ResetAccountSection(bool clearValues = true)
        {
            // Only adjustment invoice types lock the account fields; for every other type the loop
            // below unlocks them.
            bool locked = IsAdjustmentInvoiceType(GetCurrentTypeId());
            // Values are cleared only when the type locks the section; with clearValues false the
            // fields keep their contents and are just locked or unlocked.
            if (locked && clearValues)
            {
                CloseAccountPopup();
                ResetAccountLookup();
                if (accountLookup != null)
                    accountLookup.EditValue = null;
                if (txtAccName != null)
                    txtAccName.Text = string.Empty;
                if (txtAddress != null)
                    txtAddress.Text = string.Empty;
                if (txtPhone != null)
                    txtPhone.Text = string.Empty;
                if (spPrevBalance != null)
                    spPrevBalance.EditValue = 0m;
                // Once the account is cleared, the price tier goes back to the global default.
                _currentTier = _globalDefaultTier;
            }

            SetEditableState(accountLookup, locked);
            SetEditableState(txtAccName, locked);
            SetEditableState(txtAddress, locked);
            SetEditableState(txtPhone, locked);
            UpdateAccountLabel();
        }

        private void InitCurrencyUi()
        {
            try
            {
                // The flag stays raised for the whole setup, including the early return, and the
                // finally lowers it even if a step throws.
                _loadingCurrencyUi = true;
                // With the feature unavailable, the currency controls are hidden and no handlers
                // are attached, so the form behaves as single-currency.
                if (!_currencyUi.IsCurrencyFeatureAvailable())
                {
                    lblCurrency.Visible = false;
                    LkpCurrency.Visible = false;
                    SpnExchangeRate.Visible = false;
                    return;
                }

                _dtCurrencies = InvoiceLookupRefreshService.GetCurrencies(false);
                _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
                _currencyUi.BindCurrencyLookup(LkpCurrency, viewCurrency, _dtCurrencies);
                LkpCurrency.EditValueChanged += HandleCurrencyInputChanged;
                deDate.EditValueChanged += HandleInvoiceInputChanged;
                SpnExchangeRate.EditValueChanged += HandleExchangeRateChanged;
                // RefreshCurrencyDefaults lowers _loadingCurrencyUi in its own finally, so any
                // step added after this call would run with the flag already false.
                RefreshCurrencyDefaults();
            }
            finally
            {
                _loadingCurrencyUi = false;
            }
        }

        private void RefreshCurrencyDefaults()
        {
            if (!_currencyUi.IsCurrencyFeatureAvailable())
                return;

            _loadingCurrencyUi = true;
            try
            {
                // The base id is looked up lazily here, so this method still works if it runs
                // before InitCurrencyUi has stored one.
                if (_baseCurrencyId <= 0)
                    _baseCurrencyId = _currencyUi.GetBaseCurrencyId();
                LkpCurrency.EditValue = _baseCurrencyId;
                RefreshExchangeRate();
                UpdateCurrencyVisibility();
            }
            finally
            {
                _loadingCurrencyUi = false;
            }
        }

        private void ApplyCurrencyFromRow(DataRow row)
        {
            if (row == null || !_currencyUi.IsCurrencyFeatureAvailable())
                return;

            // A column counts as set only when it exists and is not DBNull, so tables without the
            // currency columns fall through to the defaults below.
            bool HasValue(string column) => row.Table.Columns.Contains(column) && row[column] != DBNull.Value;

            _loadingCurrencyUi = true;
            try
            {
                // A base id stored on the row takes precedence over the configured one, so a saved
                // invoice keeps the base it was recorded against.
                if (HasValue(UiStrings.io()))
                    _baseCurrencyId = Convert.ToInt32(row[UiStrings.io()]);
                if (_baseCurrencyId <= 0)
                    _baseCurrencyId = _currencyUi.GetBaseCurrencyId();

                // With no stored currency the document falls back to the base currency.
                int currencyId = HasValue(UiStrings.iO()) ? Convert.ToInt32(row[UiStrings.iO()]) : _baseCurrencyId;

                decimal rate;
                // The rate comes from the first of three columns that has a value, checked in this
                // order, and is 1 when none does.
                if (HasValue(UiStrings.nD()))
                    rate = Convert.ToDecimal(row[UiStrings.nD()]);
                else if (HasValue(UiStrings.nd()))
                    rate = Convert.ToDecimal(row[UiStrings.nd()]);
                else if (HasValue(UiStrings.nc()))
                    rate = Convert.ToDecimal(row[UiStrings.nc()]);
                else
                    rate = 1m;

                _currentExchangeRateID = HasValue(UiStrings.biB())
                    ? Convert.ToInt64(row[UiStrings.biB()])
                    : (long?)null;

                // With no stored source, base-currency rows get one source marker and foreign rows
                // another, matching the markers RefreshExchangeRate writes.
                if (HasValue(UiStrings.bib()))
                    _currentRateSource = Convert.ToString(row[UiStrings.bib()]);
                else
                    _currentRateSource = currencyId == _baseCurrencyId ? UiStrings.bPy() : UiStrings.CZH();

                LkpCurrency.EditValue = currencyId;
                _currencyUi.ApplyCurrencyToRateEditor(SpnExchangeRate, currencyId, _baseCurrencyId, rate);
                lblCurrency.Visible = true;
                LkpCurrency.Visible = true;
                // The rate editor is shown only for a foreign currency; UpdateCurrencyVisibility
                // may still hide both editors or reset the values afterwards.
                SpnExchangeRate.Visible = currencyId != _baseCurrencyId;
                UpdateCurrencyVisibility();
            }
            finally
            {
                _loadingCurrencyUi = false;
            }
        }

        /// <summary>
        /// Returns true when the feature is off, when the document is in the base currency, or when
        /// a rate was resolved. It returns false only for a foreign currency with no stored rate
        /// and an editor value of zero or less.
        /// </summary>
        private bool RefreshExchangeRate()
        {
            if (!_currencyUi.IsCurrencyFeatureAvailable())
                return true;

            int currencyId = GetDocumentCurrencyId();
            DateTime date = SafeConvert.ToDateTime(deDate.EditValue);
            // An empty or unparseable date control falls back to the current time for the rate
            // lookup.
            if (date == DateTime.MinValue)
                date = DateTime.Now;

            // The base currency always converts at exactly 1 and stores no rate record id.
            if (currencyId == _baseCurrencyId)
            {
                _currentExchangeRateID = null;
                _currentRateSource = UiStrings.bPy();
                _currencyUi.ApplyCurrencyToRateEditor(SpnExchangeRate, currencyId, _baseCurrencyId, 1m);
            }
            else
            {
                DocumentExchangeRateResult result = _currencyUi.ResolveDocumentExchangeRate(currencyId, date, _baseCurrencyId, UiStrings.bPY(), false);
                // When no rate is stored the user is warned, and the value already in the rate
                // editor is kept so it can be typed in by hand.
                if (DocumentExchangeRateService.IsMissing(result))
                {
                    _currentExchangeRateID = null;
                    _currentRateSource = UiStrings.bpd();
                    ShowWarningMessage(MessageTexts.mG());
                    _currencyUi.ApplyCurrencyToRateEditor(SpnExchangeRate, currencyId, _baseCurrencyId, GetExchangeRateValue());
                }
                else
                {
                    _currentExchangeRateID = result.ExchangeRateID;
                    _currentRateSource = result.RateSource;
                    _currencyUi.ApplyCurrencyToRateEditor(SpnExchangeRate, currencyId, _baseCurrencyId, result.ExchangeRate);
                }
            }

            lblCurrency.Visible = true;
            LkpCurrency.Visible = true;
            SpnExchangeRate.Visible = currencyId != _baseCurrencyId;
            UpdateCurrencyVisibility();
            // Checked after UpdateCurrencyVisibility, which may already have reset the editor to
            // 1. For example, a foreign currency with no stored rate returns false while the
            // editor shows 0 and true once it shows 1.35.
            return _currentRateSource != UiStrings.bpd() || currencyId == _baseCurrencyId || GetExchangeRateValue() > 0m;
        }

        private void PrepareTableColumns(DataTable table)
        {
            // The ColumnSetup is passed by ref to every EnsureDataColumn call, so all seventeen
            // calls share one setup value tied to the table.
            ColumnSetup setup = default;
            setup.dt = table;
            if (setup.dt == null)
                return;

            // Two int id columns, thirteen decimal amount columns and two bool flags. Helpers call
            // this before indexing rows by these names, so calling it more than once on the same
            // table must be harmless.
            EnsureDataColumn(UiStrings.iO(), typeof(int), ref setup);
            EnsureDataColumn(UiStrings.io(), typeof(int), ref setup);
            EnsureDataColumn(UiStrings.nD(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.Np(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aEX(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.Nq(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aEx(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.Nr(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aEY(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aEZ(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aEy(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aeA(), typeof(decimal), ref setup);
            EnsureDataColumn(UiStrings.aEz(), typeof(decimal), ref setup);
            EnsureDataColumn(MessageTexts.Mn(), typeof(decimal), ref setup);
            EnsureDataColumn(MessageTexts.mg(), typeof(decimal), ref setup);
            EnsureDataColumn(MessageTexts.MN(), typeof(bool), ref setup);
            EnsureDataColumn(UiStrings.KQN(), typeof(bool), ref setup);
        }

        private bool GetBoolValue(DataRow row, string column)
        {
            // A missing row, missing column or DBNull reads as false rather than throwing.
            return row != null
                && row.Table.Columns.Contains(column)
                && row[column] != DBNull.Value
                && SafeConvert.ToBoolean(row[column]);
        }

        private decimal GetDecimalValue(DataRow row, string column)
        {
            // A missing row, missing column or DBNull reads as 0, and callers treat 0 and below as
            // "no value".
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0m;
            return SafeConvert.ToDecimal(row[column]);
        }

        private void ApplyCurrencyDefaultsToRows(DataTable table)
        {
            if (table == null)
                return;

            PrepareTableColumns(table);
            foreach (DataRow row in table.Rows)
            {
                // Deleted rows are skipped because reading or writing their fields would throw.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // Marks every live row as already defaulted, so RecalculateGridRows will not later
                // replace its price or cost with the stored defaults.
                row[UiStrings.KQN()] = true;
                // A default is only filled in when none is set yet. For example, with the aEX
                // column at 0 and the price at 12.5, the default becomes 12.5.
                if (GetDecimalValue(row, MessageTexts.Mn()) <= 0m)
                {
                    row[MessageTexts.Mn()] = GetDecimalValue(row, UiStrings.aEX()) > 0m
                        ? GetDecimalValue(row, UiStrings.aEX())
                        : GetDecimalValue(row, UiStrings.PriceField());
                }
                if (GetDecimalValue(row, MessageTexts.mg()) <= 0m)
                {
                    row[MessageTexts.mg()] = GetDecimalValue(row, UiStrings.aEy()) > 0m
                        ? GetDecimalValue(row, UiStrings.aEy())
                        : GetDecimalValue(row, UiStrings.kwW());
                }
            }
        }

        private void MarkFlagForColumn(DataRow row, string column)
        {
            if (row == null)
                return;

            // Only the price column and the IF column raise the edited flag; edits to any other
            // column leave it unchanged.
            if (column == UiStrings.PriceField() || column == UiStrings.IF())
                row[MessageTexts.MN()] = true;
        }

        private CurrencyInfo BuildCurrencyInfo()
        {
            var query = new DocumentCurrencyQuery();
            query.docId = GetDocumentCurrencyId();
            // The stored base id is used when positive; otherwise the currency service is asked
            // again.
            query.baseId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();

            decimal rate = GetExchangeRateValue();
            // Whatever the rate editor shows, a document in the base currency is described with
            // rate 1.
            if (query.docId == query.baseId)
                rate = 1m;

            // When the currency table is null or holds no matching id, the row is null and the
            // code and name fields below fall back to empty strings or formatter defaults.
            DataRow docRow = _dtCurrencies?.AsEnumerable().FirstOrDefault(query.MatchesDocId);
            DataRow baseRow = _dtCurrencies?.AsEnumerable().FirstOrDefault(query.MatchesBaseId);

            var info = new CurrencyInfo
            {
                DocumentCurrencyId = query.docId,
                BaseCurrencyId = query.baseId
            };
            // A zero or negative rate is replaced by 1, so a caller that divides by ExchangeRate
            // never divides by zero.
            info.ExchangeRate = rate <= 0m ? 1m : rate;
            info.DocumentCurrencyCode = docRow?[UiStrings.nG()]?.ToString() ?? string.Empty;
            info.BaseCurrencyCode = baseRow?[UiStrings.nG()]?.ToString() ?? string.Empty;
            info.DocumentCurrencyName = CurrencyFormatter.LookupNameByIdOrFallback(query.docId, docRow?[UiStrings.mu()]?.ToString(), docRow?[UiStrings.nG()]?.ToString(), CurrencyFormatter.GetDefaultCurrencyName(null));
            info.BaseCurrencyName = CurrencyFormatter.LookupNameByIdOrFallback(query.baseId, baseRow?[UiStrings.mu()]?.ToString(), baseRow?[UiStrings.nG()]?.ToString(), CurrencyFormatter.GetDefaultCurrencyName(null));
            info.DocumentCurrencySymbol = CurrencyFormatter.LookupSymbolById(query.docId, docRow?[UiStrings.bPx()]?.ToString(), docRow?[UiStrings.nG()]?.ToString(), CurrencyFormatter.ResolveDefaultCurrencyName(null));
            info.BaseCurrencySymbol = CurrencyFormatter.LookupSymbolById(query.baseId, baseRow?[UiStrings.bPx()]?.ToString(), baseRow?[UiStrings.nG()]?.ToString(), CurrencyFormatter.ResolveDefaultCurrencyName(null));
            return info;
        }

        /// <summary>
        /// Returns an amount rather than a rate. A non-null value in foreignColumn wins; otherwise
        /// the valueColumn amount is passed through ConvertToBase with the given ids and rate. A
        /// missing row gives 0.
        /// </summary>
        private decimal ComputeRowRate(DataRow row, string valueColumn, string foreignColumn, int currencyId, int baseCurrencyId, decimal rate)
        {
            if (row == null)
                return 0m;

            PrepareTableColumns(row.Table);
            if (row.Table.Columns.Contains(foreignColumn) && row[foreignColumn] != DBNull.Value)
                return SafeConvert.ToDecimal(row[foreignColumn]);

            decimal value = row.Table.Columns.Contains(valueColumn) ? SafeConvert.ToDecimal(row[valueColumn]) : 0m;
            return ConvertToBase(value, currencyId, baseCurrencyId, rate);
        }

        /// <summary>
        /// Stores foreignAmount unchanged in foreignColumn and its ConvertFromBase result in
        /// baseColumn. In the base currency baseColumn is set to 0 instead.
        /// </summary>
        private void SetRowAmounts(DataRow row, string displayColumn, string baseColumn, string foreignColumn, decimal foreignAmount, int currencyId, int baseCurrencyId, decimal rate, bool updateDisplay)
        {
            if (row == null)
                return;

            PrepareTableColumns(row.Table);
            decimal converted = ConvertFromBase(foreignAmount, currencyId, baseCurrencyId, rate);
            bool sameCurrency = currencyId == baseCurrencyId;
            row[foreignColumn] = foreignAmount;
            row[baseColumn] = sameCurrency ? 0m : converted;
            // The display column is overwritten only on request and only if the table has it.
            if (updateDisplay && row.Table.Columns.Contains(displayColumn))
                row[displayColumn] = converted;
        }

        private void RecalculateGridRows()
        {
            DataTable table = Lines;
            if (table == null || table.Rows.Count == 0 || gridView == null)
                return;

            PrepareTableColumns(table);
            int currencyId = GetDocumentCurrencyId();
            int baseId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            // Uses the rate from the editor as the new rate, passed through GetEffectiveRate for
            // the chosen pair.
            decimal rate = GetEffectiveRate(currencyId, baseId, GetExchangeRateValue());
            bool isBaseCurrency = currencyId == baseId;

            // _init stays true while rows are rewritten and is lowered in the finally, even if a
            // row throws.
            _init = true;
            gridView.BeginDataUpdate();
            try
            {
                // Walks visible row positions, so group rows are skipped and rows hidden by a
                // filter keep their old currency stamp.
                for (int i = 0; i < gridView.RowCount; i++)
                {
                    int handle = gridView.GetVisibleRowHandle(i);
                    if (handle < 0 || !gridView.IsDataRow(handle))
                        continue;

                    DataRow row = gridView.GetDataRow(handle);
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;

                    // Each row is first read in the currency, base and rate it was last stamped
                    // with, with the document base and rate 1 as fallbacks, so its amounts can be
                    // recovered before it is restamped.
                    int rowCurrencyId = row.Table.Columns.Contains(UiStrings.iO()) && row[UiStrings.iO()] != DBNull.Value
                        ? SafeConvert.ToInt(row[UiStrings.iO()]) : baseId;
                    int rowBaseId = row.Table.Columns.Contains(UiStrings.io()) && row[UiStrings.io()] != DBNull.Value
                        ? SafeConvert.ToInt(row[UiStrings.io()]) : baseId;
                    decimal rowRate = row.Table.Columns.Contains(UiStrings.nD()) && row[UiStrings.nD()] != DBNull.Value
                        ? SafeConvert.ToDecimal(row[UiStrings.nD()]) : 1m;
                    rowRate = GetEffectiveRate(rowCurrencyId, rowBaseId, rowRate);

                    bool hasDefaults = GetBoolValue(row, UiStrings.KQN());
                    bool priceEdited = GetBoolValue(row, MessageTexts.MN());
                    decimal price = ComputeRowRate(row, UiStrings.PriceField(), UiStrings.aEX(), rowCurrencyId, rowBaseId, rowRate);
                    decimal cost = ComputeRowRate(row, UiStrings.IF(), UiStrings.aEy(), rowCurrencyId, rowBaseId, rowRate);
                    decimal discount = ComputeRowRate(row, UiStrings.DiscountField(), UiStrings.aEx(), rowCurrencyId, rowBaseId, rowRate);

                    // In the base currency, a row that was never defaulted and whose price was
                    // never edited takes its stored default price and cost when these are above 0.
                    if (isBaseCurrency && !hasDefaults && !priceEdited)
                    {
                        decimal defaultPrice = GetDecimalValue(row, MessageTexts.Mn());
                        if (defaultPrice > 0m)
                            price = defaultPrice;
                        decimal defaultCost = GetDecimalValue(row, MessageTexts.mg());
                        if (defaultCost > 0m)
                            cost = defaultCost;
                    }

                    // Restamps the row with the document's current currency, base and rate before
                    // the amounts are rewritten against them.
                    row[UiStrings.iO()] = currencyId;
                    row[UiStrings.io()] = baseId;
                    row[UiStrings.nD()] = rate;
                    SetRowAmounts(row, UiStrings.PriceField(), UiStrings.Np(), UiStrings.aEX(), price, currencyId, baseId, rate, true);
                    SetRowAmounts(row, UiStrings.DiscountField(), UiStrings.Nq(), UiStrings.aEx(), discount, currencyId, baseId, rate, true);
                    SetRowAmounts(row, UiStrings.IF(), UiStrings.aEZ(), UiStrings.aEy(), cost, currencyId, baseId, rate, true);
                    // Each row is recalculated inside the batch; the view refresh and invoice
                    // total follow once EndDataUpdate has run.
                    RecalculateGridRow(handle);
                }
            }
            finally
            {
                gridView.EndDataUpdate();
                _init = false;
            }

            gridView.RefreshData();
            RecalculateInvoiceTotal();
        }

        private bool HasMultipleCurrencies()
        {
            try
            {
                DataTable currencies = _currencyUi.GetCurrencies(true);
                return currencies != null && currencies.Rows.Count > 1;
            }
            catch (Exception ex)
            {
                // The failure is logged once per form instance, and later failures are silent.
                if (!_currencyCountProbeReported)
                {
                    _currencyCountProbeReported = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, MessageTexts.mH(), UiStrings.aDr(), null, MessageTexts.mh(), null, null, null, MelroliaErrorSeverity.Error);
                }
                // When the count cannot be read, the answer is "more than one", so the currency
                // field is not hidden because of a database error.
                return true;
            }
        }

        private bool IsForeignCurrencySelected()
        {
            if (LkpCurrency == null || LkpCurrency.EditValue == null)
                return false;

            // With no base id stored, currency id 1 is taken as the base.
            int baseId = _baseCurrencyId > 0 ? _baseCurrencyId : 1;
            int selectedId = MultiCurrencyUiService.SafeToInt(LkpCurrency.EditValue, baseId);
            // An unparseable value falls back to the base id and so counts as not foreign.
            return selectedId > 0 && selectedId != baseId;
        }

        private void UpdateCurrencyVisibility()
        {
            // Both the feature check and the system-wide multi-currency setting must pass before
            // any currency permission is checked.
            bool featureEnabled = _currencyUi.IsCurrencyFeatureAvailable() && _currencyPerms.IsSystemMultiCurrencyEnabled();
            bool canUseForeign = featureEnabled && _currencyPerms.CanUseForeignCurrency(ThisForm);
            bool canOverrideRate = featureEnabled && _currencyPerms.CanOverrideExchangeRate(ThisForm);
            // HasMultipleCurrencies is passed as a method, not called here, so whether it queries
            // the database is up to the visibility service.
            bool show = InvoiceFieldVisibilityService.ShouldShow(UiStrings.KZT(), featureEnabled, HasMultipleCurrencies);
            // A foreign currency that is already selected keeps the editors visible even when the
            // visibility rule would hide them, so a loaded foreign invoice still shows its
            // currency.
            if (!show && featureEnabled && IsForeignCurrencySelected())
                show = true;

            lblCurrency.Visible = show;
            LkpCurrency.Visible = show;
            // Hidden editors are reset to the base currency at rate 1, so a hidden control never
            // carries a foreign rate.
            if (!show)
            {
                if (LkpCurrency != null && _baseCurrencyId > 0)
                    LkpCurrency.EditValue = _baseCurrencyId;
                if (SpnExchangeRate != null)
                    SpnExchangeRate.EditValue = 1m;
                SpnExchangeRate.Visible = false;
                return;
            }

            bool isBaseCurrency = GetDocumentCurrencyId() == (_baseCurrencyId > 0 ? _baseCurrencyId : 1);
            if (LkpCurrency != null)
            {
                LkpCurrency.Enabled = canUseForeign;
                LkpCurrency.Properties.ReadOnly = !canUseForeign;
                // Without the foreign-currency permission the lookup is locked and switched back
                // to the base currency.
                if (!canUseForeign && _baseCurrencyId > 0)
                    LkpCurrency.EditValue = _baseCurrencyId;
            }

            SpnExchangeRate.Visible = !isBaseCurrency;
            // The rate can be typed only when foreign currency is allowed, the document is
            // foreign, and rate overrides are permitted.
            bool rateEditable = canUseForeign && !isBaseCurrency && canOverrideRate;
            SpnExchangeRate.Enabled = rateEditable;
            SpnExchangeRate.Properties.ReadOnly = !rateEditable;
            if (!canUseForeign || isBaseCurrency)
                SpnExchangeRate.EditValue = 1m;
        }

        private int GetDocumentCurrencyId()
        {
            // An empty or unparseable lookup value gives the stored base id, or 1 when none is
            // stored.
            return MultiCurrencyUiService.SafeToInt(LkpCurrency?.EditValue, _baseCurrencyId > 0 ? _baseCurrencyId : 1);
        }

        private decimal GetExchangeRateValue()
        {
            // An empty or unparseable rate reads as 1.
            return MultiCurrencyUiService.SafeToDecimal(SpnExchangeRate?.EditValue, 1m);
        }

        private void ApplyCurrencyToRows(DataTable table, bool uiAmountsAreForeign)
        {
            // The conversion settings go into one struct that is passed by ref to
            // ConvertRowAmounts, together with this form as owner and the flag saying how the
            // on-screen amounts are expressed.
            CurrencyConversion conversion = default;
            conversion.uiAmountsAreForeign = uiAmountsAreForeign;
            conversion.owner = this;
            if (table == null)
                return;

            PrepareTableColumns(table);
            conversion.currencyId = GetDocumentCurrencyId();
            conversion.baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            // The currency pair and rate are worked out once and shared by all rows of the table.
            conversion.rate = GetEffectiveRate(conversion.currencyId, conversion.baseCurrencyId, GetExchangeRateValue());

            foreach (DataRow row in table.Rows)
            {
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                // Unlike RecalculateGridRows, this visits every live row of the table whether or
                // not the grid shows it, and it also converts the total column and the ma column.
                row[UiStrings.iO()] = conversion.currencyId;
                row[UiStrings.io()] = conversion.baseCurrencyId;
                row[UiStrings.nD()] = conversion.rate;
                ConvertRowAmounts(row, UiStrings.PriceField(), UiStrings.Np(), UiStrings.aEX(), ref conversion);
                ConvertRowAmounts(row, UiStrings.DiscountField(), UiStrings.Nq(), UiStrings.aEx(), ref conversion);
                ConvertRowAmounts(row, UiStrings.TotalField(), UiStrings.Nr(), UiStrings.aEY(), ref conversion);
                ConvertRowAmounts(row, UiStrings.IF(), UiStrings.aEZ(), UiStrings.aEy(), ref conversion);
                ConvertRowAmounts(row, UiStrings.ma(), UiStrings.aeA(), UiStrings.aEz(), ref conversion);
            }
        }

        /// <summary>
        /// Null when the grid is missing or its main view is not a GridView.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView InvoiceView
            => gridControl?.MainView as DevExpress.XtraGrid.Views.Grid.GridView;

        /// <summary>
        /// Null when the grid is missing or is bound to something other than a DataTable.
        /// </summary>
        private System.Data.DataTable Lines
            => gridControl?.DataSource as System.Data.DataTable;

        /// <summary>
        /// All three helpers show the box through InvokeOnUi with the same caption, so they can be
        /// called from code that may not be on the UI thread.
        /// </summary>
        private void ShowPlainMessage(string msg)
            => InvokeOnUi(() => MessageBox.Show(msg, MessageTexts.mH(), MessageBoxButtons.OK));

        private void ShowWarningMessage(string msg)
            => InvokeOnUi(() => MessageBox.Show(msg, MessageTexts.mH(), MessageBoxButtons.OK,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign));

        private void ShowInfoMessage(string msg)
            => InvokeOnUi(() => MessageBox.Show(msg, MessageTexts.mH(), MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign));

        /// <summary>
        /// A new invoice uses one draft key; a saved invoice gets a key built from its id.
        /// </summary>
        private string DraftKeyNew => BuildDraftKey(false, 0L);
        private string GetDraftKey(long invoiceId) => BuildDraftKey(true, invoiceId);
        /// <summary>
        /// Audit treats an edit as real only when the form is in edit mode and has a saved invoice
        /// id above 0.
        /// </summary>
        private bool IsRealEditModeForAudit => _isEditMode && _currentInvoiceId > 0;

        // Repository-item bootstrap.
        private void ConfigureRepositoryItems()
        {
            // The quantity ranges from 0 to 999999 in steps of 1. Money ranges from 0 to 999999999
            // and the spin buttons move it by 250. The discount percent is capped at 100.
            ConfigureSpinEdit(_repQty, 0m, 999999m, 1m, UiStrings.cJm(), true);
            ConfigureSpinEdit(_repMoney, 0m, 999999999m, 250m, UiStrings.cJm(), true);
            ConfigureSpinEdit(_repDiscountPercent, 0m, 100m, 1m, MessageTexts.mI(), true);
            _repCheck.AllowGrayed = false;
            _repBatchText.MaxLength = 200;
            // The same pattern is used as the mask and as the display and edit format, so typed
            // and shown dates match.
            _repBatchDate.Mask.EditMask = UiStrings.hy();
            _repBatchDate.Mask.UseMaskAsDisplayFormat = true;
            _repBatchDate.DisplayFormat.FormatString = UiStrings.hy();
            _repBatchDate.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            _repBatchDate.EditFormat.FormatString = UiStrings.hy();
            _repBatchDate.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            // Expiry alert days are whole numbers from 0 to 3650.
            ConfigureSpinEdit(_repExpiryAlertDays, 0m, 3650m, 1m, UiStrings.clw(), false);
            ConfigureInvoiceLookUp(_repUnit, null);
            InitDeleteRowButton();
            InitChangeItemButton();
            InitSerialsButton();
            MakeTotalsReadOnly();
        }

        private void ConfigureSpinEdit(DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit item, decimal min, decimal max, decimal increment, string format, bool isFloat)
        {
            item.IsFloatValue = isFloat;
            item.MinValue = min;
            item.MaxValue = max;
            item.Increment = increment;
            MelroliaGridDecimalFormatHelper.ApplyToRepositoryItem(item);
            // These assignments come after the shared decimal helper, so if the helper also sets
            // these format strings, the values given here are the ones kept.
            item.DisplayFormat.FormatString = format;
            item.EditFormat.FormatString = format;
        }
    }
}
