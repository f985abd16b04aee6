/*
 * Computes item costs for an invoice's detail rows and writes stock-movement records.
 * ApplyItemCosting classifies the invoice as a stock inflow or outflow by its type. Inflow rows
 * add cost layers through ItemCostingEngine; outflow rows consume layers. It then writes each
 * row's resulting unit and total cost back through WriteRowAmounts. Along the way it resets and
 * fills instance state that the rest of the class reads: _layerEngineActive,
 * _componentLayerUnitCost, the purchase-return accumulators, the allocation flag and _warnings.
 * SaveLineCostDetails depends on that flag and on the amounts written into the rows, so it belongs
 * after ApplyItemCosting. All database work runs on the caller's transaction and its connection.
 */
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Inserts one stock-movement row for an invoice line. Quantities and unit costs come from
        /// InvoiceMovementCost.Build. The totals can be replaced by explicitBaseMovementTotal, and
        /// in that case they are no longer derived from the unit costs.
        /// </summary>
        private void InsertStockMovement(
            RalveDor.Invoice invoice,
            MySqlTransaction tx,
            int invoiceDetailsID,
            int itemUnitID,
            decimal baseQty,
            decimal rawCost,
            int warehouseID,
            int fiscalYearID,
            string description,
            DateTime movementDate,
            decimal? explicitBaseMovementTotal = null)
        {
            // Base currency resolves in order: the invoice's base currency if positive, else the
            // invoice currency if positive, else 1. For example, BaseCurrencyID null with
            // CurrencyID 3 gives 3.
            int baseCurrencyId = invoice.BaseCurrencyID.GetValueOrDefault() > 0
                ? invoice.BaseCurrencyID.GetValueOrDefault()
                : invoice.CurrencyID.GetValueOrDefault() > 0 ? invoice.CurrencyID.GetValueOrDefault() : 1;
            // The cost currency is the invoice currency when it is positive. Otherwise it equals
            // the base currency, and the line is treated as single-currency.
            int costCurrencyId = invoice.CurrencyID.GetValueOrDefault() > 0 ? invoice.CurrencyID.GetValueOrDefault() : baseCurrencyId;
            decimal exchangeRate = ConvertCurrencyRate(costCurrencyId, baseCurrencyId, Convert.ToDecimal(invoice.ExchangeRate));

            InvoiceMovementCostSet set = InvoiceMovementCost.Build(
                baseQty,
                rawCost,
                costCurrencyId,
                baseCurrencyId,
                exchangeRate,
                InvoiceMovementForeignMode.MirrorBase);

            // Defaults to the totals computed by the cost set. They are replaced below only when
            // the caller supplies an explicit base total.
            decimal totalCostBase = set.TotalCostBC;
            decimal totalCostForeign = set.TotalCostFC;
            // A supplied base total is clamped at zero and money-rounded. The foreign total is the
            // base total divided by the rate, to 6 decimals, but only when the two currencies
            // differ and the rate is positive. Otherwise it mirrors the base total. Example: base
            // 150 at rate 1.5 gives foreign 100.
            if (explicitBaseMovementTotal.HasValue)
            {
                totalCostBase = MelroliaDecimalPrecision.RoundMoney(Math.Max(0m, explicitBaseMovementTotal.Value));
                totalCostForeign = costCurrencyId > 0 && baseCurrencyId > 0 && costCurrencyId != baseCurrencyId && exchangeRate > 0m
                    ? Math.Round(totalCostBase / exchangeRate, 6, MidpointRounding.AwayFromZero)
                    : totalCostBase;
            }

            using (MySqlCommand cmd = new MySqlCommand(UiStrings.HhL(), tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue(UiStrings.ByB(), invoiceDetailsID);
                cmd.Parameters.AddWithValue(UiStrings.BzO(), itemUnitID);
                cmd.Parameters.AddWithValue(UiStrings.CLW(), set.Quantity);
                // Unit costs still come from the cost set even when the totals were overridden
                // above.
                cmd.Parameters.AddWithValue(UiStrings.bZt(), set.CostBC);
                cmd.Parameters.AddWithValue(UiStrings.bEp(), costCurrencyId);
                cmd.Parameters.AddWithValue(UiStrings.bEq(), exchangeRate);
                cmd.Parameters.AddWithValue(UiStrings.Hhl(), set.CostFC);
                cmd.Parameters.AddWithValue(UiStrings.HhM(), totalCostForeign);
                cmd.Parameters.AddWithValue(UiStrings.Hhm(), totalCostBase);
                cmd.Parameters.AddWithValue(UiStrings.CLw(), warehouseID);
                cmd.Parameters.AddWithValue(UiStrings.CLX(), fiscalYearID);
                cmd.Parameters.AddWithValue(UiStrings.BCp(), invoice.InvoiceRef);
                cmd.Parameters.AddWithValue(UiStrings.BCQ(), invoice.InvoiceID);
                cmd.Parameters.AddWithValue(UiStrings.CLx(), movementDate);
                // A null description is stored as an empty string, not as a database null.
                cmd.Parameters.AddWithValue(UiStrings.BZf(), description ?? string.Empty);
                cmd.Parameters.AddWithValue(UiStrings.aDT(), global::App.AppSettings2.Default.CurrentUserID);
                // The center is bound only when it is present and positive; otherwise a database
                // null is written.
                cmd.Parameters.AddWithValue(UiStrings.BCz(), invoice.CenterID.HasValue && invoice.CenterID.Value > 0 ? (object)invoice.CenterID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue(UiStrings.HhN(), 0);
                cmd.Parameters.AddWithValue(UiStrings.Hhn(), true);
                cmd.Parameters.AddWithValue(UiStrings.HhO(), true);
                cmd.Parameters.AddWithValue(UiStrings.Hho(), false);
                cmd.Parameters.AddWithValue(UiStrings.adg(), invoice.InvoiceID);
                cmd.Parameters.AddWithValue(UiStrings.HhP(), description ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes many movement rows at once by passing the rows' parameter arrays to
        /// MelroliaMultiRowInsert together with the value 100. A null or empty list returns without
        /// touching the database.
        /// </summary>
        private void InsertMovementBatch(MySqlTransaction tx, List<MySqlParameter[]> rowParams)
        {
            if (rowParams == null || rowParams.Count == 0) return;
            MelroliaMultiRowInsert.Execute(UiStrings.bkj(), MovementInsertColumns, rowParams, (sql, p) =>
            {
                // Each SQL text and parameter array the helper hands back runs as its own command
                // on the caller's transaction. Every chunk therefore commits or rolls back with
                // the invoice.
                using (MySqlCommand cmd = new MySqlCommand(sql, tx.Connection, tx))
                {
                    cmd.Parameters.AddRange(p);
                    cmd.ExecuteNonQuery();
                }
            }, 100);
        }

        /// <summary>
        /// Costs every stock-affecting line of an invoice. Outflow types consume layers; inflow
        /// types add layers. Purchase lines, and FreeSupplier lines under the configured chart,
        /// also share out the invoice discount and expenses. The computed unit and total cost is
        /// written back into each row.
        /// </summary>
        private void ApplyItemCosting(RalveDor.Invoice invoice, MySqlTransaction tx)
        {
            // The per-invoice state is reset before any early return, so nothing from a previously
            // processed invoice survives. This holds even when costing is skipped.
            _layerEngineActive = ItemCostingEngine.IsEnabled();
            _componentLayerUnitCost.Clear();
            _purchaseReturnStockDocTotal = 0m;
            _purchaseReturnStockEngineCost = 0m;
            _purchaseReturnStockEngineRan = false;
            _purchaseStockAllocationApplied = false;
            _purchaseReturnUsesCostValue = false;
            _purchaseReturnExpenseDiscountShare = 0m;
            // Nothing is costed when the layer engine is disabled or the invoice has no details
            // table. In that case _layerEngineActive also makes SaveLineCostDetails do nothing.
            if (!_layerEngineActive || invoice?.Dt_Details == null) return;
            int invoiceType = invoice.InvoiceType;
            bool isStockOutflow = invoiceType == (int)InvoiceType.Sales || invoiceType == (int)InvoiceType.DirectPurchaseReturn ||
                                  invoiceType == (int)InvoiceType.PurchaseReturn || invoiceType == (int)InvoiceType.DirectSales;
            bool isStockInflow = invoiceType == (int)InvoiceType.Purchase || invoiceType == (int)InvoiceType.Return ||
                                 invoiceType == (int)InvoiceType.OpeningBalance || invoiceType == (int)InvoiceType.FreeSupplier;
            // Any invoice type outside the outflow and inflow sets returns here with no layers
            // touched.
            if (!isStockOutflow && !isStockInflow) return;

            // An invoice without a date is costed at the current time.
            DateTime movementDate = invoice.InvoiceDate ?? DateTime.Now;
            // Purchase invoices always share out discount and expenses. FreeSupplier invoices
            // share out only expenses, and only under IsUas2026Chart with positive expenses.
            bool distributeExpenseDiscount = invoiceType == (int)InvoiceType.Purchase ||
                                             (invoiceType == (int)InvoiceType.FreeSupplier && IsUas2026Chart && invoice.Expenses > 0m);
            decimal invoiceMerchandiseTotal = 0m;
            if (distributeExpenseDiscount)
            {
                // First pass: sums the line totals of costable rows. This is the denominator for
                // the proportional shares.
                foreach (DataRow r in invoice.Dt_Details.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (!IsCostableLine(invoice, r)) continue;
                    invoiceMerchandiseTotal += ReadDecimalColumn(r,
                        UiStrings.aEY(), UiStrings.TotalField());
                }
            }
            decimal expenseDiscountAllocated = 0m;
            decimal expenseAllocated = 0m;
            int processedMerchandiseRowCount = 0;
            int merchandiseRowCount = 0;
            int lastMerchandiseRowOrdinal = 0;
            // Second pass: numbers the costable rows and remembers the ordinal of the last one
            // with a positive total; that row later takes the rounding remainder. Example: totals
            // 100, 50, 0 give ordinal 2. Totals 100, 0, 50 give ordinal 3.
            if (distributeExpenseDiscount && invoiceMerchandiseTotal > 0m)
            {
                _purchaseStockAllocationApplied = true;
                foreach (DataRow r in invoice.Dt_Details.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (!IsCostableLine(invoice, r)) continue;
                    merchandiseRowCount++;
                    if (ReadDecimalColumn(r, UiStrings.aEY(), UiStrings.TotalField()) > 0m)
                        lastMerchandiseRowOrdinal = merchandiseRowCount;
                }
            }

            // Main pass over the rows. Each row takes exactly one branch: composite, simple
            // outflow, purchase, return, free supplier, or opening balance.
            foreach (DataRow row in invoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                int itemUnitID = GetIntColumn(row, UiStrings.UnitIdField());
                int warehouseID = GetIntColumn(row, UiStrings.hW());
                int invoiceDetailsID = GetIntColumn(row, UiStrings.adF());
                decimal baseQty = GetDecimalColumn(row, UiStrings.QuantityField());
                // Rows with no item unit or a non-positive quantity are skipped. This matches
                // IsCostableLine, so the pre-pass counts line up with this loop.
                if (itemUnitID <= 0 || baseQty <= 0m) continue;

                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitID);
                int selectionMode = GetCompositionType(row, behavior, invoiceType, false);
                // A positive selection mode lets the resolver decide the line kind. Otherwise the
                // kind stored in the row is used as is.
                InvoiceLineKind lineKind = selectionMode > 0
                    ? behavior.ResolveLineKind(invoiceType, selectionMode == (int)InvoicePickerSelectionMode.Direct
                        ? InvoicePickerSelectionMode.Direct
                        : InvoicePickerSelectionMode.MainUnitConversion)
                    : (InvoiceLineKind)GetIntColumn(row, UiStrings.DUh());
                // Service, consumable-purchase and operational-only lines carry no stock and get
                // no cost written.
                if (lineKind == InvoiceLineKind.Service || lineKind == InvoiceLineKind.ConsumablePurchase || lineKind == InvoiceLineKind.OperationalOnly)
                    continue;

                string itemName = GetStringColumn(row, UiStrings.ItemCodeField());
                // A blank item code is replaced by a prefixed unit ID, so messages and layer
                // references still name the line.
                if (string.IsNullOrWhiteSpace(itemName)) itemName = UiStrings.BCh() + itemUnitID.ToString();

                // Bundles and recipes are costed through their components, not as the line's own
                // item unit.
                if (lineKind == InvoiceLineKind.Bundle || lineKind == InvoiceLineKind.Recipe)
                {
                    // Purchase and opening-balance invoices reject composite lines outright. Other
                    // inflows put each component back as its own inflow layer, at its usage unit
                    // cost clamped at zero. Example: components 2×3 and 1×4 total 10; with baseQty
                    // 2 the row unit cost is 5.
                    if (!isStockOutflow)
                    {
                        if (invoiceType == (int)InvoiceType.Purchase || invoiceType == (int)InvoiceType.OpeningBalance)
                            throw new InvalidOperationException(UiStrings.Hhp() + itemName +
                                UiStrings.HhQ() + (invoiceType == (int)InvoiceType.Purchase ? UiStrings.TaxInvoiceTitle() : UiStrings.ea()) +
                                UiStrings.Hhq() + Environment.NewLine +
                                UiStrings.HhR());
                        decimal componentCostTotalReturn = 0m;
                        foreach (InvoiceCompositionUsage usage in ResolveComponentUsages(row, invoiceType))
                        {
                            if (!usage.AffectsStock || usage.Quantity <= 0m || usage.ComponentItemUnitID <= 0) continue;
                            ItemCostingEngine.AddLayerForInflow(tx, usage.ComponentItemUnitID, warehouseID, usage.Quantity, Math.Max(0m, usage.UnitCost), 0m, movementDate, UiStrings.auF(), invoice.InvoiceID, null, itemName);
                            componentCostTotalReturn += Math.Round(usage.Quantity * Math.Max(0m, usage.UnitCost), 7, MidpointRounding.AwayFromZero);
                        }
                        // This warning is added for every composite line returned on an inflow
                        // invoice, whatever its cost turned out to be.
                        _warnings.Add(UiStrings.Hhr() + itemName + UiStrings.HhS());
                        decimal unitCostReturn = baseQty > 0m ? componentCostTotalReturn / baseQty : 0m;
                        WriteRowAmounts(invoice, row, Math.Round(unitCostReturn, 7, MidpointRounding.AwayFromZero), componentCostTotalReturn);
                        continue;
                    }

                    decimal compositeCost = 0m;
                    // Counts how many times each component unit has appeared on this line.
                    // compPrior is the zero-based occurrence, so a component listed twice gets two
                    // separate entries in _componentLayerUnitCost.
                    Dictionary<int, int> compIdxConsume = new Dictionary<int, int>();
                    // Only bundles read a layer distribution from the row. Recipes always take the
                    // origin-preferring path below.
                    Dictionary<long, decimal> distribution = lineKind == InvoiceLineKind.Bundle ? ParseRateShareIds(row) : null;
                    foreach (InvoiceCompositionUsage usage in ResolveComponentUsages(row, invoiceType))
                    {
                        if (!usage.AffectsStock || usage.Quantity <= 0m || usage.ComponentItemUnitID <= 0) continue;
                        int compPrior;
                        compIdxConsume.TryGetValue(usage.ComponentItemUnitID, out compPrior);
                        compIdxConsume[usage.ComponentItemUnitID] = compPrior + 1;
                        // Negative stock is allowed when the invoice permits it, or for recipes
                        // when the validation service allows negative recipe stock.
                        bool allowNeg = invoice.AllowNegativeStockOutflow ||
                                        (lineKind == InvoiceLineKind.Recipe && InvoiceInventoryValidationService.IsRecipeNegativeStockAllowed());
                        // Layer-directed consumption is used only for the first occurrence of the
                        // bundle's own item unit. It also needs a non-empty distribution and a
                        // usage quantity within 0.0005 of the line quantity. Every other component
                        // uses origin-preferring consumption, which targets the origin invoice
                        // only on purchase returns.
                        CostConsumptionResult consumption = (lineKind == InvoiceLineKind.Bundle &&
                                                             compPrior == 0 &&
                                                             usage.ComponentItemUnitID == itemUnitID &&
                                                             distribution != null &&
                                                             distribution.Count > 0 &&
                                                             Math.Abs(usage.Quantity - baseQty) <= 0.0005m)
                            ? ItemCostingEngine.ConsumeForOutflowByLayers(tx, usage.ComponentItemUnitID, warehouseID, usage.Quantity, movementDate, UiStrings.auF(), invoice.InvoiceID, distribution, invoiceDetailsID, itemName)
                            : ItemCostingEngine.ConsumeForOutflowPreferringOrigin(
                                tx,
                                usage.ComponentItemUnitID,
                                warehouseID,
                                usage.Quantity,
                                movementDate,
                                UiStrings.auF(),
                                invoice.InvoiceID,
                                invoiceType == (int)InvoiceType.PurchaseReturn ? UiStrings.auF() : null,
                                invoiceType == (int)InvoiceType.PurchaseReturn ? (invoice.OriginInvoiceID ?? 0) : 0,
                                invoiceDetailsID,
                                itemName,
                                allowNeg);
                        if (consumption.ShortfallQty > 0m)
                            _warnings.Add(UiStrings.Hhs() + itemName + UiStrings.pW() + consumption.ShortfallQty.ToString(UiStrings.XS()) + UiStrings.HhT() + consumption.ShortfallUnitCost.ToString(UiStrings.XS()) + ResolveCostingLabel());
                        // Records each component's consumed unit cost under a key of line,
                        // component and occurrence. Other parts of the class can then find the
                        // cost for that exact usage.
                        _componentLayerUnitCost[ComposeCompositeKey(invoiceDetailsID, usage.ComponentItemUnitID, compPrior)] = consumption.UnitCost;
                        compositeCost += consumption.TotalCost;
                    }
                    // Recipes allowed to go negative pass allowZeroTotal, so a zero composite cost
                    // on a Sales or DirectPurchaseReturn invoice only warns.
                    bool recipeNegStockConsume = lineKind == InvoiceLineKind.Recipe && InvoiceInventoryValidationService.IsRecipeNegativeStockAllowed();
                    ValidateStockOutflow(invoice, invoiceType, row, itemName, baseQty, compositeCost, recipeNegStockConsume);
                    // Purchase returns accumulate the document total and the engine cost across
                    // all lines, and mark that the engine ran; the class reads these three fields
                    // once costing ends.
                    if (invoiceType == (int)InvoiceType.PurchaseReturn)
                    {
                        _purchaseReturnStockDocTotal += ReadDecimalColumn(row,
                            UiStrings.aEY(), UiStrings.TotalField());
                        _purchaseReturnStockEngineCost += compositeCost;
                        _purchaseReturnStockEngineRan = true;
                    }
                    // The unit cost is the summed component cost divided by the line quantity,
                    // rounded to 7 decimals. The total stays unrounded.
                    decimal compUnitCost = baseQty > 0m ? compositeCost / baseQty : 0m;
                    WriteRowAmounts(invoice, row, Math.Round(compUnitCost, 7, MidpointRounding.AwayFromZero), compositeCost);
                    continue;
                }

                if (isStockOutflow)
                {
                    // For plain outflow lines, a non-empty distribution in the row selects exact
                    // layers. Otherwise the engine consumes with a preference for the origin
                    // invoice on purchase returns. Here negative stock depends only on the invoice
                    // flag.
                    Dictionary<long, decimal> distribution = ParseRateShareIds(row);
                    CostConsumptionResult consumption = distribution.Count > 0
                        ? ItemCostingEngine.ConsumeForOutflowByLayers(tx, itemUnitID, warehouseID, baseQty, movementDate, UiStrings.auF(), invoice.InvoiceID, distribution, invoiceDetailsID, itemName)
                        : ItemCostingEngine.ConsumeForOutflowPreferringOrigin(
                            tx,
                            itemUnitID,
                            warehouseID,
                            baseQty,
                            movementDate,
                            UiStrings.auF(),
                            invoice.InvoiceID,
                            invoiceType == (int)InvoiceType.PurchaseReturn ? UiStrings.auF() : null,
                            invoiceType == (int)InvoiceType.PurchaseReturn ? (invoice.OriginInvoiceID ?? 0) : 0,
                            invoiceDetailsID,
                            itemName,
                            invoice.AllowNegativeStockOutflow);
                    // A shortfall means part of the quantity was consumed without enough layer
                    // stock. The warning reports that quantity and the unit cost applied to it.
                    if (consumption.ShortfallQty > 0m)
                        _warnings.Add(UiStrings.Hht() + itemName + UiStrings.pW() + consumption.ShortfallQty.ToString(UiStrings.XS()) + UiStrings.HhT() + consumption.ShortfallUnitCost.ToString(UiStrings.XS()) + ResolveCostingLabel());
                    if (invoiceType == (int)InvoiceType.PurchaseReturn)
                    {
                        _purchaseReturnStockDocTotal += ReadDecimalColumn(row,
                            UiStrings.aEY(), UiStrings.TotalField());
                        _purchaseReturnStockEngineCost += consumption.TotalCost;
                        _purchaseReturnStockEngineRan = true;
                        // When a purchase return names an origin invoice, a warning is added if
                        // less than the full quantity, with 0.0005 tolerance, came from that
                        // origin's layers.
                        if (invoice.OriginInvoiceID.GetValueOrDefault() > 0 && consumption.QtyFromPreferredOrigin + 0.0005m < consumption.TotalQty)
                            _warnings.Add(UiStrings.HhU() + itemName + UiStrings.Hhu() + consumption.QtyFromPreferredOrigin.ToString(UiStrings.XS()) + UiStrings.CYS() + consumption.TotalQty.ToString(UiStrings.XS()) + UiStrings.HhV());
                    }
                    // Validation runs after the layers are consumed. A throw here relies on the
                    // caller's transaction to undo the consumption.
                    ValidateStockOutflow(invoice, invoiceType, row, itemName, baseQty, consumption.TotalCost, false);
                    WriteRowAmounts(invoice, row, Math.Round(consumption.UnitCost, 7, MidpointRounding.AwayFromZero), consumption.TotalCost);
                    continue;
                }

                // Purchase lines take a share of the invoice discount and expenses in proportion
                // to their line total, rounded to 4 decimals.
                if (invoiceType == (int)InvoiceType.Purchase)
                {
                    decimal totalLine = ReadDecimalColumn(row,
                        UiStrings.aEY(), UiStrings.TotalField());
                    processedMerchandiseRowCount++;
                    decimal selectedDiscount;
                    decimal selectedExpense;
                    // The last positive-total row takes whatever is left, so the shares add up
                    // exactly to the invoice figures. Example: a discount of 10 over three lines
                    // of 1 gives 3.3333, 3.3333 and 3.3334.
                    if (invoiceMerchandiseTotal > 0m && processedMerchandiseRowCount == lastMerchandiseRowOrdinal)
                    {
                        // Last allocation row carries the remainder.
                        selectedDiscount = invoice.TotalDiscount - expenseDiscountAllocated;
                        selectedExpense = invoice.Expenses - expenseAllocated;
                    }
                    else if (invoiceMerchandiseTotal > 0m && totalLine > 0m)
                    {
                        selectedDiscount = Math.Round(invoice.TotalDiscount * totalLine / invoiceMerchandiseTotal, 4, MidpointRounding.AwayFromZero);
                        selectedExpense = Math.Round(invoice.Expenses * totalLine / invoiceMerchandiseTotal, 4, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // Lines with a zero total, or invoices with no positive merchandise total,
                        // receive no discount or expense.
                        selectedDiscount = 0m;
                        selectedExpense = 0m;
                    }
                    expenseDiscountAllocated += selectedDiscount;
                    expenseAllocated += selectedExpense;
                    // The included tax share is taken out of the layer cost, so tax inside the
                    // line total is not capitalised into stock.
                    decimal includedTaxShare = GetAdvanceRateShare(row);
                    // The effective cost is total minus discount plus expense minus included tax.
                    // A negative result aborts the whole invoice.
                    decimal effectiveDocumentCost = totalLine - selectedDiscount + selectedExpense - includedTaxShare;
                    if (effectiveDocumentCost < 0m)
                        throw new InvalidOperationException(UiStrings.Hhv() + itemName + UiStrings.HhW());
                    // The document part and the expense part go to the engine as separate per-unit
                    // values. Example: total 100, discount 10, expense 5, no tax, quantity 4 gives
                    // 22.5 and 1.25. The row records 23.75 per unit and 95 in total.
                    decimal documentCostPerBase = (totalLine - selectedDiscount - includedTaxShare) / baseQty;
                    decimal expenseHandlingPerBase = selectedExpense / baseQty;
                    ItemCostingEngine.AddLayerForInflow(
                        tx,
                        itemUnitID,
                        warehouseID,
                        baseQty,
                        documentCostPerBase,
                        expenseHandlingPerBase,
                        movementDate,
                        UiStrings.auF(),
                        invoice.InvoiceID,
                        null,
                        itemName);
                    // A zero effective cost still creates the layer; only a warning is raised.
                    if (effectiveDocumentCost <= 0m)
                        _warnings.Add(UiStrings.Hhw() + itemName + UiStrings.HhX());

                    WriteRowAmounts(invoice, row, Math.Round(effectiveDocumentCost / baseQty, 7, MidpointRounding.AwayFromZero), effectiveDocumentCost);
                }
                else if (invoiceType == (int)InvoiceType.Return)
                {
                    // Return cost per unit is tried in order: the origin detail's cost, then
                    // QueryFallbackUnitCost, then the cost already stored on the row. Each step
                    // runs only while the value is still non-positive.
                    decimal returnCostPerBase;
                    returnCostPerBase = 0m;
                    int originInvoiceDetailsId = GetIntColumn(row, UiStrings.BxW());
                    if (originInvoiceDetailsId > 0)
                    {
                        returnCostPerBase = RalveDor.Models.InvoiceReturnOriginService.ResolveOriginDetailUnitCostForUnit(originInvoiceDetailsId, itemUnitID, tx);
                        if (returnCostPerBase <= 0m)
                            _warnings.Add(UiStrings.Hhx() + itemName + UiStrings.HhY());
                    }
                    if (returnCostPerBase <= 0m)
                        returnCostPerBase = QueryFallbackUnitCost(tx, invoice, itemUnitID, itemName);
                    if (returnCostPerBase <= 0m)
                        returnCostPerBase = ReadRowAmount(invoice, row, UiStrings.aEy(), UiStrings.aEZ(), UiStrings.IF());
                    ItemCostingEngine.AddLayerForInflow(
                        tx,
                        itemUnitID,
                        warehouseID,
                        baseQty,
                        returnCostPerBase,
                        0m,
                        movementDate,
                        UiStrings.auF(),
                        invoice.InvoiceID,
                        null,
                        itemName);
                    // The total is the unit cost times the quantity, rounded to 7 decimals. The
                    // unit cost is written as resolved.
                    WriteRowAmounts(invoice, row, returnCostPerBase, Math.Round(returnCostPerBase * baseQty, 7, MidpointRounding.AwayFromZero));
                }
                else if (invoiceType == (int)InvoiceType.FreeSupplier)
                {
                    decimal freeTotal = ReadDecimalColumn(row,
                        UiStrings.aEY(), UiStrings.TotalField());
                    decimal selectedExpense;
                    selectedExpense = 0m;
                    if (_purchaseStockAllocationApplied)
                    {
                        processedMerchandiseRowCount++;
                        if (processedMerchandiseRowCount == lastMerchandiseRowOrdinal)
                        {
                            // Last allocation row carries the remainder.
                            selectedExpense = invoice.Expenses - expenseAllocated;
                        }
                        else if (freeTotal > 0m)
                        {
                            selectedExpense = Math.Round(invoice.Expenses * freeTotal / invoiceMerchandiseTotal, 4, MidpointRounding.AwayFromZero);
                        }
                        expenseAllocated += selectedExpense;
                    }
                    decimal freeTaxShare = GetAdvanceRateShare(row);
                    // The cost per unit is the line total net of included tax, rounded to 7
                    // decimals. It is clamped at zero only when passed to the engine.
                    decimal freeCostPerBase = baseQty > 0m ? Math.Round((freeTotal - freeTaxShare) / baseQty, 7, MidpointRounding.AwayFromZero) : 0m;
                    decimal expenseHandlingPerBase = baseQty > 0m ? selectedExpense / baseQty : 0m;
                    ItemCostingEngine.AddLayerForInflow(
                        tx,
                        itemUnitID,
                        warehouseID,
                        baseQty,
                        Math.Max(0m, freeCostPerBase),
                        expenseHandlingPerBase,
                        movementDate,
                        UiStrings.auF(),
                        invoice.InvoiceID,
                        null,
                        itemName);
                    // The written total is line total minus tax plus expense share. The unit
                    // figure written with it is clamped at zero; the total is not.
                    decimal freeTotalWithExpense = freeTotal - freeTaxShare + selectedExpense;
                    WriteRowAmounts(invoice, row, baseQty > 0m ? Math.Max(0m, Math.Round(freeTotalWithExpense / baseQty, 7, MidpointRounding.AwayFromZero)) : 0m, freeTotalWithExpense);
                }
                else
                {
                    // Only opening-balance invoices reach this branch. Cost comes from the row's
                    // stored amount, or, when that is not positive, from the row's total column
                    // divided by the quantity. It is then rounded to 7 decimals and clamped at
                    // zero.
                    decimal openingProfile = ReadRowAmount(invoice, row, UiStrings.aEy(), UiStrings.aEZ(), UiStrings.IF());
                    if (openingProfile <= 0m && baseQty > 0m)
                        openingProfile = ReadDecimalColumn(row, UiStrings.aEz(), UiStrings.ma()) / baseQty;
                    openingProfile = Math.Max(0m, Math.Round(openingProfile, 7, MidpointRounding.AwayFromZero));
                    ItemCostingEngine.AddLayerForInflow(tx, itemUnitID, warehouseID, baseQty, openingProfile, 0m, movementDate, UiStrings.auF(), invoice.InvoiceID, null, itemName);
                    WriteRowAmounts(invoice, row, openingProfile, Math.Round(openingProfile * baseQty, 7, MidpointRounding.AwayFromZero));
                }
            }
        }

        /// <summary>
        /// Persists each row's costing columns against its details ID. Rows without a positive ID
        /// are skipped. It does nothing unless the last ApplyItemCosting call found the layer
        /// engine active.
        /// </summary>
        private void SaveLineCostDetails(RalveDor.Invoice invoice, MySqlTransaction tx)
        {
            if (!_layerEngineActive || invoice?.Dt_Details == null) return;
            foreach (DataRow row in invoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                int detailsId = GetIntColumn(row, UiStrings.adF());
                if (detailsId <= 0) continue;
                using (MySqlCommand cmd = new MySqlCommand(UiStrings.Hhy(), tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue(UiStrings.bZt(), ReadDecimalColumn(row, UiStrings.aEy(), UiStrings.IF()));
                    // Optional columns are written as database null when the table lacks the
                    // column or the cell is null. A missing value is therefore not stored as zero.
                    cmd.Parameters.AddWithValue(UiStrings.Hhl(), row.Table.Columns.Contains(UiStrings.aEZ()) && row[UiStrings.aEZ()] != DBNull.Value ? (object)GetDecimalColumn(row, UiStrings.aEZ()) : DBNull.Value);
                    cmd.Parameters.AddWithValue(UiStrings.HhZ(), row.Table.Columns.Contains(UiStrings.aEy()) && row[UiStrings.aEy()] != DBNull.Value ? (object)GetDecimalColumn(row, UiStrings.aEy()) : DBNull.Value);
                    cmd.Parameters.AddWithValue(UiStrings.cSm(), ReadDecimalColumn(row, UiStrings.aEz(), UiStrings.ma()));
                    cmd.Parameters.AddWithValue(UiStrings.HhM(), row.Table.Columns.Contains(UiStrings.aeA()) && row[UiStrings.aeA()] != DBNull.Value ? (object)GetDecimalColumn(row, UiStrings.aeA()) : DBNull.Value);
                    cmd.Parameters.AddWithValue(UiStrings.Hhm(), row.Table.Columns.Contains(UiStrings.aEz()) && row[UiStrings.aEz()] != DBNull.Value ? (object)GetDecimalColumn(row, UiStrings.aEz()) : DBNull.Value);
                    cmd.Parameters.AddWithValue(UiStrings.BaI(), detailsId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Applies the same unit, quantity and line-kind tests as the main costing loop. The
        /// pre-pass totals and row ordinals then match the rows that are actually costed.
        /// </summary>
        private bool IsCostableLine(RalveDor.Invoice invoice, DataRow row)
        {
            int itemUnitID = GetIntColumn(row, UiStrings.UnitIdField());
            decimal qty = GetDecimalColumn(row, UiStrings.QuantityField());
            if (itemUnitID <= 0 || qty <= 0m) return false;
            ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitID);
            int selectionMode = GetCompositionType(row, behavior, invoice.InvoiceType, false);
            InvoiceLineKind lineKind = selectionMode > 0
                ? behavior.ResolveLineKind(invoice.InvoiceType, selectionMode == (int)InvoicePickerSelectionMode.Direct
                    ? InvoicePickerSelectionMode.Direct
                    : InvoicePickerSelectionMode.MainUnitConversion)
                : (InvoiceLineKind)GetIntColumn(row, UiStrings.DUh());
            return lineKind != InvoiceLineKind.Service &&
                   lineKind != InvoiceLineKind.ConsumablePurchase &&
                   lineKind != InvoiceLineKind.OperationalOnly;
        }

        /// <summary>
        /// Looks up a unit cost for a returned item from sale invoices up to the invoice date. When
        /// the invoice has an account, that account's query is tried first, then a query without
        /// it. It returns 0 and adds a warning when neither gives a positive value.
        /// </summary>
        private decimal QueryFallbackUnitCost(MySqlTransaction tx, RalveDor.Invoice invoice, int itemUnitID, string itemName)
        {
            string sqlWithCenter = UiStrings.Hhz() + MelroliaInvoiceKinds.In(UiStrings.Bay(), MelroliaInvoiceKinds.SaleKinds) + UiStrings.HIA();
            string sqlWithoutCenter = UiStrings.HIa() + MelroliaInvoiceKinds.In(UiStrings.Bay(), MelroliaInvoiceKinds.SaleKinds) + UiStrings.HIB();

            // The boundary is midnight after the invoice date, so the invoice's whole day falls
            // before it. Without an invoice date a database null is bound.
            object boundary = invoice.InvoiceDate.HasValue ? (object)invoice.InvoiceDate.Value.Date.AddDays(1) : DBNull.Value;
            try
            {
                if (invoice.AccID.GetValueOrDefault() > 0)
                {
                    using (MySqlCommand cmd = new MySqlCommand(sqlWithCenter, tx.Connection, tx))
                    {
                        cmd.Parameters.AddWithValue(UiStrings.BAw(), itemUnitID);
                        cmd.Parameters.AddWithValue(UiStrings.BAJ(), invoice.AccID.GetValueOrDefault());
                        cmd.Parameters.Add(new MySqlParameter(UiStrings.CMv(), MySqlDbType.DateTime) { Value = boundary });
                        object result = cmd.ExecuteScalar();
                        // Only a positive result is accepted. A null, database null or
                        // non-positive result falls through to the broader query.
                        if (result != null && result != DBNull.Value && Convert.ToDecimal(result) > 0m) return Convert.ToDecimal(result);
                    }
                }
                using (MySqlCommand cmd = new MySqlCommand(sqlWithoutCenter, tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue(UiStrings.BAw(), itemUnitID);
                    cmd.Parameters.Add(new MySqlParameter(UiStrings.CMv(), MySqlDbType.DateTime) { Value = boundary });
                    object result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value && Convert.ToDecimal(result) > 0m) return Convert.ToDecimal(result);
                }
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                throw global::AccountModels.ExceptionWrapper.Wrap(ex, UiStrings.HIb(), UiStrings.HHt(),
                    UiStrings.HIC() + itemName + UiStrings.HIc(), UiStrings.aZE(), RalveDor.Models.DaqiqErrorCategory.Inventory, UiStrings.ff(),
                    invoice != null ? invoice.InvoiceID.ToString() : null);
            }
            // Reaching here means both lookups gave nothing usable. The zero return sends the
            // caller to the row's stored amount.
            _warnings.Add(UiStrings.HID() + itemName + UiStrings.HId());
            return 0m;
        }

        /// <summary>
        /// Builds a label naming the invoice and line for messages. The invoice is named by its
        /// code, else its receipt number, else a prefixed ID, else the empty marker. The line ID
        /// comes from one column, falls back to the details ID, and is left out when not positive.
        /// </summary>
        private static string BuildLineReference(RalveDor.Invoice invoice, DataRow row, string itemName)
        {
            string invoiceLabel = UiStrings.EmptyMarker();
            if (invoice != null)
            {
                if (!string.IsNullOrWhiteSpace(invoice.InvoiceCode)) invoiceLabel = invoice.InvoiceCode.Trim();
                else if (!string.IsNullOrWhiteSpace(invoice.ReceiptNo)) invoiceLabel = invoice.ReceiptNo.Trim();
                else if (invoice.InvoiceID > 0) invoiceLabel = UiStrings.BCh() + invoice.InvoiceID.ToString();
            }
            int lineId = GetIntColumn(row, UiStrings.DHM());
            if (lineId <= 0) lineId = GetIntColumn(row, UiStrings.adF());
            return UiStrings.Bxz() + invoiceLabel + UiStrings.KB() + (lineId > 0 ? UiStrings.HIE() + lineId.ToString() : string.Empty) + UiStrings.HIe() + (string.IsNullOrWhiteSpace(itemName) ? UiStrings.Jg() : itemName.Trim()) + UiStrings.KB();
        }

        /// <summary>
        /// Checks only outflow lines whose cost came out zero or negative; a positive total, a
        /// missing invoice or a non-positive quantity returns at once. DirectSales always throws.
        /// Sales and DirectPurchaseReturn warn or throw depending on the flags and chart.
        /// </summary>
        private void ValidateStockOutflow(RalveDor.Invoice invoice, int invoiceType, DataRow row, string itemName, decimal documentQty, decimal documentTotal, bool allowZeroTotal = false)
        {
            if (invoice == null || documentQty <= 0m || documentTotal > 0m)
                return;

            string costSource = BuildLineReference(invoice, row, itemName);
            if (invoiceType == (int)InvoiceType.DirectSales)
            {
                string profitSource = UiStrings.HIF() + costSource + UiStrings.HIf() + Environment.NewLine +
                    UiStrings.HIG() + documentQty.ToString(UiStrings.XS()) + UiStrings.HIg() + Environment.NewLine +
                    UiStrings.HIH();
                throw CreateInvoiceError(invoice, UiStrings.HIh(), profitSource, profitSource);
            }

            if (invoiceType == (int)InvoiceType.PurchaseReturn)
            {
                // The value is read from the same columns used as the line total elsewhere. A
                // non-positive value skips the check for the purchase-return line.
                decimal returnQty = ReadDecimalColumn(row, UiStrings.aEY(), UiStrings.TotalField());
                if (returnQty <= 0m)
                    return;

                string purchaseSource = UiStrings.HII() + costSource + UiStrings.HIi() + returnQty.ToString(UiStrings.baM()) + UiStrings.HIJ() + Environment.NewLine +
                    UiStrings.HIj() + Environment.NewLine + UiStrings.HIK();
                throw CreateInvoiceError(invoice, UiStrings.HIk(), purchaseSource, purchaseSource);
            }

            switch (invoiceType)
            {
                case (int)InvoiceType.Sales:
                case (int)InvoiceType.DirectPurchaseReturn:
                    // Zero cost is tolerated with a warning when the caller allows a zero total or
                    // the invoice permits negative stock.
                    if (allowZeroTotal || invoice.AllowNegativeStockOutflow)
                    {
                        _warnings.Add(costSource + UiStrings.HIL());
                        break;
                    }
                    // Under IsUas2026Chart a zero-cost sale is an error. On other charts it only
                    // produces a warning.
                    if (IsUas2026Chart)
                    {
                        string source = UiStrings.HIl() + costSource + UiStrings.HIM() + Environment.NewLine +
                            UiStrings.HIm();
                        throw CreateInvoiceError(invoice, UiStrings.HIN(), source, source);
                    }
                    _warnings.Add(costSource + UiStrings.HIn());
                    break;
            }
        }
    }
}
