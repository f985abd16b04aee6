/*
 * Handles the pricing side of the invoice form: a modal WPF prompt for the purchase cost of an
 * item being sold, the prices-include-tax flag, recalculation of the header VAT, and the inspector
 * tier-price flow. In that flow, PromptTierChange can pin a tier to a grid row in
 * _inspectorSaleTiers and queue a master-price change in _pendingInspectorMasterPrices.
 * CommitPendingPriceChanges later replays each queued entry through ApplyBulkPriceTier, and
 * ClearInspectorState empties both collections. ResolveSaleTier reads the pins first and then
 * falls back to the form's tier. LoadItemDetails is static: it reads item flags, badges, extra
 * barcodes, units and per-store balances from the database into one InvoiceItemInfo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Shows a modal cost dialog and returns true only when the user confirmed it. On true,
        /// enteredCost and isService come from the dialog state. On false, they keep their defaults
        /// of zero and false.
        /// </summary>
        private bool PromptSalePrice(string itemName, decimal salePrice, decimal referencePrice, out decimal enteredCost, out bool isService)
        {
            // The nested state object carries the window, its controls and the results between
            // this method and the event handlers wired below. After ShowDialog returns, only what
            // those handlers wrote into it is read back.
            FrmInvoicePro.SalePriceDialogState dialogState = new FrmInvoicePro.SalePriceDialogState();
            dialogState.salePrice1 = salePrice;
            enteredCost = default(decimal);
            isService = false;
            // Suggests a cost by removing the configured sale markup from the price, rounded to a
            // whole number. For example, with a price of 115 and PercentSale1 of 15, 115 / 1.15
            // gives 100. With a price of 100 and the same markup, 86.96 rounds to 87. If either
            // the price or the percent is zero or less, no estimate is made and the cost is zero.
            decimal estimatedCost = ((dialogState.salePrice1 > decimal.Zero) && (global::App.AppSettings2.Default.PercentSale1 > decimal.Zero)) ? Math.Round(dialogState.salePrice1 / (decimal.One + (global::App.AppSettings2.Default.PercentSale1 / new decimal(100))), 0, MidpointRounding.AwayFromZero) : decimal.Zero;
            dialogState.confirmed = false;
            dialogState.isServiceSelected = false;
            // Seeds the result with the estimate, so a confirm that does not change it would
            // return the estimated cost.
            dialogState.enteredCost = estimatedCost;
            dialogState.win = new Window
            {
                Title = LangManager.GetLine("flyCostAnchoringWindowTitle"),
                Width = 460.0,
                Height = 275.0,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = WpfNative.FormKit.UiFont()
            };
            // Parents the WPF window to the WinForms form's handle, so CenterOwner centres it over
            // this form and the dialog stays in front of it.
            new WindowInteropHelper(dialogState.win).Owner = this.Handle;
            Border border = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16.0),
                BorderBrush = WpfNative.FormKit.LineBrush(),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(18.0, 14.0, 18.0, 14.0)
            };
            StackPanel content = new StackPanel();

            // Item name header, followed by the customer price formatted through a localized
            // format string.
            content.Children.Add(new TextBlock
            {
                Text = LangManager.GetLine("fly12ItemNameWeAreAboutToSell") + itemName,
                FontSize = 15.0,
                FontWeight = FontWeights.Bold,
                Foreground = WpfNative.FormKit.TextBrush(),
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            });
            content.Children.Add(new TextBlock
            {
                Text = string.Format(LangManager.GetLine("fly3ThePriceForCustomersFormat"), dialogState.salePrice1),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = WpfNative.FormKit.PrimaryBrush(),
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            });
            // Three columns: the two radio buttons sit in columns 0 and 2, with a fixed 8-unit gap
            // column between them.
            Grid modeGrid = new Grid
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            };

            modeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(8.0)
            });
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Starts checked, matching the isServiceSelected = false default set above.
            RadioButton fixedCostRadio = new RadioButton
            {
                Content = LangManager.GetLine("fly15TheActualPriceIPaid"),
                IsChecked = true,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(fixedCostRadio, 0);
            modeGrid.Children.Add(fixedCostRadio);

            RadioButton serviceCostRadio = new RadioButton
            {
                Content = LangManager.GetLine("fly16IDontRememberIpaidForIt"),
                IsChecked = false,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(serviceCostRadio, 2);
            modeGrid.Children.Add(serviceCostRadio);

            content.Children.Add(modeGrid);
            // The cost panel is kept on dialogState so the radio handlers can reach it and the
            // text box inside it.
            dialogState.costPanel = new StackPanel
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };

            dialogState.costPanel.Children.Add(new TextBlock
            {
                Text = LangManager.GetLine("fly13EnterTheActualPurchasePrice"),
                FontSize = 11.5,
                Foreground = WpfNative.FormKit.MutedBrush(),
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            });

            // Pre-fills the estimate using a localized numeric format with invariant culture, so
            // the decimal separator does not follow the user's locale. When no estimate exists, it
            // falls back to another localized line instead.
            dialogState.txtCost = new TextBox
            {
                Text = ((estimatedCost > decimal.Zero) ? estimatedCost.ToString(LangManager.GetLine("flyCostFormat"), CultureInfo.InvariantCulture) : LangManager.GetLine("xy10")),
                FontSize = 14.0,
                FontWeight = FontWeights.Bold,
                Height = 36.0,
                Padding = new Thickness(10.0, 4.0, 10.0, 4.0),
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = WpfNative.FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1.5)
            };

            dialogState.costPanel.Children.Add(dialogState.txtCost);
            content.Children.Add(dialogState.costPanel);
            dialogState.lblErr = new TextBlock
            {
                Text = LangManager.GetLine("xy10"),
                FontSize = 11.0,
                Foreground = Brushes.Crimson,
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            };
            
            content.Children.Add(dialogState.lblErr); 
            // Each radio button gets its own handler, which runs only when that button becomes
            // checked.
            fixedCostRadio.Checked += new RoutedEventHandler(dialogState.ShowFixedCost);
            serviceCostRadio.Checked += new RoutedEventHandler(dialogState.ShowServiceCost);
            // Confirm is also stored as a plain Action, so code that holds dialogState can trigger
            // the same confirm path as the button.
            dialogState.submit = new Action(dialogState.Confirm);

            StackPanel buttonRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Button confirmButton = WpfNative.FormKit.PrimaryButton(LangManager.GetLine("flyIConfirmTheActualPurchasePrice"), 150.0);
            confirmButton.Height = 34.0;
            confirmButton.Click += new RoutedEventHandler(dialogState.Submit);
            Button closeButton = WpfNative.FormKit.SecondaryButton(LangManager.GetLine("xy65"), 100.0);
            closeButton.Height = 34.0;
            closeButton.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
            closeButton.Click += new RoutedEventHandler(dialogState.CloseDialog);
            buttonRow.Children.Add(confirmButton);
            buttonRow.Children.Add(closeButton);
            
            content.Children.Add(buttonRow);
            // PreviewKeyDown on the window sees key presses before the focused control does, so
            // the state's key handler can act on keys typed into the cost box.
            dialogState.win.PreviewKeyDown += new KeyEventHandler(dialogState.HandleKeyDown);
            dialogState.win.Loaded += new RoutedEventHandler(dialogState.FocusCostInput);
            border.Child = content;
            dialogState.win.Content = border;
            // Blocks until the window closes. The results below are read only after that.
            dialogState.win.ShowDialog();

            if (!dialogState.confirmed)
            {
                return false;
            }
            else
            {
                isService = dialogState.isServiceSelected;
                enteredCost = dialogState.enteredCost;
                return true;
            }
        }

        /// <summary>
        /// A saved invoice (InvoiceID &gt; 0) never counts as prices-include-tax here. A new
        /// invoice counts if the checkbox is ticked or if the VAT service reports the setting as on
        /// for the invoice date.
        /// </summary>
        private bool IsPricesIncludeTaxApplicable(DateTime? invoiceDate)
        {
            if (!(xInvoice == null) && xInvoice.InvoiceID > 0)
            {
                return false;
            }

            return ((chkPricesIncludeTax != null) && chkPricesIncludeTax.Checked) || InvoiceVatService.GetPricesIncludeTaxAt(invoiceDate);
        }

        /// <summary>
        /// A saved invoice shows its stored flag with the checkbox locked. A new invoice takes the
        /// VAT service default and stays editable. Errors are logged and shown as an alert, not
        /// rethrown.
        /// </summary>
        private void ApplyPricesIncludeTaxState(bool isExistingInvoice)
        {
            try
            {
                if (chkPricesIncludeTax == null)
                {
                    return;
                }
                
                if (isExistingInvoice)
                {
                    chkPricesIncludeTax.Checked = xInvoice != null && xInvoice.PricesIncludeTax;
                    chkPricesIncludeTax.Enabled = false;
                }
                else
                {
                    chkPricesIncludeTax.Checked = InvoiceVatService.GetPricesIncludeTaxDefault();
                    chkPricesIncludeTax.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, LangManager.GetLine("flyPricesIncludingTaxError"), LangManager.GetLine("xy10"), null, LangManager.GetLine("fly17TheUserInterfaceTaxStatus"), null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert(LangManager.GetLine("flyATaxPriceError"));
            }
        }

        /// <summary>
        /// Returns true only when _hdrTaxAmount actually changed, so the caller knows to refresh
        /// totals. failed is set to true only when an exception was caught. Every early exit leaves
        /// the header tax untouched.
        /// </summary>
        private bool RecalculateHeaderVat(out bool failed)
        {
            failed = false;
            try
            {
                DataTable lines = Lines;
                if (lines == null || lines.Rows.Count == 0)
                {
                    return false;
                }

                // Invoices that point to an origin invoice keep their header tax as it is.
                if (xInvoice != null && xInvoice.OriginInvoiceID.GetValueOrDefault() > 0)
                {
                    return false;
                }

                int typeId = GetCurrentTypeId();
                string basisSignature = InvoiceVatService.BuildBasisSignature(lines, typeId, true);
                // The basis signature summarizes the lines for this type. When it matches the
                // signature from the last seed and a positive tax is already set, recomputing is
                // skipped.
                if (_hdrTaxAmount > decimal.Zero && string.Equals(_vatSeedBasisSignature, basisSignature, StringComparison.Ordinal))
                {
                    return false;
                }

                DateTime date = SafeConvert.ToDateTime(deDate.EditValue);
                // DateTime.MinValue from the editor is treated as no date and passed on as null.
                DateTime? invoiceDate = (date != DateTime.MinValue) ? ((DateTime?)date) : null;
                bool pricesIncludeTax = IsPricesIncludeTaxApplicable(invoiceDate);
                InvoiceVatService.VatComputation vatComputation = new InvoiceVatService().ComputeExpected(lines, typeId, _hdrDiscount, useDocumentAmounts: true, invoiceDate, pricesIncludeTax);
                if (vatComputation == null || !vatComputation.Applicable || vatComputation.ExpectedTax <= decimal.Zero)
                {
                    return false;
                }

                // The signature is stored before the branches below, so even a blocked or
                // unchanged result marks this basis as seeded.
                _vatSeedBasisSignature = basisSignature;
                if (pricesIncludeTax)
                {
                    // When prices include tax, the header tax is cleared instead of being set. It
                    // then sits at zero, so the skip check above does not apply on the next call
                    // and the computation runs again. The return value is true only if a non-zero
                    // tax was cleared.
                    bool taxWasNonZero = _hdrTaxAmount != decimal.Zero;
                    _hdrTaxAmount = decimal.Zero;
                    return taxWasNonZero;
                }
                DateTime? dateTime;
                // For a saved invoice, a retroactive tax stamp block from the VAT service leaves
                // the amount as it is. The block date it returns is not used here.
                if (xInvoice != null && xInvoice.InvoiceID > 0 && InvoiceVatService.IsRetroactiveTaxStampBlocked(xInvoice.InvoiceID, xInvoice.InvoiceDate, out dateTime))
                {
                    return false;
                }
                if (_hdrTaxAmount == vatComputation.ExpectedTax)
                {
                    return false;
                }

                _hdrTaxAmount = vatComputation.ExpectedTax;
                return true;
            }
            catch (Exception ex)
            {
                failed = true;
                MelroliaErrorHandling.ShowErrorAlert(ex, LangManager.GetLine("flyRecalcTaxError"), this, MelroliaErrorCategory.Accounting, LangManager.GetLine("fly18UserInterfaceRecalculatingTheTaxOnTheInvoice"));
                return false;
            }
        }
        /// <summary>
        /// Copies the checkbox into the invoice model unless the form is read-only. Without a
        /// checkbox or an invoice, it does nothing.
        /// </summary>
        private void SavePricesIncludeTax(bool readOnly)
        {
            if (chkPricesIncludeTax == null || xInvoice == null)
            {
                return;
            }

            if (!readOnly)
            {
                xInvoice.PricesIncludeTax = chkPricesIncludeTax.Checked;
            }
        }

        private void ClearInspectorState()
        {
            _inspectorSaleTiers.Clear();
            _pendingInspectorMasterPrices.Clear();
        }

        /// <summary>
        /// Only Sale and ServiceSale rows may change the master sale price, and only when the row's
        /// assembly id is zero or less. A missing assembly value counts as 0 through the default
        /// passed to GetIntCell.
        /// </summary>
        private bool CanAdjustSalePrice(DataRow row)
        {
            int invoiceTypeCode = GetCurrentTypeId();
            return (invoiceTypeCode == InvoiceTypePolicy.Sale || invoiceTypeCode == InvoiceTypePolicy.ServiceSale) && GetIntCell(row, LangManager.GetLine("flyAssemblyId"), 0) <= 0;
        }

        private bool CanAdjustPriceFor(DataRow row)
        {
            // Price edits are refused for purchase-priced types and on assembly rows.
            return !IsPurchasePricedType(GetCurrentTypeId()) && GetIntCell(row, LangManager.GetLine("flyAssemblyId"), 0) <= 0;
        }

        /// <summary>
        /// Runs the queued master-price changes from PromptTierChange.
        /// </summary>
        private void CommitPendingPriceChanges()
        {
            if (_pendingInspectorMasterPrices.Count == 0)
            {
                return;
            }

            // The queue is copied and cleared before processing, so every entry is tried at most
            // once even if an item throws.
            List<FrmInvoicePro.PendingInspectorMasterPrice> pending = _pendingInspectorMasterPrices.ToList();
            _pendingInspectorMasterPrices.Clear();
            List<string> validationFailures = new List<string>();
            foreach (FrmInvoicePro.PendingInspectorMasterPrice item in pending)
            {
                DataRow row = item.Row;
                // An entry is skipped when its row was deleted or detached, the row's unit
                // changed, or the row's sale price no longer equals the price recorded when the
                // entry was queued. It is also skipped when the row can no longer adjust its sale
                // price.
                if (row == null || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached || SafeConvert.ToInt(row[LangManager.GetLine("ItemUnitId")]) != item.UnitId || !(SafeConvert.ToDecimal(row[LangManager.GetLine("SalePrice")]) == item.DocumentPrice) || !CanAdjustSalePrice(row))
                {
                    continue;
                }

                try
                {
                    ApplyBulkPriceTier(row, item.UnitId, item.Tier, item.DocumentPrice, item.ExpectedPriceBC);
                }
                catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    // Validation failures are collected as item title plus message and shown
                    // together in one warning after the loop. Other errors are reported one by
                    // one, and the loop goes on with the next entry.
                    validationFailures.Add(GetTextCell(row, LangManager.GetLine("fly2Title"), LangManager.GetLine("xy32")) + LangManager.GetLine("xy32") + ex.Message);
                }
                catch (Exception exception)
                {
                    MelroliaUiGuard.Report(exception, LangManager.GetLine("flyCommitInvoice"), LangManager.GetLine("xy10"), LangManager.GetLine("flyUpgradingTheInvoice"), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
            }

            if (validationFailures.Count > 0)
            {
                MelroliaDialogs.Warn(this, LangManager.GetLine("flyCommitInvoice"), LangManager.GetLine("flyCommitTitle") + Environment.NewLine + string.Join(Environment.NewLine, validationFailures));
            }
        }

        /// <summary>
        /// A pinned tier wins only while the pinned unit id still equals the row's current unit.
        /// For example, a row pinned as (unit 7, tier 3) whose unit is changed to 9 falls through.
        /// The form-level tier is used when it lies between 1 and 4, and GetEffectiveTier
        /// otherwise.
        /// </summary>
        private int ResolveSaleTier(DataRow row)
        {
            if (_inspectorSaleTiers.TryGetValue(row, out var pinned) && pinned.Item1 == SafeConvert.ToInt(row[LangManager.GetLine("ItemUnitId")]))
            {
                return pinned.Item2;
            }

            int tier = GetPriceTier();
            if (tier < 1 || tier > 4)
            {
                return GetEffectiveTier();
            }

            return tier;
        }

        /// <summary>
        /// Delegates to CheckPermission with the change-price record check and the supervisor
        /// requirement, plus the localized texts for the prompt and for a denial.
        /// </summary>
        private bool HasPriceEditPermission()
        {
            return CheckPermission(DelegateCache.Instance.CanChangePriceRecord, DelegateCache.Instance.NeedsPriceChangeSupervisor, LangManager.GetLine("flyCurrentTierPriceChange"), LangManager.GetLine("xy32"), LangManager.GetLine("fly19YouDoNotHavePermissionToChangeThe"));
        }

        /// <summary>
        /// Switches a row's document price to its stored master price for the given tier.
        /// </summary>
        private void ApplySaleTier(DataRow row, int itemUnitId, int tier)
        {
            // A unit that differs from the row's unit, or a tier outside 1 to 4, throws an
            // exception marked user-facing. A missing permission instead returns quietly with
            // nothing changed.
            if (itemUnitId != SafeConvert.ToInt(row[LangManager.GetLine("ItemUnitId")]) || tier < 1 || tier > 4)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(LangManager.GetLine("fly20TheTierChangeRequestWasRejectedByThe")));
            }

            if (!HasPriceEditPermission())
            {
                return;
            }

            // The undo snapshot is taken before any cell changes, so undo restores the earlier
            // price.
            SaveUndoState(LangManager.GetLine("fly21PriceModeChangeToMasterTierPrice"));
            // _init is held true while the cells are written and restored to its prior value in
            // finally, even if a write throws.
            bool previousInit = _init;
            _init = true;
            try
            {
                // The tier column key is the "fly4A" line with the tier number appended, for
                // example tier 2 reads key "fly4A" + "2". The value there is in base currency:
                // SalePrice gets it converted from base currency, while the base-currency column
                // keeps it unconverted.
                decimal conv = GetDecimalValue2(row, LangManager.GetLine("fly4A") + tier.ToString());
                row[LangManager.GetLine("SalePrice")] = ConvertFromBaseCurrency(conv);
                row[LangManager.GetLine("fly23PriceBcL")] = conv;
                // Clears the manual-price flag, since the price now comes from the master tier,
                // and pins the tier for ResolveSaleTier.
                row[LangManager.GetLine("fly24ManualPriceC")] = false;
                _inspectorSaleTiers[row] = Tuple.Create(itemUnitId, tier);
            }
            finally
            {
                _init = previousInit;
            }

            // The grid handle is found from the row's index in its table. Then the row and the
            // invoice totals are recalculated, the form is marked dirty and the grid is redrawn.
            int rowHandle = gridView.GetRowHandle(row.Table.Rows.IndexOf(row));
            RecalculateGridRow(rowHandle);
            RecalculateInvoiceTotal();
            MarkDirty();
            gridView.RefreshData();
        }

        /// <summary>
        /// Writes a document price back to the item's master tier price through the bulk price
        /// service, then mirrors the result onto the row.
        /// </summary>
        private void ApplyBulkPriceTier(DataRow row, int itemUnitId, int tier, decimal documentPrice, decimal expectedPriceBc)
        {
            // The same guard as ApplySaleTier, including the user-facing exception. No permission
            // check is made here, and the only caller, CommitPendingPriceChanges, only passes rows
            // that pass CanAdjustSalePrice.
            if (itemUnitId != SafeConvert.ToInt(row[LangManager.GetLine("ItemUnitId")]) || tier < 1 || tier > 4)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(LangManager.GetLine("flyThePriceEditorChangeRequestWasRejected")));
            }

            // Converts from the document currency to base currency. It uses _baseCurrencyId when
            // positive and otherwise asks the currency UI for it, with the current exchange rate.
            decimal basePrice = ConvertToBase(documentPrice, GetDocumentCurrencyId(), (_baseCurrencyId > 0) ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId(), GetExchangeRateValue());
            BulkPriceResult bulkPriceResult = new BulkPriceUpdateService().Execute(new BulkPriceRequest
            {
                Fields = new List<BulkPriceField> { (BulkPriceField)tier },
                OnlyItemUnitIds = new List<int> { itemUnitId },
                AbsoluteSalePrice = basePrice,
                ExpectedSalePrice = expectedPriceBc,
                Scope = new BulkPriceScope
                {
                    DefaultUnitOnly = false,
                    DisplayText = LangManager.GetLine("flyMasterTierChangeInSalePrice") + GetTierName(tier)
                }
            });
            if (!bulkPriceResult.Success)
            {
                // A failed result is thrown as a user-facing exception, so
                // CommitPendingPriceChanges lists its message among the validation failures
                // instead of reporting it as an error.
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(bulkPriceResult.Message));
            }

            // Only after the service succeeds are the row's tier cell and the pin updated, so a
            // failure leaves the row as it was.
            row[LangManager.GetLine("fly4A") + tier.ToString()] = basePrice;
            _inspectorSaleTiers[row] = Tuple.Create(itemUnitId, tier);
            // Writes an audit record with tier, item, unit, old and new base prices, invoice
            // number and user name. Any exception from this block is caught and dropped, so it
            // does not reach the caller after the price change succeeded.
            try
            {
                string itemTitle = GetTextCell(row, LangManager.GetLine("fly2Title"), LangManager.GetLine("xy32"));
                string unitName = GetTextCell(row, LangManager.GetLine("fly25Volume"), LangManager.GetLine("xy10"));
                string tierName = GetTierName(tier);
                string invoiceNo = txtInvoiceNo?.Text ?? LangManager.GetLine("xy10");
                new SystemRecord().Insert(LangManager.GetLine("flyAuditTheBaseUnitMasterTierPrice"), string.Format(LangManager.GetLine("flyAuditMasterTierPriceFormat"), tierName, itemTitle, unitName, expectedPriceBc, basePrice, invoiceNo, global::App.AppSettings2.Default.CurrUserName), SystemRecord.RecordLevel.Type1, LangManager.GetLine("flyAuditSource"), LangManager.GetLine("flyAuditEntity"), itemUnitId.ToString(), null, null, null, default(DateTime?), null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true to let the caller go on and false to stop it. Rows without a unit,
        /// system-usage rows and purchase-priced types pass without a prompt.
        /// </summary>
        private bool PromptTierChange(DataRow row)
        {
            // The matcher holds the row so its MatchesRow method can serve as the RemoveAll
            // predicate below.
            FrmInvoicePro.ItemPickerRowMatcher showInspectorUnitTierPrompt = new FrmInvoicePro.ItemPickerRowMatcher();
            showInspectorUnitTierPrompt.row = row;
            try
            {
                if (showInspectorUnitTierPrompt.row == null)
                {
                    return true;
                }

                // Missing columns are treated as unit 0 and not system usage, which lets the
                // caller go on.
                int itemUnitId = ((!showInspectorUnitTierPrompt.row.Table.Columns.Contains(LangManager.GetLine("ItemUnitId"))) ? 0 : SafeConvert.ToInt(showInspectorUnitTierPrompt.row[LangManager.GetLine("ItemUnitId")]));
                bool isSystemUsage = showInspectorUnitTierPrompt.row.Table.Columns.Contains(LangManager.GetLine("SystemUsageType")) && SafeConvert.ToBoolean(showInspectorUnitTierPrompt.row[LangManager.GetLine("SystemUsageType")]);
                // Both flags are already computed, so the non-short-circuit | gives the same
                // result as ||.
                if (itemUnitId <= 0 | isSystemUsage)
                {
                    return true;
                }

                int typeId = GetCurrentTypeId();
                if (IsPurchasePricedType(typeId))
                {
                    return true;
                }

                bool needsPriceEditPermission;
                // Sale, SaleReturn and StockIssue require the price-edit permission. Any other
                // non-purchase type reaches the prompt without that check.
                switch (typeId)
                {
                    default:
                        needsPriceEditPermission = typeId == InvoiceTypePolicy.StockIssue;
                        break;
                    case InvoiceTypePolicy.Sale:
                    case InvoiceTypePolicy.SaleReturn:
                        needsPriceEditPermission = true;
                        break;
                }

                if (needsPriceEditPermission && !HasPriceEditPermission())
                {
                    return false;
                }

                int tier = ResolveSaleTier(showInspectorUnitTierPrompt.row);
                decimal conv = GetDecimalValue2(showInspectorUnitTierPrompt.row, LangManager.GetLine("fly4A") + tier.ToString());
                // The second option is offered only when the row can adjust its sale price and the
                // user has both edit and change-price rights on items. Otherwise the dialog offers
                // a single option.
                bool canChangeMasterPrice = CanAdjustSalePrice(showInspectorUnitTierPrompt.row) && PermissionService.For(LangManager.GetLine("ItemsPermissionCode")).CanEdit && PermissionService.For(LangManager.GetLine("ItemsPermissionCode")).CanChangePrice;
                // Hides the details flyout before the modal choice opens.
                flyDetails?.HideImmediately();
                int choice = MelroliaDialogs.Choose(this, LangManager.GetLine("flyChangeMasterTierPrice_Title"), LangManager.GetLine("flyTheFFormatOfTheInspector") + GetTierName(tier) + LangManager.GetLine("flyOnStockFormatProductItem") + GetTextCell(showInspectorUnitTierPrompt.row, LangManager.GetLine("fly2Title"), LangManager.GetLine("xy32")) + LangManager.GetLine("fly9DoYouWantToChangeItPermanentlyToTheVolume"), canChangeMasterPrice ? new string[2]
                {
                    LangManager.GetLine("flyPermanentlyChangeMasterTierPrice"),
                    LangManager.GetLine("fly26BackToMainArticlePrice")
                } : new string[1] { LangManager.GetLine("flyPermanentlyChangeMasterTierPrice") });
                // A negative choice stops the caller. Any other choice first removes this row's
                // queued entries, so a row never has more than one pending change.
                if (choice < 0)
                {
                    return false;
                }

                _pendingInspectorMasterPrices.RemoveAll(showInspectorUnitTierPrompt.MatchesRow);
                // Choice 1 queues a master-price change. It records the current document price and
                // the tier's base price, which CommitPendingPriceChanges later uses to detect that
                // the row changed. It also pins the tier to the row.
                if (choice == 1)
                {
                    _pendingInspectorMasterPrices.Add(new FrmInvoicePro.PendingInspectorMasterPrice
                    {
                        Row = showInspectorUnitTierPrompt.row,
                        UnitId = itemUnitId,
                        Tier = tier,
                        DocumentPrice = SafeConvert.ToDecimal(showInspectorUnitTierPrompt.row[LangManager.GetLine("SalePrice")]),
                        ExpectedPriceBC = conv
                    });
                    _inspectorSaleTiers[showInspectorUnitTierPrompt.row] = Tuple.Create(itemUnitId, tier);
                }

                return true;
            }
            catch (Exception exception)
            {
                MelroliaUiGuard.Report(exception, LangManager.GetLine("flyChangeMasterTierPriceTitle"), LangManager.GetLine("xy10"), LangManager.GetLine("fly27ShowingPriceChangeOptionsFromTheVolume"), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Always returns an InvoiceItemInfo. Any exception is swallowed, leaving whatever fields
        /// were filled before it.
        /// </summary>
        internal static FrmInvoicePro.InvoiceItemInfo LoadItemDetails(int itemId, int itemUnitId, int storeId, string barcode, string medicalProfile = null)
        {
            FrmInvoicePro.InvoiceItemInfo info = new FrmInvoicePro.InvoiceItemInfo { ItemId = itemId };
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // With no item id but a unit id, the item id is looked up from the unit. If
                    // the lookup finds nothing, the id stays as passed and the method returns
                    // early below.
                    if (itemId <= 0 && itemUnitId > 0)
                    {
                        object itemIdValue = db.ExecuteScalar(LangManager.GetLine("Sql_Item_GetIdByItemUnit"), new MySqlParameter[] { new MySqlParameter(LangManager.GetLine("@ItemUnitId"), itemUnitId) });
                        if (itemIdValue != null && itemIdValue != DBNull.Value)
                        {
                            itemId = Convert.ToInt32(itemIdValue);
                        }

                        info.ItemId = itemId;
                    }

                    if (itemId <= 0)
                    {
                        return info;
                    }

                    DataTable itemFlagsTable = new DataTable();
                    db.GetData(LangManager.GetLine("SqlTracksSerialCheck"), new MySqlParameter[] { new MySqlParameter(LangManager.GetLine("@ItemId"), itemId), new MySqlParameter(LangManager.GetLine("@ItemUnitId"), itemUnitId) }, itemFlagsTable);
                    bool isDrug = false;
                    if (itemFlagsTable.Rows.Count > 0)
                    {
                        DataRow itemFlagsRow = itemFlagsTable.Rows[0];
                        info.ItemType = SafeConvert.ToInt(itemFlagsRow[LangManager.GetLine("fly28IsServiceField")]);
                        info.TracksSerial = SafeConvert.ToBoolean(itemFlagsRow[LangManager.GetLine("fly29TracksSerialField")]);
                        isDrug = SafeConvert.ToBoolean(itemFlagsRow[LangManager.GetLine("fly30IsDrugField")]);
                        string systemKind = Convert.ToString(itemFlagsRow[LangManager.GetLine("SystemKind")] ?? string.Empty);
                        string unitName = Convert.ToString(itemFlagsRow[LangManager.GetLine("flyUnitName")] ?? string.Empty);
                        // An item counts as packaging when its system kind contains the packaging
                        // key text (ignoring case) or its trimmed unit name equals the package
                        // name.
                        info.IsPackaging = systemKind.IndexOf(LangManager.GetLine("fly31PACKAGE"), StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(unitName.Trim(), LangManager.GetLine("flyPackage"), StringComparison.CurrentCultureIgnoreCase);
                    }

                    // Item type 1 is a service. The badge is chosen by precedence: service first,
                    // then packaging, then type 3, then type 5, and goods for anything else.
                    // Without a flags row, ItemType stays 0 and the badge is goods.
                    info.IsService = info.ItemType == 1;
                    if (info.IsService)
                    {
                        info.NatureBadgeText = LangManager.GetLine("fly32ItIsTheService");
                    }
                    else if (info.IsPackaging)
                    {
                        info.NatureBadgeText = LangManager.GetLine("fly33Packaging");
                    }
                    else if (info.ItemType == 3)
                    {
                        info.NatureBadgeText = LangManager.GetLine("fly34Consumables");
                    }
                    else if (info.ItemType == 5)
                    {
                        info.NatureBadgeText = LangManager.GetLine("fly35AssemblyProduct");
                    }
                    else
                    {
                        info.NatureBadgeText = LangManager.GetLine("fly31Goods");
                    }

                    bool measureGroupVisible = MelroliaBusinessTypeService.IsSectorGroupVisible(LangManager.GetLine("ChkQatr"));
                    bool isPharmacyOrComprehensive = MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Pharmacy) || MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive);
                    bool expiryBatchesVisible = MelroliaBusinessTypeService.IsExpiryBatchesVisible();
                    bool serialGroupVisible = MelroliaBusinessTypeService.IsSectorGroupVisible(LangManager.GetLine("ChkMawadKala"));
                    bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                    // Business-type visibility overrides the flags: serial tracking is turned off
                    // when the serial group is hidden. When inventory is hidden, every non-service
                    // badge becomes the generic item text.
                    if (!serialGroupVisible)
                    {
                        info.TracksSerial = false;
                    }

                    if (!inventoryVisible && !info.IsService)
                    {
                        info.NatureBadgeText = LangManager.GetLine("fly36Item");
                    }

                    if (measureGroupVisible)
                    {
                        MeasureItemInfo measureItemInfo = MeasureItemService.GetByItem(itemId);
                        // Only a measure entry with a positive per-piece measure marks an area
                        // item. The badge shows that measure with the base unit name, or a
                        // localized fallback when no name is set.
                        if (measureItemInfo != null && measureItemInfo.MeasurePerPiece > decimal.Zero)
                        {
                            info.IsAreaItem = true;
                            string baseUnitName = ((measureItemInfo.BaseUnit != null && !string.IsNullOrWhiteSpace(measureItemInfo.BaseUnit.UnitName)) ? measureItemInfo.BaseUnit.UnitName : LangManager.GetLine("flyCoin"));
                            info.AreaBadgeText = string.Format(LangManager.GetLine("flyUnitPriceHintFormat"), measureItemInfo.MeasurePerPiece, baseUnitName);
                        }
                    }

                    // A medical profile marks the item as drug or expiry only for pharmacy or
                    // comprehensive businesses. No drug badge appears unless expiry batches are
                    // visible.
                    bool drugByMedicalProfile = isPharmacyOrComprehensive && !string.IsNullOrWhiteSpace(medicalProfile);
                    // An item is marked drug or expiry when it is type 4, is flagged as a drug, or
                    // has a medical profile, and only when expiry batches are visible. The badge
                    // text depends on whether the medical profile triggered it.
                    if (expiryBatchesVisible && (info.ItemType == 4 || isDrug || drugByMedicalProfile))
                    {
                        info.IsDrugOrExpiry = true;
                        info.DrugBadgeText = (drugByMedicalProfile ? LangManager.GetLine("fly37TheTypedBarcodeIsTheProductCode") : LangManager.GetLine("fly38ReceiptControlledDrugGroup"));
                    }

                    // Extra barcodes exclude the barcode already shown and repeat entries, both
                    // compared ignoring case, and skip blank values.
                    string shownBarcode = (barcode ?? string.Empty).Trim();
                    DataTable barcodesTable = new DataTable();
                    db.GetData(LangManager.GetLine("fly39SqlEanForDisplay"), new MySqlParameter[] { new MySqlParameter(LangManager.GetLine("@ItemId"), itemId) }, barcodesTable);
                    foreach (DataRow barcodeRow in barcodesTable.Rows)
                    {
                        string extraBarcode = Convert.ToString(barcodeRow[LangManager.GetLine("Barcode")] ?? string.Empty).Trim();
                        if (extraBarcode.Length > 0 && !string.Equals(extraBarcode, shownBarcode, StringComparison.OrdinalIgnoreCase) && !info.ExtraBarcodes.Contains(extraBarcode, StringComparer.OrdinalIgnoreCase))
                        {
                            info.ExtraBarcodes.Add(extraBarcode);
                        }
                    }

                    DataTable unitsTable = new DataTable();
                    db.GetData(LangManager.GetLine("flyItemCartToShowMeTheReimbursementUnits"), new MySqlParameter[] { new MySqlParameter(LangManager.GetLine("@ItemId"), itemId) }, unitsTable);
                    DataTable balancesTable = new DataTable();
                    db.GetData(LangManager.GetLine("flyStockBalanceUnitConversionQuery"), new MySqlParameter[] { new MySqlParameter(LangManager.GetLine("@ItemId"), itemId), new MySqlParameter(LangManager.GetLine("@StoreId"), storeId) }, balancesTable);
                    // Takes the base quantity from the first balance row whose store matches
                    // storeId. It stays zero when no row matches.
                    decimal baseQtyInStore = default(decimal);
                    foreach (DataRow balanceRow in balancesTable.Rows)
                    {
                        if (SafeConvert.ToInt(balanceRow[LangManager.GetLine("@StoreId")]) == storeId)
                        {
                            baseQtyInStore = SafeConvert.ToDecimal(balanceRow[LangManager.GetLine("QuanForStockBalanceQuery")]);
                            break;
                        }
                    }

                    foreach (DataRow unitRow in unitsTable.Rows)
                    {
                        // A factor of zero or less is treated as 1 to avoid dividing by zero. For
                        // example, 24 base pieces with a factor of 12 give 2 available in that
                        // unit.
                        decimal unitFactor = SafeConvert.ToDecimal(unitRow[LangManager.GetLine("flyCoefficientBeginning")]);
                        if (unitFactor <= decimal.Zero)
                        {
                            unitFactor = decimal.One;
                        }

                        decimal availableInCurrentStore = baseQtyInStore / unitFactor;
                        info.Units.Add(new FrmInvoicePro.ItemUnit
                        {
                            ItemUnitId = SafeConvert.ToInt(unitRow[LangManager.GetLine("ItemUnitId")]),
                            UnitName = Convert.ToString(unitRow[LangManager.GetLine("fly25Volume")] ?? LangManager.GetLine("fly40Unit")).Trim(),
                            UnitFactor = unitFactor,
                            Barcode = Convert.ToString(unitRow[LangManager.GetLine("Barcode")] ?? string.Empty).Trim(),
                            AvailableInCurrentStore = availableInCurrentStore
                        });
                    }

                    // One balance entry per store row, listing the quantity in every unit joined
                    // by a localized separator. With no units, the base quantity is shown with
                    // three decimals.
                    foreach (DataRow storeRow in balancesTable.Rows)
                    {
                        int rowStoreId = SafeConvert.ToInt(storeRow[LangManager.GetLine("@StoreId")]);
                        string storeName = Convert.ToString(storeRow[LangManager.GetLine("fly41CompanyNameField")] ?? (LangManager.GetLine("flyWarehouse") + rowStoreId.ToString())).Trim();
                        decimal baseQty = SafeConvert.ToDecimal(storeRow[LangManager.GetLine("QuanForStockBalanceQuery")]);
                        List<string> unitQuantities = new List<string>();
                        foreach (FrmInvoicePro.ItemUnit unit in info.Units)
                        {
                            decimal qtyInUnit = ((unit.UnitFactor > decimal.Zero) ? (baseQty / unit.UnitFactor) : baseQty);
                            unitQuantities.Add(string.Format(LangManager.GetLine("fly42BasicNotationFormat"), qtyInUnit, unit.UnitName));
                        }

                        info.StoreBalances.Add(new FrmInvoicePro.StoreBalance
                        {
                            StoreId = rowStoreId,
                            StoreName = storeName,
                            BaseQty = baseQty,
                            FormattedByUnits = ((unitQuantities.Count > 0) ? string.Join(LangManager.GetLine("fly43"), unitQuantities) : baseQty.ToString(LangManager.GetLine("fly44f3")))
                        });
                    }

                    // When inventory is hidden, the store balances are dropped after being built.
                    if (!inventoryVisible)
                    {
                        info.StoreBalances.Clear();
                    }
                }
            }
            catch
            {
            }

            return info;
        }

        /// <summary>
        /// Builds a small rounded badge. Each call creates new brushes from the given colours.
        /// </summary>
        private static Border CreateBadge(string text, Color background, Color borderColor, Color foreground)
        {
            return new Border
            {
                Background = new SolidColorBrush(background),
                BorderBrush = new SolidColorBrush(borderColor),
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(6.0),
                Padding = new Thickness(7.0, 2.0, 7.0, 2.0),
                Margin = new Thickness(0.0, 0.0, 5.0, 3.0),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = WpfNative.FormKit.UiFont(),
                    Foreground = new SolidColorBrush(foreground)
                }
            };
        }
    }
}
