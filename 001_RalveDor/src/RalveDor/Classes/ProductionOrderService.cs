/*
 * Plans, previews, posts and cancels production orders that turn a product's composition
 * components into finished output in one store. A preview scales each component by runs and waste,
 * prices it, checks stock and sets CanPost. PostOrder re-checks stock in a transaction, writes or
 * finalizes the order row, consumes components, receives the output batch, records stock
 * movements, saves a balanced journal and links it to the order. Planning saves the preview
 * without stock or journal effects, status changes stay among planned statuses, and cancellation
 * reverses posted effects. Posting and planning serialize on one named MySQL lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Settings;
using RalveDor.Models;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    /// <summary>
    /// PostOrder, CreatePlannedOrder, SetOrderStatus and CancelOrder catch exceptions and return
    /// them as Message on a PostResult. The preview methods turn only user-facing validations into
    /// BlockReason, and the lookup queries let exceptions propagate.
    /// </summary>
    public sealed class ProductionOrderService
    {
        /// <summary>
        /// Used by the lookups, planning, status changes and the item checks. Posting and
        /// cancelling use the Regs object's own helper or the caller's sharedDb instead, so their
        /// queries may go through a different DatabaseAccess instance than this one.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public const string RunMarkerPrefix = "[PRODUCTION_ORDER]";
        /// <summary>
        /// Returned, or thrown as a user-facing error, when an order carries extra cost but neither
        /// the transfer/materials role pair resolves nor a manual extraCostAccountId was given.
        /// Without one of them the extra cost would have no credit line.
        /// </summary>
        private const string ExtraCostAccountMissingMessage = "أدخِل حساب حساب مقابل الإضافة اليدوية أو اربط دوري «تصنيع بالتحويل/بالمعالجة» في شاشة الإعدادات (جدول الحسابات).";

        /// <summary>
        /// Stamped as RegHeadType on every posting journal header. It is also the header-type
        /// filter when the variance balance for an order is read. Cancellation writes its reversal
        /// under a different type.
        /// </summary>
        public const int ProductionRegHeadType = 74;

        /// <summary>
        /// Name passed to MySQL GET_LOCK and RELEASE_LOCK. PostOrder, when not given a shared
        /// helper, and CreatePlannedOrder hold it while they allocate order codes and write rows.
        /// Two sessions using the same name therefore run those steps one after the other.
        /// </summary>
        public const string ProductionLockName = "melrolia_production_order";

        /// <summary>
        /// Statuses an order can hold while still unposted. Membership here decides whether
        /// PostOrder may finalize an existing order, whether SetOrderStatus accepts both the old
        /// and the new value, and whether CancelOrder only marks the row instead of reversing stock
        /// and journals. The produced status is in the list, so a produced order is still treated
        /// as planned.
        /// </summary>
        public static readonly string[] PlannedStatuses = new string[]
        {
            UiStrings.PlannedStatusDraft(),
            UiStrings.PlannedStatusScheduled(),
            UiStrings.PlannedStatusProduced()
        };

        public void EnsureSchema()
        {
        }

        /// <summary>الأصناف المصنَّعة فقط (التي لها تقرير تكوين فعّال).</summary>
        public DataTable GetProducibleProducts()
        {
            DataTable dt = new DataTable();
            // Only active compositions with at least one component row are returned, and
            // ComponentCount repeats that count per row. ProductDisplay falls back to '#' plus the
            // item id when ItemCode is empty or null. For example, an empty code, id 15 and name
            // 'Paste' give '#15 - Paste'. The composition's receipt head id is exposed as
            // CompositionRegHeadID.
            _db.GetData(@"
                SELECT pc.ReceiptRegHeadID AS CompositionRegHeadID, pc.ProductItemUnitID,
                       CONCAT(IFNULL(NULLIF(i.ItemCode,''), CONCAT('#', i.ItemsID)), ' - ', i.ItemName) AS ProductDisplay,
                       pc.OutputQty,
                       (SELECT COUNT(1) FROM melrolia_item_receipt_component c WHERE c.ReceiptRegHeadID = pc.ReceiptRegHeadID) AS ComponentCount
                FROM melrolia_item_composition pc
                INNER JOIN tbl_items_list i ON i.ItemsID = pc.ProductItemUnitID
                WHERE pc.IsActive = 1
                  AND EXISTS (SELECT 1 FROM melrolia_item_receipt_component c
                              WHERE c.ReceiptRegHeadID = pc.ReceiptRegHeadID)
                ORDER BY i.ItemName;",
                null, dt);
            return dt;
        }

        public DataTable GetStoresLookup()
        {
            DataTable dt = new DataTable();
            // Only active stores, sorted by name. UnitStoreID is the key the posting and planning
            // methods take as storeId.
            _db.GetData("SELECT UnitStoreID, StoreName FROM tbl_stores_units WHERE IsActive = 1 ORDER BY StoreName;", null, dt);
            return dt;
        }

        /// <summary>
        /// معاينة قبل الحفظ + فحص الرصيد: لا ترحيل إن كان قيد مكوّن سيسحب رصيده إلى السالب.
        /// </summary>
        public PreviewResult BuildPreview(int productItemUnitId, decimal qty, int storeId, decimal extraCost, DateTime orderDate)
        {
            // ExtraCost is clamped at zero, so a negative manual extra cost never lowers
            // TotalCost. The first failing check sets BlockReason and returns with CanPost false
            // and no lines.
            PreviewResult result = new PreviewResult { ProductItemUnitID = productItemUnitId, Qty = qty, ExtraCost = Math.Max(0m, extraCost) };
            EnsureSchema();
            if (productItemUnitId <= 0) { result.BlockReason = "اختر المنتج."; return result; }
            if (qty <= 0) { result.BlockReason = "أدخل كمية الإنتاج."; return result; }
            if (storeId <= 0) { result.BlockReason = "اختر المخزن."; return result; }

            // A user-facing validation raised by the fiscal-year check for the order date becomes
            // the block reason. Any other exception propagates to the caller.
            try { new FiscalYear().EnsureOpenYearForDate(orderDate.Date); }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex)) { result.BlockReason = ex.Message; return result; }

            InvoiceItemBehaviorResolverService resolver = new InvoiceItemBehaviorResolverService();
            // outputQty is the quantity one recipe run yields; the loaded component lines describe
            // one such run.
            decimal outputQty = resolver.LoadCompositionOutputQty(productItemUnitId, 2);
            List<ResolvedCompositionLine> components = resolver.LoadCompositionLines(productItemUnitId, 2, 0);
            if (components == null || components.Count == 0)
            { result.BlockReason = "لا يحوي تقرير تكوين هذا الصنف مكوّنات."; return result; }

            // Converts the requested quantity into recipe runs. Example: qty 250 with outputQty
            // 100 gives 2.5 runs. If outputQty is zero or negative the divisor becomes 1, so qty
            // itself is used as the multiplier.
            decimal recipeBatches = qty / (outputQty <= 0 ? 1m : outputQty);

            return BuildPreview(result, components, recipeBatches, storeId, orderDate);
        }

        /// <summary>
        /// معاينة من مكوّنات تقرير فعّال (مثلاً «من خلط سابق»).
        /// </summary>
        public PreviewResult BuildPreviewFromComponents(int productItemUnitId, decimal qty, int storeId,
            DateTime orderDate, IList<ResolvedCompositionLine> components)
        {
            // Unlike BuildPreview, extra cost starts at zero here. PostOrder may later fill it
            // from a planned order's charges.
            PreviewResult result = new PreviewResult { ProductItemUnitID = productItemUnitId, Qty = qty, ExtraCost = 0m };
            EnsureSchema();
            if (productItemUnitId <= 0) { result.BlockReason = "اختر المنتج."; return result; }
            if (qty <= 0) { result.BlockReason = "أدخل كمية الإنتاج."; return result; }
            if (storeId <= 0) { result.BlockReason = "اختر المخزن."; return result; }

            // Any exception type marked user-facing is turned into the block reason here, not only
            // OperationCanceledException.
            try { new FiscalYear().EnsureOpenYearForDate(orderDate.Date); }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex)) { result.BlockReason = ex.Message; return result; }

            if (components == null || components.Count == 0)
            { result.BlockReason = "لا توجد مكوّنات محمّلة من تقرير التكوين الفعّال."; return result; }

            // A composition that lists its own product as a component is rejected before any stock
            // or cost lookup.
            if (components.Any(c => c != null && c.ComponentItemUnitID == productItemUnitId))
            { result.BlockReason = "تقرير التكوين غير صالح: الناتج مدرج ضمن مكوّناته."; return result; }

            // Null entries are dropped after the self-reference check, which already skips them.
            List<ResolvedCompositionLine> loadedComponents = components
                .Where(c => c != null)
                .ToList();

            // qty is passed through unchanged as the run multiplier. Each supplied line's Qty is
            // therefore scaled by the requested quantity directly, not by qty divided by a recipe
            // output quantity.
            return BuildPreview(result, loadedComponents, qty, storeId, orderDate);
        }

        /// <summary>
        /// Shared tail of both preview paths. For each component it computes the required quantity
        /// with waste, prices it for that quantity, reads available stock and records warnings. It
        /// then applies the blocking rules in this order: no usable lines, any shortage, zero total
        /// cost, any line without a unit cost. CanPost is set only when all of them pass. Warnings
        /// are collected even for previews that end up blocked.
        /// </summary>
        private PreviewResult BuildPreview(PreviewResult result, IList<ResolvedCompositionLine> components,
            decimal recipeBatches, int storeId, DateTime orderDate)
        {
            InventoryMovements balanceSvc = new InventoryMovements();
            foreach (ResolvedCompositionLine comp in components)
            {
                // Required quantity is recipe qty × runs × (1 + waste%/100), rounded to 5
                // decimals. Example: Qty 4, 2.5 runs and WastePct 10 give 4 × 2.5 × 1.1 =
                // 11.00000. A negative waste percentage is treated as 0.
                decimal lineQty = Math.Round(comp.Qty * recipeBatches * (1m + Math.Max(0m, comp.WastePct) / 100m), 5, MidpointRounding.AwayFromZero);
                // Lines that round to zero or below are left out of the preview, and therefore out
                // of posting, costing and the saved order lines.
                if (lineQty <= 0m) continue;
                // The unit cost is resolved for the quantity actually drawn on the order date, so
                // it can depend on how much is needed.
                decimal unitCost = ResolveCompositionCost(comp.ComponentItemUnitID, storeId, lineQty, orderDate);
                decimal availableQty = balanceSvc.GetAvailableQty(storeId, comp.ComponentItemUnitID, false);
                // TotalCost keeps 7 decimals; rounding to 3 happens only when PreviewResult sums
                // the lines. IsRawMaterial is looked up per component and later selects the
                // raw-materials account at posting.
                PreviewLine pl = new PreviewLine
                {
                    ComponentItemUnitID = comp.ComponentItemUnitID,
                    ComponentDisplay = comp.ComponentDisplay,
                    RequiredQty = lineQty,
                    AvailableQty = availableQty,
                    UnitCost = unitCost,
                    TotalCost = Math.Round(lineQty * unitCost, 7, MidpointRounding.AwayFromZero),
                    IsRawMaterial = IsRawMaterialComponent(comp.ComponentItemUnitID)
                };
                result.Lines.Add(pl);
                // A shortage and a missing cost each add a warning without stopping the loop, so
                // the caller sees every problem line at once.
                if (!pl.Sufficient)
                { result.Warnings.Add($"«{comp.ComponentDisplay}» يحتاج {lineQty:n3} والمتاح {availableQty:n3}."); }
                if (unitCost <= 0m)
                { result.Warnings.Add($"تكلفة «{comp.ComponentDisplay}» غير محددة."); }
            }

            // Reached when every component line rounded to zero or below.
            if (result.Lines.Count == 0)
            { result.BlockReason = "لا توجد مكوّنات صالحة في التقرير."; return result; }

            // Display text is resolved only once at least one line exists. Earlier blocked returns
            // leave ProductDisplay null.
            result.ProductDisplay = ResolveItemDisplay(result.ProductItemUnitID);
            // Any insufficient line blocks posting. The block text appends the warnings that start
            // with the given prefix, followed by the shared shortage suffix.
            if (result.Lines.Any(l => !l.Sufficient))
            { result.BlockReason = "تغيّر تقرير تكوين المكوّنات. أعيدي معاينة الأمر لإعداد الخلطة من جديد."
                + string.Join("\n", result.Warnings.Where(w => w.StartsWith("تغيّر"))) + UiStrings.ShortageReasonSuffix(); return result; }
            // TotalCost includes ExtraCost, so this blocks only when components and extra cost
            // together round to zero.
            if (result.TotalCost <= 0m) { result.BlockReason = "إجمالي تكلفة المكوّنات صفر."; return result; }

            // This point is reached with a positive total. It catches lines priced at zero while
            // other lines or the extra cost keep the total above zero.
            List<string> missingComponentCosts = result.Lines
                .Where(l => l.RequiredQty > 0m && l.UnitCost <= 0m)
                .Select(l => l.ComponentDisplay)
                .ToList();
            if (missingComponentCosts.Count > 0)
            {
                result.BlockReason = "تكلفة مكوّنات تصنيع الخلطة غير محددة: "
                    + Environment.NewLine + string.Join(Environment.NewLine, missingComponentCosts.Select(s => UiStrings.PayTypeSeparator() + s))
                    + Environment.NewLine + "أعمدة التكلفة في Tbl_Items_Details يجب أن تكون سجلًا حيًا."
                    + Environment.NewLine + "أعيدي مسح الحقول ثم اختيار مصدر المعالجة مرة أخرى.";
                return result;
            }

            // CanPost stays false on every other path, and PostOrder refuses any preview without
            // it.
            result.CanPost = true;
            return result;
        }

        /// <summary>
        /// Posts a previewed order. With plannedOrderId &gt; 0 it finalizes that existing planned
        /// order; otherwise it inserts a new posted order. The work from the stock re-check to
        /// linking the journal runs inside one InTransaction callback. Exceptions thrown there
        /// reach the catch blocks at the end and become Message.
        /// </summary>
        public PostResult PostOrder(PreviewResult preview, int storeId, DateTime orderDate, int extraCostAccountId, string notes, int userId,
            long plannedOrderId = 0, string outputBatchNo = null, DateTime? outputProductionDate = null, DateTime? outputExpiryDate = null,
            int costCenterId = 0, DatabaseAccess sharedDb = null)
        {
            PostResult result = new PostResult();
            try
            {
                EnsureSchema();
                // The sector-archive check applies only to new documents; finalizing an existing
                // planned order skips it.
                if (plannedOrderId <= 0)
                {
                    try { MelroliaSectorArchive.EnsureCanCreateNewSectorDocument("Production"); }
                    catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                    { result.Message = ex.Message; return result; }
                }
                // When the preview cannot post, its own BlockReason is returned; a null preview
                // gets a generic message.
                if (preview == null || !preview.CanPost)
                { result.Message = preview?.BlockReason ?? "لا معاينة صالحة."; return result; }

                var settings = new PostingAccountSettingsService();
                // absorbedByRole is true only when both the transfer and materials roles resolve
                // to direct accounts. In that case extra cost is credited to the transfer account
                // and no manual account is needed.
                bool absorbedByRole = ResolveProductionRoles(settings, out int transferAccountId, out int materialsAccountId);
                // Checked again inside the transaction for planned orders, because their service
                // charges can raise ExtraCost after this point.
                if (preview.ExtraCost > 0m && !absorbedByRole && extraCostAccountId <= 0)
                { result.Message = ExtraCostAccountMissingMessage; return result; }

                Regs reg = new Regs();
                // With sharedDb the Regs object saves its journal through the caller's helper, so
                // posting runs on the caller's database access, and the lock step below is
                // skipped.
                if (sharedDb != null)
                {
                    reg.xClsDb = sharedDb;
                }
                DatabaseAccess regDb = reg.xClsDb;
                regDb.InConnection(() =>
                {
                    bool borrowed = sharedDb != null;
                    // GET_LOCK waits up to 30 seconds and returns 1 on success, 0 on timeout or
                    // NULL on error; anything but 1 stops the post with a busy message. A borrowed
                    // helper is treated as already locked. The lock belongs to the MySQL session,
                    // and acquire and release both run inside this InConnection callback.
                    object lockScalar = borrowed ? (object)1 : regDb.ExecuteScalar(
                        "SELECT GET_LOCK('" + ProductionLockName + "', 30);", null);
                    if (lockScalar == null || lockScalar == DBNull.Value || Convert.ToInt32(lockScalar) != 1)
                    { result.Message = "تعذر أخذ قفل الترحيل (نظام مشغول). أعد المحاولة."; return; }
                    try
                    {
                    // The fiscal year, product account, component accounts, extra-cost credit
                    // account and cost center are all resolved before the transaction starts. A
                    // failure in any of them happens before any order, stock or journal row is
                    // written.
                    FiscalYear fyYear = new FiscalYear();
                    int fyId = fyYear.EnsureOpenYearForDate(orderDate.Date);
                    // The product's debit account uses the raw-materials role if its item type
                    // marks it raw. Otherwise it uses the manufactured role, because
                    // isManufactured is passed as true.
                    int accProduct = ResolveRequiredAccount(settings, preview.ProductItemUnitID, IsRawMaterialComponent(preview.ProductItemUnitID), true);
                    // Each distinct component is resolved once; repeated component ids share the
                    // cached account.
                    Dictionary<int, int> componentAccounts = new Dictionary<int, int>();
                    foreach (PreviewLine pl in preview.Lines)
                    {
                        if (!componentAccounts.ContainsKey(pl.ComponentItemUnitID))
                        { componentAccounts[pl.ComponentItemUnitID] = ResolveRequiredAccount(settings, pl.ComponentItemUnitID, pl.IsRawMaterial, IsManufacturedComponent(pl.ComponentItemUnitID)); }
                    }
                    // Extra cost is credited to the transfer account when the roles absorb it, and
                    // to the manual account otherwise. The same id is stored on the order row, as
                    // NULL when it is zero.
                    int extraCreditAccountId = absorbedByRole ? transferAccountId : extraCostAccountId;
                    // Cost center priority is the explicit costCenterId, then the one stored on
                    // the planned order, then the transfer role's cost center. Zero means no cost
                    // center is stamped on the order, movements or journal rows.
                    int orderCenterId = ResolveOrderCostCenter(regDb, settings, plannedOrderId, costCenterId);
                    bool stampOrderCenter = orderCenterId > 0;
                    regDb.InTransaction((conn, tx) =>
                    {
                        // When the costing engine is on, actual component costs come from consumed
                        // layers. They replace the preview costs for the saved lines, the journal
                        // and the output unit cost.
                        bool costingEnabled = ItemCostingEngine.IsEnabled();
                        decimal engineComponentsCost = 0m;
                        // Credits summed per component account, later rounded and balanced against
                        // componentsCost.
                        Dictionary<int, decimal> creditByAccount = new Dictionary<int, decimal>();
                        string orderCode;
                        long orderId;

                        // Stock is checked again inside the transaction because it may have
                        // changed since the preview. Any shortfall beyond 0.00001 throws and
                        // aborts the post. Example: 9.99999 on hand against 10 required passes;
                        // 9.9999 does not.
                        foreach (PreviewLine pl in preview.Lines)
                        {
                            object balanceScalar = regDb.ExecuteScalar(InventoryBalanceSql.ScalarForUnitStore(true), new MySqlParameter[]
                            {
                                new MySqlParameter(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = storeId },
                                new MySqlParameter(UiStrings.ItemUnitIdParameter(), MySqlDbType.Int32) { Value = pl.ComponentItemUnitID }
                            });
                            decimal onHand = balanceScalar == null || balanceScalar == DBNull.Value ? 0m : Convert.ToDecimal(balanceScalar);
                            if (onHand + 0.00001m < pl.RequiredQty)
                            { throw new InvalidOperationException(string.Format(UiStrings.ComponentShortfallFormat(), pl.ComponentDisplay, pl.RequiredQty, onHand)); }
                        }

                        // outputQty starts as the requested quantity and may be replaced by the
                        // planned order's recorded output. deductedCost can be non-zero only for
                        // planned orders.
                        decimal outputQty = preview.Qty;
                        decimal deductedCost = 0m;
                        if (plannedOrderId > 0)
                        {
                            DataTable plannedTable = new DataTable();
                            regDb.GetData(UiStrings.SelectPlannedOrderForPostSql(), new MySqlParameter[]
                            {
                                new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = plannedOrderId }
                            }, plannedTable);
                            if (plannedTable.Rows.Count == 0)
                            { throw new InvalidOperationException(UiStrings.PlannedOrderNotFound()); }
                            string plannedStatus = Convert.ToString(plannedTable.Rows[0][UiStrings.StatusColumn()]);
                            // Only orders still in a planned status can be finalized; an already
                            // posted or cancelled order throws here.
                            if (Array.IndexOf(PlannedStatuses, plannedStatus) < 0)
                            { throw new InvalidOperationException(UiStrings.PlannedOrderStatusPrefix() + plannedStatus + UiStrings.PlannedOrderStatusSuffix()); }
                            orderCode = Convert.ToString(plannedTable.Rows[0][UiStrings.OrderCodeColumn()]);
                            orderId = plannedOrderId;
                            decimal serviceChargeTotal = Convert.ToDecimal(plannedTable.Rows[0][UiStrings.ServiceChargeColumn()]);
                            decimal weightedFinishedTotal = Convert.ToDecimal(plannedTable.Rows[0][UiStrings.WeightedChargeColumn()]);
                            deductedCost = Convert.ToDecimal(plannedTable.Rows[0][UiStrings.DeductedCostColumn()]);
                            decimal plannedOutputQty = Convert.ToDecimal(plannedTable.Rows[0][UiStrings.OutputQtyColumn()]);
                            decimal productionSheetQty = Convert.ToDecimal(plannedTable.Rows[0][UiStrings.SheetQtyColumn()]);

                            // If the caller supplied no extra cost, the planned service and
                            // weighted charges become the extra cost, rounded to 3 decimals.
                            // Example: 12.3454 and 3 give 15.345. This changes the caller's
                            // preview object, so TotalCost and UnitCost read later include it.
                            if (preview.ExtraCost <= 0m)
                            {
                                if (serviceChargeTotal > 0m || weightedFinishedTotal > 0m)
                                { preview.ExtraCost = Math.Round(serviceChargeTotal + weightedFinishedTotal, 3, MidpointRounding.AwayFromZero); }
                            }
                            if (preview.ExtraCost > 0m && !absorbedByRole && extraCostAccountId <= 0)
                            { throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(ExtraCostAccountMissingMessage)); }

                            // Output quantity takes the planned output quantity if it is positive.
                            // Otherwise, for a produced order, it takes the summed finished-goods
                            // quantity, which falls back to preview.Qty when that sum is NULL. A
                            // zero or negative sum throws. Other statuses keep preview.Qty.
                            if (plannedOutputQty > 0m)
                            {
                                outputQty = plannedOutputQty;
                            }
                            else if (plannedStatus == UiStrings.PlannedStatusProduced())
                            {
                                decimal producedQty = ReadFinishedGoodsLayerProducedQty(regDb, plannedOrderId, preview.Qty);
                                if (producedQty <= 0m)
                                { throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.ProducedQtyMissing())); }
                                outputQty = producedQty;
                            }

                            // Net cost subtracts the planned deducted cost and never goes below
                            // zero. Example: total 100, deducted 10 and output 30 give 90 / 30 =
                            // 3.00000. This is the figure written on finalize; with the costing
                            // engine on, the cost update further down can replace it.
                            decimal plannedNetCost = Math.Max(0m, preview.TotalCost - deductedCost);
                            decimal plannedUnitCost = outputQty > 0m ? Math.Round(plannedNetCost / outputQty, 5, MidpointRounding.AwayFromZero) : 0m;
                            List<MySqlParameter> finalizeParams = new List<MySqlParameter>
                            {
                                new MySqlParameter(UiStrings.ProductParameter(), MySqlDbType.Int32) { Value = preview.ProductItemUnitID },
                                new MySqlParameter(UiStrings.StoreParameter(), MySqlDbType.Int32) { Value = storeId },
                                new MySqlParameter(UiStrings.QtyParameter(), MySqlDbType.Decimal) { Value = outputQty },
                                new MySqlParameter(UiStrings.ComponentsCostParameter(), MySqlDbType.Decimal) { Value = preview.ComponentsCost },
                                new MySqlParameter(UiStrings.ExtraCostParameter(), MySqlDbType.Decimal) { Value = preview.ExtraCost },
                                new MySqlParameter(UiStrings.ExtraCostAccountParameter(), MySqlDbType.Int32) { Value = extraCreditAccountId > 0 ? (object)extraCreditAccountId : DBNull.Value },
                                new MySqlParameter(UiStrings.TotalCostParameter(), MySqlDbType.Decimal) { Value = preview.TotalCost },
                                new MySqlParameter(UiStrings.UnitCostParameter(), MySqlDbType.Decimal) { Value = plannedUnitCost },
                                new MySqlParameter(UiStrings.OutputQtyParameter(), MySqlDbType.Decimal) { Value = outputQty },
                                new MySqlParameter(UiStrings.SheetQtyParameter(), MySqlDbType.Decimal) { Value = productionSheetQty },
                                new MySqlParameter(UiStrings.DeductedCostParameter(), MySqlDbType.Decimal) { Value = deductedCost },
                                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fyId },
                                new MySqlParameter(UiStrings.CreatedDateParameter(), MySqlDbType.Date) { Value = orderDate.Date },
                                new MySqlParameter(UiStrings.NotesParameter(), MySqlDbType.VarChar) { Value = (object)notes ?? DBNull.Value },
                                new MySqlParameter(UiStrings.UserIdParameter(), MySqlDbType.Int32) { Value = userId },
                                new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = plannedOrderId }
                            };
                            // The optional cost-center assignment is spliced between the update
                            // text and its WHERE clause. Its parameter is added only in the same
                            // case, which keeps the SQL text and the parameters in step.
                            if (stampOrderCenter)
                            {
                                finalizeParams.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = orderCenterId });
                            }
                            regDb.RunSql(UiStrings.FinalizePlannedOrderSql() + (stampOrderCenter ? UiStrings.CostCenterAssignment() : string.Empty) + UiStrings.FinalizePlannedOrderWhere(),
                                finalizeParams.ToArray());
                            // Runs against the planned order's existing lines before the posted
                            // component lines below are inserted under the same order id.
                            regDb.RunSql(UiStrings.ResetPlannedOrderLinesSql(), new MySqlParameter[]
                            {
                                new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = plannedOrderId }
                            });
                        }
                        else
                        {
                            // A new order code is taken inside the transaction while this call
                            // holds the production lock, so the sequence read and the insert that
                            // follows are not interleaved with another post.
                            orderCode = GetNextOrderCode(regDb, orderDate);
                            List<MySqlParameter> prms = new List<MySqlParameter>
                            {
                                new MySqlParameter(UiStrings.OrderCodeParameter(), MySqlDbType.VarChar) { Value = orderCode },
                                new MySqlParameter(UiStrings.ProductParameter(), MySqlDbType.Int32) { Value = preview.ProductItemUnitID },
                                new MySqlParameter(UiStrings.StoreParameter(), MySqlDbType.Int32) { Value = storeId },
                                new MySqlParameter(UiStrings.QtyParameter(), MySqlDbType.Decimal) { Value = preview.Qty },
                                new MySqlParameter(UiStrings.OutputBatchNoParameter(), MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(outputBatchNo) ? DBNull.Value : (object)outputBatchNo.Trim() },
                                new MySqlParameter(UiStrings.OutputProductionDateParameter(), MySqlDbType.Date) { Value = outputProductionDate.HasValue ? (object)outputProductionDate.Value.Date : DBNull.Value },
                                new MySqlParameter(UiStrings.OutputExpiryDateParameter(), MySqlDbType.Date) { Value = outputExpiryDate.HasValue ? (object)outputExpiryDate.Value.Date : DBNull.Value },
                                new MySqlParameter(UiStrings.ComponentsCostParameter(), MySqlDbType.Decimal) { Value = preview.ComponentsCost },
                                new MySqlParameter(UiStrings.ExtraCostParameter(), MySqlDbType.Decimal) { Value = preview.ExtraCost },
                                new MySqlParameter(UiStrings.ExtraCostAccountParameter(), MySqlDbType.Int32) { Value = extraCreditAccountId > 0 ? (object)extraCreditAccountId : DBNull.Value },
                                new MySqlParameter(UiStrings.TotalCostParameter(), MySqlDbType.Decimal) { Value = preview.TotalCost },
                                new MySqlParameter(UiStrings.UnitCostParameter(), MySqlDbType.Decimal) { Value = preview.UnitCost },
                                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fyId },
                                new MySqlParameter(UiStrings.CreatedDateParameter(), MySqlDbType.Date) { Value = orderDate.Date },
                                new MySqlParameter(UiStrings.NotesParameter(), MySqlDbType.VarChar) { Value = (object)notes ?? DBNull.Value },
                                new MySqlParameter(UiStrings.UserIdParameter(), MySqlDbType.Int32) { Value = userId }
                            };
                            if (stampOrderCenter)
                            {
                                prms.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = orderCenterId });
                            }
                            // The optional cost-center column and value fragments are added
                            // together, so the column list and the value list stay the same
                            // length.
                            regDb.RunSql(UiStrings.InsertPostedOrderSql()
                                + (stampOrderCenter ? UiStrings.CostCenterColumnFragment() : string.Empty)
                                + UiStrings.InsertPostedOrderValues()
                                + (stampOrderCenter ? UiStrings.CostCenterValueFragment() : string.Empty)
                                + UiStrings.InsertStatementEnd(),
                                prms.ToArray());
                            // The new order id is read back through the same helper right after
                            // the insert. It becomes the reference for stock, batch, costing and
                            // journal records.
                            orderId = Convert.ToInt64(regDb.ExecuteScalar(UiStrings.LastInsertIdSql(), null));
                        }

                        // The costing and batch services take an int reference, so the long id is
                        // capped at int.MaxValue; every id above that maps to int.MaxValue.
                        int txRef = (int)Math.Min(orderId, int.MaxValue);
                        foreach (PreviewLine pl in preview.Lines)
                        {
                            decimal lineUnitCost = pl.UnitCost;
                            decimal lineTotalCost = pl.TotalCost;
                            if (costingEnabled)
                            {
                                // Consumes the required quantity from cost layers. The returned
                                // total replaces the preview line total and is added to
                                // engineComponentsCost.
                                CostConsumptionResult consumption = ItemCostingEngine.ConsumeForOutflow(tx, pl.ComponentItemUnitID, storeId, pl.RequiredQty,
                                    orderDate.Date, UiStrings.ProductionDocType(), txRef, null, pl.ComponentDisplay, false);
                                lineUnitCost = Math.Round(consumption.UnitCost, 7, MidpointRounding.AwayFromZero);
                                lineTotalCost = consumption.TotalCost;
                                engineComponentsCost += consumption.TotalCost;
                            }
                            // Credits are accumulated per account, so two components on the same
                            // account produce one credit line.
                            int creditAccountId = componentAccounts[pl.ComponentItemUnitID];
                            creditByAccount.TryGetValue(creditAccountId, out decimal accumulated);
                            creditByAccount[creditAccountId] = accumulated + lineTotalCost;
                            // Batch consumption runs for every line whether or not the costing
                            // engine is on.
                            InventoryBatchLedgerService.ConsumeForOutflow(tx, pl.ComponentItemUnitID, storeId, pl.RequiredQty, orderDate.Date, orderId, txRef,
                                UiStrings.ComponentIssueNotePrefix() + orderCode, UiStrings.ComponentIssueReason());
                            // The component issue uses direction 0 and type 80, and the output
                            // movement later uses 1 and 81. Cancellation writes these pairs the
                            // other way round.
                            InsertStockMovement(regDb, pl.ComponentItemUnitID, storeId, pl.RequiredQty, lineUnitCost, 0, 80, orderId,
                                UiStrings.ComponentIssueNotePrefix() + orderCode, userId, orderDate.Date, orderCenterId);
                            // The posted line stores the cost actually used, which is the engine
                            // cost when the engine is enabled. BaseRequiredQty and ProducedQty are
                            // both set to the required quantity.
                            regDb.RunSql(
                                "INSERT INTO finished_goods_production_order_line (ProductionOrderID, ComponentItemUnitID, RequiredQty, UnitCost, TotalCost, IsRawMaterial, BaseRequiredQty, ProducedQty) VALUES (@poID, @poComp, @poReq, @poUnit, @poTotal, @poRaw, @poBase, @poProd);",
                                new MySqlParameter[]
                                {
                                    new MySqlParameter("@poID", MySqlDbType.Int64) { Value = orderId },
                                    new MySqlParameter("@poComp", MySqlDbType.Int32) { Value = pl.ComponentItemUnitID },
                                    new MySqlParameter("@poReq", MySqlDbType.Decimal) { Value = pl.RequiredQty },
                                    new MySqlParameter("@poUnit", MySqlDbType.Decimal) { Value = lineUnitCost },
                                    new MySqlParameter("@poTotal", MySqlDbType.Decimal) { Value = lineTotalCost },
                                    new MySqlParameter("@poRaw", MySqlDbType.Int32) { Value = pl.IsRawMaterial ? 1 : 0 },
                                    new MySqlParameter("@poBase", MySqlDbType.Decimal) { Value = pl.RequiredQty },
                                    new MySqlParameter("@poProd", MySqlDbType.Decimal) { Value = pl.RequiredQty }
                                });
                        }

                        // Example with the engine on: consumed totals 40.12345 and 9.8765 sum to
                        // 49.99995, which rounds to 50.000. With extra 5 the total is 55.000, and
                        // output 20 with no deduction gives 2.7500000 at 7 decimals. With the
                        // engine off the preview figures are used and the unit cost keeps 5
                        // decimals.
                        decimal componentsCost = costingEnabled ? Math.Round(engineComponentsCost, 3, MidpointRounding.AwayFromZero) : preview.ComponentsCost;
                        decimal totalCost = costingEnabled ? componentsCost + preview.ExtraCost : preview.TotalCost;
                        decimal netCost = Math.Max(0m, totalCost - deductedCost);
                        decimal outputUnitCost = outputQty > 0m
                            ? Math.Round(netCost / outputQty, costingEnabled ? 7 : 5, MidpointRounding.AwayFromZero)
                            : 0m;

                        // The output enters as one new batch at the computed unit cost. Its
                        // production date defaults to the order date when none is given, and the
                        // expiry date may stay null.
                        InventoryBatchLedgerService.ReceiveNewBatch(tx, preview.ProductItemUnitID, storeId, outputQty, outputUnitCost, outputBatchNo,
                            outputProductionDate ?? orderDate.Date, outputExpiryDate, orderDate.Date, orderId, txRef,
                            UiStrings.ProductReceiptNotePrefix() + orderCode, UiStrings.ProductReceiptReason());
                        // With the engine on, the output also becomes a new cost layer. The order
                        // row is then updated with the actual component cost, total and unit cost,
                        // so it carries the same figures as the journal below.
                        if (costingEnabled)
                        {
                            ItemCostingEngine.AddLayerForInflow(tx, preview.ProductItemUnitID, storeId, outputQty, outputUnitCost, 0m, orderDate.Date,
                                UiStrings.ProductionDocType(), txRef, null, null);
                            regDb.RunSql(UiStrings.UpdatePostedOrderCostsSql(), new MySqlParameter[]
                            {
                                new MySqlParameter(UiStrings.ActualComponentsCostParameter(), MySqlDbType.Decimal) { Value = componentsCost },
                                new MySqlParameter(UiStrings.TotalCostParameter(), MySqlDbType.Decimal) { Value = totalCost },
                                new MySqlParameter(UiStrings.ItemValueParameter(), MySqlDbType.Decimal) { Value = outputUnitCost },
                                new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                            });
                        }
                        InsertStockMovement(regDb, preview.ProductItemUnitID, storeId, outputQty, outputUnitCost, 1, 81, orderId,
                            UiStrings.ProductOutputNotePrefix() + orderCode, userId, orderDate.Date, orderCenterId);
                        // The product's cost price is overwritten only by a positive unit cost; a
                        // zero net cost leaves it unchanged.
                        if (outputUnitCost > 0m)
                        {
                            regDb.RunSql(UiStrings.UpdateItemCostPriceSql(), new MySqlParameter[]
                            {
                                new MySqlParameter(UiStrings.ItemValueParameter(), MySqlDbType.Decimal) { Value = outputUnitCost },
                                new MySqlParameter(UiStrings.CostItemParameter(), MySqlDbType.Int32) { Value = preview.ProductItemUnitID }
                            });
                        }

                        // The journal header is filled only after all stock and costing work, with
                        // the order id as its reference. Its notes show the output quantity and
                        // add the requested quantity only when the two differ.
                        reg.RegHeadType = ProductionRegHeadType;
                        reg.CreatedDate = orderDate.Date;
                        reg.FiscalYearID = fyId;
                        reg.UserID = userId;
                        reg.RegHeadRef = orderId;
                        reg.RegHeadStatus = UiStrings.RegHeadPostedStatus();
                        reg.RegHeadNotes = string.Format("أمر تصنيع ({0}) - {1} كمية {2}", orderCode, preview.ProductDisplay, outputQty)
                            + (outputQty != preview.Qty ? string.Format(UiStrings.RequestedQtyNoteFormat(), preview.Qty) : UiStrings.EmptyValueText())
                            + UiStrings.FieldSeparator()
                            + string.Format(UiStrings.ReferenceNoteFormat(), UiStrings.ProductionReferenceKey(), orderId)
                            + (string.IsNullOrWhiteSpace(notes) ? UiStrings.EmptyValueText() : " | " + notes.Trim());
                        reg.InitializeDetailsTable();

                        // Journal lines are added in this order: product debit, optional
                        // deducted-cost debit, optional variance credit, the role-based transfer
                        // and materials lines, the balanced component credits, then a manual
                        // extra-cost credit. detSub numbers them from 1.
                        int detSub = 1;
                        // Per-account credits are rounded to 3 decimals, and the rounding residual
                        // is pushed onto the largest one, so together they equal componentsCost
                        // exactly.
                        List<KeyValuePair<int, decimal>> balancedCredits = BalanceAccountLines(creditByAccount, componentsCost);
                        decimal extraCost = totalCost - componentsCost;
                        // The product debit is totalCost less deductedCost, never below zero. The
                        // deducted part is debited separately below, so the debits add up to
                        // totalCost. Example: total 55 and deducted 5 give 50 on the product line
                        // and 5 on the deducted line.
                        decimal productDebit = Math.Max(0m, totalCost - deductedCost);
                        AddJournalRow(reg, accProduct, productDebit, 0m,
                            UiStrings.ProductDebitNotePrefix() + orderCode + UiStrings.DisplaySeparator() + preview.ProductDisplay + UiStrings.ClosingMark(),
                            orderCode, detSub++, orderCenterId);
                        if (deductedCost > 0m)
                        {
                            // The deducted-cost account comes from the role setting first, then
                            // from a fallback query. If both fail, the amount is debited to the
                            // product account as well.
                            int deductedAccountId = settings.ResolveAccount(UiStrings.DeductedCostRoleKey(), 0, UiStrings.DeductedCostRoleTitle());
                            if (deductedAccountId <= 0)
                            {
                                object fallbackAccount = regDb.ExecuteScalar(UiStrings.DeductedCostFallbackAccountSql(), null);
                                if (fallbackAccount != null && fallbackAccount != DBNull.Value)
                                {
                                    deductedAccountId = Convert.ToInt32(fallbackAccount);
                                }
                            }
                            if (deductedAccountId > 0)
                            {
                                AddJournalRow(reg, deductedAccountId, deductedCost, 0m, UiStrings.DeductedCostNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                            }
                            else
                            {
                                AddJournalRow(reg, accProduct, deductedCost, 0m, UiStrings.DeductedCostProductNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                            }
                        }

                        decimal varianceBalance = 0m;
                        int varianceAccountId = 0;
                        // Only planned orders with extra cost look up a variance account and read
                        // its posted balance for this order under type 74. A missing or negative
                        // balance counts as zero.
                        if (plannedOrderId > 0 && extraCost > 0m)
                        {
                            object varianceAccount = regDb.ExecuteScalar(UiStrings.VarianceAccountSql(), null);
                            if (varianceAccount != null && varianceAccount != DBNull.Value)
                            {
                                varianceAccountId = Convert.ToInt32(varianceAccount);
                            }
                            if (varianceAccountId > 0)
                            {
                                object balance = regDb.ExecuteScalar(
                                    UiStrings.VarianceBalanceSql() + PostedEntriesSqlFilter.Clause(UiStrings.PostedRegHeadColumn()) + UiStrings.SqlTerminator(),
                                    new MySqlParameter[]
                                    {
                                        new MySqlParameter(UiStrings.RegHeadTypeParameter(), MySqlDbType.Int32) { Value = ProductionRegHeadType },
                                        new MySqlParameter(UiStrings.OrderRefParameter(), MySqlDbType.Int64) { Value = orderId },
                                        new MySqlParameter(UiStrings.AccountParameter(), MySqlDbType.Int32) { Value = varianceAccountId }
                                    });
                                if (balance != null && balance != DBNull.Value)
                                {
                                    varianceBalance = Math.Max(0m, Math.Round(Convert.ToDecimal(balance), 3, MidpointRounding.AwayFromZero));
                                }
                            }
                        }
                        // Part of the extra cost is taken from the variance balance instead of the
                        // extra-cost account. Example: extra 15 with a variance balance of 6
                        // credits 6 to variance and leaves 9. A balance of 20 would cover all 15
                        // and leave nothing.
                        decimal varianceOffset = varianceAccountId > 0 ? Math.Min(extraCost, varianceBalance) : 0m;
                        decimal remainingExtra = Math.Max(0m, extraCost - varianceOffset);
                        if (varianceOffset > 0m)
                        {
                            AddJournalRow(reg, varianceAccountId, 0m, varianceOffset, UiStrings.VarianceNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                        }
                        // When the roles absorb the cost, the transfer account is credited with
                        // the components and the remaining extra, and the materials account is
                        // debited with the components. Debits are then total + components, and
                        // credits are components + remaining extra + variance offset + components,
                        // which is the same amount.
                        if (absorbedByRole)
                        {
                            if (componentsCost > 0m)
                            {
                                AddJournalRow(reg, transferAccountId, 0m, componentsCost, UiStrings.TransferMaterialsNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                            }
                            if (remainingExtra > 0m)
                            {
                                AddJournalRow(reg, transferAccountId, 0m, remainingExtra, UiStrings.TransferExtraNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                            }
                            if (componentsCost > 0m)
                            {
                                AddJournalRow(reg, materialsAccountId, componentsCost, 0m, UiStrings.MaterialsDebitNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                            }
                        }
                        // A zero balanced credit is skipped; that happens only when the residual
                        // cancels a line out.
                        foreach (KeyValuePair<int, decimal> kv in balancedCredits)
                        {
                            if (kv.Value != 0m)
                            {
                                AddJournalRow(reg, kv.Key, 0m, kv.Value, UiStrings.ComponentIssueNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                            }
                        }
                        // Without the roles, the remaining extra cost is credited to the manual
                        // account that was checked earlier.
                        if (!absorbedByRole && remainingExtra > 0m)
                        {
                            AddJournalRow(reg, extraCostAccountId, 0m, remainingExtra, UiStrings.ExtraCostCreditNotePrefix() + orderCode, orderCode, detSub++, orderCenterId);
                        }

                        // The journal is saved inside the transaction, and its header id is
                        // written back onto the order row. CancelOrder later reads that id to
                        // build the reversal.
                        reg.SaveManualReg(false);
                        regDb.RunSql(UiStrings.LinkRegHeadSql(), new MySqlParameter[]
                        {
                            new MySqlParameter(UiStrings.RegHeadIdParameter(), MySqlDbType.Int32) { Value = reg.RegHeadID },
                            new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                        });

                        result.Success = true;
                        result.OrderID = orderId;
                        result.OrderCode = orderCode;
                        result.RegHeadCode = reg.RegHeadCode;
                    });
                    // The success message and the audit entry are built after the transaction
                    // callback returns. Cost figures appear only when the user may see costs on
                    // the named screen, and they are taken from the preview.
                    if (result.Success)
                    {
                        MelroliaReportCostGuard.ReadScreenPermission(UiStrings.CostVisibilityScreen(), "ProductionOrderService", out bool canSeeCost, out _);
                        result.Message = UiStrings.PostSucceeded() + Environment.NewLine
                            + UiStrings.OrderCodeLabel() + result.OrderCode + UiStrings.RegHeadCodeLabel() + result.RegHeadCode
                            + (canSeeCost
                                ? Environment.NewLine + string.Format(UiStrings.PostCostSummaryFormat(), preview.ComponentsCost, preview.ExtraCost, preview.TotalCost)
                                    + Environment.NewLine + string.Format(UiStrings.PostUnitCostFormat(), preview.UnitCost)
                                : string.Empty);
                        new AuditTrailService(regDb).Log(UiStrings.AuditActionPost(), UiStrings.AuditEntityProductionOrder(), Convert.ToString(result.OrderID),
                            string.Format(UiStrings.PostAuditFormat(), result.OrderCode, preview.ProductDisplay, preview.Qty, preview.TotalCost, result.RegHeadCode),
                            userId, fyId, null);
                    }
                    }
                    finally
                    {
                        // Only a lock this call acquired is released. Errors from the release are
                        // swallowed, so they cannot replace the post result.
                        if (!borrowed)
                        {
                            try { regDb.ExecuteScalar("SELECT RELEASE_LOCK('" + ProductionLockName + "');", null); } catch (Exception) { }
                        }
                    }
                });
                return result;
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            { result.Message = ex.Message; return result; }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            { result.Message = ex.Message; return result; }
            catch (Exception ex)
            { result.Message = MelroliaErrorHandling.LogFaultForResult(ex, MelroliaErrorCategory.Accounting, "ترحيل أمر الإنتاج", "ProductionOrderService", "فشل الترحيل type=74.", MelroliaErrorSeverity.Error); return result; }
        }

        /// <summary>امتداد للأمر/الخلطة المطلوبة — تخطيط فقط (لا قيد ولا ترصيد) مع إسناد فني لصندوق الورشة.</summary>
        public PostResult CreatePlannedOrder(PreviewResult preview, int storeId, DateTime orderDate,
            string notes, int userId, IReadOnlyList<int> assignedWorkerIds = null, long copiedFromOrderId = 0,
            int costCenterId = 0)
        {
            // Saves the preview as an unposted order, with no stock, batch, costing or journal
            // work. Unlike PostOrder it does not require CanPost, so a preview blocked by
            // shortages or missing costs can still be planned.
            PostResult result = new PostResult();
            try
            {
                EnsureSchema();
                try { MelroliaSectorArchive.EnsureCanCreateNewSectorDocument("Production"); }
                catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                { result.Message = ex.Message; return result; }
                if (preview == null || preview.ProductItemUnitID <= 0 || preview.Lines.Count == 0)
                { result.Message = "لا يوجد أمر لحفظه."; return result; }
                if (preview.Qty <= 0) { result.Message = "أدخل كمية الإنتاج."; return result; }
                if (storeId <= 0) { result.Message = "اختر المخزن."; return result; }

                _db.InConnection( () =>
                {
                    // Always acquires the lock itself, since there is no shared-helper option
                    // here. The fiscal year for the order date is checked while the lock is held.
                    object lockScalar = _db.ExecuteScalar(
                        "SELECT GET_LOCK('" + ProductionLockName + "', 30);", null);
                    if (lockScalar == null || lockScalar == DBNull.Value || Convert.ToInt32(lockScalar) != 1)
                    { result.Message = "تعذر أخذ قفل الترحيل (نظام مشغول). أعد المحاولة."; return; }
                    try
                    {
                    FiscalYear fyYear = new FiscalYear();
                    int fyId = fyYear.EnsureOpenYearForDate(orderDate.Date);
                        _db.InTransaction( (conn, tx) =>
                        {
                        string orderCode = GetNextOrderCode(_db, orderDate);
                        bool isCopied = copiedFromOrderId > 0;
                        // The cost center is the explicit id or else the transfer role's; there is
                        // no stored order to read it from yet.
                        int resolvedCostCenterId = ResolveOrderCostCenter(_db, new PostingAccountSettingsService(), 0L, costCenterId);
                        bool hasCostCenter = resolvedCostCenterId > 0;
                        int proposedModeId = 0;
                        int proposedModeSortOrder = 1;
                        // A failed processing-mode lookup is logged, and the order is then saved
                        // with no mode and sort order 1.
                        try
                        {
                            DataTable modeTable = new DataTable();
                            _db.GetData(UiStrings.ProposedModeSql(), new MySqlParameter[]
                            {
                                new MySqlParameter(UiStrings.ProposedModeProductParameter(), MySqlDbType.Int32) { Value = preview.ProductItemUnitID }
                            }, modeTable);
                            if (modeTable.Rows.Count > 0)
                            {
                                proposedModeId = Convert.ToInt32(modeTable.Rows[0][UiStrings.ModeIdColumn()]);
                                proposedModeSortOrder = Convert.ToInt32(modeTable.Rows[0][UiStrings.SortOrderColumn()]);
                            }
                        }
                        catch (Exception ex)
                        {
                            MelroliaErrorHandling.LogNonCritical(ex, UiStrings.ProposedModeLookupFailed(), MelroliaErrorCategory.Inventory, "ProductionOrderService", null, MelroliaErrorSeverity.Info);
                        }
                        List<MySqlParameter> prms = new List<MySqlParameter>
                        {
                            new MySqlParameter(UiStrings.OrderCodeParameter(), MySqlDbType.VarChar) { Value = orderCode },
                            new MySqlParameter(UiStrings.ProductParameter(), MySqlDbType.Int32) { Value = preview.ProductItemUnitID },
                            new MySqlParameter(UiStrings.StoreParameter(), MySqlDbType.Int32) { Value = storeId },
                            new MySqlParameter(UiStrings.QtyParameter(), MySqlDbType.Decimal) { Value = preview.Qty },
                            new MySqlParameter(UiStrings.ComponentsCostParameter(), MySqlDbType.Decimal) { Value = preview.ComponentsCost },
                            new MySqlParameter(UiStrings.ExtraCostParameter(), MySqlDbType.Decimal) { Value = preview.ExtraCost },
                            new MySqlParameter(UiStrings.TotalCostParameter(), MySqlDbType.Decimal) { Value = preview.TotalCost },
                            new MySqlParameter(UiStrings.UnitCostParameter(), MySqlDbType.Decimal) { Value = preview.UnitCost },
                            new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fyId },
                            new MySqlParameter(UiStrings.CreatedDateParameter(), MySqlDbType.Date) { Value = orderDate.Date },
                            new MySqlParameter(UiStrings.NotesParameter(), MySqlDbType.VarChar) { Value = (object)notes ?? DBNull.Value },
                            new MySqlParameter(UiStrings.UserIdParameter(), MySqlDbType.Int32) { Value = userId },
                            new MySqlParameter(UiStrings.ProcessingModeParameter(), MySqlDbType.Int32) { Value = proposedModeId > 0 ? (object)proposedModeId : DBNull.Value },
                            new MySqlParameter(UiStrings.SortOrderParameter(), MySqlDbType.Int32) { Value = proposedModeSortOrder }
                        };
                        // The copied-from and cost-center fragments are appended in the same order
                        // to the column list and the value list, matching the order in which their
                        // parameters are added.
                        if (isCopied)
                            prms.Add(new MySqlParameter(UiStrings.CopiedFromParameter(), MySqlDbType.Int64) { Value = copiedFromOrderId });
                        if (hasCostCenter)
                            prms.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = resolvedCostCenterId });
                        _db.RunSql(
                            UiStrings.InsertPlannedOrderSql()
                            + (isCopied ? UiStrings.CopiedFromColumnFragment() : string.Empty)
                            + (hasCostCenter ? UiStrings.CostCenterColumnFragment() : string.Empty)
                            + UiStrings.InsertPlannedOrderValues()
                            + (isCopied ? UiStrings.CopiedFromValueFragment() : string.Empty)
                            + (hasCostCenter ? UiStrings.CostCenterValueFragment() : string.Empty)
                            + UiStrings.InsertStatementEnd(),
                            prms.ToArray());
                        long orderId = Convert.ToInt64(_db.ExecuteScalar(UiStrings.LastInsertIdSql(), null));

                        // Lines are saved with preview costs, and BaseRequiredQty and ProducedQty
                        // both start as the required quantity.
                        foreach (PreviewLine pl in preview.Lines)
                        {
                            _db.RunSql(
                                "INSERT INTO finished_goods_production_order_line (ProductionOrderID, ComponentItemUnitID, RequiredQty, UnitCost, TotalCost, IsRawMaterial, BaseRequiredQty, ProducedQty) VALUES (@poID, @poComp, @poReq, @poUnit, @poTotal, @poRaw, @poBase, @poProd);",
                                new MySqlParameter[]
                                {
                                    new MySqlParameter("@poID", MySqlDbType.Int64) { Value = orderId },
                                    new MySqlParameter("@poComp", MySqlDbType.Int32) { Value = pl.ComponentItemUnitID },
                                    new MySqlParameter("@poReq", MySqlDbType.Decimal) { Value = pl.RequiredQty },
                                    new MySqlParameter("@poUnit", MySqlDbType.Decimal) { Value = pl.UnitCost },
                                    new MySqlParameter("@poTotal", MySqlDbType.Decimal) { Value = pl.TotalCost },
                                    new MySqlParameter("@poRaw", MySqlDbType.Int32) { Value = pl.IsRawMaterial ? 1 : 0 },
                                    new MySqlParameter("@poBase", MySqlDbType.Decimal) { Value = pl.RequiredQty },
                                    new MySqlParameter("@poProd", MySqlDbType.Decimal) { Value = pl.RequiredQty }
                                });
                        }

                        // Worker assignments are written inside the same transaction as the order
                        // and its lines.
                        WorkshopAssignmentService.InsertWorkerAssignments(_db, orderId, assignedWorkerIds, userId);

                        result.Success = true;
                        result.OrderID = orderId;
                        result.OrderCode = orderCode;
                        });
                        if (result.Success)
                        {
                            // Only positive worker ids are counted for the message and the audit
                            // text.
                            int assignedCount = assignedWorkerIds == null ? 0 : assignedWorkerIds.Count(id => id > 0);
                            result.Message = UiStrings.PlannedSavedPrefix() + result.OrderCode + UiStrings.SentenceEnd() + Environment.NewLine
                                + (assignedCount > 0 ? string.Format(UiStrings.AssignedWorkersFormat(), assignedCount) : UiStrings.NoWorkersAssigned())
                                + Environment.NewLine + UiStrings.PlannedSavedHint();
                            new AuditTrailService(_db).Log(UiStrings.AuditActionCreatePlanned(), UiStrings.AuditEntityProductionOrder(), Convert.ToString(result.OrderID),
                                string.Format(UiStrings.PlannedAuditFormat(), result.OrderCode, preview.ProductDisplay, preview.Qty, preview.TotalCost)
                                    + (assignedCount > 0 ? string.Format(UiStrings.PlannedAuditWorkersFormat(), assignedCount) : UiStrings.PlannedAuditNoWorkers()),
                                userId, fyId, null);
                            // A copied order gets a second audit entry that records the source
                            // order id.
                            if (copiedFromOrderId > 0)
                            {
                                new AuditTrailService(_db).Log(UiStrings.AuditActionCopy(), UiStrings.AuditEntityProductionOrder(), Convert.ToString(result.OrderID),
                                    string.Format(UiStrings.CopyAuditFormat(), copiedFromOrderId, result.OrderCode, result.OrderID) + UiStrings.CopyAuditSuffix(),
                                    userId, fyId, null);
                            }
                        }
                    }
                    finally
                    {
                        try { _db.ExecuteScalar("SELECT RELEASE_LOCK('" + ProductionLockName + "');", null); } catch (Exception) { }
                    }
                } );
                return result;
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            { result.Message = ex.Message; return result; }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            { result.Message = ex.Message; return result; }
            catch (Exception ex)
            { result.Message = MelroliaErrorHandling.LogFaultForResult(ex, MelroliaErrorCategory.Inventory, "حفظ الأمر كمخطط", "ProductionOrderService", "فشل الحفظ كمخطط.", MelroliaErrorSeverity.Error); return result; }
        }

        /// <summary>
        /// Moves an order between planned statuses only. The new status is trimmed and must be a
        /// planned status, and the stored status must be one too, so posted or cancelled orders
        /// cannot be moved. Setting the current status again returns Success false with an
        /// explanatory message.
        /// </summary>
        public PostResult SetOrderStatus(long orderId, string newStatus, int userId)
        {
            PostResult result = new PostResult();
            try
            {
                EnsureSchema();
                newStatus = (newStatus ?? string.Empty).Trim();
                if (Array.IndexOf(PlannedStatuses, newStatus) < 0)
                { result.Message = UiStrings.InvalidPlannedStatus(); return result; }

                DataTable dt = new DataTable();
                _db.GetData(UiStrings.SelectOrderStatusSql(), new MySqlParameter[]
                {
                    new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                }, dt);
                if (dt.Rows.Count == 0)
                { result.Message = UiStrings.OrderNotFound(); return result; }

                string currentStatus = Convert.ToString(dt.Rows[0][UiStrings.StatusColumn()]);
                string orderCode = Convert.ToString(dt.Rows[0][UiStrings.OrderCodeColumn()]);
                if (Array.IndexOf(PlannedStatuses, currentStatus) < 0)
                {
                    result.Message = UiStrings.StatusNotPlannedPrefix() + orderCode + UiStrings.StatusNotPlannedMiddle() + currentStatus + UiStrings.StatusNotPlannedSuffix();
                    return result;
                }
                if (currentStatus == newStatus)
                {
                    result.Message = UiStrings.StatusUnchangedPrefix() + orderCode + UiStrings.StatusUnchangedMiddle() + newStatus + UiStrings.StatusUnchangedSuffix();
                    return result;
                }

                _db.RunSql(UiStrings.UpdateOrderStatusSql(), new MySqlParameter[]
                {
                    new MySqlParameter(UiStrings.StatusParameter(), MySqlDbType.VarChar) { Value = newStatus },
                    new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                });
                result.Success = true;
                result.OrderID = orderId;
                result.OrderCode = orderCode;
                result.Message = UiStrings.StatusChangedPrefix() + orderCode + UiStrings.StatusChangedMiddle() + currentStatus + UiStrings.StatusArrow() + newStatus + UiStrings.SentenceEnd();
                new AuditTrailService(_db).Log(UiStrings.AuditActionStatusChange(), UiStrings.AuditEntityProductionOrder(), Convert.ToString(orderId),
                    UiStrings.AuditStatusChangePrefix() + orderCode + UiStrings.AuditStatusChangeMiddle() + currentStatus + UiStrings.StatusArrow() + newStatus + UiStrings.ClosingMark(),
                    userId, null, null);
                return result;
            }
            catch (Exception ex)
            {
                // Every exception, validation or not, is logged and replaced by a generic failure
                // message.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, UiStrings.StatusChangeOperation(), null, "ProductionOrderService",
                    UiStrings.StatusChangeFailureDetail(), null, null, null, MelroliaErrorSeverity.Error);
                result.Message = UiStrings.StatusChangeFailed();
                return result;
            }
        }

        /// <summary>
        /// The WHERE clause is built only from the bounds that are given, and both are compared as
        /// dates. limit is appended as integer text only when it is positive, so 0 or less returns
        /// all rows. Example: fromDate alone with limit 50 gives one condition and a limit of 50.
        /// </summary>
        public DataTable GetOrdersHistory(DateTime? fromDate = null, DateTime? toDate = null, int limit = 0)
        {
            EnsureSchema();
            List<string> conditions = new List<string>();
            List<MySqlParameter> prms = new List<MySqlParameter>();
            if (fromDate.HasValue)
            {
                conditions.Add(UiStrings.HistoryFromCondition());
                prms.Add(new MySqlParameter(UiStrings.FromDateParameter(), MySqlDbType.Date) { Value = fromDate.Value.Date });
            }
            if (toDate.HasValue)
            {
                conditions.Add(UiStrings.HistoryToCondition());
                prms.Add(new MySqlParameter(UiStrings.ToDateParameter(), MySqlDbType.Date) { Value = toDate.Value.Date });
            }
            string sql = UiStrings.HistorySelectSql()
                + (conditions.Count > 0 ? UiStrings.WhereKeyword() + string.Join(UiStrings.AndSeparator(), conditions) : string.Empty)
                + UiStrings.HistoryOrderBy()
                + (limit > 0 ? UiStrings.LimitKeyword() + limit.ToString() : string.Empty)
                + UiStrings.SqlTerminator();
            DataTable dt = new DataTable();
            _db.GetData(sql, prms.Count > 0 ? prms.ToArray() : null, dt);
            return dt;
        }

        /// <summary>
        /// Cancels an order by id. A planned order is only marked cancelled. A posted order also
        /// has its costing-engine and batch-ledger effects reversed, its components returned to
        /// stock and its product removed after an on-hand check, and a mirror journal dated today
        /// is written. All of this runs in one transaction on the Regs helper or on sharedDb.
        /// </summary>
        public PostResult CancelOrder(long orderId, int userId, string reason, DatabaseAccess sharedDb = null)
        {
            PostResult result = new PostResult();
            bool plannedCancel = false;
            try
            {
                EnsureSchema();
                Regs reg = new Regs();
                if (sharedDb != null)
                {
                    reg.xClsDb = sharedDb;
                }
                DatabaseAccess regDb = reg.xClsDb;
                regDb.InConnection(() => regDb.InTransaction((conn, tx) =>
                {
                    DataTable orderTable = new DataTable();
                    regDb.GetData(UiStrings.SelectOrderForCancelSql(), new MySqlParameter[]
                    {
                        new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                    }, orderTable);
                    if (orderTable.Rows.Count == 0)
                    { throw new InvalidOperationException(UiStrings.OrderNotFound()); }

                    DataRow orderRow = orderTable.Rows[0];
                    string status = Convert.ToString(orderRow[UiStrings.StatusColumn()]);
                    // The cancel mark runs first on the transaction's own connection. If it
                    // affects no row the order counts as already cancelled, and the throw skips
                    // everything else.
                    using (MySqlCommand cancelCmd = new MySqlCommand(UiStrings.MarkOrderCancelledSql(), conn, tx))
                    {
                        cancelCmd.Parameters.Add(new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId });
                        if (cancelCmd.ExecuteNonQuery() == 0)
                        { throw new InvalidOperationException(UiStrings.OrderAlreadyCancelled()); }
                    }

                    // For planned orders this return leaves only the transaction callback. The
                    // audit entry and message below still run, with plannedCancel set.
                    if (Array.IndexOf(PlannedStatuses, status) >= 0)
                    {
                        plannedCancel = true;
                        result.Success = true;
                        result.OrderID = orderId;
                        result.OrderCode = Convert.ToString(orderRow[UiStrings.OrderCodeColumn()]);
                        return;
                    }

                    string orderCode = Convert.ToString(orderRow[UiStrings.OrderCodeColumn()]);
                    int storeId = Convert.ToInt32(orderRow[UiStrings.StoreIdColumn()]);
                    int productId = Convert.ToInt32(orderRow[UiStrings.ProductIdColumn()]);
                    decimal qty = Convert.ToDecimal(orderRow[UiStrings.QuantityAltField()]);
                    decimal unitCost = Convert.ToDecimal(orderRow[UiStrings.UnitCostColumn()]);
                    int regHeadId = orderRow[UiStrings.RegHeadIdColumn()] == DBNull.Value ? 0 : Convert.ToInt32(orderRow[UiStrings.RegHeadIdColumn()]);
                    FiscalYear fyYear = new FiscalYear();
                    // Reversals use today's date and fiscal year, not the order date.
                    int fyId = fyYear.EnsureOpenYearForDate(DateTime.Today);

                    int txRef = (int)Math.Min(orderId, int.MaxValue);
                    // Engine layers and batches are reversed by reference before any stock
                    // movement is written, using the same capped int reference the post used.
                    ItemCostingEngine.ReverseDocEffects(tx, UiStrings.ProductionDocType(), txRef, null, null);
                    InventoryBatchLedgerService.ReverseByRef(tx, orderId, txRef);

                    DataTable lines = new DataTable();
                    regDb.GetData(UiStrings.SelectOrderLinesSql(), new MySqlParameter[]
                    {
                        new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                    }, lines);
                    int orderCenterId = ResolveOrderCostCenter(regDb, orderRow, regHeadId);
                    // Each saved component line is returned to stock at its stored cost with the
                    // pair (1, 81).
                    foreach (DataRow line in lines.Rows)
                    {
                        InsertStockMovement(regDb, Convert.ToInt32(line[UiStrings.ComponentIdColumn()]), storeId,
                            Convert.ToDecimal(line[UiStrings.QuantityAltField()]), Convert.ToDecimal(line[UiStrings.UnitCostColumn()]),
                            1, 81, orderId, UiStrings.CancelNotePrefix() + orderCode + UiStrings.ComponentReturnNoteSuffix(), userId, DateTime.Today, orderCenterId);
                    }

                    // The product must still be fully on hand before it can be removed. A
                    // shortfall beyond 0.0000001 throws and aborts the whole cancellation, for
                    // example when part of the output has since left the store.
                    using (MySqlCommand balanceCmd = new MySqlCommand(InventoryBalanceSql.ScalarForUnitStore(true), conn, tx))
                    {
                        balanceCmd.Parameters.Add(new MySqlParameter(UiStrings.ItemUnitIdParameter(), MySqlDbType.Int32) { Value = productId });
                        balanceCmd.Parameters.Add(new MySqlParameter(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = storeId });
                        object balanceScalar = balanceCmd.ExecuteScalar();
                        decimal onHand = balanceScalar == null || balanceScalar == DBNull.Value ? 0m : Convert.ToDecimal(balanceScalar);
                        if (onHand + 0.0000001m < qty)
                        {
                            throw new InvalidOperationException(string.Format(UiStrings.CancelShortfallFormat(), orderCode, onHand)
                                + string.Format(UiStrings.CancelRequiredFormat(), qty)
                                + Environment.NewLine + UiStrings.CancelShortfallHint());
                        }
                    }

                    InsertStockMovement(regDb, productId, storeId, qty, unitCost, 0, 80, orderId,
                        UiStrings.CancelNotePrefix() + orderCode + UiStrings.ProductReversalNoteSuffix(), userId, DateTime.Today, orderCenterId);

                    // A reversal is saved only when the order has a linked journal with rows. Each
                    // row with a debit or credit of at least 0.000001 is copied with debit and
                    // credit swapped and its cost center kept, so the reversal mirrors the
                    // original.
                    if (regHeadId > 0)
                    {
                        DataTable regDetails = new DataTable();
                        regDb.GetData(UiStrings.SelectRegDetailsSql(), new MySqlParameter[]
                        {
                            new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int32) { Value = regHeadId }
                        }, regDetails);
                        if (regDetails.Rows.Count > 0)
                        {
                            reg.RegHeadType = 6;
                            reg.CreatedDate = DateTime.Today;
                            reg.FiscalYearID = fyId;
                            reg.UserID = userId;
                            reg.RegHeadStatus = UiStrings.RegHeadPostedStatus();
                            reg.RegHeadNotes = string.Format(UiStrings.ReversalNotesFormat(), orderCode, regHeadId, (reason ?? UiStrings.EmptyValueText()).Trim());
                            reg.InitializeDetailsTable();
                            int subNo = 1;
                            foreach (DataRow detail in regDetails.Rows)
                            {
                                decimal debit = detail[UiStrings.DebitColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(detail[UiStrings.DebitColumn()]);
                                decimal credit = detail[UiStrings.CreditColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(detail[UiStrings.CreditColumn()]);
                                if (Math.Abs(debit) >= 0.000001m || Math.Abs(credit) >= 0.000001m)
                                {
                                    DataRow reversal = reg.Dt_Details.NewRow();
                                    reversal[UiStrings.AccountIdColumn()] = detail[UiStrings.AccountIdColumn()];
                                    reversal[UiStrings.DebitColumn()] = credit;
                                    reversal[UiStrings.CreditColumn()] = debit;
                                    reversal[UiStrings.LineNotesColumn()] = UiStrings.ReversalLinePrefix() + Convert.ToString(detail[UiStrings.LineNotesColumn()]);
                                    reversal[UiStrings.LineSourceColumn()] = UiStrings.ReversalLineSource();
                                    reversal[UiStrings.SubNoColumn()] = subNo++;
                                    reversal[UiStrings.DocCodeColumn()] = orderCode;
                                    reversal["CostCenterID"] = detail["CostCenterID"];
                                    reg.Dt_Details.Rows.Add(reversal);
                                }
                            }
                            reg.SaveManualReg(false);
                            result.RegHeadCode = reg.RegHeadCode;
                        }
                    }

                    // The final status update runs last, after the stock and journal reversals
                    // have succeeded.
                    regDb.RunSql(UiStrings.FinalizeCancelSql(), new MySqlParameter[]
                    {
                        new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int64) { Value = orderId }
                    });
                    result.Success = true;
                    result.OrderID = orderId;
                    result.OrderCode = orderCode;
                }));

                if (result.Success)
                {
                    // The audit entry is written through sharedDb when it is given, otherwise
                    // through _db, and the reason text is added as passed.
                    new AuditTrailService(sharedDb ?? _db).Log(UiStrings.AuditActionCancel(), UiStrings.AuditEntityProductionOrder(), Convert.ToString(orderId),
                        plannedCancel
                            ? UiStrings.PlannedCancelAuditPrefix() + result.OrderCode + UiStrings.PlannedCancelAuditMiddle() + reason
                            : UiStrings.CancelNotePrefix() + result.OrderCode + UiStrings.CancelReasonSeparator() + reason
                                + (string.IsNullOrEmpty(result.RegHeadCode) ? UiStrings.EmptyValueText() : UiStrings.RegHeadCodeSuffixLabel() + result.RegHeadCode),
                        userId, null, null);
                    result.Message = plannedCancel
                        ? UiStrings.PlannedCancelDone()
                        : UiStrings.PostedCancelDone() + (string.IsNullOrEmpty(result.RegHeadCode) ? UiStrings.EmptyValueText() : Environment.NewLine + UiStrings.ReversalRegHeadLabel() + result.RegHeadCode);
                }
                return result;
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            { result.Message = ex.Message; return result; }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            { result.Message = ex.Message; return result; }
            catch (Exception ex)
            { result.Message = MelroliaErrorHandling.LogFaultForResult(ex, MelroliaErrorCategory.Accounting, UiStrings.CancelOperation(), "ProductionOrderService", UiStrings.CancelFailureDetail(), MelroliaErrorSeverity.Error); return result; }
        }

        /// <summary>
        /// Appends one detail row to the Regs details table, with the caller supplying the running
        /// subNo. A non-positive cost center is stored as 0 here, whereas stock movements store
        /// NULL.
        /// </summary>
        private static void AddJournalRow(Regs reg, int accountId, decimal debit, decimal credit, string lineNotes, string docCode, int subNo, int costCenterId)
        {
            DataRow row = reg.Dt_Details.NewRow();
            row[UiStrings.AccountIdColumn()] = accountId;
            row[UiStrings.DebitColumn()] = debit;
            row[UiStrings.CreditColumn()] = credit;
            row[UiStrings.LineNotesColumn()] = lineNotes;
            row[UiStrings.LineSourceColumn()] = UiStrings.ProductionLineSource();
            row[UiStrings.SubNoColumn()] = subNo;
            row[UiStrings.DocCodeColumn()] = docCode;
            row["CostCenterID"] = costCenterId > 0 ? costCenterId : 0;
            reg.Dt_Details.Rows.Add(row);
        }

        /// <summary>
        /// Writes one stock movement row, with orderId filling both the reference and the source
        /// reference. Without movementDate the current time is used, and a non-positive cost center
        /// becomes NULL.
        /// </summary>
        private static void InsertStockMovement(DatabaseAccess db, int itemUnitId, int storeId, decimal qty, decimal unitCost, int direction,
            int movementType, long orderId, string notes, int userId, DateTime? movementDate = null, int costCenterId = 0)
        {
            db.RunSql(UiStrings.InsertStockMovementSql(), new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.ItemUnitIdParameter(), MySqlDbType.Int32) { Value = itemUnitId },
                new MySqlParameter(UiStrings.StoreIdParameter(), MySqlDbType.Int32) { Value = storeId },
                new MySqlParameter(UiStrings.MovementQtyParameter(), MySqlDbType.Decimal) { Value = qty },
                new MySqlParameter(UiStrings.UnitPriceParameter(), MySqlDbType.Decimal) { Value = unitCost },
                new MySqlParameter(UiStrings.DirectionParameter(), MySqlDbType.Int32) { Value = direction },
                new MySqlParameter(UiStrings.MovementTypeParameter(), MySqlDbType.Int32) { Value = movementType },
                new MySqlParameter(UiStrings.ReferenceIdParameter(), MySqlDbType.Int64) { Value = orderId },
                new MySqlParameter(UiStrings.SourceRefParameter(), MySqlDbType.Int64) { Value = orderId },
                new MySqlParameter(UiStrings.MovementDateParameter(), MySqlDbType.DateTime) { Value = movementDate ?? DateTime.Now },
                new MySqlParameter(UiStrings.NotesParameter(), MySqlDbType.VarChar) { Value = notes },
                new MySqlParameter(UiStrings.MovementUserParameter(), MySqlDbType.Int32) { Value = userId },
                new MySqlParameter(UiStrings.MovementCostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId > 0 ? (object)costCenterId : DBNull.Value }
            });
        }

        /// <summary>
        /// Builds a prefix from orderDate, asks for the next sequence under that prefix and formats
        /// it with the sequence format. When the query returns NULL, numbering starts at 1. Both
        /// callers run it inside their transaction right before inserting the order row.
        /// </summary>
        private string GetNextOrderCode(DatabaseAccess db, DateTime orderDate)
        {
            string prefix = string.Format(UiStrings.OrderCodePrefixFormat(), orderDate);
            object next = db.ExecuteScalar(UiStrings.NextOrderSequenceSql(), new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.PrefixParameter(), MySqlDbType.VarChar) { Value = prefix }
            });
            int sequence = next == null || next == DBNull.Value ? 1 : Convert.ToInt32(next);
            return prefix + sequence.ToString(UiStrings.SequenceNumberFormat());
        }

        /// <summary>
        /// True only when the item-type query returns 3; an unknown item returns false.
        /// </summary>
        private bool IsRawMaterialComponent(int itemId)
        {
            object o = _db.ExecuteScalar(UiStrings.ItemTypeSql(), new MySqlParameter[]
            {
                new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int32) { Value = itemId }
            });
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 3;
        }

        /// <summary>
        /// Uses the same display rule as GetProducibleProducts and falls back to the id as text
        /// when the item is missing.
        /// </summary>
        private string ResolveItemDisplay(int itemId)
        {
            DataTable dt = new DataTable();
            _db.GetData("SELECT CONCAT(IFNULL(NULLIF(i.ItemCode,''), CONCAT('#', i.ItemsID)), ' - ', i.ItemName) AS d FROM tbl_items_list i WHERE i.ItemsID = @id LIMIT 1;",
                new MySqlParameter[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = itemId } }, dt);
            return dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["d"]) : Convert.ToString(itemId);
        }

        /// <summary>
        /// Tries the outflow cost for the quantity first, then the plain unit cost when that is
        /// zero or less. A negative result is returned as 0, which the preview then reports as a
        /// missing cost.
        /// </summary>
        private static decimal ResolveCompositionCost(int itemId, int storeId, decimal orderQty, DateTime orderDate)
        {
            decimal cost = MelroliaTraditionalCostService.ResolveOutflowUnitCost(itemId, storeId, orderQty, orderDate.Date);
            if (cost <= 0m)
            { cost = MelroliaTraditionalCostService.ResolveUnitCost(itemId, storeId, orderDate.Date); }
            return cost < 0m ? 0m : cost;
        }

        /// <summary>
        /// Sums the finished-goods unit quantities for the order. fallback is returned only when
        /// the sum is NULL, meaning no rows; a zero sum is returned as 0, which PostOrder rejects.
        /// </summary>
        private static decimal ReadFinishedGoodsLayerProducedQty(DatabaseAccess db, long commandId, decimal fallback)
        {
            object o = db.ExecuteScalar(
                "SELECT SUM(Qty) FROM finished_goods_unit WHERE sourceclass=80 AND commandId=@pid;",
                new MySqlParameter[] { new MySqlParameter("@pid", MySqlDbType.Int64) { Value = commandId } });
            if (o != null && o != DBNull.Value) return Convert.ToDecimal(o);
            return fallback;
        }

        /// <summary>
        /// Lets callers know whether a manual extra-cost account will be needed, using the same
        /// rule PostOrder applies.
        /// </summary>
        public bool IsExtraCostAbsorbedByRole()
        {
            return ResolveProductionRoles(new PostingAccountSettingsService(), out int transferAccountId, out int materialsAccountId);
        }

        /// <summary>
        /// The non-short-circuit &amp; means both lookups always run, so both out values are set
        /// even when the first lookup fails.
        /// </summary>
        private static bool ResolveProductionRoles(PostingAccountSettingsService settings, out int transferAccountId, out int materialsAccountId)
        {
            bool transferResolved = TryResolvePostingRole(settings, UiStrings.TransferRoleKey(), out transferAccountId);
            bool materialsResolved = TryResolvePostingRole(settings, UiStrings.MaterialsRoleKey(), out materialsAccountId);
            return transferResolved & materialsResolved;
        }

        /// <summary>
        /// A role counts only when it resolves to its own account. An alias of another rule key is
        /// treated as unresolved, and the out account stays 0.
        /// </summary>
        private static bool TryResolvePostingRole(PostingAccountSettingsService settings, string ruleKey, out int accountId)
        {
            accountId = 0;
            PostingAccountSettingsService.PostingRuleResolution resolution = settings.GetRuleResolution(ruleKey, 0, null, false);
            if (resolution == null || !resolution.IsResolved || !string.IsNullOrEmpty(resolution.AliasOfRuleKey))
            {
                return false;
            }
            accountId = resolution.EffectiveAccountID;
            return true;
        }

        /// <summary>
        /// Picks the inventory account role by item kind: raw materials first, then manufactured,
        /// otherwise finished goods. The missing-account message names the item id.
        /// </summary>
        private static int ResolveRequiredAccount(PostingAccountSettingsService settings, int itemId, bool isRawMaterial, bool isManufactured)
        {
            if (isRawMaterial)
            {
                return settings.ResolveRequiredAccount(UiStrings.RawMaterialsRoleKey(), UiStrings.RawMaterialsAccountMissing() + itemId.ToString() + UiStrings.ClosingMark(), 0, null, false);
            }
            if (isManufactured)
            {
                return settings.ResolveRequiredAccount(UiStrings.ManufacturedRoleKey(), UiStrings.ManufacturedAccountMissing() + itemId.ToString() + UiStrings.ClosingMark(), 0, null, false);
            }
            return settings.ResolveRequiredAccount(UiStrings.FinishedGoodsRoleKey(), UiStrings.FinishedGoodsAccountMissing() + itemId.ToString() + UiStrings.ClosingMark(), 0, null, false);
        }

        /// <summary>
        /// Returns an SQL condition that callers concatenate into a query, so the expression is
        /// limited to letters, digits, underscores and dots. Example: 'ItemsID' passes, while
        /// 'i.ItemsID + 1' throws ArgumentException. When the registry schema exists, the active
        /// registry check is ORed in and the whole condition is parenthesized.
        /// </summary>
        public static string ManufacturedItemExistsSql(string itemIdExpression)
        {
            if (string.IsNullOrWhiteSpace(itemIdExpression) || !itemIdExpression.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
            { throw new ArgumentException("تعبير معرّف المكوّن المسبوك غير صالح.", nameof(itemIdExpression)); }
            string clause = "EXISTS (SELECT 1 FROM tbl_Items_Details pd WHERE pd.Items_ID = " + itemIdExpression + ")";
            if (!ManufacturedItemRegistrySchemaExists())
            { return clause; }
            return "(" + clause + " OR EXISTS (SELECT 1 FROM melrolia_manufactured_item_registry mr WHERE mr.IsActive = 1 AND mr.ItemID = " + itemIdExpression + "))";
        }

        /// <summary>
        /// Returns false before any database is applied. Otherwise each call opens its own
        /// DatabaseAccess for the schema check.
        /// </summary>
        private static bool ManufacturedItemRegistrySchemaExists()
        {
            if (!DatabaseAccess.IsDatabaseApplied)
            { return false; }
            using (DatabaseAccess schemaDb = new DatabaseAccess())
            {
                return MelroliaSchemaContract.HasReadyMixSchema(schemaDb);
            }
        }

        /// <summary>
        /// Matches the item id against the manufactured condition; true only when the query returns
        /// 1.
        /// </summary>
        private bool IsManufacturedComponent(int itemId)
        {
            object o = _db.ExecuteScalar("SELECT 1 FROM tbl_items_list WHERE ItemsID = @id AND "
                + ManufacturedItemExistsSql("ItemsID") + " LIMIT 1;",
                new MySqlParameter[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = itemId } });
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }

        /// <summary>
        /// The first positive value wins: explicit id, then the id stored on the planned order,
        /// then the transfer role's cost center. 0 means no cost center.
        /// </summary>
        private static int ResolveOrderCostCenter(DatabaseAccess db, PostingAccountSettingsService settings, long plannedOrderId, int requestedCostCenterId)
        {
            if (requestedCostCenterId > 0) return requestedCostCenterId;
            if (plannedOrderId > 0)
            {
                object stored = db.ExecuteScalar("SELECT CostCenterID FROM finished_goods_production_order WHERE ProductionOrderID = @id LIMIT 1;",
                    new MySqlParameter[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = plannedOrderId } });
                int id = stored == null || stored == DBNull.Value ? 0 : Convert.ToInt32(stored);
                if (id > 0) return id;
            }
            int? local = settings.ResolveCostCenter(UiStrings.TransferRoleKey(), null);
            return local.HasValue && local.Value > 0 ? local.Value : 0;
        }

        /// <summary>
        /// Used by cancellation: the order row's cost center if it is positive, else the original
        /// journal header's, else 0.
        /// </summary>
        private static int ResolveOrderCostCenter(DatabaseAccess db, DataRow orderRow, int regHeadId)
        {
            if (orderRow != null && orderRow.Table.Columns.Contains("CostCenterID") && orderRow["CostCenterID"] != DBNull.Value)
            {
                int stored = Convert.ToInt32(orderRow["CostCenterID"]);
                if (stored > 0) return stored;
            }
            if (regHeadId <= 0) return 0;
            object r = db.ExecuteScalar(UiStrings.RegHeadCostCenterSql(),
                new MySqlParameter[] { new MySqlParameter(UiStrings.IdParameter(), MySqlDbType.Int32) { Value = regHeadId } });
            return r != null && r != DBNull.Value ? Convert.ToInt32(r) : 0;
        }

        /// <summary>
        /// Drops zero rows, rounds each value to 3 decimals and adds targetDrain minus their sum to
        /// the entry with the largest absolute value, the first one on ties. Example: A 10.0004 and
        /// B 5.0004 with target 15.001 round to 10.000 and 5.000, and the residual 0.001 goes to A,
        /// giving 10.001. An empty list is returned as is.
        /// </summary>
        private static List<KeyValuePair<int, decimal>> BalanceAccountLines(Dictionary<int, decimal> rows, decimal targetDrain)
        {
            List<KeyValuePair<int, decimal>> list = rows.Where(kv => kv.Value != 0m).Select(kv => new KeyValuePair<int, decimal>(kv.Key, Math.Round(kv.Value, 3, MidpointRounding.AwayFromZero))).ToList();
            if (list.Count == 0) return list;
            decimal residual = targetDrain - list.Sum(kv => kv.Value);
            if (residual != 0m)
            {
                int biggest = 0;
                for (int i = 1; i < list.Count; i++) { if (Math.Abs(list[i].Value) > Math.Abs(list[biggest].Value)) biggest = i; }
                list[biggest] = new KeyValuePair<int, decimal>(list[biggest].Key, list[biggest].Value + residual);
            }
            return list;
        }

        public sealed class PreviewLine
        {
            public int ComponentItemUnitID { get; set; }
            public string ComponentDisplay { get; set; }
            public decimal RequiredQty { get; set; }
            public decimal AvailableQty { get; set; }
            public decimal UnitCost { get; set; }
            public decimal TotalCost { get; set; }
            public bool IsRawMaterial { get; set; }
            /// <summary>
            /// Uses the same 0.00001 tolerance as the re-check inside the posting transaction.
            /// Example: 9.99999 available against 10 required counts as sufficient.
            /// </summary>
            public bool Sufficient => AvailableQty + 0.00001m >= RequiredQty;
        }

        public sealed class PreviewResult
        {
            public bool CanPost { get; set; }
            public string BlockReason { get; set; }
            public int ProductItemUnitID { get; set; }
            public string ProductDisplay { get; set; }
            public decimal Qty { get; set; }
            /// <summary>
            /// Costs are recomputed from Lines on every read, so added lines or a changed ExtraCost
            /// show at once. Example: line totals 12.3456 and 7.0001 give 19.346, extra 5 gives
            /// 24.346, and Qty 4 gives a unit cost of 6.0865.
            /// </summary>
            public decimal ComponentsCost => Math.Round(Lines.Sum(l => l.TotalCost), 3, MidpointRounding.AwayFromZero);
            public decimal ExtraCost { get; set; }
            public decimal TotalCost => Math.Round(ComponentsCost + ExtraCost, 3, MidpointRounding.AwayFromZero);
            public decimal UnitCost => Qty > 0m ? Math.Round(TotalCost / Qty, 5, MidpointRounding.AwayFromZero) : 0m;
            public List<PreviewLine> Lines { get; } = new List<PreviewLine>();
            public List<string> Warnings { get; } = new List<string>();
        }

        public sealed class PostResult
        {
            /// <summary>
            /// Set only when the whole operation completed. Message carries either the success text
            /// or the reason for failure.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public long OrderID { get; set; }
            public string OrderCode { get; set; }
            public string RegHeadCode { get; set; }
        }
    }
}
