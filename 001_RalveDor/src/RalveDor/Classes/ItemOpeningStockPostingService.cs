/*
 * Rebuilds the journal entries that record opening stock, either for a whole item (type 75) or for
 * one opening batch (type 76), inside the caller's MySQL transaction. Item saves call the Note
 * methods to collect the batch refs touched for the current transaction in per-thread state.
 * SyncOpeningEntryForItem then reposts the item entry and drains those refs, rebuilding each batch
 * entry under a named server lock. Every rebuild reads the rows, deletes the old entry, groups
 * costs by inventory account, posts one balanced entry and tags its Reg_head row with a source
 * document type and id. SplitOpeningBatchesForFiscalYear folds a year's batches back into the item
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.Invoice;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// إثبات القيد الافتتاحي للأصناف ودفعات الافتتاح داخل ترانزكشن الحفظ.
    /// </summary>
    public static class ItemOpeningStockPostingService
    {
        /// <summary>نوع الحركة والقيد: رصيد افتتاحي للصنف.</summary>
        public const int OpeningStockRegHeadType = 75;

        /// <summary>نوع قيد دفعة الافتتاح (كل دُفعة لها قيد مستقل).</summary>
        public const int OpeningBatchRegHeadType = 76;

        /// <summary>
        /// Transaction that owns the refs in _batchScopeRefs; because it is ThreadStatic, each
        /// thread keeps its own pair.
        /// </summary>
        [ThreadStatic]
        private static MySqlTransaction _batchScopeTx;
        /// <summary>
        /// Batch refs waiting to be rebuilt for _batchScopeTx, without duplicates; emptied by
        /// TakeScopedBatches.
        /// </summary>
        [ThreadStatic]
        private static HashSet<long> _batchScopeRefs;

        /// <summary>
        /// Written to Reg_head.source_doc_type for item entries by RequireOpeningEntryTouched, then
        /// matched by GetItemOpeningEntryRefs to find the item's earlier entries.
        /// </summary>
        public const string ItemOpeningSourceDocType = "MELROLIA_ITEM_OPENING";
        /// <summary>
        /// Source document type stamped on batch (type 76) entries, with the batch ref as
        /// source_doc_id.
        /// </summary>
        public const string OpeningBatchSourceDocType = "MELROLIA_OPENING_BATCH";

        /// <summary>
        /// Gate for all batch work: batch tables are only touched when the transaction still has a
        /// live connection object.
        /// </summary>
        public static bool SupportsOpeningBatches(MySqlTransaction transaction)
        {
            return transaction != null && transaction.Connection != null;
        }

        /// <summary>
        /// تسجّل مراجع دفعات الافتتاح المتأثرة لصنف/مخزن ليُعاد بناء قيدها لاحقاً في نفس الترانزكشن.
        /// </summary>
        public static void NoteAffectedOpeningBatches(MySqlTransaction transaction, int itemUnitId, int storeId)
        {
            // Invalid ids or a missing transaction make this a no-op, not an error.
            if (transaction == null || itemUnitId <= 0 || storeId <= 0)
                return;
            if (!SupportsOpeningBatches(transaction))
                return;

            // Collects every live batch ref holding stock for this exact unit and store pair; refs
            // of zero or below are excluded in SQL.
            var refs = new List<long>();
            using (var cmd = new MySqlCommand(@"
SELECT DISTINCT ref_no
FROM item_opening_batches
WHERE is_deleted = 0 AND ref_no > 0 AND item_unit_id = @IU AND store_id = @ST;", transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@IU", MySqlDbType.Int32) { Value = itemUnitId });
                cmd.Parameters.Add(new MySqlParameter("@ST", MySqlDbType.Int32) { Value = storeId });
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!rdr.IsDBNull(0))
                            refs.Add(rdr.GetInt64(0));
                    }
                }
            }
            // Returning before the scope check means a call that finds nothing never resets refs
            // already noted for another transaction.
            if (refs.Count == 0)
                return;

            // A different transaction on this thread starts a fresh set, so refs noted under an
            // earlier transaction are dropped rather than carried over.
            if (!ReferenceEquals(_batchScopeTx, transaction))
            {
                _batchScopeTx = transaction;
                _batchScopeRefs = new HashSet<long>();
            }
            foreach (var r in refs)
                _batchScopeRefs.Add(r);
        }

        /// <summary>
        /// Same as NoteAffectedOpeningBatches but covers every unit of the item by joining batch
        /// rows to items_prices on unit id, whatever the store.
        /// </summary>
        public static void NoteAffectedOpeningBatchesForItem(MySqlTransaction transaction, int itemId)
        {
            if (transaction == null || itemId <= 0)
                return;
            if (!SupportsOpeningBatches(transaction))
                return;

            var refs = new List<long>();
            using (var cmd = new MySqlCommand(@"
SELECT DISTINCT iob.ref_no
FROM item_opening_batches iob
INNER JOIN items_prices p ON p.ID = iob.item_unit_id AND p.item_id = @IT
WHERE iob.is_deleted = 0 AND iob.ref_no > 0;", transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@IT", MySqlDbType.Int32) { Value = itemId });
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!rdr.IsDBNull(0))
                            refs.Add(rdr.GetInt64(0));
                    }
                }
            }
            if (refs.Count == 0)
                return;

            // Same scope switch as the per-store variant: refs join the current set only while the
            // transaction is unchanged.
            if (!ReferenceEquals(_batchScopeTx, transaction))
            {
                _batchScopeTx = transaction;
                _batchScopeRefs = new HashSet<long>();
            }
            foreach (var r in refs)
                _batchScopeRefs.Add(r);
        }

        /// <summary>
        /// Hands out a copy of the pending refs and clears the set, so a second call in the same
        /// transaction returns an empty list; refs noted under another transaction are never
        /// returned.
        /// </summary>
        private static List<long> TakeScopedBatches(MySqlTransaction transaction)
        {
            if (!ReferenceEquals(_batchScopeTx, transaction) || _batchScopeRefs == null || _batchScopeRefs.Count == 0)
                return new List<long>();
            var list = new List<long>(_batchScopeRefs);
            _batchScopeRefs.Clear();
            return list;
        }

        /// <summary>
        /// أعد ثبت قيد الافتتاح للصنف داخل الاتصال الحالي.
        /// - الرصيد الافتتاحي في ItemUnitStores يُثبت بقيد RefType=75.
        /// - دفعات الافتتاح المتأثرة يُعاد بناء قيودها RefType=76.
        /// </summary>
        public static void SyncOpeningEntryForItem(
            MySqlTransaction transaction,
            int itemId,
            string itemName = null,
            DateTime? dateFallback = null)
        {
            // A non-positive id returns before the transaction check, so it never throws.
            if (itemId <= 0)
                return;

            if (transaction == null)
                throw new InvalidOperationException("لا يمكن تحديث الرصيد الافتتاحي خارج حدود الترحيل الشامل.");

            // A supplied date always wins over the existing entry date here, since
            // preferDateFallback is true whenever dateFallback has a value.
            SyncFixedItemOpeningScope(transaction, itemId, itemName, dateFallback, dateFallback.HasValue);
            // Batch entries are rebuilt after the item entry, each under its own lock; the item
            // entry itself never includes stock covered by live batches.
            foreach (long batchRef in TakeScopedBatches(transaction))
                SyncOpeningEntryForBatch(transaction, batchRef);
        }

        private static void SyncFixedItemOpeningScope(
            MySqlTransaction transaction,
            int itemId,
            string itemName,
            DateTime? dateFallback = null,
            bool preferDateFallback = false)
        {
            // Throws rather than skipping, so the item save cannot finish with stock but no
            // matching entry.
            if (transaction == null || transaction.Connection == null)
                throw new InvalidOperationException("اتصال قاعدة البيانات غير متاح لتحديث الرصيد الافتتاحي." +
                    Environment.NewLine + "الصنف: " + (itemName ?? "#" + itemId) +
                    Environment.NewLine + "السبب: لا توجد معاملة قيد ترحيل مفتوحة أثناء مزامنة القيد الافتتاحي." +
                    Environment.NewLine + "الإجراء: تم إيقاف التحديث حتى لا يحفظ الصنف بدون تحديث القيد وأرصدة المخزون.");

            // One row per unit and store with positive net quantity, leaving out pairs owned by
            // live opening batches.
            List<ItemStockRow> unitRows = LoadOpeningItemUnitRows(transaction, itemId);

            foreach (var u in unitRows)
            {
                // Validation runs before any entry is deleted, so a missing cost leaves the
                // previous entry in place.
                if (u.Quantity > 0m && u.TotalCostBC <= 0m)
                    throw new InvalidOperationException("تكلفة الافتتاح = صفر." +
                        Environment.NewLine + "الصنف: " + (itemName ?? "#" + itemId) +
                        Environment.NewLine + "الكمية: " + u.Quantity.ToString("N4") +
                        Environment.NewLine + "السبب: التكلفة الإجمالية للرصيد الافتتاحي لم تُحسب." +
                        Environment.NewLine + "الإجراء: أدخل سعر التكلفة في حقل سعر الشراء ثم أعد حفظ الصنف.");
            }

            var regs = new Regs();
            // Old entries are found by their source tag; the earliest date is read before deleting
            // them so the rebuilt entry can keep that date.
            List<long> openingParents = GetItemOpeningEntryRefs(transaction, itemId);
            var parentDate = EarliestOpeningRegDate(transaction, openingParents, OpeningStockRegHeadType);
            // Every earlier type-75 entry for this item is removed, even if there are several.
            foreach (long oldRef in openingParents)
                regs.DeleteEntryByRefAndType(oldRef, OpeningStockRegHeadType, transaction);

            // With no stock left the item ends with no opening entry at all.
            if (unitRows.Count == 0)
                return;

            var behaviorResolver = new InvoiceItemBehaviorResolverService();
            var postingAccounts = new PostingAccountSettingsService();
            int defaultInventoryAccId = postingAccounts.ResolveRequiredAccount(
                PostingAccountSettingsService.ItemDefaultInventory,
                PostingAccountSettingsService.ItemDefaultInventoryLabel);
            var debitByAccount = new Dictionary<int, decimal>();
            decimal totalCost = 0m;
            foreach (var u in unitRows)
            {
                // Rows without a positive cost add nothing to either side.
                if (u.TotalCostBC <= 0m)
                    continue;

                // Account choice: raw-material units use their own behavior account if set, else
                // the raw-material setting; manufactured units use the manufactured setting; all
                // others use the default inventory account.
                int inventoryAccId = defaultInventoryAccId;
                if (behaviorResolver.IsRawMaterialUnit(u.ItemUnitID))
                {
                    var rawBehavior = behaviorResolver.Resolve(u.ItemUnitID);
                    inventoryAccId = rawBehavior != null && rawBehavior.RawMaterialInventoryAccID > 0
                        ? rawBehavior.RawMaterialInventoryAccID
                        : postingAccounts.ResolveRequiredAccount(
                            PostingAccountSettingsService.ItemRawMaterialInventory,
                            PostingAccountSettingsService.ItemRawMaterialInventoryLabel);
                }
                else if (InvoiceAdvancedExecutionService.IsManufacturedItemUnit(u.ItemUnitID))
                {
                    inventoryAccId = postingAccounts.ResolveRequiredAccount(
                        PostingAccountSettingsService.ItemManufacturedInventory,
                        PostingAccountSettingsService.ItemManufacturedInventoryLabel);
                }

                // Debits are summed per account: units costing 300 and 200 on the default account
                // and 100 on a raw-material account give two debit lines, 500 and 100, and
                // totalCost 600.
                if (!debitByAccount.ContainsKey(inventoryAccId))
                    debitByAccount[inventoryAccId] = 0m;
                debitByAccount[inventoryAccId] += u.TotalCostBC;
                totalCost += u.TotalCostBC;
            }

            // All costs may have been skipped, in which case nothing is posted, but the old
            // entries are already gone.
            if (totalCost <= 0m)
                return;

            int openingBalanceAccId = postingAccounts.ResolveRequiredAccount(
                PostingAccountSettingsService.ItemOpeningBalance,
                PostingAccountSettingsService.ItemOpeningBalanceLabel);

            // Date order: an explicit date when preferred, else the earliest old entry date, else
            // the fallback; for example with no date given and an old entry present, the old date
            // is kept.
            DateTime? chosenDate = preferDateFallback && dateFallback.HasValue
                ? dateFallback
                : parentDate ?? dateFallback;
            // With no date from any source, the entry goes to the last day of the fiscal year
            // covering today.
            var entryDate = chosenDate ?? ResolveNewOpeningDate(transaction);
            // Makes sure a fiscal year is open for the entry date and gets its id for posting.
            int fyId = new FiscalYear().EnsureOpenYearForDate(entryDate);
            // Moves the item's stored opening dates to the chosen entry date.
            RelocateOpeningEntryForFiscalYear(transaction, itemId, entryDate);

            string displayName = string.IsNullOrWhiteSpace(itemName) ? "#" + itemId : itemName.Trim();
            string entryNote = "ترحيل رصيد افتتاحي للصنف " + displayName;
            var lines = new List<Regs.RegPostingLine>();
            // Debit lines are numbered from 1 in dictionary order; the credit line takes the next
            // number.
            int lineNo = 1;
            foreach (var kv in debitByAccount)
            {
                lines.Add(new Regs.RegPostingLine
                {
                    AccID = kv.Key,
                    Debit = kv.Value,
                    Credit = 0m,
                    Notes = entryNote,
                    LineNo = lineNo++
                });
            }

            // A single credit to the opening balance account equal to the sum of all debits keeps
            // the entry balanced.
            lines.Add(new Regs.RegPostingLine
            {
                AccID = openingBalanceAccId,
                Debit = 0m,
                Credit = totalCost,
                Notes = entryNote,
                LineNo = lineNo
            });

            // The same cost center, or none, goes on every line and on the header.
            int? costCenterId = ResolveItemOpeningCostCenter(postingAccounts);
            foreach (var line in lines)
                line.CostCenterID = costCenterId;

            // The item id becomes the entry ref when no live type-75 header uses it; otherwise a
            // new ref code is drawn.
            long entryRef = IsOpeningRefNoFree(transaction, itemId)
                ? itemId
                : ClsMain.Instance.GetRefCode();
            // Posts the header and lines inside the transaction; the returned header id is checked
            // and tagged next.
            int regId = regs.PostFromLines(
                entryRef,
                OpeningStockRegHeadType,
                entryNote,
                "",
                global::App.AppSettings2.Default.CurrentUserID,
                fyId,
                costCenterId,
                entryDate,
                lines,
                false,
                transaction);

            // Tags the header with the item source type and id so GetItemOpeningEntryRefs can find
            // it on the next save.
            RequireOpeningEntryTouched(transaction, regId, ItemOpeningSourceDocType, itemId,
                "الصنف " + displayName);
        }

        /// <summary>
        /// Reads the item's opening stock per unit and store from ItemUnitStores, limited to stores
        /// whose type is 0 or null.
        /// </summary>
        private static List<ItemStockRow> LoadOpeningItemUnitRows(MySqlTransaction transaction, int itemId)
        {
            // When batches are supported, unit/store pairs with live batch rows are left out, as
            // their stock is posted by batch entries.
            string batchExclusion = SupportsOpeningBatches(transaction)
                ? "  AND NOT EXISTS (SELECT 1 FROM item_opening_batches iob WHERE iob.is_deleted = 0 AND iob.ref_no > 0 AND iob.item_unit_id = uos.ItemUnitID AND iob.store_id = uos.store_id)" + Environment.NewLine
                : string.Empty;
            // Quantity is the net sum, but cost counts only positive rows: rows of 10 at cost 5
            // and -3 give quantity 7 and cost 50; HAVING drops pairs whose net quantity is not
            // positive.
            string sql = @"
SELECT
    iu.ID AS ItemUnitID,
    uos.store_id AS StoreID,
    COALESCE(SUM(uos.Quantity), 0) AS Quantity,
    COALESCE(SUM(CASE WHEN uos.Quantity > 0 THEN uos.Quantity * COALESCE(uos.Cost, 0) ELSE 0 END), 0) AS TotalCostBC
FROM ItemUnitStores uos
INNER JOIN items_prices iu ON iu.ID = uos.ItemUnitID
INNER JOIN StoreInf si ON si.ID = uos.store_id AND COALESCE(si.StoreType, 0) = 0
WHERE iu.item_id = @ItemID
" + batchExclusion + @"GROUP BY iu.ID, uos.store_id
HAVING SUM(uos.Quantity) > 0;";

            var rows = new List<ItemStockRow>();
            var dt = new DataTable();
            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = itemId });
                using (var da = new MySqlDataAdapter(cmd))
                    da.Fill(dt);
            }
            // Columns are converted by alias, so renaming a SELECT alias breaks the mapping.
            foreach (DataRow row in dt.Rows)
            {
                rows.Add(new ItemStockRow
                {
                    ItemUnitID = Convert.ToInt32(row["ItemUnitID"]),
                    StoreID = Convert.ToInt32(row["StoreID"]),
                    Quantity = Convert.ToDecimal(row["Quantity"]),
                    TotalCostBC = Convert.ToDecimal(row["TotalCostBC"])
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns the cost center set for item opening balances, or null when unset or not
        /// positive; a null service also yields null.
        /// </summary>
        private static int? ResolveItemOpeningCostCenter(PostingAccountSettingsService postingAccounts)
        {
            var setting = postingAccounts?.ResolveCostCenter(
                PostingAccountSettingsService.ItemOpeningBalance,
                null);
            return setting.HasValue && setting.Value > 0 ? setting : (int?)null;
        }

        /// <summary>يقرأ تاريخ قيد الافتتاح الحالي للصنف.</summary>
        public static DateTime? ReadItemOpeningEntryDate(MySqlTransaction transaction, int itemId)
        {
            // Returns the earliest date among the item's live tagged type-75 entries, or null when
            // there are none.
            if (transaction == null || itemId <= 0)
                return null;
            var refs = GetItemOpeningEntryRefs(transaction, itemId);
            return EarliestOpeningRegDate(transaction, refs, OpeningStockRegHeadType);
        }

        /// <summary>
        /// Checks the posted header id and stamps it with its source type (the documentNo argument)
        /// and linked id; failing either step throws inside the transaction.
        /// </summary>
        private static void RequireOpeningEntryTouched(
            MySqlTransaction transaction,
            int regId,
            string documentNo,
            long linkId,
            string itemName)
        {
            if (regId <= 0)
                throw new InvalidOperationException("فشل تسجيل قيد الرصيد الافتتاحي لـ " + itemName +
                    " — السبب: الدالة لم ترجع رقم قيد صالح بعد Regs.PostFromLines." +
                    Environment.NewLine + "الإجراء: لم يتم حفظ الصنف حتى لا يبقى رصيد وارد بدون قيد إثبات.");

            int affected;
            using (var cmd = new MySqlCommand(@"
UPDATE Reg_head
SET source_doc_type = @DocType,
    source_doc_id = @LinkID
WHERE ID = @RegRef;", transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@DocType", MySqlDbType.VarChar).Value = documentNo;
                cmd.Parameters.Add("@LinkID", MySqlDbType.Int64).Value = linkId;
                cmd.Parameters.Add("@RegRef", MySqlDbType.Int32).Value = regId;
                affected = cmd.ExecuteNonQuery();
            }
            // Zero updated rows means no header with that id was found in this transaction.
            if (affected == 0)
                throw new InvalidOperationException("فشل تسجيل قيد الرصيد الافتتاحي لـ " + itemName + "." +
                    Environment.NewLine + "السبب: قيد الإثبات لم يُربط بمستنده داخل معاملة حدود الترحيل." +
                    Environment.NewLine + "الإجراء: تم رفض الحفظ حتى لا يبقى رصيد وارد بدون قيد إثبات.");
        }

        // ============================================================
        // دُفعات الافتتاح الموسّعة (item_opening_batches)
        // كل دُفعة = قيد مستقل RefType=76.
        // ============================================================

        /// <summary>ينشئ ref موحد للدفعات في نفس ترانزكشن حفظ الصنف/الافتتاح.</summary>
        public static long BeginOpeningBatch(MySqlTransaction transaction, string sourceLabel)
        {
            // Returns 0 when batches are unsupported, which FinalizeOpeningBatch and
            // SyncOpeningEntryForBatch both treat as a no-op.
            if (transaction == null || !SupportsOpeningBatches(transaction))
                return 0L;

            // A new ref code identifies the batch; its import row records server time in
            // posted_at, which later serves as a fallback batch date.
            long batchRef = ClsMain.Instance.GetRefCode();
            using (var cmd = new MySqlCommand(@"
INSERT INTO opening_batch_imports (batch_ref, posted_at, posted_by, source_label, rows_count)
VALUES (@Ref, NOW(), @UID, @Src, 0);", transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                cmd.Parameters.Add("@UID", MySqlDbType.Int32).Value = global::App.AppSettings2.Default.CurrentUserID;
                cmd.Parameters.Add("@Src", MySqlDbType.VarChar).Value =
                    string.IsNullOrWhiteSpace(sourceLabel) ? "Item save / opening wizard" : sourceLabel.Trim();
                cmd.ExecuteNonQuery();
            }
            return batchRef;
        }

        /// <summary>
        /// Closes the batch import row: stores the row count, or deletes the row when no rows were
        /// written.
        /// </summary>
        public static void FinalizeOpeningBatch(MySqlTransaction transaction, long batchRef, int rowsCount)
        {
            if (transaction == null || batchRef <= 0L || !SupportsOpeningBatches(transaction))
                return;

            using (var cmd = new MySqlCommand(rowsCount > 0
                ? @"UPDATE opening_batch_imports SET rows_count = @Rows WHERE batch_ref = @Ref;"
                : @"DELETE FROM opening_batch_imports WHERE batch_ref = @Ref;", transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                // @Rows is added only for the UPDATE form, since the DELETE form has no such
                // parameter.
                if (rowsCount > 0)
                    cmd.Parameters.Add("@Rows", MySqlDbType.Int32).Value = rowsCount;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// أعد بناء قيد RefType=76 لدُفعة افتتاح واحدة (ref_no = batchRef).
        /// </summary>
        public static void SyncOpeningEntryForBatch(MySqlTransaction transaction, long batchRef)
        {
            // A non-positive ref returns before the transaction check, like the item variant.
            if (batchRef <= 0)
                return;

            if (transaction == null)
                throw new InvalidOperationException("لا يمكن ترحيل الدفعة الافتتاحية خارج ترانزكشن الحفظ الموحد.");
            if (!SupportsOpeningBatches(transaction))
                return;

            // The named lock serialises rebuilds of the same batch across sessions; the finally
            // block releases it even when posting throws.
            bool ownsMarker = AcquireOpeningBatchMarker(transaction, batchRef);
            try
            {
                SyncOpeningEntryForBatchCore(transaction, batchRef);
            }
            finally
            {
                if (ownsMarker)
                    ReleaseOpeningBatchMarker(transaction, batchRef);
            }
        }

        /// <summary>
        /// Lock name per batch ref, formatted with the invariant culture so every session builds
        /// the same string.
        /// </summary>
        private static string OpeningBatchMarkerResource(long batchRef)
        {
            return "MELROLIA_OPENING_BATCH:" + batchRef.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// MySQL GET_LOCK waits up to 30 seconds and returns 1 on success, 0 on timeout and NULL on
        /// error; anything but 1 throws, so a normal return is always true.
        /// </summary>
        private static bool AcquireOpeningBatchMarker(MySqlTransaction transaction, long batchRef)
        {
            using (var cmd = new MySqlCommand(
                "SELECT GET_LOCK(@Resource, 30);",
                transaction.Connection,
                transaction))
            {
                cmd.Parameters.Add("@Resource", MySqlDbType.VarChar).Value =
                    OpeningBatchMarkerResource(batchRef);
                object result = cmd.ExecuteScalar();
                if (result == null || result == DBNull.Value || Convert.ToInt32(result) != 1)
                    throw new InvalidOperationException(
                        "قفل ترحيل دفعة الافتتاح غير متاح؛ نفذ الحفظ مرة أخرى. تم إيقاف الحفظ حتى نمنع قيدين لنفس الدفعة.");
                return true;
            }
        }

        /// <summary>
        /// Release errors are swallowed so a failure in the finally block cannot hide the exception
        /// that caused the unwind.
        /// </summary>
        private static void ReleaseOpeningBatchMarker(MySqlTransaction transaction, long batchRef)
        {
            try
            {
                using (var cmd = new MySqlCommand(
                    "SELECT RELEASE_LOCK(@Resource);",
                    transaction.Connection,
                    transaction))
                {
                    cmd.Parameters.Add("@Resource", MySqlDbType.VarChar).Value =
                        OpeningBatchMarkerResource(batchRef);
                    cmd.ExecuteScalar();
                }
            }
            catch (MySqlException)
            {
                // The connection/transaction is already failing after rollback/cancel;
                // the original write exception remains the useful diagnostic.
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Rebuilds one batch entry: read rows, keep the date, delete, regroup costs by account,
        /// post and tag.
        /// </summary>
        private static void SyncOpeningEntryForBatchCore(MySqlTransaction transaction, long batchRef)
        {
            var batchRows = LoadOpeningBatchRows(transaction, batchRef);

            foreach (var r in batchRows)
            {
                // Rows already require qty and price above zero, so this check guards the case
                // where their product is still not positive.
                if (r.Quantity > 0m && r.TotalCostBC <= 0m)
                    throw new InvalidOperationException("تكلفة صف في الدفعة الافتتاحية = صفر" +
                        Environment.NewLine + "الكمية: " + r.Quantity.ToString("N4") +
                        Environment.NewLine + "الإجراء: حدّد السعر/التكلفة وأعد حفظ الدفعة.");
            }

            var regs = new Regs();
            // Date order: the existing type-76 entry date, else the fiscal year end covering the
            // import's posted_at, else that of today; read before the delete below.
            DateTime entryDate = ReadOpeningRegDate(transaction, batchRef, OpeningBatchRegHeadType)
                ?? ResolveOpeningDateForYear(transaction, ReadOpeningBatchImportDate(transaction, batchRef) ?? DateTime.Today);
            // The old batch entry is deleted before the empty check, so a batch with no valid rows
            // loses its entry.
            regs.DeleteEntryByRefAndType(batchRef, OpeningBatchRegHeadType, transaction);

            if (batchRows.Count == 0)
                return;

            var behaviorResolver = new InvoiceItemBehaviorResolverService();
            var postingAccounts = new PostingAccountSettingsService();
            int defaultInventoryAccId = postingAccounts.ResolveRequiredAccount(
                PostingAccountSettingsService.ItemDefaultInventory,
                PostingAccountSettingsService.ItemDefaultInventoryLabel);
            var debitByAccount = new Dictionary<int, decimal>();
            decimal totalCost = 0m;
            foreach (var r in batchRows)
            {
                if (r.TotalCostBC <= 0m)
                    continue;

                int inventoryAccId = defaultInventoryAccId;
                if (behaviorResolver.IsRawMaterialUnit(r.ItemUnitID))
                {
                    var rawBehavior = behaviorResolver.Resolve(r.ItemUnitID);
                    inventoryAccId = rawBehavior != null && rawBehavior.RawMaterialInventoryAccID > 0
                        ? rawBehavior.RawMaterialInventoryAccID
                        : postingAccounts.ResolveRequiredAccount(
                            PostingAccountSettingsService.ItemRawMaterialInventory,
                            PostingAccountSettingsService.ItemRawMaterialInventoryLabel);
                }
                else if (InvoiceAdvancedExecutionService.IsManufacturedItemUnit(r.ItemUnitID))
                {
                    inventoryAccId = postingAccounts.ResolveRequiredAccount(
                        PostingAccountSettingsService.ItemManufacturedInventory,
                        PostingAccountSettingsService.ItemManufacturedInventoryLabel);
                }

                if (!debitByAccount.ContainsKey(inventoryAccId))
                    debitByAccount[inventoryAccId] = 0m;
                debitByAccount[inventoryAccId] += r.TotalCostBC;
                totalCost += r.TotalCostBC;
            }

            if (totalCost <= 0m)
                return;

            int openingBalanceAccId = postingAccounts.ResolveRequiredAccount(
                PostingAccountSettingsService.ItemOpeningBalance,
                PostingAccountSettingsService.ItemOpeningBalanceLabel);

            int fyId = new FiscalYear().EnsureOpenYearForDate(entryDate);
            // Moves the batch's stored stock and unit opening dates to the entry date.
            RelocateOpeningBatchRegistersForFiscalYear(transaction, batchRef, entryDate);
            // Department comes from the first live batch row and defaults to 0.
            int department = ReadOpeningBatchDepartment(transaction, batchRef);
            string entryNote = "رصيد افتتاحي مفصّل — قسم: " + department.ToString("0");

            var lines = new List<Regs.RegPostingLine>();
            int lineNo = 1;
            foreach (var kv in debitByAccount)
            {
                lines.Add(new Regs.RegPostingLine
                {
                    AccID = kv.Key,
                    Debit = kv.Value,
                    Credit = 0m,
                    Notes = entryNote,
                    LineNo = lineNo++
                });
            }

            lines.Add(new Regs.RegPostingLine
            {
                AccID = openingBalanceAccId,
                Debit = 0m,
                Credit = totalCost,
                Notes = entryNote,
                LineNo = lineNo
            });

            int? costCenterId = ResolveItemOpeningCostCenter(postingAccounts);
            foreach (var line in lines)
                line.CostCenterID = costCenterId;

            // The batch ref itself is the entry's ref_no, unlike item entries, which may use a new
            // ref code.
            int regId = regs.PostFromLines(
                batchRef,
                OpeningBatchRegHeadType,
                entryNote,
                "",
                global::App.AppSettings2.Default.CurrentUserID,
                fyId,
                costCenterId,
                entryDate,
                lines,
                false,
                transaction);

            RequireOpeningEntryTouched(transaction, regId, OpeningBatchSourceDocType, batchRef,
                "دفعة افتتاحية");
        }

        /// <summary>
        /// يعيد ترحيل أصناف كل دفعة افتتاح في السنة المالية بقيد افتتاح الصنف بتاريخ الدفعة، ويحذف قيد الدفعة.
        /// يعيد عدد الدفعات المعالجة.
        /// </summary>
        public static int SplitOpeningBatchesForFiscalYear(MySqlTransaction transaction, int fiscalYearId)
        {
            if (transaction == null || fiscalYearId <= 0)
                return 0;
            if (!SupportsOpeningBatches(transaction))
                return 0;

            // Batch refs are taken from live type-76 headers of the given fiscal year, not from
            // the batch table.
            var refs = new List<long>();
            using (var cmd = new MySqlCommand(@"
SELECT DISTINCT ref_no
FROM Reg_head
WHERE type = @Type
  AND is_deleted = 0
  AND ref_no > 0
  AND FiscalYearID = @ID;", transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@Type", MySqlDbType.Int32).Value = OpeningBatchRegHeadType;
                cmd.Parameters.Add("@ID", MySqlDbType.Int32).Value = fiscalYearId;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!rdr.IsDBNull(0))
                            refs.Add(rdr.GetInt64(0));
                    }
                }
            }
            if (refs.Count == 0)
                return 0;

            var regs = new Regs();
            int rebuilt = 0;
            foreach (long batchRef in refs)
            {
                // Each batch is processed under its own named lock, released in finally.
                bool ownsMarker = AcquireOpeningBatchMarker(transaction, batchRef);
                try
                {
                    // The anchor date may be null; the item sync then keeps its own earlier date
                    // or picks a new one.
                    var anchorDate = ReadOpeningRegDate(transaction, batchRef, OpeningBatchRegHeadType)
                        ?? ReadOpeningBatchImportDate(transaction, batchRef);
                    var itemIds = new List<int>();
                    using (var itemCmd = new MySqlCommand(
                        "SELECT DISTINCT item_id FROM item_opening_batches WHERE is_deleted = 0 AND ref_no = @Ref AND item_id > 0;",
                        transaction.Connection,
                        transaction))
                    {
                        itemCmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                        using (var rdr = itemCmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                if (!rdr.IsDBNull(0))
                                    itemIds.Add(rdr.GetInt32(0));
                            }
                        }
                    }

                    // Clearing last_opening_ref_id and soft-deleting the batch rows must come
                    // first, so LoadOpeningItemUnitRows no longer excludes that stock and it moves
                    // into the item entries.
                    using (var reset = new MySqlCommand(
                        "UPDATE items_prices SET last_opening_ref_id = 0 WHERE last_opening_ref_id = @Ref;" +
                        " UPDATE item_opening_batches SET is_deleted = 1 WHERE ref_no = @Ref AND is_deleted = 0;",
                        transaction.Connection,
                        transaction))
                    {
                        reset.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                        reset.ExecuteNonQuery();
                    }

                    // preferDateFallback is false, so an item's existing entry date wins over the
                    // batch date.
                    foreach (int itemId in itemIds)
                        SyncFixedItemOpeningScope(transaction, itemId, null, anchorDate, false);

                    // Removes the batch entry, then its Reg_balance rows for type 76.
                    regs.DeleteEntryByRefAndType(batchRef, OpeningBatchRegHeadType, transaction);
                    using (var bal = new MySqlCommand(
                        "DELETE FROM Reg_balance WHERE ref_no = @Ref AND type = 76;",
                        transaction.Connection,
                        transaction))
                    {
                        bal.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                        bal.ExecuteNonQuery();
                    }
                    // Counted even when the batch had no items to repost.
                    rebuilt++;
                }
                finally
                {
                    if (ownsMarker)
                        ReleaseOpeningBatchMarker(transaction, batchRef);
                }
            }

            return rebuilt;
        }

        /// <summary>
        /// Loads live rows of one batch with positive qty and price; cost is qty times price, so 4
        /// at 2.5 gives 10.
        /// </summary>
        private static List<ItemStockRow> LoadOpeningBatchRows(MySqlTransaction transaction, long batchRef)
        {
            var rows = new List<ItemStockRow>();
            var dt = new DataTable();
            using (var cmd = new MySqlCommand(@"
SELECT
    iob.item_unit_id AS ItemUnitID,
    iob.store_id AS StoreID,
    COALESCE(iob.qty, 0) AS Quantity,
    COALESCE(iob.qty, 0) * COALESCE(iob.price, 0) AS TotalCostBC
FROM item_opening_batches iob
WHERE iob.is_deleted = 0 AND iob.ref_no = @Ref AND iob.qty > 0 AND iob.price > 0;", transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                using (var da = new MySqlDataAdapter(cmd))
                    da.Fill(dt);
            }
            foreach (DataRow row in dt.Rows)
            {
                rows.Add(new ItemStockRow
                {
                    ItemUnitID = Convert.ToInt32(row["ItemUnitID"]),
                    StoreID = Convert.ToInt32(row["StoreID"]),
                    Quantity = Convert.ToDecimal(row["Quantity"]),
                    TotalCostBC = Convert.ToDecimal(row["TotalCostBC"])
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns 0 when no live row exists, the value is null or the query fails.
        /// </summary>
        private static int ReadOpeningBatchDepartment(MySqlTransaction transaction, long batchRef)
        {
            try
            {
                using (var cmd = new MySqlCommand(
                    "SELECT COALESCE(department_id, 0) FROM item_opening_batches WHERE is_deleted = 0 AND ref_no = @Ref LIMIT 1;",
                    transaction.Connection,
                    transaction))
                {
                    cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                    object v = cmd.ExecuteScalar();
                    return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                }
            }
            catch (MySqlException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the posted_at of the batch import row, or null when no row exists.
        /// </summary>
        private static DateTime? ReadOpeningBatchImportDate(MySqlTransaction transaction, long batchRef)
        {
            const string sql = @"
SELECT posted_at FROM opening_batch_imports WHERE batch_ref = @Ref LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
            }
        }

        /// <summary>
        /// يحدد تاريخ الافتتاح الافتراضي من السنة المالية المفتوحة لتاريخ اليوم.
        /// </summary>
        public static DateTime ResolveNewOpeningDate(MySqlTransaction transaction)
        {
            return ResolveOpeningDateForYear(transaction, DateTime.Today);
        }

        /// <summary>
        /// Opens or finds the fiscal year covering the preferred date and returns its ToDate; if
        /// that is missing, returns the preferred date itself.
        /// </summary>
        private static DateTime ResolveOpeningDateForYear(MySqlTransaction transaction, DateTime preferred)
        {
            var fy = new FiscalYear();
            int fyId = fy.EnsureOpenYearForDate(preferred.Date);
            object yearEnd;
            // Inside a transaction the lookup runs on its connection; otherwise it goes through
            // the fiscal year's own database helper.
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand("SELECT ToDate FROM FiscalYear WHERE ID=@ID;", transaction.Connection, transaction))
                {
                    cmd.Parameters.Add("@ID", MySqlDbType.Int32).Value = fyId;
                    yearEnd = cmd.ExecuteScalar();
                }
            }
            else
            {
                yearEnd = fy.xClsDb.ExecuteScalar("SELECT ToDate FROM FiscalYear WHERE ID=@ID;",
                    new MySqlParameter("@ID", MySqlDbType.Int32) { Value = fyId });
            }
            if (yearEnd != null && yearEnd != DBNull.Value)
                return Convert.ToDateTime(yearEnd).Date;
            return preferred.Date;
        }

        /// <summary>
        /// Moves the item's stored opening dates to entryDate: the balance row only when the
        /// costing engine is on, and the item's unit rows always.
        /// </summary>
        private static void RelocateOpeningEntryForFiscalYear(MySqlTransaction transaction, int itemId, DateTime entryDate)
        {
            if (transaction == null || itemId <= 0)
                return;

            // Adds a condition that skips rows whose ref_no belongs to a live opening batch,
            // applied to both updates below.
            string batchExclusion = SupportsOpeningBatches(transaction)
                ? " AND ref_no NOT IN (SELECT DISTINCT ref_no FROM item_opening_batches WHERE is_deleted = 0 AND ref_no > 0)"
                : string.Empty;

            if (RalveDor.Models.ItemCostingEngine.IsEnabled())
            {
                using (var cmd = new MySqlCommand(
                    "UPDATE ItemInventoryBalance SET last_date_h = @Date WHERE item_id = @ItemID" + batchExclusion + ";",
                    transaction.Connection,
                    transaction))
                {
                    cmd.Parameters.Add("@ItemID", MySqlDbType.Int32).Value = itemId;
                    cmd.Parameters.Add("@Date", MySqlDbType.DateTime).Value = entryDate;
                    cmd.Parameters.Add("@Doc", MySqlDbType.VarChar).Value = ItemOpeningSourceDocType;
                    cmd.ExecuteNonQuery();
                }
            }

            using (var cmd = new MySqlCommand(
                @"UPDATE items_prices SET
    date_added = @Date,
    last_modified = @Date,
    last_opening_date = @Date
WHERE item_id = @ItemID" + batchExclusion + ";",
                transaction.Connection,
                transaction))
            {
                cmd.Parameters.Add("@ItemID", MySqlDbType.Int32).Value = itemId;
                cmd.Parameters.Add("@Date", MySqlDbType.DateTime).Value = entryDate;
                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Moves dates for one batch: the costing balance rows linked to the batch, the
        /// ItemUnitStores opening rows pointing at it and the last opening date of each unit in the
        /// batch.
        /// </summary>
        private static void RelocateOpeningBatchRegistersForFiscalYear(MySqlTransaction transaction, long batchRef, DateTime entryDate)
        {
            if (transaction == null || batchRef <= 0L || !SupportsOpeningBatches(transaction))
                return;

            if (RalveDor.Models.ItemCostingEngine.IsEnabled())
            {
                using (var cmd = new MySqlCommand(
                    "UPDATE ItemInventoryBalance SET last_date_h = @Date WHERE batch_ref_id = @Ref;",
                    transaction.Connection,
                    transaction))
                {
                    cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                    cmd.Parameters.Add("@Date", MySqlDbType.DateTime).Value = entryDate;
                    cmd.Parameters.Add("@Doc", MySqlDbType.VarChar).Value = ItemOpeningSourceDocType;
                    cmd.ExecuteNonQuery();
                }
            }

            // Two statements run in one command; the ItemUnitStores update touches only rows with
            // zero document ids and deleted = 0 that point at this batch.
            using (var cmd = new MySqlCommand(
                @"UPDATE ItemUnitStores
SET last_added_date = @Date, add_date = @Date
WHERE doc_type_id = 0
  AND doc_id = 0
  AND doc_line_id = 0
  AND deleted = 0
  AND last_opening_ref_id = @Ref;
UPDATE items_prices itm
INNER JOIN item_opening_batches iob ON iob.item_unit_id = itm.ID
SET itm.last_opening_date = @Date
WHERE iob.ref_no = @Ref AND iob.is_deleted = 0;",
                transaction.Connection,
                transaction))
            {
                cmd.Parameters.Add("@Ref", MySqlDbType.Int64).Value = batchRef;
                cmd.Parameters.Add("@Date", MySqlDbType.DateTime).Value = entryDate;
                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>أقدم تاريخ قيد افتتاحي مسجّل لمجموعة مراجع — إن وُجد.</summary>
        private static DateTime? EarliestOpeningRegDate(MySqlTransaction transaction, List<long> refs, int type)
        {
            if (transaction == null || refs == null || refs.Count == 0)
                return null;

            DateTime? best = null;
            foreach (long refNo in refs)
            {
                DateTime? regDate = ReadOpeningRegDate(transaction, refNo, type);
                if (regDate.HasValue && (!best.HasValue || regDate.Value < best.Value))
                    best = regDate;
            }
            return best;
        }

        /// <summary>
        /// True when no live type-75 header uses this ref; false for a missing transaction or a
        /// non-positive ref.
        /// </summary>
        private static bool IsOpeningRefNoFree(MySqlTransaction transaction, long refNo)
        {
            if (transaction == null || refNo <= 0L)
                return false;
            // The literal 75 matches OpeningStockRegHeadType and must change with it.
            const string sql = @"SELECT COUNT(*) FROM Reg_head WHERE ref_no = @RefNo AND type = 75 AND is_deleted = 0;";
            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@RefNo", MySqlDbType.Int64).Value = refNo;
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value || Convert.ToInt32(v) == 0;
            }
        }

        /// <summary>
        /// Finds live type-75 headers tagged with this item's source type and id; untagged entries
        /// are not found and so are not deleted on resave.
        /// </summary>
        private static List<long> GetItemOpeningEntryRefs(MySqlTransaction transaction, int itemId)
        {
            var refs = new List<long>();
            if (transaction == null || itemId <= 0)
                return refs;

            const string sql = @"
SELECT DISTINCT ref_no
FROM Reg_head
WHERE type = @Type
  AND source_doc_type = @DocType
  AND source_doc_id = @ItemID
  AND is_deleted = 0;";
            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@Type", MySqlDbType.Int32).Value = OpeningStockRegHeadType;
                cmd.Parameters.Add("@ItemID", MySqlDbType.Int64).Value = (long)itemId;
                cmd.Parameters.Add("@DocType", MySqlDbType.VarChar).Value = ItemOpeningSourceDocType;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!rdr.IsDBNull(0))
                            refs.Add(rdr.GetInt64(0));
                    }
                }
            }

            return refs;
        }

        /// <summary>تاريخ آخر قيد افتتاحي من جدول Reg_head لمرجع (صنف أو دفعة).</summary>
        private static DateTime? ReadOpeningRegDate(MySqlTransaction transaction, long refNo, int type)
        {
            const string sql = @"
SELECT MAX(dateh)
FROM Reg_head
WHERE type = @Type
  AND ref_no = @RefNo
  AND is_deleted = 0;";
            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.Add("@RefNo", MySqlDbType.Int64).Value = refNo;
                cmd.Parameters.Add("@Type", MySqlDbType.Int32).Value = type;
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(v);
            }
        }

        // ============================================================
        // المكوّنات الداخلية
        // ============================================================

        private sealed class ItemStockRow
        {
            /// <summary>
            /// Unit (items_prices row) that the stock belongs to.
            /// </summary>
            public int ItemUnitID;
            public int StoreID;
            /// <summary>
            /// Net quantity for the unit and store, or the batch row's qty.
            /// </summary>
            public decimal Quantity;
            /// <summary>
            /// Base-currency cost: positive-quantity stock times unit cost for items, qty times
            /// price for batch rows.
            /// </summary>
            public decimal TotalCostBC;
        }
    }
}
