/*
 * Turns invoice detail rows into stock-cost journal lines, discount/rebate postings, composition
 * component usages and stock-movement parameters, with bundle and recipe lines expanded into their
 * components. Rows are read from the invoice's detail table. ApplyCompositionHeader, through
 * GetCompositionType, decides whether a row is a bundle (type 1) or a recipe (type 2).
 * ResolveComponentUsages expands such a row into component usages whose costs are scaled to the
 * saved header cost and may then be replaced by layer costs. The journal and total methods walk
 * the same rows, sum costs by account and cost center, and hand each posting line to a
 * caller-supplied add callback as account, debit, credit, note and center. State is shared through
 * _resolver, _postingSettings, _warnings, _layerEngineActive and _componentLayerUnitCost.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Sums the value of rows whose free flag is set, per cost center, and posts a debit/credit
        /// pair between the discount and rebate accounts for each center. For sales the discount
        /// account is debited and the rebate account credited; for purchases the direction is
        /// reversed and the purchase note is used. Nothing is posted unless both rules resolve
        /// directly, neither is an alias, and they point at different accounts.
        /// </summary>
        void PostInvoiceAccountingEntries(Action<int, decimal, decimal, string, int?> add, RalveDor.Invoice invoice, int? centerId, bool sales)
        {
            // A null invoice or a missing detail table produces no entries.
            if (invoice?.Dt_Details == null)
                return;

            PostingAccountSettingsService.PostingRuleResolution discount =
                _postingSettings.GetRuleResolution(UiStrings.DiscountRuleKey(), 0, null, false);
            PostingAccountSettingsService.PostingRuleResolution rebate =
                _postingSettings.GetRuleResolution(UiStrings.RebateRuleKey(), 0, null, false);
            // If either rule is missing or unresolved, the method returns without calling add at
            // all.
            if (discount == null || !discount.IsResolved || rebate == null || !rebate.IsResolved)
                return;
            // A rule that is an alias of another rule key is not used for this pair; any alias on
            // either side stops the posting.
            if (!string.IsNullOrEmpty(discount.AliasOfRuleKey) || !string.IsNullOrEmpty(rebate.AliasOfRuleKey))
                return;
            // With one account on both sides, each debit would be cancelled by its own credit, so
            // nothing is posted.
            if (discount.EffectiveAccountID == rebate.EffectiveAccountID)
                return;

            // Keyed by cost center id; lines with no center collect under key 0 because
            // ResolveCostCenterId(...).GetValueOrDefault() yields 0 for null.
            var discountByCenter = new Dictionary<int, decimal>();
            foreach (DataRow row in invoice.Dt_Details.Rows)
            {
                // Deleted rows cannot be read normally, and rows whose free flag is not true do
                // not count toward this discount.
                if (row.RowState == DataRowState.Deleted || !GetBoolColumn(row, UiStrings.IsFreeField()))
                    continue;

                decimal qty = GetDecimalColumn(row, UiStrings.QuantityField());
                // Zero or negative quantities contribute nothing.
                if (qty <= 0m)
                    continue;

                decimal unitPrice = ReadRowAmount(
                    invoice,
                    row,
                    UiStrings.PriceFcField(),
                    UiStrings.ValuesField(),
                    UiStrings.PriceField());
                // Line value is kept to 7 decimals, rounding half away from zero; for example 3 ×
                // 1.33333333 = 3.99999999 becomes 4.0000000.
                decimal lineValue = Math.Round(qty * unitPrice, 7, MidpointRounding.AwayFromZero);
                if (lineValue <= 0m)
                    continue;

                // The item-unit behavior is resolved only so that ResolveCostCenterId can fall
                // back on it for this row's center.
                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(GetIntColumn(row, UiStrings.UnitIdField()));
                int centerKey = ResolveCostCenterId(row, behavior, centerId).GetValueOrDefault();
                // TryGetValue leaves acc at 0 for a center seen for the first time, so the first
                // line starts the sum.
                discountByCenter.TryGetValue(centerKey, out decimal acc);
                discountByCenter[centerKey] = acc + lineValue;
            }

            // Ordering by center id gives a stable posting order; key 0, the lines without a
            // center, comes first.
            foreach (var kv in discountByCenter.OrderBy(k => k.Key))
            {
                // Key 0 is turned back into a null center for the add callback.
                int? centerForLine = kv.Key > 0 ? kv.Key : (int?)null;
                if (sales)
                {
                    add(discount.EffectiveAccountID, kv.Value, decimal.Zero, UiStrings.SalesDiscountNote(), centerForLine);
                    add(rebate.EffectiveAccountID, decimal.Zero, kv.Value, UiStrings.SalesDiscountNote(), centerForLine);
                }
                else
                {
                    add(rebate.EffectiveAccountID, kv.Value, decimal.Zero, UiStrings.PurchaseDiscountNote(), centerForLine);
                    add(discount.EffectiveAccountID, decimal.Zero, kv.Value, UiStrings.PurchaseDiscountNote(), centerForLine);
                }
            }
        }

        /// <summary>
        /// Builds the stock-cost journal: each stock-affecting line debits a cost account and
        /// credits the stock accounts the cost comes out of, per cost center. Sums are buffered so
        /// that equal keys merge, then all debits and afterwards all credits are emitted, each
        /// sorted by account and then center. Unlike PostInvoiceAccountingEntries, this method does
        /// not check Dt_Details for null, so the caller must pass an invoice whose detail table is
        /// set.
        /// </summary>
        void PostInvoiceJournal(Action<int, decimal, decimal, string, int?> add, RalveDor.Invoice invoice, int? centerId)
        {
            // The struct fields are assigned right away so that the local counts as definitely
            // assigned before it is passed by ref.
            AccountingPostingBuffer buffer;
            buffer.debits = new Dictionary<(int, int, bool), decimal>();
            buffer.credits = new Dictionary<(int, int), decimal>();
            // Project WIP fallback account, resolved at most once per call and reused for every
            // line that has no inventory account of its own.
            int warehouseAccIdCache = 0;
            foreach (DataRow row in invoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                int itemUnitId = GetIntColumn(row, UiStrings.UnitIdField());
                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitId);
                // writeBack is false here, so this check leaves the row's composition columns
                // untouched.
                int baseCompType = GetCompositionType(row, behavior, invoice.InvoiceType, false);
                // Composition rows take their kind from the behavior (type 1 as Bundle, any other
                // positive type as Recipe); plain rows cast the stored sale-variant kind column.
                InvoiceLineKind kind = baseCompType > 0
                    ? behavior.ResolveLineKind(
                        invoice.InvoiceType,
                        baseCompType == 1
                            ? InvoicePickerSelectionMode.Bundle
                            : InvoicePickerSelectionMode.Recipe)
                    : (InvoiceLineKind)GetIntColumn(row, UiStrings.SaleVariantKindField());
                // Service and consumable-purchase lines carry no stock cost and post nothing.
                if (kind == InvoiceLineKind.Service || kind == InvoiceLineKind.ConsumablePurchase)
                    continue;

                // Source of the debit account: the row's inventory account first, then the
                // behavior's default expense account.
                int inventoryAccID = GetIntColumn(row, UiStrings.InventoryAccountField());
                if (inventoryAccID <= 0 && behavior != null)
                {
                    inventoryAccID = behavior.DefaultExpenseAccID;
                }
                // The flag also becomes the third part of the debit key, which selects the note
                // the debit is posted with.
                bool hasInvAccSource = inventoryAccID > 0;

                int debitAccId;
                int warehouseCenterId;

                if (hasInvAccSource)
                {
                    int sourceCenterId = ResolveCostCenterId(row, behavior, centerId).GetValueOrDefault();
                    // A line with its own debit account must have a cost center; without one,
                    // posting stops with an invoice error naming the item code.
                    if (sourceCenterId <= 0)
                    {
                        string itemName = GetStringColumn(row, UiStrings.ItemCodeField());
                        string msg = UiStrings.CostCenterRequiredPrefix() + itemName + UiStrings.CostCenterRequiredSuffix();
                        throw CreateInvoiceError(invoice, UiStrings.PostingInvalidStateTitle(), msg, msg);
                    }

                    debitAccId = TrackMatchedCostAccount(inventoryAccID);
                    warehouseCenterId = sourceCenterId;
                }
                else
                {
                    // 0 means not yet resolved; the WIP account is derived from the header center,
                    // not from the row.
                    if (warehouseAccIdCache <= 0)
                        warehouseAccIdCache = TrackMatchedCostAccount(ResolveProjectWipAccount(centerId));
                    debitAccId = warehouseAccIdCache;
                    // The header center may be null, giving 0, which is emitted as a null center.
                    warehouseCenterId = centerId.GetValueOrDefault();
                }

                // Composition rows post their components' costs instead of the row's own cost
                // column.
                if (baseCompType > 0)
                {
                    foreach (var usage in ResolveComponentUsages(row, invoice.InvoiceType))
                    {
                        // Components that do not affect stock, or that have no positive quantity,
                        // are skipped.
                        if (!usage.AffectsStock || usage.Quantity <= 0m)
                            continue;
                        // A component without an inventory account is credited to the account
                        // returned by ResolveVatAccount.
                        int usageAccId = TrackMatchedCostAccount(usage.InventoryAccountID > 0 ? usage.InventoryAccountID : ResolveVatAccount());
                        AccumulateStockCost(
                            usageAccId,
                            DaqiqDecimalPrecision.ToDecimalOrZero(usage.Quantity * usage.UnitCost),
                            debitAccId,
                            warehouseCenterId,
                            hasInvAccSource,
                            ref buffer);
                    }
                    // Skips the row-level cost below, so a composition row's cost is not posted
                    // twice.
                    continue;
                }

                // Plain rows credit the account from ResolveLineAccount with the row cost, taken
                // from the foreign-currency cost column or the cost column through
                // ReadDecimalColumn.
                AccumulateStockCost(
                    ResolveLineAccount(kind, behavior),
                    ReadDecimalColumn(row, UiStrings.CostFcField(), UiStrings.CostField()),
                    debitAccId,
                    warehouseCenterId,
                    hasInvAccSource,
                    ref buffer);
            }

            // Debits carry only a debit amount; a true own-account flag selects the discount
            // posting note, otherwise the plain posting note is used, and center 0 becomes null.
            foreach (var kv in buffer.debits.OrderBy(k2 => k2.Key.Item1).ThenBy(k2 => k2.Key.Item2))
                add(kv.Key.Item1, kv.Value, 0, kv.Key.Item3 ? UiStrings.DiscountPostingNote() : UiStrings.PostingNote(),
                    kv.Key.Item2 > 0 ? kv.Key.Item2 : (int?)null);
            // Credits all use the stock credit note; they follow every debit in the output order.
            foreach (var kv in buffer.credits.OrderBy(k2 => k2.Key.Item1).ThenBy(k2 => k2.Key.Item2))
                add(kv.Key.Item1, 0, kv.Value, UiStrings.StockCreditNote(), kv.Key.Item2 > 0 ? kv.Key.Item2 : (int?)null);
        }

        /// <summary>
        /// Returns the account configured for the stock rule, or fallbackAccountId when the rule
        /// gives 0 or less. User-facing validation exceptions pass the filter unchanged; any other
        /// exception is wrapped as an accounting error that names the stock rule key.
        /// </summary>
        int ResolveAccountOrDefault(int fallbackAccountId)
        {
            try
            {
                int acc = _postingSettings.ResolveAccount(UiStrings.StockRuleKey(), 0, null);
                return acc > 0 ? acc : fallbackAccountId;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                throw global::AccountModels.ExceptionWrapper.Wrap(
                    ex,
                    UiStrings.InvoicePostingTitle(),
                    UiStrings.CannotResolvePostingAccountsText(),
                    UiStrings.CheckPostingSettingsText(),
                    UiStrings.OkText(),
                    DaqiqErrorCategory.Accounting,
                    UiStrings.PostingErrorSource(),
                    UiStrings.StockRuleKey());
            }
        }

        /// <summary>
        /// Totals the same stock costs that PostInvoiceJournal posts, with component usages for
        /// composition rows and the cost column for plain rows, as a single number with no
        /// accounts. It differs in also skipping rows whose free flag is not true.
        /// </summary>
        decimal ComputeStockCostTotal(RalveDor.Invoice invoice)
        {
            decimal total = 0;

            foreach (DataRow row in invoice.Dt_Details.Rows)
            {
                // Only non-deleted rows with the free flag set reach the cost lookup.
                if (row.RowState == DataRowState.Deleted || !GetBoolColumn(row, UiStrings.IsFreeField())) continue;

                int itemUnitId = GetIntColumn(row, UiStrings.UnitIdField());
                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitId);
                // writeBack is false here, but ResolveComponentUsages below resolves again with
                // writeBack true and may update the row.
                int baseCompType = GetCompositionType(row, behavior, invoice.InvoiceType, false);
                InvoiceLineKind kind = baseCompType > 0
                    ? behavior.ResolveLineKind(
                        invoice.InvoiceType,
                        baseCompType == 1
                            ? InvoicePickerSelectionMode.Bundle
                            : InvoicePickerSelectionMode.Recipe)
                    : (InvoiceLineKind)GetIntColumn(row, UiStrings.SaleVariantKindField());
                if (kind == InvoiceLineKind.Service || kind == InvoiceLineKind.ConsumablePurchase)
                    continue;

                if (baseCompType > 0)
                {
                    var usages = ResolveComponentUsages(row, invoice.InvoiceType);
                    foreach (var usage in usages)
                    {
                        if (!usage.AffectsStock || usage.Quantity <= 0m)
                            continue;
                        total += DaqiqDecimalPrecision.ToDecimalOrZero(usage.Quantity * usage.UnitCost);
                    }
                    // Composition rows add only their component costs, never their own cost
                    // column.
                    continue;
                }
                total += ReadDecimalColumn(row, UiStrings.CostFcField(), UiStrings.CostField());
            }

            return total;
        }

        /// <summary>
        /// Groups stock costs by credited account only, with no cost center, using the same account
        /// choice as the credit side of PostInvoiceJournal. Unlike ComputeStockCostTotal, this
        /// method ignores the free flag and includes every non-deleted row.
        /// </summary>
        Dictionary<int, decimal> BuildInventoryAccountTotals(RalveDor.Invoice invoice)
        {
            var totals = new Dictionary<int, decimal>();

            foreach (DataRow row in invoice.Dt_Details.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;

                int itemUnitId = GetIntColumn(row, UiStrings.UnitIdField());
                ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitId);
                int baseCompType = GetCompositionType(row, behavior, invoice.InvoiceType, false);
                InvoiceLineKind kind = baseCompType > 0
                    ? behavior.ResolveLineKind(
                        invoice.InvoiceType,
                        baseCompType == 1
                            ? InvoicePickerSelectionMode.Bundle
                            : InvoicePickerSelectionMode.Recipe)
                    : (InvoiceLineKind)GetIntColumn(row, UiStrings.SaleVariantKindField());
                if (kind == InvoiceLineKind.Service || kind == InvoiceLineKind.ConsumablePurchase)
                    continue;

                if (baseCompType > 0)
                {
                    var usages = ResolveComponentUsages(row, invoice.InvoiceType);
                    foreach (var usage in usages)
                    {
                        if (!usage.AffectsStock || usage.Quantity <= 0m)
                            continue;
                        int mappedAccountID = TrackMatchedCostAccount(usage.InventoryAccountID > 0 ? usage.InventoryAccountID : ResolveVatAccount());
                        // A key missing from the dictionary is seeded with 0 first, because += on
                        // an absent key would throw.
                        if (!totals.ContainsKey(mappedAccountID))
                            totals[mappedAccountID] = 0m;
                        totals[mappedAccountID] += DaqiqDecimalPrecision.ToDecimalOrZero(usage.Quantity * usage.UnitCost);
                    }
                    continue;
                }

                int fallbackAccountID = ResolveLineAccount(kind, behavior);
                if (!totals.ContainsKey(fallbackAccountID))
                    totals[fallbackAccountID] = 0m;
                totals[fallbackAccountID] += ReadDecimalColumn(row, UiStrings.CostFcField(), UiStrings.CostField());
            }

            return totals;
        }

        /// <summary>
        /// Adds one usage for the parent item itself; ResolveComponentUsages calls it only for
        /// bundles (type 1), before the component lines. Its quantity is soldQty divided by the
        /// output quantity, or soldQty when the output is 0 or less; for example sold 6 with output
        /// 2 gives 3. CompositionID is 0 and no waste, pricing or discount is applied.
        /// </summary>
        void AddCompositionUsage(
            List<InvoiceCompositionUsage> list,
            int itemUnitID,
            int invoiceType,
            int storeId,
            int detailId,
            int lineNo,
            decimal soldQty,
            decimal outputQty)
        {
            // A missing item unit or a quantity that is not positive adds nothing.
            if (itemUnitID <= 0 || soldQty <= 0m)
                return;

            decimal normalizedOutput = outputQty <= 0m ? 0m : outputQty;
            decimal scale = normalizedOutput <= 0m ? soldQty : soldQty / normalizedOutput;
            if (scale <= 0m) return;

            ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitID);
            InvoiceLineKind kind = behavior.ResolveLineKind(invoiceType, InvoicePickerSelectionMode.Normal);
            // OperationalOnly kinds are excluded here as well, so such a parent gets a usage with
            // no stock or cost effect.
            bool affectsStock = kind != InvoiceLineKind.Service && kind != InvoiceLineKind.ConsumablePurchase
                                && kind != InvoiceLineKind.OperationalOnly;
            bool affectsCost = affectsStock;
            bool operationalOnly = !affectsStock;

            // UnitCost and InventoryAccountID are filled only for stock-affecting usages; the rest
            // get 0 for both.
            list.Add(new InvoiceCompositionUsage
            {
                DetailID = detailId,
                LineNo = lineNo,
                ParentItemUnitID = itemUnitID,
                CompositionID = 0,
                CompositionType = 1,
                ComponentItemUnitID = itemUnitID,
                StoreID = storeId,
                Quantity = scale,
                WastePct = 0m,
                UnitCost = affectsStock ? _resolver.ResolveCurrentUnitCost(itemUnitID, storeId) : 0m,
                PricingMode = 0,
                LineDiscountPct = 0m,
                LineDiscountValue = 0m,
                IsFreeComponent = false,
                Notes = UiStrings.SelectedItemLineNote(),
                ComponentLineKind = kind,
                AffectsStock = affectsStock,
                AffectsCost = affectsCost,
                OperationalOnly = operationalOnly,
                IsRawMaterial = behavior.IsRawMaterial,
                InventoryAccountID = affectsStock ? ResolveLineAccount(kind, behavior) : 0
            });
        }

        /// <summary>
        /// Public entry to the same expansion; like the private one, it may write the resolved
        /// composition back into the row.
        /// </summary>
        public List<InvoiceCompositionUsage> ResolveComponentUsagesForRow(DataRow row, int invoiceType)
        {
            return ResolveComponentUsages(row, invoiceType);
        }

        /// <summary>
        /// Expands a bundle or recipe row into per-component usages for the sold quantity,
        /// including waste. Costs are then scaled to the saved header cost and finally overridden
        /// by layer costs when the layer engine is active. Rows that are not compositions give an
        /// empty list.
        /// </summary>
        List<InvoiceCompositionUsage> ResolveComponentUsages(DataRow row, int invoiceType)
        {
            var list = new List<InvoiceCompositionUsage>();
            int itemUnitID = GetIntColumn(row, UiStrings.UnitIdField());
            ResolvedInvoiceItemBehavior behavior = _resolver.Resolve(itemUnitID);
            // writeBack is true, so the row's composition id, mode, type, flags, code and barcode
            // columns may be updated as a side effect.
            int compType = GetCompositionType(row, behavior, invoiceType, true);
            if (compType <= 0)
                return list;
            int savedCompId = GetIntColumn(row, UiStrings.CompositionIdField());
            // The saved composition id is passed along so that the stored composition can be
            // loaded.
            var lines = _resolver.LoadCompositionLines(itemUnitID, compType, savedCompId);

            // A missing or non-positive quantity is treated as one unit, not as zero.
            decimal soldQty = GetDecimalColumn(row, UiStrings.QuantityField());
            if (soldQty <= 0m)
                soldQty = 1m;

            // The output quantity comes from the first line (0 or less counts as 1); with no lines
            // at all it is loaded from the resolver.
            decimal outputQty = lines.Count > 0 ? (lines[0].OutputQty <= 0m ? 1m : lines[0].OutputQty) : _resolver.LoadCompositionOutputQty(itemUnitID, compType);

            if (compType == 1)
                AddCompositionUsage(list, itemUnitID, invoiceType, GetIntColumn(row, UiStrings.StoreIdField()),
                    GetIntColumn(row, UiStrings.IdField()), GetIntColumn(row, UiStrings.LineNoField()), soldQty, outputQty);

            foreach (var line in lines)
            {
                // Null lines, lines without a component and lines with a quantity that is not
                // positive are skipped.
                if (line == null || line.ComponentItemUnitID <= 0 || line.Qty <= 0m) continue;

                decimal effOutputQty = line.OutputQty <= 0m ? 1m : line.OutputQty;
                // Component quantity scales per output unit: sold 4 with line quantity 3 and
                // output 2 gives 4 × 3 / 2 = 6; a WastePct of 10 then makes it 6 + 0.6 = 6.6.
                decimal qtyPerSale = soldQty * line.Qty / effOutputQty;

                if (line.WastePct > 0m)
                    qtyPerSale += qtyPerSale * (line.WastePct / 100m);
                if (qtyPerSale <= 0m) continue;

                ResolvedInvoiceItemBehavior compBehavior = _resolver.Resolve(line.ComponentItemUnitID);
                InvoiceLineKind compKind = compBehavior.ResolveLineKind(invoiceType, InvoicePickerSelectionMode.Normal);
                // Same rule as for the parent: service, consumable-purchase and operational-only
                // components affect neither stock nor cost.
                bool affectsStock = compKind != InvoiceLineKind.Service
                                    && compKind != InvoiceLineKind.ConsumablePurchase
                                    && compKind != InvoiceLineKind.OperationalOnly;
                bool affectsCost = affectsStock;
                bool operationalOnly = !affectsStock;

                list.Add(new InvoiceCompositionUsage
                {
                    DetailID = GetIntColumn(row, UiStrings.IdField()),
                    LineNo = GetIntColumn(row, UiStrings.LineNoField()),
                    ParentItemUnitID = itemUnitID,
                    CompositionID = line.CompositionID,
                    CompositionType = compType,
                    ComponentItemUnitID = line.ComponentItemUnitID,
                    StoreID = GetIntColumn(row, UiStrings.StoreIdField()),
                    Quantity = qtyPerSale,
                    WastePct = line.WastePct,
                    UnitCost = affectsStock
                        ? _resolver.ResolveCurrentUnitCost(line.ComponentItemUnitID, GetIntColumn(row, UiStrings.StoreIdField()))
                        : 0m,
                    PricingMode = line.PricingMode,
                    LineDiscountPct = line.LineDiscountPct,
                    LineDiscountValue = line.LineDiscountValue,
                    IsFreeComponent = line.IsFree,
                    Notes = line.Notes,
                    ComponentLineKind = compKind,
                    AffectsStock = affectsStock,
                    AffectsCost = affectsCost,
                    OperationalOnly = operationalOnly,
                    IsRawMaterial = compBehavior.IsRawMaterial,
                    InventoryAccountID = affectsStock ? ResolveLineAccount(compKind, compBehavior) : 0
                });
            }

            // Apportioning runs before the layer override, so layer costs, where found, replace
            // the apportioned ones.
            ApportionUnitCosts(row, list);

            // Layer costs apply only when the engine is on and at least one component layer cost
            // has been recorded.
            if (_layerEngineActive && _componentLayerUnitCost.Count > 0)
            {
                // Counts occurrences per component within this row, so the first usage of a
                // component looks up index 0, the second index 1, and so on.
                var localConsume = new Dictionary<int, int>();
                foreach (var usage in list)
                {
                    if (!usage.AffectsStock || usage.ComponentItemUnitID <= 0)
                        continue;
                    localConsume.TryGetValue(usage.ComponentItemUnitID, out int li);
                    localConsume[usage.ComponentItemUnitID] = li + 1;
                    // The lookup key combines detail id, component item unit and occurrence index;
                    // without a match, the apportioned cost stays.
                    if (_componentLayerUnitCost.TryGetValue(ComposeCompositeKey(usage.DetailID, usage.ComponentItemUnitID, li), out decimal layerUc))
                        usage.UnitCost = layerUc;
                }
            }

            return list;
        }

        /// <summary>
        /// Scales the component unit costs so that their total matches the saved header cost
        /// for the sold quantity.
        /// </summary>
        void ApportionUnitCosts(DataRow row, List<InvoiceCompositionUsage> list)
        {
            // Nothing is scaled for a null row, a null list or an empty list.
            if (row == null || list == null || list.Count == 0)
                return;
            // Unsaved rows, with an id of 0 or less, keep the costs they were given.
            if (GetIntColumn(row, UiStrings.IdField()) <= 0)
                return;
            // Without a positive saved header cost there is no target to scale to.
            decimal headerTotal = GetDecimalColumn(row, UiStrings.RecipeHeaderCostField());
            if (headerTotal <= 0m)
                return;
            // A quantity that is not positive is treated as 1, matching ResolveComponentUsages.
            decimal soldQty = GetDecimalColumn(row, UiStrings.QuantityField());
            if (soldQty <= 0m)
                soldQty = 1m;
            // Only stock-affecting usages with positive quantity count; their Quantity already
            // includes the sold quantity.
            decimal sumComponentByLine = 0m;
            foreach (var u in list)
            {
                if (u.AffectsStock && u.Quantity > 0m)
                    sumComponentByLine += u.Quantity * u.UnitCost;
            }
            if (sumComponentByLine <= 0m)
                return;
            // Target is the header cost times the sold quantity. For header 5 and sold 2 the
            // target is 10; if the components sum to 8, k is 1.25 and each positive cost is
            // multiplied by 1.25.
            decimal k = headerTotal * soldQty / sumComponentByLine;
            foreach (var u in list)
            {
                // Zero-cost usages stay at zero, so the scaled total can fall short of the target
                // when some component has no cost.
                if (!u.AffectsStock || u.Quantity <= 0m || u.UnitCost <= 0m)
                    continue;
                u.UnitCost = Math.Round(u.UnitCost * k, 7, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Builds the MySQL parameter set for one stock-movement row of an invoice line, with base
        /// and foreign-currency costs and totals. The base currency is the invoice's base currency,
        /// else its currency, else 1; the line currency falls back to the base currency. The cost
        /// set is built in MirrorBase mode, and an optional total override replaces the base total
        /// and recomputes the foreign total.
        /// </summary>
        MySqlParameter[] BuildMovementParameters(
            RalveDor.Invoice invoice,
            int invoiceDetailId,
            int itemUnitID,
            int storeId,
            decimal quantity,
            decimal unitCostBase,
            InvoiceLineKind lineKind,
            bool produced,
            bool requiresSaleSerialPicker,
            bool requiresInitialSerialEntry,
            string notes,
            int? movementCenterId = null,
            decimal? totalCostBaseOverride = null)
        {
            // The mapped tuple supplies the movement type (Item1) and movement group (Item2)
            // parameters.
            var map = ClsStatic.InvCodes.MapInvoiceType(invoice.InvoiceType);
            int baseCurrencyID = invoice.BaseCurrencyID.GetValueOrDefault() > 0 ? invoice.BaseCurrencyID.GetValueOrDefault() : invoice.CurrencyID.GetValueOrDefault() > 0 ? invoice.CurrencyID.GetValueOrDefault() : 1;
            int currencyID = invoice.CurrencyID.GetValueOrDefault() > 0 ? invoice.CurrencyID.GetValueOrDefault() : baseCurrencyID;
            // The invoice's exchange rate is passed as the manual rate to
            // CurrencyRateContract.Effective.
            decimal exRate = ConvertCurrencyRate(currencyID, baseCurrencyID, Convert.ToDecimal(invoice.ExchangeRate));
            InvoiceMovementCostSet cost = InvoiceMovementCost.Build(
                quantity,
                unitCostBase,
                currencyID,
                baseCurrencyID,
                exRate,
                InvoiceMovementForeignMode.MirrorBase);
            decimal movementQuantity = cost.Quantity;
            decimal movementCostBase = cost.CostBC;
            decimal movementTotalCostBase = cost.TotalCostBC;
            decimal movementCostFC = cost.CostFC;
            decimal movementTotalCostFC = cost.TotalCostFC;

            if (totalCostBaseOverride.HasValue)
            {
                // Negative overrides become 0; the value is rounded with RoundMoney and replaces
                // the base total only when it differs from the computed one.
                decimal total = DaqiqDecimalPrecision.RoundMoney(Math.Max(0m, totalCostBaseOverride.Value));
                if (total != movementTotalCostBase)
                {
                    movementTotalCostBase = total;
                    // The foreign total is the base total divided by the rate when the two
                    // currencies differ and the rate is positive, rounded to 6 decimals: 150 base
                    // at rate 1.5 gives 100. Otherwise it mirrors the base total.
                    movementTotalCostFC = currencyID > 0 && baseCurrencyID > 0 && currencyID != baseCurrencyID && exRate > 0m
                        ? Math.Round(movementTotalCostBase / exRate, 6, MidpointRounding.AwayFromZero)
                        : movementTotalCostBase;
                }
            }

            // The per-unit costs keep their computed values even when the total was overridden.
            return new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.ItemUnitIdParam(),    itemUnitID),
                new MySqlParameter(UiStrings.StoreIdParam(),       storeId),
                new MySqlParameter(UiStrings.QuantityParam(),       movementQuantity),
                new MySqlParameter(UiStrings.CostParam(),           movementCostBase),
                new MySqlParameter(UiStrings.CurrencyIdParam(),     currencyID),
                new MySqlParameter(UiStrings.CurrencyRateParam(),   exRate),
                new MySqlParameter(UiStrings.CostFcParam(),         movementCostFC),
                new MySqlParameter(UiStrings.FcTotalValueParam(),   movementTotalCostFC),
                new MySqlParameter(UiStrings.TotalValueParam(),     movementTotalCostBase),
                new MySqlParameter(UiStrings.MovementTypeParam(),   map.Item1),
                new MySqlParameter(UiStrings.MovementGroupParam(),  map.Item2),
                new MySqlParameter(UiStrings.RefNoParam(),          invoice.InvoiceRef),
                new MySqlParameter(UiStrings.SourceInvoiceIdParam(),invoice.InvoiceID),
                new MySqlParameter(UiStrings.MovementDateParam(),   invoice.InvoiceDate),
                new MySqlParameter(UiStrings.NotesParam(),          notes ?? ""),
                new MySqlParameter(UiStrings.CreatedByParam(),      global::App.AppSettings2.Default.CurrentUserID),
                new MySqlParameter(UiStrings.CostCenterIdParam(),   (movementCenterId.HasValue && movementCenterId.Value > 0) ? (object)movementCenterId.Value : (object)(invoice.CenterID ?? (object)DBNull.Value)),
                new MySqlParameter(UiStrings.LineKindParam(),       (int)lineKind),
                new MySqlParameter(UiStrings.IsProducedParam(),     produced),
                new MySqlParameter(UiStrings.RequiresSaleSerialPickerParam(),   requiresSaleSerialPicker),
                new MySqlParameter(UiStrings.RequiresInitialSerialEntryParam(), requiresInitialSerialEntry),
                new MySqlParameter(UiStrings.InvoiceIdParam(),      invoice.InvoiceID),
                new MySqlParameter(UiStrings.InvoiceDetailIdParam(), invoiceDetailId <= 0 ? DBNull.Value : (object)invoiceDetailId),
                new MySqlParameter(UiStrings.LineNotesParam(),      string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes)
            };
        }

        /// <summary>
        /// Decides whether a row is a bundle (1) or a recipe (2) and resolves its composition
        /// header, or returns null when the row is neither. An explicit request comes from the
        /// composition mode, saved type or sale-variant kind, with bundle checked first. Without
        /// one, a recipe-only item becomes a recipe unless it is production-only, and a service
        /// with only a bundle becomes a bundle. With writeBack set, the resolved header is copied
        /// into whichever matching columns the table has.
        /// </summary>
        ResolvedCompositionHeader ApplyCompositionHeader(DataRow row, ResolvedInvoiceItemBehavior behavior, int invoiceType, bool writeBack)
        {
            // A null row or behavior, or a behavior without an item unit, yields no header.
            if (row == null || behavior == null || behavior.ItemUnitID <= 0)
                return null;

            int compositionMode = GetIntColumn(row, UiStrings.CompositionModeField());
            // Tables without a composition-type column count as saved type 0.
            int savedType = row.Table.Columns.Contains(UiStrings.CompositionTypeField())
                ? GetIntColumn(row, UiStrings.CompositionTypeField())
                : 0;
            int savedCompId = GetIntColumn(row, UiStrings.CompositionIdField());
            int variantKind = GetIntColumn(row, UiStrings.SaleVariantKindField());

            int requestedType = 0;
            // Example: mode 0, saved type 0 and variant kind 3 give type 2; mode 1 together with
            // variant kind 3 gives 1, because the bundle test runs first.
            if (compositionMode == 1 || savedType == 1 || variantKind == 2)
                requestedType = 1;
            else if (compositionMode == 2 || savedType == 2 || variantKind == 3)
                requestedType = 2;

            bool productionOnly = ProducedItemRecipePolicy.IsRecipeProductionOnly(behavior.ItemUnitID);
            if (requestedType == 0)
            {
                if (behavior.HasRecipe && !behavior.HasBundle)
                {
                    if (!productionOnly)
                        requestedType = 2;
                }
                else if (behavior.IsService && behavior.HasBundle && !behavior.HasRecipe)
                {
                    requestedType = 1;
                }
            }

            // Implicit lookup means nothing was saved and nothing was requested or inferred.
            bool implicitLookup = savedCompId <= 0 && requestedType == 0;
            // && binds tighter than ||, so this reads (service and has bundle) or has recipe; the
            // resolver is then asked for a default header.
            bool useDefault = implicitLookup && (behavior.IsService && behavior.HasBundle || behavior.HasRecipe);
            // With no saved id, no requested type and no default to look up, the row is not a
            // composition.
            if (savedCompId <= 0 && requestedType == 0 && !useDefault)
                return null;

            ResolvedCompositionHeader header = _resolver.ResolveCompositionHeader(behavior.ItemUnitID, savedCompId, requestedType, useDefault);
            // A production-only recipe item that would only pick up its recipe implicitly is
            // treated as a plain line.
            if (productionOnly && implicitLookup && header != null && header.CompositionType == 2)
                return null;

            // No write-back happens when header resolution returns null.
            if (header != null && writeBack)
            {
                if (row.Table.Columns.Contains(UiStrings.CompositionIdField()))
                    row[UiStrings.CompositionIdField()] = header.CompositionID;
                if (row.Table.Columns.Contains(UiStrings.CompositionModeField()))
                    row[UiStrings.CompositionModeField()] = header.CompositionType == 1 ? 1 : 2;
                if (row.Table.Columns.Contains(UiStrings.CompositionTypeField()))
                    row[UiStrings.CompositionTypeField()] = header.CompositionType;
                if (row.Table.Columns.Contains(UiStrings.IsBundleField()))
                    row[UiStrings.IsBundleField()] = header.CompositionType == 1;
                if (row.Table.Columns.Contains(UiStrings.IsRecipeField()))
                    row[UiStrings.IsRecipeField()] = header.CompositionType == 2;
                // Code and barcode are overwritten only when the header has a non-blank value.
                if (row.Table.Columns.Contains(UiStrings.ItemCodeField()) && !string.IsNullOrWhiteSpace(header.DisplayName))
                    row[UiStrings.ItemCodeField()] = header.DisplayName;
                if (row.Table.Columns.Contains(UiStrings.BarcodeField()) && !string.IsNullOrWhiteSpace(header.SaleVariantBarcode))
                    row[UiStrings.BarcodeField()] = header.SaleVariantBarcode;
            }

            return header;
        }

        /// <summary>
        /// Yields 0 when no header applies, which callers treat as not a composition.
        /// </summary>
        int GetCompositionType(DataRow row, ResolvedInvoiceItemBehavior behavior, int invoiceType, bool writeBack)
        {
            return ApplyCompositionHeader(row, behavior, invoiceType, writeBack)?.CompositionType ?? 0;
        }

        /// <summary>
        /// Picks a row's unit cost by invoice type. Type 2 uses the outflow cost, with the row
        /// price as the selling hint. Purchase kinds and type 4 use the expected price when
        /// positive, else the row price. Other types use the expected price when positive, else the
        /// resolver's current cost; under type 3 a positive fallback also records a warning in
        /// _warnings.
        /// </summary>
        decimal ResolveRowUnitCost(RalveDor.Invoice invoice, DataRow row)
        {
            decimal expPriceNormalized = ReadRowAmount(
                invoice,
                row,
                UiStrings.ExpPriceFcField(),
                UiStrings.ExpPriceField(),
                UiStrings.UnitCostField());
            decimal priceBaseNormalized = ReadRowAmount(
                invoice,
                row,
                UiStrings.PriceFcField(),
                UiStrings.ValuesField(),
                UiStrings.PriceField());

            if (invoice.InvoiceType == 2)
                return ResolveOutflowCost(invoice, row, priceBaseNormalized);
            // For purchase kinds and type 4 the current stock cost is never consulted.
            if (DaqiqInvoiceKinds.IsPurchase(invoice.InvoiceType) || invoice.InvoiceType == 4)
            {
                if (expPriceNormalized <= 0m)
                    return priceBaseNormalized;
                return expPriceNormalized;
            }

            if (expPriceNormalized > 0m)
                return expPriceNormalized;

            decimal currentCost = _resolver.ResolveCurrentUnitCost(
                GetIntColumn(row, UiStrings.UnitIdField()),
                GetIntColumn(row, UiStrings.StoreIdField()));
            // The warning names the item code when the row has one and includes the fallback cost
            // formatted with NumberFormat.
            if (invoice.InvoiceType == 3 && currentCost > 0m)
            {
                string itemName = row.Table.Columns.Contains(UiStrings.ItemCodeField())
                    ? Convert.ToString(row[UiStrings.ItemCodeField()])
                    : UiStrings.EmptyValueText();
                _warnings.Add(UiStrings.CostFallbackWarningPrefix()
                    + (string.IsNullOrWhiteSpace(itemName)
                        ? UiStrings.EmptyValueText()
                        : UiStrings.ItemLabelOpen() + itemName.Trim() + UiStrings.ItemLabelClose())
                    + UiStrings.CostFallbackWarningMid()
                    + currentCost.ToString(UiStrings.NumberFormat())
                    + UiStrings.CostFallbackWarningSuffix());
            }

            // May return 0 when the resolver has no cost, and no warning is added in that case.
            return currentCost;
        }

        /// <summary>
        /// Returns the traditional outflow unit cost of the line at the invoice date, or at the
        /// current time when the date is null, and falls back to the plain unit cost. If neither is
        /// positive: with ItemCostingEngine enabled it returns 0; otherwise a row without a
        /// positive selling total also returns 0, and one with a positive selling total throws an
        /// invoice error showing the selling values.
        /// </summary>
        decimal ResolveOutflowCost(
            RalveDor.Invoice invoice,
            DataRow row,
            decimal sellingValueHint)
        {
            int itemUnitId = GetIntColumn(row, UiStrings.UnitIdField());
            int storeId = GetIntColumn(row, UiStrings.StoreIdField());
            decimal quantity = GetDecimalColumn(row, UiStrings.QuantityField());
            DateTime at = invoice.InvoiceDate ?? DateTime.Now;

            decimal avgCost = 0m;
            // Rows without an item unit skip both cost lookups and go straight to the fallback
            // rules.
            if (itemUnitId > 0)
            {
                // The outflow cost is asked for at least one unit, even when the row's quantity is
                // 0 or negative.
                avgCost = DaqiqTraditionalCostService.ResolveOutflowUnitCost(
                    itemUnitId,
                    storeId,
                    quantity > 0m ? quantity : 1m,
                    at);
                if (avgCost <= 0m)
                    avgCost = DaqiqTraditionalCostService.ResolveUnitCost(itemUnitId, storeId, at);
            }

            if (avgCost > 0m)
                return avgCost;
            if (ItemCostingEngine.IsEnabled())
                return 0m;

            decimal sellingValue = ReadDecimalColumn(row, UiStrings.TotalFcField(), UiStrings.TotalField());
            if (sellingValue <= 0m)
                return 0m;

            string itemName = GetStringColumn(row, UiStrings.ItemCodeField());
            // The label falls back from item code to item name to a prefix plus the item unit id.
            if (string.IsNullOrWhiteSpace(itemName))
                itemName = GetStringColumn(row, UiStrings.ItemNameField());
            if (string.IsNullOrWhiteSpace(itemName))
                itemName = UiStrings.ItemUnitPrefix() + itemUnitId.ToString();

            string itemLabel = BuildLineReference(invoice, row, itemName);

            string hardMsg = UiStrings.MissingCostPrefix() + itemLabel + UiStrings.MissingCostMid()
                + sellingValue.ToString(UiStrings.AmountFormat()) + UiStrings.MissingCostPart()
                + System.Environment.NewLine + UiStrings.StockItemRequiresCostText()
                + System.Environment.NewLine + UiStrings.SellingValuePrefix()
                + sellingValueHint.ToString(UiStrings.AmountFormat()) + UiStrings.SellingValueSuffix();
            // The thrown message is used both as the error's main text and as its detail text.
            throw CreateInvoiceError(invoice, UiStrings.MissingCostTitle(), hardMsg, hardMsg);
        }

        /// <summary>
        /// Any rate rules come from CurrencyRateContract.Effective; this method passes null for
        /// both of its remaining arguments.
        /// </summary>
        static decimal ConvertCurrencyRate(int fromCurrencyID, int toCurrencyID, decimal manualRate)
        {
            return CurrencyRateContract.Effective(manualRate, fromCurrencyID, toCurrencyID, null, null);
        }

        /// <summary>
        /// Multiplies an amount by the invoice rate when the invoice currency differs from the base
        /// currency, rounded to 6 decimals; for example 100 at rate 0.5 gives 50. A null invoice or
        /// a single currency returns the amount unchanged. Here the base currency falls back
        /// straight to 1, whereas BuildMovementParameters first tries the invoice currency.
        /// </summary>
        decimal ConvertToBaseAmount(decimal amount, RalveDor.Invoice invoice)
        {
            if (invoice == null)
                return amount;

            int baseCurrencyID = invoice.BaseCurrencyID.GetValueOrDefault() > 0 ? invoice.BaseCurrencyID.GetValueOrDefault() : 1;
            int currencyID = invoice.CurrencyID.GetValueOrDefault() > 0 ? invoice.CurrencyID.GetValueOrDefault() : baseCurrencyID;
            decimal rate = ConvertCurrencyRate(currencyID, baseCurrencyID, Convert.ToDecimal(invoice.ExchangeRate));
            if (currencyID != baseCurrencyID)
                return Math.Round(amount * rate, 6, MidpointRounding.AwayFromZero);

            return amount;
        }

        /// <summary>Cost sums of the stock journal: debits by account, center and own-account flag; credits by account and center.</summary>
        private struct AccountingPostingBuffer
        {
            /// <summary>
            /// The bool in the key is the own-account flag from PostInvoiceJournal; equal accounts
            /// and centers with different flags stay as separate debit lines.
            /// </summary>
            public Dictionary<(int, int, bool), decimal> debits;
            public Dictionary<(int, int), decimal> credits;
        }

        /// <summary>Adds one cost to the debit account and to the stock account it comes out of.</summary>
        private static void AccumulateStockCost(int stockAccId, decimal amount, int debitAccId, int centerId, bool ownAccountSource, ref AccountingPostingBuffer buffer)
        {
            // Zero amounts add no keys, so no zero-value line is ever emitted; negative amounts
            // are added like any other.
            if (amount == 0m) return;
            // Example: costs of 50 from stock account 20 and 30 from account 21, both debited to
            // account 10 in center 2, give one debit of 80 on (10, 2) and credits of 50 on (20, 2)
            // and 30 on (21, 2).
            var debitKey = (debitAccId, centerId, ownAccountSource);
            buffer.debits.TryGetValue(debitKey, out decimal debit);
            buffer.debits[debitKey] = debit + amount;
            var creditKey = (stockAccId, centerId);
            buffer.credits.TryGetValue(creditKey, out decimal credit);
            buffer.credits[creditKey] = credit + amount;
        }
    }
}
