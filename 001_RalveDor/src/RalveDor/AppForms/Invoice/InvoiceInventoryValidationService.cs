/*
 * Checks whether store stock covers what an outbound invoice would deduct before it is saved.
 * Validate turns each live invoice row into demand lines through BuildDemandCandidates: a plain
 * item, a manufactured item with its components, or recipe components. It sums them per item unit
 * and store and refuses at once if any involved store has an open stock count session. Each sum is
 * then compared with the itemmovement balance, plus what the saved invoice already holds, plus
 * whole larger units of the same item converted into the requested unit. A shortfall becomes a
 * notice when negatives are allowed; otherwise the first one fails validation with a detailed
 * message.
 */
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// التحقق من توفر المخزون قبل ترحيل فاتورة المبيعات / الخارج.
    /// الكمية في الخصم = أساسيفي الفاتورة × عامل التحويل إلى الوحدة الأساسية.
    /// </summary>
    public sealed class InvoiceInventoryValidationService
    {
        /// <summary>
        /// Validate calls PreloadBehaviors on this resolver with every live row's unit id before
        /// BuildDemandCandidates and the shortage loop call Resolve on it.
        /// </summary>
        private readonly InvoiceItemBehaviorResolverService _resolver = new InvoiceItemBehaviorResolverService();
        /// <summary>
        /// Used for every read made without a transaction, and also handed to the stock count
        /// freeze check.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Fails on a frozen store or on the first uncovered shortage; otherwise succeeds and may
        /// carry negative-stock notices. A positive existingInvoiceId adds the saved invoice's own
        /// quantities back to the balance when editing. When tx is given, unit balances, batch and
        /// larger-unit queries run inside it, and the per-unit saved quantities are not loaded.
        /// </summary>
        public ValidationResult Validate(DataTable lines, int invoiceType, int defaultStoreId, bool allowNegative, int existingInvoiceId = 0, MySqlTransaction tx = null)
        {
            // No rows means nothing to deduct, so the invoice is valid.
            if (lines == null || lines.Rows.Count == 0)
                return Ok();

            // Only outbound invoice kinds deduct stock; every other kind passes without checks.
            if (!MelroliaInvoiceKinds.IsOutbound(invoiceType))
                return Ok();

            // Deleted rows are filtered out because reading fields of a deleted DataRow throws.
            _resolver.PreloadBehaviors(lines.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => GetInt(r, "ItemUnitID")));

            var demandRows = new List<StockDemandLine>();
            foreach (DataRow row in lines.Rows)
            {
                // Same reason as the preload filter: a deleted row's values cannot be read.
                if (row.RowState == DataRowState.Deleted)
                    continue;
                // One row can yield no demand, a single line, or a manufactured item line plus one
                // line per component. An InvalidOperationException for a row with no store
                // surfaces here, because the iterator runs during AddRange.
                demandRows.AddRange(BuildDemandCandidates(row, invoiceType, defaultStoreId));
            }

            // Drops demand with no unit, no store or a non-positive quantity before grouping.
            demandRows = demandRows.Where(r => r.ItemUnitID > 0 && r.StoreID > 0 && r.Quantity > 0m).ToList();
            if (demandRows.Count == 0)
                return Ok();

            // Sums demand per unit and store. For example, two rows of unit 7 in store 1 with 2
            // and 3 give a requirement of 5.
            var required = demandRows
                .GroupBy(r => (r.ItemUnitID, r.StoreID))
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));

            // A key counts as a recipe component only when every demand line for it came from a
            // recipe. If the same unit is also sold directly in that store, the recipe
            // negative-stock setting does not apply to it.
            var recipeComponentKeys = new HashSet<(int, int)>(
                demandRows.GroupBy(r => (r.ItemUnitID, r.StoreID)).Where(g => g.All(r => r.IsRecipeComponent)).Select(g => g.Key)
            );

            bool recipeNegativeAllowed = IsRecipeNegativeStockAllowed();
            var negativeNotices = new List<string>();

            // The freeze check runs before any balance is read. The first store with an open count
            // session ends validation with that session's message and offers no supervisor
            // override.
            foreach (int siteCheck in demandRows.Select(r => r.StoreID).Distinct())
            {
                var frozen = StockCountFreezeService.GetOpenSession(_db, siteCheck);
                if (frozen != null)
                    return new ValidationResult
                    {
                        IsValid = false,
                        Message = StockCountFreezeService.BuildFrozenMessage(frozen)
                    };
            }

            // With a transaction, balances are read one key at a time on its connection; without
            // one, a single batched query is used. Keys with no movements are absent and count as
            // 0 below.
            Dictionary<(int, int), decimal> current = tx != null
                ? GetCurrentQuantities(tx, required.Keys)
                : GetCurrentQuantities(required.Keys);

            // Saved quantities are keyed like required, by unit and store in the line's own unit,
            // so they can be added straight to the balance.
            Dictionary<(int, int), decimal> existingInvoiceQty =
                tx == null && existingInvoiceId > 0
                    ? GetExistingInvoiceQuantities(existingInvoiceId)
                    : new Dictionary<(int, int), decimal>();

            // Despite the variable name, this holds store names keyed by store id, taken from the
            // second part of each key.
            var itemNames = GetStoreNames(required.Keys.Select(k => k.Item2).Distinct());
            // Unit details per item unit: item id, conversion factor, unit name and how many units
            // the item has.
            var unitNames = GetItemUnitInfos(required.Keys.Select(k => k.Item1));
            // Converts the requirement to base units per item and store; its keys drive the base
            // balance query on the next line.
            var requiredBase = ConvertToBase(required, unitNames);
            // This query runs without the transaction even when one was passed in.
            var currentBase = GetCurrentQuantitiesByBaseKey(requiredBase.Keys);
            // Loaded whenever an invoice id is given, unlike the per-unit saved quantities above,
            // which also require tx to be null.
            var existingInvoiceBase = existingInvoiceId > 0
                ? GetExistingInvoiceQuantitiesByBaseKey(existingInvoiceId)
                : new Dictionary<(int, int), decimal>();

            foreach (var kv in required)
            {
                // A key missing from the balance or saved maps counts as 0.
                decimal cur = current.TryGetValue(kv.Key, out var c) ? c : 0m;
                decimal existingInInvoice = existingInvoiceQty.TryGetValue(kv.Key, out var e) ? e : 0m;
                // Net balance is the current movement balance plus what the saved invoice already
                // deducted for this unit and store. For example, a balance of 10 with 3 on the saved
                // invoice gives 13.
                decimal netNeed = cur + existingInInvoice;
                decimal need = kv.Value;

                // The 0.0001 tolerance absorbs decimal rounding. For example, a need of 13.00005
                // against a net balance of 13 passes.
                if (need <= netNeed + 0.0001m)
                    continue;

                // The behaviour supplies a fallback display name and the expiry and serial
                // tracking flags used below.
                var behavior = _resolver.Resolve(kv.Key.Item1);
                // The display name comes from the first demand line with this key, then the
                // behaviour's item name, then the unit id as text.
                var itemDisplay = demandRows.FirstOrDefault(r => r.ItemUnitID == kv.Key.Item1 && r.StoreID == kv.Key.Item2)?.DisplayName;
                if (string.IsNullOrWhiteSpace(itemDisplay))
                    itemDisplay = !string.IsNullOrWhiteSpace(behavior?.ItemName) ? behavior.ItemName : kv.Key.Item1.ToString();

                // Falls back to the store id as text when the store has no row in stores.
                var storeDisplay = itemNames.TryGetValue(kv.Key.Item2, out var s) ? s : kv.Key.Item2.ToString();

                // Base balance of the whole item converted back into this unit; it is used only
                // for the remainder shown in the message.
                var baseNet = GetNetBaseQuantity(kv.Key, currentBase, existingInvoiceBase, unitNames);
                unitNames.TryGetValue(kv.Key.Item1, out var unitInfo);
                // Adds whole larger units held in this store. For example, with a piece factor of
                // 1 and a carton factor of 12, a carton balance of 2.5 floors to 2 and adds 24
                // pieces.
                var itemBaseQty = unitInfo == null ? 0m : GetLargerUnitsQtyInRequestedUnit(unitInfo, kv.Key.Item2, tx);
                // Second chance with larger units counted. For example, a need of 30 with a net
                // balance of 10 plus 24 from cartons gives 34, so the key passes.
                if (netNeed + itemBaseQty + 0.0001m >= need)
                    continue;

                // Falls back to a generic word for unit when the unit has no name.
                var unitName = unitInfo != null && !string.IsNullOrWhiteSpace(unitInfo.UnitName) ? unitInfo.UnitName : "الوحدة";

                // Shortfall in the requested unit. For example, a need of 30 with a net of 2 and
                // 24 from larger units gives 4.
                decimal deficit = Math.Max(0m, need - (netNeed + itemBaseQty));
                // When negatives are allowed globally, or the key is a recipe component and the
                // recipe setting is on, a notice is recorded and checking continues. Otherwise the
                // first uncovered key ends validation.
                if (allowNegative || (recipeComponentKeys.Contains(kv.Key) && recipeNegativeAllowed))
                {
                    // The recipe wording takes precedence when both conditions hold.
                    negativeNotices.Add((recipeComponentKeys.Contains(kv.Key) && recipeNegativeAllowed
                        ? $"مكوّن الوصفة «{itemDisplay}» سيكون مخزونه سالباً بحسب الإعدادات — كمية التجاوز: {Format(deficit)} {unitName}."
                        : $"المادة «{itemDisplay}» ستكون موجبة ناقص {Format(deficit)} {unitName}."));
                    continue;
                }

                // Items with more than one unit show the available balance plus the larger-unit
                // addition, and any further base remainder when baseNet exceeds both. Single-unit
                // items show only the need and the available balance.
                string unitDetail = unitInfo != null && unitInfo.ItemUnitsCount > 1
                    ? $"المادة «{itemDisplay}» - المخزن «{storeDisplay}» - المطلوب {Format(need)} {unitName} - المتاح {Format(netNeed)} + إضافة {Format(itemBaseQty)}{(baseNet > netNeed + itemBaseQty ? $" - متبقي في الوصفة {Format(baseNet - netNeed - itemBaseQty)}" : string.Empty)}"
                    : $"المادة «{itemDisplay}» - المخزن «{storeDisplay}» - المطلوب {Format(need)} {unitName} - المتاح {Format(netNeed)} متبقي";

                // Appends each batch number's positive balance when any exist.
                var batchDetail = GetBatchAvailabilityDetail(kv.Key.Item1, kv.Key.Item2, tx);
                if (!string.IsNullOrWhiteSpace(batchDetail))
                    unitDetail += Environment.NewLine + "رقم التشغيلة: " + batchDetail + ".";

                // A supervisor override is offered only when the item tracks neither expiry nor
                // serial. A null behaviour also allows it.
                bool tracksStock = behavior != null && (behavior.TracksExpiry || behavior.TracksSerial);
                return new ValidationResult
                {
                    IsValid = false,
                    Message = unitDetail,
                    CanRequestSupervisorOverride = !tracksStock
                };
            }

            // Reached when every key is covered or every shortfall was turned into a notice.
            var ok = Ok();
            if (negativeNotices.Count > 0)
                ok.NegativeStockNotices.AddRange(negativeNotices);
            return ok;
        }

        /// <summary>
        /// Setting key read by IsRecipeNegativeStockAllowed.
        /// </summary>
        public const string AllowNegativeForRecipeComponentsSettingKey = "Inventory.AllowNegativeForRecipeComponents";

        public static bool IsRecipeNegativeStockAllowed()
        {
            // Passes true as the fallback, so recipe components may go negative unless the setting
            // says otherwise.
            return MelroliaSettingsService.GetBool(AllowNegativeForRecipeComponentsSettingKey, true);
        }

        /// <summary>
        /// Lists each batch number with a positive summed Qty for this unit and store as
        /// "batch=quantity", joined by an Arabic comma. Any exception yields an empty string, so
        /// the shortage message still gets built without batch detail.
        /// </summary>
        private string GetBatchAvailabilityDetail(int itemUnitId, int storeId, MySqlTransaction tx)
        {
            try
            {
                var parts = new List<string>();
                // With a transaction, the query runs on its own connection and inside it, so it
                // sees that transaction's uncommitted movements.
                if (tx != null)
                {
                    using (var cmd = new MySqlCommand(@"
SELECT
    CAST(`BatchNO` AS CHAR) AS `BatchNO`,
    SUM(COALESCE(`Qty`,0)) AS `BalanceBase`
FROM `itemmovement`
WHERE `ItemUnitID` = @ItemUnitID
  AND `StoreID` = @StoreID
GROUP BY `BatchNO`
HAVING SUM(COALESCE(`Qty`,0)) > 0.0001
ORDER BY `BatchNO`;", tx.Connection, tx))
                    {
                        cmd.Parameters.AddWithValue("@ItemUnitID", itemUnitId);
                        cmd.Parameters.AddWithValue("@StoreID", storeId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                parts.Add(Convert.ToString(reader["BatchNO"]) + "=" + Format(Convert.ToDecimal(reader["BalanceBase"])));
                        }
                    }
                }
                else
                {
                    var dt = new DataTable();
                    _db.GetData(@"
SELECT
    CAST(`BatchNO` AS CHAR) AS `BatchNO`,
    SUM(COALESCE(`Qty`,0)) AS `BalanceBase`
FROM `itemmovement`
WHERE `ItemUnitID` = @ItemUnitID
  AND `StoreID` = @StoreID
GROUP BY `BatchNO`
HAVING SUM(COALESCE(`Qty`,0)) > 0.0001
ORDER BY `BatchNO`;",
                        new[]
                        {
                            new MySqlParameter("@ItemUnitID", itemUnitId),
                            new MySqlParameter("@StoreID", storeId)
                        }, dt);

                    foreach (DataRow row in dt.Rows)
                        parts.Add(Convert.ToString(row["BatchNO"]) + "=" + Format(Convert.ToDecimal(row["BalanceBase"])));
                }

                // Empty when no batch has a positive balance.
                return string.Join("، ", parts);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Deduplicates the keys and runs one balance query per key on the transaction's
        /// connection, in unit then store order. A null or DBNull scalar becomes 0, so every key
        /// gets an entry.
        /// </summary>
        private Dictionary<(int, int), decimal> GetCurrentQuantities(MySqlTransaction tx, IEnumerable<(int itemUnitId, int storeId)> keys)
        {
            var result = new Dictionary<(int, int), decimal>();
            foreach (var key in keys.Distinct().OrderBy(x => x.itemUnitId).ThenBy(x => x.storeId))
            {
                using (var cmd = new MySqlCommand(@"
SELECT COALESCE(SUM(`Qty`),0)
FROM `itemmovement`
WHERE `ItemUnitID` = @ItemUnitID
  AND `StoreID` = @StoreID;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("@ItemUnitID", key.itemUnitId);
                    cmd.Parameters.AddWithValue("@StoreID", key.storeId);
                    object o = cmd.ExecuteScalar();
                    result[(key.itemUnitId, key.storeId)] = o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
                }
            }
            return result;
        }

        /// <summary>
        /// Lazy iterator: nothing runs until the caller enumerates it. It yields nothing for rows
        /// with no unit, a non-positive quantity or an unresolved behaviour. Rows with a
        /// composition yield components, plus the item itself for type 1; other rows yield one
        /// plain line.
        /// </summary>
        private IEnumerable<StockDemandLine> BuildDemandCandidates(DataRow row, int invoiceType, int defaultStoreId)
        {
            if (row == null || row.RowState == DataRowState.Deleted)
                yield break;

            int itemUnitId = GetInt(row, "ItemUnitID");
            if (itemUnitId <= 0)
                yield break;

            // A row without its own store falls back to the invoice's default store.
            int storeId = GetInt(row, "StoreID");
            if (storeId <= 0)
                storeId = defaultStoreId;

            decimal quantity = GetDecimal(row, "Quantity");
            if (quantity <= 0m)
                yield break;

            var behavior = _resolver.Resolve(itemUnitId);
            if (behavior == null)
                yield break;

            // 0 means no composition, 1 yields the item plus its components, and 2 yields only
            // components, marked as recipe components.
            int compositionType = ResolveCompositionTypeForInvoice(row, behavior, invoiceType);
            // Uses the stored resolved kind when the table has that column; otherwise it derives
            // the kind from the behaviour and the row's picker mode.
            InvoiceLineKind lineKind = row.Table.Columns.Contains(InvoiceLineColumns.ResolvedKind)
                ? (InvoiceLineKind)GetInt(row, InvoiceLineColumns.ResolvedKind)
                : behavior.ResolveLineKind(invoiceType, (InvoicePickerSelectionMode)GetInt(row, InvoicePickerSelectionStorage.PickerSelectionMode));

            // Service, consumable and operational-only lines deduct nothing themselves; they
            // continue only when they carry a composition whose components may deduct stock.
            if (lineKind == InvoiceLineKind.Service
                || lineKind == InvoiceLineKind.ConsumablePurchase
                || lineKind == InvoiceLineKind.OperationalOnly
                || behavior.IsService
                || behavior.IsConsumablePurchase)
            {
                if (compositionType <= 0)
                    yield break;
            }

            // Only true when both the row store and the default store are missing. The exception
            // escapes Validate during AddRange.
            if (storeId <= 0)
            {
                string itemDisplay = !string.IsNullOrWhiteSpace(behavior.ItemName)
                    ? behavior.ItemName
                    : "الصنف رقم " + itemUnitId;

                throw new InvalidOperationException(
                    "لا يمكن الحفظ لأن المخزن غير محدد في بند الفاتورة.\n" +
                    "الصنف/البند: " + itemDisplay + ".\n" +
                    "اختر المخزن من البند أو تأكد من ضبط المخزن الافتراضي قبل الحفظ.");
            }

            if (compositionType > 0)
            {
                // Passes the row's InvoiceDetailsID along with the unit and composition type. A
                // null result is treated as no components.
                var components = _resolver.LoadCompositionLines(
                    itemUnitId,
                    compositionType,
                    GetInt(row, "InvoiceDetailsID"));

                if (components == null)
                    components = new List<ResolvedCompositionLine>();

                // With no components, the output quantity comes from the resolver; otherwise it
                // comes from the first component, with 1 used when that value is not positive.
                decimal componentOutputQty = components.Count <= 0
                    ? _resolver.LoadCompositionOutputQty(itemUnitId, compositionType)
                    : components[0].OutputQty > 0m ? components[0].OutputQty : 1m;
                // For type 1 on a non-service item, the item itself is also demanded, in output
                // batches. For example, a quantity of 10 with an output of 5 demands 2; an output
                // of 0 or less demands the full quantity.
                if (compositionType == 1 && !behavior.IsService)
                {
                    decimal manufacturedQty = componentOutputQty <= 0m ? quantity : quantity / componentOutputQty;
                    if (manufacturedQty > 0m)
                    {
                        yield return new StockDemandLine
                        {
                            ItemUnitID = itemUnitId,
                            StoreID = storeId,
                            Quantity = manufacturedQty,
                            DisplayName = !string.IsNullOrWhiteSpace(behavior.ItemName) ? behavior.ItemName : itemUnitId.ToString()
                        };
                    }
                }

                foreach (var component in components)
                {
                    if (component == null || component.ComponentItemUnitID <= 0 || component.Qty <= 0m)
                        continue;

                    // Component quantity is the row quantity times the component quantity over the
                    // output quantity, plus waste. For example, 10 × 3 / 5 = 6, and a 10% waste
                    // gives 6.6.
                    decimal denominator = component.OutputQty > 0m ? component.OutputQty : 1m;
                    decimal componentQty = quantity * component.Qty / denominator;
                    if (component.WastePct > 0m)
                        componentQty += componentQty * (component.WastePct / 100m);
                    if (componentQty <= 0m)
                        continue;

                    // An unresolved component gets a behaviour holding only its unit id, so its
                    // kind resolves from defaults.
                    var componentBehavior = _resolver.Resolve(component.ComponentItemUnitID) ?? new ResolvedInvoiceItemBehavior
                    {
                        ItemUnitID = component.ComponentItemUnitID
                    };

                    // Component kinds are resolved with the Normal picker mode; service,
                    // consumable and operational components are skipped.
                    var componentKind = componentBehavior.ResolveLineKind(invoiceType, InvoicePickerSelectionMode.Normal);
                    if (componentKind == InvoiceLineKind.Service
                        || componentKind == InvoiceLineKind.ConsumablePurchase
                        || componentKind == InvoiceLineKind.OperationalOnly)
                    {
                        continue;
                    }

                    // Components keep the row's store; only type 2 marks them as recipe
                    // components.
                    yield return new StockDemandLine
                    {
                        ItemUnitID = component.ComponentItemUnitID,
                        StoreID = storeId,
                        Quantity = componentQty,
                        DisplayName = !string.IsNullOrWhiteSpace(component.ComponentDisplay)
                            ? component.ComponentDisplay
                            : componentBehavior.ItemName,
                        IsRecipeComponent = compositionType == 2
                    };
                }

                // Composition rows never fall through to the plain line below.
                yield break;
            }

            // Ordinary stock item: the row quantity in its own unit and store.
            yield return new StockDemandLine
            {
                ItemUnitID = itemUnitId,
                StoreID = storeId,
                Quantity = quantity,
                DisplayName = !string.IsNullOrWhiteSpace(behavior.ItemName) ? behavior.ItemName : itemUnitId.ToString()
            };
        }

        /// <summary>
        /// حل نوع المزج من سطر الفاتورة أولاً، ثم من الخدمة، ثم من الافتراضيات.
        /// </summary>
        private int ResolveCompositionTypeForInvoice(DataRow row, ResolvedInvoiceItemBehavior behavior, int invoiceType)
        {
            int invoiceDetailsId = GetInt(row, "InvoiceDetailsID");
            // A table without a SaleMode column counts as 0.
            int saleMode = row.Table.Columns.Contains("SaleMode")
                ? GetInt(row, "SaleMode")
                : 0;
            int pickerMode = GetInt(row, InvoicePickerSelectionStorage.PickerSelectionMode);
            int rowKind = GetInt(row, InvoiceLineColumns.ResolvedKind);

            // Explicit row flags decide first, and type 1 flags are tested before type 2. For
            // example, SaleMode 1 with picker mode 2 gives type 1.
            if (saleMode == 1 || pickerMode == 1 || rowKind == 2)
                return 1;
            if (saleMode == 2 || pickerMode == 2 || rowKind == 3)
                return 2;

            // A saved line's own composition header wins next, but only when it is type 1 or 2.
            if (invoiceDetailsId > 0)
            {
                var header = _resolver.ResolveCompositionHeader(behavior.ItemUnitID, invoiceDetailsId, 0, false);
                if (header != null && (header.CompositionType == 1 || header.CompositionType == 2))
                    return header.CompositionType;
            }

            // Uses the per-item production-only policy, or the global setting when there is no
            // behaviour.
            bool recipeProductionOnly = behavior != null
                ? ProducedItemRecipePolicy.IsRecipeProductionOnly(behavior.ItemUnitID)
                : MelroliaSettingsService.GetBool(RalveDor.Models.DaqiqSettingKeys.ManufacturingRecipeIsProductionOnly, false);

            // Default type: a recipe without a bundle gives 2 unless the item is production-only;
            // a service with a bundle and no recipe gives 1.
            int defaultType = 0;
            if (behavior != null)
            {
                if (behavior.HasRecipe && !behavior.HasBundle)
                {
                    if (!recipeProductionOnly)
                        defaultType = 2;
                }
                else if (behavior.IsService && behavior.HasBundle && !behavior.HasRecipe)
                {
                    defaultType = 1;
                }
            }

            if (defaultType == 1 || defaultType == 2)
            {
                // The header's own type is returned, whatever it is, once the header exists.
                var def = _resolver.ResolveCompositionHeader(behavior.ItemUnitID, 0, defaultType, false);
                if (def != null)
                    return def.CompositionType;
            }

            // Last fallback: any header for the item, accepted only as type 1 on a service or as
            // type 2 when the item is not production-only.
            if (behavior != null && (behavior.IsService && behavior.HasBundle || behavior.HasRecipe))
            {
                var anyHeader = _resolver.ResolveCompositionHeader(behavior.ItemUnitID, 0, 0, true);
                if (anyHeader != null
                    && ((anyHeader.CompositionType == 1 && behavior.IsService)
                        || (anyHeader.CompositionType == 2 && !recipeProductionOnly)))
                {
                    return anyHeader.CompositionType;
                }
            }

            // No composition, so the row is treated as a plain item.
            return 0;
        }

        private Dictionary<(int, int), decimal> GetCurrentQuantities(IEnumerable<(int itemUnitId, int storeId)> keys)
        {
            var list = keys.Distinct().ToList();
            var result = new Dictionary<(int, int), decimal>();
            if (list.Count == 0) return result;

            var parms = new List<MySqlParameter>();
            var clauses = new List<string>();
            int i = 0;
            foreach (var k in list)
            {
                string pu = "@iu" + i.ToString(), ps = "@st" + i.ToString();
                clauses.Add($"({pu},{ps})");
                parms.Add(new MySqlParameter(pu, k.itemUnitId));
                parms.Add(new MySqlParameter(ps, k.storeId));
                i++;
            }

            string sql = "SELECT `ItemUnitID`, `StoreID`, COALESCE(SUM(`Qty`),0) AS `Balance` FROM `itemmovement` WHERE (`ItemUnitID`, `StoreID`) IN (" +
                         string.Join(",", clauses) + ") GROUP BY `ItemUnitID`, `StoreID`;";

            var dt = new DataTable();
            _db.GetData(sql, parms.ToArray(), dt);
            foreach (DataRow r in dt.Rows)
            {
                result[(Convert.ToInt32(r["ItemUnitID"]), Convert.ToInt32(r["StoreID"]))] =
                    ToDecimal(r["Balance"]);
            }
            return result;
        }

        /// <summary>كمية الخصم المطلوبة في أسطر الفاتورة الحالية فحسب (للتحرير).</summary>
        private Dictionary<(int, int), decimal> GetExistingInvoiceQuantities(int existingInvoiceId)
        {
            var result = new Dictionary<(int, int), decimal>();
            if (existingInvoiceId <= 0) return result;

            var dt = new DataTable();
            _db.GetData(@"
SELECT `ItemUnitID`, `StoreID`, COALESCE(SUM(`Quantity`),0) AS `Qty`
FROM `invoicedetails`
WHERE `InvoiceID` = @inv
GROUP BY `ItemUnitID`, `StoreID`;",
                new[] { new MySqlParameter("@inv", existingInvoiceId) }, dt);

            foreach (DataRow r in dt.Rows)
            {
                result[(Convert.ToInt32(r["ItemUnitID"]), Convert.ToInt32(r["StoreID"]))] =
                    ToDecimal(r["Qty"]);
            }
            return result;
        }

        /// <summary>
        /// Sums Qty × UnitFactory over every unit of each item in each store. For example, 2
        /// cartons with a factor of 12 plus 5 pieces with a factor of 1 give 29. Keys without a
        /// positive item and store are dropped.
        /// </summary>
        private Dictionary<(int itemId, int storeId), decimal> GetCurrentQuantitiesByBaseKey(IEnumerable<(int itemId, int storeId)> keys)
        {
            var list = keys.Where(k => k.itemId > 0 && k.storeId > 0).Distinct().ToList();
            var result = new Dictionary<(int, int), decimal>();
            if (list.Count == 0) return result;

            var parms = new List<MySqlParameter>();
            var clauses = new List<string>();
            int i = 0;
            foreach (var k in list)
            {
                string pi = "@pi" + i.ToString(), ri = "@ri" + i.ToString();
                clauses.Add($"({pi},{ri})");
                parms.Add(new MySqlParameter(pi, k.itemId));
                parms.Add(new MySqlParameter(ri, k.storeId));
                i++;
            }

            string sql = "SELECT iu.`ItemID`, m.`StoreID`, COALESCE(SUM(m.`Qty` * iu.`UnitFactory`),0) AS `Qty` FROM `itemmovement` m INNER JOIN `itemunit` iu ON iu.`ItemUnitID` = m.`ItemUnitID` WHERE (iu.`ItemID`, m.`StoreID`) IN (" + string.Join(",", clauses) + ") GROUP BY iu.`ItemID`, m.`StoreID`;";
            var dt = new DataTable();
            _db.GetData(sql, parms.ToArray(), dt);
            foreach (DataRow r in dt.Rows)
                result[(ToInt(r["ItemID"]), ToInt(r["StoreID"]))] = ToDecimal(r["Qty"]);
            return result;
        }

        /// <summary>كمية الخصم في أسطر هذه الفاتورة بالوحدة الأساسية للمادة لكل مخزن.</summary>
        private Dictionary<(int itemId, int storeId), decimal> GetExistingInvoiceQuantitiesByBaseKey(int existingInvoiceId)
        {
            var result = new Dictionary<(int, int), decimal>();
            if (existingInvoiceId <= 0) return result;

            var dt = new DataTable();
            _db.GetData(@"
SELECT p.`ItemID`, d.`StoreID`, COALESCE(SUM(d.`Quantity` * p.`UnitFactory`),0) AS `Qty`
FROM `invoicedetails` d
INNER JOIN `itemunit` p ON p.`ItemUnitID` = d.`ItemUnitID`
WHERE d.`InvoiceID` = @inv
GROUP BY p.`ItemID`, d.`StoreID`;",
                new[] { new MySqlParameter("@inv", existingInvoiceId) }, dt);

            foreach (DataRow r in dt.Rows)
                result[(ToInt(r["ItemID"]), ToInt(r["StoreID"]))] = ToDecimal(r["Qty"]);
            return result;
        }

        /// <summary>
        /// ItemUnitsCount comes from a correlated subquery counting every unit of the same item; it
        /// decides which shortage message format is used.
        /// </summary>
        private Dictionary<int, ItemUnitDetails> GetItemUnitInfos(IEnumerable<int> itemUnitIds)
        {
            var ids = itemUnitIds.Where(x => x > 0).Distinct().ToList();
            var result = new Dictionary<int, ItemUnitDetails>();
            if (ids.Count == 0) return result;

            var parms = new List<MySqlParameter>();
            var names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                string p = "@u" + i.ToString();
                names.Add(p);
                parms.Add(new MySqlParameter(p, ids[i]));
            }

            var dt = new DataTable();
            _db.GetData(@"
SELECT iu.`ItemUnitID`, iu.`ItemID`, iu.`UnitFactory`, iu.`UnitName`,
       (SELECT COUNT(*) FROM `itemunit` x WHERE x.`ItemID` = iu.`ItemID`) AS `ItemUnitsCount`
FROM `itemunit` iu
WHERE iu.`ItemUnitID` IN (" + string.Join(",", names) + ");", parms.ToArray(), dt);

            foreach (DataRow r in dt.Rows)
            {
                int id = Convert.ToInt32(r["ItemUnitID"]);
                result[id] = new ItemUnitDetails
                {
                    ItemUnitID = id,
                    ItemID = ToInt(r["ItemID"]),
                    UnitFactory = ToDecimal(r["UnitFactory"]),
                    UnitName = r.Table.Columns.Contains("UnitName") && r["UnitName"] != DBNull.Value ? Convert.ToString(r["UnitName"]) : string.Empty,
                    ItemUnitsCount = r.Table.Columns.Contains("ItemUnitsCount") ? ToInt(r["ItemUnitsCount"]) : 0
                };
            }
            return result;
        }

        /// <summary>
        /// Different units of the same item merge into one base key. For example, 2 cartons with a
        /// factor of 12 plus 3 pieces with a factor of 1 give 27. Units with no details, no item or
        /// a non-positive factor are skipped.
        /// </summary>
        private Dictionary<(int itemId, int storeId), decimal> ConvertToBase(Dictionary<(int, int), decimal> required, Dictionary<int, ItemUnitDetails> unitNames)
        {
            var result = new Dictionary<(int, int), decimal>();
            foreach (var kv in required)
            {
                if (!unitNames.TryGetValue(kv.Key.Item1, out var info) || info.ItemID <= 0 || info.UnitFactory <= 0m) continue;
                var key = (info.ItemID, kv.Key.Item2);
                decimal add = kv.Value * info.UnitFactory;
                result[key] = result.TryGetValue(key, out var e) ? e + add : add;
            }
            return result;
        }

        /// <summary>
        /// Compares the base-unit need for the unit's item and store with the base balance plus the
        /// saved invoice's base quantity, using the same 0.0001 tolerance. It returns false when
        /// unit details are missing or unusable.
        /// </summary>
        private bool HasSufficientBaseQuantity((int itemUnitId, int storeId) key, Dictionary<(int itemId, int storeId), decimal> requiredBase, Dictionary<(int, int), decimal> currentBase, Dictionary<(int, int), decimal> existingInvoiceBase, Dictionary<int, ItemUnitDetails> unitNames)
        {
            if (!unitNames.TryGetValue(key.itemUnitId, out var info))
                return false;
            if (info.ItemID <= 0 || info.UnitFactory <= 0m)
                return false;

            var baseKey = (info.ItemID, key.storeId);
            decimal needBase = requiredBase.TryGetValue(baseKey, out var rb) ? rb : 0m;
            decimal balanceBase = currentBase.TryGetValue(baseKey, out var cb) ? cb : 0m;
            decimal restoreBase = existingInvoiceBase.TryGetValue(baseKey, out var eb) ? eb : 0m;
            decimal netBase = balanceBase + restoreBase;
            return needBase <= netBase + 0.0001m;
        }

        /// <summary>
        /// Sums the whole-unit balances of every unit of the same item with a larger factor and a
        /// positive DefaultPrice2, converted into the requested unit. Returns 0 for missing info, a
        /// non-positive factor or no store.
        /// </summary>
        private decimal GetLargerUnitsQtyInRequestedUnit(ItemUnitDetails info, int storeId, MySqlTransaction tx)
        {
            if (info == null || info.ItemID <= 0 || info.UnitFactory <= 0m || storeId <= 0)
                return 0m;

            // Without a transaction, this single query returns each larger unit together with its
            // balance in the store.
            const string largerUnitsSql = @"
SELECT b.`ItemUnitID`, b.`UnitFactory`,
       (SELECT COALESCE(SUM(m2.`Qty`),0)
        FROM `itemmovement` m2
        WHERE m2.`ItemUnitID` = b.`ItemUnitID`
          AND m2.`StoreID` = @StoreID) AS `BatchQty`
FROM `itemunit` b
WHERE b.`ItemID` = @ItemID
  AND b.`UnitFactory` > @UnitFactory
  AND b.`DefaultPrice2` IS NOT NULL
  AND b.`DefaultPrice2` > 0;";

            // With a transaction, this balance query runs once per larger unit.
            const string unitBalanceSql = @"
SELECT COALESCE(SUM(`Qty`),0)
FROM `itemmovement`
WHERE `ItemUnitID` = @ItemUnitID
  AND `StoreID` = @StoreID;";

            decimal total = 0m;
            if (tx != null)
            {
                // All candidate units are read and the reader is closed before the balance queries
                // run, because a MySQL connection allows only one open reader at a time.
                var largerUnits = new List<(int itemUnitId, decimal unitFactory)>();
                using (var cmd = new MySqlCommand(@"
SELECT b.`ItemUnitID`, b.`UnitFactory`
FROM `itemunit` b
WHERE b.`ItemID` = @ItemID
  AND b.`UnitFactory` > @UnitFactory
  AND b.`DefaultPrice2` IS NOT NULL
  AND b.`DefaultPrice2` > 0;", tx.Connection, tx))
                {
                    cmd.Parameters.AddWithValue("@ItemID", info.ItemID);
                    cmd.Parameters.AddWithValue("@UnitFactory", info.UnitFactory);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            largerUnits.Add((reader.GetInt32(0), reader.GetDecimal(1)));
                        }
                    }
                }

                foreach (var largerUnit in largerUnits)
                {
                    decimal unitBalance;
                    using (var cmd = new MySqlCommand(unitBalanceSql, tx.Connection, tx))
                    {
                        cmd.Parameters.AddWithValue("@ItemUnitID", largerUnit.itemUnitId);
                        cmd.Parameters.AddWithValue("@StoreID", storeId);
                        object scalar = cmd.ExecuteScalar();
                        unitBalance = scalar == null || scalar == DBNull.Value ? 0m : Convert.ToDecimal(scalar);
                    }

                    if (largerUnit.unitFactory <= 0m || unitBalance <= 0m)
                        continue;

                    // Only whole larger units count. For example, a balance of 2.7 cartons
                    // contributes 2.
                    decimal wholeUnits = Math.Floor(unitBalance);
                    if (wholeUnits <= 0m)
                        continue;

                    // Converts by the factor ratio. For example, 2 cartons with a factor of 12
                    // into a unit with a factor of 3 gives 2 × 4 = 8.
                    total += wholeUnits * (largerUnit.unitFactory / info.UnitFactory);
                }

                return total;
            }

            var dt = new DataTable();
            var parms = new[]
            {
                new MySqlParameter("@StoreID", storeId),
                new MySqlParameter("@ItemID", info.ItemID),
                new MySqlParameter("@UnitFactory", info.UnitFactory)
            };

            _db.GetData(largerUnitsSql, parms, dt);

            decimal dbTotal = 0m;
            foreach (DataRow r in dt.Rows)
            {
                decimal unitFactory = ToDecimal(r["UnitFactory"]);
                decimal unitBalance = ToDecimal(r["BatchQty"]);
                if (unitFactory <= 0m || unitBalance <= 0m)
                    continue;

                decimal wholeUnits = Math.Floor(unitBalance);
                if (wholeUnits <= 0m)
                    continue;

                dbTotal += wholeUnits * (unitFactory / info.UnitFactory);
            }

            return dbTotal;
        }

        /// <summary>
        /// Converts the item's base balance plus the saved base quantity into the requested unit.
        /// For example, 29 base units with a factor of 12 gives about 2.4167; missing details give
        /// 0.
        /// </summary>
        private decimal GetNetBaseQuantity((int itemUnitId, int storeId) key, Dictionary<(int, int), decimal> currentBase, Dictionary<(int, int), decimal> existingInvoiceBase, Dictionary<int, ItemUnitDetails> unitNames)
        {
            if (!unitNames.TryGetValue(key.itemUnitId, out var info) || info.ItemID <= 0 || info.UnitFactory <= 0m)
                return 0m;

            var baseKey = (info.ItemID, key.storeId);
            decimal balanceBase = currentBase.TryGetValue(baseKey, out var cb) ? cb : 0m;
            decimal restoreBase = existingInvoiceBase.TryGetValue(baseKey, out var eb) ? eb : 0m;
            return (balanceBase + restoreBase) / info.UnitFactory;
        }

        private static string Format(decimal value)
        {
            // All quantities in messages go through the shared grid decimal formatter.
            return Classes.MelroliaGridDecimalFormatHelper.FormatValue(value);
        }

        private Dictionary<int, string> GetStoreNames(IEnumerable<int> ids)
        {
            var list = ids.Where(x => x > 0).Distinct().ToList();
            var result = new Dictionary<int, string>();
            if (list.Count == 0) return result;

            var parms = new List<MySqlParameter>();
            var names = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                string p = "@s" + i.ToString();
                names.Add(p);
                parms.Add(new MySqlParameter(p, list[i]));
            }

            var dt = new DataTable();
            _db.GetData("SELECT `StoreID`, `StoreName` FROM `stores` WHERE `StoreID` IN (" + string.Join(",", names) + ");",
                parms.ToArray(), dt);
            foreach (DataRow r in dt.Rows)
                result[Convert.ToInt32(r["StoreID"])] = Convert.ToString(r["StoreName"]) ?? string.Empty;
            return result;
        }

        private static ValidationResult Ok() => new ValidationResult { IsValid = true };

        private static int ToInt(object o)
        {
            // Null and DBNull both read as 0.
            if (o == null || o == DBNull.Value) return 0;
            return Convert.ToInt32(o);
        }

        private static int GetInt(DataRow row, string column)
        {
            // A missing column or a DBNull value reads as 0, so absent optional columns behave
            // like unset flags.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;
            return Convert.ToInt32(row[column]);
        }

        private static decimal GetDecimal(DataRow row, string column)
        {
            // A missing column or a DBNull value reads as 0.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(row[column]);
        }

        private static decimal ToDecimal(object o)
        {
            if (o == null || o == DBNull.Value) return 0m;
            return Convert.ToDecimal(o);
        }

        /// <summary>
        /// One quantity of one item unit demanded from one store, in that unit.
        /// </summary>
        private sealed class StockDemandLine
        {
            public int ItemUnitID { get; set; }
            public int StoreID { get; set; }
            public decimal Quantity { get; set; }
            public bool IsRecipeComponent { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        /// <summary>
        /// NegativeStockNotices is filled only on a successful result; failure details go in
        /// Message.
        /// </summary>
        public sealed class ValidationResult
        {
            public bool IsValid { get; set; }
            public string Message { get; set; } = string.Empty;
            public bool CanRequestSupervisorOverride { get; set; }
            public List<string> NegativeStockNotices { get; } = new List<string>();
        }

        /// <summary>
        /// Unit data used for base-unit conversion and for choosing the message format.
        /// </summary>
        private sealed class ItemUnitDetails
        {
            public int ItemUnitID { get; set; }
            public int ItemID { get; set; }
            public decimal UnitFactory { get; set; }
            public string UnitName { get; set; } = string.Empty;
            public int ItemUnitsCount { get; set; }
        }
    }
}
