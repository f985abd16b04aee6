/*
 * Routes command strings raised by the WPF surface of the invoice form to WinForms actions, and
 * implements several of those actions: starting a new invoice, parking the current cart as a
 * suspended sale and restoring one, quick-adding an account, and mirroring the exchange rate
 * between the WPF text box and the spin editor. Starting a new invoice and suspending a sale share
 * one reset sequence: delete drafts, invalidate caches and reload lookups, reset the invoice,
 * apply default lookup values, then push state to WPF with SyncAllToHybridWpf. The _syncingToWpf
 * and _syncingFromWpf flags keep the exchange-rate sync from re-entering itself. Most actions
 * catch exceptions and log or report them instead of letting them propagate.
 */
using RalveDor.AppClasses;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraEditors;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Compares the command against each Localization2.UiStrings value in turn and runs only
        /// the first match; a command that matches none does nothing. Two different commands both
        /// lead to SaveAsync(false, true), while the BfA() command passes true as the first
        /// argument. The SaveFromWpf branch is the only save branch that leaves _printForceAsk
        /// unchanged.
        /// </summary>
        private void DispatchCommand(string command)
        {
            // A null command is ignored before any comparison is made.
            if (command == null)
            {
                return;
            }

            if (command == Localization2.UiStrings.BFl())
            {
                _helpFlyout?.Toggle(BuildHelpContent());
            }
            else if (command == Localization2.UiStrings.BfQ())
            {
                // The item picker is closed before focus returns to the WPF item input, so the
                // input is not left behind an open picker.
                CloseItemPicker();
                FocusWpfItemInput(true);
            }
            else if (command == Localization2.UiStrings.BGG())
            {
                // _printForceAsk is cleared before each direct SaveAsync call in this method.
                _printForceAsk = false;
                SaveAsync(false, true);
            }
            else if (command == Localization2.UiStrings.BFZ())
            {
                SaveFromWpf();
            }
            else if (command == Localization2.UiStrings.BfA())
            {
                _printForceAsk = false;
                SaveAsync(true, true);
            }
            else if (command == Localization2.UiStrings.BGn())
            {
                _printForceAsk = false;
                SaveAsync(false, true);
            }
            else if (command == Localization2.UiStrings.Bff())
            {
                ToggleDetailsPanel();
            }
            else if (command == Localization2.UiStrings.Bgg())
            {
                DeleteSelectedRows();
            }
            else if (command == Localization2.UiStrings.Bfg())
            {
                ToggleAccountFlyout();
            }
            else if (command == Localization2.UiStrings.avD())
            {
                InsertEditableInlineInvoiceRow();
            }
            else if (command == Localization2.UiStrings.Bfb())
            {
                QuickAddItemFromInput();
            }
            else if (command == Localization2.UiStrings.BfK())
            {
                PrintCurrentInvoice();
            }
            else if (command == Localization2.UiStrings.BFi())
            {
                OpenPosCalculator();
            }
            else if (command == Localization2.UiStrings.Bfh())
            {
                // The shift action runs only while ComputeShiftUiVisible reports true; otherwise
                // the command is silently dropped.
                if (InvoiceProHeaderWpfSurface.ComputeShiftUiVisible())
                {
                    RunSmartShiftAction();
                }
            }
            else if (command == Localization2.UiStrings.Bfi())
            {
                OpenPaymentSettings();
            }
            else if (command == Localization2.UiStrings.Bfj())
            {
                OpenInvoiceSettings();
            }
        }

        /// <summary>
        /// Shows FrmPosCalculator modally, owned by this form, and disposes it when it closes; any
        /// failure is logged under the Ui category and is not shown to the user.
        /// </summary>
        public void OpenPosCalculator()
        {
            try
            {
                using (var frm = new FrmPosCalculator(false))
                {
                    frm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.uL(), Localization2.UiStrings.aDr());
            }
        }

        /// <summary>
        /// Declared async void so the synchronous dispatcher can start it without awaiting; the
        /// catch is needed because an exception escaping an async void method would not reach any
        /// caller.
        /// </summary>
        private async void SaveFromWpf()
        {
            try { await SaveWithPrintOptionAsync(); }
            catch (Exception ex) { MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.uw(), Localization2.UiStrings.aDr()); }
        }

        /// <summary>
        /// Clears the current invoice after the user agrees to discard changes, then rebuilds the
        /// form's default state; errors go to MelroliaUiGuard.Report.
        /// </summary>
        private void StartNewInvoice()
        {
            try
            {
                // If the user declines to discard changes, nothing is deleted or reset.
                if (!ConfirmDiscardChanges())
                {
                    return;
                }

                // The steps run in the same order as the reset after a successful suspend: drafts
                // deleted, caches refreshed, invoice reset, defaults applied, and the WPF surface
                // synced last so it reflects every value set before it.
                DeleteAllDrafts();
                InvalidateAndRefreshAll();
                ResetInvoiceForNew();
                ApplyDefaultLookupValues();
                SyncAllToHybridWpf();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.ul(), Localization2.UiStrings.aDr(), Messages.MessageTexts.uM());
            }
        }

        /// <summary>
        /// Sets the pay type, store, cost center and currency lookups to their defaults; each
        /// lookup is skipped when its control is null, and an exception is logged without undoing
        /// values already set.
        /// </summary>
        private void ApplyDefaultLookupValues()
        {
            try
            {
                if (LkpPayType != null)
                {
                    // Pay type is reset to 0 on both the lookup and the _payTypeId field so the
                    // two stay in step.
                    LkpPayType.EditValue = 0;
                    _payTypeId = 0;
                }

                if (LkpStore != null)
                {
                    DataTable stores = LkpStore.Properties.DataSource as DataTable;
                    if (stores != null && stores.Rows.Count > 0)
                    {
                        // The store is chosen in three stages: the preferred store from the
                        // setting keyed by the current invoice type, if that id is in the table;
                        // else the first row whose ByJ() column is true and whose id is positive;
                        // else the first row. Example: preference 3, rows with ids 1 and 2 where
                        // only 2 is flagged, gives no match for 3, so stage two picks 2.
                        int preferredStoreId = LoadIntSetting(Localization2.UiStrings.aXL(), GetCurrentTypeId());
                        bool selected = false;
                        // A preference of zero or less skips the first search entirely.
                        if (preferredStoreId > 0)
                        {
                            foreach (object rowObj in stores.Rows)
                            {
                                if (SafeConvert.ToInt(((DataRow)rowObj)[Localization2.UiStrings.hW()]) != preferredStoreId)
                                {
                                    continue;
                                }

                                LkpStore.EditValue = preferredStoreId;
                                selected = true;
                                break;
                            }
                        }

                        if (!selected)
                        {
                            foreach (DataRow row in stores.Rows)
                            {
                                if (!SafeConvert.ToBoolean(row[Localization2.UiStrings.ByJ()]) ||
                                    SafeConvert.ToInt(row[Localization2.UiStrings.hW()]) <= 0)
                                {
                                    continue;
                                }

                                LkpStore.EditValue = SafeConvert.ToInt(row[Localization2.UiStrings.hW()]);
                                selected = true;
                                break;
                            }
                        }

                        // The table was already checked to have rows, so this fallback always has
                        // a first row to read.
                        if (!selected && stores.Rows.Count > 0)
                        {
                            LkpStore.EditValue = SafeConvert.ToInt(stores.Rows[0][Localization2.UiStrings.hW()]);
                        }
                    }
                }

                if (LkpCostCenter != null)
                {
                    // The current cost center comes from AppSettings2.Default and is 0 when the
                    // settings object is null.
                    int currentCc = global::App.AppSettings2.Default?.CurrentCostCenterID ?? 0;
                    // When the lookup has no DataTable bound, the rows come from
                    // xCostCenter.Dt_Get_Lkp, and failing that from the lookup cache service.
                    DataTable costCenters = LkpCostCenter.Properties.DataSource as DataTable
                        ?? xCostCenter?.Dt_Get_Lkp
                        ?? MelroliaLookupCacheService.GetCostCenters(false);
                    // A positive configured cost center is assigned directly, without checking
                    // that it exists in the table.
                    if (currentCc > 0)
                    {
                        LkpCostCenter.EditValue = currentCc;
                    }
                    else if (costCenters != null && costCenters.Rows.Count > 0)
                    {
                        int selectedCostCenterId = 0;
                        // Takes the first row whose id is 1 or whose name column equals EdN()
                        // ignoring case; if the name column is missing, the name is treated as
                        // EmptyValueText, so only the id test can match.
                        foreach (DataRow row in costCenters.Rows)
                        {
                            int cid = SafeConvert.ToInt(row[Localization2.UiStrings.adj()]);
                            string nm = costCenters.Columns.Contains(Localization2.UiStrings.cIH())
                                ? Convert.ToString(row[Localization2.UiStrings.cIH()])
                                : Localization2.UiStrings.EmptyValueText();
                            if (cid == 1 || string.Equals(nm, Localization2.UiStrings.EdN(), StringComparison.OrdinalIgnoreCase))
                            {
                                selectedCostCenterId = cid;
                                break;
                            }
                        }

                        // If no row matched, or the matched id was not positive, the first row's
                        // id is used.
                        LkpCostCenter.EditValue = selectedCostCenterId > 0
                            ? selectedCostCenterId
                            : SafeConvert.ToInt(costCenters.Rows[0][Localization2.UiStrings.adj()]);
                    }
                    else
                    {
                        // With no configured cost center and no rows at all, the lookup is set to
                        // 1.
                        LkpCostCenter.EditValue = 1;
                    }
                }

                if (LkpCurrency != null)
                {
                    // A non-positive _baseCurrencyId falls back to 1, the same fallback
                    // SyncExchangeRateToWpf uses.
                    int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : 1;
                    LkpCurrency.EditValue = baseCurrencyId;
                }
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException(Messages.MessageTexts.um(), ex);
            }
        }

        /// <summary>
        /// Parks the current cart as a PosSuspendedSale through PosSuspendedSalesService and, only
        /// if the save succeeds, clears the form for a new invoice.
        /// </summary>
        private void SuspendCurrentSale()
        {
            try
            {
                DataTable dt = xInvoice.Dt_Details;
                // Only rows that are neither Deleted nor Detached count; if none remain, the user
                // is warned and nothing is saved.
                if (dt == null || dt.Rows.Count == 0 || !dt.AsEnumerable().Any(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached))
                {
                    MelroliaDialogs.Warn(this, Localization2.UiStrings.aL(), Messages.MessageTexts.uN());
                    return;
                }
                // The user must confirm before anything is stored.
                if (!MelroliaDialogs.Confirm(this, Localization2.UiStrings.jMG(), Messages.MessageTexts.un(), Localization2.UiStrings.Hfv(), Localization2.UiStrings.aI()))
                    return;
                // Captures the header: terminal name is the machine name, and phone and address
                // use the text boxes unless they are blank, in which case the order context values
                // or EmptyValueText are used. A null price type defaults to 1, and a null customer
                // account to 0.
                var parked = new PosSuspendedSale
                {
                    ScopeKey = PosSuspendedSalesService.ResolveCurrentScopeKey(),
                    UserId = global::App.AppSettings2.Default?.CurrentUserID ?? 0,
                    UserName = Auth.CurrentUser?.UserName ?? Localization2.UiStrings.aVR(),
                    TerminalName = Environment.MachineName,
                    CustomerAccountId = Convert.ToInt32(accountLookup.EditValue ?? 0),
                    CustomerName = Convert.ToString(txtAccName.Text ?? _headerWpfSurface?.TxtAccountName?.Text ?? Localization2.UiStrings.EmptyValueText()),
                    CustomerPhone = Convert.ToString(string.IsNullOrWhiteSpace(txtPhone.Text) ? (_orderContext?.Phone ?? Localization2.UiStrings.EmptyValueText()) : txtPhone.Text),
                    CustomerAddress = Convert.ToString(string.IsNullOrWhiteSpace(txtAddress.Text) ? (_orderContext?.Address ?? Localization2.UiStrings.EmptyValueText()) : txtAddress.Text),
                    PriceTier = Convert.ToInt32(LkpDefaultPriceType.EditValue ?? 1),
                    InvoiceType = GetCurrentTypeId(),
                    IsServiceSale = IsServiceInvoiceType(),
                    PayMode = SafeConvert.ToInt(LkpPayType?.EditValue ?? _payTypeId),
                    SaleMode = (int)(_orderContext?.SaleMode ?? InvoiceSaleMode.Normal),
                    TableNo = _orderContext?.TableNo ?? 0,
                    DailyOrderNo = _orderContext?.DailyOrderNo,
                    BusinessDay = _orderContext?.BusinessDay,
                    OrderNotes = _orderContext?.OrderNotes ?? string.Empty,
                    StoreId = ResolveDefaultStoreId(),
                    CostCenterId = SafeConvert.ToInt(LkpCostCenter?.EditValue ?? 0),
                    Notes = Convert.ToString(txtNote?.Text ?? Localization2.UiStrings.EmptyValueText()),
                    CartTotal = Convert.ToDecimal(spTotalInvoice?.EditValue ?? 0m)
                };
                // Each live row becomes one suspended line; a column is read only if the table has
                // it, and a missing or DBNull value becomes 0, or null for DiscountPercent.
                foreach (DataRow row in dt.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                        continue;

                    parked.Lines.Add(new PosSuspendedLine
                    {
                        ItemID = row.Table.Columns.Contains(Localization2.UiStrings.bot()) && row[Localization2.UiStrings.bot()] != DBNull.Value ? Convert.ToInt32(row[Localization2.UiStrings.bot()]) : 0,
                        Barcode = row.Table.Columns.Contains(Localization2.UiStrings.MZ()) ? Convert.ToString(row[Localization2.UiStrings.MZ()]) : Localization2.UiStrings.EmptyValueText(),
                        ItemName = row.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField()) ? Convert.ToString(row[Localization2.UiStrings.ItemCodeField()]) : Localization2.UiStrings.EmptyValueText(),
                        UnitID = row.Table.Columns.Contains(Localization2.UiStrings.UnitIdField()) && row[Localization2.UiStrings.UnitIdField()] != DBNull.Value ? Convert.ToInt32(row[Localization2.UiStrings.UnitIdField()]) : 0,
                        UnitName = row.Table.Columns.Contains(Localization2.UiStrings.ItemNameField()) ? Convert.ToString(row[Localization2.UiStrings.ItemNameField()]) : Localization2.UiStrings.EmptyValueText(),
                        Quantity = row.Table.Columns.Contains(Localization2.UiStrings.QuantityField()) && row[Localization2.UiStrings.QuantityField()] != DBNull.Value ? Convert.ToDecimal(row[Localization2.UiStrings.QuantityField()]) : 0m,
                        UnitPrice = row.Table.Columns.Contains(Localization2.UiStrings.PriceField()) && row[Localization2.UiStrings.PriceField()] != DBNull.Value ? Convert.ToDecimal(row[Localization2.UiStrings.PriceField()]) : 0m,
                        Discount = row.Table.Columns.Contains(Localization2.UiStrings.DiscountField()) && row[Localization2.UiStrings.DiscountField()] != DBNull.Value ? Convert.ToDecimal(row[Localization2.UiStrings.DiscountField()]) : 0m,
                        DiscountPercent = row.Table.Columns.Contains(Messages.MessageTexts.mN()) && row[Messages.MessageTexts.mN()] != DBNull.Value ? Convert.ToDecimal(row[Messages.MessageTexts.mN()]) : (decimal?)null,
                        Total = row.Table.Columns.Contains(Localization2.UiStrings.TotalField()) && row[Localization2.UiStrings.TotalField()] != DBNull.Value ? Convert.ToDecimal(row[Localization2.UiStrings.TotalField()]) : 0m,
                        Cost = row.Table.Columns.Contains(Localization2.UiStrings.IF()) && row[Localization2.UiStrings.IF()] != DBNull.Value ? Convert.ToDecimal(row[Localization2.UiStrings.IF()]) : 0m,
                        Notes = row.Table.Columns.Contains(Localization2.UiStrings.HA()) ? Convert.ToString(row[Localization2.UiStrings.HA()]) : Localization2.UiStrings.EmptyValueText()
                    });
                }

                // On success the form is marked clean before the reset, since the cart is now held
                // by the suspended sale; the reset then matches StartNewInvoice without asking for
                // confirmation.
                if (PosSuspendedSalesService.SaveSuspendedSale(parked, out string error))
                {
                    MarkClean();
                    DeleteAllDrafts();
                    InvalidateAndRefreshAll();
                    ResetInvoiceForNew();
                    ApplyDefaultLookupValues();
                    SyncAllToHybridWpf();
                    MelroliaDialogs.Success(this, Messages.MessageTexts.uO());
                }
                else
                {
                    // Uses the service's error text when it gave one, otherwise a fixed message;
                    // the form is left unchanged so the cart is not lost.
                    MelroliaDialogs.Error(this, Localization2.UiStrings.ak(), error ?? Messages.MessageTexts.uo());
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.uP(), Localization2.UiStrings.aDr(), Messages.MessageTexts.uo());
            }
        }

        /// <summary>
        /// Loads a suspended sale into a fresh invoice: header lookups first, then the order
        /// context, then the detail rows. The stored sale is deleted only after all of that
        /// succeeds.
        /// </summary>
        private void ResumeSuspendedSale(PosSuspendedSale sale)
        {
            if (sale == null)
            {
                return;
            }

            try
            {
                // Declining to discard current changes leaves both the form and the stored sale
                // untouched.
                if (!ConfirmDiscardChanges())
                {
                    return;
                }

                ResetInvoiceForNew();

                // A service sale always uses InvoiceTypePolicy.ServiceSale regardless of the
                // stored InvoiceType; the type is assigned only when it differs from the current
                // value.
                if (LkpType != null && (sale.IsServiceSale || sale.InvoiceType >= 0))
                {
                    int invoiceType = sale.IsServiceSale ? InvoiceTypePolicy.ServiceSale : sale.InvoiceType;
                    if (invoiceType >= 0 && SafeConvert.ToInt(LkpType.EditValue) != invoiceType)
                    {
                        LkpType.EditValue = invoiceType;
                    }
                }

                // Only a non-negative pay mode is applied, and it is copied to _payTypeId as well.
                if (LkpPayType != null && sale.PayMode >= 0)
                {
                    LkpPayType.EditValue = sale.PayMode;
                    _payTypeId = sale.PayMode;
                }

                // Store and cost center are restored only when positive, so zero leaves whatever
                // the reset produced.
                if (sale.StoreId > 0 && LkpStore != null)
                {
                    LkpStore.EditValue = sale.StoreId;
                }

                if (sale.CostCenterId > 0 && LkpCostCenter != null)
                {
                    LkpCostCenter.EditValue = sale.CostCenterId;
                }

                // The account is set on both the WinForms lookup and the WPF header lookup so the
                // two surfaces agree.
                if (sale.CustomerAccountId > 0)
                {
                    accountLookup.EditValue = sale.CustomerAccountId;
                    _headerWpfSurface?.AccountLookup?.SetSelectedById(sale.CustomerAccountId);
                }

                // Blank stored customer fields are skipped, leaving the values from the reset in
                // place.
                if (!string.IsNullOrWhiteSpace(sale.CustomerName))
                {
                    txtAccName.Text = sale.CustomerName;
                    if (_headerWpfSurface?.TxtAccountName != null)
                    {
                        _headerWpfSurface.TxtAccountName.Text = sale.CustomerName;
                    }
                }

                if (!string.IsNullOrWhiteSpace(sale.CustomerPhone))
                {
                    txtPhone.Text = sale.CustomerPhone;
                }

                if (!string.IsNullOrWhiteSpace(sale.CustomerAddress))
                {
                    txtAddress.Text = sale.CustomerAddress;
                }

                if (!string.IsNullOrWhiteSpace(sale.Notes) && txtNote != null)
                {
                    txtNote.Text = sale.Notes;
                }

                // A SaleMode value not defined in InvoiceSaleMode falls back to enum value 0, and
                // the table number is kept only for Hall mode.
                var restoredSaleMode = (InvoiceSaleMode)(Enum.IsDefined(typeof(InvoiceSaleMode), sale.SaleMode) ? sale.SaleMode : 0);
                _orderContext = new InvoiceOrderContextData
                {
                    SaleMode = restoredSaleMode,
                    TableNo = restoredSaleMode == InvoiceSaleMode.Hall ? sale.TableNo : 0,
                    DailyOrderNo = sale.DailyOrderNo,
                    BusinessDay = sale.BusinessDay,
                    CustomerName = sale.CustomerName ?? string.Empty,
                    Phone = sale.CustomerPhone ?? string.Empty,
                    Address = sale.CustomerAddress ?? string.Empty,
                    OrderNotes = sale.OrderNotes ?? string.Empty
                };
                // The sales-type lookup and delivery details are refreshed after _orderContext is
                // replaced so they read the restored context.
                RebindSalesTypeLookup();
                RefreshDeliveryDetails();

                // Only price tiers 1 through 4 are applied; any other stored value leaves the
                // current price type.
                if (sale.PriceTier >= 1 && sale.PriceTier <= 4 && LkpDefaultPriceType != null)
                {
                    LkpDefaultPriceType.EditValue = sale.PriceTier;
                }

                // The default store is resolved once and written into every restored line's hW()
                // column.
                int loadDefaultStoreId = ResolveDefaultStoreId();
                DataTable invoiceDetails = xInvoice.Dt_Details;
                if (invoiceDetails != null)
                {
                    // Existing detail rows are cleared before the suspended lines are added.
                    invoiceDetails.Rows.Clear();
                    foreach (PosSuspendedLine line in sale.Lines)
                    {
                        DataRow newRow = invoiceDetails.NewRow();
                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.bot()))
                        {
                            newRow[Localization2.UiStrings.bot()] = line.ItemID;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.MZ()))
                        {
                            newRow[Localization2.UiStrings.MZ()] = line.Barcode ?? Localization2.UiStrings.EmptyValueText();
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.ItemCodeField()))
                        {
                            newRow[Localization2.UiStrings.ItemCodeField()] = line.ItemName ?? Localization2.UiStrings.EmptyValueText();
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.UnitIdField()))
                        {
                            newRow[Localization2.UiStrings.UnitIdField()] = line.UnitID;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.ItemNameField()))
                        {
                            newRow[Localization2.UiStrings.ItemNameField()] = line.UnitName ?? Localization2.UiStrings.EmptyValueText();
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.QuantityField()))
                        {
                            newRow[Localization2.UiStrings.QuantityField()] = line.Quantity;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.PriceField()))
                        {
                            newRow[Localization2.UiStrings.PriceField()] = line.UnitPrice;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.DiscountField()))
                        {
                            newRow[Localization2.UiStrings.DiscountField()] = line.Discount;
                        }

                        if (invoiceDetails.Columns.Contains(Messages.MessageTexts.mN()))
                        {
                            // A null discount percent is written as 0 rather than left empty.
                            newRow[Messages.MessageTexts.mN()] = line.DiscountPercent ?? 0m;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.TotalField()))
                        {
                            newRow[Localization2.UiStrings.TotalField()] = line.Total;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.IF()))
                        {
                            newRow[Localization2.UiStrings.IF()] = line.Cost;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.ma()))
                        {
                            // The ma() column is derived as cost times quantity, for example cost
                            // 2.5 and quantity 4 give 10.
                            newRow[Localization2.UiStrings.ma()] = line.Cost * line.Quantity;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.HA()))
                        {
                            newRow[Localization2.UiStrings.HA()] = line.Notes ?? Localization2.UiStrings.EmptyValueText();
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.hW()))
                        {
                            newRow[Localization2.UiStrings.hW()] = loadDefaultStoreId;
                        }

                        if (invoiceDetails.Columns.Contains(Localization2.UiStrings.ly()))
                        {
                            // Each restored row gets false in its ly() column.
                            newRow[Localization2.UiStrings.ly()] = false;
                        }

                        invoiceDetails.Rows.Add(newRow);
                    }

                    // The grid and invoice total are refreshed only when the details table exists.
                    gridView.RefreshData();
                    RecalculateInvoiceTotal();
                }

                // If any earlier step throws, this delete is never reached and the suspended sale
                // remains stored.
                PosSuspendedSalesService.DeleteSuspendedSale(sale.Id);
                SyncAllToHybridWpf();
                // The restored cart is marked dirty, the opposite of the MarkClean call made after
                // suspending.
                MarkDirty();
                MelroliaDialogs.Success(this, Messages.MessageTexts.up() + sale.CustomerName + Localization2.UiStrings.FGK());
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, Messages.MessageTexts.uQ(), Localization2.UiStrings.aDr(), Messages.MessageTexts.uq());
            }
        }

        /// <summary>
        /// Marks seven lookup cache keys dirty, then reloads the form's lookups and the WPF
        /// account, store and payment-type lists, the more flyout and the shift status; failures
        /// are logged only.
        /// </summary>
        private void InvalidateAndRefreshAll()
        {
            try
            {
                MelroliaCacheInvalidationService.MarkManyDirty(new[] { Localization2.UiStrings.BAc(), Localization2.UiStrings.lC(), Localization2.UiStrings.boc(), Localization2.UiStrings.boE(), Localization2.UiStrings.BjN(), Localization2.UiStrings.boe(), Localization2.UiStrings.BBS() }, null);
                RefreshLookups(true, Messages.MessageTexts.uR());
                RefreshHeaderLookups();
                LoadAccountsToWpf();
                LoadStoresToWpf();
                LoadPaymentTypesToWpf();
                RefreshMoreFlyoutState();
                RefreshHybridShiftStatus(false);
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException(Messages.MessageTexts.ur(), ex);
            }
        }

        /// <summary>
        /// Opens the quick-add account dialog, preset from the invoice type, and selects the
        /// created account on both surfaces.
        /// </summary>
        private void QuickAddAccount(string accountName)
        {
            try
            {
                // A confirmation is asked only when a name was typed; with a blank name the dialog
                // opens without asking.
                if (!string.IsNullOrWhiteSpace(accountName) && !MelroliaDialogs.Confirm(this, Messages.MessageTexts.uS(), Localization2.UiStrings.hjK() + accountName + Messages.MessageTexts.us(), Messages.MessageTexts.uT(), Localization2.UiStrings.aI()))
                {
                    return;
                }

                int? groupIdForDialog = null;
                string accountKindPosForDialog = null;
                // A null invoice type becomes -1, which falls to the default branch.
                int invoiceTypeQuick = Convert.ToInt32(LkpType?.EditValue ?? -1);
                switch (invoiceTypeQuick)
                {
                    // Purchase, purchase return and opening goods invoices open the dialog with
                    // group 172 and the GKD() kind; all other types use group 156 and the eoN()
                    // kind.
                    case InvoiceTypePolicy.Purchase:
                    case InvoiceTypePolicy.PurchaseReturn:
                    case InvoiceTypePolicy.OpeningGoods:
                        groupIdForDialog = 172;
                        accountKindPosForDialog = Localization2.UiStrings.GKD();
                        break;
                    default:
                        groupIdForDialog = 156;
                        accountKindPosForDialog = Localization2.UiStrings.eoN();
                        break;
                }

                using (var quickAdd = new FrmAccountQuickAddNew(
                           groupIdForDialog,
                           accountKindPosForDialog,
                           accountName ?? string.Empty,
                           false))
                {
                    quickAdd.StartPosition = FormStartPosition.CenterParent;
                    quickAdd.TopMost = false;
                    // The new account is selected only after an OK result with a positive id; the
                    // lookups are reloaded first, so the new id is assigned after the refresh.
                    if (quickAdd.ShowDialog(this) == DialogResult.OK && quickAdd.CreatedAccountId > 0)
                    {
                        int newAccountId = quickAdd.CreatedAccountId;
                        InvalidateAndRefreshAll();
                        accountLookup.EditValue = newAccountId;
                        _headerWpfSurface?.AccountLookup?.SetSelectedById(newAccountId);
                        // The success text uses the name from the dialog's result, or the name
                        // that was passed in if that result is null.
                        MelroliaDialogs.Success(this, Messages.MessageTexts.ut()
                            + (quickAdd.Result?.AccountName ?? accountName) + Messages.MessageTexts.uU());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is both logged and shown to the user as an error.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.uu(), Localization2.UiStrings.aDr());
                MelroliaDialogs.Error(this, Localization2.UiStrings.ak(), Messages.MessageTexts.uV());
            }
        }

        /// <summary>
        /// Despite its name, this reads the WPF exchange-rate text and, when valid, writes it into
        /// SpnExchangeRate, then writes the normalized value back to the WPF box.
        /// </summary>
        private void SyncExchangeRateToWpf()
        {
            InvoiceProMoreFlyoutWpfSurface more = _headerWpfSurface?.MoreFlyout;
            // Nothing happens while another sync or a currency or invoice load is in progress, or
            // when either control is missing.
            if (_syncingToWpf || _loadingCurrencyUi || _loadingInvoice || more?.TxtExchangeRate == null || SpnExchangeRate == null)
            {
                return;
            }

            // The spin value is formatted with the bPt() format under the invariant culture, so
            // the text does not depend on the user's locale.
            string currentRateText = SpnExchangeRate.Value.ToString(Localization2.UiStrings.bPt(), CultureInfo.InvariantCulture);
            int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : 1;
            // When the spin editor is hidden, disabled or read-only, or the document currency is
            // the base currency, the WPF text is overwritten with the spin value and any edit
            // there is discarded.
            if (!SpnExchangeRate.Visible || !SpnExchangeRate.Enabled || SpnExchangeRate.Properties.ReadOnly || GetDocumentCurrencyId() == baseCurrencyId)
            {
                // The previous flag value is saved and restored in finally, so a call made while
                // the flag is set keeps it set.
                bool prevSync = _syncingToWpf;
                _syncingToWpf = true;
                try { more.TxtExchangeRate.Text = currentRateText; }
                finally { _syncingToWpf = prevSync; }
                return;
            }

            // Text that does not parse, or parses to zero or less, is replaced by the current spin
            // value.
            if (!FormKit.TryParseUserDecimal(more.TxtExchangeRate.Text, out decimal parsed) || parsed <= 0m)
            {
                bool prevSync = _syncingToWpf;
                _syncingToWpf = true;
                try { more.TxtExchangeRate.Text = currentRateText; }
                finally { _syncingToWpf = prevSync; }
                return;
            }

            // Differences up to 0.0000001 are ignored, for example 3.75 against 3.75000001 leaves
            // the spin editor unchanged.
            if (Math.Abs(SpnExchangeRate.Value - parsed) > 0.0000001m)
            {
                // _syncingFromWpf is set while Value and EditValue are written and is always reset
                // to false afterwards, not to its earlier value.
                _syncingFromWpf = true;
                try
                {
                    SpnExchangeRate.Value = parsed;
                    SpnExchangeRate.EditValue = parsed;
                }
                finally { _syncingFromWpf = false; }
            }

            bool prev = _syncingToWpf;
            _syncingToWpf = true;
            // The WPF text is rewritten from the spin value, so the user's entry is replaced by
            // its formatted form.
            try { more.TxtExchangeRate.Text = SpnExchangeRate.Value.ToString(Localization2.UiStrings.bPt(), CultureInfo.InvariantCulture); }
            finally { _syncingToWpf = prev; }
            // Totals are refreshed only on this path; the early returns above skip it.
            RefreshTotalsSummary();
        }

        /// <summary>
        /// Runs the shift action and logs any exception under the Ui category instead of showing
        /// it.
        /// </summary>
        private void RunSmartShiftAction()
        {
            try
            {
                ExecuteSmartInvoiceProShiftAction();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Messages.MessageTexts.uv(), Localization2.UiStrings.aDr());
            }
        }

        /// <summary>
        /// Resets the static last-check timestamp to DateTime.MinValue; being static, the reset
        /// applies to every instance of this form.
        /// </summary>
        public static void InvalidateHybridShiftCache() => _lastShiftCheckUtc = DateTime.MinValue;
    }
}
