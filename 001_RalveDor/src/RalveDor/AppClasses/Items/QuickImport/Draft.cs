/*
 * Imports sale recipes from a workbook with a products sheet and a components sheet. BuildDrafts
 * turns product rows into RecipeDraft objects keyed case-insensitively and attaches component rows
 * to them. It then resolves every parent and component key to an item unit id through
 * ResolveByKey, dropping any draft that fails and recording errors in the shared
 * RecipeImportResult. SaveDrafts writes the remaining drafts in one transaction with a savepoint
 * per draft: it replaces any existing recipe for the parent, inserts the lines and recomputes the
 * parent's derived cost through SyncDerivedRecipeCost. CountExistingRecipes needs drafts whose
 * ParentItemUnitId was already filled by BuildDrafts. The bundle classes at the end only hold
 * data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Items;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>قراءة ورقتي منتجات ومكونات وإنشاء وصفات بيع.</summary>
    public static class RecipeImportService
    {
        /// <summary>
        /// Stored as comp_type on the recipe rows written here. It is also the service_level value
        /// that SyncDerivedRecipeCost requires before it writes derived_cost.
        /// </summary>
        public const int CompositionTypeRecipe = 2;

        public const string SheetProducts = "منتجات";
        public const string SheetComponents = "مكونات";

        /// <summary>
        /// Returns true only when both the products sheet and the components sheet names appear.
        /// Names are trimmed and compared ignoring case, a null name counts as empty, and a null
        /// sequence gives false.
        /// </summary>
        public static bool LooksLikeRecipeWorkbook(IEnumerable<string> sheetNames)
        {
            if (sheetNames == null) { return false; }
            var names = sheetNames.Select(n => (n ?? string.Empty).Trim()).ToList();
            var hasProducts = names.Any(n => n.Equals(SheetProducts, StringComparison.OrdinalIgnoreCase));
            var hasComponents = names.Any(n => n.Equals(SheetComponents, StringComparison.OrdinalIgnoreCase));
            return hasProducts && hasComponents;
        }

        /// <summary>
        /// Runs in three passes: product rows become drafts, component rows become lines on those
        /// drafts, and then each draft is resolved against the database. Bad rows are skipped with
        /// a message in result.Errors or result.Warnings instead of stopping the import. A null
        /// table or null db returns an empty list. ResolveByKey can throw when a name matches more
        /// than one item, and that exception leaves this method.
        /// </summary>
        public static List<RecipeDraft> BuildDrafts(
            DataTable products,
            DataTable components,
            DatabaseAccess db,
            RecipeImportResult result)
        {
            var drafts = new List<RecipeDraft>();
            if (products == null || components == null || db == null) { return drafts; }

            // Case-insensitive, so component rows match their parent regardless of letter case. It
            // also lets the duplicate check below catch keys that differ only in case.
            var byKey = new Dictionary<string, RecipeDraft>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in products.Rows)
            {
                // The parent key is the first non-empty value among the code, name, barcode and id
                // headers, in that order. For example, a row with an empty code cell and name
                // "Cake" gets the key "Cake".
                var key = CellStr(row,
                    QuickItemImportWorkbook.HeaderCodeAr, QuickItemImportWorkbook.HeaderCodeLatin,
                    QuickItemImportWorkbook.HeaderNameAr, QuickItemImportWorkbook.HeaderNameLatin,
                    QuickItemImportWorkbook.HeaderBarcodeAr, QuickItemImportWorkbook.HeaderBarcodeLatin,
                    QuickItemImportWorkbook.HeaderIdAr, QuickItemImportWorkbook.HeaderIdAr2,
                    QuickItemImportWorkbook.HeaderIdLatin);
                if (string.IsNullOrWhiteSpace(key)) { continue; }

                // This value is used only for the example-row check and as the source of the
                // recipe's display name.
                var code = CellStr(row,
                    QuickItemImportWorkbook.HeaderSerialAr,
                    QuickItemImportWorkbook.HeaderItemNumberAr,
                    QuickItemImportWorkbook.HeaderItemNumberLatin);
                // Rows recognised as template examples, by key or by this value, are dropped
                // without any error.
                if (BulkQuickItemSaveService.IsExampleName(key) || BulkQuickItemSaveService.IsExampleName(code)) { continue; }

                // Output quantity of one batch. Text that fails to parse becomes 0 in ToDecimal,
                // so it is rejected below like a zero or negative value.
                var outQty = ToDecimal(CellStr(row, new[]
                {
                    QuickItemImportWorkbook.HeaderProducedQtyAr,
                    QuickItemImportWorkbook.HeaderProducedQtyLatin
                }));

                if (outQty <= 0)
                {
                    result.Errors.Add($@"منتج الوصفة «{key}»: الكمية الناتجة (عمود C في «{SheetProducts}») يجب أن تكون أكبر من صفر.");
                    continue;
                }

                // Composition affixes are stripped from the name. If nothing remains, the
                // localized default recipe name is used.
                var cleanName = InvoicePrintableItemNormalizer.CleanTechnicalCompositionAffixes(code);
                var draft = new RecipeDraft
                {
                    ParentKey = key,
                    Name = string.IsNullOrWhiteSpace(cleanName) ? UiStrings.ItemRecipeDefaultName() : cleanName,
                    OutputQty = outQty
                };

                // The first row with a given key is kept. Later rows with the same key only add an
                // error.
                if (byKey.ContainsKey(key))
                {
                    result.Errors.Add($@"منتج الوصفة «{key}» مكرّر.");
                    continue;
                }

                byKey[key] = draft;
                drafts.Add(draft);
            }

            // Component rows can appear in any order and need not follow their product row,
            // because every product draft already exists in byKey.
            foreach (DataRow row in components.Rows)
            {
                var parentKey = CellStr(row,
                    QuickItemImportWorkbook.HeaderCodeAr, QuickItemImportWorkbook.HeaderCodeLatin,
                    QuickItemImportWorkbook.HeaderNameAr, QuickItemImportWorkbook.HeaderNameLatin,
                    QuickItemImportWorkbook.HeaderBarcodeAr, QuickItemImportWorkbook.HeaderBarcodeLatin,
                    QuickItemImportWorkbook.HeaderIdAr, QuickItemImportWorkbook.HeaderIdAr2);
                // The component key is taken from many candidate headers, including the price
                // headers, and the first non-empty one in this order is used.
                var childKey = CellStr(row,
                    QuickItemImportWorkbook.HeaderPlantAr,
                    QuickItemImportWorkbook.HeaderPlantAr2,
                    QuickItemImportWorkbook.HeaderPlantLatin,
                    QuickItemImportWorkbook.HeaderComponentCodeAr, QuickItemImportWorkbook.HeaderComponentCodeLatin,
                    QuickItemImportWorkbook.HeaderComponentNameAr, QuickItemImportWorkbook.HeaderComponentNameLatin,
                    QuickItemImportWorkbook.HeaderComponentBarcodeAr, QuickItemImportWorkbook.HeaderComponentBarcodeLatin,
                    QuickItemImportWorkbook.HeaderPriceAr, QuickItemImportWorkbook.HeaderPriceAr2,
                    QuickItemImportWorkbook.HeaderComponentIdLatin);

                // Fully blank rows are ignored silently. A row with only a component key still
                // reaches the lookup and fails because its parent key is empty.
                if (parentKey.Length == 0 && childKey.Length == 0) { continue; }
                if (BulkQuickItemSaveService.IsExampleName(parentKey) || BulkQuickItemSaveService.IsExampleName(childKey)) { continue; }
                if (!byKey.TryGetValue(parentKey, out var draft))
                {
                    result.Errors.Add($@"سطر مكوّن يشير إلى منتج وصفة غير موجود في «{SheetProducts}»: «{parentKey}».");
                    continue;
                }

                // The quantity of the component per batch. Two localized quantity field names act
                // as fallback headers.
                var qty = ToDecimal(CellStr(row,
                    QuickItemImportWorkbook.HeaderCompTypeQtyAr,
                    QuickItemImportWorkbook.HeaderCompTypeQtyAr2,
                    UiStrings.QuantityAltField(),
                    UiStrings.QuantityField()));
                if (qty <= 0)
                {
                    result.Errors.Add($@"وصفة «{parentKey}»: كمية المكوّن «{childKey}» (عمود C في «{SheetComponents}») يجب أن تكون أكبر من صفر.");
                    continue;
                }

                // A negative value is clamped to 0. A value above 100 is kept and only produces a
                // warning.
                var wastePct = ToDecimal(CellStr(row,
                    QuickItemImportWorkbook.HeaderWastePctAr,
                    QuickItemImportWorkbook.HeaderWastePctAr2,
                    QuickItemImportWorkbook.HeaderWastePctLatin,
                    QuickItemImportWorkbook.HeaderCostPctAr,
                    QuickItemImportWorkbook.HeaderCostPctLatin));
                if (wastePct < 0) { wastePct = 0m; }
                if (wastePct > 100m)
                {
                    result.Warnings.Add($@"وصفة «{parentKey}»: هدر {wastePct:N2}% للمكوّن «{childKey}» غير منطقي — سيُحفظ كما هو.");
                }

                var typeRaw = CellStr(row,
                    QuickItemImportWorkbook.HeaderBmyhAlaabRuByaAr,
                    QuickItemImportWorkbook.HeaderBmyhAlaabRuByaLatin,
                    QuickItemImportWorkbook.HeaderTypeAr,
                    QuickItemImportWorkbook.HeaderTypeLatin);
                // A line counts as free when the type cell matches any of three labels.
                // FreeItemLabel is compared case-sensitively and the other two ignore case.
                var isFree = typeRaw.Equals(QuickItemImportWorkbook.ItemTypeFree, StringComparison.OrdinalIgnoreCase)
                             || typeRaw.Equals(QuickItemImportWorkbook.FreeItemLabel, StringComparison.Ordinal)
                             || typeRaw.Equals(QuickItemImportWorkbook.YtbAiTypeNoSell, StringComparison.OrdinalIgnoreCase);

                draft.Lines.Add(new RecipeLineDraft
                {
                    ComponentKey = childKey,
                    Qty = qty,
                    WastePct = wastePct,
                    IsFree = isFree
                });
            }

            // Loops over a copy of the list so drafts can be removed from the original while the
            // loop runs.
            foreach (var draft in drafts.ToList())
            {
                draft.ParentItemUnitId = ResolveByKey(db, draft.ParentKey);
                if (draft.ParentItemUnitId <= 0)
                {
                    result.Errors.Add($@"وصفة «{draft.ParentKey}»: لم يُعثر على منتج الوصفة في النظام — أضفه في Quick Import أولاً ثم استورد الوصفة.");
                    result.Skipped++;
                    drafts.Remove(draft);
                    continue;
                }

                if (draft.Lines.Count == 0)
                {
                    result.Errors.Add($@"وصفة «{draft.ParentKey}» بلا مكونات — أضف المكوّنات في ورقة «{SheetComponents}».");
                    result.Skipped++;
                    drafts.Remove(draft);
                    continue;
                }

                // Every line is resolved before the draft is judged, so all missing components of
                // one recipe are reported together instead of stopping at the first.
                var lineResolveFailed = false;
                foreach (var line in draft.Lines)
                {
                    line.ComponentItemUnitId = ResolveByKey(db, line.ComponentKey);
                    if (line.ComponentItemUnitId <= 0)
                    {
                        result.Errors.Add($@"وصفة «{draft.ParentKey}»: لم يُعثر على المكوّن «{line.ComponentKey}» — أضفه في Quick Import أولاً.");
                        lineResolveFailed = true;
                    }
                }

                if (lineResolveFailed)
                {
                    result.Skipped++;
                    drafts.Remove(draft);
                }
            }

            return drafts;
        }

        /// <summary>يحسب عدد منتجات الوصفة التي لديها وصفة موجودة مسبقاً.</summary>
        public static int CountExistingRecipes(DatabaseAccess db, IEnumerable<RecipeDraft> drafts)
        {
            // Counts stored recipe rows for the distinct resolved parent ids. Drafts that are null
            // or have an id of 0 or below are ignored.
            if (db == null || drafts == null) { return 0; }

            var ids = drafts.Where(d => d != null && d.ParentItemUnitId > 0).Select(d => d.ParentItemUnitId).Distinct().ToList();
            if (ids.Count == 0) { return 0; }

            var parameters = new List<MySqlParameter> { new MySqlParameter(SqlConstants.ParamCompType, CompositionTypeRecipe) };
            var names = new List<string>(ids.Count);
            // Builds one numbered parameter per id, named ParamTargetUnit plus the index. For
            // example, ids [10, 12] give parameters suffixed 0 and 1 inside the IN list, so no id
            // is concatenated into the SQL.
            for (var i = 0; i < ids.Count; i++)
            {
                var name = SqlConstants.ParamTargetUnit + i;
                names.Add(name);
                parameters.Add(new MySqlParameter(name, ids[i]));
            }

            var sql =
                $"SELECT COUNT(1) FROM store_item_compositions WHERE comp_type=@{SqlConstants.ParamCompType} AND source_item_unit_id IN (@{string.Join(",@", names)});";
            return Convert.ToInt32(db.ExecuteScalar(sql, parameters.ToArray()) ?? 0);
        }

        /// <summary>
        /// Each draft is saved inside its own savepoint, so a failure rolls back only that draft
        /// while earlier ones stay in the transaction. Counters and messages go to result. With
        /// allowReplaceExisting false, parents that already have a recipe are skipped with a
        /// warning. storeId is passed to the cost calculation.
        /// </summary>
        public static void SaveDrafts(
            DatabaseAccess db,
            List<RecipeDraft> drafts,
            RecipeImportResult result,
            bool allowReplaceExisting = false,
            int storeId = 0)
        {
            if (db == null || drafts == null || drafts.Count == 0) { return; }

            // Maps every draft parent to its component ids before anything is written. The cycle
            // check can then see recipes from this batch that are not yet in the database.
            var pendingGraph = new Dictionary<int, List<int>>();
            foreach (var draft in drafts)
            {
                pendingGraph[draft.ParentItemUnitId] =
                    draft.Lines.Select(l => l.ComponentItemUnitId).ToList();
            }

            db.InTransaction(() =>
            {
                var sp = SqlConstants.RecipeImportRowSavepointPrefix;
                var rowIndex = 0;
                foreach (var draft in drafts)
                {
                    rowIndex++;
                    var spName = sp + rowIndex;
                    // The savepoint is numbered from 1 by draft position, so each draft in the
                    // loop gets a distinct name.
                    db.RunSql($"SAVEPOINT {spName};");
                    try
                    {
                        // A false return means the parent already had a recipe and replacing it
                        // was not allowed, so the draft is counted as skipped.
                        if (SaveDraft(db, draft, pendingGraph, allowReplaceExisting, storeId, result, out var updated))
                        {
                            result.Saved++;
                            if (updated) { result.Updated++; } else { result.Created++; }
                        }
                        else
                        {
                            result.Skipped++;
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // If rolling back to the savepoint itself fails, the whole import is
                        // aborted with an exception that names the draft and wraps the rollback
                        // error.
                        try { db.RunSql($"ROLLBACK TO SAVEPOINT {spName};"); }
                        catch (Exception rollbackEx)
                        {
                            throw new InvalidOperationException(
                                @"تعذر التراجع عن سطر وصفة " + draft.ParentKey + @": " + MelroliaErrorHandling.ToUserFriendlyMessage(ex, @"تعذر الحفظ", MelroliaErrorCategory.Inventory).TrimEnd('.') + @".",
                                rollbackEx);
                        }

                        result.Skipped++;
                        // Validation messages meant for users are shown as they are. Any other
                        // error is logged, and a friendly message prefixed with the recipe key is
                        // shown.
                        if (MelroliaErrorHandling.IsUserFacingValidation(ex))
                        {
                            result.Errors.Add(ex.Message);
                        }
                        else
                        {
                            result.Errors.Add(@"الوصفة «" + draft.ParentKey + @"»: " +
                                              MelroliaErrorHandling.LogFaultForResult(ex, MelroliaErrorCategory.Inventory, @"استيراد وصفة سريعة", @"تعذر حفظ الوصفة",
                                                  MelroliaErrorHandling.ToUserFriendlyMessage(ex, @"تعذر حفظ الوصفة", MelroliaErrorCategory.Inventory), MelroliaErrorSeverity.Error));
                        }

                        continue;
                    }
                    finally
                    {
                        // Errors while releasing the savepoint are swallowed so that cleanup
                        // cannot hide the draft's own result.
                        try { db.RunSql($"RELEASE SAVEPOINT {spName};"); }
                        catch (MySqlException) { }
                        catch (InvalidOperationException) { }
                    }
                }
            });

            // Runs only after the transaction callback returns, so cached item behaviour is
            // rebuilt from the newly written recipes.
            InvoiceItemBehaviorResolverService.InvalidateItemBehaviorCaches();
        }

        /// <summary>
        /// Replaces the parent's recipe composition in a fixed order: existence check, cycle check,
        /// delete old rows, update the parent, insert header and lines, then recompute cost. It
        /// returns true when saved. updatedExisting is true when a recipe already existed.
        /// </summary>
        private static bool SaveDraft(
            DatabaseAccess db,
            RecipeDraft draft,
            Dictionary<int, List<int>> pendingGraph,
            bool allowReplaceExisting,
            int storeId,
            RecipeImportResult result,
            out bool updatedExisting)
        {
            updatedExisting = false;
            var existingCount = Convert.ToInt32(db.ExecuteScalar(
                $"SELECT COUNT(1) FROM store_item_compositions WHERE source_item_unit_id=@{SqlConstants.ParamTargetUnit} AND comp_type=@{SqlConstants.ParamCompType}",
                new MySqlParameter(SqlConstants.ParamTargetUnit, draft.ParentItemUnitId),
                new MySqlParameter(SqlConstants.ParamCompType, CompositionTypeRecipe)) ?? 0);
            if (existingCount > 0 && !allowReplaceExisting)
            {
                result.Warnings.Add($@"وصفة «{draft.ParentKey}»: لدى منتج الوصفة وصفة منشأة مسبقاً وخيار الإنشاء عبر Quick Import غير مفعل — لن تُحدَّث.");
                return false;
            }

            updatedExisting = existingCount > 0;

            // Runs before any delete or insert, so a cycle error from this call leaves the stored
            // recipe untouched.
            ItemCompositionCycleGuard.EnsureNoCycle(
                db,
                draft.ParentItemUnitId,
                draft.Lines.Select(l => l.ComponentItemUnitId),
                pendingGraph);

            // Removes every existing recipe header for this parent, so at most the one header
            // inserted below remains.
            db.RunSql(
                $"DELETE FROM store_item_compositions WHERE source_item_unit_id=@{SqlConstants.ParamTargetUnit} AND comp_type=@{SqlConstants.ParamCompType}",
                new MySqlParameter(SqlConstants.ParamTargetUnit, draft.ParentItemUnitId),
                new MySqlParameter(SqlConstants.ParamCompType, CompositionTypeRecipe));

            // Must come before SyncDerivedRecipeCost, which writes derived_cost only when the
            // parent's service_level equals CompositionTypeRecipe.
            db.RunSql(
                "UPDATE store_items SET service_level=@lvl WHERE item_unit_id=@id AND service_level <> @lvl",
                new MySqlParameter(SqlConstants.ParamTargetUnit, draft.ParentItemUnitId),
                new MySqlParameter(SqlConstants.ParamCompType, CompositionTypeRecipe));

            // The new header id comes from LAST_INSERT_ID in the same call and links each line
            // inserted below.
            var newId = Convert.ToInt64(db.ExecuteScalar(
                "INSERT INTO store_item_compositions(source_item_unit_id,comp_type,component_name,output_qty) VALUES(@id,@lvl,@name,@qty); SELECT LAST_INSERT_ID();",
                new MySqlParameter(SqlConstants.ParamTargetUnit, draft.ParentItemUnitId),
                new MySqlParameter(SqlConstants.ParamCompType, CompositionTypeRecipe),
                new MySqlParameter(SqlConstants.ParamPartName, draft.Name),
                new MySqlParameter(SqlConstants.ParamParentQty, draft.OutputQty)));

            var lineNo = 1;
            // Lines keep their sheet order through sort_index, counted from 1. WastePct is stored
            // in cost_pct, and IsFree fills both is_free and is_gift.
            foreach (var line in draft.Lines)
            {
                db.RunSql(
                    "INSERT INTO store_composition_items(composition_id,component_item_id,qty_per_unit,cost_pct,sort_index,is_free,is_gift) VALUES(@cid,@cpid,@qty,@cost,@sort,@free,@free)",
                    new MySqlParameter(SqlConstants.ParamCompositionId, newId),
                    new MySqlParameter(SqlConstants.ParamChildItem, line.ComponentItemUnitId),
                    new MySqlParameter(SqlConstants.ParamChildQty, line.Qty),
                    new MySqlParameter(SqlConstants.ParamCostRatioPct, line.WastePct),
                    new MySqlParameter(SqlConstants.ParamDb_SortIndex, lineNo++),
                    new MySqlParameter(SqlConstants.ParamIsFreeLine, line.IsFree ? 1 : 0),
                    new MySqlParameter(SqlConstants.ParamDb_lineIsFree, line.IsFree ? 1 : 0));
            }

            SyncDerivedRecipeCost(db, draft.ParentItemUnitId, draft.OutputQty, draft.Lines, storeId);
            return true;
        }

        /// <summary>Recompute derived_cost for a recipe parent; usable in same-transaction after bulk line writes.</summary>
        public static decimal SyncDerivedRecipeCost(
            DatabaseAccess db,
            int parentItemUnitId,
            decimal outputQty,
            IEnumerable<RecipeLineDraft> lines,
            int storeId = 0)
        {
            // Returns 0 without writing anything for a null db, a parent id of 0 or below, or null
            // lines.
            if (db == null || parentItemUnitId <= 0 || lines == null) { return 0m; }
            // An output quantity of 0 or below is treated as 1, so the division below cannot fail.
            var out_ = outputQty <= 0 ? 1m : outputQty;
            // The ambient transaction is passed to the unit-cost lookup, so costs can be resolved
            // inside the same transaction as the line writes.
            var tx = db.CurrentAmbientTransaction;
            var serviceLevel = Convert.ToInt32(db.ExecuteScalar(
                $"SELECT COALESCE(service_level,0) FROM store_items WHERE item_unit_id=@{SqlConstants.ParamTargetUnit} LIMIT 1",
                new MySqlParameter(SqlConstants.ParamTargetUnit, parentItemUnitId)) ?? 0);

            var childSum = 0m;
            foreach (var line in lines)
            {
                // Lines are skipped when they are null, unresolved or have no quantity. Lines are
                // also skipped when the component is a service or has no positive unit cost, so
                // such lines add nothing to the cost.
                if (line == null || line.ComponentItemUnitId <= 0 || line.Qty <= 0) { continue; }
                var childType = Convert.ToInt32(db.ExecuteScalar(
                    $"SELECT COALESCE(service_level,0) FROM store_items WHERE item_unit_id=@{SqlConstants.ParamTargetUnit} LIMIT 1",
                    new MySqlParameter(SqlConstants.ParamTargetUnit, line.ComponentItemUnitId)) ?? 0);
                if (ItemTypePolicy.IsService(childType)) { continue; }

                var childUnitCost = MelroliaTraditionalCostService.ResolveUnitCost(tx, line.ComponentItemUnitId, storeId);
                if (childUnitCost <= 0) { continue; }

                // Waste raises the effective quantity. For example, Qty 2 with WastePct 10 gives 2
                // × 1.10 = 2.2, and at a unit cost of 5 that adds 11.
                var linePct = line.Qty * (1m + (line.WastePct > 0 ? line.WastePct / 100m : 0m));
                childSum += linePct * childUnitCost;
            }

            // The sum is divided by the batch output and rounded to 7 places. For example, a sum
            // of 11 with an output of 4 gives 2.75 per unit.
            var cost = decimal.Round(childSum / out_, 7, MidpointRounding.AwayFromZero);
            // derived_cost is written only for a positive cost on a parent whose service_level
            // marks a recipe. The computed cost is returned either way.
            if (cost > 0 && serviceLevel == CompositionTypeRecipe)
            {
                db.RunSql(
                    $"UPDATE store_items SET derived_cost=@derivedCost WHERE item_unit_id=@{SqlConstants.ParamTargetUnit}",
                    new MySqlParameter(SqlConstants.ParamDerivedCost, cost),
                    new MySqlParameter(SqlConstants.ParamTargetUnit, parentItemUnitId));
            }

            return cost;
        }

        /// <summary>
        /// Resolves an item unit by workbook key through direct lookups, then by item name.
        /// Duplicate names are a hard error.
        /// </summary>
        public static int ResolveExistingUnitByKey(DatabaseAccess db, string key)
        {
            return ResolveByKey(db, key);
        }

        /// <summary>
        /// Tries three single-value queries in order with the trimmed key, then an exact item-name
        /// match. It returns 0 when nothing matches or the key is blank. Callers treat 0 or below
        /// as not found.
        /// </summary>
        private static int ResolveByKey(DatabaseAccess db, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) { return 0; }
            var trimmed = key.Trim();

            var numericHit = db.ExecuteScalar(SqlConstants.GetVirtualBridgeFullySealed,
                new MySqlParameter(SqlConstants.ParamSingleItemUnitParameterSetting, trimmed));
            if (numericHit != null && numericHit != DBNull.Value)
            {
                return Convert.ToInt32(numericHit);
            }

            var directUnitHit = db.ExecuteScalar(SqlConstants.QuickImport_ItemUnitByIdSql,
                new MySqlParameter(SqlConstants.ParamSingleItemUnitParameterSetting, trimmed));
            if (directUnitHit != null && directUnitHit != DBNull.Value)
            {
                return Convert.ToInt32(directUnitHit);
            }

            var barcodeHit = db.ExecuteScalar(SqlConstants.GetVirtualBridgePartiallySealed,
                new MySqlParameter(SqlConstants.ParamSingleItemUnitParameterSetting, trimmed));
            if (barcodeHit != null && barcodeHit != DBNull.Value)
            {
                return Convert.ToInt32(barcodeHit);
            }

            var dt = new DataTable();
            // The name match only considers rows that are single units or level-1 items and that
            // are neither orphan nor hidden. LIMIT 2 is enough to tell a unique match from a
            // duplicate.
            db.GetData(
                "SELECT item_unit_id FROM store_items WHERE item_name=@k AND (IFNULL(is_single_item_unit,0)=1 OR IFNULL(item_level,0)=1) AND COALESCE(is_orphan,0)=0 AND IFNULL(is_hidden,0)=0 LIMIT 2",
                new[] { new MySqlParameter(SqlConstants.ParamSingleItemUnitParameterSetting, trimmed) },
                dt);
            if (dt.Rows.Count == 0) { return 0; }
            if (dt.Rows.Count > 1)
            {
                throw new InvalidOperationException(
                    @"يوجد أكثر من منتج باسم «" + trimmed + @"» في النظام — غيّر الاسم إلى كود/باركود مختلف أو أزل التكرار قبل استيراد الوصفة." +
                    Environment.NewLine + @"لتحديد المنتج المطلوب بدقة استخدم كود المنتج أو معرّف قاعدة البيانات بدل الاسم.");
            }

            return Convert.ToInt32(dt.Rows[0][0]);
        }

        /// <summary>
        /// Header order is priority. The first column that exists and has a non-empty trimmed value
        /// wins. Missing or blank headers are skipped, and if none qualify the result is an empty
        /// string.
        /// </summary>
        private static string CellStr(DataRow row, params string[] names)
        {
            if (row == null || row.Table == null || names == null) { return string.Empty; }
            var cols = row.Table.Columns;
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name) || !cols.Contains(name)) { continue; }
                var s = Convert.ToString(row[name])?.Trim() ?? string.Empty;
                if (s.Length > 0) { return s; }
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike the params overload, this returns the first column that exists even when its
        /// value is empty, without falling back to the second.
        /// </summary>
        private static string CellStr(DataRow row, string sheetName, string latinName)
        {
            if (row == null || row.Table == null) { return string.Empty; }
            var cols = row.Table.Columns;
            if (cols.Contains(sheetName)) { return Convert.ToString(row[sheetName])?.Trim() ?? string.Empty; }
            if (cols.Contains(latinName)) { return Convert.ToString(row[latinName])?.Trim() ?? string.Empty; }
            return string.Empty;
        }

        /// <summary>
        /// Arabic decimal separators become ".", and Arabic thousands separators are replaced with
        /// UiStrings.EmptyValueText(). Parsing tries the invariant culture without thousands
        /// grouping, then the current culture, and falls back to 0. For example, "1٫5" becomes
        /// "1.5", which parses as 1.5.
        /// </summary>
        private static decimal ToDecimal(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) { return 0m; }
            var t = s.Trim().Replace(@"٫", @".").Replace(@"٬", UiStrings.EmptyValueText());
            return decimal.TryParse(t, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d) ||
                   decimal.TryParse(t, out d)
                ? d
                : 0m;
        }
    }

    /// <summary>Bundle composition draft — header refers to a sellable parent; lines reference single-unit children.</summary>
    public sealed class BundleLineDraft
    {
        public string ComponentKey { get; set; }
        public int ComponentItemUnitId { get; set; }
        public decimal Qty { get; set; }
        public bool IsFree { get; set; }
        public string Notes { get; set; }
    }

    public sealed class BundleDraft
    {
        public string MatchKey { get; set; }
        public string BundleCode { get; set; }
        public string BundleName { get; set; }
        public string ParentKey { get; set; }
        public int ParentItemUnitId { get; set; }
        public decimal BundleSalePrice { get; set; }
        /// <summary>
        /// New drafts start active unless a caller sets IsActive to false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// The list is created with the object, so callers can add lines without a null check.
        /// </summary>
        public List<BundleLineDraft> Lines { get; set; } = new List<BundleLineDraft>();
        public string PickerCaption { get; set; }
    }

    public sealed class BundleImportResult
    {
        public int Saved { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        /// <summary>
        /// Both message lists start empty, so callers can append errors and warnings directly.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
