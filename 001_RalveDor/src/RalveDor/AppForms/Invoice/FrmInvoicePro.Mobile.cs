/*
 * Recomputes invoice line prices and totals according to the invoice type, and converts amounts
 * between the document currency and the base currency. It also resets the form after a save,
 * caches supervisor PIN confirmations, and handles closing and disposal, including last-chance
 * draft saving. Finally, it builds the right-to-left summary cards, hint panels and captions used
 * in the layout panels. Several methods share the _init flag: RecalculateLines and ResetAfterSave
 * hold it true while they write values, and OnFormClosing and TrySaveDraft check it before
 * prompting or saving. RecalculateLines always finishes by calling RecalculateInvoiceTotal, so any
 * change to line values should go through it rather than writing row cells directly.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.Warehouses;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.SQL;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// Walks every live row of Lines, rewrites its price and cost from the current invoice
        /// type, then clamps the inputs and derives Total and TotalCost. It then refreshes the
        /// grid, recomputes the invoice total and, when the details panel is open, refreshes it for
        /// the focused row.
        /// </summary>
        private void RecalculateLines()
        {
            // Until both the line table and the grid view exist there is nothing to recalculate,
            // so the call is silently ignored.
            if (Lines == null || gridView == null)
                return;

            EnsureNetAmountColumn();
            // _init stays true for the whole batch of row writes and is cleared in the finally
            // block, so an exception in one row cannot leave the form stuck in the initialising
            // state.
            _init = true;
            // BeginDataUpdate batches all the cell writes below into a single grid update, and the
            // finally block always pairs it with EndDataUpdate.
            gridView.BeginDataUpdate();
            try
            {
                int typeId = GetCurrentTypeId();
                // Sale, sale return and stock issue take their price from the customer price tier.
                // Purchase, purchase return and opening goods take it from cost. Any other type
                // enters neither branch and keeps the price already on the row.
                bool usesSalePrice = typeId == InvoiceTypePolicy.Sale || typeId == InvoiceTypePolicy.SaleReturn || typeId == InvoiceTypePolicy.StockIssue;
                bool usesCostPrice = typeId == InvoiceTypePolicy.Purchase || typeId == InvoiceTypePolicy.PurchaseReturn || typeId == InvoiceTypePolicy.OpeningGoods;

                foreach (DataRow row in Lines.Rows)
                {
                    // Fields of a row in the Deleted state cannot be read through the DataRow
                    // indexer, so such rows are skipped.
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    decimal qty = SafeConvert.ToDecimal(row[Localization2.UiStrings.QuantityField()]);
                    decimal discount = SafeConvert.ToDecimal(row[Localization2.UiStrings.DiscountField()]);
                    bool isGift = SafeConvert.ToBoolean(row[Localization2.UiStrings.GiftField()]);

                    if (usesSalePrice)
                    {
                        // If the tier price is below cost, cost wins unless the permission record
                        // allows selling below cost. For example, a price of 8 against a cost of 9
                        // becomes 9. A null permission record counts as not allowed, because null
                        // is not equal to true.
                        decimal price = GetLinePrice(row, _currentTier);
                        decimal cost = SafeConvert.ToDecimal(row[Localization2.UiStrings.CostField()]);
                        if (price < cost && _permissionRecord?.CanSellBelowCost != true)
                            price = cost;

                        row[Localization2.UiStrings.PriceField()] = price;

                        // The below-cost check above used the row's stored cost; afterwards a
                        // positive current cost replaces it, so TotalCost is based on the current
                        // cost.
                        decimal currentCost = SafeConvert.ToDecimal(row[Localization2.UiStrings.CurrentCostField()]);
                        if (currentCost > decimal.Zero)
                            row[Localization2.UiStrings.CostField()] = currentCost;
                    }
                    else if (usesCostPrice)
                    {
                        decimal cost = SafeConvert.ToDecimal(row[Localization2.UiStrings.CostField()]);
                        // A zero or negative cost falls back to the row price. For example, cost 0
                        // and price 12 give a unit cost of 12, which is then written to both Price
                        // and Cost.
                        decimal unitCost = cost > decimal.Zero ? cost : SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceField()]);
                        // Opening goods prefer a positive current cost over both the stored cost
                        // and the price.
                        if (typeId == InvoiceTypePolicy.OpeningGoods)
                        {
                            decimal currentCost = SafeConvert.ToDecimal(row[Localization2.UiStrings.CurrentCostField()]);
                            if (currentCost > decimal.Zero)
                                unitCost = currentCost;
                        }

                        row[Localization2.UiStrings.PriceField()] = unitCost;
                        row[Localization2.UiStrings.CostField()] = unitCost;
                    }

                    decimal linePrice = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceField()]);
                    // Negative quantity, price and discount are all treated as zero before the
                    // total is computed; only the local copies are clamped, not the row cells.
                    if (qty < decimal.Zero)
                        qty = decimal.Zero;
                    if (linePrice < decimal.Zero)
                        linePrice = decimal.Zero;
                    if (discount < decimal.Zero)
                        discount = decimal.Zero;

                    decimal total = decimal.Zero;
                    // A gift line keeps a total of zero, but its TotalCost is still computed
                    // below, so the cost of a gift still counts.
                    if (!isGift)
                    {
                        // Example: quantity 3, price 10 and discount 5 give 3 × 10 − 5 = 25. A
                        // discount of 40 would give −10, which is clamped to 0.
                        total = qty * linePrice - discount;
                        if (total < decimal.Zero)
                            total = decimal.Zero;
                    }

                    row[Localization2.UiStrings.TotalField()] = total;

                    decimal lineCost = SafeConvert.ToDecimal(row[Localization2.UiStrings.CostField()]);
                    // Uses the cost as rewritten above and the clamped quantity. For example, cost
                    // 4 and quantity 3 give a TotalCost of 12.
                    row[Localization2.UiStrings.TotalCostField()] = lineCost * qty;

                    // The stock-issue settings are applied after the totals, so they zero the
                    // stored price, total, discount or gift flag but leave TotalCost untouched.
                    if (typeId == InvoiceTypePolicy.StockIssue)
                    {
                        if (!StockOut_AllowPrices)
                        {
                            row[Localization2.UiStrings.PriceField()] = decimal.Zero;
                            row[Localization2.UiStrings.TotalField()] = decimal.Zero;
                        }

                        if (!StockOut_AllowDiscount)
                            row[Localization2.UiStrings.DiscountField()] = decimal.Zero;

                        if (!StockOut_AllowGift)
                            row[Localization2.UiStrings.GiftField()] = false;
                    }
                }
            }
            finally
            {
                gridView.EndDataUpdate();
                _init = false;
            }

            // RefreshData runs after EndDataUpdate and after _init is cleared, so the view shows
            // the new values before the invoice total is recomputed from them.
            gridView.RefreshData();
            RecalculateInvoiceTotal();

            if (_detailsShown)
                RefreshDetailsForFocusedRow();
        }

        /// <summary>
        /// Purchase-like types return the row's cost directly, and every other type delegates to
        /// GetPriceForTier. RecalculateLines calls this only for sale-like types, so in that path
        /// it always reaches the tier lookup.
        /// </summary>
        private decimal GetLinePrice(DataRow row, int tier)
        {
            int typeId = GetCurrentTypeId();
            if (typeId == InvoiceTypePolicy.Purchase || typeId == InvoiceTypePolicy.PurchaseReturn || typeId == InvoiceTypePolicy.OpeningGoods)
                return SafeConvert.ToDecimal(row[Localization2.UiStrings.CostField()]);

            return GetPriceForTier(row, tier);
        }

        /// <summary>
        /// Picks the price column for the tier from GetPriceTier, falling back to GetEffectiveTier
        /// when the tier is outside 1–4. If that result is also outside 1–4, the default case reads
        /// tier 1.
        /// </summary>
        private decimal GetLevelPrice(DataRow row)
        {
            int tier = GetPriceTier();
            if (tier < 1 || tier > 4)
                tier = GetEffectiveTier();

            decimal price;
            switch (tier)
            {
                case 1:
                    price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceTier1Field()]);
                    break;
                case 2:
                    price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceTier2Field()]);
                    break;
                case 3:
                    price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceTier3Field()]);
                    break;
                case 4:
                    price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceTier4Field()]);
                    break;
                default:
                    price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceTier1Field()]);
                    break;
            }

            // Falls back in order: tier price, then tier 1 price, then the row's Price field. For
            // example, a tier 3 price of 0 with a tier 1 price of 15 returns 15.
            if (price <= decimal.Zero)
                price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceTier1Field()]);

            if (price <= decimal.Zero)
                price = SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceField()]);

            return price;
        }

        /// <summary>
        /// Starts a new invoice after a save. When the settings keep the account, it carries the
        /// selected account, its display fields, previous balance and price tier over into the
        /// fresh form. Any failure is logged, the user is told, and focus returns to item entry.
        /// </summary>
        private void ResetAfterSave(bool fromSave)
        {
            try
            {
                // The setting says whether to clear the account, so keeping it is its negation.
                bool keepAccount = !global::App.AppSettings2.Default.InvClearAccountAfterSave;

                object accountId = null;
                string accountName = Localization2.UiStrings.EmptyValueText();
                string address = Localization2.UiStrings.EmptyValueText();
                string phone = Localization2.UiStrings.EmptyValueText();
                object prevBalance = null;
                int tier = 0;

                // The account fields must be captured before ResetInvoiceForNew, which clears
                // them; nothing is kept when no account is selected.
                if (keepAccount && accountLookup.EditValue != null)
                {
                    accountId = accountLookup.EditValue;
                    accountName = txtAccName.Text;
                    address = txtAddress.Text;
                    phone = txtPhone.Text;
                    prevBalance = spPrevBalance.EditValue;
                    tier = _currentTier;
                }

                ResetInvoiceForNew();

                if (keepAccount && accountId != null)
                {
                    // The captured values are restored with _init held true, and the restored tier
                    // is reapplied so the new invoice's lines use the same price tier.
                    _init = true;
                    try
                    {
                        accountLookup.EditValue = accountId;
                        txtAccName.Text = accountName;
                        txtAddress.Text = address;
                        txtPhone.Text = phone;
                        spPrevBalance.EditValue = prevBalance;
                        _currentTier = tier;
                        ReapplyTierPricesToLines(_currentTier);
                    }
                    finally
                    {
                        _init = false;
                    }

                    // Account details are reloaded asynchronously only for a positive numeric id;
                    // other values keep just the restored text fields.
                    int id = SafeConvert.ToInt(accountId);
                    if (id > 0)
                        LoadAccountDetailsAsync(id);
                }

                ApplyFocusAfterSave();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    Messages.MessageTexts.ResetAfterSaveOperation(),
                    Localization2.UiStrings.InvoiceFormSource(),
                    null,
                    Messages.MessageTexts.ResetAfterSaveHint(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error
                );
                ShowInfoMessage(Messages.MessageTexts.ResetAfterSaveFailed());
                // Focus is restored through InvokeOnUi so it is marshalled to the UI thread even
                // when the failure happened elsewhere.
                InvokeOnUi(new Action(FocusAndSelectItemInput));
            }
        }

        /// <summary>
        /// Returns 1 when the document is in the base currency or the rate is not positive, so
        /// conversions never divide by zero or by a negative rate.
        /// </summary>
        private decimal GetEffectiveRate(int currencyId, int baseCurrencyId, decimal rate)
        {
            if (currencyId != baseCurrencyId && rate > decimal.Zero)
                return rate;

            return decimal.One;
        }

        /// <summary>
        /// Divides by the rate and rounds to 6 places, away from zero. For example, 150 at a rate
        /// of 1.5 gives 100. With a rate of 0 in a foreign currency, the effective rate is 1 and
        /// the amount is returned rounded to 6 places.
        /// </summary>
        private decimal ConvertFromBase(decimal amount, int currencyId, int baseCurrencyId, decimal rate)
        {
            rate = GetEffectiveRate(currencyId, baseCurrencyId, rate);
            if (currencyId != baseCurrencyId)
                return Math.Round(amount / rate, 6, MidpointRounding.AwayFromZero);

            return amount;
        }

        /// <summary>
        /// The inverse of ConvertFromBase: multiplies by the rate, so 100 at a rate of 1.5 gives
        /// 150. The base currency returns the amount unchanged and unrounded.
        /// </summary>
        private decimal ConvertToBase(decimal amount, int currencyId, int baseCurrencyId, decimal rate)
        {
            rate = GetEffectiveRate(currencyId, baseCurrencyId, rate);
            if (currencyId != baseCurrencyId)
                return Math.Round(amount * rate, 6, MidpointRounding.AwayFromZero);

            return amount;
        }

        private decimal ConvertFromBaseCurrency(decimal amount)
        {
            int currencyId = GetDocumentCurrencyId();
            // A cached positive _baseCurrencyId is preferred; otherwise the base currency is asked
            // from _currencyUi on each call.
            int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            decimal rate = GetExchangeRateValue();
            return ConvertFromBase(amount, currencyId, baseCurrencyId, rate);
        }

        /// <summary>
        /// The confirmation is cached per confirmation type. A second request with the same type
        /// returns true without a PIN prompt, while a different type prompts again and replaces the
        /// stored type on success. A refused PIN leaves the previous confirmation in place.
        /// </summary>
        private bool RequireSupervisor(string reason, string confirmationType = "")
        {
            if (_supervisorConfirmed && _supervisorConfirmationType == confirmationType)
                return true;

            bool confirmed = FrmSupervisorPin.Require(reason, this);
            if (confirmed)
            {
                _supervisorConfirmed = true;
                _supervisorConfirmationType = confirmationType;
            }

            return confirmed;
        }

        /// <summary>
        /// Clears the cached confirmation so the next RequireSupervisor call prompts unless its
        /// type matches the reset value.
        /// </summary>
        private void ResetSupervisorConfirmation()
        {
            _supervisorConfirmed = false;
            _supervisorConfirmationType = Localization2.UiStrings.EmptyValueText();
        }

        private bool CheckPermissions(Func<PermissionRecord, bool> canDo, Func<PermissionRecord, bool> requiresSupervisor)
        {
            return global::ItemEditor.PermissionCheck.CheckAccess(_permissionRecord, canDo, requiresSupervisor);
        }

        /// <summary>
        /// Prompts to discard unsaved changes only when the user, the MDI parent or the owner is
        /// closing the form, and only for an existing invoice that is being edited, is dirty, is
        /// not being loaded and has no save in progress. If the user refuses, the close is
        /// cancelled and none of the cleanup below runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_closeDiscardConfirmed && !e.Cancel &&
                (e.CloseReason == CloseReason.UserClosing ||
                 e.CloseReason == CloseReason.MdiFormClosing ||
                 e.CloseReason == CloseReason.FormOwnerClosing))
            {
                if (!_init && !_loadingInvoice && _state.IsDirty && _isEditMode && _currentInvoiceId > 0 && !bgwSave.IsBusy)
                {
                    if (!ShowDiscardDialog(
                            Messages.MessageTexts.DiscardChangesTitle(),
                            BuildDiscardMessage() + Environment.NewLine + Messages.MessageTexts.DiscardChangesPrompt(),
                            Localization2.UiStrings.DiscardButtonText()))
                    {
                        e.Cancel = true;
                        base.OnFormClosing(e);
                        return;
                    }

                    // The flag records the confirmation so a repeated closing pass does not ask
                    // again.
                    _closeDiscardConfirmed = true;
                }
            }

            try
            {
                // The draft timer is stopped before the final draft save, then the remaining
                // background work is cancelled. Each step's exceptions are swallowed so closing
                // always reaches base.OnFormClosing.
                _draftTimer?.Stop();
                TrySaveDraft();

                try
                {
                    _draftCts?.Cancel();
                }
                catch (Exception)
                {
                }

                // CancelAsync only requests cancellation on a BackgroundWorker; the workers finish
                // on their own.
                if (bgwSave.IsBusy)
                    bgwSave.CancelAsync();

                if (bgwLoadInvoice.IsBusy)
                    bgwLoadInvoice.CancelAsync();

                if (_detailsShown)
                    HideDetailsPanel();
            }
            catch (Exception)
            {
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Saves a draft only for a dirty invoice that is not an already-saved invoice being
        /// edited, and never while the form is initialising or loading. All exceptions are
        /// swallowed so a failed draft save cannot block closing.
        /// </summary>
        private void TrySaveDraft()
        {
            try
            {
                if (_init || _loadingInvoice)
                    return;

                if (!_state.IsDirty)
                    return;

                if (_isEditMode && _currentInvoiceId > 0)
                    return;

                SaveDraft(CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes a possibly null item, ignoring any exception, so one failing dispose does not
        /// stop the rest.
        /// </summary>
        private void DisposeSafely(IDisposable item)
        {
            try
            {
                if (item != null)
                    item.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// _disposed makes repeated calls only forward to the base class. Managed resources are
        /// released only when disposing is true, each step guarded on its own so later resources
        /// are still released after a failure.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try { _draftTimer?.Stop(); } catch (Exception) { }
                    try { _draftTimer?.Dispose(); } catch (Exception) { }
                    try { _draftCts?.Cancel(); } catch (Exception) { }
                    try { _draftCts?.Dispose(); } catch (Exception) { }

                    try
                    {
                        _helpFlyout?.Dispose();
                        _helpFlyout = null;
                    }
                    catch
                    {
                    }

                    try
                    {
                        this.KeyDown -= new KeyEventHandler(this.OnHelpShortcutKeyDown);
                    }
                    catch
                    {
                    }

                    if (bgwSave != null)
                    {
                        try
                        {
                            // The worker handlers are detached before each worker is disposed, so
                            // no DoWork or completion callback reaches the form afterwards.
                            bgwSave.DoWork -= new DoWorkEventHandler(this.RunSaveWork);
                            bgwSave.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.OnSaveWorkCompleted);
                            bgwSave.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    if (bgwLoadInvoice != null)
                    {
                        try
                        {
                            bgwLoadInvoice.DoWork -= new DoWorkEventHandler(this.RunLoadInvoiceWork);
                            bgwLoadInvoice.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.LoadInvoiceCompleted);
                            bgwLoadInvoice.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    _repQty?.Dispose();
                    _repMoney?.Dispose();
                    _repDiscountPercent?.Dispose();
                    _repCheck?.Dispose();
                    _repDel?.Dispose();
                    _repSerials?.Dispose();
                    _repUnit?.Dispose();

                    // The per-key unit editors are disposed individually before the caches that
                    // hold them and the lookup tables are cleared.
                    foreach (RepositoryItemGridLookUpEdit editor in _unitEditorsByKey.Values)
                        DisposeSafely(editor);

                    _unitEditorsByKey.Clear();
                    _unitLookupTablesByKey.Clear();
                    _itemIdByItemUnitIdCache.Clear();

                    flyDetails?.Dispose();
                    flyDetailsCtrl?.Dispose();
                    flyAccount?.Dispose();
                    flyAccountCtrl?.Dispose();

                    try
                    {
                        // Detaching DataSource unbinds the grid from the line table before the
                        // base class disposes the controls.
                        if (gridControl != null)
                            gridControl.DataSource = null;
                    }
                    catch
                    {
                    }
                }

                _disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Reapplies the given tier's prices to every line; the tier is passed through as is.
        /// </summary>
        private void ApplyTier(int tier, bool force = false)
        {
            ReapplyTierPricesToLines(tier);
        }

        /// <summary>
        /// Closing the account lookup popup is best-effort; a null lookup or any exception from
        /// ClosePopup is ignored.
        /// </summary>
        private void CloseAccountPopup()
        {
            if (accountLookup == null)
                return;

            try
            {
                accountLookup.ClosePopup();
            }
            catch (Exception)
            {
            }
        }

        private static bool IsSalesLikeType(int typeId)
        {
            return InvoiceNetCalculator.IsSalesLikeInvoiceType(typeId);
        }

        /// <summary>
        /// Packs the owner, title and message into a state object, runs its AskYesNo through
        /// InvokeOnUiWithResult, and returns that answer.
        /// </summary>
        private bool ShowConfirmDialog(string message, string title = "تأكيد")
        {
            ConfirmDialogState state = new ConfirmDialogState();
            state.owner = this;
            state.title = title;
            state.msg = message;
            return InvokeOnUiWithResult(new Func<bool>(state.AskYesNo));
        }

        /// <summary>
        /// Returns true when the user chooses to discard; OnFormClosing cancels the close when this
        /// returns false.
        /// </summary>
        private bool ShowDiscardDialog(string title, string message, string discardText)
        {
            ConfirmDiscardDialog state = new ConfirmDiscardDialog();
            state.owner = this;
            state.title = title;
            state.msg = message;
            state.discardText = discardText;
            return InvokeOnUiWithResult(new Func<bool>(state.ConfirmDiscard));
        }

        /// <summary>
        /// Subtracts 46 px of margin from the host width, or from the fallback width, or from 620
        /// when neither exists, then clamps to 420–620. For example, a host width of 500 gives 454,
        /// 300 gives 420, and 800 gives 620.
        /// </summary>
        private int GetCardWidth(FlowLayoutPanel host, Control fallback)
        {
            int width = (host != null ? host.ClientSize.Width : fallback != null ? fallback.ClientSize.Width : 620) - 46;

            if (width < 420)
                width = 420;

            if (width > 620)
                width = 620;

            return width;
        }

        /// <summary>
        /// Sizes the table to the card width and centres it horizontally. For example, a host width
        /// of 800 gives a width of 620 at x = (800 − 620) / 2 = 90. Math.Max keeps x at 0 when the
        /// host is narrower than the table.
        /// </summary>
        private void CenterLayoutTable(FlowLayoutPanel host, TableLayoutPanel table, Control fallback)
        {
            if (host == null || table == null)
                return;

            int width = GetCardWidth(host, fallback);
            table.Width = width;
            table.Location = new Point(Math.Max(0, (host.ClientSize.Width - width) / 2), 0);
        }

        private void AddRowItem(TableLayoutPanel table, FlowLayoutPanel host, Control fallback, Control item)
        {
            if (table == null || item == null)
                return;

            // RowCount++ returns the old count, which becomes the new row's zero-based index, and
            // adds one AutoSize row style for it.
            int rowIndex = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            item.Width = GetCardWidth(host, fallback);
            item.Margin = new Padding(0, 0, 0, 10);
            table.Controls.Add(item, 0, rowIndex);
        }

        /// <summary>
        /// Builds a fixed 514 px card with a bold title, a wrapped description and an optional
        /// badge on the left. Its height comes from the measured text: for example, a title height
        /// of 20 with no description gives max(70, 12 + 20 + 8 + 20 + 12) = 72.
        /// </summary>
        private Control CreateSummaryCard(string title, string description, string badge = null)
        {
            int cardWidth = 514;
            bool hasBadge = !string.IsNullOrWhiteSpace(badge);
            // A badge reserves 110 px on the left, so the title is shifted right and narrowed by
            // that amount.
            int badgeWidth = hasBadge ? 110 : 0;

            // The title measuring width is 514 − 48, minus 110 with a badge, giving 356 px when a
            // badge is present.
            int titleHeight = MeasureTextHeight(title, new Font(Localization2.UiStrings.DefaultFontFamily(), 11f, FontStyle.Bold), cardWidth - 48 - badgeWidth);
            // An empty description measures as 0, but at least 20 px is still reserved for the
            // description label.
            int descriptionHeight = string.IsNullOrWhiteSpace(description)
                ? 0
                : MeasureTextHeight(description, new Font(Localization2.UiStrings.DefaultFontFamily(), 8.75f), cardWidth - 58) + 8;

            PanelControl card = new PanelControl
            {
                Width = cardWidth,
                Height = Math.Max(70, 12 + titleHeight + 8 + Math.Max(20, descriptionHeight) + 12),
                BorderStyle = BorderStyles.NoBorder
            };
            card.Appearance.BackColor = Color.FromArgb(246, 249, 255);
            card.Padding = new Padding(14, 12, 14, 12);
            card.Margin = new Padding(0, 0, 0, 8);
            card.Appearance.Options.UseBackColor = true;

            LabelControl titleLabel = new LabelControl
            {
                Text = string.IsNullOrWhiteSpace(title) ? Messages.MessageTexts.UntitledCardTitle() : title,
                AutoSizeMode = LabelAutoSizeMode.None,
                Location = new Point(14 + badgeWidth, 12),
                Size = new Size(cardWidth - 28 - badgeWidth, titleHeight),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                RightToLeft = RightToLeft.Yes
            };
            titleLabel.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 11f, FontStyle.Bold);
            titleLabel.Appearance.ForeColor = Color.FromArgb(33, 63, 110);
            titleLabel.Appearance.Options.UseFont = true;
            titleLabel.Appearance.Options.UseForeColor = true;
            titleLabel.Appearance.Options.UseTextOptions = true;
            titleLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            titleLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            LabelControl descriptionLabel = new LabelControl
            {
                Text = description ?? string.Empty,
                AutoSizeMode = LabelAutoSizeMode.None,
                Location = new Point(14, 12 + titleHeight + 8),
                Size = new Size(cardWidth - 28, Math.Max(20, descriptionHeight)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                RightToLeft = RightToLeft.Yes
            };
            descriptionLabel.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.75f, FontStyle.Regular);
            descriptionLabel.Appearance.ForeColor = Color.FromArgb(96, 106, 123);
            descriptionLabel.Appearance.Options.UseFont = true;
            descriptionLabel.Appearance.Options.UseForeColor = true;
            descriptionLabel.Appearance.Options.UseTextOptions = true;
            descriptionLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            descriptionLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            if (hasBadge)
            {
                LabelControl badgeLabel = new LabelControl
                {
                    Text = badge,
                    AutoSizeMode = LabelAutoSizeMode.Default,
                    Padding = new Padding(10, 4, 10, 4),
                    Location = new Point(14, 12),
                    RightToLeft = RightToLeft.Yes
                };
                badgeLabel.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.25f, FontStyle.Bold);
                badgeLabel.Appearance.ForeColor = Color.FromArgb(39, 76, 145);
                badgeLabel.Appearance.BackColor = Color.FromArgb(231, 240, 255);
                badgeLabel.Appearance.Options.UseFont = true;
                badgeLabel.Appearance.Options.UseForeColor = true;
                badgeLabel.Appearance.Options.UseBackColor = true;
                card.Controls.Add(badgeLabel);
            }

            // The description and title labels are added after the badge, so WinForms z-order
            // places them in front of it.
            card.Controls.Add(descriptionLabel);
            card.Controls.Add(titleLabel);
            return card;
        }

        /// <summary>
        /// Empty text returns a 1 px high borderless panel instead of null, so callers can always
        /// add the result to a layout.
        /// </summary>
        private Control CreateHintPanel(string title, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new PanelControl
                {
                    Width = 514,
                    Height = 1,
                    BorderStyle = BorderStyles.NoBorder
                };
            }

            int panelWidth = 514;
            int headerHeight = 26;
            // Text is measured 68 px narrower than the panel, which allows for the label's 12 px
            // side padding and extra margin.
            int textHeight = MeasureTextHeight(text, new Font(Localization2.UiStrings.DefaultFontFamily(), 8.9f, FontStyle.Regular), panelWidth - 68);

            PanelControl panel = new PanelControl
            {
                Width = panelWidth,
                Height = Math.Max(72, headerHeight + textHeight + 32),
                BorderStyle = BorderStyles.NoBorder
            };
            panel.Appearance.BackColor = Color.White;
            panel.Padding = new Padding(0);
            panel.Margin = new Padding(0, 0, 0, 10);
            panel.Appearance.Options.UseBackColor = true;

            LabelControl headerLabel = new LabelControl
            {
                Text = title,
                AutoSizeMode = LabelAutoSizeMode.None,
                Location = new Point(0, 0),
                Size = new Size(panelWidth, headerHeight),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                RightToLeft = RightToLeft.Yes
            };
            headerLabel.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.25f, FontStyle.Bold);
            headerLabel.Appearance.ForeColor = Color.FromArgb(38, 54, 86);
            headerLabel.Appearance.Options.UseFont = true;
            headerLabel.Appearance.Options.UseForeColor = true;
            headerLabel.Appearance.Options.UseTextOptions = true;
            headerLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            LabelControl textLabel = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.None,
                Location = new Point(0, headerHeight),
                Size = new Size(panelWidth, textHeight + 24),
                Padding = new Padding(12, 10, 12, 10),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                RightToLeft = RightToLeft.Yes
            };
            textLabel.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.9f, FontStyle.Regular);
            textLabel.Appearance.ForeColor = Color.FromArgb(78, 89, 106);
            textLabel.Appearance.BackColor = Color.FromArgb(249, 250, 252);
            textLabel.Appearance.BorderColor = Color.FromArgb(226, 231, 240);
            textLabel.Appearance.Options.UseFont = true;
            textLabel.Appearance.Options.UseForeColor = true;
            textLabel.Appearance.Options.UseBackColor = true;
            textLabel.Appearance.Options.UseBorderColor = true;
            textLabel.Appearance.Options.UseTextOptions = true;
            textLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            textLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            panel.Controls.Add(textLabel);
            panel.Controls.Add(headerLabel);
            return panel;
        }

        /// <summary>
        /// Creates a top-docked caption that wraps text and grows vertically; with no colour given
        /// it uses the same grey as the hint panel text.
        /// </summary>
        private LabelControl CreateCaption(string text, Color? color = null, FontStyle style = FontStyle.Regular)
        {
            LabelControl caption = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Dock = DockStyle.Top,
                Padding = new Padding(12, 4, 12, 4),
                Margin = new Padding(0, 0, 0, 3),
                RightToLeft = RightToLeft.Yes
            };
            caption.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.9f, style);
            caption.Appearance.ForeColor = color ?? Color.FromArgb(78, 89, 106);
            caption.Appearance.Options.UseFont = true;
            caption.Appearance.Options.UseForeColor = true;
            caption.Appearance.Options.UseTextOptions = true;
            caption.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            caption.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            return caption;
        }

        /// <summary>
        /// Each tuple becomes a summary card without a badge, flowing right to left in a fixed 560
        /// × 82 container. A null array adds no cards.
        /// </summary>
        private Control CreateInfoCards(params Tuple<string, string>[] cards)
        {
            PanelControl container = new PanelControl
            {
                Width = 560,
                Height = 82,
                BorderStyle = BorderStyles.NoBorder
            };
            container.Appearance.BackColor = Color.White;
            container.Margin = new Padding(0, 0, 0, 10);
            container.Padding = new Padding(0);
            container.Appearance.Options.UseBackColor = true;

            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0),
                RightToLeft = RightToLeft.Yes
            };

            foreach (Tuple<string, string> card in cards ?? Array.Empty<Tuple<string, string>>())
                flow.Controls.Add(CreateSummaryCard(card.Item1, card.Item2));

            container.Controls.Add(flow);
            return container;
        }
    }
}
