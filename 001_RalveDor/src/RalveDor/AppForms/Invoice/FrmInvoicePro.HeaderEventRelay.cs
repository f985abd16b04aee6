/*
 * Relays events from the WPF header, bottom bar and "more" flyout of the invoice form to the
 * owning FrmInvoicePro, and mirrors values between those WPF controls and the form's
 * WinForms/DevExpress editors. HeaderEventRelay holds the owner and the flyout surface. Most of
 * its handlers forward to an owner method, while the sync handlers copy one control's value into
 * its counterpart. Two owner flags, _syncingToWpf and _syncingFromWpf, stop the two directions
 * from echoing each other. Handlers that read WPF quit while the owner is pushing values to WPF,
 * and they raise _syncingFromWpf while writing back, so handlers that push to WPF skip that
 * change. DelegateCache supplies small predicates, key projections, label formatters and lazily
 * built print-preference delegates, and DisplaySettingsHandler detaches a stored handler from the
 * system display-settings event.
 */
using App;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Single shared instance; the cached print-preference delegates below are bound to it.
            /// </summary>
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Each field starts null and is filled the first time its print handler runs, via the
            /// `??` / assignment pattern, so each delegate is allocated once and then reused by
            /// every later check or uncheck.
            /// </summary>
            internal static Action<AppSettings2> SetPrintCheckedAction, ClearPrintCheckedAction, ApplyPrintCheckedAction, ApplyPrintUncheckedAction;

            /// <summary>
            /// Reads the record's below-cost supervisor flag unchanged.
            /// </summary>
            internal bool NeedsSupervisorBelowCost(PermissionRecord record)
            {
                return record.RequireSupervisorBelowCost;
            }

            /// <summary>
            /// Throws NullReferenceException for a null string, since it reads Length directly.
            /// </summary>
            internal int TextLength(string text)
            {
                return text.Length;
            }

            internal bool CanApproveRecord(PermissionRecord record)
            {
                return record.CanApprove;
            }

            internal bool NeedsSupervisorEdit(PermissionRecord record)
            {
                return record.RequireSupervisorEdit;
            }

            /// <summary>
            /// True only for values above zero; 0 and negatives give false.
            /// </summary>
            internal bool IsPositive2(int value)
            {
                return value > 0;
            }

            /// <summary>
            /// Same above-zero test as IsPositive2, under another name.
            /// </summary>
            internal bool IsPositiveValue(int value)
            {
                return value > 0;
            }

            /// <summary>
            /// Another above-zero test; for example, 1 gives true and 0 gives false.
            /// </summary>
            internal bool IsPositiveNumber(int value)
            {
                return value > 0;
            }

            /// <summary>
            /// Builds a (unit, store) key from a line, e.g. ItemUnitID 12 and StoreID 3 give (12,
            /// 3), which can be used for grouping lines by unit and store.
            /// </summary>
            internal (int, int) UnitStoreKeyOf(InvoiceLine line)
            {
                return (line.ItemUnitID, line.StoreID);
            }

            /// <summary>
            /// Returns a new tuple with the same two parts as the input.
            /// </summary>
            internal (int, int) CopyUnitStoreKey((int, int) key)
            {
                return (key.Item1, key.Item2);
            }

            internal int ItemUnitIdOf(InvoiceLine line)
            {
                return line.ItemUnitID;
            }

            /// <summary>
            /// Takes the unit part of a (unit, store) key.
            /// </summary>
            internal int FirstOfKey((int, int) key)
            {
                return key.Item1;
            }

            internal bool IsPositiveQuantity(int value)
            {
                return value > 0;
            }

            /// <summary>
            /// Both parts must be above zero: (12, 3) passes, while (12, 0) or (0, 3) fails.
            /// </summary>
            internal bool HasUnitAndStore((int, int) key)
            {
                return key.Item1 > 0 && key.Item2 > 0;
            }

            /// <summary>
            /// The RowState test comes first so the &amp;&amp; short-circuits; reading a field of a
            /// Deleted DataRow throws in ADO.NET. For a live row, the unit id is read through
            /// SafeConvert.ToInt and must be above zero.
            /// </summary>
            internal bool IsActiveRowPositive(DataRow row)
            {
                return row.RowState != DataRowState.Deleted && SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()]) > 0;
            }

            /// <summary>
            /// True only when the picked return line carries a strictly positive discount share;
            /// zero or negative counts as none.
            /// </summary>
            internal bool HasLineDiscountShare(ReturnOriginPickedLine line)
            {
                return line.LineDiscountShareBC > decimal.Zero;
            }

            /// <summary>
            /// True only when the picked return line carries a strictly positive tax share.
            /// </summary>
            internal bool HasLineTaxShare(ReturnOriginPickedLine line)
            {
                return line.LineTaxShareBC > decimal.Zero;
            }

            /// <summary>
            /// Target of SetPrintCheckedAction; turns the saved print preference on.
            /// </summary>
            internal void SetPrintChecked(AppSettings2 settings)
            {
                settings.InvPrintChecked = true;
            }

            /// <summary>
            /// Target of ClearPrintCheckedAction; turns the saved print preference off.
            /// </summary>
            internal void ClearPrintChecked(AppSettings2 settings)
            {
                settings.InvPrintChecked = false;
            }

            /// <summary>
            /// Target of ApplyPrintCheckedAction; same effect as SetPrintChecked, but used by the
            /// print handler that always updates chkPrint.
            /// </summary>
            internal void ApplyPrintChecked(AppSettings2 settings)
            {
                settings.InvPrintChecked = true;
            }

            /// <summary>
            /// Target of ApplyPrintUncheckedAction; turns the saved print preference off.
            /// </summary>
            internal void ApplyPrintUnchecked(AppSettings2 settings)
            {
                settings.InvPrintChecked = false;
            }

            /// <summary>
            /// Keeps only rows that still belong to a table and are not marked for deletion; Added,
            /// Modified and Unchanged rows pass.
            /// </summary>
            internal bool IsRowNotDetached(DataRow row)
            {
                return row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached;
            }

            /// <summary>
            /// The ID goes through SafeConvert.ToInt, so any value that converts to 1 matches.
            /// </summary>
            internal bool IsIdOne(InvoiceGeneralLookupItem item)
            {
                return SafeConvert.ToInt(item.ID) == 1;
            }

            internal bool CanChangePriceRecord(PermissionRecord record)
            {
                return record.CanChangePrice;
            }

            internal bool NeedsPriceChangeSupervisor(PermissionRecord record)
            {
                return record.RequireSupervisorChangePrice;
            }

            internal bool HasPriceChangeRight(PermissionRecord record)
            {
                return record.CanChangePrice;
            }

            internal bool RequiresPriceSupervisor(PermissionRecord record)
            {
                return record.RequireSupervisorChangePrice;
            }

            /// <summary>
            /// Fills the BiP format template with three arguments in this order: unit name, unit
            /// factor, then availability in the current store.
            /// </summary>
            internal string FormatUnitLabel(ItemUnit unit)
            {
                return string.Format(Messages.MessageTexts.BiP(), unit.UnitName, unit.UnitFactor, unit.AvailableInCurrentStore);
            }

            /// <summary>
            /// Joins store name, the KC separator text and the store's FormattedByUnits text, in
            /// that order.
            /// </summary>
            internal string FormatStoreLabel(StoreBalance store)
            {
                return store.StoreName + Localization2.UiStrings.KC() + store.FormattedByUnits;
            }
        }

        /// <summary>
        /// Holds a delegate to remove from the system display-settings event once that event fires.
        /// </summary>
        private sealed class DisplaySettingsHandler
        {
            /// <summary>
            /// Set by the creator before subscribing; OnDisplaySettingsChanged removes exactly this
            /// delegate from the event.
            /// </summary>
            public EventHandler displayChanged;

            /// <summary>
            /// When the event is raised, removes displayChanged from the static
            /// SystemEvents.DisplaySettingsChanged. If displayChanged is the delegate that was
            /// subscribed, it therefore fires at most once. Any exception from the removal is
            /// swallowed.
            /// </summary>
            internal void OnDisplaySettingsChanged(object sender, EventArgs e)
            {
                try
                {
                    Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= displayChanged;
                }
                catch
                {
                }
            }
        }

        private sealed partial class HeaderEventRelay
        {
            /// <summary>
            /// The form whose state every handler reads and writes; it must be set before any
            /// handler runs.
            /// </summary>
            public FrmInvoicePro owner;
            /// <summary>
            /// Flyout surface read by the cost-center, price-tier, currency, phone and address
            /// handlers; it must be set before those are wired.
            /// </summary>
            public InvoiceProMoreFlyoutWpfSurface more;
            /// <summary>
            /// Lazily cached delegate to ReadItemBarcodeText, created on the first Enter in the
            /// barcode box and reused afterwards.
            /// </summary>
            public Func<string> barcodeTextGetter;

            internal void RunSmartShiftAction()
            {
                owner.RunSmartShiftAction();
            }

            /// <summary>
            /// Same call as RunSmartShiftAction; it is a separate member so it can be wired to a
            /// different trigger.
            /// </summary>
            internal void RunSmartShiftActionOnChange()
            {
                owner.RunSmartShiftAction();
            }

            internal void RefreshMoreFlyoutState()
            {
                owner.RefreshMoreFlyoutState();
            }

            internal void SyncExchangeRateToWpf()
            {
                owner.SyncExchangeRateToWpf();
            }

            /// <summary>
            /// The Ctrl-held state is captured into _printForceAsk before SaveAsync starts, so the
            /// save reads the key state from the moment of the click rather than a later one.
            /// </summary>
            internal void SaveAndPrint()
            {
                owner._printForceAsk = MelroliaDocumentPrintSettings.IsControlHeld();
                owner.SaveAsync(true, false);
            }

            /// <summary>
            /// Behaviour depends on the invoice type. Purchase invoices get a two-item context
            /// menu; Sale and ServiceSale open the sale-mode dialog; any other type does nothing.
            /// When the fiscal year is closed, nothing opens.
            /// </summary>
            internal void ShowSaleModeMenu()
            {
                try
                {
                    if (owner._isFiscalYearClosed)
                    {
                        return;
                    }

                    // The type id is read once and compared against InvoiceTypePolicy constants
                    // below.
                    int typeId = owner.GetCurrentTypeId();
                    if (typeId == InvoiceTypePolicy.Purchase)
                    {
                        // Right-to-left WPF menu using the form's UI font at 13 points.
                        System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu
                        {
                            FlowDirection = System.Windows.FlowDirection.RightToLeft,
                            FontFamily = FormKit.UiFont(),
                            FontSize = 13d
                        };
                        // Treats a missing order context as Normal, so Normal is marked current
                        // for a new invoice.
                        InvoiceSaleMode currentMode = owner._orderContext?.SaleMode ?? InvoiceSaleMode.Normal;
                        // Two fixed options, Normal and PurchaseOrder. The current one gets the
                        // hHc prefix and bold weight; the other gets the gyj prefix and normal
                        // weight.
                        foreach ((InvoiceSaleMode Mode, string Label) option in new (InvoiceSaleMode, string)[]
                        {
                            (InvoiceSaleMode.Normal, Messages.MessageTexts.Bip()),
                            (InvoiceSaleMode.PurchaseOrder, Localization2.UiStrings.lu())
                        })
                        {
                            // A new handler object per item holds that item's mode, so each click
                            // commits its own option rather than whatever value the loop left
                            // behind.
                            SaleModeMenuHandler handler = new SaleModeMenuHandler();
                            handler.relay = this;
                            System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem
                            {
                                Header = string.Concat(currentMode == option.Mode ? Localization2.UiStrings.hHc() : Localization2.UiStrings.gyj(), option.Label),
                                FontWeight = currentMode == option.Mode ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal
                            };
                            handler.chosen = option.Mode;
                            item.Click += handler.CommitSalesMode;
                            menu.Items.Add(item);
                        }

                        // Anchors the menu under the header's type button and opens it at once;
                        // the chosen mode is applied later by SaleModeMenuHandler.CommitSalesMode.
                        menu.PlacementTarget = owner._headerWpfSurface.BtnType;
                        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                        menu.IsOpen = true;
                        return;
                    }

                    // ServiceSale shares this path; IsServiceInvoiceType is passed to the dialog
                    // to tell the two apart.
                    if (typeId == InvoiceTypePolicy.Sale || typeId == InvoiceTypePolicy.ServiceSale)
                    {
                        // Remembered before the dialog so ApplySaleModeDialogResult can compare
                        // the new mode against it.
                        InvoiceSaleMode previousMode = owner._orderContext?.SaleMode ?? InvoiceSaleMode.Normal;
                        // The dialog works on the object returned by CloneOrderContext, or on a
                        // fresh context when that returns null. The owner's _orderContext is
                        // passed to ApplySaleModeDialogResult separately.
                        InvoiceOrderContextData context = FrmInvoicePro.CloneOrderContext(owner._orderContext) ?? new InvoiceOrderContextData();
                        context.SaleMode = previousMode;
                        // Customer name, phone and address are prefilled from the form's text
                        // boxes only when the context has no value of its own. Text is trimmed, so
                        // "  Ali  " becomes "Ali", and a blank box leaves the field untouched.
                        if (string.IsNullOrWhiteSpace(context.CustomerName) && !string.IsNullOrWhiteSpace(owner.txtAccName?.Text))
                        {
                            context.CustomerName = owner.txtAccName.Text.Trim();
                        }

                        if (string.IsNullOrWhiteSpace(context.Phone) && !string.IsNullOrWhiteSpace(owner.txtPhone?.Text))
                        {
                            context.Phone = owner.txtPhone.Text.Trim();
                        }

                        if (string.IsNullOrWhiteSpace(context.Address) && !string.IsNullOrWhiteSpace(owner.txtAddress?.Text))
                        {
                            context.Address = owner.txtAddress.Text.Trim();
                        }

                        // Ask returns null when the dialog yields no result; in that case, and
                        // when the apply step returns false, nothing below runs.
                        InvoiceSaleModeDialogResult dialogResult = InvoiceSaleModeWindow.Ask(owner, context, owner.IsServiceInvoiceType());
                        if (dialogResult != null && owner.ApplySaleModeDialogResult(dialogResult, owner._orderContext, previousMode))
                        {
                            // Records the committed mode as its integer enum value, falling back
                            // to Normal when the context is null. The refresh calls that follow
                            // redraw panels, the account lookup, the flyout, the dirty state and
                            // the type button.
                            owner._lastCommittedSalesTypeId = (int)(owner._orderContext?.SaleMode ?? InvoiceSaleMode.Normal);
                            owner.RefreshPanels();
                            owner.SyncAccountLookupToWpf();
                            owner.RefreshMoreFlyoutState();
                            owner.MarkDirty();
                            owner.UpdateTypeButton();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any failure, the error is logged and the classic LkpSlaesType lookup
                    // popup is opened instead, so a mode can still be chosen.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.BiQ(), Localization2.UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
                    owner.LkpSlaesType?.ShowPopup();
                }
            }

            /// <summary>
            /// Builds a four-entry menu of price tiers 1 to 4 under the price-tier button; each
            /// entry stores its id in its own PriceTierMenuHandler.
            /// </summary>
            internal void ShowPriceTierMenu()
            {
                try
                {
                    System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu
                    {
                        FlowDirection = System.Windows.FlowDirection.RightToLeft,
                        FontFamily = FormKit.UiFont(),
                        FontSize = 13d
                    };
                    // Uses tier 1 when the lookup or its value is null. For example, an EditValue
                    // of 3 marks the third entry bold with the hHc prefix.
                    int currentTier = SafeConvert.ToInt(owner.LkpDefaultPriceType?.EditValue ?? (object)1);
                    foreach ((int Id, string Label) option in new (int, string)[]
                    {
                        (1, Localization2.UiStrings.FTK()),
                        (2, Localization2.UiStrings.FTk()),
                        (3, Messages.MessageTexts.PU()),
                        (4, Localization2.UiStrings.fic())
                    })
                    {
                        // The handler keeps a back-reference to this relay together with its own
                        // tier id, which it uses when clicked in ApplyDefaultPriceType.
                        PriceTierMenuHandler handler = new PriceTierMenuHandler();
                        handler.syncHandlers = this;
                        System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem
                        {
                            Header = (option.Id == currentTier ? Localization2.UiStrings.hHc() : Localization2.UiStrings.gyj()) + option.Label,
                            FontWeight = option.Id == currentTier ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal
                        };
                        handler.selectedId = option.Id;
                        item.Click += handler.ApplyDefaultPriceType;
                        menu.Items.Add(item);
                    }

                    menu.PlacementTarget = owner._headerWpfSurface.BtnPriceTier;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    menu.IsOpen = true;
                }
                catch (Exception ex)
                {
                    // On failure, the error is logged and the classic price-type lookup popup is
                    // opened as a fallback.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.Biq(), Localization2.UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
                    owner.LkpDefaultPriceType?.ShowPopup();
                }
            }

            internal void UpdatePriceTierButton(object sender, EventArgs e)
            {
                owner.UpdatePriceTierButton();
            }

            /// <summary>
            /// Copies the WPF account choice into the WinForms lookup. The id from the WPF
            /// AccountLookup control wins when it is above zero; otherwise the item selected in
            /// CboAccount is used. When neither yields an account, nothing changes.
            /// </summary>
            internal void PullAccountFromWpf(object sender, EventArgs e)
            {
                // Skips changes caused by the owner pushing values into WPF, which would otherwise
                // bounce straight back.
                if (owner._syncingToWpf)
                {
                    return;
                }

                // Raised while writing so that owner handlers reacting to accountLookup, such as
                // SyncAccountLookupToWpf, skip pushing the same value back to WPF.
                owner._syncingFromWpf = true;
                try
                {
                    int accountId = owner._headerWpfSurface.AccountLookup?.SelectedAccountId ?? 0;
                    string accountName = owner._headerWpfSurface.AccountLookup?.SelectedAccountName;
                    if (accountId > 0)
                    {
                        owner.accountLookup.EditValue = accountId;
                        // A blank name keeps whatever name text is already shown; only a non-blank
                        // name overwrites both name boxes.
                        if (!string.IsNullOrWhiteSpace(accountName))
                        {
                            owner.txtAccName.Text = accountName;
                            owner._headerWpfSurface.TxtAccountName.Text = accountName;
                        }
                    }
                    else
                    {
                        InvoiceAccountLookupItem item = owner._headerWpfSurface.CboAccount?.SelectedItem as InvoiceAccountLookupItem;
                        if (item != null)
                        {
                            owner.accountLookup.EditValue = item.AccountID;
                            if (!string.IsNullOrWhiteSpace(item.AccountName))
                            {
                                owner.txtAccName.Text = item.AccountName;
                                owner._headerWpfSurface.TxtAccountName.Text = item.AccountName;
                            }
                        }
                    }
                }
                finally
                {
                    // Reset in finally so a throw during the copy cannot leave later WPF-to-form
                    // syncs suppressed.
                    owner._syncingFromWpf = false;
                }
            }

            internal void QuickAddAccount(string text)
            {
                owner.QuickAddAccount(text);
            }

            /// <summary>
            /// Quick-adds an account with an empty string as the starting text.
            /// </summary>
            internal void QuickAddAccountWithoutName()
            {
                owner.QuickAddAccount(string.Empty);
            }

            /// <summary>
            /// Opens the account picker preselected on the current account, applies the choice to
            /// every account field, then resyncs WPF.
            /// </summary>
            internal void PickAccount()
            {
                try
                {
                    // Prefers the account table already loaded on xAccount, and falls back to the
                    // lookup cache service when that is null.
                    DataTable accounts = owner.xAccount.Dt_Get_LkpAcc ?? MelroliaLookupCacheService.GetInvoiceAccounts(false);
                    int currentAccountId = SafeConvert.ToInt(owner.accountLookup.EditValue);
                    // An id of zero or less means no account is chosen yet, so the picker opens
                    // without a preselection.
                    int? selectedId = currentAccountId <= 0 ? (int?)null : currentAccountId;
                    InvoiceAccountPickerResult result = FrmInvoiceAccountPickerPopup.Pick(owner, accounts, Localization2.UiStrings.eJb(), Messages.MessageTexts.Oh(), selectedId, owner.GetCurrentTypeId());
                    // Only a result with a positive AccountID is applied; a cancelled or empty
                    // pick leaves the current account as it is.
                    if (result != null && result.AccountID > 0)
                    {
                        owner.accountLookup.EditValue = result.AccountID;
                        if (owner._headerWpfSurface.AccountLookup != null)
                        {
                            owner._headerWpfSurface.AccountLookup.SetSelectedById(result.AccountID);
                        }

                        // Null values from the picker become empty text, so a picked account
                        // without a phone clears any phone typed earlier.
                        owner.txtAccName.Text = result.AccountName ?? string.Empty;
                        owner.txtPhone.Text = result.Phone ?? string.Empty;
                        owner.txtAddress.Text = result.Address ?? string.Empty;
                        owner.SyncAccountLookupToWpf();
                    }
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.BiR(), Localization2.UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
                }
            }

            internal void OpenItemPicker()
            {
                owner.OpenItemPicker(true);
            }

            internal void QuickAddItemFromInput()
            {
                owner.QuickAddItemFromInput();
            }

            internal void InsertInvoiceRow()
            {
                owner.InsertEditableInlineInvoiceRow();
            }

            /// <summary>
            /// Mirrors the WPF account-name box into txtAccName, guarded by the sync flags in the
            /// same way as PullAccountFromWpf.
            /// </summary>
            internal void SyncAccountNameFromWpf(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner._syncingFromWpf = true;
                try
                {
                    owner.txtAccName.Text = owner._headerWpfSurface.TxtAccountName.Text;
                }
                finally
                {
                    owner._syncingFromWpf = false;
                }
            }

            internal void SyncPaymentTypeFromWpf(object sender, EventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner._syncingFromWpf = true;
                try
                {
                    // Applies the selection only when it is a lookup item with a non-null ID, so
                    // clearing the combo leaves LkpPayType unchanged.
                    InvoiceGeneralLookupItem item = owner._headerWpfSurface.CboPaymentType.SelectedItem as InvoiceGeneralLookupItem;
                    if (item != null && item.ID != null)
                    {
                        owner.LkpPayType.EditValue = item.ID;
                    }
                }
                finally
                {
                    owner._syncingFromWpf = false;
                }
            }

            internal void SyncStoreFromWpf(object sender, EventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner._syncingFromWpf = true;
                try
                {
                    // Applies the selection only when it is a lookup item with a non-null ID; an
                    // empty selection leaves LkpStore as it is.
                    InvoiceGeneralLookupItem item = owner._headerWpfSurface.CboStore.SelectedItem as InvoiceGeneralLookupItem;
                    if (item != null && item.ID != null)
                    {
                        owner.LkpStore.EditValue = item.ID;
                    }
                }
                finally
                {
                    owner._syncingFromWpf = false;
                }
            }

            internal void SyncDateFromWpf(object sender, EventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner._syncingFromWpf = true;
                try
                {
                    // A cleared WPF date picker leaves deDate unchanged, since only a selected
                    // date is copied.
                    if (owner._headerWpfSurface.DpDate.SelectedDate.HasValue)
                    {
                        owner.deDate.DateTime = owner._headerWpfSurface.DpDate.SelectedDate.Value;
                    }
                }
                finally
                {
                    owner._syncingFromWpf = false;
                }
            }

            /// <summary>
            /// Copies each edit of the WPF barcode box into txtItem, so owner code reading txtItem
            /// sees the live text.
            /// </summary>
            internal void SyncItemBarcodeFromWpf(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner._syncingFromWpf = true;
                try
                {
                    owner.txtItem.Text = owner._headerWpfSurface.TxtItemBarcode.Text;
                }
                finally
                {
                    owner._syncingFromWpf = false;
                }
            }

            /// <summary>
            /// Routes keys from the WPF barcode box. While the item picker is visible, arrow keys,
            /// page keys and Escape drive the picker. Enter commits the input, and F2 closes the
            /// picker and refocuses the input. Other keys, and navigation keys with no visible
            /// picker, pass through unhandled.
            /// </summary>
            internal void HandleItemBarcodeKey(object sender, System.Windows.Input.KeyEventArgs e)
            {
                FrmItemPicker itemPicker = owner.GetLiveItemPicker();
                if (itemPicker != null && itemPicker.Visible)
                {
                    if (e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Up)
                    {
                        // Down moves the highlight by +1 and Up by -1, with the second argument
                        // false.
                        itemPicker.MoveExternalHighlight(e.Key == System.Windows.Input.Key.Down ? 1 : -1, false);
                        e.Handled = true;
                        return;
                    }

                    if (e.Key == System.Windows.Input.Key.Next || e.Key == System.Windows.Input.Key.Prior)
                    {
                        // Page Down (Key.Next) moves by +1 and Page Up (Key.Prior) by -1, with the
                        // second argument true.
                        itemPicker.MoveExternalHighlight(e.Key == System.Windows.Input.Key.Next ? 1 : -1, true);
                        e.Handled = true;
                        return;
                    }

                    if (e.Key == System.Windows.Input.Key.Escape)
                    {
                        owner.CloseItemPicker();
                        e.Handled = true;
                        return;
                    }
                }

                // Enter is marked handled so the WPF box does not process it further.
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    e.Handled = true;
                    // The live-search timer is stopped first, so a pending search cannot fire
                    // after the input has been committed.
                    owner._liveItemTimer?.Stop();
                    // The trimmed copy is used for the scanner-burst test, while txtItem receives
                    // the untrimmed text.
                    string text = (owner._headerWpfSurface.TxtItemBarcode.Text ?? string.Empty).Trim();
                    owner.txtItem.Text = owner._headerWpfSurface.TxtItemBarcode.Text;
                    if (itemPicker != null && itemPicker.Visible)
                    {
                        // Typed input lets the picker confirm its highlighted item and stops here.
                        // Input that IsScannerBurst flags, or a picker that declines to confirm,
                        // closes the picker and falls through to ProcessItemInput.
                        if (!owner.IsScannerBurst(text) && itemPicker.ConfirmExternal())
                        {
                            return;
                        }

                        owner.CloseItemPicker();
                    }

                    owner.ProcessItemInput();
                    // Runs ReadItemBarcodeText on the UI thread after processing, so whatever
                    // ProcessItemInput left in txtItem, for example cleared text, is shown again
                    // in the WPF box.
                    owner.InvokeOnUiWithResult<string>(barcodeTextGetter ?? (barcodeTextGetter = ReadItemBarcodeText));
                    return;
                }

                if (e.Key == System.Windows.Input.Key.F2)
                {
                    e.Handled = true;
                    owner.CloseItemPicker();
                    owner.FocusWpfItemInput(true);
                }
            }

            /// <summary>
            /// Writes txtItem's text into the WPF barcode box and returns that text.
            /// </summary>
            internal string ReadItemBarcodeText()
            {
                return owner._headerWpfSurface.TxtItemBarcode.Text = owner.txtItem.Text;
            }

            /// <summary>
            /// Passes Keys.None together with the step to the owner's row adjuster.
            /// </summary>
            internal void AdjustSelectedRows(int step)
            {
                owner.AdjustSelectedRows(Keys.None, step);
            }

            /// <summary>
            /// Drives the live item picker from typed text. Text that is blank or shorter than 3
            /// characters closes any live picker: "ab" closes it, while "abc" searches.
            /// </summary>
            internal void SearchItemPicker(string text)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(text) || text.Length < 3)
                    {
                        if (owner.GetLiveItemPicker() != null)
                        {
                            owner.CloseItemPicker();
                        }

                        return;
                    }

                    // A live picker is refreshed in place rather than reopened.
                    FrmItemPicker itemPicker = owner.GetLiveItemPicker();
                    if (itemPicker != null)
                    {
                        itemPicker.UpdateExternalSearch(text);
                        return;
                    }

                    // When no live picker is reported but the popup object still exists
                    // undisposed, no second picker is created.
                    if (owner._itemPickerPopup != null && !owner._itemPickerPopup.IsDisposed)
                    {
                        return;
                    }

                    owner.ShowItemPicker(text);
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.Bir(), Localization2.UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
                }
            }

            /// <summary>
            /// Any exception from the calculator is swallowed, so the header button never raises an
            /// error.
            /// </summary>
            internal void OpenMeasureCalculator()
            {
                try
                {
                    owner.OpenMeasureCalculator();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Toggles the on-screen keyboard for the active grid editor. When no grid editor is
            /// active and a keyboard is open, it targets the WPF notes box if that box has focus,
            /// and the barcode box otherwise. Exceptions are swallowed.
            /// </summary>
            internal void ToggleVirtualKeyboard()
            {
                try
                {
                    Control editor = owner.GetActiveGridEditor();
                    FrmPosVirtualKeyboard keyboard = FrmPosVirtualKeyboard.Toggle(owner, editor, false);
                    if (editor == null && keyboard != null && owner._headerWpfSurface.TxtItemBarcode != null)
                    {
                        keyboard.WpfTargetControl = owner._headerWpfSurface.TxtNotes != null && owner._headerWpfSurface.TxtNotes.IsFocused
                            ? owner._headerWpfSurface.TxtNotes
                            : owner._headerWpfSurface.TxtItemBarcode;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Closes the item picker first, then the account flyout.
            /// </summary>
            internal void CloseItemPickerAndAccountFlyout()
            {
                owner.CloseItemPicker();
                owner.CloseAccountFlyout();
            }

            /// <summary>
            /// Mirrors the WPF notes box into txtNote under the same sync-flag guard as the other
            /// text boxes.
            /// </summary>
            internal void SyncNotesFromWpf(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner._syncingFromWpf = true;
                try
                {
                    owner.txtNote.Text = owner._headerWpfSurface.TxtNotes.Text;
                }
                finally
                {
                    owner._syncingFromWpf = false;
                }
            }

            /// <summary>
            /// Calls the owner's click-style handler with the owner as sender; failures are shown
            /// through the UI guard.
            /// </summary>
            internal void ShowProfitReport()
            {
                try
                {
                    owner.ShowProfitReport(owner, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    MelroliaUiGuard.Report(ex, Messages.MessageTexts.BiS(), Localization2.UiStrings.aDr(), Messages.MessageTexts.Bis(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
            }

            internal void OpenInvoiceAttachment()
            {
                try
                {
                    owner.OpenInvoiceAttachmentAsync();
                }
                catch (Exception ex)
                {
                    MelroliaUiGuard.Report(ex, Messages.MessageTexts.BiT(), Localization2.UiStrings.aDr(), Messages.MessageTexts.Bit(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
            }

            /// <summary>
            /// Same targeting rules as ToggleVirtualKeyboard: the grid editor comes first, then the
            /// focused notes box, then the barcode box.
            /// </summary>
            internal void ToggleVirtualKeyboardForGrid()
            {
                try
                {
                    Control editor = owner.GetActiveGridEditor();
                    FrmPosVirtualKeyboard keyboard = FrmPosVirtualKeyboard.Toggle(owner, editor, false);
                    if (editor == null && keyboard != null && owner._headerWpfSurface.TxtItemBarcode != null)
                    {
                        keyboard.WpfTargetControl = owner._headerWpfSurface.TxtNotes != null && owner._headerWpfSurface.TxtNotes.IsFocused
                            ? owner._headerWpfSurface.TxtNotes
                            : owner._headerWpfSurface.TxtItemBarcode;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Lists suspended sales for the current scope, user and machine. The user id is 0 when
            /// no settings exist, and approval rights are false when no permission record is
            /// loaded.
            /// </summary>
            internal void PickSuspendedSale()
            {
                try
                {
                    string scopeKey = PosSuspendedSalesService.ResolveCurrentScopeKey();
                    int userId = AppSettings2.Default?.CurrentUserID ?? 0;
                    string machineName = Environment.MachineName;
                    bool canApprove = owner.CurrentPermission?.CanApprove ?? false;
                    PosSuspendedSale sale = PosSuspendedSalesWindow.Pick(owner, scopeKey, userId, machineName, canApprove, false);
                    // The picker returns null when nothing is chosen; only a chosen sale is
                    // resumed.
                    if (sale != null)
                    {
                        owner.ResumeSuspendedSale(sale);
                    }
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.BiU(), Localization2.UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
                }
            }

            /// <summary>
            /// Writes a valid flyout cost-center selection into LkpCostCenter. It checks only
            /// _syncingToWpf and does not raise _syncingFromWpf, so owner handlers on the lookup
            /// still run.
            /// </summary>
            internal void SyncCostCenterFromWpf(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                InvoiceGeneralLookupItem item = more.CboCostCenter.SelectedItem as InvoiceGeneralLookupItem;
                if (item != null && item.ID != null)
                {
                    owner.LkpCostCenter.EditValue = item.ID;
                }
            }

            /// <summary>
            /// Copies a flyout price-tier selection with a non-null ID into LkpDefaultPriceType,
            /// which RefreshAfterHeaderChange then reflects on the tier button.
            /// </summary>
            internal void SyncPriceTierFromWpf(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                InvoiceGeneralLookupItem item = more.CboPriceTier.SelectedItem as InvoiceGeneralLookupItem;
                if (item != null && item.ID != null)
                {
                    owner.LkpDefaultPriceType.EditValue = item.ID;
                }
            }

            /// <summary>
            /// Copies a flyout currency selection with a non-null ID into LkpCurrency, without
            /// raising _syncingFromWpf.
            /// </summary>
            internal void SyncCurrencyFromWpf(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                InvoiceGeneralLookupItem item = more.CboCurrency.SelectedItem as InvoiceGeneralLookupItem;
                if (item != null && item.ID != null)
                {
                    owner.LkpCurrency.EditValue = item.ID;
                }
            }

            internal void SyncExchangeRateToWpfOnClick(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.SyncExchangeRateToWpf();
            }

            /// <summary>
            /// Only Enter triggers the sync and is marked handled; every other key passes through.
            /// </summary>
            internal void SyncExchangeRateToWpfOnReturnKey(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    owner.SyncExchangeRateToWpf();
                    e.Handled = true;
                }
            }

            /// <summary>
            /// Mirrors the flyout phone box into txtPhone unless the owner is currently pushing to
            /// WPF.
            /// </summary>
            internal void SyncPhoneFromWpf(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner.txtPhone.Text = more.TxtPhone.Text;
            }

            /// <summary>
            /// Mirrors the flyout address box into txtAddress unless the owner is currently pushing
            /// to WPF.
            /// </summary>
            internal void SyncAddressFromWpf(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner.txtAddress.Text = more.TxtAddress.Text;
            }

            /// <summary>
            /// User-driven check: it updates chkPrint and persists the preference through the
            /// cached delegate. A check caused by the owner's own push to WPF does neither.
            /// </summary>
            internal void OnPrintChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner.chkPrint.Checked = true;
                // RunWithBaseline receives the cached delegate, which sets InvPrintChecked on the
                // settings object it is given.
                InvoiceUserPreferenceService.RunWithBaseline(DelegateCache.SetPrintCheckedAction ?? (DelegateCache.SetPrintCheckedAction = new Action<AppSettings2>(DelegateCache.Instance.SetPrintChecked)));
            }

            /// <summary>
            /// Mirror of OnPrintChecked for unchecking: it clears chkPrint and persists false,
            /// skipping both while the owner is syncing.
            /// </summary>
            internal void OnPrintUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner.chkPrint.Checked = false;
                InvoiceUserPreferenceService.RunWithBaseline(DelegateCache.ClearPrintCheckedAction ?? (DelegateCache.ClearPrintCheckedAction = new Action<AppSettings2>(DelegateCache.Instance.ClearPrintChecked)));
            }

            /// <summary>
            /// A new invoice (id 0 or less) that has grid rows only loses its selected rows. A
            /// saved invoice, or a new invoice with no rows or no grid, goes to DeleteInvoiceAsync.
            /// </summary>
            internal void DeleteRowsOrInvoice()
            {
                if (owner._currentInvoiceId <= 0 && owner.gridView != null && owner.gridView.DataRowCount > 0)
                {
                    owner.DeleteSelectedRows();
                    return;
                }

                owner.DeleteInvoiceAsync();
            }

            internal void OpenInstallmentSchedule()
            {
                owner.OnInstallmentScheduleClick(owner, EventArgs.Empty);
            }

            /// <summary>
            /// Checks the WinForms box and shows the bottom-bar schedule button together, so the
            /// button is visible exactly while installments are on.
            /// </summary>
            internal void OnInstallmentsChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkInstallments.Checked = true;
                owner._bottomWpfSurface.BtnInstallments.Visibility = System.Windows.Visibility.Visible;
            }

            /// <summary>
            /// Unchecks installments and collapses the schedule button so it takes no space.
            /// </summary>
            internal void OnInstallmentsUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkInstallments.Checked = false;
                owner._bottomWpfSurface.BtnInstallments.Visibility = System.Windows.Visibility.Collapsed;
            }

            internal void OnPricesIncludeTaxChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkPricesIncludeTax.Checked = true;
            }

            internal void OnPricesIncludeTaxUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkPricesIncludeTax.Checked = false;
            }

            /// <summary>
            /// Unlike OnPrintChecked, chkPrint is updated even during a sync; only persisting the
            /// preference is skipped while the owner pushes to WPF.
            /// </summary>
            internal void OnPrintCheckedSaved(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkPrint.Checked = true;
                if (!owner._syncingToWpf)
                {
                    InvoiceUserPreferenceService.RunWithBaseline(DelegateCache.ApplyPrintCheckedAction ?? (DelegateCache.ApplyPrintCheckedAction = new Action<AppSettings2>(DelegateCache.Instance.ApplyPrintChecked)));
                }
            }

            /// <summary>
            /// Always clears chkPrint, and persists false only when the change did not come from
            /// the owner's sync.
            /// </summary>
            internal void OnPrintUncheckedSaved(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkPrint.Checked = false;
                if (!owner._syncingToWpf)
                {
                    InvoiceUserPreferenceService.RunWithBaseline(DelegateCache.ApplyPrintUncheckedAction ?? (DelegateCache.ApplyPrintUncheckedAction = new Action<AppSettings2>(DelegateCache.Instance.ApplyPrintUnchecked)));
                }
            }

            /// <summary>
            /// Ignores checks made by the owner's push to WPF; a user check goes through
            /// SetShareWhatsAppChecked.
            /// </summary>
            internal void OnShareWhatsAppChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner.SetShareWhatsAppChecked(true);
            }

            internal void OnShareWhatsAppUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                if (owner._syncingToWpf)
                {
                    return;
                }

                owner.SetShareWhatsAppChecked(false);
            }

            /// <summary>
            /// Sets chkQuickCash directly without checking either sync flag.
            /// </summary>
            internal void OnQuickCashChecked(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkQuickCash.Checked = true;
            }

            internal void OnQuickCashUnchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.chkQuickCash.Checked = false;
            }

            internal void DispatchCommand(string command)
            {
                owner.DispatchCommand(command);
            }

            /// <summary>
            /// Recalculates the totals summary whenever the wired event fires.
            /// </summary>
            internal void RecalcSummary(object sender, EventArgs e)
            {
                owner.RefreshTotalsSummary();
            }

            internal void RefreshSummaryOnLoad(object sender, EventArgs e)
            {
                owner.RefreshTotalsSummary();
            }

            /// <summary>
            /// Pushes the WinForms account lookup to WPF, except when the change was written by a
            /// WPF-to-form handler; this is the counterpart of the guard in PullAccountFromWpf.
            /// </summary>
            internal void SyncAccountLookupToWpf(object sender, EventArgs e)
            {
                if (owner._syncingFromWpf)
                {
                    return;
                }

                owner.SyncAccountLookupToWpf();
            }

            /// <summary>
            /// Pushes the store lookup to WPF unless SyncStoreFromWpf caused the change.
            /// </summary>
            internal void SyncStoreLookupToWpf(object sender, EventArgs e)
            {
                if (owner._syncingFromWpf)
                {
                    return;
                }

                owner.SyncStoreLookupToWpf();
            }

            /// <summary>
            /// The header title is refreshed for every change; only the pay-type push to WPF is
            /// skipped while a WPF-to-form sync is running.
            /// </summary>
            internal void OnLinesChanged(object sender, EventArgs e)
            {
                owner.UpdateHeaderTitle();
                if (owner._syncingFromWpf)
                {
                    return;
                }

                owner.SyncPayTypeLookupToWpf();
            }

            /// <summary>
            /// After a reset, the title and the installments state are both recomputed, with no
            /// sync-flag check.
            /// </summary>
            internal void OnLinesReset(object sender, EventArgs e)
            {
                owner.UpdateHeaderTitle();
                owner.RefreshInstallmentsState();
            }

            /// <summary>
            /// Refreshes the flyout state unless the change came from WPF.
            /// </summary>
            internal void RefreshGridLayout(object sender, EventArgs e)
            {
                if (owner._syncingFromWpf)
                {
                    return;
                }

                owner.RefreshMoreFlyoutState();
            }

            /// <summary>
            /// The tier button is always refreshed; the flyout refresh is skipped for changes
            /// coming from WPF.
            /// </summary>
            internal void RefreshAfterHeaderChange(object sender, EventArgs e)
            {
                owner.UpdatePriceTierButton();
                if (owner._syncingFromWpf)
                {
                    return;
                }

                owner.RefreshMoreFlyoutState();
            }

            /// <summary>
            /// Skipped entirely for WPF-originated changes; otherwise refreshes the flyout and then
            /// the totals.
            /// </summary>
            internal void RefreshGridAndSummary(object sender, EventArgs e)
            {
                if (owner._syncingFromWpf)
                {
                    return;
                }

                owner.RefreshMoreFlyoutState();
                owner.RefreshTotalsSummary();
            }

            /// <summary>
            /// Pushes the WinForms exchange rate into the flyout text box and editability. It does
            /// nothing for WPF-originated changes, and skips the push when the flyout or its box is
            /// missing. Totals are recalculated in either case once the guard passes.
            /// </summary>
            internal void SyncExchangeRateFromWpf(object sender, EventArgs e)
            {
                if (owner._syncingFromWpf)
                {
                    return;
                }

                InvoiceProMoreFlyoutWpfSurface flyout = owner._headerWpfSurface?.MoreFlyout;
                if (flyout?.TxtExchangeRate != null)
                {
                    // The previous flag value is saved and restored rather than reset to false, so
                    // an outer sync that is already running keeps its flag.
                    bool previousSyncing = owner._syncingToWpf;
                    owner._syncingToWpf = true;
                    try
                    {
                        // Formatted with the bPt format string and the invariant culture, so the
                        // decimal separator does not depend on the machine's locale.
                        flyout.TxtExchangeRate.Text = owner.SpnExchangeRate.Value.ToString(Localization2.UiStrings.bPt(), CultureInfo.InvariantCulture);
                        // The box is editable only while the spin editor is visible, enabled and
                        // not read-only.
                        flyout.SetExchangeRateEditable(owner.SpnExchangeRate.Visible && owner.SpnExchangeRate.Enabled && !owner.SpnExchangeRate.Properties.ReadOnly);
                    }
                    finally
                    {
                        owner._syncingToWpf = previousSyncing;
                    }
                }

                owner.RefreshTotalsSummary();
            }

            /// <summary>
            /// Pushes the WinForms installments checkbox to the bottom bar, showing the schedule
            /// button when checked and collapsing it when not; it does nothing when the bottom
            /// surface is missing.
            /// </summary>
            internal void SyncInstallmentsToWpf(object sender, EventArgs e)
            {
                if (owner._bottomWpfSurface != null)
                {
                    owner._bottomWpfSurface.ChkInstallments.IsChecked = owner.chkInstallments.Checked;
                    owner._bottomWpfSurface.BtnInstallments.Visibility = owner.chkInstallments.Checked ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
            }

            /// <summary>
            /// Pushes the prices-include-tax checkbox state to the bottom bar's tax checkbox when
            /// the bottom surface exists.
            /// </summary>
            internal void SyncTaxIncludedToWpf(object sender, EventArgs e)
            {
                if (owner._bottomWpfSurface != null)
                {
                    owner._bottomWpfSurface.ChkTaxIncluded.IsChecked = owner.chkPricesIncludeTax.Checked;
                }
            }
        }
    }
}
