/*
 * Imports offer bundles from a workbook that has two sheets: one row per bundle, and one row per
 * component line. BuildDrafts reads both tables into BundleDraft objects and attaches component
 * rows to their bundle by code or name. It then resolves every parent and component key to an
 * itemsunits id and removes drafts that fail a check, recording each failure in the shared
 * BundleImportResult. SaveDrafts expects those resolved ids and writes each remaining draft inside
 * one transaction, with a savepoint per draft so a failing bundle is undone alone.
 * CountExistingBundles uses the same lookup as the save path, so it can report beforehand how many
 * drafts would update existing rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.Items;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>
    /// واردات باقات العروض من ملف Excel موحد. كل تجميعة تُحفظ في itemsunits مع
    /// composition_type = 1 وصفوفها في itemsbundlelines.
    /// </summary>
    public static class BundleImportService
    {
        /// <summary>
        /// Value stored in itemsunits.composition_type for bundle rows; it also selects bundle rows
        /// in lookups and is the composition_role cleared on replace.
        /// </summary>
        public const int CompositionTypeBundle = 1;

        /// <summary>
        /// Sheet names that LooksLikeBundleWorkbook looks for; both must be present for a workbook
        /// to count as a bundle import.
        /// </summary>
        public const string SheetBundles = "باقات_العروض";
        public const string SheetBundleLines = "مكونات_العروض";

        /// <summary>
        /// Matching ignores case after trimming, and a null entry counts as an empty name, so sheet
        /// names with stray spaces still match.
        /// </summary>
        public static bool LooksLikeBundleWorkbook(IEnumerable<string> sheetNames)
        {
            if (sheetNames == null)
                return false;
            var names = sheetNames.Select(n => (n ?? string.Empty).Trim()).ToList();
            return names.Any(n => n.Equals(SheetBundles, StringComparison.OrdinalIgnoreCase)) &&
                   names.Any(n => n.Equals(SheetBundleLines, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns only drafts whose parent and every component resolved; each rejected row adds an
        /// error, and drafts dropped in the resolve pass also increment Skipped. Null inputs give
        /// an empty list without touching result.
        /// </summary>
        public static List<BundleDraft> BuildDrafts(
            DataTable bundles,
            DataTable components,
            DatabaseAccess db,
            BundleImportResult result)
        {
            var drafts = new List<BundleDraft>();
            if (bundles == null || components == null || db == null)
                return drafts;

            // One dictionary holds the primary key plus code and name aliases, so component rows
            // may refer to a bundle by either; comparison ignores case.
            var byKey = new Dictionary<string, BundleDraft>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow xr in bundles.Rows)
            {
                string code = Cell(xr, "رقم_الباقة", "bundle_code", "symbol", "الرمز");
                string name = Cell(xr, "اسم_الباقة", "bundle_name", "name", "الاسم");
                string parentKey = Cell(xr, "الصنف_الأب", "parent_item_key", "parent_key", "صنف_العرض");
                // Rows that are fully blank, hold example values, or carry the fixed marker word
                // in their notes are passed over silently, with no error or skip count.
                if (code.Length == 0 && name.Length == 0 && parentKey.Length == 0)
                    continue;
                if (BulkQuickItemSaveService.IsExampleName(code) ||
                    BulkQuickItemSaveService.IsExampleName(name) ||
                    BulkQuickItemSaveService.IsExampleName(parentKey))
                    continue;
                string note = Cell(xr, "ملاحظات", "تسمية_المنتقي", "notes");
                if (note.IndexOf("خيمية", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // A missing parent is the only required-field error; a missing name is filled from
                // the code, or from the parent key when there is no code.
                if (parentKey.Length == 0)
                {
                    result.Errors.Add("الباقة «" + (name.Length > 0 ? name : code) + "»: الصنف الأب مطلوب.");
                    continue;
                }
                if (name.Length == 0)
                    name = string.IsNullOrWhiteSpace(code) ? "باقة " + parentKey : "باقة " + code;

                // Unparseable text parses to 0, which passes the check below, so only an explicit
                // negative number is rejected here.
                decimal salePrice = ParseDecimal(Cell(xr, "سعر_البيع_الباقة_العملة_الاصلي",
                    "سعر_البيع_الباقة", "bundle_sale_price"));
                if (salePrice < 0m)
                {
                    result.Errors.Add($"الباقة «{name}»: سعر البيع يجب أن يكون ≥ 0.");
                    continue;
                }

                string caption = Cell(xr, "تسمية_المنتقي", "تسمية_القائمة", "picker_caption");
                string statusRaw = Cell(xr, "الحالة", "status", "is_active", "active");
                // Status defaults to active: blank or any other text is active, and only the
                // listed inactive word, "0" or "false" turn it off.
                bool isActive = !statusRaw.Equals("غير نشط", StringComparison.OrdinalIgnoreCase)
                    && !statusRaw.Equals("0", StringComparison.Ordinal)
                    && !statusRaw.Equals("false", StringComparison.OrdinalIgnoreCase);

                // With code "B1" and name "Family", the key is "B1" and both "B1" and "Family"
                // become aliases. A later bundle with no code named "Family" then collides and is
                // reported as a duplicate.
                string key = code.Length > 0 ? code : name;
                if (byKey.ContainsKey(key))
                {
                    result.Errors.Add("الباقة «" + key + "» مكررة في الملف.");
                    continue;
                }

                var draft = new BundleDraft
                {
                    MatchKey = key,
                    BundleCode = code,
                    BundleName = name,
                    ParentKey = parentKey,
                    BundleSalePrice = salePrice,
                    PickerCaption = caption,
                    IsActive = isActive
                };
                byKey[key] = draft;
                if (code.Length > 0 && !byKey.ContainsKey(code))
                    byKey[code] = draft;
                if (name.Length > 0 && !byKey.ContainsKey(name))
                    byKey[name] = draft;
                drafts.Add(draft);
            }

            // Component rows are attached only after all bundle rows are read, so a component may
            // appear before its bundle row in the sheet order.
            foreach (DataRow xr in components.Rows)
            {
                string bundleRef = Cell(xr, "رقم_الباقة", "bundle_code", "مرجع_الباقة", "bundle_key");
                string compKey = Cell(xr, "مكون_العرض", "رقم_الصنف_الافتراضي_الداخلي", "المعرف_الاصلي", "component_key");
                if (bundleRef.Length == 0 && compKey.Length == 0)
                    continue;
                if (BulkQuickItemSaveService.IsExampleName(bundleRef) || BulkQuickItemSaveService.IsExampleName(compKey))
                    continue;
                string lineNote = Cell(xr, "ملاحظات", "notes");
                if (lineNote.IndexOf("خيمية", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                BundleDraft draft;
                if (!byKey.TryGetValue(bundleRef, out draft))
                {
                    result.Errors.Add("مكون العرض: الباقة «" + bundleRef + "» غير معرفة في ورقة باقات_العروض.");
                    continue;
                }

                // A quantity that is blank or unparseable becomes 0 and is reported as an error,
                // as is any negative value.
                decimal qty = ParseDecimal(Cell(xr, "الكمية", "quantity", "qty"));
                if (qty <= 0m)
                {
                    result.Errors.Add($"الباقة «{draft.BundleName}»: المكون «{compKey}» يحتاج كمية أكبر من صفر.");
                    continue;
                }

                string freeRaw = Cell(xr, "هدية_ضمن_العرض", "is_free", "gift");
                // A blank gift cell counts as free, so a line is charged only when the cell holds
                // some other value.
                bool isFree = freeRaw.Length == 0
                    || freeRaw.Equals("نعم", StringComparison.OrdinalIgnoreCase)
                    || freeRaw.Equals("1", StringComparison.Ordinal)
                    || freeRaw.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || freeRaw.Equals("yes", StringComparison.OrdinalIgnoreCase);

                draft.Lines.Add(new BundleLineDraft
                {
                    ComponentKey = compKey,
                    Qty = qty,
                    IsFree = isFree,
                    Notes = lineNote
                });
            }

            // Iterates a copy because drafts are removed from the list inside the loop.
            foreach (var draft in drafts.ToList())
            {
                // A resolver result of zero or less is treated as not found.
                draft.ParentItemUnitId = ResolveItemUnitId(db, draft.ParentKey);
                if (draft.ParentItemUnitId <= 0)
                {
                    result.Errors.Add("الباقة «" + draft.BundleName + "»: الصنف الأب «" + draft.ParentKey + "» غير موجود.");
                    result.Skipped++;
                    drafts.Remove(draft);
                    continue;
                }

                if (draft.Lines.Count == 0)
                {
                    result.Errors.Add("الباقة «" + draft.BundleName + "»: لا توجد مكونات مرتبطة في الورقة الثانية.");
                    result.Skipped++;
                    drafts.Remove(draft);
                    continue;
                }

                // The code is checked against the symbol of every itemsunits row that is not a
                // bundle. An existing bundle with this code is matched again when saving.
                if (!string.IsNullOrWhiteSpace(draft.BundleCode)
                    && BundleRowByCodeExists(db, draft.BundleCode))
                {
                    result.Errors.Add("الباقة «" + draft.BundleName + "»: الرقم «" + draft.BundleCode + "» مستخدم مسبقاً.");
                    result.Skipped++;
                    drafts.Remove(draft);
                    continue;
                }

                // All components are checked before the draft is dropped, so every bad component
                // gets its own error, not just the first one.
                bool blocked = false;
                foreach (var line in draft.Lines)
                {
                    line.ComponentItemUnitId = ResolveItemUnitId(db, line.ComponentKey);
                    if (line.ComponentItemUnitId <= 0)
                    {
                        result.Errors.Add("الباقة «" + draft.BundleName + "»: المكون «" + line.ComponentKey + "» غير موجود.");
                        blocked = true;
                        continue;
                    }
                    // A component equal to the parent is a direct self-reference and is rejected
                    // here, before any deeper cycle check runs at save time.
                    if (line.ComponentItemUnitId == draft.ParentItemUnitId)
                    {
                        result.Errors.Add("الباقة «" + draft.BundleName + "»: المكون «" + line.ComponentKey + "» مماثل للصنف الأب.");
                        blocked = true;
                    }
                }

                if (blocked)
                {
                    result.Skipped++;
                    drafts.Remove(draft);
                }
            }

            return drafts;
        }

        /// <summary>عدد الباقات التي ستُحدَّث عند الاستيراد (رقم أو اسم+صنف أب موجود).</summary>
        public static int CountExistingBundles(DatabaseAccess db, IEnumerable<BundleDraft> drafts)
        {
            // The count is only meaningful after BuildDrafts has resolved ParentItemUnitId,
            // because drafts without it are skipped.
            if (db == null || drafts == null)
                return 0;
            int n = 0;
            foreach (var draft in drafts)
            {
                if (draft == null || draft.ParentItemUnitId <= 0)
                    continue;
                if (FindExistingBundleId(db, draft) > 0)
                    n++;
            }

            return n;
        }

        /// <summary>
        /// Expects drafts from BuildDrafts with resolved ids. Existing bundles are rewritten only
        /// when allowReplaceExisting is true; otherwise they are skipped with a warning.
        /// </summary>
        public static void SaveDrafts(
            DatabaseAccess db,
            List<BundleDraft> drafts,
            BundleImportResult result,
            bool allowReplaceExisting = false)
        {
            if (db == null || drafts == null || drafts.Count == 0)
                return;

            // Checked once per import so every insert and update in the batch uses the same column
            // list.
            bool hasBundlePriceCol = MelroliaSchemaContract.HasBundleSalePriceColumn(db);

            // Maps each parent unit id to the union of component unit ids across the whole batch,
            // so the cycle check in SaveOne sees every edge of the import, including edges from
            // drafts not yet written.
            var pendingGraph = new Dictionary<int, List<int>>();
            foreach (var draft in drafts)
            {
                List<int> targets;
                if (!pendingGraph.TryGetValue(draft.ParentItemUnitId, out targets))
                {
                    targets = new List<int>();
                    pendingGraph[draft.ParentItemUnitId] = targets;
                }
                foreach (var line in draft.Lines)
                {
                    if (!targets.Contains(line.ComponentItemUnitId))
                        targets.Add(line.ComponentItemUnitId);
                }
            }

            db.InTransaction(() =>
            {
                int n = 0;
                foreach (var draft in drafts)
                {
                    n++;
                    // Each draft gets its own savepoint, named tb_1, tb_2 and so on; the invariant
                    // culture keeps the digits plain ASCII.
                    string sp = "tb_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    db.RunSql("SAVEPOINT " + sp);
                    try
                    {
                        bool updated;
                        bool saved = SaveOne(db, draft, pendingGraph, allowReplaceExisting, hasBundlePriceCol, result, out updated);
                        if (saved)
                        {
                            result.Saved++;
                            if (updated)
                                result.Updated++;
                            else
                                result.Created++;
                        }
                        else
                            result.Skipped++;
                    }
                    catch (Exception ex)
                    {
                        // Rolling back to the savepoint undoes only this draft's writes and keeps
                        // the outer transaction going. If the rollback itself fails, the wrapped
                        // exception leaves the loop instead of being logged as a skip.
                        try
                        {
                            db.RunSql("ROLLBACK TO SAVEPOINT " + sp);
                        }
                        catch (Exception rollbackEx)
                        {
                            throw new InvalidOperationException(
                                "فشل التراجع عن حفظ الباقة «" + draft.BundleName + "»." +
                                MelroliaErrorHandling.ToUserFriendlyMessage(ex, "إعادة تشغيل التطبيق. النسخة الاحتياطية متاحة.", MelroliaErrorCategory.Inventory).TrimEnd('.') +
                                ". إذا استمرت المشكلة تستخدم نسخةك الاحتياطية.",
                                rollbackEx);
                        }
                        result.Skipped++;
                        // Validation messages are shown as they are; any other error is logged and
                        // replaced by a user-friendly text prefixed with the bundle name.
                        if (MelroliaErrorHandling.IsUserFacingValidation(ex))
                            result.Errors.Add(ex.Message);
                        else
                            result.Errors.Add("الباقة «" + draft.BundleName + "»: " + MelroliaErrorHandling.LogFaultForResult(ex, MelroliaErrorCategory.Inventory, "BundleImportService.SaveDrafts", "BundleImport", MelroliaErrorHandling.ToUserFriendlyMessage(ex, "ما تم حفظ بيانات الصنف كاملاً. وقف تركيب استيراد الباقات. أعد تشغيل البرنامج وثبت التحميل من السيرفر. إذا استمر الخطأ ارفع نسخة احتياطية.", MelroliaErrorCategory.Inventory), MelroliaErrorSeverity.Error));
                    }
                    finally
                    {
                        try
                        {
                            // Release runs after success, a false return and a caught failure
                            // alike. Errors from it are swallowed so one bad release cannot stop
                            // the remaining drafts.
                            db.RunSql("RELEASE SAVEPOINT " + sp);
                        }
                        catch (MySqlException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
            });

            // Runs once the transaction call returns, even when some drafts were skipped or
            // failed.
            RalveDor.AppForms.Invoice.InvoiceItemBehaviorResolverService.InvalidateItemBehaviorCaches();
        }

        /// <summary>
        /// Looks up by code first, then falls back to the pair of item_id equal to the draft's
        /// ParentItemUnitId and indicator equal to the trimmed name. Returns 0 when neither finds a
        /// bundle row.
        /// </summary>
        private static int FindExistingBundleId(DatabaseAccess db, BundleDraft draft)
        {
            if (!string.IsNullOrWhiteSpace(draft.BundleCode))
            {
                int byCode = Convert.ToInt32(db.ExecuteScalar(
                    "SELECT id FROM itemsunits WHERE composition_type = @ct AND symbol = @sym LIMIT 1",
                    new MySqlParameter("@ct", CompositionTypeBundle),
                    new MySqlParameter("@sym", draft.BundleCode.Trim())) ?? 0);
                if (byCode > 0)
                    return byCode;
            }

            return Convert.ToInt32(db.ExecuteScalar(
                "SELECT id FROM itemsunits WHERE composition_type = @ct AND item_id = @iid AND indicator = @label LIMIT 1",
                new MySqlParameter("@ct", CompositionTypeBundle),
                new MySqlParameter("@iid", draft.ParentItemUnitId),
                new MySqlParameter("@label", draft.BundleName.Trim())) ?? 0);
        }

        private static bool SaveOne(
            DatabaseAccess db,
            BundleDraft draft,
            Dictionary<int, List<int>> pendingGraph,
            bool allowReplaceExisting,
            bool hasBundlePriceCol,
            BundleImportResult result,
            out bool updated)
        {
            // Returns false with a warning when a match exists but replacement is off; the caller
            // counts that as skipped.
            updated = false;
            int existingId = FindExistingBundleId(db, draft);
            if (existingId > 0 && !allowReplaceExisting)
            {
                result.Warnings.Add("الباقة «" + draft.BundleName + "» موجودة مسبقاً. لتحديثها فعّل خيار «تحديث الباقات الموجودة».");
                return false;
            }

            updated = existingId > 0;

            var targets = draft.Lines.Select(l => l.ComponentItemUnitId);
            // Runs before any delete or write, so a cycle error leaves this draft's rows
            // untouched.
            ItemCompositionCycleGuard.EnsureNoCycle(db, draft.ParentItemUnitId, targets, pendingGraph);

            // On replace, old lines and bundle-role composition rows are deleted first, then the
            // same itemsunits id is updated and reused for the new lines.
            if (existingId > 0)
            {
                db.RunSql("DELETE FROM itemsbundlelines WHERE bundle_unit_id = @bu", new MySqlParameter("@bu", existingId));
                db.RunSql("DELETE FROM itemscompositions WHERE parent_unit_id = @bu AND composition_role = @ct",
                    new MySqlParameter("@bu", existingId),
                    new MySqlParameter("@ct", CompositionTypeBundle));
            }

            // An empty code is stored as NULL in both symbol and code, and the picker caption
            // falls back to the bundle name.
            string codeValue = string.IsNullOrWhiteSpace(draft.BundleCode) ? null : draft.BundleCode.Trim();
            string captionValue = string.IsNullOrWhiteSpace(draft.PickerCaption)
                ? draft.BundleName.Trim()
                : draft.PickerCaption.Trim();

            string sqlBundle = hasBundlePriceCol
                ? "INSERT INTO itemsunits (item_id, composition_type, indicator, bundle_caption, symbol, code, sale_price, is_active) "
                  + "VALUES (@iid, @ct, @label, @cap, @sym, @code, @price, @act); SELECT LAST_INSERT_ID();"
                : "INSERT INTO itemsunits (item_id, composition_type, indicator, bundle_caption, symbol, code, is_active) "
                  + "VALUES (@iid, @ct, @label, @cap, @sym, @code, @act); SELECT LAST_INSERT_ID();";

            var bundleParams = new List<MySqlParameter>
            {
                new MySqlParameter("@iid", draft.ParentItemUnitId),
                new MySqlParameter("@ct", CompositionTypeBundle),
                new MySqlParameter("@label", draft.BundleName.Trim()),
                new MySqlParameter("@cap", (object)captionValue ?? DBNull.Value),
                new MySqlParameter("@sym", (object)codeValue ?? DBNull.Value),
                new MySqlParameter("@code", (object)codeValue ?? DBNull.Value)
            };
            // Negative prices were already rejected in BuildDrafts, so the Max call only guards
            // drafts built another way.
            bundleParams.Add(new MySqlParameter("@price", Math.Max(0m, draft.BundleSalePrice)));
            bundleParams.Add(new MySqlParameter("@act", draft.IsActive ? 1 : 0));

            long bundleId;
            if (existingId > 0)
            {
                bundleParams.Add(new MySqlParameter("@id", existingId));
                db.RunSql(hasBundlePriceCol
                    ? "UPDATE itemsunits SET item_id = @iid, indicator = @label, bundle_caption = @cap, symbol = @sym, code = @code, sale_price = @price, is_active = @act WHERE id = @id"
                    : "UPDATE itemsunits SET item_id = @iid, indicator = @label, bundle_caption = @cap, symbol = @sym, code = @code, is_active = @act WHERE id = @id",
                    bundleParams.ToArray());
                bundleId = existingId;
            }
            else
                bundleId = Convert.ToInt64(db.ExecuteScalar(sqlBundle, bundleParams.ToArray()));

            // Sort order starts at 1 and follows the order of rows in the components sheet. The
            // one free flag fills both is_gift and is_free.
            int sort = 1;
            foreach (var line in draft.Lines)
            {
                string lineNote = string.IsNullOrWhiteSpace(line.Notes) ? string.Empty : line.Notes.Trim();
                db.RunSql(
                    "INSERT INTO itemsbundlelines (bundle_unit_id, component_unit_id, component_qty, sort_order, is_gift, is_free, notes) "
                    + "VALUES (@bu, @cu, @qty, @so, @gift, @free, @notes)",
                    new MySqlParameter("@bu", bundleId),
                    new MySqlParameter("@cu", line.ComponentItemUnitId),
                    new MySqlParameter("@qty", line.Qty),
                    new MySqlParameter("@so", sort++),
                    new MySqlParameter("@gift", line.IsFree ? 1 : 0),
                    new MySqlParameter("@free", line.IsFree ? 1 : 0),
                    new MySqlParameter("@notes", lineNote));
            }

            return true;
        }

        /// <summary>
        /// Trims the code and returns false for an empty value without querying. The &lt;=&gt;
        /// operator is null-safe, so rows with a NULL composition_type also count as non-bundle
        /// rows.
        /// </summary>
        private static bool BundleRowByCodeExists(DatabaseAccess db, string code)
        {
            string value = (code ?? string.Empty).Trim();
            if (value.Length == 0)
                return false;
            object scalar = db.ExecuteScalar(
                "SELECT id FROM itemsunits WHERE symbol = @symbol AND NOT (composition_type <=> @ct) LIMIT 1",
                new MySqlParameter("@symbol", value),
                new MySqlParameter("@ct", CompositionTypeBundle));
            // No row comes back as null or DBNull, and either one means the code is unused.
            return scalar != null && !Convert.IsDBNull(scalar);
        }

        private static int ResolveItemUnitId(DatabaseAccess db, string key)
        {
            // Reuses the recipe importer's key resolution, so bundles accept the same kinds of
            // item keys.
            return RecipeImportService.ResolveExistingUnitByKey(db, key);
        }

        /// <summary>
        /// Returns the first non-blank trimmed value among the header names, tried in the order
        /// given. If the first column exists but is empty, the next alias is used; absent columns
        /// are skipped, and no match gives an empty string.
        /// </summary>
        private static string Cell(DataRow row, params string[] headers)
        {
            if (row == null || row.Table == null || headers == null)
                return string.Empty;
            var cols = row.Table.Columns;
            foreach (string h in headers)
            {
                if (string.IsNullOrWhiteSpace(h) || !cols.Contains(h))
                    continue;
                object o = row[h];
                if (o == null || o == DBNull.Value)
                    continue;
                string s = (Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                if (s.Length > 0)
                    return s;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries invariant parsing first, so "1,250.5" gives 1250.5, then the user-format parser.
        /// Blank or unparseable text gives 0, which callers treat as a missing value.
        /// </summary>
        private static decimal ParseDecimal(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return 0m;

            decimal value;
            if (decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out value))
                return value;

            if (AppForms.WpfNative.FormKit.TryParseUserDecimal(s, out value))
                return value;

            return 0m;
        }
    }
}
