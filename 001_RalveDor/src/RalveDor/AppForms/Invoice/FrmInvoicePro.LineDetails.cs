/*
 * Keeps the invoice's line rows and the item details flyout in step with the grid. FindMatchingRow
 * finds a line that a new pick can merge into, UpdateLineAmounts adds quantity to such a line, and
 * AddLineRow builds a new one. Both then call UpdateLineCurrencyValues, as RecalculateGridRow does
 * after a cell edit, to refresh the base and document currency columns. RecalculateInvoiceTotal
 * sums the ma() column over live rows. The pick contexts, _currentTier and the permission record
 * are shared with the rest of the form. The flyout is built once, filled for the focused row, and
 * can append medical profile text and pharmacy alternatives read through cached schema probes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {

        /// <summary>
        /// Returns the first row whose mZ() cell equals itemUnitId and whose UnitIdField cell
        /// equals storeId. The row's mp() and mF() cells must also equal the pending pick's
        /// composition id and selection mode, which read as 0 when there is no pending pick.
        /// Returns null when nothing matches, so the caller adds a new line.
        /// </summary>
        private DataRow FindMatchingRow(DataTable t, int itemUnitId, int storeId)
        {
            // A pending scale label that forbids merging makes every lookup miss, so each scanned
            // label becomes its own line.
            if (_pendingScaleLabelContext != null && _pendingScaleLabelContext.PreventMergeLines)
                return null;

            int wantedCompositionId = _pendingPickedItemContext?.CompositionID ?? 0;
            int wantedMode = _pendingPickedItemContext?.PickerSelectionMode ?? 0;
            return t.AsEnumerable().FirstOrDefault(r =>
                SafeConvert.ToInt(r[Localization2.UiStrings.mZ()]) == itemUnitId &&
                 SafeConvert.ToInt(r[Localization2.UiStrings.UnitIdField()]) == storeId &&
                 SafeConvert.ToInt(r[Messages.MessageTexts.mp()]) == wantedCompositionId &&
                 SafeConvert.ToInt(r[Messages.MessageTexts.mF()]) == wantedMode);
        }

        /// <summary>
        /// Merges another pick into an existing line. The row's quantity grows by qty, its prices
        /// are overwritten with the new ones, and every derived amount is recomputed from them.
        /// </summary>
        private void UpdateLineAmounts(DataRow dr, decimal qty, decimal price, decimal pCost,
            decimal pRetail, decimal pAgent, decimal pOwner)
        {
            // Column preparation runs with the row's table before the null check.
            PrepareTableColumns(dr?.Table);
            if (dr == null) return;

            // The quantity is added to the existing value, not replaced. Example: a line holding 2
            // picked again with qty 3 becomes 5.
            decimal newQ = SafeConvert.ToDecimal(dr[Localization2.UiStrings.QuantityField()]) + qty;
            dr[Localization2.UiStrings.QuantityField()] = newQ;
            dr[Localization2.UiStrings.IF()] = ConvertFromBaseCurrency(price);
            if (dr.Table.Columns.Contains(Localization2.UiStrings.kwW()))
                dr[Localization2.UiStrings.kwW()] = price;
            dr[Localization2.UiStrings.aXz()] = pCost;
            dr[Localization2.UiStrings.axA()] = pRetail;
            dr[Localization2.UiStrings.axa()] = pAgent;
            dr[Localization2.UiStrings.axB()] = pOwner;
            // PriceField comes from GetRowSalePrice, which reads the row after the tier price
            // columns above have been written, so those writes must come first.
            dr[Localization2.UiStrings.PriceField()] = GetLineSalePrice(dr);

            decimal _tax = SafeConvert.ToDecimal(dr[Localization2.UiStrings.DiscountField()]);
            bool _isFree = SafeConvert.ToBoolean(dr[Localization2.UiStrings.ly()]);
            // The amount from ComputeLineUnitPrice is subtracted as a second deduction next to the
            // DiscountField value. Example: newQ 5, price 10, DiscountField 4 and this amount 1
            // give a total of 45, and a free line gives 0.
            decimal _discountApplied = ComputeLineUnitPrice(dr);
            dr[Localization2.UiStrings.TotalField()] = _isFree ? 0m
                : Math.Max(0m, newQ * SafeConvert.ToDecimal(dr[Localization2.UiStrings.PriceField()]) - _tax - _discountApplied);

            int typeId = GetCurrentTypeId();
            // For these three types the IF() cell is rebuilt as total divided by quantity. With
            // the example above it becomes 45 / 5 = 9, and ma() then becomes 9 * 5 = 45.
            if (typeId == InvoiceTypePolicy.Purchase || typeId == InvoiceTypePolicy.PurchaseReturn || typeId == InvoiceTypePolicy.OpeningGoods)
                dr[Localization2.UiStrings.IF()] = DivideRounded(newQ, SafeConvert.ToDecimal(dr[Localization2.UiStrings.TotalField()]));

            dr[Localization2.UiStrings.ma()] = SafeConvert.ToDecimal(dr[Localization2.UiStrings.IF()]) * newQ;
            // The pending pick values and line behavior are applied with false, meaning an
            // existing row. AddLineRow passes true for a new one.
            ApplyPendingPickedItemValues(dr, false);
            ApplyLineBehavior(dr, false);
            UpdateLineCurrencyValues(dr);
            // The audit entry is written only when CanAuditEdit allows it, and it uses the row
            // summary taken after every recalculation.
            if (CanAuditEdit()) LogInvoiceAction(Localization2.UiStrings.cGU(), BuildRowSummary(dr) + Messages.MessageTexts.Qo());
        }
        /// <summary>
        /// Add a new line to the invoice DataTable.
        /// </summary>
        private void AddLineRow(DataTable t, int itemUnitId, int storeId,
            string itemArName, string itemEnName, string unitName,
            decimal qty, decimal salePrice, decimal price, decimal pCost, decimal pRetail, decimal pAgent, decimal pOwner)
        {
            // Columns are prepared before NewRow so that every column written below exists in the
            // new row's schema.
            PrepareTableColumns(t);
            var r = t.NewRow();
            // Both id-like cells start at 0, which marks the line as not yet saved.
            r[Localization2.UiStrings.adF()] = 0;
            r[Localization2.UiStrings.mG()] = 0;
            r[Localization2.UiStrings.hW()] = itemUnitId;
            r[Localization2.UiStrings.UnitIdField()] = storeId;
            // The ItemID from the pending pick wins when it is positive. Otherwise the item id is
            // looked up from storeId.
            if (r.Table.Columns.Contains(Localization2.UiStrings.bot()))
                r[Localization2.UiStrings.bot()] = _pendingPickedItemContext?.ItemID > 0 ? _pendingPickedItemContext.ItemID : LoadItemIdByItemUnitId(storeId);
            // Missing names are stored as EmptyValueText so the cells never hold null.
            r[Localization2.UiStrings.MZ()] = itemArName ?? Localization2.UiStrings.EmptyValueText();
            r[Localization2.UiStrings.ItemCodeField()] = itemEnName ?? Localization2.UiStrings.EmptyValueText();
            r[Localization2.UiStrings.ItemNameField()] = unitName ?? Localization2.UiStrings.EmptyValueText();
            // A zero or negative quantity is stored as 1, so a new line always carries some
            // quantity.
            r[Localization2.UiStrings.QuantityField()] = qty <= 0 ? 1m : qty;

            // A negative entered price is clamped to 0 before it feeds any of the price columns.
            decimal safePrice = price < 0 ? 0m : price;
            bool isPurchasePriced = IsPurchasePricedType(GetCurrentTypeId());
            // Price order: a positive salePrice wins. Otherwise purchase-priced types take the entered
            // price. Other types take the tier price: 2 retail, 3 agent, 4 owner, anything else
            // cost. Example: tier 3 with pAgent 0 and pCost 5 falls back to 5 below.
            decimal lineCostPrice = salePrice > 0m
                ? salePrice
                : (isPurchasePriced
                    ? safePrice
                    : (_currentTier == 2 ? pRetail : (_currentTier == 3 ? pAgent : (_currentTier == 4 ? pOwner : pCost))));
            // Outside purchase-priced types, a missing tier price falls back to cost, and then to the entered
            // price. The line price is therefore zero only when every source is zero.
            if (!isPurchasePriced && lineCostPrice <= 0m)
                lineCostPrice = pCost;
            // This second fallback applies to all types, so a purchase-priced line with no
            // salePrice and a zero entered price stays at 0.
            if (lineCostPrice <= 0m)
                lineCostPrice = safePrice;
            // The raw tier prices are kept on the row so that UpdateLineAmounts and
            // GetRowSalePrice can re-derive the price later.
            r[Localization2.UiStrings.aXz()] = pCost;
            r[Localization2.UiStrings.axA()] = pRetail;
            r[Localization2.UiStrings.axa()] = pAgent;
            r[Localization2.UiStrings.axB()] = pOwner;
            r[Localization2.UiStrings.kwW()] = safePrice;
            r[Messages.MessageTexts.Mn()] = lineCostPrice;
            r[Messages.MessageTexts.mg()] = safePrice;
            r[Messages.MessageTexts.MN()] = false;
            r[Localization2.UiStrings.KQN()] = false;
            // The IF() and PriceField cells hold document-currency values made by
            // ConvertFromBaseCurrency, while kwW(), Mn() and mg() keep the base-currency figures.
            r[Localization2.UiStrings.IF()] = ConvertFromBaseCurrency(safePrice);
            r[Localization2.UiStrings.PriceField()] = ConvertFromBaseCurrency(lineCostPrice);

            // Only Purchase, PurchaseReturn and OpeningGoods copy PriceField into IF(). StockIssue
            // and ConsumablePurchase are priced as purchases above, but they keep the converted
            // entered price here.
            int typeId = GetCurrentTypeId();
            if (typeId == InvoiceTypePolicy.Purchase || typeId == InvoiceTypePolicy.PurchaseReturn || typeId == InvoiceTypePolicy.OpeningGoods)
                r[Localization2.UiStrings.IF()] = r[Localization2.UiStrings.PriceField()];

            r[Localization2.UiStrings.DiscountField()] = 0m;
            r[Localization2.UiStrings.ly()] = false;

            // A new line has no discount yet, so its total is plain quantity times price. Example:
            // qty 0 becomes 1, and with price 8 both the total and, for purchase types, ma() are
            // 8.
            decimal q = SafeConvert.ToDecimal(r[Localization2.UiStrings.QuantityField()]);
            r[Localization2.UiStrings.TotalField()] = q * SafeConvert.ToDecimal(r[Localization2.UiStrings.PriceField()]);
            r[Localization2.UiStrings.ma()] = q * SafeConvert.ToDecimal(r[Localization2.UiStrings.IF()]);
            ApplyPendingPickedItemValues(r, true);
            ApplyLineBehavior(r, true);
            UpdateLineCurrencyValues(r);

            // The row joins the table only after every cell has been filled, so the grid never
            // shows a half-built line.
            t.Rows.Add(r);
            RefreshBatchVisibility();
            if (CanAuditEdit())
                LogInvoiceAction(Localization2.UiStrings.cGT(), BuildRowSummary(r));

            // Remembers the grid's last row as the newest line, or -1 when the grid is empty or
            // missing.
            _lastRowHandle = (gridView?.RowCount ?? 0) > 0 ? gridView.RowCount - 1 : -1;
        }

        /// <summary>
        /// Returns true for Purchase, PurchaseReturn, OpeningGoods, StockIssue and
        /// ConsumablePurchase, and false for every other type id.
        /// </summary>
        private static bool IsPurchasePricedType(int typeId)
        {
            if (typeId != InvoiceTypePolicy.Purchase && typeId != InvoiceTypePolicy.PurchaseReturn && typeId != InvoiceTypePolicy.OpeningGoods && typeId != InvoiceTypePolicy.StockIssue)
            {
                return typeId == InvoiceTypePolicy.ConsumablePurchase;
            }
            return true;
        }


        /// <summary>
        /// Returns dividend / divisor rounded to 7 places, with midpoints rounded away from zero.
        /// Example: DivideRounded(3, 10) gives 3.3333333. It returns 0 when either argument is zero
        /// or negative, so a line with no quantity never divides by zero.
        /// </summary>
        private static decimal DivideRounded(decimal divisor, decimal dividend)
        {
            if (divisor <= 0 || dividend <= 0)
            {
                return 0;
            }
            return Math.Round(dividend / divisor, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Delegates to GetRowSalePrice so that merge code and other callers share one source for a
        /// line's sale price.
        /// </summary>
        private decimal GetLineSalePrice(DataRow row)
        {
            return GetRowSalePrice(row);
        }

        /// <summary>
        /// Recomputes one grid line after an edit. It clamps the inputs, reconciles the percent and
        /// amount discount cells, limits the total so it cannot go negative, and refreshes the cost
        /// and currency columns.
        /// </summary>
        private void RecalculateGridRow(int rowHandle)
        {
            DataRow drwEditRow = gridView.GetDataRow(rowHandle);
            // Group rows and invalid handles have no DataRow, so nothing is recalculated for them.
            if (drwEditRow == null) return;

            int flow = GetCurrentTypeId();
            decimal q = SafeConvert.ToDecimal(drwEditRow[Localization2.UiStrings.QuantityField()]);
            decimal s = SafeConvert.ToDecimal(drwEditRow[Localization2.UiStrings.PriceField()]);
            decimal tax = SafeConvert.ToDecimal(drwEditRow[Localization2.UiStrings.DiscountField()]);
            bool isFree = SafeConvert.ToBoolean(drwEditRow[Localization2.UiStrings.ly()]);
            // Negative quantity, price or DiscountField values are treated as 0 in the arithmetic.
            // The clamped DiscountField value is written back only when a branch below rewrites
            // it.
            if (q < 0) q = 0m;
            if (s < 0) s = 0m;
            if (tax < 0) tax = 0m;
            decimal gross = q * s;
            // Tables without the mN() column read a percent of 0, which means the percent discount
            // is never active for them.
            decimal discountPercent = drwEditRow.Table.Columns.Contains(Messages.MessageTexts.mN())
                ? SafeConvert.ToDecimal(drwEditRow[Messages.MessageTexts.mN()])
                : 0m;
            bool percentDiscountActive =
                drwEditRow.Table.Columns.Contains(Messages.MessageTexts.mn()) &&
                SafeConvert.ToBoolean(drwEditRow[Messages.MessageTexts.mn()]) &&
                discountPercent > 0m;

            // When the percent mode is on, the percent drives the amount. Example: q 4 and s 25
            // give a gross of 100, and 12.5 percent becomes an amount of 12.5.
            if (percentDiscountActive)
            {
                decimal MaxDiscPercent = RalveDor.Permission.PermissionService.CurrentPolicy.Item1;
                // The policy cap applies only when it is positive and the user lacks
                // CanDiscountLine, or has no permission record at all. Example: with a cap of 10,
                // 12.5 percent is cut to 10 and a warning is shown.
                if (MaxDiscPercent > 0m && discountPercent > MaxDiscPercent &&
                    (_permissionRecord == null || !_permissionRecord.CanDiscountLine))
                {
                    discountPercent = MaxDiscPercent;
                    drwEditRow[Messages.MessageTexts.mN()] = discountPercent;
                    ShowWarningMessage(string.Format(Messages.MessageTexts.pw(), MaxDiscPercent));
                }
                tax = Math.Round(gross * (discountPercent / 100m), 4);
                drwEditRow[Localization2.UiStrings.DiscountField()] = tax;
            }
            else if (tax > 0m && gross > 0m && drwEditRow.Table.Columns.Contains(Messages.MessageTexts.mN()))
            {
                // Otherwise the amount drives the percent, so the two cells stay consistent.
                // Example: an amount of 15 on a gross of 60 stores 25 percent, and anything above
                // 100 percent is stored as 100.
                decimal percentFromLegacyTax = Math.Round((tax / gross) * 100m, 4);
                if (percentFromLegacyTax > 100m) percentFromLegacyTax = 100m;
                drwEditRow[Messages.MessageTexts.mN()] = percentFromLegacyTax;
            }
            else if (tax == 0m && drwEditRow.Table.Columns.Contains(Messages.MessageTexts.mN()))
            {
                // A zero amount also resets the stored percent, so a cleared discount does not
                // reappear.
                drwEditRow[Messages.MessageTexts.mN()] = 0m;
            }

            // The amount from ComputeLineUnitPrice is a second deduction, applied after the
            // DiscountField amount.
            decimal directDiscountAmount = ComputeLineUnitPrice(drwEditRow);
            decimal taxableBeforeLineDiscount = q * s;
            decimal totalAmount = isFree ? 0m : taxableBeforeLineDiscount - tax - directDiscountAmount;

            // Never allow negative total. If the user typed a very large manual tax for a free-tax line,
            // clamp the entered tax down to the maximum possible value instead of breaking invoice totals.
            if (!isFree && totalAmount < 0m)
            {
                // Example: a gross of 100, a direct amount of 30 and a DiscountField of 90 give
                // −20. The maximum allowed is 70, so the DiscountField is rewritten to 70 and the
                // total becomes 0.
                decimal maxPossibleTax = taxableBeforeLineDiscount - directDiscountAmount;
                if (maxPossibleTax < 0m) maxPossibleTax = 0m;

                ShowWarningMessage(Messages.MessageTexts.QP()
                    + tax.ToString(Localization2.UiStrings.aYG())
                    + Messages.MessageTexts.Qp() + (q * s).ToString(Localization2.UiStrings.aYG())
                    + Localization2.UiStrings.EU() + (directDiscountAmount > 0m
                        ? Messages.MessageTexts.QQ() + directDiscountAmount.ToString(Localization2.UiStrings.aYG()) + Localization2.UiStrings.EU()
                        : string.Empty) + Localization2.UiStrings.El() + Environment.NewLine
                    + Messages.MessageTexts.Qq() + maxPossibleTax.ToString(Localization2.UiStrings.aYG())
                    + Messages.MessageTexts.QR());

                tax = maxPossibleTax;
                drwEditRow[Localization2.UiStrings.DiscountField()] = tax;
                totalAmount = taxableBeforeLineDiscount - tax - directDiscountAmount;
                if (totalAmount < 0m) totalAmount = 0m;
            }

            drwEditRow[Localization2.UiStrings.TotalField()] = totalAmount;

            // Purchase-type lines get IF() rebuilt as total divided by quantity, and this happens
            // after the total has been clamped. Other types keep their stored IF() value.
            if (flow == InvoiceTypePolicy.Purchase || flow == InvoiceTypePolicy.PurchaseReturn || flow == InvoiceTypePolicy.OpeningGoods)
                drwEditRow[Localization2.UiStrings.IF()] = DivideRounded(q, totalAmount);

            decimal calculatedSNoTax = SafeConvert.ToDecimal(drwEditRow[Localization2.UiStrings.IF()]);
            drwEditRow[Localization2.UiStrings.ma()] = calculatedSNoTax * q;
            // Unlike the add and merge paths, no pending pick values are applied here. Only line
            // behavior and the currency columns are refreshed.
            ApplyLineBehavior(drwEditRow, false);
            UpdateLineCurrencyValues(drwEditRow);

        }

        /// <summary>
        /// Does nothing when there is no lines table. Discount plans and measure rows are applied
        /// first, so the sum reads their updated ma() values.
        /// </summary>
        private void RecalculateInvoiceTotal()
        {
            if (Lines == null)
                return;

            ApplyDiscountPlans();
            RefreshMeasureRows();
            // Deleted rows are skipped because reading a current value from a deleted DataRow
            // throws.
            decimal total = Lines.AsEnumerable()
                .Where(r => r.RowState != System.Data.DataRowState.Deleted)
                .Sum(r => SafeConvert.ToDecimal(r[Localization2.UiStrings.ma()]));

            spTotalInvoice.EditValue = total;
        }

        /// <summary>
        /// Fills the base and document currency columns of one line from its current price,
        /// discount, IF() and tax cells. Any missing source column reads as 0.
        /// </summary>
        private void UpdateLineCurrencyValues(DataRow row)
        {
            if (row == null) return;
            PrepareTableColumns(row.Table);

            int documentCurrencyId = GetDocumentCurrencyId();
            // A cached base currency id is preferred, and the currency UI is asked only when none
            // is cached.
            int baseCurrencyId = _baseCurrencyId > 0 ? _baseCurrencyId : _currencyUi.GetBaseCurrencyId();
            decimal rate = GetEffectiveRate(documentCurrencyId, baseCurrencyId, GetExchangeRateValue());
            decimal quantity = row.Table.Columns.Contains(Localization2.UiStrings.QuantityField()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.QuantityField()]) : 0m;
            bool isFree = row.Table.Columns.Contains(Localization2.UiStrings.ly()) && SafeConvert.ToBoolean(row[Localization2.UiStrings.ly()]);
            bool isBaseCurrency = documentCurrencyId == baseCurrencyId;
            decimal price = row.Table.Columns.Contains(Localization2.UiStrings.PriceField()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.PriceField()]) : 0m;
            decimal discount = row.Table.Columns.Contains(Localization2.UiStrings.DiscountField()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.DiscountField()]) : 0m;
            decimal cost = row.Table.Columns.Contains(Localization2.UiStrings.IF()) ? SafeConvert.ToDecimal(row[Localization2.UiStrings.IF()]) : 0m;

            decimal basePrice = ConvertToBase(price, documentCurrencyId, baseCurrencyId, rate);
            decimal baseDiscount = ConvertToBase(discount, documentCurrencyId, baseCurrencyId, rate);
            decimal baseCost = ConvertToBase(cost, documentCurrencyId, baseCurrencyId, rate);
            decimal baseTax = GetDecimalValue(row, Localization2.UiStrings.TaxField());
            // The TaxField is stored in base currency, so it is divided by the rate to get the
            // document-currency tax. Example: a base tax of 15 at rate 3 gives 5. No division
            // happens when the rate is 0 or both currencies are the same.
            decimal documentTax = baseTax > 0m && rate > 0m && !isBaseCurrency ? baseTax / rate : baseTax;

            // Both totals are clamped at 0 and are 0 for free lines. The cost totals below ignore
            // the free flag and are not clamped.
            decimal documentTotal = isFree ? 0m : Math.Max(0m, quantity * price - discount - documentTax);
            decimal baseTotal = isFree ? 0m : Math.Max(0m, quantity * basePrice - baseDiscount - baseTax);
            decimal documentCostTotal = quantity * cost;
            decimal baseCostTotal = quantity * baseCost;

            row[Localization2.UiStrings.iO()] = documentCurrencyId;
            row[Localization2.UiStrings.io()] = baseCurrencyId;
            row[Localization2.UiStrings.nD()] = rate;
            row[Localization2.UiStrings.aEX()] = basePrice;
            // When the document is in base currency, every document-currency column is written as
            // 0 instead of duplicating the base values.
            row[Localization2.UiStrings.Np()] = isBaseCurrency ? 0m : price;
            row[Localization2.UiStrings.aEx()] = baseDiscount;
            row[Localization2.UiStrings.Nq()] = isBaseCurrency ? 0m : discount;
            row[Localization2.UiStrings.aEY()] = baseTotal;
            row[Localization2.UiStrings.Nr()] = isBaseCurrency ? 0m : documentTotal;
            row[Localization2.UiStrings.aEy()] = baseCost;
            row[Localization2.UiStrings.aEZ()] = isBaseCurrency ? 0m : cost;
            row[Localization2.UiStrings.aEz()] = baseCostTotal;
            row[Localization2.UiStrings.aeA()] = isBaseCurrency ? 0m : documentCostTotal;
        }

        /// <summary>
        /// Deleting the whole invoice needs the CanDelete right and an invoice that is already
        /// saved and open in edit mode. A missing permission record disables the button.
        /// </summary>
        private void UpdateDeleteButtonState()
        {
            bool canDelete = _permissionRecord?.CanDelete ?? false;
            bool isSavedInvoice = _isEditMode && _currentInvoiceId > 0;
            btnDelete.Enabled = canDelete && isSavedInvoice;
        }

        /// <summary>
        /// The line-delete right alone is enough. Otherwise the general delete right decides, and a
        /// missing permission record denies it.
        /// </summary>
        private bool CanDeleteLines()
        {
            if (_permissionRecord?.CanDeleteInvoiceLine ?? false)
            {
                return true;
            }

            return _permissionRecord?.CanDelete ?? false;
        }

        /// <summary>
        /// The add or edit right allows line edits. Without them, line edits are allowed only on an
        /// invoice in edit mode whose permission record sets RequireSupervisorEdit.
        /// </summary>
        private bool CanEditLines()
        {
            if ((_permissionRecord?.CanAdd ?? false) || (_permissionRecord?.CanEdit ?? false))
            {
                return true;
            }

            return _isEditMode && (_permissionRecord?.RequireSupervisorEdit ?? false);
        }
        /// <summary>
        /// Builds the flyout only once and reuses it until it is disposed. The nesting runs
        /// flyDetails, then flyDetailsCtrl, then flyDetailsBody, then flyDetailsStack, and
        /// PopulateDetailsPanel fills the stack.
        /// </summary>
        private void BuildDetailsPanel()
        {
            if (flyDetails != null && !flyDetails.IsDisposed) return;

            flyDetails = new FlyoutPanel()
            {
                Name = Messages.MessageTexts.Qr(),
                ClientSize = new Size(620, 520),
                MinimumSize = new Size(520, 360),
                MaximumSize = new Size(760, 640),
                Padding = new System.Windows.Forms.Padding(1)
            };

            flyDetailsCtrl = new DevExpress.XtraEditors.PanelControl()
            {
                Dock = DockStyle.Fill,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
                Padding = new System.Windows.Forms.Padding(0)
            };
            flyDetailsCtrl.Appearance.BackColor = Color.White;
            flyDetailsCtrl.Appearance.Options.UseBackColor = true;

            // AutoScroll is off and wheel scrolling is done by OnDetailsMouseWheel. The
            // right-to-left layout mirrors the panel contents.
            flyDetailsBody = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new System.Windows.Forms.Padding(8),
                BackColor = Color.White,
                RightToLeft = RightToLeft.Yes
            };
            flyDetailsBody.MouseWheel += OnDetailsMouseWheel;
            flyDetailsBody.SizeChanged += OnFlyDetailsBodyLayout;

            // The stack is a single column at full width that grows and shrinks with its rows.
            // PopulateDetailsPanel resets its rows and row styles on each fill.
            flyDetailsStack = new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                BackColor = Color.White,
                Margin = new System.Windows.Forms.Padding(0),
                Padding = new System.Windows.Forms.Padding(0),
                RightToLeft = RightToLeft.Yes
            };

            flyDetailsStack.ColumnStyles.Clear();
            flyDetailsStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            flyDetailsBody.Controls.Add(flyDetailsStack);
            flyDetailsCtrl.Controls.Add(flyDetailsBody);
            flyDetails.Controls.Add(flyDetailsCtrl);

            // The new flyout is filled with its empty-state content right away.
            RebuildDetailsFlyout();
        }
        /// <summary>
        /// Scrolls the details body by the wheel delta, clamped to the reachable range.
        /// </summary>
        private void OnDetailsMouseWheel(object sender, MouseEventArgs e)
        {
            try
            {
                if (flyDetailsBody == null || !flyDetailsBody.VerticalScroll.Visible) return;

                int _minScroll = flyDetailsBody.VerticalScroll.Minimum;
                // The highest reachable scroll value is Maximum − LargeChange + 1. Example: with a
                // minimum of 0, a maximum of 500 and a LargeChange of 200 the limit is 301, so a
                // value of 250 with a delta of −120 targets 370 and stops at 301.
                int _maxScroll = Math.Max(_minScroll, flyDetailsBody.VerticalScroll.Maximum - flyDetailsBody.VerticalScroll.LargeChange + 1);
                int _targetScroll = flyDetailsBody.VerticalScroll.Value - e.Delta;
                _targetScroll = Math.Max(_minScroll, Math.Min(_targetScroll, _maxScroll));
                flyDetailsBody.VerticalScroll.Value = _targetScroll;
                flyDetailsBody.PerformLayout();
            }
            catch (Exception)
            {
                // Mouse wheel scrolling is cosmetic; failures are ignored.
            }
        }
        /// <summary>
        /// Show does nothing once the form is disposed. Both show and hide run through InvokeOnUi,
        /// so calls from other threads are marshalled to the UI thread.
        /// </summary>
        private void ShowDetailsPanel()
        {
            if (IsDisposed || _disposed) return;
            InvokeOnUi(() => ShowDetailsFlyout());
        }
        private void HideDetailsPanel()
        {
            InvokeOnUi(() => HideDetailsFlyout());
        }
        /// <summary>
        /// Chooses show or hide from _detailsShown.
        /// </summary>
        private void ToggleDetailsPanel()
        {
            if (_detailsShown)
                HideDetailsPanel();
            else
                ShowDetailsPanel();
        }
        /// <summary>
        /// Refreshes the flyout for the focused grid row. No grid, a non-data handle such as a
        /// group row, or a row with no DataRow resets the flyout to its empty content.
        /// </summary>
        private void RefreshDetailsForFocusedRow()
        {
            try
            {
                if (gridView == null)
                {
                    RebuildDetailsFlyout();
                    return;
                }

                int handle = gridView.FocusedRowHandle;
                if (!gridView.IsDataRow(handle))
                {
                    RebuildDetailsFlyout();
                    return;
                }

                DataRow row = gridView.GetDataRow(handle);
                if (row == null)
                {
                    RebuildDetailsFlyout();
                    return;
                }

                _detailsLastRowHandle = handle;
                // Remembers the focused column for positioning the popup. When no column is
                // focused it falls back to the ItemCodeField column and then to the MZ() column.
                _detailsLastColumn = gridView.FocusedColumn ?? gridView.Columns[Localization2.UiStrings.ItemCodeField()] ?? gridView.Columns[Localization2.UiStrings.MZ()];

                PopulateDetailsPanel(row);
                // The failure flag is cleared after a successful fill, so the next failure after a
                // recovery is reported again.
                _itemInspectorReadFailureLogged = false;

                // The popup is repositioned at the cell only while it is visible. A hidden flyout
                // is just refilled.
                if (flyDetails != null && !flyDetails.IsDisposed && flyDetails.Visible)
                    PositionPopupAtCell(flyDetails, gridView, _detailsLastRowHandle, _detailsLastColumn, _detailsLastHitPoint);
            }
            catch (Exception ex)
            {
                RebuildDetailsFlyout();

                // Within one run of consecutive failures only the first is reported, which avoids
                // a flood of errors as focus moves.
                if (!_itemInspectorReadFailureLogged)
                {
                    _itemInspectorReadFailureLogged = true;
                    MelroliaUiGuard.Report(ex, Messages.MessageTexts.QS(), Localization2.UiStrings.aDr(), Messages.MessageTexts.Qs(),
                        MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Fills the flyout with one item card for the given row, and builds the flyout first if
        /// needed. A null row resets it instead.
        /// </summary>
        private void PopulateDetailsPanel(DataRow row)
        {
            if (row == null)
            {
                RebuildDetailsFlyout();
                return;
            }

            BuildDetailsPanel();

            DataTable g_table = row.Table;
            int itemUnitId = g_table.Columns.Contains(Localization2.UiStrings.hW()) ? SafeConvert.ToInt(row[Localization2.UiStrings.hW()]) : 0;
            // A missing or non-positive hW() value is replaced by ResolveDefaultStoreId().
            if (itemUnitId <= 0)
                itemUnitId = ResolveDefaultStoreId();

            int storeId = g_table.Columns.Contains(Localization2.UiStrings.UnitIdField()) ? SafeConvert.ToInt(row[Localization2.UiStrings.UnitIdField()]) : 0;
            // The balance is looked up only when both ids are positive, and is 0 otherwise.
            decimal _currentBalance = (storeId > 0 && itemUnitId > 0) ? GetCostForItem(storeId, itemUnitId) : 0m;

            // Layout is suspended while the stack is rebuilt. The finally block resumes it even
            // when building the card throws.
            flyDetailsBody.SuspendLayout();
            flyDetailsStack.SuspendLayout();

            try
            {
                ClearControlChildren(flyDetailsStack);
                flyDetailsStack.RowStyles.Clear();
                flyDetailsStack.RowCount = 0;

                AddRowItem(flyDetailsStack, flyDetailsBody, flyDetails, BuildItemCard(row, itemUnitId, storeId, _currentBalance));
                CenterLayoutTable(flyDetailsBody, flyDetailsStack, flyDetails);

                ConfigureDetailsScrolling();
            }
            finally
            {
                flyDetailsStack.ResumeLayout();
                flyDetailsBody.ResumeLayout();
            }
        }

        /// <summary>
        /// Builds the medical profile text for an item. It is empty unless the Pharmacy or
        /// Comprehensive business type is selected and an item id can be resolved.
        /// </summary>
        private string BuildMedicalProfileText(DataRow item, int itemUnitId)
        {
            if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSelected(RalveDor.AppClasses.SystemTools.DaqiqBusinessType.Pharmacy)
                && !RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSelected(RalveDor.AppClasses.SystemTools.DaqiqBusinessType.Comprehensive))
                return string.Empty;

            // The item id comes from the row's bot() cell, falling back to a lookup by item unit
            // when that cell is not positive.
            int itemId = GetIntCell(item, Localization2.UiStrings.bot(), 0);
            if (itemId <= 0 && itemUnitId > 0)
                itemId = LoadItemIdByItemUnitId(itemUnitId);
            if (itemId <= 0)
                return string.Empty;

            try
            {
                DataTable profiles = LoadItemDetailsTable(itemId);
                // A successful read clears the failure flag, so a later failure is logged again.
                _medicalProfileReadFailureLogged = false;
                if (profiles == null || profiles.Rows.Count == 0)
                    return string.Empty;

                // Only the first profile row is used. Each field appears as "label, separator,
                // value" in this fixed order, and fields with blank values are skipped.
                DataRow profile = profiles.Rows[0];
                List<string> lines = new List<string>();
                AppendProfileField(lines, profile, Localization2.UiStrings.GBK(), Localization2.UiStrings.iAb());
                AppendProfileField(lines, profile, Localization2.UiStrings.Cyu(), Localization2.UiStrings.iAC());
                AppendProfileField(lines, profile, Localization2.UiStrings.CyV(), Localization2.UiStrings.iAc());
                AppendProfileField(lines, profile, Localization2.UiStrings.GBL(), Messages.MessageTexts.QT());
                AppendProfileField(lines, profile, Localization2.UiStrings.GBk(), Messages.MessageTexts.Qt());
                // Pharmacy alternatives sit after the fifth field. AddPharmacyAlternatives catches
                // its own errors, so a failure there does not abort the profile.
                AddPharmacyAlternatives(lines, itemId, item);
                AppendProfileField(lines, profile, Localization2.UiStrings.CyW(), Localization2.UiStrings.iAE());
                AppendProfileField(lines, profile, Localization2.UiStrings.GBl(), Localization2.UiStrings.iAe());
                AppendProfileField(lines, profile, Localization2.UiStrings.Cyv(), Localization2.UiStrings.MAo());
                AppendProfileField(lines, profile, Localization2.UiStrings.GBM(), Messages.MessageTexts.QU());
                AppendProfileField(lines, profile, Localization2.UiStrings.GBm(), Messages.MessageTexts.Qu());
                AppendProfileField(lines, profile, Localization2.UiStrings.HA(), Messages.MessageTexts.QV());

                List<string> flags = new List<string>();
                if (IsFlagSet(profile, Localization2.UiStrings.GBN())) flags.Add(Localization2.UiStrings.lzX());
                if (IsFlagSet(profile, Localization2.UiStrings.GBn())) flags.Add(Localization2.UiStrings.lzY());
                if (IsFlagSet(profile, Localization2.UiStrings.GBO())) flags.Add(Localization2.UiStrings.iAI());
                // The set flags are joined into one line, which appears only when at least one
                // flag is set.
                if (flags.Count > 0)
                    lines.Add(Messages.MessageTexts.Qv() + string.Join(Localization2.UiStrings.Lh(), flags));

                int minStock = ReadIntCell(profile, Localization2.UiStrings.GBo());
                // The stock line is added only for positive values read from the GBo() column.
                if (minStock > 0)
                    lines.Add(Messages.MessageTexts.QW() + minStock.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.fHX());

                // Blank entries are dropped before the lines are joined with newlines.
                return string.Join(Environment.NewLine, lines.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            catch (Exception ex)
            {
                if (!_medicalProfileReadFailureLogged)
                {
                    _medicalProfileReadFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                        Messages.MessageTexts.Qw(), Localization2.UiStrings.aDr(), null,
                        Messages.MessageTexts.QX(), null, null, null, MelroliaErrorSeverity.Error);
                }

                // On a failure the Qx() text is returned instead of throwing, and only the first
                // failure in a run is logged.
                return Messages.MessageTexts.Qx();
            }
        }

        /// <summary>
        /// Appends a heading and one prefixed line per pharmacy alternative to the caller's list.
        /// It does nothing for a null list, a non-positive item id, or a business type other than
        /// Pharmacy or Comprehensive.
        /// </summary>
        private void AddPharmacyAlternatives(List<string> lines, int itemId, DataRow item)
        {
            if (lines == null || itemId <= 0) return;
            if (!RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSelected(RalveDor.AppClasses.SystemTools.DaqiqBusinessType.Pharmacy)
                && !RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSelected(RalveDor.AppClasses.SystemTools.DaqiqBusinessType.Comprehensive))
                return;

            try
            {
                // The store id comes from the row's hW() cell and falls back to the store lookup
                // when it is not positive.
                int storeId = item != null && item.Table.Columns.Contains(Localization2.UiStrings.hW())
                    ? SafeConvert.ToInt(item[Localization2.UiStrings.hW()])
                    : 0;
                if (storeId <= 0)
                    storeId = GetSelectedStoreId();

                using (RalveDor.Classes.DatabaseAccess db = new RalveDor.Classes.DatabaseAccess())
                {
                    System.Collections.Generic.List<RalveDor.Classes.PharmacyAlternative> alternatives =
                        RalveDor.Classes.ItemPharmacyAlternativesService.Find(db, itemId, storeId, false, 6);
                    _pharmacyAlternativesFailureLogged = false;
                    // An empty result adds nothing, not even the heading.
                    if (alternatives == null || alternatives.Count == 0)
                        return;

                    List<string> lineItems = new List<string>();
                    foreach (var alt in alternatives)
                    {
                        lineItems.Add(Localization2.UiStrings.fa() + RalveDor.Classes.ItemPharmacyAlternativesService.BuildDisplayLine(alt));
                    }

                    lines.Add(Messages.MessageTexts.QY() + Environment.NewLine + string.Join(Environment.NewLine, lineItems));
                }
            }
            catch (Exception ex)
            {
                // Within a run of failures only the first is logged. The Qz() line is still
                // appended each time, so the profile shows that alternatives could not be loaded.
                if (!_pharmacyAlternativesFailureLogged)
                {
                    _pharmacyAlternativesFailureLogged = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                        Messages.MessageTexts.Qy(), Localization2.UiStrings.aDr(), null,
                        Messages.MessageTexts.QZ(), null, null, null, MelroliaErrorSeverity.Error);
                }

                lines.Add(Messages.MessageTexts.Qz());
            }
        }

        /// <summary>
        /// Returns 0 when the store lookup is missing or has no value selected.
        /// </summary>
        private int GetSelectedStoreId()
        {
            if (LkpStore != null && LkpStore.EditValue != null)
                return SafeConvert.ToInt(LkpStore.EditValue);
            return 0;
        }

        /// <summary>
        /// Loads an item's profile row into a new table. It returns that table empty when the id is
        /// not positive, the details table does not exist, or its columns do not include bot().
        /// </summary>
        private DataTable LoadItemDetailsTable(int itemId)
        {
            DataTable dt = new DataTable(Messages.MessageTexts.qA());
            if (itemId <= 0 || !TableExistsCached(Localization2.UiStrings.eDP()))
                return dt;

            HashSet<string> columns = GetTableColumnsCached(Localization2.UiStrings.eDP());
            if (columns.Count == 0 || !columns.Contains(Localization2.UiStrings.bot()))
                return dt;

            // Each selected field goes through ResolveColumnAlias with a fallback argument, and
            // the cached column set is passed by ref. The filter column is FA() when it exists and
            // Ro() otherwise.
            string sql = Messages.MessageTexts.qa()
                + ResolveColumnAlias(Localization2.UiStrings.FA(), Localization2.UiStrings.RP(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBK(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.Cyu(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.CyV(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBk(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBL(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.CyW(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBl(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.Cyv(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBM(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBm(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.HA(), Localization2.UiStrings.lQ(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBN(), Localization2.UiStrings.RP(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBn(), Localization2.UiStrings.RP(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBO(), Localization2.UiStrings.RP(), ref columns) + Localization2.UiStrings.bEY()
                + ResolveColumnAlias(Localization2.UiStrings.GBo(), Localization2.UiStrings.cvt(), ref columns)
                + Messages.MessageTexts.qB()
                + (columns.Contains(Localization2.UiStrings.FA()) ? Localization2.UiStrings.FA() : Localization2.UiStrings.Ro())
                + Messages.MessageTexts.qb();

            // The item id is bound as an Int32 parameter, not concatenated into the SQL text.
            database.GetData(sql,
                new MySql.Data.MySqlClient.MySqlParameter[] {
                    new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.CvC(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = itemId }
                }, dt);

            return dt;
        }

        /// <summary>
        /// Probes whether a table exists at most once per name and caches the answer. A blank name
        /// returns false without probing or caching.
        /// </summary>
        private bool TableExistsCached(string _table)
        {
            if (string.IsNullOrWhiteSpace(_table)) return false;
            bool _cached;
            if (_readOnlyTableExistsCache.TryGetValue(_table, out _cached)) return _cached;
            bool _exists = RalveDor.Classes.MelroliaSchemaProbeCache.TableExists(database, _table);
            _readOnlyTableExistsCache[_table] = _exists;
            return _exists;
        }

        /// <summary>
        /// Returns the cached column set for a table, probing on first use. A blank name gets a
        /// fresh empty case-insensitive set that is not cached.
        /// </summary>
        private HashSet<string> GetTableColumnsCached(string _table)
        {
            if (string.IsNullOrWhiteSpace(_table)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> _cached;
            if (_readOnlyTableColumnsCache.TryGetValue(_table, out _cached)) return _cached;
            HashSet<string> _columns = RalveDor.Classes.MelroliaSchemaProbeCache.GetTableColumns(database, _table);
            _readOnlyTableColumnsCache[_table] = _columns;
            return _columns;
        }

        /// <summary>
        /// Adds "label, KC() separator, value" only when the trimmed value is not blank.
        /// </summary>
        private static void AppendProfileField(List<string> lines, DataRow profile, string column, string label)
        {
            string value = GetTrimmedValue(profile, column);
            if (!string.IsNullOrWhiteSpace(value))
                lines.Add(label + Localization2.UiStrings.KC() + value);
        }

        /// <summary>
        /// Returns an empty string for a null row, a row with no table, a missing column or a
        /// DBNull value, and otherwise the trimmed text.
        /// </summary>
        private static string GetTrimmedValue(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return string.Empty;
            return Convert.ToString(row[column])?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns false for a null row, a missing column or a DBNull value, and otherwise the
        /// SafeConvert boolean of the cell.
        /// </summary>
        private static bool IsFlagSet(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return false;
            return SafeConvert.ToBoolean(row[column]);
        }
    }
}
