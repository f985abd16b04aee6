/*
 * Mirrors the invoice form's shift status, totals and lookup selections onto its WPF header and
 * bottom surfaces, reading from the DevExpress editors, header amount fields, app settings and
 * lookup caches. Shift status is cached per user and cash box for 15 seconds; otherwise an
 * OpenShiftLoader is run through Task.Run, and ApplyShiftDisplay paints whichever shift it is
 * given. Account, store, payment-type, cost-center, price-tier and currency lists are copied into
 * WPF combo boxes, most of them through BuildLookupItems, while _syncingToWpf is raised. Totals
 * are recomputed through InvoiceNetCalculator and shown with FormatMoney.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using App;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Shows the user name, then either clears the shift (shift UI hidden), redraws cached
        /// values, or starts a background load; _shiftRefreshInFlight limits this to one load at a
        /// time unless forceRefresh is set.
        /// </summary>
        public void RefreshHybridShiftStatus(bool forceRefresh = false)
        {
            // The catch block below also writes to the header surface, so this guard has to come
            // before the try.
            if (_headerWpfSurface == null)
                return;

            try
            {
                _headerWpfSurface.RefreshSectorVisibility();
                _bottomWpfSurface?.RefreshSectorVisibility();

                // A missing settings object gives user id 0, which still works as a cache key
                // below.
                int userId = AppSettings2.Default?.CurrentUserID ?? 0;
                if (_headerWpfSurface.TxtUserName != null)
                {
                    string uName = Auth.CurrentUser?.UserName;
                    // A blank or missing user name shows the UnknownUser text rather than an empty
                    // field.
                    _headerWpfSurface.TxtUserName.Text = !string.IsNullOrWhiteSpace(uName) ? uName : PosShiftNoSaleReceiptUi.UnknownUser;
                }

                // With the shift UI hidden the stored shift id is zeroed so no earlier shift stays
                // attached, and no cash box lookup or load takes place.
                if (!InvoiceProHeaderWpfSurface.ComputeShiftUiVisible())
                {
                    _currentInvoiceProShiftId = 0;
                    return;
                }

                // Cash box precedence is the form's own positive _cashBoxId, then
                // GetAccountingCashBoxId, then the settings AccCashBoxID, then 0; for example 0,
                // null and 3 resolve to 3.
                int cashBoxId = _cashBoxId > 0 ? _cashBoxId : (GetAccountingCashBoxId() ?? (AppSettings2.Default?.AccCashBoxID ?? 0));

                // Resetting the timestamp puts the last check outside the 15 second window.
                if (forceRefresh)
                    _lastShiftCheckUtc = DateTime.MinValue;

                // Cache hit only when user and cash box both match and the last check is under 15
                // seconds old: a check 10 seconds ago redraws cached values with no load, one 20
                // seconds ago falls through.
                if (!forceRefresh && _cachedShiftUserId == userId && _cachedShiftCashBoxId == cashBoxId
                    && (DateTime.UtcNow - _lastShiftCheckUtc).TotalSeconds < 15d)
                {
                    ApplyShiftDisplay(_cachedShiftInfo, _cachedShiftBalance);
                    return;
                }

                // When a stale cache exists for the same user, its values are shown at once while
                // the new load runs; this test compares the user only, not the cash box.
                if (!forceRefresh && _lastShiftCheckUtc != DateTime.MinValue && _cachedShiftUserId == userId)
                    ApplyShiftDisplay(_cachedShiftInfo, _cachedShiftBalance);

                // A forced refresh starts another load even while one is already running.
                if (_shiftRefreshInFlight && !forceRefresh)
                    return;

                // The flag is raised before the task starts, so a call arriving in the meantime
                // returns at the check above.
                _shiftRefreshInFlight = true;
                var loader = new OpenShiftLoader { owner = this, userId = userId, cashBoxId = cashBoxId };
                // The loader runs on the thread pool with this form as its owner, so this method
                // returns before any shift data arrives.
                Task.Run(new Action(loader.LoadOpenShift));
            }
            catch
            {
                // On any exception the shift label shows the closed text in red and the cash area
                // shows the unavailable text; the card colours and _currentInvoiceProShiftId are
                // left as they were.
                _headerWpfSurface.TxtShiftNumber.Text = PosShiftInvoiceUi.LabelClosed;
                _headerWpfSurface.TxtShiftNumber.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                _headerWpfSurface.SetShiftCashDisplay(PosShiftNoSaleReceiptUi.ShiftUnavailable);
            }
        }

        /// <summary>
        /// Rounds to 2 places away from zero, returns the Zero text for 0, drops decimals for whole
        /// amounts and otherwise shows two, with invariant-culture grouping: 2.345 gives "2.35",
        /// 1500.004 gives "1,500", 0.004 gives the Zero text.
        /// </summary>
        private static string FormatMoney(decimal value)
        {
            decimal r = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            if (r == 0m)
                return PosShiftNoSaleReceiptUi.Zero;
            return r % 1m == 0 ? r.ToString("N0", CultureInfo.InvariantCulture) : r.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A shift counts as open only when it is non-null with ShiftID above 0; open paints a
        /// green card and stores the id, while a null shift or id 0 paints a red card and zeroes
        /// the stored id.
        /// </summary>
        private void ApplyShiftDisplay(PosShiftInfo shift, decimal cashBalance)
        {
            if (_headerWpfSurface == null)
                return;

            // Falls back to the default suffix when the settings currency name is blank or
            // settings are missing.
            string currSuffix = !string.IsNullOrWhiteSpace(AppSettings2.Default?.CurrName)
                ? AppSettings2.Default.CurrName
                : PosShiftNoSaleReceiptUi.DefaultCurrencySuffix;
            if (shift != null && shift.ShiftID > 0)
            {
                _currentInvoiceProShiftId = shift.ShiftID;
                _headerWpfSurface.TxtShiftNumber.Text = string.Format(PosShiftInvoiceUi.LabelOpenFormat, shift.ShiftID);
                _headerWpfSurface.TxtShiftNumber.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
                _headerWpfSurface.CardShift.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                _headerWpfSurface.CardShift.BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208));
                // The open state shows the formatted balance, a field separator and then the
                // currency suffix.
                _headerWpfSurface.SetShiftCashDisplay(FormatMoney(cashBalance) + UiStrings.FieldSeparator() + currSuffix);
                return;
            }

            _currentInvoiceProShiftId = 0;
            _headerWpfSurface.TxtShiftNumber.Text = PosShiftInvoiceUi.LabelClosed;
            _headerWpfSurface.TxtShiftNumber.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            _headerWpfSurface.CardShift.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            _headerWpfSurface.CardShift.BorderBrush = new SolidColorBrush(Color.FromRgb(254, 202, 202));
            // The closed state ignores cashBalance and appends the suffix straight after the
            // zero-cash text.
            _headerWpfSurface.SetShiftCashDisplay(PosShiftNoSaleReceiptUi.ZeroCashWithDash + currSuffix);
        }
        /// <summary>
        /// Net is worked out from gross, discount, additions, expenses and tax; a breakdown line is
        /// built only when one of discount, tax or additions-for-net is positive.
        /// </summary>
        private void RefreshTotalsSummary()
        {
            if (_bottomWpfSurface == null)
                return;

            // Missing spin editors count as 0 for gross and previous balance.
            var gross = spTotalInvoice?.Value ?? 0m;
            var prev = spPrevBalance?.Value ?? 0m;
            // A positive percentage discount takes precedence and is converted against gross;
            // otherwise the fixed _hdrDiscount amount is used.
            var discount = _hdrDiscountPercent.HasValue && _hdrDiscountPercent.Value > 0m
                ? InvoiceHeaderDiscountPercent.AmountFromPercent(gross, _hdrDiscountPercent.Value)
                : Convert.ToDecimal(_hdrDiscount);
            var additions = Convert.ToDecimal(_hdrAdditions);
            var expenses = Convert.ToDecimal(_hdrExpenses);
            var tax = Convert.ToDecimal(_hdrTaxAmount);
            // Whether expenses are billed to the customer depends on the invoice type and the
            // expenses bearer.
            var includeExpenses = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(GetCurrentTypeId(), _hdrExpensesBearerId, false);
            // This sum is used only for display; Net receives additions and expenses separately
            // together with the includeExpenses flag.
            var additionsForNet = additions + (includeExpenses ? expenses : 0m);
            var net = InvoiceNetCalculator.Net(gross, discount, additions, expenses, tax, includeExpenses);

            // With no discount, tax or additions, metrics and withholding stay null when passed to
            // the surface.
            bool showMetrics = discount > 0 || tax > 0 || additionsForNet > 0;
            string metrics = null;
            string withholding = null;
            if (showMetrics)
            {
                // Parts follow a fixed order: gross always, then discount, tax and additions when
                // positive, then the arrow separator and net.
                var parts = new List<string> { PosShiftNoSaleReceiptUi.GrossLabel + FormatMoney(gross) };
                if (discount > 0)
                    parts.Add(PosShiftNoSaleReceiptUi.DiscountLabel + FormatMoney(discount));
                if (tax > 0)
                    parts.Add(PosShiftNoSaleReceiptUi.TaxLabel + FormatMoney(tax));
                if (additionsForNet > 0)
                    parts.Add(PosShiftNoSaleReceiptUi.AdditionsLabel + FormatMoney(additionsForNet));
                metrics = string.Join(PosShiftNoSaleReceiptUi.SummaryMetricSeparator, parts)
                    + PosShiftNoSaleReceiptUi.NetArrowSeparator + FormatMoney(net);
                // The withholding text is the same metrics string with the withholding label in
                // front.
                withholding = PosShiftNoSaleReceiptUi.WithholdingLabel + metrics;
            }

            _bottomWpfSurface.SetTotalsSummary(FormatMoney(net), FormatMoney(prev), metrics, withholding);
        }

        /// <summary>
        /// Reloads the WPF account list, selects the WinForms account by id in both WPF account
        /// controls, and copies the account name across.
        /// </summary>
        private void SyncAccountLookupToWpf()
        {
            if (_headerWpfSurface == null || accountLookup == null)
                return;

            // The flag is set to false in finally regardless of its earlier value;
            // RefreshMoreFlyoutState instead restores the previous value.
            _syncingToWpf = true;
            try
            {
                LoadAccountsToWpf();

                // Both null and DBNull mean no account is selected, so existing WPF selections are
                // left unchanged.
                if (accountLookup.EditValue != null && accountLookup.EditValue != DBNull.Value)
                {
                    var accId = SafeConvert.ToInt(accountLookup.EditValue);
                    if (_headerWpfSurface.AccountLookup != null)
                        _headerWpfSurface.AccountLookup.SetSelectedById(accId);
                    // Matching is by AccountID and only when the combo holds
                    // InvoiceAccountLookupItem items; with no match the previous selection
                    // remains.
                    if (_headerWpfSurface.CboAccount?.ItemsSource is IEnumerable<InvoiceAccountLookupItem> accounts)
                    {
                        var selected = accounts.FirstOrDefault(a => a.AccountID == accId);
                        if (selected != null)
                            _headerWpfSurface.CboAccount.SelectedItem = selected;
                    }
                }

                // The name box is filled from the lookup's display text only when it is empty, so
                // a name already typed is never overwritten.
                if (string.IsNullOrWhiteSpace(txtAccName?.Text) && accountLookup.EditValue != null && accountLookup.EditValue != DBNull.Value)
                {
                    string dispName = accountLookup.Text;
                    if (!string.IsNullOrWhiteSpace(dispName))
                    {
                        txtAccName.Text = dispName;
                    }
                }
                
                // The WPF name always mirrors txtAccName, showing empty text when that control is
                // missing.
                _headerWpfSurface.TxtAccountName.Text = txtAccName?.Text ?? string.Empty;
            }
            finally
            {
                _syncingToWpf = false;
            }
        }

        /// <summary>
        /// Store ids are compared with object Equals, so a boxed int and a boxed long of the same
        /// number do not match and nothing is selected.
        /// </summary>
        private void SyncStoreLookupToWpf()
        {
            if (_headerWpfSurface == null || LkpStore == null)
                return;
            _syncingToWpf = true;
            try
            {
                LoadStoresToWpf();
                if (LkpStore.EditValue != null && LkpStore.EditValue != DBNull.Value)
                {
                    var storeId = LkpStore.EditValue;
                    if (_headerWpfSurface.CboStore.ItemsSource is IEnumerable<InvoiceGeneralLookupItem> list)
                    {
                        var selected = list.FirstOrDefault(x => Equals(x.ID, storeId));
                        if (selected != null)
                            _headerWpfSurface.CboStore.SelectedItem = selected;
                    }
                }
            }
            finally
            {
                _syncingToWpf = false;
            }
        }

        /// <summary>
        /// Uses the same Equals-based matching as the store sync, so the id types from both sources
        /// have to agree.
        /// </summary>
        private void SyncPayTypeLookupToWpf()
        {
            if (_headerWpfSurface == null || LkpPayType == null)
                return;
            _syncingToWpf = true;
            try
            {
                LoadPaymentTypesToWpf();
                if (LkpPayType.EditValue != null && LkpPayType.EditValue != DBNull.Value)
                {
                    var payId = LkpPayType.EditValue;
                    if (_headerWpfSurface.CboPaymentType.ItemsSource is IEnumerable<InvoiceGeneralLookupItem> list)
                    {
                        var selected = list.FirstOrDefault(x => Equals(x.ID, payId));
                        if (selected != null)
                            _headerWpfSurface.CboPaymentType.SelectedItem = selected;
                    }
                }
            }
            finally
            {
                _syncingToWpf = false;
            }
        }

        /// <summary>
        /// Picks a source table, reuses the cached item list when the table is unchanged, and
        /// otherwise rebuilds the combo items; failures are logged, not rethrown.
        /// </summary>
        private void LoadAccountsToWpf()
        {
            if (_headerWpfSurface == null)
                return;

            try
            {
                // Source order: xAccount's table, then the lookup's DataSource when that is a
                // DataTable, then the cache service when the result is null or has no rows.
                DataTable dt = xAccount.Dt_Get_LkpAcc;
                if (dt == null)
                    dt = accountLookup?.Properties?.DataSource as DataTable;
                if (dt == null || dt.Rows.Count == 0)
                    dt = MelroliaLookupCacheService.GetInvoiceAccounts(false);
                // Only null stops here; an empty table from the cache service continues to
                // SetSource.
                if (dt == null)
                    return;

                // Fast path: same DataTable, no new/removed rows → reuse existing list
                if (ReferenceEquals(dt, _lastWpfAccountsTable) &&
                    dt.Rows.Count == _lastWpfAccountsCount &&
                    _cachedWpfAccountsList != null)
                {
                    // The ItemsSource is reassigned only when it differs from the cached list, so
                    // an unchanged combo is not rebound.
                    if (_headerWpfSurface.CboAccount != null &&
                        !ReferenceEquals(_headerWpfSurface.CboAccount.ItemsSource, _cachedWpfAccountsList))
                    {
                        _headerWpfSurface.CboAccount.ItemsSource = _cachedWpfAccountsList;
                    }
                    return;
                }

                // Called before the table is handed to AccountLookup and read for the Nature
                // column below.
                InvoiceAccountNaturePolicy.EnsureNatureColumn(dt);
                _headerWpfSurface.AccountLookup?.SetSource(dt);

                // Cache fields are updated only in this branch, so an empty table leaves the old
                // list bound and the old cache keys in place.
                if (_headerWpfSurface.CboAccount != null && dt.Rows.Count > 0)
                {
                    var list = new List<InvoiceAccountLookupItem>(dt.Rows.Count);
                    string natureKey = InvoiceAccountLookupItem.NatureColumnName;
                    // Nature and Phone are optional and fall back to EmptyValueText; acc_ID,
                    // AccCode and AccName must exist, or the indexer throws and the catch logs it.
                    // A DBNull cell gives an empty string through ToString, not the fallback.
                    bool hasNatureCol = dt.Columns.Contains(natureKey);
                    bool hasPhoneCol = dt.Columns.Contains("Phone");
                    foreach (DataRow row in dt.Rows)
                    {
                        list.Add(new InvoiceAccountLookupItem
                        {
                            AccountID = SafeConvert.ToInt(row["acc_ID"]),
                            AccountCode = row["AccCode"]?.ToString() ?? UiStrings.EmptyValueText(),
                            AccountName = row["AccName"]?.ToString() ?? UiStrings.EmptyValueText(),
                            Nature = hasNatureCol ? (row[natureKey]?.ToString() ?? UiStrings.EmptyValueText()) : UiStrings.EmptyValueText(),
                            Phone = hasPhoneCol ? (row["Phone"]?.ToString() ?? UiStrings.EmptyValueText()) : UiStrings.EmptyValueText()
                        });
                    }

                    // Only the table reference and row count are kept, so the fast path is taken
                    // whenever both match.
                    _lastWpfAccountsTable = dt;
                    _lastWpfAccountsCount = dt.Rows.Count;
                    _cachedWpfAccountsList = list;
                    _headerWpfSurface.CboAccount.ItemsSource = list;
                }
            }
            catch (Exception ex)
            {
                // Logged under the UI category with the friendly data-load text and the module
                // code.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, MessageUiHelper.FriendlyDataLoadErrorText, AppConstantNames.ModuleCode);
            }
        }

        private void LoadStoresToWpf()
        {
            if (_headerWpfSurface?.CboStore == null)
                return;

            try
            {
                // Ids come from the ColAccID column and names from ColStoreName, or
                // BuildLookupItems' fallback columns; an empty result leaves the current items.
                var items = BuildLookupItems(LkpStore?.Properties?.DataSource, AppConstantNames.ColAccID, AppConstantNames.ColStoreName);
                if (items.Count > 0)
                    _headerWpfSurface.CboStore.ItemsSource = items;
            }
            catch
            {
                // Ignore WPF fallback population errors
            }
        }

        private void LoadPaymentTypesToWpf()
        {
            if (_headerWpfSurface?.CboPaymentType == null)
                return;

            try
            {
                // An empty result keeps whatever payment types the combo already holds.
                var items = BuildLookupItems(LkpPayType?.Properties?.DataSource, AppConstantNames.ColPayTypeID, AppConstantNames.ColPayTypeName);
                if (items.Count > 0)
                    _headerWpfSurface.CboPaymentType.ItemsSource = items;
            }
            catch
            {
                // Ignore WPF fallback population errors
            }
        }


        /// <summary>
        /// Sets the profits button from permissions, then fills the flyout's cost center, price
        /// tier and currency combos, the print flag, exchange rate, phone and address.
        /// </summary>
        private void RefreshMoreFlyoutState()
        {
            var moreWpf = _headerWpfSurface?.MoreFlyout;
            if (moreWpf == null)
                return;

            // Without a permission record the profits button is hidden and disabled.
            bool canViewProfit = _permissionRecord != null && _permissionRecord.CanViewProfit;
            if (moreWpf.BtnProfits != null)
            {
                moreWpf.BtnProfits.Visibility = canViewProfit
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                moreWpf.BtnProfits.IsEnabled = canViewProfit;
            }

            try
            {
                // The earlier value is kept so a caller that was already syncing is still syncing
                // after this returns.
                bool wasSyncing = _syncingToWpf;
                _syncingToWpf = true;
                try
                {
                    // Cost Center
                    var ccSource = LkpCostCenter?.Properties?.DataSource ?? xCostCenter?.Dt_Get_Lkp;
                    // The cache replaces the source when it is null or an empty DataTable; a
                    // non-DataTable source is never replaced.
                    DataTable ccTable = ccSource as DataTable;
                    if ((ccSource == null) || (ccTable != null && ccTable.Rows.Count == 0))
                    {
                        var cachedCostCenters = MelroliaLookupCacheService.GetCostCenters(false);
                        if (cachedCostCenters != null && cachedCostCenters.Rows.Count > 0)
                        {
                            ccSource = cachedCostCenters;
                            // The cached table is written back only into holders that lack data,
                            // so later reads of those editors find rows.
                            if (xCostCenter != null && (xCostCenter.Dt_Get_Lkp == null || xCostCenter.Dt_Get_Lkp.Rows.Count == 0))
                                xCostCenter.Dt_Get_Lkp = cachedCostCenters;
                            if (LkpCostCenter != null && LkpCostCenter.Properties.DataSource == null)
                                LkpCostCenter.Properties.DataSource = cachedCostCenters;
                        }
                    }

                    var ccList = BuildLookupItems(ccSource, AppConstantNames.ColCcID, AppConstantNames.ColCcName);
                    // A positive locked id narrows the list to that center; if the id is not in
                    // the list, the full list is kept.
                    int lockedCcId = MelroliaCostCenterScope.GetLockedCenterId(AppConstantNames.ModuleCode);
                    if (lockedCcId > 0 && ccList.Count > 0)
                    {
                        var locked = ccList.Where(x => SafeConvert.ToInt(x.ID) == lockedCcId).ToList();
                        if (locked.Count > 0)
                            ccList = locked;
                    }
                    if (ccList.Count > 0)
                    {
                        moreWpf.CboCostCenter.ItemsSource = ccList;
                        // Prefer current logged-in user cost center; else 'Main' (1) if present
                        int targetCcId = lockedCcId > 0 ? lockedCcId : SafeConvert.ToInt(LkpCostCenter?.EditValue);
                        // If LkpCostCenter is empty or invalid, use the current user's cost center
                        if (targetCcId <= 0)
                        {
                            // Fallback order when the lookup has no value: the user's cost center
                            // if listed, else id 1 if listed, else the first entry. Example: user
                            // center 7 not listed and id 1 present gives 1.
                            int userCcId = AppSettings2.Default?.CurrentCostCenterID ?? 0;
                            if (userCcId > 0 && ccList.Any(x => SafeConvert.ToInt(x.ID) == userCcId))
                                targetCcId = userCcId;
                            else if (ccList.Any(x => SafeConvert.ToInt(x.ID) == 1))
                                targetCcId = 1;
                            else
                                targetCcId = SafeConvert.ToInt(ccList[0].ID);
                            // The default is written back only for a new invoice that is neither
                            // in edit mode nor loading, with _init raised around the write and
                            // restored to its earlier value.
                            if (LkpCostCenter != null && !_isEditMode && !_loadingInvoice && _currentInvoiceId <= 0)
                            {
                                bool p = _init; _init = true;
                                try { LkpCostCenter.EditValue = targetCcId; }
                                finally { _init = p; }
                            }
                        }
                        // A target id that is not in the list selects the first entry.
                        var selectedCc = ccList.FirstOrDefault(x => SafeConvert.ToInt(x.ID) == targetCcId) ?? ccList[0];
                        moreWpf.CboCostCenter.SelectedItem = selectedCc;
                        if (lockedCcId > 0)
                        {
                            // A locked center disables the combo and shows the fixed-center
                            // tooltip.
                            moreWpf.CboCostCenter.IsEnabled = false;
                            moreWpf.CboCostCenter.ToolTip = UiStrings.InvoiceCostCenterFixedTooltip();
                        }
                        // If the lookup still has no positive value, it takes the selected id;
                        // unlike the step above, this also runs in edit mode.
                        if (LkpCostCenter != null && SafeConvert.ToInt(LkpCostCenter.EditValue) <= 0 && selectedCc?.ID != null)
                        {
                            bool p = _init; _init = true;
                            try { LkpCostCenter.EditValue = SafeConvert.ToInt(selectedCc.ID); }
                            finally { _init = p; }
                        }
                    }

                    // Price Tier
                    var tierList = BuildLookupItems(LkpDefaultPriceType?.Properties?.DataSource, AppConstantNames.ColPriceTierID, AppConstantNames.ColPriceTierName);
                    // With no tier data a fixed four-item list with ids 1 to 4 is used, so the
                    // check below always passes.
                    if (tierList.Count == 0)
                    {
                        tierList = new List<InvoiceGeneralLookupItem>
                        {
                            new InvoiceGeneralLookupItem { ID = 1, Name = "تجزئة" },
                            new InvoiceGeneralLookupItem { ID = 2, Name = "جملة" },
                            new InvoiceGeneralLookupItem { ID = 3, Name = "سعر خاص" },
                            new InvoiceGeneralLookupItem { ID = 4, Name = "أخرى" }
                        };
                    }
                    if (tierList.Count > 0)
                    {
                        moreWpf.CboPriceTier.ItemsSource = tierList;
                        // A missing or non-positive tier value selects id 1, or the first entry
                        // when id 1 is absent.
                        int targetTierId = SafeConvert.ToInt(LkpDefaultPriceType?.EditValue);
                        if (targetTierId <= 0)
                            targetTierId = 1;
                        var selTier = tierList.FirstOrDefault(x => SafeConvert.ToInt(x.ID) == targetTierId) ?? tierList[0];
                        moreWpf.CboPriceTier.SelectedItem = selTier;
                    }

                    // Currency
                    var currSource = LkpCurrency?.Properties?.DataSource;
                    // As with cost centers, cached currencies replace a null source or an empty
                    // DataTable, and only when the cache has rows.
                    if (currSource == null)
                    {
                        var cachedCurr = MelroliaLookupCacheService.GetCurrencies(false);
                        if (cachedCurr != null && cachedCurr.Rows.Count > 0)
                            currSource = cachedCurr;
                    }
                    else
                    {
                        var currTable = currSource as DataTable;
                        if (currTable != null && currTable.Rows.Count == 0)
                        {
                            var cachedCurr = MelroliaLookupCacheService.GetCurrencies(false);
                            if (cachedCurr != null && cachedCurr.Rows.Count > 0)
                                currSource = cachedCurr;
                        }
                    }
                    // "Name" is tried as a second name column after ColCurrName.
                    var currList = BuildLookupItems(currSource, AppConstantNames.ColCurrID, AppConstantNames.ColCurrName, "Name");
                    if (currList.Count > 0)
                    {
                        moreWpf.CboCurrency.ItemsSource = currList;
                        int targetCurrId = SafeConvert.ToInt(LkpCurrency?.EditValue);
                        // Without a currency value the base currency is chosen, or 1 when no base
                        // id is set.
                        if (targetCurrId <= 0)
                            targetCurrId = _baseCurrencyId > 0 ? _baseCurrencyId : 1;
                        var selCurr = currList.FirstOrDefault(x => SafeConvert.ToInt(x.ID) == targetCurrId) ?? currList[0];
                        moreWpf.CboCurrency.SelectedItem = selCurr;
                    }

                    if (moreWpf.ChkPrintAfterSave != null)
                        moreWpf.ChkPrintAfterSave.IsChecked = chkPrint != null && chkPrint.Checked;

                    // Shows up to four decimals, trimming trailing zeros: 3.75 stays "3.75" and
                    // 1.0000 becomes "1"; without a spin editor it shows "1".
                    moreWpf.TxtExchangeRate.Text = SpnExchangeRate?.Value.ToString("0.####", CultureInfo.InvariantCulture) ?? "1";
                    int baseCurr = _baseCurrencyId > 0 ? _baseCurrencyId : 1;
                    // The rate is editable only when the spin editor is visible, enabled and not
                    // read-only, and the document currency differs from the base (1 if unset).
                    bool fxEditable = SpnExchangeRate != null
                        && SpnExchangeRate.Visible
                        && SpnExchangeRate.Enabled
                        && !SpnExchangeRate.Properties.ReadOnly
                        && GetDocumentCurrencyId() != baseCurr;
                    moreWpf.SetExchangeRateEditable(fxEditable);
                    moreWpf.TxtPhone.Text = txtPhone?.Text ?? string.Empty;
                    moreWpf.TxtAddress.Text = txtAddress?.Text ?? string.Empty;
                    moreWpf.RefreshActionsLayout();
                }
                finally
                {
                    _syncingToWpf = wasSyncing;
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a DataTable, DataView or other enumerable of objects into id/name items; a null
        /// source gives an empty list, and an exception returns the items added before it.
        /// </summary>
        private static List<InvoiceGeneralLookupItem> BuildLookupItems(object source, string idCol, params string[] nameCols)
        {
            var list = new List<InvoiceGeneralLookupItem>();
            if (source == null) return list;

            try
            {
                if (source is DataTable dt)
                {
                    // The name column is the first listed name present, else column 1 when there
                    // are two or more columns, else column 0; the id column falls back to column
                    // 0. Columns (X, Y, Z) with neither found give id X and name Y.
                    string actualNameCol = nameCols.FirstOrDefault(nc => dt.Columns.Contains(nc)) ?? (dt.Columns.Count > 1 ? dt.Columns[1].ColumnName : dt.Columns[0].ColumnName);
                    string actualIdCol = dt.Columns.Contains(idCol) ? idCol : dt.Columns[0].ColumnName;

                    foreach (DataRow row in dt.Rows)
                    {
                        list.Add(new InvoiceGeneralLookupItem
                        {
                            ID = row[actualIdCol],
                            Name = row[actualNameCol]?.ToString() ?? UiStrings.EmptyValueText()
                        });
                    }
                }
                else if (source is System.Data.DataView dv)
                {
                    // Same column rules as for a DataTable, but only the rows the view exposes, in
                    // its order, are read.
                    string actualNameCol = nameCols.FirstOrDefault(nc => dv.Table.Columns.Contains(nc)) ?? (dv.Table.Columns.Count > 1 ? dv.Table.Columns[1].ColumnName : dv.Table.Columns[0].ColumnName);
                    string actualIdCol = dv.Table.Columns.Contains(idCol) ? idCol : dv.Table.Columns[0].ColumnName;

                    foreach (DataRowView row in dv)
                    {
                        list.Add(new InvoiceGeneralLookupItem
                        {
                            ID = row[actualIdCol],
                            Name = row[actualNameCol]?.ToString() ?? UiStrings.EmptyValueText()
                        });
                    }
                }
                else if (source is System.Collections.IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        if (item != null)
                        {
                            var type = item.GetType();
                            var idProp = type.GetProperty(idCol);
                            // The id comes from a property named idCol, and for any caller falls
                            // back to a property named ColPayTypeID.
                            var idVal = idProp?.GetValue(item) ?? type.GetProperty(AppConstantNames.ColPayTypeID)?.GetValue(item);
                            
                            string nameVal = UiStrings.EmptyValueText();
                            // Name properties are tried in order, and the first non-empty value
                            // wins.
                            foreach (var nc in nameCols)
                            {
                                var nameProp = type.GetProperty(nc);
                                if (nameProp != null)
                                {
                                    nameVal = nameProp.GetValue(item)?.ToString() ?? UiStrings.EmptyValueText();
                                    if (!string.IsNullOrEmpty(nameVal)) break;
                                }
                            }

                            // Objects with no id are skipped; an empty name falls back to the id's
                            // string form.
                            if (idVal != null)
                            {
                                list.Add(new InvoiceGeneralLookupItem
                                {
                                    ID = idVal,
                                    Name = !string.IsNullOrEmpty(nameVal) ? nameVal : idVal.ToString()
                                });
                            }
                        }
                    }
                }
            }
            catch { }

            // An empty table, a zero-column table (the column indexers throw and are caught) or a
            // failed conversion all still return a list, possibly empty.
            return list;
        }

        /// <summary>
        /// Installments show only for Sale or ServiceSale invoices, and only when the business type
        /// enables them or the invoice already had a stored plan.
        /// </summary>
        private void RefreshInstallmentsState()
        {
            if (_bottomWpfSurface == null)
                return;

            int invoiceType = GetInvoiceType();
            bool showInst = (invoiceType == InvoiceTypePolicy.Sale || invoiceType == InvoiceTypePolicy.ServiceSale)
                            && (MelroliaBusinessTypeService.IsInstallmentsVisible() || _installmentHadStoredPlan);
            // The WPF box is checked only when it is visible and the WinForms checkbox is checked;
            // the installments button shows only in that case.
            bool insOn = showInst && (chkInstallments?.Checked ?? false);
            if (_bottomWpfSurface.ChkInstallments != null)
            {
                _bottomWpfSurface.ChkInstallments.Visibility = showInst ? Visibility.Visible : Visibility.Collapsed;
                _bottomWpfSurface.ChkInstallments.IsChecked = insOn;
            }
            if (_bottomWpfSurface.BtnInstallments != null)
                _bottomWpfSurface.BtnInstallments.Visibility = insOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
