/*
 * Validates and saves a grid of quick-add item rows inside one database transaction. Save reads
 * each live DataRow into a RowInput and loads a catalog snapshot. It evaluates every row against
 * that snapshot: it matches an existing unit by barcode, code or name, applies the create or
 * update rules, and runs any domain stages. It then adds in-batch duplicate errors and classifies
 * each row as Created, Updated, Rejected or Skipped. Created and Updated rows are then written one
 * by one, each under its own savepoint, with opening stock posted into one shared opening batch,
 * followed by one audit entry and cache invalidation. Execute wraps Save and converts its row
 * outcomes into the form's SaveResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Bulk save for quick item add. <see cref="Execute"/> calls <see cref="Save"/> and maps
    /// its outcomes to the form's save result.
    /// </summary>
    public sealed class BulkQuickItemSaveService
    {
        /// <summary>
        /// Screen key passed to PermissionService.For in Save. Its CanAdd right gates the whole
        /// batch. Its edit, price and cost rights are ANDed with the matching SaveContext flags to
        /// build the evaluation options.
        /// </summary>
        public const string PermissionKey = "FrmItemsQuickAdd";

        /// <summary>Marks, on the current thread, a batch save whose rows were already validated by the
        /// screen; scopes nest and <see cref="IsActive"/> is true until all are disposed.</summary>
        public sealed class TriggerValidationBypass : IDisposable
        {
            /// <summary>
            /// Nesting depth is counted per thread, because ThreadStatic gives each thread its own
            /// copy. A scope opened on one thread never makes IsActive true on another.
            /// </summary>
            [ThreadStatic] private static int _depth;
            public static bool IsActive => _depth > 0;
            public TriggerValidationBypass() { _depth++; }
            /// <summary>
            /// Dispose never takes the depth below zero, so an extra Dispose after the count
            /// reached zero leaves IsActive false instead of corrupting the count.
            /// </summary>
            public void Dispose() { if (_depth > 0) _depth--; }
        }
        /// <summary>
        /// Audit action name. Save logs it once per batch, and only when at least one row was
        /// created or updated.
        /// </summary>
        public const string AuditActionItemsBulkSaved = "ITEMS_BULK_SAVED";

        /// <summary>
        /// Grid column names read by ReadRowInput. When a column is missing from the table, Cell
        /// returns null, so RowKey reads as 0 and the two flags read as false.
        /// </summary>
        public const string ColRowKey = "RowKey";
        public const string ColBarcodeAuto = "BarcodeAuto";
        public const string ColUpdateExisting = "UpdateExisting";

        private const string SourceService = "BulkQuickItemSaveService";

        /// <summary>
        /// Returns Status "ok" plus saved/skipped counts, per-row updates and messages. When Save
        /// did not complete, it returns a changed status with a single error and zero counts.
        /// Exceptions thrown by Save are not caught here.
        /// </summary>
        public FrmItemsQuickAdd.SaveResult Execute(
            Item xItem,
            DataTable source,
            SaveContext ctx,
            Action<SaveProgressInfo> reportProgress = null)
        {
            FrmItemsQuickAdd.SaveResult ESR = new FrmItemsQuickAdd.SaveResult { Status = "ok" };
            BatchSaveResult BSR = Save(xItem, source, ctx, reportProgress);
            if (!BSR.Completed)
            {
                ESR.Status = "إيقاف الحفظ الجماعي السريع";
                // Save leaves RefusalMessage set on each refusal path, but a blank one is replaced
                // with a generic message that nothing was saved.
                ESR.Errors.Add(string.IsNullOrWhiteSpace(BSR.RefusalMessage)
                    ? "تعذر إكمال الحفظ — لم يُحفظ شيء."
                    : BSR.RefusalMessage);
                return ESR;
            }

            foreach (RowOutcome O in BSR.Rows)
            {
                // Only Created and Updated rows produce a RowUpdate, so the form can write back
                // the item id, unit id and final barcode. UsedExistingItem is true only for
                // updates.
                if (O.Kind == RowOutcomeKind.Created || O.Kind == RowOutcomeKind.Updated)
                {
                    ESR.Saved++;
                    ESR.Updates.Add(new FrmItemsQuickAdd.RowUpdate
                    {
                        RowIndex = O.RowIndex,
                        ItemID = O.ItemId,
                        ItemUnitID = O.ItemUnitId,
                        NewBarcode = O.Barcode,
                        UsedExistingItem = O.Kind == RowOutcomeKind.Updated
                    });
                }
                else
                {
                    // Rejected and Skipped rows are both counted as skipped here. Their message,
                    // or a generic fallback when it is null, is added to Errors.
                    ESR.Skipped++;
                    ESR.Errors.Add(O.Message ?? "لم يُحفظ السطر.");
                }

                // Row warnings are appended row by row in batch order, and the batch-level
                // warnings follow after all rows.
                ESR.Warnings.AddRange(O.Warnings);
            }

            ESR.Warnings.AddRange(BSR.Warnings);

            return ESR;
        }

        /// <summary>
        /// Completed stays false only on the refusal paths: missing arguments or no add permission.
        /// An empty source completes without opening a transaction. Any exception from the
        /// transaction body escapes to the caller after OpeningBatchRef on the Item is reset.
        /// </summary>
        public BatchSaveResult Save(
           Item xItem, DataTable source,
           SaveContext ctx,
           Action<SaveProgressInfo> reportProgress = null)
        {
            BatchSaveResult BSR = new BatchSaveResult();
            // Refuses before any database access when the Item, table or context is missing.
            if (xItem == null || source == null || ctx == null)
            {
                BSR.RefusalMessage = "حفظ جماعي سريع — دفعة واحدة";
                return BSR;
            }

            // Without an add right the whole batch is refused, even when every row would only
            // update an existing item.
            PermissionRecord Perm = PermissionService.For(PermissionKey);
            if (Perm == null || !Perm.CanAdd)
            {
                BSR.RefusalMessage = "ليست لديك صلاحية إضافة أصناف." + Environment.NewLine
                    + "تحقق من صلاحيات الشاشة من مسؤول النظام.";
                return BSR;
            }

            // Each effective right requires both the context flag and the permission record.
            // Example: ctx.CanChangePrices true with Perm.CanChangePrice false gives
            // CanChangePrice false, so a changed sale price on an existing row becomes a warning
            // instead of a change.
            EvaluationOptions OPT = new EvaluationOptions
            {
                ItemType = ctx.DefaultItemType,
                CanEdit = ctx.CanEditExistingItems && Perm.CanEdit,
                CanChangePrice = ctx.CanChangePrices && Perm.CanChangePrice,
                CanViewCost = ctx.CanViewCost && Perm.CanViewCost,
                AutoBarcodeEnabled = ctx.AutoBarcodeEnabled,
                // One in-memory percent snapshot for the whole batch — rows only fill empty sale cells.
                FillPercents = MelroliaPricingService.LoadPercents(),
                Stages = ctx.Stages
            };

            // Each kept row is paired with its position in source.Rows, so RowIndex counts deleted
            // rows too. Example: when row 0 is deleted and rows 1 and 2 are kept, their RowIndex
            // values are 1 and 2.
            List<KeyValuePair<DataRow, int>> SourceRows = new List<KeyValuePair<DataRow, int>>();
            for (int SourceIndex = 0; SourceIndex < source.Rows.Count; SourceIndex++)
            {
                DataRow R = source.Rows[SourceIndex];
                // Reading the current values of a Deleted DataRow throws, so such rows must be
                // dropped before ReadRowInput touches them.
                if (R.RowState == DataRowState.Deleted || R.RowState == DataRowState.Detached) continue;
                SourceRows.Add(new KeyValuePair<DataRow, int>(R, SourceIndex));
            }

            // With no live rows, no transaction, opening batch or audit entry is created, and the
            // result counts as completed.
            if (SourceRows.Count == 0)
            {
                BSR.Completed = true;
                return BSR;
            }

            // The same DatabaseAccess object runs the transaction here and the per-row savepoints
            // in SaveRow, through the Item passed in, so the savepoints fall inside this
            // transaction.
            RalveDor.Classes.DatabaseAccess Db = xItem.xClsDb;
            // Starts at -1 so the first progress report is never throttled as a repeat of the
            // previous percent.
            int LastReportedPercent = -1;

            try
            {
                Db.InTransaction(() =>
                {
                    // The ambient transaction is handed to the opening-stock posting service and
                    // to the audit service so their writes join this batch.
                    MySqlTransaction TX = Db.CurrentAmbientTransaction;
                    int Total = SourceRows.Count;
                    // Forced 0% report, sent before the snapshot load, which may take noticeable
                    // time.
                    ReportProgress(reportProgress, 0, Total, 0, 0, "جار فهرسة الأصناف...",
                        ref LastReportedPercent, true);

                    // The snapshot is loaded inside the transaction. Every evaluation below reads
                    // it, and SaveRow updates it as rows are written.
                    QuickItemCatalogSnapshot Snap = QuickItemCatalogSnapshot.Load(Db);
                    // Inputs keeps the order of SourceRows. Index i of Inputs, Evals, Kinds and
                    // SourceRows therefore always describes the same grid row, and the save loop
                    // relies on this.
                    List<RowInput> Inputs = SourceRows.Select(pair => ReadRowInput(pair.Key, pair.Value, ctx)).ToList();

                    // Tokens of barcodes typed in this same batch are reserved from auto-allocation.
                    HashSet<string> TypedTokens = new HashSet<string>(
                        Inputs.Where(i => !i.BarcodeAuto && !string.IsNullOrWhiteSpace(i.Barcode))
                            .Select(i => i.Barcode.Trim()), StringComparer.OrdinalIgnoreCase);
                    // The allocator gets a predicate that rejects any token typed elsewhere in the
                    // batch, so an auto barcode never repeats a typed one. Codes are drawn in
                    // evaluation order, so earlier rows receive earlier codes.
                    BarcodeAllocator BarAllocator = new BarcodeAllocator(Snap, null, TypedTokens.Contains);
                    OPT.AllocateBarcode = BarAllocator.Next;
                    OPT.BarcodeTypedInBatch = TypedTokens.Contains;
                    // Preloads unit details for each row's likely match before evaluation, because
                    // ResolveExisting reads GetDetail for the matched unit. CandidateUnitId
                    // follows the same precedence that ResolveExisting uses.
                    Snap.EnsureDetails(Inputs.Select(i => CandidateUnitId(Snap, i))
                        .Where(id => id > 0));

                    // Evaluation runs in input order. For new rows it may overwrite In.Barcode
                    // with an allocated code and change In.Sale1–4 and In.PurPrice.
                    List<RowEvaluation> Evals = new List<RowEvaluation>(Inputs.Count);
                    foreach (RowInput I in Inputs)
                        Evals.Add(EvaluateRow(Snap, I, OPT));

                    // Duplicates are detected only after all evaluations, because the check needs
                    // IsExisting and the barcodes already rewritten by allocation.
                    Dictionary<int, List<string>> Dupes = FindInBatchDuplicates(Inputs, Evals, OPT);

                    RowOutcomeKind[] Kinds = new RowOutcomeKind[Inputs.Count];
                    bool AnyRowNeedsOpeningDate = false;
                    for (int i = 0; i < Inputs.Count; i++)
                    {
                        // Duplicate messages are added to the row errors before classification, so
                        // a new duplicate row becomes Rejected. An existing row that classifies as
                        // Skipped ignores them. Example: two rows updating the same unit, both
                        // with changes, are both rejected.
                        if (Dupes.TryGetValue(i, out List<string> Dupe))
                            Evals[i].Errors.AddRange(Dupe);

                        Kinds[i] = ClassifyOutcome(Inputs[i], Evals[i], OPT);
                        // && binds tighter than ||. The test reads as (Created with Qty > 0) or
                        // (Updated with ApplyQty). Any such row makes the batch resolve a real
                        // opening date.
                        if (Kinds[i] == RowOutcomeKind.Created && Inputs[i].Qty > 0m
                            || Kinds[i] == RowOutcomeKind.Updated && Evals[i].ApplyQty)
                            AnyRowNeedsOpeningDate = true;
                    }

                    // One opening date and one opening batch for the whole run.
                    DateTime BatchDate = AnyRowNeedsOpeningDate
                        ? ItemOpeningStockPostingService.ResolveNewOpeningDate(TX)
                        : DateTime.Today;

                    // An opening batch is begun for every non-empty run, even when no row posts
                    // stock. Its label is extended with the trimmed SourceLabel when one was
                    // given. A result of 0 or less makes each row sync its own opening entry
                    // instead.
                    long BatchRef = ItemOpeningStockPostingService.BeginOpeningBatch(TX,
                        "إدخال جماعي سريع للأصناف"
                        + (string.IsNullOrWhiteSpace(ctx.SourceLabel) ? string.Empty : " — " + ctx.SourceLabel.Trim()));
                    // Kept on the result so the audit detail and the audit entity id can refer to
                    // the batch.
                    BSR.OpeningBatchRef = BatchRef;
                    int BatchOpeningRows = 0;
                    // Replaces any caller-supplied set with a copy of the snapshot's barcodes.
                    // SaveRow and the domain stages add to it as rows are written, so the caller
                    // can read the final set afterwards.
                    ctx.UsedBarcodes = Snap.CopyBarcodeSet();
                    try
                    {
                        // Set on the shared Item so PersistDomainStage can pass the batch to the
                        // stages. The finally below clears it even when a row throws.
                        xItem.OpeningBatchRef = BatchRef;
                        int DoneRows = 0, SavedRows = 0, SkippedRows = 0;
                        for (int RowPos = 0; RowPos < Inputs.Count; RowPos++)
                        {
                            // DoneRows is 1-based and doubles as the savepoint suffix in SaveRow.
                            // Example: the third row uses savepoint QUICK_SAVE_ROW_3, which is
                            // unique within the batch.
                            DoneRows++;
                            RowInput In = Inputs[RowPos];
                            RowEvaluation Ev = Evals[RowPos];
                            DataRow SourceRow = SourceRows[RowPos].Key;
                            // An existing row reports the stored unit barcode. A new row reports
                            // In.Barcode, which may already hold an allocated code.
                            RowOutcome Outcome = new RowOutcome
                            {
                                RowKey = In.RowKey,
                                RowIndex = In.RowIndex,
                                Kind = Kinds[RowPos],
                                ItemName = In.Name,
                                Barcode = Ev.IsExisting ? Ev.Match.UnitBarcode : In.Barcode,
                                StoreId = In.StoreId,
                                Changes = Ev.DiffText
                            };

                            // Errors can repeat when the validator and the stages report the same
                            // text, so they are de-duplicated before joining.
                            if (Outcome.Kind == RowOutcomeKind.Rejected)
                                Outcome.Message = string.Join("، ", Ev.Errors.Distinct());
                            else if (Outcome.Kind == RowOutcomeKind.Skipped)
                                Outcome.Message = SkipReason(Ev, In, OPT);
                            else
                            {
                                // SaveRow may turn the outcome into Rejected when a user-facing or
                                // duplicate-key error occurs. Any other exception leaves the loop
                                // and fails the whole transaction.
                                SaveRow(xItem, TX, Snap, ctx, OPT, In, Ev, SourceRow, BatchRef, BatchDate, DoneRows, Outcome, ref BatchOpeningRows);
                            }
                            // Counted after SaveRow, so a row rejected during saving is tallied as
                            // skipped, not saved.
                            if (Outcome.Kind == RowOutcomeKind.Created || Outcome.Kind == RowOutcomeKind.Updated) SavedRows++;
                            else SkippedRows++;

                            BSR.Rows.Add(Outcome);
                            // Throttled to whole-percent changes, but always sent for the last
                            // row.
                            ReportProgress(reportProgress, DoneRows, Total, SavedRows, SkippedRows,
                                "تحليل السطر " + DoneRows.ToString(MelroliaCurrencyPolicyService.InvariantNumberFormatCode) + " من " + Total.ToString(MelroliaCurrencyPolicyService.InvariantNumberFormatCode),
                                ref LastReportedPercent, DoneRows == Total);
                        }
                    }
                    finally
                    {
                        xItem.OpeningBatchRef = 0;
                    }

                    // The batch is finalized only when it was created. Its combined opening entry
                    // is synced only when at least one row actually posted opening stock.
                    if (BatchRef > 0)
                    {
                        ItemOpeningStockPostingService.FinalizeOpeningBatch(TX, BatchRef, BatchOpeningRows);
                        if (BatchOpeningRows > 0)
                            ItemOpeningStockPostingService.SyncOpeningEntryForBatch(TX, BatchRef);
                    }

                    // Auditing only happens when something was saved. The audit service uses the
                    // transaction's connection, so the entry commits or fails together with the
                    // rows.
                    if (BSR.Created + BSR.Updated > 0)
                    {
                        AuditTrailService Audit = new AuditTrailService(TX.Connection, TX);
                        Audit.Log(AuditActionItemsBulkSaved, AuditRowEntityType.Item,
                            BatchRef > 0 ? BatchRef.ToString(CultureInfo.InvariantCulture) : null,
                            BuildAuditDetail(BSR, ctx), 0, null, null);
                    }
                });
            }
            finally
            {
                xItem.OpeningBatchRef = 0;
            }

            // Caches are invalidated only after InTransaction has returned, and only when at least
            // one row was created or updated.
            if (BSR.Created + BSR.Updated > 0)
            {
                MelroliaSerialService.InvalidateCache();
                InvoiceItemBehaviorResolverService.InvalidateItemBehaviorCaches();
                MelroliaCacheInvalidationService.MarkItemsDirty("إدخال جماعي سريع للأصناف");
            }
            BSR.Completed = true;
            return BSR;
        }

        /// <summary>
        /// Reports at most once per rounded percent unless forced. Example: with 1000 rows, row 1
        /// gives 0.1, which rounds to 0; it equals the last reported 0 and is skipped. With 3 rows,
        /// rows 1 and 2 give 33 and 67. The reported percent is clamped to 0–100.
        /// </summary>
        private static void ReportProgress(
            Action<SaveProgressInfo> reportProgress,
            int current,
            int total,
            int saved,
            int skipped,
            string message,
            ref int lastReportedPercent,
            bool force)
        {
            if (reportProgress == null) return;
            int pct = total <= 0 ? 0 : (int)Math.Round(current * 100d / total, MidpointRounding.AwayFromZero);
            if (!force && pct == lastReportedPercent) return;
            lastReportedPercent = pct;
            reportProgress(new SaveProgressInfo
            {
                Percent = Math.Max(0, Math.Min(100, pct)),
                Current = current,
                Total = total,
                Saved = saved,
                Skipped = skipped,
                Message = message ?? string.Empty
            });
        }

        /// <summary>
        /// Batch settings from the form. Its defaults replace empty or non-positive cells in
        /// ReadRowInput. Its rights are ANDed with the permission record. Save overwrites
        /// UsedBarcodes with the snapshot's barcode set.
        /// </summary>
        public sealed class SaveContext
        {
            public bool AutoBarcodeEnabled { get; set; }
            public int DefaultCategoryId { get; set; }
            public string DefaultCategoryName { get; set; }
            public int DefaultUnitId { get; set; }
            public string DefaultUnitName { get; set; }
            public int DefaultStoreId { get; set; }
            public string DefaultStoreName { get; set; }
            public int DefaultItemType { get; set; }
            public HashSet<string> UsedBarcodes { get; set; }
            public bool CanEditExistingItems { get; set; }
            public bool CanChangePrices { get; set; }
            public bool CanViewCost { get; set; }
            /// <summary>Optional file/source name for audit.</summary>
            public string SourceLabel { get; set; }
            /// <summary>Optional domain stages run around item + opening-qty posting.</summary>
            public List<IQuickRowStage> Stages { get; set; }
        }

        /// <summary>
        /// Progress snapshot sent to the callback. Remaining is derived and never negative.
        /// </summary>
        public sealed class SaveProgressInfo
        {
            public int Percent { get; set; }
            public int Current { get; set; }
            public int Total { get; set; }
            public int Saved { get; set; }
            public int Skipped { get; set; }
            /// <summary>
            /// Example: Total 10, Current 12 gives 0, not -2.
            /// </summary>
            public int Remaining => Math.Max(0, Total - Current);
            public string Message { get; set; }
        }

        /// <summary>
        /// Parsed grid row. It is mutable: ApplyCreateRules may zero or fill its prices and replace
        /// its barcode, so later steps see the adjusted values.
        /// </summary>
        public sealed class RowInput
        {
            public int RowKey { get; set; }
            public int RowIndex { get; set; }
            public string Name { get; set; }
            public string Barcode { get; set; }
            public bool BarcodeAuto { get; set; }
            public string Code { get; set; }
            public int CategoryId { get; set; }
            public int UnitId { get; set; }
            public string UnitName { get; set; }
            public int StoreId { get; set; }
            /// <summary>-1 = no item type given: the default item type applies.</summary>
            public int ItemType { get; set; } = -1;
            public decimal PurPrice { get; set; }
            public decimal Sale1 { get; set; }
            public decimal Sale2 { get; set; }
            public decimal Sale3 { get; set; }
            public decimal Sale4 { get; set; }
            public decimal Qty { get; set; }
            public string Color { get; set; }
            public string Size { get; set; }
            public string Notes { get; set; }
            public string RevenueAccCode { get; set; }
            public string ExpenseAccCode { get; set; }
            public bool UpdateExisting { get; set; }
            public DataRow SourceRow { get; set; }
        }

        /// <summary>
        /// Effective rights and helpers shared by every row evaluation in a batch.
        /// </summary>
        public sealed class EvaluationOptions
        {
            /// <summary>Default item type when a row gives none.</summary>
            public int ItemType { get; set; }
            public bool CanEdit { get; set; }
            public bool CanChangePrice { get; set; }
            public bool CanViewCost { get; set; }
            /// <summary>
            /// Cost edits need both rights. Example: CanViewCost true with CanChangePrice false
            /// gives false, so a changed purchase price on an existing row only adds a warning.
            /// </summary>
            public bool CanEditCost => CanViewCost && CanChangePrice;
            public bool AutoBarcodeEnabled { get; set; }
            public Func<string> AllocateBarcode { get; set; }
            /// <summary>Distinct tokens of barcodes typed in this job (reserved from auto-alloc).</summary>
            public Func<string, bool> BarcodeTypedInBatch { get; set; }
            /// <summary>Domain row-validation stages evaluated after core validation.</summary>
            public List<IQuickRowStage> Stages { get; set; }
            /// <summary>One in-memory price-fill snapshot shared by the whole batch.
            /// Fills only empty sale cells; read-only.</summary>
            public MelroliaPricingService.PricingPercents? FillPercents { get; set; }
        }

        /// <summary>
        /// The existing item and unit a row resolved to. MatchBy holds "barcode", "code" or "name",
        /// and SkipReason shows it to the user.
        /// </summary>
        public sealed class ExistingMatch
        {
            public int ItemId { get; set; }
            public int ItemUnitId { get; set; }
            public string MatchBy { get; set; }
            public string ItemName { get; set; }
            public string ItemCode { get; set; }
            public int CategoryId { get; set; }
            public int ItemType { get; set; }
            public int UnitId { get; set; }
            public string UnitBarcode { get; set; }
            public QuickItemCatalogSnapshot.UnitDetail Detail { get; set; }
        }

        /// <summary>
        /// Evaluation result for one row. A match makes it an update candidate, Changes decides
        /// whether there is anything to update, and Errors decides rejection.
        /// </summary>
        public sealed class RowEvaluation
        {
            public ExistingMatch Match { get; set; }
            public bool IsExisting => Match != null;
            /// <summary>
            /// Feeds ClassifyOutcome: an existing match with no recorded change is skipped.
            /// </summary>
            public bool HasChanges => Changes.Count > 0;
            public string DiffText => string.Join("؛ ", Changes);

            public List<string> Errors { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Notes { get; } = new List<string>();
            public List<string> Changes { get; } = new List<string>();

            /// <summary>
            /// Set from the change list before the opening-quantity change is added, so it is true
            /// only for price changes.
            /// </summary>
            public bool PricesChanged { get; set; }
            public decimal NewPurPrice { get; set; }
            public decimal NewSale1 { get; set; }
            public decimal NewSale2 { get; set; }
            public decimal NewSale3 { get; set; }
            public decimal NewSale4 { get; set; }
            public bool ApplyQty { get; set; }
            public decimal OpeningCost { get; set; }
            // Barcode handling
            public string AllocatedBarcode { get; set; }
            public string BarcodeReassignmentNote { get; set; }
            public string DisplayBarcode { get; set; }
            public ItemEditorAggregate Aggregate { get; set; }
        }

        /// <summary>
        /// Final result of one row, passed to Execute and used by BuildAuditDetail.
        /// </summary>
        public sealed class RowOutcome
        {
            public int RowKey { get; set; }
            public int RowIndex { get; set; }
            public RowOutcomeKind Kind { get; set; }
            public string Message { get; set; }
            public int ItemId { get; set; }
            public int ItemUnitId { get; set; }
            public string ItemName { get; set; }
            public string Barcode { get; set; }
            public int StoreId { get; set; }
            public decimal OpeningQty { get; set; }
            public decimal OpeningCost { get; set; }
            public string Changes { get; set; }
            public List<string> Warnings { get; } = new List<string>();
        }

        public enum RowOutcomeKind
        {
            Created,
            Updated,
            Rejected,
            Skipped
        }

        /// <summary>
        /// Completed is false only when the batch was refused. The four counts are recomputed by
        /// scanning Rows on every access.
        /// </summary>
        public sealed class BatchSaveResult
        {
            public bool Completed { get; set; }
            public string RefusalMessage { get; set; }
            public List<RowOutcome> Rows { get; } = new List<RowOutcome>();
            public List<string> Warnings { get; } = new List<string>();
            public int Created => Rows.Count(r => r.Kind == RowOutcomeKind.Created);
            public int Updated => Rows.Count(r => r.Kind == RowOutcomeKind.Updated);
            public int Rejected => Rows.Count(r => r.Kind == RowOutcomeKind.Rejected);
            public int Skipped => Rows.Count(r => r.Kind == RowOutcomeKind.Skipped);
            public long OpeningBatchRef { get; set; }
        }

        /// <summary>
        /// Shared empty list used when a row has no code. Callers only read it and must not add to
        /// it.
        /// </summary>
        private static readonly List<int> NoIds = new List<int>();

        /// <summary>
        /// Saves one row inside the caller's open transaction under its own savepoint. A
        /// user-facing validation or duplicate-key failure rolls back only this row and
        /// marks it rejected.
        /// </summary>
        private void SaveRow(
            Item H,
            MySqlTransaction TX,
            QuickItemCatalogSnapshot Snap,
            SaveContext ctx,
            EvaluationOptions opt,
            RowInput In,
            RowEvaluation Ev,
            DataRow SourceRow,
            long BatchRef,
            DateTime BatchDate,
            int RowPos,
            RowOutcome Outcome,
            ref int BatchOpeningRows)
        {
            // The savepoint name is built from the row position, so each row in the batch gets its
            // own. It is created before any write for the row.
            string SaveSp = "QUICK_SAVE_ROW_" + RowPos.ToString(CultureInfo.InvariantCulture);
            H.xClsDb.RunSql("SAVEPOINT " + SaveSp, null);
            List<string> RowWarnings = new List<string>();
            List<string> UsedBarcodes = new List<string>();
            bool OpeningAdded = false;
            int NewItemId;
            int NewItemUnitId;
            try
            {
                if (Outcome.Kind == RowOutcomeKind.Created)
                    CreateRow(H, TX, ctx, opt, In, Ev, SourceRow, BatchRef, BatchDate,
                        RowWarnings, UsedBarcodes, out NewItemId, out NewItemUnitId, out OpeningAdded);
                else
                    UpdateRow(H, TX, ctx, In, Ev, SourceRow, BatchRef, BatchDate,
                        RowWarnings, UsedBarcodes, out NewItemId, out NewItemUnitId, out OpeningAdded);
            }
            catch (Exception SaveEx) when (IsQuickRowSaveRetryable(SaveEx))
            {
                H.xClsDb.RunSql("ROLLBACK TO " + SaveSp, null);
                H.xClsDb.RunSql("RELEASE " + SaveSp, null);
                Outcome.Kind = RowOutcomeKind.Rejected;
                Outcome.Message = BuildUserSaveMessage(SaveEx);
                return;
            }
            // On success the savepoint is released and the row's writes stay part of the outer
            // transaction.
            H.xClsDb.RunSql("RELEASE " + SaveSp, null);

            Outcome.ItemId = NewItemId;
            Outcome.ItemUnitId = NewItemUnitId;
            if (!string.IsNullOrEmpty(Ev.BarcodeReassignmentNote))
                Outcome.Warnings.Add(Ev.BarcodeReassignmentNote);
            Outcome.Warnings.AddRange(RowWarnings);

            // OpeningAdded is true only when a store movement was written. BatchOpeningRows later
            // decides whether the batch opening entry is synced.
            if (OpeningAdded)
            {
                Outcome.OpeningQty = In.Qty;
                // A new item's opening cost is its purchase price. An updated item uses the cost
                // chosen during evaluation.
                Outcome.OpeningCost = Outcome.Kind == RowOutcomeKind.Created ? In.PurPrice : Ev.OpeningCost;
                if (BatchRef > 0)
                    BatchOpeningRows++;
                // Later rows see this unit as having movement.
                Snap.MarkHasMovement(NewItemUnitId);
            }

            // Only created rows are registered. The item type comes from the saved aggregate
            // header when present, otherwise from the row or the batch default.
            if (Outcome.Kind == RowOutcomeKind.Created)
            {
                // So following rows in the same file see the new item, unit and barcode.
                int ItemType = Ev.Aggregate != null && Ev.Aggregate.Header != null ? Ev.Aggregate.Header.ItemType : EffectiveItemType(In, opt);
                Snap.RegisterItem(NewItemId, In.Name, In.Code, In.CategoryId, ItemType,
                    NewItemUnitId, In.UnitId, In.Barcode);
                ctx.UsedBarcodes?.Add(In.Barcode);
            }
            // Barcodes added by the domain stages are recorded against the new or updated unit,
            // both in the snapshot and in ctx.UsedBarcodes.
            foreach (string Token in UsedBarcodes)
            {
                Snap.RegisterBarcode(Token, NewItemUnitId);
                ctx.UsedBarcodes?.Add(Token);
            }
        }

        /// <summary>
        /// Inserts a new item with one unit, plus an optional opening movement, through the Item
        /// object shared by all rows. Its header fields are set explicitly so nothing carries over
        /// from the previous row.
        /// </summary>
        private void CreateRow(
            Item H,
            MySqlTransaction TX,
            SaveContext ctx,
            EvaluationOptions opt,
            RowInput In,
            RowEvaluation Ev,
            DataRow SourceRow,
            long BatchRef,
            DateTime BatchDate,
            List<string> RowWarnings,
            List<string> UsedBarcodes,
            out int NewItemId,
            out int NewItemUnitId,
            out bool OpeningAdded)
        {
            ItemEditorAggregate Agg = Ev.Aggregate;
            // BuildCreateAggregate always adds exactly one unit, so this only fails when no
            // aggregate was stored. The exception is not marked user-facing here.
            if (Agg == null || Agg.Units.Count != 1)
                throw new InvalidOperationException("تعذر ترتيب وحدة الصنف الجديد في مسودة الحفظ السريع.");

            ItemHeaderDto Hdr = Agg.Header;
            ItemUnitDto U = Agg.Units[0];

            // ItemID 0 lets Insert create a new item. Every header field is reassigned because the
            // same Item instance handled the previous row.
            H.ItemID = 0;
            H.ItemCode = string.IsNullOrWhiteSpace(Hdr.Code) ? null : Hdr.Code.Trim();
            H.ItemName = (Hdr.Name ?? string.Empty).Trim();
            H.ItemNameLatin = null;
            H.UseLatinNameAsDefault = false;
            H.CategoryID = Hdr.CategoryId;
            H.ItemType = Hdr.ItemType;
            H.IsActive = true;
            H.ShowInPos = Hdr.ShowInPos;
            H.VatExempt = false;
            H.VatRatePercent = null;

            // Prepares the unit table. The new unit row starts with item id 0, and stages may
            // adjust it before it is added.
            H.Data_Get_NewItemUnit();
            DataRow UnitRow = H.Dt_Units.NewRow();
            CopyUnit(UnitRow, U, 0);
            if (ctx.Stages != null)
                foreach (IQuickRowStage S in ctx.Stages)
                    S.PrepareUnitRow(UnitRow, SourceRow);
            H.Dt_Units.Rows.Add(UnitRow);

            H.Data_Get_NewItemStores();
            DataRow StoreRow = null;
            // A store row is built only for a positive quantity. It first carries the DTO's
            // placeholder unit id of -1, which is replaced after AddUnit returns the real id.
            if (In.Qty > 0m)
            {
                StoreRow = H.Dt_Stores.NewRow();
                StoreRow[Item.item_units_ItemUnitID] = U.ItemUnitId;
                StoreRow[StoreDefine.ColumnStoreID] = In.StoreId;
                StoreRow[StoreDefine.ColumnUnitID] = U.UnitId;
                StoreRow[StoreDefine.ColumnQuantity] = In.Qty;
                StoreRow[StoreDefine.ColumnLastQuantity] = 0.0M;
                StoreRow[StoreDefine.ColumnStoreTransferID] = 0.0M;
                StoreRow[StoreDefine.ColumnMaximum] = 0.0M;
                StoreRow[StoreDefine.ColumnBarcode] = U.PrimaryBarcode ?? string.Empty;
                StoreRow[StoreDefine.ColumnUnitName] = U.UnitName ?? string.Empty;
                H.Dt_Stores.Rows.Add(StoreRow);
            }

            // Runs before Insert so a precondition failure stops the row before anything is
            // written.
            H.ValidateAtomicityPreconditions(TX, false);
            H.Insert();
            NewItemId = H.ItemID;
            // The unit row needs the id that Insert produced.
            UnitRow[Item.item_units_ItemID] = NewItemId;
            NewItemUnitId = H.AddUnit(UnitRow);

            OpeningAdded = false;
            if (StoreRow != null)
            {
                StoreRow[Item.item_units_ItemUnitID] = NewItemUnitId;
                // The opening movement is dated with the batch date, so every opening row in a run
                // shares one date.
                H.AddTransaction(StoreRow, null, BatchDate);
                H.UpsertStoreLevel(StoreRow);
                OpeningAdded = true;
                // Without an opening batch, each item syncs its own opening entry immediately.
                if (BatchRef <= 0)
                    ItemOpeningStockPostingService.SyncOpeningEntryForItem(TX, NewItemId, H.ItemName, null);
            }

            // Stages receive quantity 0 when no opening stock was posted for the new item.
            PersistDomainStage(H, TX, ctx, SourceRow, NewItemId, NewItemUnitId, In.StoreId, In.UnitId,
                OpeningAdded ? In.Qty : 0m, U.PurPrice, H.ItemName, U.PrimaryBarcode,
                Hdr.ItemType, UsedBarcodes, RowWarnings);
        }

        /// <summary>
        /// Updates an existing unit. It reloads the item from the database rather than the
        /// snapshot, re-validates it, writes the evaluated prices and then any opening stock. Each
        /// failure it raises is marked user-facing, so only this row is rolled back.
        /// </summary>
        private void UpdateRow(
            Item H,
            MySqlTransaction TX,
            SaveContext ctx,
            RowInput In,
            RowEvaluation Ev,
            DataRow SourceRow,
            long BatchRef,
            DateTime BatchDate,
            List<string> RowWarnings,
            List<string> UsedBarcodes,
            out int NewItemId,
            out int NewItemUnitId,
            out bool OpeningAdded)
        {
            ExistingMatch Match = Ev.Match;
            NewItemId = Match.ItemId;
            NewItemUnitId = Match.ItemUnitId;
            OpeningAdded = false;

            ItemEditorQueryService Query = new ItemEditorQueryService(H.xClsDb);
            ItemEditorAggregate Agg = Query.LoadAggregate(Match.ItemId);
            // The matched unit may have been removed since the snapshot was taken, and that case
            // rejects the row.
            ItemUnitDto TargetUnit = Agg.Units.FirstOrDefault(u => u.ItemUnitId == Match.ItemUnitId);
            if (TargetUnit == null)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "الوحدة المطابقة للصنف «" + Match.ItemName + "» لم تعد موجودة."));

            // Evaluated prices already equal the stored values for fields that did not change, so
            // all five can be copied.
            if (Ev.PricesChanged)
            {
                TargetUnit.PurPrice = Ev.NewPurPrice;
                TargetUnit.SalePrice1 = Ev.NewSale1;
                TargetUnit.SalePrice2 = Ev.NewSale2;
                TargetUnit.SalePrice3 = Ev.NewSale3;
                TargetUnit.SalePrice4 = Ev.NewSale4;
                TargetUnit.RowState = ItemEditRowState.Modified;
            }

            // This store level is added only so the validator sees the opening quantity. The
            // movement itself is written further down.
            if (Ev.ApplyQty)
            {
                Agg.StoreLevels.Add(new ItemStoreLevelDto
                {
                    StoreId = In.StoreId,
                    ItemUnitId = Match.ItemUnitId,
                    RowState = ItemEditRowState.Added,
                    OpeningQty = In.Qty,
                    OriginalOpeningQty = 0m
                });
            }

            // Validation runs against the live database checks. Only the first three distinct
            // error messages are shown, to keep the rejection message short.
            ItemValidationResult Val = new ItemSaveValidator(new ItemEditorDbChecks(H)).Validate(Agg);
            if (!Val.IsValid)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "فشل التحقق من حفظ «" + Match.ItemName + "»: "
                    + string.Join("، ", Val.Issues
                        .Where(i => i.Severity == ItemValidationSeverity.Error)
                        .Select(i => i.Message)
                        .Distinct()
                        .Take(3))));

            // VAT-inclusive price columns are cleared so they are not written from stale values.
            if (Ev.PricesChanged)
            {
                H.ItemID = Match.ItemId;
                H.Data_Get_NewItemUnit();
                DataRow UnitRow = H.Dt_Units.NewRow();
                CopyUnit(UnitRow, TargetUnit, Match.ItemId);
                UnitRow[Item.item_units_ItemUnitSalePriceInclVaT] = DBNull.Value;
                UnitRow[Item.item_units_ItemUnitPurchasePriceInclVaT] = DBNull.Value;
                H.Dt_Units.Rows.Add(UnitRow);
                H.UpdateUnit(UnitRow);
            }

            if (Ev.ApplyQty)
            {
                // Checks movement again in the database because the snapshot may be stale.
                // Throwing here rolls back the savepoint, which also undoes the price update made
                // above.
                if (HasOpeningMovement(H, Match.ItemUnitId))
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "الصنف «" + Match.ItemName + "» أصبح له حركات بعد المعاينة؛ لم يُحفظ الرصيد الافتتاحي أو سعر الشراء."));

                H.ItemID = Match.ItemId;
                H.ItemName = Match.ItemName;
                // May assign and store a new unit reference when the snapshot has none.
                H.ItemUnitRef = ResolveUnitRef(H, Match.ItemUnitId, Match.Detail);
                H.Data_Get_NewItemUnit();

                DataRow UnitRow = H.Dt_Units.NewRow();
                CopyUnit(UnitRow, TargetUnit, Match.ItemId);
                // The unit's purchase price becomes the opening cost chosen during evaluation.
                UnitRow[Item.item_units_ItemUnitPurchasePrice] = Ev.OpeningCost;
                UnitRow[Item.item_units_ItemUnitSalePriceInclVaT] = DBNull.Value;
                UnitRow[Item.item_units_ItemUnitPurchasePriceInclVaT] = DBNull.Value;
                H.Dt_Units.Rows.Add(UnitRow);

                H.Data_Get_NewItemStores();
                DataRow StoreRow = H.Dt_Stores.NewRow();
                StoreRow[Item.item_units_ItemUnitID] = Match.ItemUnitId;
                StoreRow[StoreDefine.ColumnStoreID] = In.StoreId;
                StoreRow[StoreDefine.ColumnUnitID] = TargetUnit.UnitId;
                StoreRow[StoreDefine.ColumnQuantity] = In.Qty;
                StoreRow[StoreDefine.ColumnLastQuantity] = 0.0M;
                StoreRow[StoreDefine.ColumnStoreTransferID] = 0.0M;
                StoreRow[StoreDefine.ColumnMaximum] = 0.0M;
                StoreRow[StoreDefine.ColumnBarcode] = TargetUnit.PrimaryBarcode ?? string.Empty;
                StoreRow[StoreDefine.ColumnUnitName] = TargetUnit.UnitName ?? string.Empty;
                H.Dt_Stores.Rows.Add(StoreRow);

                H.AddTransaction(StoreRow, null, BatchDate);
                H.UpsertStoreLevel(StoreRow);
                OpeningAdded = true;
                if (BatchRef <= 0)
                    ItemOpeningStockPostingService.SyncOpeningEntryForItem(TX, Match.ItemId, Match.ItemName, null);
                // Stages run for an update only when opening stock was posted. A price-only update
                // never reaches them.
                PersistDomainStage(H, TX, ctx, SourceRow, Match.ItemId, Match.ItemUnitId, In.StoreId, TargetUnit.UnitId,
                    In.Qty, Ev.OpeningCost, Match.ItemName, TargetUnit.PrimaryBarcode,
                    Match.ItemType, UsedBarcodes, RowWarnings);
            }
        }

        /// <summary>
        /// Maps a unit DTO onto an item_units DataRow. SalePrice1–4 land in the SalePrice,
        /// SalePrice1, SalePrice2 and SalePrice3 columns respectively. A factor of 0 or less
        /// becomes 1, and a negative warranty becomes 0.
        /// </summary>
        private static void CopyUnit(DataRow RowD, ItemUnitDto U, int ItemId)
        {
            RowD[Item.item_units_ItemUnitPrimaryBarcode] = (U.PrimaryBarcode ?? string.Empty).Trim();
            RowD[Item.item_units_ItemID] = ItemId;
            RowD[Item.item_units_ItemUnitID] = U.ItemUnitId;
            RowD[Item.ItemUnitUnitIDField] = U.UnitId;
            RowD[Item.item_units_ItemUnitName] = U.UnitName ?? string.Empty;
            RowD[Item.item_units_UnitFactor] = U.UnitFactor <= 0m ? 1m : U.UnitFactor;
            RowD[Item.ItemUnitColorField] = U.Color ?? string.Empty;
            RowD[Item.ItemUnitSizeField] = U.Size ?? string.Empty;
            RowD[Item.item_units_ItemUnitPurchasePrice] = U.PurPrice;
            RowD[Item.item_units_ItemUnitSalePrice] = U.SalePrice1;
            RowD[Item.item_units_ItemUnitSalePrice1] = U.SalePrice2;
            RowD[Item.item_units_ItemUnitSalePrice2] = U.SalePrice3;
            RowD[Item.item_units_ItemUnitSalePrice3] = U.SalePrice4;
            RowD[Item.item_units_ItemUnitIsDefault] = U.IsDefault;
            RowD[Item.item_units_ItemUnitTracksSerial] = U.TracksSerial;
            RowD[Item.item_units_ItemUnitSerialRequiredOnIn] = U.SerialRequiredOnIn;
            RowD[Item.item_units_ItemUnitSerialRequiredOnOut] = U.SerialRequiredOnOut;
            RowD[Item.item_units_ItemUnitWarrantyMonths] = Math.Max(0, U.WarrantyMonths);
            RowD[Item.ItemDefineNotesName] = U.Notes ?? string.Empty;
        }

        /// <summary>
        /// Returns the snapshot's unit reference when it is positive. Otherwise it stores a fresh
        /// reference code on the unit and reads the value back, falling back to the generated code
        /// when the read returns nothing.
        /// </summary>
        private static long ResolveUnitRef(Item H, int ItemUnitId, QuickItemCatalogSnapshot.UnitDetail Detail)
        {
            if (Detail != null && Detail.ItemUnitRef > 0) return Detail.ItemUnitRef;

            // Fallback: assign a new ref code to the unit.
            long Fallback = ClsMain.Instance.GetRefCode();
            H.xClsDb.RunSql("UPDATE tb_transaction_item_units SET ItemUnitRef = @r WHERE ItemUnitID = @id",
                new[] { new MySqlParameter("@r", MySqlDbType.Int64) { Value = Fallback }, new MySqlParameter("@id", MySqlDbType.Int32) { Value = ItemUnitId } });
            object Back = H.xClsDb.ExecuteScalar("SELECT ItemUnitRef FROM tb_transaction_item_units WHERE ItemUnitID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = ItemUnitId } });
            return Back != null && Back != DBNull.Value ? Convert.ToInt64(Back) : Fallback;
        }

        /// <summary>
        /// Any store-transaction row for the unit counts as movement, whatever its kind.
        /// </summary>
        private static bool HasOpeningMovement(Item H, int ItemUnitId)
        {
            object Moved = H.xClsDb.ExecuteScalar("SELECT 1 FROM tb_transaction_item_store_transactions WHERE ItemUnitID = @id LIMIT 1",
                new[] { new MySqlParameter("@id", ItemUnitId) });
            return Moved != null && Moved != DBNull.Value;
        }

        /// <summary>
        /// Runs each domain stage's AfterCorePosted in list order, all sharing one context.
        /// Barcodes and warnings added by any stage are collected after all of them have run.
        /// Without stages it returns at once.
        /// </summary>
        private static void PersistDomainStage(
            Item H,
            MySqlTransaction TX,
            SaveContext ctx,
            DataRow sourceRow,
            int ItemId,
            int ItemUnitId,
            int StoreId,
            int UnitId,
            decimal Quantity,
            decimal UnitCost,
            string ItemName,
            string Barcode,
            int EffectiveItemType,
            List<string> UsedBarcodes,
            List<string> warnings)
        {
            if (ctx.Stages == null || ctx.Stages.Count == 0) return;
            QuickRowSaveContext RowCtx = new QuickRowSaveContext
            {
                Transaction = TX,
                SourceRow = sourceRow,
                ItemId = ItemId,
                ItemUnitId = ItemUnitId,
                StoreId = StoreId,
                UnitId = UnitId,
                Quantity = Quantity,
                UnitCost = UnitCost,
                ItemName = ItemName,
                Barcode = Barcode,
                UsedBarcodes = ctx.UsedBarcodes,
                EffectiveItemType = EffectiveItemType,
                OpeningBatchRef = H.OpeningBatchRef,
                ItemUnitRef = H.ItemUnitRef
            };

            foreach (IQuickRowStage S in ctx.Stages)
                S.AfterCorePosted(RowCtx);

            UsedBarcodes.AddRange(RowCtx.AddedBarcodes);
            warnings.AddRange(RowCtx.Warnings);
        }

        /// <summary>
        /// A row is rejected, not the batch failed, for user-facing validation errors or MySQL
        /// error 1062 (duplicate entry) found anywhere in the inner-exception chain.
        /// </summary>
        private static bool IsQuickRowSaveRetryable(Exception ex)
        {
            if (ex == null) return false;
            if (MelroliaErrorHandling.IsUserFacingValidation(ex)) return true;
            for (Exception Cur = ex; Cur != null; Cur = Cur.InnerException)
            {
                if (Cur is MySqlException MyEx && MyEx.Number == 1062) return true;
            }
            return false;
        }

        /// <summary>
        /// User-facing errors, and non-MySQL errors whose text contains Arabic, keep their message
        /// with the MySQL text stripped. Everything else gets a generic message, so raw database
        /// text is not shown.
        /// </summary>
        private static string BuildUserSaveMessage(Exception ex)
        {
            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                string UserMessage = StripTechnicalDebugFromMessage(ex.Message, ex);
                return UserMessage.Length > 0 ? UserMessage : "تعذر حفظ السطر.";
            }
            if (!(ex is MySqlException) && LooksArabic(ex.Message))
            {
                string AraMessage = StripTechnicalDebugFromMessage(ex.Message, ex);
                return AraMessage.Length > 0 ? AraMessage : "تعذر حفظ السطر.";
            }
            return "تعذر حفظ السطر.";
        }

        /// <summary>
        /// Removes the text of each non-Arabic MySqlException in the chain from the message and
        /// logs a warning when anything was removed. Example: "Row failed: Duplicate entry 'x'"
        /// with an inner MySqlException message "Duplicate entry 'x'" becomes "Row failed:".
        /// </summary>
        private static string StripTechnicalDebugFromMessage(string message, Exception ex)
        {
            string Out = message ?? string.Empty;
            bool Changed = false;
            for (Exception Cur = ex; Cur != null; Cur = Cur.InnerException)
            {
                MySqlException MyEx = Cur as MySqlException;
                if (MyEx == null || string.IsNullOrEmpty(MyEx.Message)) continue;
                if (LooksArabic(MyEx.Message)) continue;
                int Idx = Out.IndexOf(MyEx.Message, StringComparison.Ordinal);
                if (Idx < 0) continue;
                Out = Out.Remove(Idx, MyEx.Message.Length);
                Changed = true;
            }
            if (Changed)
            {
                MelroliaErrorHandling.LogNonCritical(ex,
                    "تفاصيل تقنية مضمّنة في رسالة مستخدم الحفظ السريع — يُفضّل توجيه الرسائل العربية فقط",
                    MelroliaErrorCategory.Inventory, null, "حفظ جماعي سريع للأصناف", MelroliaErrorSeverity.Warning);
            }
            return Out.Trim();
        }

        /// <summary>
        /// A single character in the Arabic block U+0600–U+06FF is enough to return true.
        /// </summary>
        private static bool LooksArabic(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char C in text)
            {
                if (C >= '\u0600' && C <= '\u06FF') return true;
            }
            return false;
        }

        /// <summary>
        /// For a match, the skip test comes first, so a row that is not allowed to update or has no
        /// changes is Skipped even when it has errors. Example: a matched row with UpdateExisting
        /// false and a duplicate error is Skipped, not Rejected.
        /// </summary>
        private static RowOutcomeKind ClassifyOutcome(RowInput In, RowEvaluation ev, EvaluationOptions opt)
        {
            if (ev.IsExisting)
            {
                if (!In.UpdateExisting || !opt.CanEdit || !ev.HasChanges) return RowOutcomeKind.Skipped;
                return ev.Errors.Count > 0 ? RowOutcomeKind.Rejected : RowOutcomeKind.Updated;
            }
            return ev.Errors.Count > 0 ? RowOutcomeKind.Rejected : RowOutcomeKind.Created;
        }

        /// <summary>
        /// Returns an empty string for a row with no match. Otherwise it gives the match prefix
        /// plus the first reason that applies: no edit right, then no differences, then the change
        /// list.
        /// </summary>
        public static string SkipReason(RowEvaluation ev, RowInput input, EvaluationOptions opt)
        {
            if (ev == null || !ev.IsExisting) return string.Empty;
            string Prefix = "مطابق (" + ev.Match.MatchBy + "): " + ev.Match.ItemName + "، ";
            if (!opt.CanEdit) return Prefix + "لا توجد صلاحية تعديل الأصناف";
            if (!ev.HasChanges) return Prefix + "لا يوجد فرق؛ لا شيء للتحديث";
            return Prefix + "ليس بين أعمدة التحديث (" + ev.DiffText;
        }

        /// <summary>
        /// Reads one grid row. Cells that are missing or unparseable read as 0 or empty. Ids of 0
        /// or less, and an item type below 0, are replaced from the context defaults. Example: a
        /// blank category cell gives ToInt(null) = 0, so DefaultCategoryId is used.
        /// </summary>
        public static RowInput ReadRowInput(DataRow r, int rowIndex, SaveContext ctx)
        {
            RowInput In = new RowInput
            {
                RowKey = ToInt(Cell(r, ColRowKey)),
                RowIndex = rowIndex,
                SourceRow = r,
                Name = NormalizeSpaces(Str(Cell(r, Item.ItemDefineNameName))),
                Barcode = Str(Cell(r, Item.item_units_ItemUnitPrimaryBarcode)).Trim(),
                BarcodeAuto = ToBool(Cell(r, ColBarcodeAuto)),
                Code = Str(Cell(r, Item.ItemDefineCodeName)).Trim(),
                CategoryId = ToInt(Cell(r, Item.FilterCategoryID)),
                UnitId = ToInt(Cell(r, Item.ItemUnitUnitIDField)),
                UnitName = Str(Cell(r, Item.ItemUnitUnitName)),
                StoreId = ToInt(Cell(r, StoreDefine.ColumnStoreID)),
                ItemType = ToItemTypeColumn(r),
                PurPrice = ToNum(Cell(r, Item.item_units_ItemUnitPurchasePrice)),
                Sale1 = ToNum(Cell(r, Item.item_units_ItemUnitSalePrice)),
                Sale2 = ToNum(Cell(r, Item.item_units_ItemUnitSalePrice1)),
                Sale3 = ToNum(Cell(r, Item.item_units_ItemUnitSalePrice2)),
                Sale4 = ToNum(Cell(r, Item.item_units_ItemUnitSalePrice3)),
                Qty = ToNum(Cell(r, Item.item_store_transactions_QtyIN)),
                Color = Str(Cell(r, Item.ItemUnitColorField)).Trim(),
                Size = Str(Cell(r, Item.ItemUnitSizeField)).Trim(),
                Notes = Str(Cell(r, Item.ItemDefineNotesName)).Trim(),
                RevenueAccCode = Str(Cell(r, Item.field_Revenue_ACC_CODE)).Trim(),
                ExpenseAccCode = Str(Cell(r, Item.field_Expense_ACC_CODE)).Trim(),
                UpdateExisting = ToBool(Cell(r, ColUpdateExisting))
            };

            if (ctx != null)
            {
                if (In.CategoryId <= 0) In.CategoryId = ctx.DefaultCategoryId;
                if (In.UnitId <= 0)
                { In.UnitId = ctx.DefaultUnitId; if (string.IsNullOrWhiteSpace(In.UnitName)) In.UnitName = ctx.DefaultUnitName; }
                if (In.StoreId <= 0) In.StoreId = ctx.DefaultStoreId;
                if (In.ItemType < 0) In.ItemType = ctx.DefaultItemType;
            }

            // An auto flag without a barcode is cleared, so the create rules treat the row as
            // blank rather than as a proposed code to conflict-check.
            if (In.Barcode.Length == 0) In.BarcodeAuto = false;
            return In;
        }

        /// <summary>
        /// Returns -1 when the column is missing, unparseable or negative, so ReadRowInput
        /// substitutes the default type. Values round to even: 2.5 gives 2.
        /// </summary>
        private static int ToItemTypeColumn(DataRow row)
        {
            object Val = Cell(row, Item.ItemTypeName);
            if (Val == null) return -1;
            decimal D;
            if (!TryToDecimal(Val, out D)) return -1;
            int Code = (int)Math.Round(D, MidpointRounding.ToEven);
            return Code >= 0 ? Code : -1;
        }

        /// <summary>
        /// Example: In.ItemType -1 with opt.ItemType 3 gives 3.
        /// </summary>
        private static int EffectiveItemType(RowInput In, EvaluationOptions opt)
        {
            return In != null && In.ItemType >= 0 ? In.ItemType : opt.ItemType;
        }

        /// <summary>
        /// Evaluates one row. It checks the example name, resolves a match, applies the update or
        /// create rules, then runs the domain stages. A conflicting match returns early, keeping
        /// only the errors found so far.
        /// </summary>
        public static RowEvaluation EvaluateRow(QuickItemCatalogSnapshot snap, RowInput input, EvaluationOptions opt)
        {
            if (snap == null) throw new ArgumentNullException("Snap");
            if (input == null) throw new ArgumentNullException("In");
            if (opt == null) throw new ArgumentNullException("opt");

            RowEvaluation Ev = new RowEvaluation();

            // The error is recorded but evaluation continues, so other problems in the row are
            // reported as well.
            if (IsExampleName(input.Name)) Ev.Errors.Add("لم يُكمل اسم الصنف بعد.");

            // False means a conflicting barcode, code or name was found. The create and update
            // rules and the stages are skipped for that row.
            if (!ResolveExisting(snap, input, Ev)) return Ev;

            if (Ev.IsExisting) ApplyUpdateRules(snap, input, opt, Ev);
            else ApplyCreateRules(snap, input, opt, Ev);

            // Domain row-validation stages run only for new rows and for existing rows
            // that post an opening quantity.
            if (opt.Stages != null && opt.Stages.Count > 0 && input.SourceRow != null
                && (!Ev.IsExisting || Ev.ApplyQty))
            {
                QuickRowCheckContext Chk = new QuickRowCheckContext
                {
                    SourceRow = input.SourceRow,
                    ItemName = Ev.IsExisting ? Ev.Match.ItemName : input.Name,
                    Barcode = Ev.IsExisting ? Ev.Match.UnitBarcode : (Ev.AllocatedBarcode ?? input.Barcode),
                    EffectiveItemType = Ev.IsExisting ? Ev.Match.ItemType : EffectiveItemType(input, opt),
                    Quantity = input.Qty,
                    IsBarcodeTakenElsewhere = token =>
                    {
                        // A token counts as taken when another unit owns it in the snapshot, or
                        // when it was typed anywhere in the batch. A new row compares against unit
                        // id 0, so any owner counts.
                        QuickItemCatalogSnapshot.UnitInfo Owner = snap.FindUnitByBarcode(token);
                        if (Owner != null && Owner.ItemUnitId != (Ev.IsExisting ? Ev.Match.ItemUnitId : 0))
                            return true;
                        return opt.BarcodeTypedInBatch != null && opt.BarcodeTypedInBatch(token);
                    }
                };
                foreach (IQuickRowStage S in opt.Stages)
                    S.Validate(Chk);
                // Stage messages are merged without repeating messages already recorded.
                foreach (string E in Chk.Errors)
                    if (!Ev.Errors.Contains(E)) Ev.Errors.Add(E);
                foreach (string W in Chk.Warnings)
                    if (!Ev.Warnings.Contains(W)) Ev.Warnings.Add(W);
            }

            return Ev;
        }

        // ----------------------------------------------------------------- resolve

        /// <summary>
        /// Which existing unit (if any) a row would update — independent of save options,
        /// so the caller can pre-load catalog details without replaying the whole
        /// evaluation chain.
        /// </summary>
        /// <summary>Loads the catalog snapshot with the unit details the given grid rows will match
        /// (the same pass Save makes before it evaluates its rows).</summary>
        public QuickItemCatalogSnapshot LoadSnapshot(List<RowInput> inputs)
        {
            // Uses a new DatabaseAccess outside any transaction, then preloads the same candidate
            // unit details that Save loads.
            QuickItemCatalogSnapshot snap = QuickItemCatalogSnapshot.Load(new DatabaseAccess());
            snap.EnsureDetails(inputs.Select(i => CandidateUnitId(snap, i)).Where(id => id > 0));
            return snap;
        }

        /// <summary>
        /// Predicts the unit ResolveExisting would choose, returning 0 on conflicts or no match.
        /// Example: barcode found on unit 7 of item 3 with a code matching item 3 gives 7; a code
        /// matching item 5 gives 0.
        /// </summary>
        public static int CandidateUnitId(QuickItemCatalogSnapshot snap, RowInput input)
        {
            if (snap == null || input == null) return 0;
            string CrBarcode = input.BarcodeAuto ? string.Empty : (input.Barcode ?? string.Empty).Trim();
            string CrCode = (input.Code ?? string.Empty).Trim();
            List<int> CodeIds = CrCode.Length > 0 ? snap.FindItemsByCode(CrCode) : NoIds;
            QuickItemCatalogSnapshot.UnitInfo Unit = CrBarcode.Length > 0 ? snap.FindUnitByBarcode(CrBarcode) : null;

            if (Unit != null)
            {
                return (CodeIds.Count <= 0 || CodeIds.Contains(Unit.ItemId)) ? Unit.ItemUnitId : 0;
            }

            if (CodeIds.Count > 1) return 0;
            if (CodeIds.Count == 1)
            {
                // A single code match counts only when no barcode was typed, matching the conflict
                // rule in ResolveExisting.
                return CrBarcode.Length <= 0 ? snap.DefaultUnitOf(CodeIds[0]) : 0;
            }

            List<int> NameIds = snap.FindItemsByName(input.Name);
            if (NameIds.Count != 1 || CrBarcode.Length != 0) return 0;
            return snap.DefaultUnitOf(NameIds[0]);
        }

        /// <summary>
        /// Precedence is barcode, then code, then name. It returns false after adding an error on
        /// conflicts, true with no Match to create, or true with Match set. An auto barcode is
        /// never used for matching.
        /// </summary>
        private static bool ResolveExisting(QuickItemCatalogSnapshot Snap, RowInput In, RowEvaluation Ev)
        {
            string CrBarcode = In.BarcodeAuto ? string.Empty : (In.Barcode ?? string.Empty).Trim();
            string CrCode = (In.Code ?? string.Empty).Trim();

            QuickItemCatalogSnapshot.UnitInfo Unit = CrBarcode.Length > 0 ? Snap.FindUnitByBarcode(CrBarcode) : null;
            List<int> CodeIds = CrCode.Length > 0 ? Snap.FindItemsByCode(CrCode) : NoIds;
            List<int> NameIds = Snap.FindItemsByName(In.Name);

            int ItemId;
            int ItemUnitId = 0;
            string Matched;

            if (Unit != null)
            {
                ItemId = Unit.ItemId;
                ItemUnitId = Unit.ItemUnitId;
                Matched = "barcode";
                // The barcode wins only when the typed code, if any, belongs to the same item.
                if (CodeIds.Count > 0 && !CodeIds.Contains(ItemId))
                {
                    Ev.Errors.Add("الباركود «" + CrBarcode + "» يخص «" + Snap.ItemNameOf(ItemId)
                        + "» بينما الكود «" + CrCode + "» يخص صنفاً مختلفاً.");
                    return false;
                }
            }
            else
            {
                // A code shared by several items is ambiguous and rejects the row.
                if (CodeIds.Count > 1)
                {
                    Ev.Errors.Add("الكود «" + CrCode + "» يخص أكثر من صنف (بيانات مكررة)؛ استخدم الباركود.");
                    return false;
                }
                if (CodeIds.Count == 1)
                {
                    ItemId = CodeIds[0];
                    Matched = "code";
                    // A typed barcode not found in the catalog cannot be added to an item found by
                    // code here.
                    if (CrBarcode.Length > 0)
                    {
                        Ev.Errors.Add("الكود «" + CrCode + "» يخص «" + Snap.ItemNameOf(ItemId)
                            + "» وليس الباركود «" + CrBarcode + "».");
                        return false;
                    }
                }
                else
                {
                    // Name matching is used only when neither barcode nor code matched.
                    if (NameIds.Count > 1)
                    {
                        Ev.Errors.Add("اسم الصنف «" + In.Name + "» يخص أكثر من صنف (اسم مكرر)؛ حدد الكود أو الباركود.");
                        return false;
                    }
                    if (NameIds.Count == 1)
                    {
                        ItemId = NameIds[0];
                        Matched = "name";
                        // A typed barcode that did not match stops a name match from being used,
                        // and no new item is created under an existing name.
                        if (CrBarcode.Length > 0)
                        {
                            Ev.Errors.Add("الاسم «" + Snap.ItemNameOf(ItemId) + "» موجود بالفعل. الباركود «" + CrBarcode
                                + "» يخص صنفاً مختلفاً أو لم يُعثر عليه — لن يُستخدم لإنشاء صنف جديد إطلاقاً.");
                            return false;
                        }
                    }
                    else
                    {
                        return true; // no match → create
                    }
                }
            }

            QuickItemCatalogSnapshot.ItemInfo Item = Snap.GetItem(ItemId);
            // A code or name match has no unit yet, so the item's default unit is taken.
            if (ItemUnitId <= 0) ItemUnitId = Snap.DefaultUnitOf(ItemId);
            QuickItemCatalogSnapshot.UnitInfo TargetUnit = ItemUnitId > 0 ? Snap.GetUnit(ItemUnitId) : null;
            // An item with no usable default unit is rejected instead of updated.
            if (Item == null || TargetUnit == null)
            {
                Ev.Errors.Add("الصنف «" + Snap.ItemNameOf(ItemId) + "» لم تُعثر له وحدة صالحة.");
                return false;
            }

            Ev.Match = new ExistingMatch
            {
                ItemId = Item.ItemId,
                ItemUnitId = TargetUnit.ItemUnitId,
                MatchBy = Matched,
                ItemName = Item.Name,
                ItemCode = Item.Code,
                CategoryId = Item.CategoryId,
                ItemType = Item.ItemType,
                UnitId = TargetUnit.UnitId,
                UnitBarcode = TargetUnit.Barcode,
                Detail = Snap.GetDetail(TargetUnit.ItemUnitId)
            };

            // An existing match row with no typed barcode previews the stored unit barcode.
            if (string.IsNullOrWhiteSpace(In.Barcode) || In.BarcodeAuto)
                Ev.DisplayBarcode = TargetUnit.Barcode;

            return true;
        }

        // ------------------------------------------------------------- normalize

        private static void ApplyUpdateRules(QuickItemCatalogSnapshot Snap, RowInput In, EvaluationOptions opt, RowEvaluation Ev)
        {
            // Builds the update diff. A name or code mismatch only adds a note. Prices start from
            // the stored values and change only with rights, then the opening quantity is checked.
            // Missing details fall back to an empty UnitDetail.
            ExistingMatch M = Ev.Match;
            QuickItemCatalogSnapshot.UnitDetail Cur = M.Detail ?? new QuickItemCatalogSnapshot.UnitDetail();

            if (In.Name.Length > 0 && NormalizeName(In.Name) != NormalizeName(M.ItemName))
                Ev.Notes.Add("الاسم «" + In.Name + "» يختلف عن الاسم الحالي «" + M.ItemName + "» (لن يُغيَّر الاسم).");
            if (In.Code.Length > 0)
            {
                if (!string.Equals(In.Code, (M.ItemCode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    Ev.Notes.Add("الكود «" + In.Code + "» يختلف عن الكود الحالي «" + (M.ItemCode ?? "(فارغ)") + "» (لن يُغيَّر الكود).");
            }

            Ev.NewPurPrice = Cur.PurPrice;
            Ev.NewSale1 = Cur.Sale1;
            Ev.NewSale2 = Cur.Sale2;
            Ev.NewSale3 = Cur.Sale3;
            Ev.NewSale4 = Cur.Sale4;
            // Only positive cells count as changes. Example: Sale1 0 with stored 12 is no change;
            // 12.00004 rounds to 12.0000 and also matches; 12.5 is a change.
            if (NumberDiffers(In.Sale1, Cur.Sale1) || NumberDiffers(In.Sale2, Cur.Sale2)
                || NumberDiffers(In.Sale3, Cur.Sale3) || NumberDiffers(In.Sale4, Cur.Sale4))
            {
                // The price right covers all four sale prices together; without it every sale
                // price change is dropped with one warning.
                if (opt.CanChangePrice)
                {
                    Ev.NewSale1 = ApplyNumber(In.Sale1, Cur.Sale1, "سعر البيع 1", Ev);
                    Ev.NewSale2 = ApplyNumber(In.Sale2, Cur.Sale2, "سعر البيع 2", Ev);
                    Ev.NewSale3 = ApplyNumber(In.Sale3, Cur.Sale3, "سعر البيع 3", Ev);
                    Ev.NewSale4 = ApplyNumber(In.Sale4, Cur.Sale4, "سعر البيع 4", Ev);
                }
                else
                {
                    Ev.Warnings.Add("تجاهل تغيير الأسعار (لا توجد صلاحية تغيير سعر الصنف).");
                }
            }
            if (NumberDiffers(In.PurPrice, Cur.PurPrice))
            {
                // With view-only cost rights the user is warned. Without the view right the change
                // is dropped silently, so the cost is not revealed.
                if (opt.CanEditCost)
                    Ev.NewPurPrice = ApplyNumber(In.PurPrice, Cur.PurPrice, "سعر الشراء", Ev);
                else if (opt.CanViewCost)
                    Ev.Warnings.Add("تجاهل تغيير سعر الشراء (لا توجد صلاحية تغيير سعر الشراء).");
            }
            // Evaluated before the opening-quantity change is added, so it reflects price changes
            // only.
            Ev.PricesChanged = Ev.Changes.Count > 0;

            if (In.Qty < 0m)
            {
                Ev.Errors.Add("الكمية لا يمكن أن تكون سالبة.");
            }
            else if (In.Qty > 0m)
            {
                // Opening stock requires a stock-tracked type, no earlier movement, a positive
                // cost, a valid store and no opening-year refusal, checked in that order.
                if (!ItemTypePolicy.IsStockTracked(M.ItemType))
                {
                    Ev.Errors.Add("نوع الصنف «" + ItemTypePolicy.GetDisplayName(M.ItemType) + "» لا يتتبع المخزون؛ لا يمكن إضافة رصيد افتتاحي.");
                }
                else if (Cur.HasAnyMovement)
                {
                    Ev.Warnings.Add("تجاهل الرصيد الافتتاحي " + FormatQty(In.Qty) + " (للصنف حركات سابقة).");
                }
                else
                {
                    // The new purchase price is used when positive, otherwise the stored one.
                    // Example: input cost 0 with stored 5 gives a cost of 5.
                    decimal Cost = Ev.NewPurPrice > 0m ? Ev.NewPurPrice : Cur.PurPrice;
                    if (Cost <= 0m)
                        Ev.Errors.Add("الصنف يحتوي رصيداً افتتاحياً قدره " + FormatQty(In.Qty) + " لكن سعر الشراء/التكلفة صفر.");
                    else if (In.StoreId <= 0 || !Snap.StoreExists(In.StoreId))
                        Ev.Errors.Add("المخزن غير صالح للرصيد الافتتاحي.");
                    else if (!string.IsNullOrEmpty(Snap.OpeningYearRefusal))
                        Ev.Errors.Add("لا يمكن إضافة رصيد افتتاحي: " + Snap.OpeningYearRefusal);
                    else
                    {
                        Ev.ApplyQty = true;
                        Ev.OpeningCost = Cost;
                        Ev.Changes.Add("رصيد افتتاحي " + FormatQty(In.Qty));
                    }
                }
            }

            // Validation only runs when something will be written; a row with no changes is
            // skipped anyway.
            if (Ev.HasChanges)
            {
                Validate(Snap, BuildAggregateFromExisting(Snap, M, Cur, Ev, In), Ev);
            }
        }

        /// <summary>
        /// Adjusts a new row in place. It drops prices the user may not set, fills empty sale
        /// prices, allocates a barcode when needed, resolves accounts, then builds and validates
        /// the aggregate.
        /// </summary>
        private static void ApplyCreateRules(QuickItemCatalogSnapshot Snap, RowInput In, EvaluationOptions opt, RowEvaluation Ev)
        {
            if (!opt.CanChangePrice)
            {
                // Without the price right, typed sale prices are cleared so the later percent fill
                // still applies.
                if (In.Sale1 > 0m || In.Sale2 > 0m || In.Sale3 > 0m || In.Sale4 > 0m)
                {
                    In.Sale1 = In.Sale2 = In.Sale3 = In.Sale4 = 0m;
                    Ev.Warnings.Add("تجاهل الأسعار (لا توجد صلاحية تغيير سعر الصنف).");
                }
            }

            // With the purchase price cleared, a positive quantity on a stock-tracked type then
            // hits the zero-cost error below.
            if (!opt.CanEditCost && In.PurPrice > 0m)
            {
                // No permission: ignore the cost/opening step instead of aborting the batch.
                In.PurPrice = 0m;
                Ev.Warnings.Add("تجاهل سعر الشراء والرصيد الافتتاحي (لا توجد صلاحية عرض أو تغيير سعر الشراء).");
            }

            // Only sale cells at 0 or less are filled from the purchase price. Typed prices are
            // kept, and a failed TryComputeSale leaves the cell unchanged.
            if (opt.FillPercents.HasValue && In.PurPrice > 0)
            {
                MelroliaPricingService.PricingPercents PP = opt.FillPercents.Value;
                decimal Calc;
                if (In.Sale1 <= 0m && MelroliaPricingService.TryComputeSale(In.PurPrice, PP.P1, out Calc)) In.Sale1 = Calc;
                if (In.Sale2 <= 0m && MelroliaPricingService.TryComputeSale(In.PurPrice, PP.P2, out Calc)) In.Sale2 = Calc;
                if (In.Sale3 <= 0m && MelroliaPricingService.TryComputeSale(In.PurPrice, PP.P3, out Calc)) In.Sale3 = Calc;
                if (In.Sale4 <= 0m && MelroliaPricingService.TryComputeSale(In.PurPrice, PP.P4, out Calc)) In.Sale4 = Calc;
            }

            string Wanted = (In.Barcode ?? string.Empty).Trim();
            // Only an auto-proposed barcode is reassigned on conflict. A typed barcode that
            // clashes is left for the validator and the duplicate checks.
            bool TakenByOtherUnit = In.BarcodeAuto && Wanted.Length > 0 &&
                (Snap.IsBarcodeUsedGlobally(Wanted, 0)
                    || (opt.BarcodeTypedInBatch != null && opt.BarcodeTypedInBatch(Wanted)));

            // Allocation happens when the barcode is blank and auto barcodes are on, or when an
            // auto barcode collides. If the allocator is missing or returns blank, the row keeps
            // its barcode.
            if ((Wanted.Length == 0 && opt.AutoBarcodeEnabled) || TakenByOtherUnit)
            {
                if (opt.AllocateBarcode != null)
                {
                    string NewCode = opt.AllocateBarcode();
                    if (!string.IsNullOrWhiteSpace(NewCode))
                    {
                        if (TakenByOtherUnit)
                        {
                            Ev.BarcodeReassignmentNote = "تعارض باركود «" + Wanted + "» — أُعطي " + NewCode + " (متتابع).";
                            Ev.Notes.Add(Ev.BarcodeReassignmentNote);
                        }
                        In.Barcode = NewCode;
                        In.BarcodeAuto = true;
                        Ev.AllocatedBarcode = NewCode;
                    }
                }
            }

            // A blank code gives 0 with no error. An unknown code gives an error and 0.
            int RevenueId = ResolveAccount(Snap, In.RevenueAccCode, "حساب الإيرادات", Ev);
            int ExpenseId = ResolveAccount(Snap, In.ExpenseAccCode, "حساب تكلفة البضاعة المباعة", Ev);

            int EffectiveType = EffectiveItemType(In, opt);
            // Built after the prices and barcode are final, so the aggregate and the saved row use
            // the same values.
            ItemEditorAggregate Agg = BuildCreateAggregate(In, EffectiveType, RevenueId, ExpenseId);
            Validate(Snap, Agg, Ev);
            // Only stock-tracked types need a positive cost and an open opening year for their
            // quantity.
            if (In.Qty > 0 && ItemTypePolicy.IsStockTracked(EffectiveType))
            {
                if (In.PurPrice <= 0)
                    Ev.Errors.Add("الصنف يحتوي رصيداً افتتاحياً قدره " + FormatQty(In.Qty) + " لكن سعر الشراء/التكلفة صفر — يجب تحديد سعر شراء موجب (ممنوع الدخول بتكلفة صفر)"
                        + (opt.CanEditCost ? "." : " أو عرض سعر الشراء.")
                        );
                if (!string.IsNullOrEmpty(Snap.OpeningYearRefusal))
                    Ev.Errors.Add("لا يمكن إضافة رصيد افتتاحي: " + Snap.OpeningYearRefusal);
            }
            Ev.Aggregate = Agg;
        }

        /// <summary>
        /// The input must be positive, and values are compared at four decimals. Example: 5.00001
        /// versus 5 is no change; 5.1 versus 5 is a change.
        /// </summary>
        private static bool NumberDiffers(decimal A, decimal B)
        {
            return A > 0m && Round4(A) != Round4(B);
        }

        /// <summary>
        /// Records a readable "old → new" change and returns the value to use. Unchanged inputs
        /// return the stored value.
        /// </summary>
        private static decimal ApplyNumber(decimal NewVal, decimal OldVal, string Label, RowEvaluation Ev)
        {
            if (!NumberDiffers(NewVal, OldVal)) return OldVal;
            Ev.Changes.Add(Label + " كان " + FormatQty(OldVal) + " صار " + FormatQty(NewVal));
            return NewVal;
        }

        /// <summary>
        /// Looks up a typed account code in the snapshot and returns its id, adding an error when
        /// the code is unknown.
        /// </summary>
        private static int ResolveAccount(QuickItemCatalogSnapshot Snap, string Code, string Label, RowEvaluation Ev)
        {
            if (string.IsNullOrWhiteSpace(Code)) return 0;
            int AccId = Snap.ResolveAccountIdByCode(Code);
            if (AccId <= 0)
                Ev.Errors.Add("تعذر تحديد " + Label + ": لا يوجد حساب بالكود «" + Code.Trim() + "».");
            return AccId;
        }

        /// <summary>
        /// Builds a one-unit aggregate for a new item. The unit id is -1 until saved, the factor is
        /// 1 and the unit is the default. A store level is added for any non-zero quantity,
        /// including a negative one, so the validator can report it.
        /// </summary>
        public static ItemEditorAggregate BuildCreateAggregate(RowInput i, int itemType, int revenueAccountId, int expenseAccountId)
        {
            ItemEditorAggregate Agg = new ItemEditorAggregate();
            bool IsPkg = ResolvedInvoiceItemBehavior.CheckIsPackagingMaterial(null, i.Notes, i.Name);
            // A service item with an expense account code and no revenue code, a raw material,
            // or a packaging item is kept out of POS.
            bool IsExpSubtype = itemType == ItemTypePolicy.Service
                && !string.IsNullOrWhiteSpace(i.ExpenseAccCode) && string.IsNullOrWhiteSpace(i.RevenueAccCode);

            Agg.Header.ItemId = 0;
            Agg.Header.Code = i.Code ?? string.Empty;
            Agg.Header.Name = i.Name ?? string.Empty;
            Agg.Header.LatinName = null;
            Agg.Header.UseLatinAsDefault = false;
            Agg.Header.CategoryId = i.CategoryId;
            Agg.Header.ItemType = itemType;
            Agg.Header.IsActive = true;
            // Example: a service item with an expense code and no revenue code gets ShowInPos
            // false, as do raw materials and items detected as packaging.
            Agg.Header.ShowInPos = itemType != ItemTypePolicy.RawMaterial && !IsPkg && !IsExpSubtype;
            Agg.Header.VatExempt = false;
            Agg.Header.VatRatePercent = null;

            Agg.Units.Add(new ItemUnitDto
            {
                ItemUnitId = -1,
                RowState = ItemEditRowState.Added,
                UnitId = i.UnitId,
                UnitName = i.UnitName ?? string.Empty,
                PrimaryBarcode = (i.Barcode ?? string.Empty).Trim(),
                UnitFactor = 1m,
                PurPrice = i.PurPrice,
                SalePrice1 = i.Sale1,
                SalePrice2 = i.Sale2,
                SalePrice3 = i.Sale3,
                SalePrice4 = i.Sale4,
                Color = i.Color ?? string.Empty,
                Size = i.Size ?? string.Empty,
                IsDefault = true,
                TracksSerial = false,
                WarrantyMonths = 0,
                Notes = i.Notes ?? string.Empty
            });

            if (i.Qty != 0m)
            {
                Agg.StoreLevels.Add(new ItemStoreLevelDto
                {
                    StoreId = i.StoreId,
                    ItemUnitId = -1,
                    RowState = ItemEditRowState.Added,
                    OpeningQty = i.Qty,
                    OriginalOpeningQty = 0m
                });
            }

            // Account settings are attached only when at least one account was resolved. An
            // expense account with no revenue account enables direct expense on purchase.
            if (revenueAccountId > 0 || expenseAccountId > 0)
            {
                Agg.OperationalAccounts = new ItemOperationalAccountsDto
                {
                    RevenueAccountId = revenueAccountId,
                    ExpenseAccountId = expenseAccountId,
                    UseDirectExpenseOnPurchase = expenseAccountId > 0 && !(revenueAccountId > 0),
                    IsActive = true,
                    Notes = "إدخال جماعي سريع للأصناف"
                };
            }

            return Agg;
        }

        /// <summary>
        /// Rebuilds an aggregate for validation from the match: the stored header, account settings
        /// and a Modified default unit carrying the evaluated prices, plus the opening level when
        /// ApplyQty is set.
        /// </summary>
        private static ItemEditorAggregate BuildAggregateFromExisting(
            QuickItemCatalogSnapshot Snap,
            ExistingMatch M,
            QuickItemCatalogSnapshot.UnitDetail Cur,
            RowEvaluation Ev,
            RowInput i)
        {
            QuickItemCatalogSnapshot.ItemInfo ItemInfo = Snap.GetItem(M.ItemId);
            ItemEditorAggregate Agg = new ItemEditorAggregate();
            Agg.Header.ItemId = M.ItemId;
            // Preserve the existing header identity.
            Agg.Header.Code = M.ItemCode ?? string.Empty;
            Agg.Header.Name = M.ItemName ?? string.Empty;
            Agg.Header.LatinName = ItemInfo?.LatinName;
            Agg.Header.UseLatinAsDefault = ItemInfo != null && ItemInfo.UseLatinAsDefault;
            Agg.Header.CategoryId = M.CategoryId;
            Agg.Header.ItemType = M.ItemType;
            // A missing item record is treated as active.
            Agg.Header.IsActive = ItemInfo == null || ItemInfo.IsActive;
            if (ItemInfo != null && ItemInfo.HasAccountSettings)
            {
                Agg.OperationalAccounts = new ItemOperationalAccountsDto
                {
                    RevenueAccountId = ItemInfo.RevenueAccountId,
                    ExpenseAccountId = ItemInfo.ExpenseAccountId,
                    CostCenterId = ItemInfo.CostCenterId,
                    RawMaterialInventoryAccountId = ItemInfo.RawMaterialInventoryAccountId,
                    UseDirectExpenseOnPurchase = ItemInfo.ExpenseAccountId > 0 && !(ItemInfo.RevenueAccountId > 0),
                    IsActive = ItemInfo.AccountsActive
                };
            }

            Agg.Units.Add(new ItemUnitDto
            {
                ItemUnitId = M.ItemUnitId,
                RowState = ItemEditRowState.Modified,
                UnitId = M.UnitId,
                PrimaryBarcode = M.UnitBarcode ?? string.Empty,
                UnitFactor = Cur.UnitFactor <= 0m ? 1m : Cur.UnitFactor,
                PurPrice = Ev.NewPurPrice,
                SalePrice1 = Ev.NewSale1,
                SalePrice2 = Ev.NewSale2,
                SalePrice3 = Ev.NewSale3,
                SalePrice4 = Ev.NewSale4,
                IsDefault = true
            });

            if (Ev.ApplyQty)
            {
                Agg.StoreLevels.Add(new ItemStoreLevelDto
                {
                    StoreId = i.StoreId,
                    ItemUnitId = M.ItemUnitId,
                    RowState = ItemEditRowState.Added,
                    OpeningQty = i.Qty,
                    OriginalOpeningQty = 0m
                });
            }

            return Agg;
        }

        /// <summary>
        /// Runs the item save validator and routes its issues: errors go to Errors, all other
        /// severities to Warnings, with no repeats. Callers pass the snapshot as the database
        /// checks.
        /// </summary>
        private static void Validate(IItemEditorDbChecks Checks, ItemEditorAggregate Agg, RowEvaluation Ev)
        {
            ItemValidationResult Val = new ItemSaveValidator(Checks).Validate(Agg);
            foreach (ItemValidationIssue Issue in Val.Issues)
            {
                string Message = Issue.Message ?? string.Empty;
                if (Issue.Severity == ItemValidationSeverity.Error)
                {
                    if (!Ev.Errors.Contains(Message)) Ev.Errors.Add(Message);
                }
                else if (!Ev.Warnings.Contains(Message))
                {
                    Ev.Warnings.Add(Message);
                }
            }
        }

        // ------------------------------------------------------------ batch checks

        /// <summary>
        /// Flags new rows that repeat a name, barcode or code within the batch, and rows
        /// that would update the same existing unit.
        /// </summary>
        public static Dictionary<int, List<string>> FindInBatchDuplicates(
            IList<RowInput> inputs, IList<RowEvaluation> evals, EvaluationOptions opt)
        {
            // Finds in-batch repeats. New rows are grouped by normalized name, barcode and code.
            // Existing rows allowed to update are grouped by target unit. Every row in a group of
            // two or more gets the message, including the first. New rows are not compared with
            // existing rows.
            Dictionary<int, List<string>> Out = new Dictionary<int, List<string>>();
            if (inputs == null || evals == null) return Out;
            Dictionary<string, List<int>> NameRows = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            Dictionary<string, List<int>> BarcodeRows = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<int>> CodeRows = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<int, List<int>> ExistingTargetRows = new Dictionary<int, List<int>>();

            // Tolerates lists of different lengths by only scanning the rows present in both.
            int N = Math.Min(inputs.Count, evals.Count);
            for (int r = 0; r < N; r++)
            {
                RowInput i = inputs[r];
                RowEvaluation e = evals[r];
                if (i == null || e == null) continue;

                if (e.IsExisting)
                {
                    // Only rows allowed to update count toward a shared existing target.
                    if (i.UpdateExisting && (opt == null || opt.CanEdit))
                        Add(ExistingTargetRows, e.Match.ItemUnitId, r);
                    continue;
                }

                // Names are compared after NormalizeName, so spelling variants count as the same
                // name. Barcodes and codes are compared ignoring case.
                string NameKey = NormalizeName(i.Name);
                if (NameKey.Length > 0) Add(NameRows, NameKey, r);

                string Bc = (i.Barcode ?? string.Empty).Trim();
                if (Bc.Length > 0) Add(BarcodeRows, Bc, r);

                string CodeKey = (i.Code ?? string.Empty).Trim();
                if (CodeKey.Length > 0) Add(CodeRows, CodeKey, r);
            }

            foreach (KeyValuePair<string, List<int>> P in NameRows.Where(p => p.Value.Count > 1))
                Mark(Out, P.Value, "اسم صنف مكرر داخل الملف: " + inputs[P.Value[0]].Name + " (ظهر " + P.Value.Count + " مرات) — كل صنف جديد بالملف سيُحفظ باسمه الخاص؛ أبقِ المكررات واحداً.");
            foreach (KeyValuePair<string, List<int>> P in BarcodeRows.Where(p => p.Value.Count > 1))
                Mark(Out, P.Value, "باركود مكرر داخل الملف: " + P.Key + " (ظهر " + P.Value.Count + " مرات وحُفظت أوائل الصفوف فقط).");
            foreach (KeyValuePair<string, List<int>> P in CodeRows.Where(p => p.Value.Count > 1))
                Mark(Out, P.Value, "كود صنف مكرر داخل الملف: " + P.Key + " (ظهر " + P.Value.Count + " مرات) — كود الصنف يجب أن يكون فريداً؛ أبقِ المكررات واحداً.");
            foreach (KeyValuePair<int, List<int>> P in ExistingTargetRows.Where(p => p.Value.Count > 1))
                Mark(Out, P.Value, "الصنف «" + evals[P.Value[0]].Match.ItemName + "» مكرر داخل الملف (ظهر " + P.Value.Count
                    + " مرات). كل صف سيأخذ رصيداً افتتاحياً مستقلاً ويحيد سعر الشراء فيتشوّه المتوسط — أبقِ صفاً واحداً.");

            return Out;
        }

        /// <summary>
        /// Appends the row index to the key's list, creating the list on first use.
        /// </summary>
        private static void Add(Dictionary<string, List<int>> Map, string Key, int RowIndex)
        {
            if (!Map.TryGetValue(Key, out List<int> List))
            {
                List = new List<int>(1);
                Map[Key] = List;
            }
            List.Add(RowIndex);
        }

        private static void Add(Dictionary<int, List<int>> Map, int Key, int RowIndex)
        {
            if (!Map.TryGetValue(Key, out List<int> List))
            {
                List = new List<int>(1);
                Map[Key] = List;
            }
            List.Add(RowIndex);
        }

        /// <summary>
        /// Adds the message to each listed row, so a row in several groups collects several
        /// messages.
        /// </summary>
        private static void Mark(Dictionary<int, List<string>> Out, List<int> RowIndexes, string Message)
        {
            foreach (int RowIndex in RowIndexes)
            {
                if (!Out.TryGetValue(RowIndex, out List<string> List))
                {
                    List = new List<string>();
                    Out[RowIndex] = List;
                }
                List.Add(Message);
            }
        }

        /// <summary>
        /// Builds the audit text: the counts, source and batch, then one line per saved row. It
        /// stops at 300 rows or 30000 characters and then appends the number of rows not listed.
        /// </summary>
        private static string BuildAuditDetail(BatchSaveResult BSR, SaveContext ctx)
        {
            StringBuilder Sb = new StringBuilder();
            Sb.Append("إدخال جماعي سريع: جديد=").Append(BSR.Created).Append(" تحديث=").Append(BSR.Updated).Append(" مرفوض=").Append(BSR.Rejected).Append(" متجاوز=").Append(BSR.Skipped).Append('.');
            if (!string.IsNullOrWhiteSpace(ctx.SourceLabel)) Sb.Append(" المصدر=").Append(ctx.SourceLabel.Trim()).Append('.');
            if (BSR.OpeningBatchRef > 0) Sb.Append(" دفعة_الرصيد_الافتتاحي=").Append(BSR.OpeningBatchRef.ToString(CultureInfo.InvariantCulture)).Append('.');
            int Shown = 0;
            foreach (RowOutcome O in BSR.Rows)
            {
                if (O.Kind != RowOutcomeKind.Created && O.Kind != RowOutcomeKind.Updated) continue;
                if (Shown >= 300 || Sb.Length >= 30000)
                {
                    int Remain = BSR.Created + BSR.Updated - Shown;
                    Sb.AppendLine().Append("(+").Append(Remain).Append("صنف مسجلة أعداد في هذه العملية فقط)");
                    break;
                }
                Sb.AppendLine();
                if (O.Kind == RowOutcomeKind.Created)
                {
                    Sb.Append("صنف#").Append(O.ItemId).Append("|").Append(O.ItemName).Append("|باركود:").Append(O.Barcode ?? string.Empty);
                    if (O.OpeningQty > 0m) Sb.Append("|افتتاحي:").Append(FormatQty(O.OpeningQty)).Append("×").Append(FormatQty(O.OpeningCost));
                }
                else
                {
                    Sb.Append("تحديث#").Append(O.ItemId).Append("|").Append(O.ItemName).Append("|").Append(O.Changes ?? string.Empty);
                }
                Shown++;
            }
            return Sb.ToString();
        }

        // ----------------------------------------------------------- helpers

        public static bool IsExampleName(string name)
        {
            // True for the prefix alone or the prefix followed by a non-letter. Example: the
            // prefix followed by " 1" is true, and followed by another letter is false.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("مثال", StringComparison.Ordinal)) return false;
            return name.Length == 4 || !char.IsLetter(name[4]);
        }

        public static string NormalizeSpaces(string value)
        {
            // Trims the value and collapses each run of whitespace into a single space.
            return Regex.Replace((value ?? string.Empty).Trim(), "\\s+", " ");
        }

        // Grouping key: folds alef-hamza, ta marbuta and alef maksura spelling variants,
        // collapses spaces and upper-cases.
        public static string NormalizeName(string value)
        {
            // Used for in-batch name grouping and for the name-difference note on updates.
            string S = (value ?? string.Empty).Trim();
            if (S.Length == 0) return string.Empty;
            StringBuilder Sb = new StringBuilder(S.Length);
            bool InSpace = false;
            foreach (char C0 in S)
            {
                char C = C0;
                if (C == '\u0623' || C == '\u0625' || C == '\u0622')
                    C = '\u0627'; // alef variants
                else if (C == '\u0629') C = '\u0647'; // ta marbuta -> ه (spelling variant)
                else if (C == '\u0649') C = '\u064A'; // مقصورة → ي (spelling)
                // Runs of whitespace collapse into one space, so the result has no doubled spaces.
                if (char.IsWhiteSpace(C))
                {
                    if (!InSpace) { InSpace = true; Sb.Append(' '); }
                }
                else { InSpace = false; Sb.Append(C); }
            }
            return Sb.ToString().Trim().ToUpperInvariant();
        }

        /// <summary>Increments a numeric barcode, keeping its width.</summary>
        public static string IncBarcode(string last)
        {
            // Blank input returns a fixed text, and non-numeric input is returned unchanged.
            if (string.IsNullOrWhiteSpace(last)) return "باركود الصنف";
            if (!last.All(char.IsDigit)) return last;
            int Width = last.Length;
            long N;
            // More digits than a long can hold fails the parse, so N becomes 0 and the result is
            // "1" padded. Example: "000123" gives "000124", and "999" gives "1000", growing by one
            // digit.
            if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out N)) N = 0;
            N++;
            return N.ToString(CultureInfo.InvariantCulture).PadLeft(Width, '0');
        }

        public static string FormatQty(decimal value)
        {
            return value.ToString(MelroliaCurrencyPolicyService.InvariantNumberFormatCode, CultureInfo.InvariantCulture);
        }

        private static decimal Round4(decimal n)
        {
            // Four-decimal rounding with midpoints away from zero; NumberDiffers relies on it.
            return decimal.Round(n, 4, MidpointRounding.AwayFromZero);
        }

        private static object Cell(DataRow r, string column)
        {
            // A missing column and DBNull both read as null, so an absent column behaves like an
            // empty cell.
            if (r == null || r.Table == null || !r.Table.Columns.Contains(column)) return null;
            object v = r[column];
            return v == DBNull.Value ? null : v;
        }

        private static string Str(object v)
        {
            return v == null || v == DBNull.Value ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: "0" and 0 give false; "1", 2 and true give true; unparseable text gives false.
        /// </summary>
        private static bool ToBool(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            if (v is bool) return (bool)v;
            decimal d;
            return TryToDecimal(v, out d) && d != 0m;
        }

        /// <summary>
        /// Numeric and bool values convert directly. Doubles outside the decimal range, NaN or
        /// infinity fail. Other values are parsed as trimmed text through
        /// FormKit.TryParseUserDecimal.
        /// </summary>
        private static bool TryToDecimal(object v, out decimal dec)
        {
            dec = 0m;
            if (v == null || v == DBNull.Value) return false;
            if (v is decimal) { dec = (decimal)v; return true; }
            if (v is int) { dec = (int)v; return true; }
            if (v is long) { dec = (long)v; return true; }
            if (v is short) { dec = (short)v; return true; }
            if (v is byte) { dec = (byte)v; return true; }
            if (v is ulong) { dec = (ulong)v; return true; }
            if (v is bool) { dec = (bool)v ? 1m : 0m; return true; }
            if (v is double)
            {
                double dbl = (double)v;
                if (double.IsNaN(dbl) || double.IsInfinity(dbl)) return false;
                if (dbl > (double)decimal.MaxValue || dbl < (double)decimal.MinValue) return false;
                dec = (decimal)dbl;
                return true;
            }
            if (v is float)
            {
                float flt = (float)v;
                if (float.IsNaN(flt) || float.IsInfinity(flt)) return false;
                dec = (decimal)flt;
                return true;
            }
            string Text = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            if (Text.Length == 0) return false;
            return RalveDor.AppForms.WpfNative.FormKit.TryParseUserDecimal(Text, out dec);
        }

        /// <summary>
        /// Out-of-range or unparseable values give 0. Rounding is to even: 2.5 gives 2 and 3.5
        /// gives 4.
        /// </summary>
        private static int ToInt(object v)
        {
            decimal d;
            if (!TryToDecimal(v, out d)) return 0;
            if (d > int.MaxValue || d < int.MinValue) return 0;
            return (int)Math.Round(d, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Unparseable or missing values give 0, so the price and quantity rules treat them as not
        /// entered.
        /// </summary>
        private static decimal ToNum(object v)
        {
            decimal d;
            return TryToDecimal(v, out d) ? d : 0m;
        }
    }
}
