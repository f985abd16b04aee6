/*
 * Prepares invoice detail rows for advanced item handling and then writes their stock movements
 * inside the caller's MySQL transaction. PrepareLinesForAdvancedProcessing must run first. It
 * resets the per-invoice warnings and project caches, resolves each line's item behavior and kind,
 * and applies the VAT policy between two passes that compute the gross value. It also stores unit
 * and total cost on each row. InsertAdvancedTransactions later reads those stored values: it
 * checks project cost centers, covers stock shortages by converting stock from other units of the
 * same item, runs the costing steps, then inserts one batch of movement rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Advanced execution layer for item categories, compositions and transaction lots.
    /// All writes are inside the caller's transaction.
    /// </summary>
    public sealed partial class InvoiceAdvancedExecutionService
    {
        private bool _layerEngineActive;
        private decimal _purchaseReturnStockDocTotal;
        private decimal _purchaseReturnStockEngineCost;
        private bool _purchaseReturnStockEngineRan;
        private bool _purchaseStockAllocationApplied;
        private bool _purchaseReturnUsesCostValue;
        private decimal _purchaseReturnExpenseDiscountShare;
        private AdvanceApplication _advanceApplication;
        private decimal _cashSplitAdjustmentPending;

        /// <summary>
        /// Cleared at the start of PrepareLinesForAdvancedProcessing and also passed to the VAT
        /// policy, so after an insert it holds that policy's warnings together with one message for
        /// each automatic unit transfer for the current invoice.
        /// </summary>
        public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// Non-positive kinds return false without a lookup. Any other result is memoized per kind
        /// until PrepareLinesForAdvancedProcessing clears the cache. A miss opens its own
        /// DatabaseAccess rather than using the caller's transaction.
        /// </summary>
        private bool IsProjectCenterCached(int centerKind)
        {
            if (centerKind <= 0)
                return false;

            if (_projectCenterCache.TryGetValue(centerKind, out bool isProject))
                return isProject;

            using (var db = new DatabaseAccess())
            {
                var projectService = new ProjectProfileService(db);
                isProject = projectService.IsProjectCenter(centerKind);
            }

            _projectCenterCache[centerKind] = isProject;
            return isProject;
        }

        private bool IsBillableProjectCached(int centerKind, int customer)
        {
            if (centerKind <= 0 || customer <= 0)
                return false;

            // Packs both ids into one long, with the center kind in the high 32 bits and the
            // customer in the low 32. The uint cast stops sign extension from overwriting the high
            // half. For example, kind 3 and customer 7 give 0x0000000300000007.
            var cacheKey = ((long)centerKind << 32) | (uint)customer;
            if (_billableProjectCache.TryGetValue(cacheKey, out bool billable))
                return billable;

            using (var db = new DatabaseAccess())
            {
                var projectService = new ProjectProfileService(db);
                billable = projectService.IsBillableProjectForCustomer(centerKind, customer);
            }

            _billableProjectCache[cacheKey] = billable;
            return billable;
        }

        /// <summary>
        /// Records only positive ids and returns the input unchanged, so the call can wrap an
        /// expression; zero or negative ids pass straight through without being recorded.
        /// </summary>
        private int TrackMatchedCostAccount(int accountId)
        {
            if (accountId > 0)
            {
                _matchedCostAccounts.Add(accountId);
            }
            return accountId;
        }

        public IReadOnlyList<int> PostedAccountIds => _postedAccountIds;

        /// <summary>
        /// Joins unit, store and factor with '|', for example "12|3|1". The separator keeps (1, 23,
        /// …) and (12, 3, …) from producing the same text.
        /// </summary>
        private static string ComposeCompositeKey(int itemUnitId, int storeId, int unitFactory) =>
            itemUnitId.ToString() + '|' + storeId.ToString() + '|' + unitFactory.ToString();

        /// <summary>
        /// A sale mode or pay type of 4 or 5 marks the invoice as advanced. Such invoices skip the
        /// VAT policy and the bundle profit fill, and InsertAdvancedTransactions does nothing for
        /// them. A null invoice is never advanced.
        /// </summary>
        internal static bool IsSaleOrPayModeAdvanced(RalveDor.Invoice inv) =>
            inv != null && (inv.SaleMode == 4 || inv.SaleMode == 5 || inv.InvoicePayType == 4 || inv.InvoicePayType == 5);

        /// <summary>
        /// Returns true at the first live row that carries a flag or positive id of the kind
        /// PrepareLinesForAdvancedProcessing writes, or whose item behavior has any special trait
        /// or default account or cost center. A null or empty table gives false.
        /// </summary>
        public bool HasAdvancedLines(DataTable lines)
        {
            if (lines == null || lines.Rows.Count == 0)
                return false;

            foreach (DataRow row in lines.Rows)
            {
                // Deleted rows never count toward the answer.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                if (GetIntColumn(row, ColumnNames.LineKindId) > 0
                    || GetBoolColumn(row, ColumnNames.ExpiryTrackingEnabled)
                    || GetBoolColumn(row, ColumnNames.BundleEnabled)
                    || GetBoolColumn(row, ColumnNames.RecipeEnabled)
                    || GetBoolColumn(row, ColumnNames.ServiceEnabled)
                    || GetBoolColumn(row, ColumnNames.ConsumablePurchaseEnabled)
                    || GetBoolColumn(row, ColumnNames.RawMaterialEnabled)
                    || GetIntColumn(row, ColumnNames.ItemSelectionMode) > 0
                    || GetIntColumn(row, ColumnNames.ExplicitCenterId) > 0
                    || GetIntColumn(row, ColumnNames.ExplicitProjectId) > 0
                    || GetIntColumn(row, ColumnNames.ExplicitCostCenterId) > 0)
                {
                    return true;
                }

                // Rows with no explicit markers fall back to the resolved behavior, so lines that
                // have not yet been prepared are still detected.
                var itemUnitId = GetIntColumn(row, ColumnNames.ItemUnitId);
                if (itemUnitId > 0)
                {
                    var behavior = _resolver.Resolve(itemUnitId);
                    if (behavior != null && (behavior.TracksExpiry || behavior.HasBundle || behavior.HasRecipe
                                             || behavior.IsService || behavior.IsConsumablePurchase
                                             || behavior.IsRawMaterial
                                             || behavior.DefaultRevenueAccID > 0
                                             || behavior.DefaultExpenseAccID > 0
                                             || behavior.DefaultCostCenterID > 0))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void PrepareLinesForAdvancedProcessing(RalveDor.Invoice inv)
        {
            _warnings.Clear();
            _projectCenterCache.Clear();
            _billableProjectCache.Clear();
            if (inv?.Dt_Details == null)
                return;

            EnsureDetailColumns(inv.Dt_Details);

            // Behaviors for every live row's item unit id are preloaded before the per-line
            // Resolve calls below. Rows whose id is zero or negative are skipped later by both
            // loops.
            _resolver.PreloadBehaviors(inv.Dt_Details.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => GetIntColumn(r, ColumnNames.ItemUnitId)));

            // The first pass writes values before the VAT policy runs. The second loop recomputes
            // them after the policy may have changed the line VAT, and only it fills the
            // line-currency amount, which is kept once set.
            foreach (DataRow line in inv.Dt_Details.Rows)
            {
                // The first pass skips deleted rows, rows without an item, and tables that lack
                // the gross column. No line kind, flags or cost is written here.
                if (line.RowState == DataRowState.Deleted) continue;
                if (GetIntColumn(line, ColumnNames.ItemUnitId) <= 0) continue;
                if (!line.Table.Columns.Contains(ColumnNames.PurPriceWithVat))
                    continue;

                decimal gross = ComputeReturnLineValue(line);
                line[ColumnNames.PurPriceWithVat] = gross;
            }
            // The VAT policy runs only for non-advanced invoices. It runs between the two passes
            // so that the second pass sees any VAT it changed.
            if (!IsSaleOrPayModeAdvanced(inv))
            {
                try
                {
                    var vatService = new InvoiceVatService();
                    vatService.ApplyVatPolicy(inv, _warnings);
                }
                catch (InvoiceVatService.VatRatesUnavailableException)
                {
                    // Rethrown before the general catch, so a missing-rates failure keeps its own
                    // exception type and is not wrapped below.
                    throw;
                }
                catch (Exception vatEx)
                {
                    // Any other failure is logged in the accounting category at error severity,
                    // then replaced by an invoice error keyed "VatPolicy". The original exception
                    // reaches only the log.
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(vatEx, RalveDor.Models.DaqiqErrorCategory.Accounting,
                        UiStrings.VatPolicyLogContext(),
                        null, UiStrings.VatPolicyLogSource(), UiStrings.VatPolicyLogStep(), null, null, null,
                        RalveDor.Models.DaqiqErrorSeverity.Error);
                    throw CreateInvoiceError(inv,
                        "تعذر تطبيق سياسة ضريبة القيمة المضافة على سطور الفاتورة.",
                        "VatPolicy",
                        "VatPolicy");
                }
            }

            foreach (DataRow line in inv.Dt_Details.Rows)
            {
                if (line.RowState == DataRowState.Deleted) continue;
                int itemUnitId = GetIntColumn(line, ColumnNames.ItemUnitId);
                if (itemUnitId <= 0) continue;

                var behavior = _resolver.Resolve(itemUnitId);
                // A composition type of 2 forces consumable selection and 1 forces service; any
                // other value lets the row's stored selection mode decide the line kind.
                int resolvedKind = GetCompositionType(line, behavior, inv.InvoiceType, true);
                InvoiceLineKind resolvedLineKind = behavior.ResolveLineKind(inv.InvoiceType,
                    resolvedKind == 2 ? InvoicePickerSelectionMode.Consumable
                    : resolvedKind == 1 ? InvoicePickerSelectionMode.Service
                    : (InvoicePickerSelectionMode)GetIntColumn(line, ColumnNames.ItemSelectionMode));

                // Kind and behavior flags are overwritten on every run; these are the columns
                // HasAdvancedLines and the insert pass later read back.
                line[ColumnNames.LineKindId] = (int)resolvedLineKind;
                line[ColumnNames.ExpiryTrackingEnabled] = behavior.TracksExpiry;
                line[ColumnNames.BundleEnabled] = behavior.HasBundle;
                line[ColumnNames.RecipeEnabled] = behavior.HasRecipe;
                line[ColumnNames.ServiceEnabled] = behavior.IsService;
                line[ColumnNames.ConsumablePurchaseEnabled] = behavior.IsConsumablePurchase;
                line[ColumnNames.RawMaterialEnabled] = behavior.IsRawMaterial;
                SetIntIfMissing(line, ColumnNames.ExplicitRevenueAccountId, behavior.DefaultRevenueAccID);
                SetIntIfMissing(line, ColumnNames.ExplicitExpenseAccountId, behavior.DefaultExpenseAccID);
                SetIntIfMissing(line, ColumnNames.ExplicitCostCenterId, behavior.DefaultCostCenterID);

                decimal quantity = GetDecimalColumn(line, ColumnNames.Quantity);
                bool refusedGift = GetBoolColumn(line, ColumnNames.CustomerRefusedGift);
                // A negative quantity is treated as zero, so the line gets zero cost and never
                // reaches the zero-cost refusals below, which require a positive quantity.
                if (quantity < 0) quantity = 0;
                // The gross value is recomputed here because the VAT policy may have changed
                // LineVatAmount, which ComputeReturnLineValue subtracts.
                decimal linePriceWithVat = ComputeReturnLineValue(line);
                line[ColumnNames.PurPriceWithVat] = linePriceWithVat;
                AssignLineCurrencyAmount(inv, line, linePriceWithVat);

                decimal unitCost;
                decimal totalCost;

                // Service and consumable-purchase lines carry no inventory cost.
                if (resolvedLineKind == InvoiceLineKind.Service || resolvedLineKind == InvoiceLineKind.ConsumablePurchase)
                {
                    unitCost = 0m;
                    totalCost = 0m;
                }
                else if (resolvedLineKind == InvoiceLineKind.Bundle || resolvedLineKind == InvoiceLineKind.Recipe)
                {
                    // The total is the sum of quantity times unit cost over the usages that affect
                    // cost, and the unit cost divides that total by the line quantity. For
                    // example, components 2×5 and 1×3 on a line of quantity 4 give a total of 13
                    // and a unit cost of 3.25.
                    List<InvoiceCompositionUsage> usages = ResolveComponentUsages(line, inv.InvoiceType);
                    totalCost = usages.Where(u => u.AffectsCost).Sum(u => u.Quantity * u.UnitCost);
                    unitCost = quantity > 0 ? totalCost / quantity : 0m;

                    // PurProfit is filled with the unit cost rounded to 7 places only when the
                    // column exists, holds zero or less, the invoice is not advanced, and both
                    // quantity and cost are positive.
                    if (!IsSaleOrPayModeAdvanced(inv)
                        && line.Table.Columns.Contains(ColumnNames.PurProfit)
                        && GetDecimalColumn(line, ColumnNames.PurProfit) <= 0
                        && quantity > 0
                        && totalCost > 0)
                    {
                        line[ColumnNames.PurProfit] = Math.Round(unitCost, 7, MidpointRounding.AwayFromZero);
                    }
                }
                else
                {
                    // Other kinds take their unit cost from ResolveRowUnitCost and multiply it by
                    // quantity.
                    unitCost = ResolveRowUnitCost(inv, line);
                    totalCost = unitCost * quantity;
                }

                // Only Service and ConsumablePurchase are excluded from this inventory test.
                bool affectsInventory = resolvedLineKind != InvoiceLineKind.Service
                    && resolvedLineKind != InvoiceLineKind.ConsumablePurchase;
                // Sale types as IsSale classifies them, and type 5, are refused when a
                // stock-affecting line with positive quantity has no positive cost. The message
                // names gift revenue for a refused gift, otherwise plain revenue for type 5 and
                // service revenue for the rest.
                if ((RalveDor.Classes.DaqiqInvoiceKinds.IsSale(inv.InvoiceType) || inv.InvoiceType == 5)
                    && quantity > 0 && affectsInventory && totalCost <= 0)
                {
                    // The line name falls back from the current name to the item name, then to
                    // "Item #" with the unit id.
                    string giftName = GetStringColumn(line, ColumnNames.CurrentItemName);
                    if (string.IsNullOrWhiteSpace(giftName))
                        giftName = GetStringColumn(line, ColumnNames.ItemName);
                    if (string.IsNullOrWhiteSpace(giftName))
                        giftName = $"Item #{itemUnitId}";

                    string refusedRequiredAccountCode = refusedGift
                        ? MelroliaInvoiceService.DefaultAccountCodes.GiftRevenue
                        : (inv.InvoiceType == 5
                            ? MelroliaInvoiceService.DefaultAccountCodes.Revenue
                            : MelroliaInvoiceService.DefaultAccountCodes.ServiceRevenue);
                    string refusedNotLinkedMsg = refusedGift
                        ? MelroliaInvoiceService.DefaultAccountCodes.GiftRevenueNotLinkedMessage
                        : (inv.InvoiceType == 5
                            ? MelroliaInvoiceService.DefaultAccountCodes.RevenueNotLinkedMessage
                            : MelroliaInvoiceService.DefaultAccountCodes.ServiceRevenueNotLinkedMessage);

                    throw new InvalidOperationException(
                        "السطر «" + giftName + "» مرفوض من العميل وتكلفته المحسوبة صفر." + Environment.NewLine +
                        refusedRequiredAccountCode + UiStrings.ZeroCostAccountJoiner() + refusedNotLinkedMsg + UiStrings.ZeroCostAccountSuffix() + Environment.NewLine +
                        UiStrings.ZeroCostSaleAdvice());
                }

                // Type 4 invoices are refused the same way for zero-cost stock lines, with their
                // own fixed message.
                if (inv.InvoiceType == 4 && quantity > 0 && affectsInventory && totalCost <= 0)
                {
                    string itemName = GetStringColumn(line, ColumnNames.CurrentItemName);
                    if (string.IsNullOrWhiteSpace(itemName))
                        itemName = GetStringColumn(line, ColumnNames.ItemName);
                    if (string.IsNullOrWhiteSpace(itemName))
                        itemName = $"Item #{itemUnitId}";

                    throw new InvalidOperationException(
                        "السطر «" + itemName + "» يحتوي على صنف بسعر 0 في فاتورة تالفة أو منتهية." + Environment.NewLine +
                        "تم إيقاف الحفظ وفق سياسة النظام المحاسبي." + Environment.NewLine +
                        "الصنف بسعر 100000 قيد الاستخدام.");
                }

                // The purchase price columns hold the costs after conversion to document amounts,
                // while WriteRowAmounts receives the unconverted unit and total cost.
                decimal lineUnitCostExpense = ConvertToDocumentAmount(unitCost, inv);
                decimal lineTotalCostExpense = ConvertToDocumentAmount(totalCost, inv);
                line[ColumnNames.LinePurchasePrice] = lineUnitCostExpense;
                line[ColumnNames.LineTotalPurchasePrice] = lineTotalCostExpense;
                WriteRowAmounts(inv, line, unitCost, totalCost);
            }
        }

        /// <summary>
        /// Gross value is quantity times price, minus discount, minus a VAT share, clamped at zero
        /// and rounded to money. Null rows and refused gifts give zero. When the selected unit
        /// differs from the item unit and the factor is positive, VAT is divided by the factor. For
        /// example, qty 2, price 50, discount 10, VAT 12 and factor 6 give 100−10−2 = 88 with
        /// different units, and 78 with the same unit.
        /// </summary>
        private static decimal ComputeReturnLineValue(DataRow line)
        {
            if (line == null || line.Table == null)
                return 0m;
            if (GetBoolColumn(line, ColumnNames.CustomerRefusedGift))
                return 0m;

            decimal baseQty = GetDecimalColumn(line, ColumnNames.Quantity);
            decimal basePrice = GetDecimalColumn(line, ColumnNames.PurPrice);
            decimal discount = GetDecimalColumn(line, ColumnNames.LineDiscountAmount);
            if (baseQty < 0) baseQty = 0;
            if (basePrice < 0) basePrice = 0;
            if (discount < 0) discount = 0;

            decimal vat = GetDecimalColumn(line, ColumnNames.LineVatAmount);
            decimal unitFactor = GetDecimalColumn(line, ColumnNames.UnitFactory);
            int selectedUnit = GetIntColumn(line, ColumnNames.SelectedUnitID);
            int itemUnit = GetIntColumn(line, ColumnNames.ItemUnit);
            bool differentUnits = selectedUnit > 0 && itemUnit > 0 && selectedUnit != itemUnit;
            decimal vatShare = vat > 0 && unitFactor > 0 && differentUnits ? vat / unitFactor : vat;

            return MelroliaDecimalPrecision.RoundToMoney(Math.Max(0m, baseQty * basePrice - discount - vatShare));
        }

        /// <summary>
        /// Without the column nothing is written. When either currency id is missing or both match,
        /// the base gross is copied on every run. Only for a foreign currency is the converted
        /// amount written, and only while the cell is DBNull.
        /// </summary>
        private void AssignLineCurrencyAmount(RalveDor.Invoice inv, DataRow line, decimal baseGross)
        {
            if (line == null || line.Table == null || !line.Table.Columns.Contains(ColumnNames.PurPriceInLineCurrency))
                return;

            int baseCurrencyId = inv != null ? inv.BaseCurrencyID.GetValueOrDefault() : 0;
            int invoiceCurrencyId = inv != null ? inv.CurrencyID.GetValueOrDefault() : 0;

            if (invoiceCurrencyId <= 0 || baseCurrencyId <= 0 || invoiceCurrencyId == baseCurrencyId)
            {
                line[ColumnNames.PurPriceInLineCurrency] = baseGross;
                return;
            }

            if (line[ColumnNames.PurPriceInLineCurrency] == DBNull.Value)
            {
                line[ColumnNames.PurPriceInLineCurrency] = ConvertToBaseAmount(baseGross, inv);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: cost-center validation, then stock shortage coverage,
        /// revaluation, item costing and cost details, and only then movement building. Each
        /// movement price comes from LinePurchasePriceDoc when that column exists and from
        /// LinePurchasePrice otherwise.
        /// </summary>
        public void InsertAdvancedTransactions(RalveDor.Invoice inv, MySqlTransaction tx)
        {
            if (inv?.Dt_Details == null)
                return;

            if (IsSaleOrPayModeAdvanced(inv))
                return;

            _projectCostCenterValidator.EnsureCanPostInvoice(inv);

            ConsumeInvoiceStock(inv, tx);
            ApplyAdvanceRevaluation(inv, tx);
            ApplyItemCosting(inv, tx);
            SaveLineCostDetails(inv, tx);

            var transactions = new List<MySqlParameter[]>();
            foreach (DataRow line in inv.Dt_Details.Rows)
            {
                if (line.RowState == DataRowState.Deleted) continue;
                int itemUnitId = GetIntColumn(line, ColumnNames.ItemUnitId);
                int storeId = GetIntColumn(line, ColumnNames.StoreId);
                int parentInvoice = GetIntColumn(line, ColumnNames.ParentInvoice);
                decimal baseQty = GetDecimalColumn(line, ColumnNames.Quantity);
                decimal transPrice = line.Table.Columns.Contains(ColumnNames.LinePurchasePriceDoc) 
                                    ? GetDecimalColumn(line, ColumnNames.LinePurchasePriceDoc)
                                    : GetDecimalColumn(line, ColumnNames.LinePurchasePrice);
                // Lines without an item or with no positive quantity produce no movement, and
                // their stored kind is left untouched.
                if (itemUnitId <= 0 || baseQty <= 0)
                    continue;

                var behavior = _resolver.Resolve(itemUnitId);
                int resolvedKind = GetCompositionType(line, behavior, inv.InvoiceType, true);
                // The kind is re-resolved only when a composition type applies; otherwise the kind
                // stored by PrepareLinesForAdvancedProcessing is used, which is why preparation
                // must run first.
                InvoiceLineKind lineKind = resolvedKind > 0
                    ? behavior.ResolveLineKind(inv.InvoiceType,
                        resolvedKind == 1 ? InvoicePickerSelectionMode.Service : InvoicePickerSelectionMode.Consumable)
                    : (InvoiceLineKind)GetIntColumn(line, ColumnNames.LineKindId);

                line[ColumnNames.LineKindId] = (int)lineKind;

                int? centerId = ResolveCostCenterId(line, behavior, inv.CenterID);
                
                // Stock is tracked for every kind except Service, ConsumablePurchase and
                // OperationalOnly. Cost follows stock, and the transaction-only flag is its
                // opposite.
                bool trackStock = lineKind != InvoiceLineKind.Service
                    && lineKind != InvoiceLineKind.ConsumablePurchase
                    && lineKind != InvoiceLineKind.OperationalOnly;
                bool trackCost = trackStock;
                bool trackTransaction = !trackStock;

                // A bundle or recipe line posts one movement per component with a positive id and
                // quantity, using the component's own stock, cost and operational flags. The
                // parent line itself gets no movement. The value passed is quantity times unit
                // cost only for cost-affecting components, otherwise null.
                if (lineKind == InvoiceLineKind.Bundle || lineKind == InvoiceLineKind.Recipe)
                {
                    List<InvoiceCompositionUsage> usages = ResolveComponentUsages(line, inv.InvoiceType);

                    foreach (InvoiceCompositionUsage usage in usages)
                    {
                        if (usage.ComponentItemUnitID <= 0 || usage.Quantity <= 0)
                            continue;

                        transactions.Add(BuildMovementParameters(inv, parentInvoice, usage.ComponentItemUnitID, storeId,
                            usage.Quantity, usage.UnitCost, usage.ComponentLineKind, usage.AffectsStock, usage.AffectsCost,
                            usage.OperationalOnly, BuildCompositionNote(line, usage), centerId,
                            usage.AffectsCost ? (decimal?)MelroliaDecimalPrecision.ToDecimalOrZero(usage.Quantity * usage.UnitCost) : (decimal?)null));
                    }
                    continue;
                }

                // A simple line posts its own movement with the stored purchase price. The value
                // from the net or total purchase column is passed only when cost is tracked.
                transactions.Add(BuildMovementParameters(inv, parentInvoice, itemUnitId, storeId, baseQty,
                    transPrice, lineKind, trackStock, trackCost, trackTransaction, GetStringColumn(line, ColumnNames.AutoRef), centerId,
                    trackCost ? (decimal?)ReadDecimalColumn(line, ColumnNames.LineNetValue, ColumnNames.LineTotalPurchasePrice) : (decimal?)null));
            }

            // Every collected movement goes into a single batch on the same transaction.
            InsertMovementBatch(tx, transactions);
        }

        /// <summary>
        /// Only invoice types 1, 7, 2 and 5 with a transaction are handled. Required quantity is
        /// summed per item unit and store across all lines, with bundle and recipe components
        /// counted under their own unit. Each sum is compared with the current balance, and any
        /// shortfall is converted from other units of that item.
        /// </summary>
        private void ConsumeInvoiceStock(RalveDor.Invoice inv, MySqlTransaction tx)
        {
            if (inv?.Dt_Details == null || tx == null)
                return;

            int invoiceType = inv.InvoiceType;
            bool movesStock = invoiceType == 1 || invoiceType == 7 || invoiceType == 2 || invoiceType == 5;

            if (!movesStock)
                return;

            // itemsQty holds the summed demand per key, layeredDirected holds keys demanded by any
            // non-recipe line, and itemNames holds the first line name seen for each key.
            var itemsQty = new Dictionary<(int itemUnitId, int storeId), decimal>();
            var layeredDirected = new HashSet<(int itemUnitId, int storeId)>();
            var itemNames = new Dictionary<(int itemUnitId, int storeId), string>();
            bool negativeStockToleranceEnabled = InvoiceInventoryValidationService.IsRecipeNegativeStockAllowed();
            foreach (DataRow line in inv.Dt_Details.Rows)
            {
                if (line.RowState == DataRowState.Deleted)
                    continue;
                int itemUnitId = GetIntColumn(line, ColumnNames.ItemUnitId);
                int storeId = GetIntColumn(line, ColumnNames.StoreId);
                decimal qty = GetDecimalColumn(line, ColumnNames.Quantity);
                if (itemUnitId <= 0 || storeId <= 0 || qty <= 0)
                    continue;

                var behavior = _resolver.Resolve(itemUnitId);
                int kindHint = GetCompositionType(line, behavior, invoiceType, false);
                InvoiceLineKind lineKind = kindHint > 0
                    ? behavior.ResolveLineKind(invoiceType,
                        kindHint == 1 ? InvoicePickerSelectionMode.Service : InvoicePickerSelectionMode.Consumable)
                    : (InvoiceLineKind)GetIntColumn(line, ColumnNames.LineKindId);

                if (lineKind == InvoiceLineKind.Service
                    || lineKind == InvoiceLineKind.ConsumablePurchase
                    || lineKind == InvoiceLineKind.OperationalOnly)
                    continue;

                // The local function reads the current iteration's line and kind. A key reached
                // only through recipe components stays out of layeredDirected, so it may use the
                // recipe negative-stock tolerance.
                void AddComponent((int itemUnitId, int storeId) key, decimal amount)
                {
                    itemsQty[key] = itemsQty.TryGetValue(key, out var existingQty) ? existingQty + amount : amount;
                    if (lineKind != InvoiceLineKind.Recipe)
                        layeredDirected.Add(key);
                    if (!itemNames.ContainsKey(key))
                        itemNames[key] = GetStringColumn(line, ColumnNames.CurrentItemName);
                }

                if (lineKind == InvoiceLineKind.Bundle || lineKind == InvoiceLineKind.Recipe)
                {
                    foreach (var usage in ResolveComponentUsages(line, invoiceType))
                    {
                        if (!usage.AffectsStock || usage.ComponentItemUnitID <= 0 || usage.Quantity <= 0)
                            continue;
                        AddComponent((usage.ComponentItemUnitID, storeId), usage.Quantity);
                    }
                    continue;
                }

                AddComponent((itemUnitId, storeId), qty);
            }

            if (itemsQty.Count == 0)
                return;

            bool layeredEngineActive = ItemCostingEngine.IsEnabled();

            // Sorting by unit and then store makes the balance checks and transfers run in the
            // same order whatever the line order is.
            var orderedMovements = itemsQty
                .OrderBy(kvp => kvp.Key.itemUnitId)
                .ThenBy(kvp => kvp.Key.storeId)
                .ToList();

            DateTime movementDate = inv.InvoiceDate ?? DateTime.Now;

            foreach (var kvp in orderedMovements)
            {
                // For example, a demand of 10 against a balance of 7.5 leaves a shortage of 2.5.
                // Shortages of 0.0001 or less are ignored.
                decimal available = QueryStockBalance(tx, kvp.Key.itemUnitId, kvp.Key.storeId);
                decimal actualNeeded = kvp.Value - available;
                if (actualNeeded <= 0.0001m)
                    continue;

                // Negative stock is allowed when the invoice permits it, or when the key came only
                // from recipes and the recipe tolerance is on.
                bool allowStockTransferNegative = inv.AllowNegativeStockOutflow
                    || (!layeredDirected.Contains(kvp.Key) && negativeStockToleranceEnabled);
                string productReference = itemNames.TryGetValue(kvp.Key, out var name)
                    ? name
                    : string.Empty;

                AllocateOutflowAcrossUnits(inv, tx, kvp.Key.itemUnitId, kvp.Key.storeId, actualNeeded, productReference,
                    layeredEngineActive, movementDate, allowStockTransferNegative);
            }
        }

        /// <summary>
        /// Returns silently when the target unit is unknown, has no positive factor, or no other
        /// unit of the item has stock in the store. Whole source units are converted one unit at a
        /// time until the shortage is covered.
        /// </summary>
        private void AllocateOutflowAcrossUnits(RalveDor.Invoice inv, MySqlTransaction tx, int itemUnitId, int storeId,
            decimal shortageQty, string productReference, bool layeredEngineActive, DateTime movementDate, bool allowNegativeStock = false)
        {
            AvailableItemRow transferUnit = LoadItemUnit(tx, itemUnitId);
            if (transferUnit == null)
                return;

            int itemId = transferUnit.ItemID;
            decimal transferFactor = transferUnit.UnitFactory;
            if (itemId <= 0 || transferFactor <= 0)
                return;

            List<AvailableItemRow> sourceUnitsToUse = LoadAvailableUnitConversions(tx, itemId, storeId, transferFactor);
            if (sourceUnitsToUse.Count == 0)
                return;

            decimal remainingShortage = shortageQty;
            string safeProductRef = string.IsNullOrWhiteSpace(productReference) ? transferUnit.ItemName : productReference;

            foreach (var sourceUnit in sourceUnitsToUse)
            {
                if (remainingShortage <= 0.0001m)
                    break;
                if (sourceUnit.UnitFactory <= 0)
                    continue;

                decimal sourceAvailable = QueryStockBalance(tx, sourceUnit.ItemUnitID, storeId);
                if (sourceAvailable <= 0)
                    continue;

                // convertedMax is the number of target units one source unit yields. For example,
                // a box factor of 12 against a piece factor of 1 gives 12.
                decimal convertedMax = sourceUnit.UnitFactory / transferFactor;
                if (convertedMax <= 0)
                    continue;

                // Only whole source units are taken; a balance of 0.6 floors to zero and that unit
                // is skipped.
                decimal availableWhole = Math.Floor(sourceAvailable);
                if (availableWhole <= 0)
                    continue;

                // Rounding to 7 places before the ceiling stops a division residue such as
                // 2.0000000001 from adding a whole unit. For example, a shortage of 20 pieces from
                // 12-piece boxes needs 2 boxes and credits 24 pieces.
                decimal neededSource = Math.Ceiling(Math.Round(remainingShortage / convertedMax, 7, MidpointRounding.AwayFromZero));
                decimal sourceTransferQty = Math.Min(availableWhole, neededSource);
                if (sourceTransferQty <= 0)
                    continue;

                decimal destinationCreditedQty = Math.Round(sourceTransferQty * convertedMax, 7, MidpointRounding.AwayFromZero);
                if (destinationCreditedQty <= 0)
                    continue;

                decimal costSourceUnit;
                decimal costAtDestination;
                decimal movementValue;
                // In the layered case, layers are consumed on the source unit. The destination
                // cost is the consumed total divided by the credited quantity, and a matching
                // inflow layer is added on the target unit.
                if (layeredEngineActive)
                {
                    var sourceConsume = ItemCostingEngine.ConsumeForOutflow(tx, sourceUnit.ItemUnitID, storeId, sourceTransferQty,
                        movementDate,
                        UiStrings.StockTransferRefType(), inv.InvoiceID, null,
                        safeProductRef + UiStrings.PayTypeSeparator() + sourceUnit.UnitName,
                        inv.AllowNegativeStockOutflow || allowNegativeStock);

                    costSourceUnit = Math.Round(sourceConsume.UnitCost, 7, MidpointRounding.AwayFromZero);
                    costAtDestination = destinationCreditedQty <= 0 ? 0m : Math.Round(sourceConsume.TotalCost / destinationCreditedQty, 7, MidpointRounding.AwayFromZero);
                    movementValue = sourceConsume.TotalCost;

                    ItemCostingEngine.AddLayerForInflow(tx, itemUnitId, storeId, destinationCreditedQty,
                        costAtDestination, 0m, movementDate,
                        UiStrings.StockTransferRefType(), inv.InvoiceID, null,
                        safeProductRef + UiStrings.PayTypeSeparator() + transferUnit.UnitName);
                }
                else
                {
                    // In the traditional case, the outflow cost is tried first and the plain unit
                    // cost second; if neither is positive, the transfer is refused. The
                    // destination cost scales by the factor ratio, so 24 per 12-piece box becomes
                    // 2 per piece.
                    costSourceUnit = MelroliaTraditionalCostService.ResolveOutflowUnitCost(sourceUnit.ItemUnitID, storeId, sourceTransferQty, movementDate);
                    if (costSourceUnit <= 0)
                        costSourceUnit = MelroliaTraditionalCostService.ResolveUnitCost(sourceUnit.ItemUnitID, storeId, movementDate);
                    if (costSourceUnit <= 0)
                    {
                        throw new InvalidOperationException(
                            "تعذر احتساب تكلفة تلقائية للصنف «" + safeProductRef + "» من الوحدة المصدر " + sourceUnit.UnitName + " إلى " + transferUnit.UnitName + "." + Environment.NewLine +
                            "توجد أرصدة بتكلفة صفرية في التقرير." + Environment.NewLine +
                            "يرجى تسجيل تكلفة/سعر شراء واقعي للوحدة المصدر " + sourceUnit.UnitName + " أو ضبط الرصيد قبل المحاولة.");
                    }

                    costAtDestination = transferUnit.UnitFactory > 0 && sourceUnit.UnitFactory > 0
                        ? Math.Round(costSourceUnit * (transferUnit.UnitFactory / sourceUnit.UnitFactory), 7, MidpointRounding.AwayFromZero)
                        : 0m;
                    movementValue = costSourceUnit * sourceTransferQty;
                }

                string reference =
                    "تحويل مخزني تلقائي من الوحدة المصدر لسد نقص الصنف: " + FormatQuantity(sourceTransferQty) + " " + sourceUnit.UnitName
                    + " ➔ " + FormatQuantity(destinationCreditedQty) + " " + transferUnit.UnitName;

                // Both movements carry the same non-negative money value and reference, so the
                // outflow and the inflow balance.
                decimal lineValue = MelroliaDecimalPrecision.RoundMoney(Math.Max(0m, movementValue));

                // The source side is posted with flags 0 and 60, and the target side with 1 and
                // 61.
                InsertStockMovement(inv, tx, sourceUnit.ItemUnitID, storeId, sourceTransferQty, costSourceUnit,
                    0, 60, reference, movementDate, lineValue);

                InsertStockMovement(inv, tx, itemUnitId, storeId, destinationCreditedQty, costAtDestination,
                    1, 61, reference, movementDate, lineValue);

                // The remaining shortage can go negative when a whole source unit over-covers it;
                // the check at the top of the loop then ends the loop.
                remainingShortage -= destinationCreditedQty;

                _warnings.Add(
                    "تم تحويل مخزني تلقائي للصنف «" + safeProductRef + "» لتغطية العجز. تم خصم " + FormatQuantity(sourceTransferQty) + " " + sourceUnit.UnitName
                    + " ➔ " + FormatQuantity(destinationCreditedQty) + " " + transferUnit.UnitName + ".");
            }

            // A shortage still above the tolerance after every source unit is refused with a
            // user-facing error, unless negative stock is allowed.
            if (remainingShortage > 0.0001m && !(inv.AllowNegativeStockOutflow || allowNegativeStock))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    string.Format(
                        "الصنف «{0}» يحتاج {1} وحدة يدوياً إضافية لاستكمال السطر (نقص بعد التحويل المخزني).\r\nلا توجد أرصدة كافية من الوحدات الأخرى الأصغر/المساندة في نفس المخزن {2}.\r\nيرجى شراء الكمية أو إضافة رصيد افتتاحي.",
                        safeProductRef, FormatQuantity(remainingShortage), storeId)));
            }
        }

        /// <summary>
        /// A value with a fractional part uses the fractional format, for example 2.5; whole values
        /// such as 3.0 use the whole format.
        /// </summary>
        private static string FormatQuantity(decimal quantity)
        {
            if (quantity != decimal.Truncate(quantity))
                return quantity.ToString(UiStrings.FractionalQuantityFormat());
            return quantity.ToString(UiStrings.WholeQuantityFormat());
        }

        /// <summary>
        /// The query runs on the caller's transaction, so it sees movements already inserted there;
        /// this is why the balance is re-read for each source unit. A null or DBNull result counts
        /// as zero.
        /// </summary>
        private static decimal QueryStockBalance(MySqlTransaction tx, int itemUnitId, int storeId)
        {
            using (var cmd = new MySqlCommand(UiStrings.StockBalanceQuery(), tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue(UiStrings.ItemUnitIdParameter(), itemUnitId);
                cmd.Parameters.AddWithValue(UiStrings.StoreIdParameter(), storeId);
                object result = cmd.ExecuteScalar();
                return result == null || result == DBNull.Value ? 0m : Convert.ToDecimal(result);
            }
        }

        /// <summary>
        /// Only the first row is read, and null means no match. Columns are read by position, so
        /// the query must return id, item, factor, unit name, item name and price in that order.
        /// </summary>
        private static AvailableItemRow LoadItemUnit(MySqlTransaction tx, int itemUnitId)
        {
            using (var cmd = new MySqlCommand(UiStrings.ItemUnitQuery(), tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue(UiStrings.ItemUnitIdParameter(), itemUnitId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;

                    return new AvailableItemRow
                    {
                        ItemUnitID = reader.GetInt32(0),
                        ItemID = reader.GetInt32(1),
                        UnitFactory = reader.GetDecimal(2),
                        UnitName = reader.GetString(3),
                        ItemName = reader.GetString(4),
                        PurPrice = reader.GetDecimal(5)
                    };
                }
            }
        }

        /// <summary>
        /// Reads the same six columns plus the available balance in the seventh position, then
        /// drops rows with no positive balance. The query's row order decides which units are drawn
        /// first.
        /// </summary>
        private static List<AvailableItemRow> LoadAvailableUnitConversions(MySqlTransaction tx, int itemId, int storeId, decimal unitFactor)
        {
            var units = new List<AvailableItemRow>();
            using (var cmd = new MySqlCommand(UiStrings.UnitConversionsQuery(), tx.Connection, tx))
            {
                cmd.Parameters.AddWithValue(UiStrings.ItemIdParameter(), itemId);
                cmd.Parameters.AddWithValue(UiStrings.StoreIdParameter(), storeId);
                cmd.Parameters.AddWithValue(UiStrings.UnitFactorParameter(), unitFactor);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        units.Add(new AvailableItemRow
                        {
                            ItemUnitID = reader.GetInt32(0),
                            ItemID = reader.GetInt32(1),
                            UnitFactory = reader.GetDecimal(2),
                            UnitName = reader.GetString(3),
                            ItemName = reader.GetString(4),
                            PurPrice = reader.GetDecimal(5),
                            Available = reader.GetDecimal(6)
                        });
                    }
                }
            }

            return units.Where(unit => unit.Available > 0).ToList();
        }

        /// <summary>
        /// Default revenue account codes named in the zero-cost refusal message, with their
        /// "not linked" texts; hidden texts, so each holds its own name.
        /// </summary>
        /// <summary>Journal kinds and the default rate type of the posting; hidden texts, each its own name.</summary>
        private static class MelroliaFinanceConstants
        {
            public const string AdvanceRegType = nameof(AdvanceRegType);
            public const string InvoiceJournalType = nameof(InvoiceJournalType);
            public const string RateTypeSell = nameof(RateTypeSell);
        }

        private static class MelroliaInvoiceService
        {
            internal static class DefaultAccountCodes
            {
                public const string GiftRevenue = nameof(GiftRevenue);
                public const string Revenue = nameof(Revenue);
                public const string ServiceRevenue = nameof(ServiceRevenue);
                public const string GiftRevenueNotLinkedMessage = nameof(GiftRevenueNotLinkedMessage);
                public const string RevenueNotLinkedMessage = nameof(RevenueNotLinkedMessage);
                public const string ServiceRevenueNotLinkedMessage = nameof(ServiceRevenueNotLinkedMessage);
            }
        }

        /// <summary>
        /// The stored invoices.InvoiceType numbers under the names the posting code uses; they
        /// match InvoiceTypePolicy (0 to 7).
        /// </summary>
        private enum InvoiceType
        {
            /// <summary>
            /// Each member takes its number from the policy constant, so any renumbering there
            /// carries over here.
            /// </summary>
            Purchase = InvoiceTypePolicy.Purchase,
            Sales = InvoiceTypePolicy.Sale,
            PurchaseReturn = InvoiceTypePolicy.PurchaseReturn,
            Return = InvoiceTypePolicy.SaleReturn,
            OpeningBalance = InvoiceTypePolicy.OpeningGoods,
            DirectPurchaseReturn = InvoiceTypePolicy.StockIssue,
            FreeSupplier = InvoiceTypePolicy.ConsumablePurchase,
            DirectSales = InvoiceTypePolicy.ServiceSale
        }
    }
}
