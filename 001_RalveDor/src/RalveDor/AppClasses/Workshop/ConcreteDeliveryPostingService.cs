/*
 * Posts settled concrete delivery tickets to inventory and the ledger, and reverses those postings
 * on request. Posting re-reads the ticket, checks its status, volume, composition version, final
 * item, customer and price, and resolves the plant store and waste account. It then opens one
 * transaction that re-checks the ticket under a row lock, posts one production order for the whole
 * loaded volume, and saves a cash sale invoice for the delivered part and a waste invoice for the
 * rest at the order's unit material cost. Finally it links the order and invoices back to the
 * ticket and writes an audit entry. Reversal locks the ticket, clears those links, deletes the
 * invoices and cancels the order in one transaction. Both paths check the permission record of
 * PermissionForm first and return a PostResult with a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using ProjectReports;

namespace RalveDor.AppClasses.Workshop
{
    using Invoice = global::RalveDor.Invoice;
    /// <summary>
    /// Posts a settled concrete delivery ticket (and reverses it on request): the recipe
    /// materials of the dispatched composition version are consumed through ONE production
    /// order for the loaded volume, the delivered quantity becomes a cash sale invoice, and
    /// the returned/undelivered concrete becomes a plant waste invoice. The ticket is linked
    /// to the order and its invoices in the same transaction. Reversal deletes the invoices,
    /// cancels the order and reopens the ticket.
    /// </summary>
    public sealed class ConcreteDeliveryPostingService
    {
        /// <summary>
        /// Permission form key that RequirePermission looks up; its CanPost flag gates posting and
        /// its CanUnpost flag gates reversal.
        /// </summary>
        public const string PermissionForm = "FrmConcreteDispatches";

        /// <summary>
        /// Audit action names exposed for other code. The audit calls in this class pass literal
        /// Arabic action words, not these constants.
        /// </summary>
        public const string AuditActionDeliveryPosted = "CONCRETE_DELIVERY_POSTED";
        public const string AuditActionDeliveryUnposted = "CONCRETE_DELIVERY_UNPOSTED";

        /// <summary>The delivery outcomes a ticket may be posted from.</summary>
        public static readonly string[] SettledStatuses = { "Delivered", "PartiallyDelivered", "Rejected", "Returned" };

        /// <summary>The settled statuses as a SQL IN-list.</summary>
        internal const string SettledStatusSqlList = "'Delivered', 'PartiallyDelivered', 'Rejected', 'Returned'";

        /// <summary>
        /// Shared instance for plain reads outside any transaction. Posting and reversal each
        /// create their own DatabaseAccess to hold the connection and transaction.
        /// </summary>
        readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Outcome of one post or unpost. On failure only DispatchId, and DispatchCode when it was
        /// already read, are filled, and Message holds the user-facing reason. Invoice ids stay 0
        /// when that invoice was not created or not touched.
        /// </summary>
        public sealed class PostResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long DispatchId { get; set; }
            public string DispatchCode { get; set; }
            public long ProductionOrderId { get; set; }
            public string ProductionOrderCode { get; set; }
            public int InvoiceId { get; set; }
            public string InvoiceCode { get; set; }
            public int ReturnIssueInvoiceId { get; set; }
            public string ReturnIssueInvoiceCode { get; set; }
            public decimal DeliveredQtyM3 { get; set; }
            public decimal WasteQtyM3 { get; set; }
            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>
        /// Summary of a batch run. Items holds one PostResult per candidate, in the order they were
        /// posted.
        /// </summary>
        public sealed class BatchResult
        {
            public int Candidates { get; set; }
            public int Posted { get; set; }
            public int Failed { get; set; }
            /// <summary>
            /// Derived from Failed alone, so a run with zero candidates counts as successful, while
            /// a failed candidate read sets Failed to 1 and makes it unsuccessful.
            /// </summary>
            public bool Success { get { return Failed == 0; } }
            public string Message { get; set; }
            public List<PostResult> Items { get; } = new List<PostResult>();
        }

        /// <summary>
        /// Settled, uncancelled tickets that are not posted yet, optionally limited to one day
        /// and/or one concrete order.
        /// </summary>
        public DataTable GetPendingDeliveries(DateTime? day, long? orderId)
        {
            // Both base conditions are always applied. A ticket with a linked production order
            // counts as posted, and only the four settled statuses qualify.
            var conditions = new List<string>
            {
                "d.is_cancelled = 0 AND d.production_order_id IS NULL",
                "d.status IN (" + SettledStatusSqlList + ")",
            };
            var parameters = new List<MySqlParameter>();
            if (day.HasValue)
            {
                // Half-open day window. For a day of 2024-03-05 it matches times from 00:00 on the
                // 5th up to, but not including, 00:00 on the 6th, so a ticket at midnight falls
                // into exactly one day.
                conditions.Add("d.dispatch_time >= @from AND d.dispatch_time < @to");
                parameters.Add(new MySqlParameter("@from", MySqlDbType.DateTime) { Value = day.Value.Date });
                parameters.Add(new MySqlParameter("@to", MySqlDbType.DateTime) { Value = day.Value.Date.AddDays(1) });
            }
            // An order id of zero or below is treated as no filter, the same as null.
            if (orderId.HasValue && orderId.Value > 0)
            {
                conditions.Add("d.batch_dispatch_order_id = @order");
                parameters.Add(new MySqlParameter("@order", MySqlDbType.Int64) { Value = orderId.Value });
            }

            DataTable dt = new DataTable();
            // Only the conditions built above go into the SQL text, and user values travel as
            // parameters. Ordering by time and then id fixes the order in which
            // PostPendingDeliveries posts the tickets.
            _db.GetData("SELECT d.dispatch_id, d.dispatch_code, d.dispatch_time FROM material_dispatch d WHERE " +
                string.Join(" AND ", conditions) + " ORDER BY d.dispatch_time, d.dispatch_id;", parameters.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// Counts the settled tickets on <paramref name="day"/> that have no linked production
        /// order yet.
        /// </summary>
        public static int CountUnpostedSettled(MySqlConnection conn, MySqlTransaction tx, DateTime day)
        {
            // Same pending rule as GetPendingDeliveries, but always for one whole day, with no
            // order filter, and run on the caller's connection and transaction so it sees that
            // transaction's uncommitted state.
            const string sql = @"SELECT COUNT(*)
                FROM material_dispatch
                WHERE is_cancelled = 0
                  AND production_order_id IS NULL
                  AND status IN (" + SettledStatusSqlList + @")
                  AND dispatch_time >= @from AND dispatch_time < @to;";
            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@from", MySqlDbType.DateTime) { Value = day.Date });
                cmd.Parameters.Add(new MySqlParameter("@to", MySqlDbType.DateTime) { Value = day.Date.AddDays(1) });
                // COUNT(*) always returns one row, so the scalar is never null here.
                return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Throws a user-facing block when the ticket is already posted; a missing ticket or an
        /// unposted one passes.
        /// </summary>
        public static void EnsureDispatchNotPosted(MySqlConnection conn, MySqlTransaction tx, long dispatchId, string action)
        {
            // FOR UPDATE keeps the ticket row locked until the caller's transaction ends, so the
            // ticket cannot become posted between this check and the caller's own change.
            using (var cmd = new MySqlCommand(
                "SELECT dispatch_code, production_order_id FROM material_dispatch WHERE dispatch_id = @d FOR UPDATE;", conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Int64) { Value = dispatchId });
                using (var reader = cmd.ExecuteReader())
                {
                    // A missing ticket is not this method's concern and passes silently.
                    if (!reader.Read()) return;
                    // A null production_order_id means the ticket is still unposted.
                    if (reader.IsDBNull(1)) return;
                    // The ticket code falls back to the numeric id when the code column is null,
                    // so the message always names the ticket.
                    string code = reader.IsDBNull(0)
                        ? dispatchId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : reader.GetString(0);
                    // The action text supplied by the caller is embedded in the message. Marking
                    // the exception user-facing lets callers show the text as-is.
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "التيكت " + code + " مُرحّل بالفعل — " + action + "." + Environment.NewLine +
                        "ألغِ ترحيل التيكت أولاً إذا لزم التعديل."));
                }
            }
        }

        /// <summary>
        /// Posts every eligible ticket, each in its own transaction: a ticket that fails is
        /// reported in the summary and the rest are still posted.
        /// </summary>
        public BatchResult PostPendingDeliveries(DateTime? day, long? orderId, int userId)
        {
            // Failed stays 0 unless reading the candidates fails, so a denied permission returns
            // an unsuccessful-looking message while Success is still true.
            var result = new BatchResult();

            // Checked once here so a denied user gets one message instead of one per ticket.
            // PostDispatch checks the same permission again for each ticket.
            var deny = RequirePermission(r => r.CanPost, "الترحيل");
            if (deny != null) { result.Message = deny; return result; }

            DataTable candidates;
            try
            {
                // A read failure becomes a single failure with a friendly message, and nothing is
                // posted.
                candidates = GetPendingDeliveries(day, orderId);
            }
            catch (Exception ex)
            {
                result.Message = FriendlyError(ex, "تعذر قراءة التيكتات قيد الترحيل.", "قراءة التيكتات قيد الترحيل.");
                result.Failed = 1;
                return result;
            }

            result.Candidates = candidates.Rows.Count;
            // The scope text reflects the filters, so an empty result names the day and/or order
            // that were searched.
            if (result.Candidates == 0)
            {
                result.Message = "لا توجد تيكتات خرسانة مسوّاة وغير مُرحّلة" + ScopeText(day, orderId) + ".";
                return result;
            }

            // Each ticket goes through PostDispatch, which opens and commits or rolls back its own
            // transaction and never throws, so one bad ticket leaves the others posted.
            foreach (DataRow row in candidates.Rows)
            {
                // The dispatch id comes from the candidate row, but PostDispatch re-reads the full
                // ticket state itself.
                var single = PostDispatch(Convert.ToInt64(row["dispatch_id"],
                    System.Globalization.CultureInfo.InvariantCulture), userId);
                result.Items.Add(single);
                if (single.Success) result.Posted++;
                else result.Failed++;
            }

            var lines = new List<string>
            {
                "تم ترحيل " + result.Posted + " من أصل " + result.Candidates + " تيكت" + ScopeText(day, orderId) + ".",
            };
            // One bullet per failure, labelled with the ticket code or, when the code was never
            // read, with "#" and the id.
            foreach (var failed in result.Items.Where(it => !it.Success))
            {
                lines.Add("• " + (string.IsNullOrWhiteSpace(failed.DispatchCode)
                    ? "#" + failed.DispatchId : failed.DispatchCode) + ": " + failed.Message);
            }
            // The closing line tells the user that failed tickets remain pending and can be posted
            // again.
            if (result.Failed > 0)
                lines.Add("التيكتات التي فشلت ما تزال مسوّاة وغير مُرحّلة ويمكن إعادة ترحيلها بعد تصحيح سببها.");

            result.Message = string.Join(Environment.NewLine, lines);
            return result;
        }

        /// <summary>
        /// Posts one ticket. When skipIndividualInvoice is true, no sale invoice is built and the
        /// zero-price check is skipped, while the production order and any waste invoice are still
        /// posted. Returns a PostResult and never throws: every exception is turned into Message.
        /// </summary>
        public PostResult PostDispatch(long dispatchId, int userId, bool skipIndividualInvoice = false)
        {
            PostResult res = new PostResult { DispatchId = dispatchId };

            // The permission check runs before any read, so a denied user triggers no database
            // work.
            var deny = RequirePermission(r => r.CanPost, "الترحيل");
            if (deny != null) { res.Message = deny; return res; }

            try
            {
                // Fresh state read: never trust a grid row.
                DispatchRecord s = ReadDispatchState(dispatchId);
                res.DispatchCode = s.DispatchCode;

                // This is the early check on the fresh read. The same condition is checked again
                // under a row lock inside the transaction.
                if (s.AlreadyPosted)
                    throw Block("التيكت " + s.DispatchCode + " مُرحّل بالفعل — تحديث الشاشة يوقف العملية.");
                // Status must be one of SettledStatuses by ordinal match. For example, a status of
                // "Loading" is rejected with its Arabic display name.
                if (Array.IndexOf(SettledStatuses, s.Status) < 0)
                    throw Block("التيكت " + s.DispatchCode + " ما زال في حالة «" +
                        WorkshopCodeNames.Arabic(s.Status) + "» ولم يصل إلى حالة التسوية." + Environment.NewLine +
                        "سجّل وصول التيكت للسائق واحسم النتيجة قبل الترحيل.");
                // A zero or negative loaded volume would make the per-m³ cost division at the cost
                // step meaningless, so it stops here.
                if (s.LoadedQty <= 0m)
                    throw Block("التيكت " + s.DispatchCode + " لا يحمل أي كمية خرسانة للترحيل.");
                // VersionId is 0 when the order has no composition version (the read coalesces the
                // left join to 0).
                if (s.VersionId <= 0)
                    throw Block("لا يمكن ترحيل التيكت: الأوردر " + s.OrderCode +
                        " ليس له أي نسخة تشغيل." + Environment.NewLine +
                        "التيكت مرتبط بإصدار محدد من تركيبة العيار — أعد إنشاء النسخة من متحكم التركيبة ثم التيكت.");
                // The version must belong to the mix design set on the order, so a version of
                // another mix is never consumed.
                if (s.VersionMixId != s.MixDesignId)
                    throw Block("النسخة المرتبطة بأوردر الخرسانة " + s.OrderCode +
                        " لا تخص تركيبة عياره المحدد. لن يستخدم الترحيل تركيبة أخرى بالصدفة.");
                // Only a version whose status is 'Approved' passes.
                if (!s.VersionApproved)
                    throw Block("النسخة " + s.VersionNumber + " المخصصة للأوردر " + s.OrderCode +
                        " لم تعد بحالة «مؤرشفة» (تحديث الشاشة يوقف الترحيل)." + Environment.NewLine +
                        "لا يُسمح بغير النسخة المخصصة لهذا الأوردر — ترحيل تركيبة انتقالية خلافها يكسر تتبع المواصفة والتكلفة.");

                // The final item unit is the product of both the production order and both
                // invoices, so it must be set on the mix design.
                if (s.FinalItemUnitId <= 0)
                    throw Block("تركيبة العيار " + s.MixDesignName +
                        " غير مرتبطة بصنف خرسانة نهائي (حقل «وحدة الصنف النهائي»). " +
                        "الإنتاج نفسه غير متأثر، لكن الترحيل يعيد تقييم التكلفة على نسخة التركيبة المحفوظة التي تنتج هذا الصنف النهائي.");
                // The sale invoice is booked to this customer account, so an order without a
                // customer cannot be posted.
                if (s.CustomerId <= 0)
                    throw Block("الأوردر " + s.OrderCode + " بلا زبون محدد." +
                        " فاتورة التيكت فاتورة بيع نقدي بزبون الأوردر — عيّن زبوناً في الأوردر ثم رحّل.");

                // A delivered ticket sells the net delivered volume; a rejected/returned ticket
                // sells nothing and its whole load is waste.
                bool deliveredNow = s.Status == "Delivered" || s.Status == "PartiallyDelivered";
                // Example: 8 m³ loaded and 1.5 m³ returned on a Delivered ticket gives 6.5 net. A
                // Rejected or Returned ticket gives 0 net. A return larger than the load, say 9 of
                // 8, is clamped to 0 net.
                decimal netQty = deliveredNow ? Math.Max(0m, s.LoadedQty - s.ReturnQty) : 0m;
                // Whatever was not sold is waste, so net plus waste always equals the loaded
                // volume: 1.5 in the first example above, and the full 8 for a rejected ticket.
                decimal wasteQty = s.LoadedQty - netQty;
                res.DeliveredQtyM3 = netQty;
                res.WasteQtyM3 = wasteQty;
                // A zero price is only blocked when a sale invoice will actually be built. A fully
                // wasted ticket needs no price.
                if (netQty > 0m && !skipIndividualInvoice && s.PricePerM3 <= 0m)
                    throw Block("فاتورة تيكت الخرسانة " + s.OrderCode +
                        " لا يمكن البيع بسعر صفر." + Environment.NewLine + "سعر م³ من أوردر الخرسانة غير محدد.");

                // The components are read once and used for both the production preview and the
                // per-component quantity updates inside the transaction.
                List<ResolvedCompositionLine> components = LoadComponents(s.VersionId);
                if (components.Count == 0)
                    throw Block("النسخة " + s.VersionNumber + " التي يستخدمها التيكت ما زالت بلا تركيبة محفوظة.");

                // Either the configured plant store or the single store matching the name filter;
                // both invoices and the production order use this store.
                int storeId = ResolvePlantStore();

                // The waste invoice needs a waste account and a non-project cost center.
                var accountSettings = new PostingAccountSettingsService();
                // These stay 0 when there is no waste, because no waste invoice is built.
                int wasteAccountId = 0;
                int wasteCenterId = 0;
                if (wasteQty > 0m)
                {
                    wasteAccountId = accountSettings.ResolveRequiredAccount("ConcreteWaste", "حساب هدر الخرسانة", 0, null, false);
                    // The plant cost center of the order wins. Otherwise the cost center
                    // configured for ConcreteWaste is used, and a missing value becomes 0, which
                    // is blocked next.
                    wasteCenterId = s.PlantCenterId > 0
                        ? s.PlantCenterId
                        : accountSettings.ResolveCostCenter("ConcreteWaste", null).GetValueOrDefault();
                    // Both sources empty means the waste invoice would have no cost center, so
                    // posting stops before anything is written.
                    if (wasteCenterId <= 0)
                        throw Block("لا يوجد مركز تكلفة لهدر تركيبة " + s.MixDesignName + "." + Environment.NewLine +
                            "حدد مركز تكلفة المصنع أو مركز تكلفة الهدر في إعدادات حسابات الترحيل.");
                    // The waste must land on a plant-side center. A center that the resolver
                    // reports as a project is rejected.
                    var projectContext = new ProjectAccountResolver().LoadProjectContext(wasteCenterId);
                    if (projectContext != null && projectContext.IsProject)
                        throw Block("مركز تكلفة هدر تركيبة " + s.MixDesignName + " هو مشروع وليس مركز مصنع." + Environment.NewLine +
                            "اختر مركز تكلفة غير مرتبط بمشروع لهدر الخرسانة.");
                }

                // The full dispatch timestamp becomes the invoice date, while its date part drives
                // the fiscal year and the production order date.
                DateTime dispatchTime = s.DispatchTime;
                DateTime docDate = s.DispatchTime.Date;
                // Runs before the transaction and fails when the ticket's date falls outside an
                // open fiscal year.
                int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(docDate);

                var production = new ProductionOrderService();
                // The preview covers the whole loaded volume, not the net, because every cubic
                // metre loaded consumed materials whether it was sold or wasted.
                var preview = production.BuildPreviewFromComponents(s.FinalItemUnitId, s.LoadedQty, storeId,
                    docDate, components);
                // The preview's own block reason, such as a stock shortage, is passed on. An empty
                // reason is replaced by an empty string so the message still builds.
                if (!preview.CanPost)
                    throw Block("تعذر ترحيل التيكت " + s.DispatchCode + ":" + Environment.NewLine +
                        (preview.BlockReason ?? string.Empty));

                var db = new DatabaseAccess();
                // Both invoices are built unsaved here, outside the transaction, and saved later
                // once the posted cost is known. A null invoice means that document is skipped.
                Invoice sale = netQty > 0m && !skipIndividualInvoice ? BuildSaleTicket(db, s, netQty, storeId, fiscalYearId, dispatchTime, userId) : null;
                // The waste invoice is built whenever there is waste, even when
                // skipIndividualInvoice suppresses the sale invoice.
                Invoice waste = wasteQty > 0m ? BuildReturnIssue(db, s, wasteQty, storeId, fiscalYearId, dispatchTime, userId, wasteAccountId, wasteCenterId) : null;
                // This note goes to the production order. The same code, order, mix and version
                // appear in the audit entry.
                string notes = "ترحيل تيكت خرسانة " + s.DispatchCode + " للأوردر " + s.OrderCode +
                    " تركيبة " + s.MixDesignName + " (نسخة " + s.VersionNumber + ")";

                db.InConnection(delegate
                {
                    // Reads one enabled app_setting row as a gate before starting the transaction.
                    object gate = db.ExecuteScalar(
                        "SELECT setting_code FROM app_setting WHERE setting_id = 2147000012 AND is_enabled = 1 LIMIT 1;",
                        new[] { new MySqlParameter("@SFO_Number", MySqlDbType.VarChar) { Value = "ConcreteDeliveryPosting" } });
                    // Posting goes on only when the gate value converts to 1. A missing row, a
                    // null or any other value stops with a retry-later message before anything is
                    // written.
                    if (gate == null || gate == DBNull.Value ||
                        Convert.ToInt32(gate, System.Globalization.CultureInfo.InvariantCulture) != 1)
                        throw Block("تعذر بدء ترحيل التيكت الآن — أعد المحاولة بعد لحظات.");

                    // The finally block below runs whether the transaction commits or throws.
                    try
                    {
                        // Everything from here to the audit entry commits or rolls back together.
                        // Any Block thrown inside undoes the production order, the component
                        // updates, the invoices and the ticket link.
                        db.InTransaction(delegate(MySqlConnection conn, MySqlTransaction tx)
                        {
                            // Re-read the ticket inside the transaction: a concurrent poster may have
                            // committed, or the ticket may have changed since it was read.
                            using (var check = new MySqlCommand(
                                "SELECT production_order_id, status, loaded_qty_m3, return_qty_m3, batch_dispatch_order_id " +
                                "FROM material_dispatch WHERE dispatch_id = @d FOR UPDATE;", conn, tx))
                            {
                                check.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Int64) { Value = dispatchId });
                                using (var reader = check.ExecuteReader())
                                {
                                    // The ticket may have been removed since the first read.
                                    if (!reader.Read()) throw Block("لم يتم العثور على التيكت المحدد.");
                                    // A production order linked meanwhile means another posting
                                    // committed first. Stopping here prevents a double posting.
                                    if (!reader.IsDBNull(0))
                                        throw Block("التيكت " + s.DispatchCode + " مُرحّل بالفعل — يوقف الترحيل حتى لا يُرحَّل التيكت مرتين، حدّث الشاشة.");
                                    // The preview and invoice quantities were computed from the
                                    // earlier read. If status, loaded volume, return volume or
                                    // order changed since then, those figures are stale and the
                                    // posting stops.
                                    if (!string.Equals(reader.GetString(1), s.Status, StringComparison.Ordinal) ||
                                        reader.GetDecimal(2) != s.LoadedQty ||
                                        reader.GetDecimal(3) != s.ReturnQty ||
                                        reader.GetInt64(4) != s.OrderId)
                                        throw Block("تغيّرت بيانات التيكت " + s.DispatchCode + " منذ قراءتها — حدّث الشاشة ثم أعد الترحيل.");
                                }
                            }

                            // The same DatabaseAccess that runs the transaction is passed to the
                            // production service. The plant cost center of the ticket is handed on
                            // as well.
                            var postA = production.PostOrder(preview, storeId, docDate, 0,
                                notes, userId, 0L, null, null, null, s.PlantCenterId, db);
                            // A failed order post throws, which rolls back the transaction. The
                            // service's message is appended.
                            if (!postA.Success)
                                throw Block("تعذر ترحيل التيكت " + s.DispatchCode + ":" + Environment.NewLine + (postA.Message ?? string.Empty));
                            res.ProductionOrderId = postA.OrderID;
                            res.ProductionOrderCode = postA.OrderCode;

                            // Link the order to the mix and the composition version the ticket was cut from.
                            using (var linkCmd = new MySqlCommand(
                                "UPDATE prod_order SET mix_design_id = @m, composition_version = @v WHERE order_id = @id;",
                                conn, tx))
                            {
                                linkCmd.Parameters.Add(new MySqlParameter("@m", MySqlDbType.Int32) { Value = s.MixDesignId });
                                // A version number of 0 is written as 1.
                                linkCmd.Parameters.Add(new MySqlParameter("@v",
                                    MySqlDbType.Int32) { Value = s.VersionNumber > 0 ? s.VersionNumber : 1 });
                                linkCmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = postA.OrderID });
                                linkCmd.ExecuteNonQuery();
                            }

                            // Component quantities: net recipe quantity plus the component's waste percentage.
                            foreach (var comp in components)
                            {
                                // Example: a component at 0.35 per m³ with 8 m³ loaded gives a
                                // planned quantity of 2.8, rounded to five decimals with midpoints
                                // away from zero.
                                decimal costedQty = Math.Round(comp.Qty * s.LoadedQty, 5, MidpointRounding.AwayFromZero);
                                // Same example with a waste_pct of 2 gives 0.35 × 0.02 × 8 = 0.056
                                // units of waste.
                                decimal wasteQtyUnits = Math.Round(comp.Qty * (comp.WastePct / 100m) * s.LoadedQty, 5, MidpointRounding.AwayFromZero);
                                // Gross is planned plus waste, 2.856 in the example. The update
                                // matches the component row by order id and component item unit.
                                decimal issuedUnits = costedQty + wasteQtyUnits;
                                using (var compCmd = new MySqlCommand(
                                    "UPDATE prod_order_components SET quantity_planned = @q, quantity_waste = @w, quantity_gross = @g " +
                                    "WHERE order_id = @o AND item_unit_id = @u;", conn, tx))
                                {
                                    compCmd.Parameters.Add(new MySqlParameter("@q", MySqlDbType.Decimal) { Value = costedQty });
                                    compCmd.Parameters.Add(new MySqlParameter("@w", MySqlDbType.Decimal) { Value = wasteQtyUnits });
                                    compCmd.Parameters.Add(new MySqlParameter("@g", MySqlDbType.Decimal) { Value = issuedUnits });
                                    compCmd.Parameters.Add(new MySqlParameter("@o", MySqlDbType.Int64) { Value = postA.OrderID });
                                    compCmd.Parameters.Add(new MySqlParameter("@u", MySqlDbType.Int32) { Value = comp.ComponentItemUnitID });
                                    compCmd.ExecuteNonQuery();
                                }
                            }

                            // The posted material cost, handed to both the sale and the waste invoice.
                            decimal postedCost;
                            // The posted cost is summed from the order's rec_scarp rows, each
                            // multiplied by the current average cost of its item unit. COALESCE
                            // turns an order with no rows into 0.
                            using (var costCmd = new MySqlCommand(
                                "SELECT COALESCE(SUM(d.Qty * iu.avg_cost), 0) FROM rec_scarp d " +
                                "JOIN item_unit iu ON iu.ItemUnitID = d.ItemUnitID WHERE d.order_id = @id;", conn, tx))
                            {
                                costCmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = postA.OrderID });
                                object c = costCmd.ExecuteScalar();
                                postedCost = c == null || c == DBNull.Value ? 0m : Convert.ToDecimal(c, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            // A zero or negative cost would put no cost on the invoices, so the
                            // whole posting rolls back.
                            if (postedCost <= 0m)
                                throw Block("تيكت " + s.DispatchCode + ": تكلفة المواد الاسترجاعية صفر أو سالبة بعد ترحيل أمر: " +
                                    "تحقق من تكوين التركيبة، ثمن المواد الخام، وتكلفة الترحيل.");

                            // Both invoices get the same cost per m³, the posted cost divided by
                            // the loaded volume. For example, 1200 over 8 m³ is 150 per m³, which
                            // splits the material cost between sold and wasted volume in
                            // proportion to their quantities.
                            ApplyUniformPostedCost(sale, postedCost / s.LoadedQty);
                            ApplyUniformPostedCost(waste, postedCost / s.LoadedQty);

                            // Saved inside the same transaction. The false argument is passed
                            // unchanged to the invoice save.
                            if (sale != null)
                            {
                                // A failed save throws, so the production order posted above is
                                // rolled back with it.
                                if (!sale.SaveInvoiceInTransaction(tx, false))
                                    throw Block("تعذر حفظ فاتورة التيكت " + s.DispatchCode + ". لم يتم الترحيل — تراجعت العملية بالكامل.");
                                res.InvoiceId = sale.InvoiceID;
                                res.InvoiceCode = sale.InvoiceCode;
                                // Warnings raised by the invoice save are carried into the result.
                                // They do not stop the posting.
                                if (sale.AdvancedWarnings != null) res.Warnings.AddRange(sale.AdvancedWarnings);
                            }

                            // Saved after the sale invoice, in the same transaction.
                            if (waste != null)
                            {
                                if (!waste.SaveInvoiceInTransaction(tx, false))
                                    throw Block("تعذر حفظ فاتورة هدر التركيبة للتيكت " + s.DispatchCode + ". لم يتم الترحيل — تراجعت العملية بالكامل.");
                                res.ReturnIssueInvoiceId = waste.InvoiceID;
                                res.ReturnIssueInvoiceCode = waste.InvoiceCode;
                                if (waste.AdvancedWarnings != null) res.Warnings.AddRange(waste.AdvancedWarnings);
                            }

                            // The IS NULL guard makes the link apply only while the ticket is
                            // still unposted. Invoice ids of 0 are written as NULL.
                            using (var linkDispatchCmd = new MySqlCommand(
                                "UPDATE material_dispatch SET production_order_id = @o, sale_invoice_id = @s, return_invoice_id = @w " +
                                "WHERE dispatch_id = @d AND production_order_id IS NULL;", conn, tx))
                            {
                                linkDispatchCmd.Parameters.Add(new MySqlParameter("@o", MySqlDbType.Int64) { Value = res.ProductionOrderId });
                                linkDispatchCmd.Parameters.Add(new MySqlParameter("@s", MySqlDbType.Int32) { Value = res.InvoiceId > 0 ? (object)res.InvoiceId : DBNull.Value });
                                linkDispatchCmd.Parameters.Add(new MySqlParameter("@w", MySqlDbType.Int32) { Value = res.ReturnIssueInvoiceId > 0 ? (object)res.ReturnIssueInvoiceId : DBNull.Value });
                                linkDispatchCmd.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Int64) { Value = dispatchId });
                                // Any count other than 1 means the ticket was not linked. Throwing
                                // rolls back the order and both invoices, so no posted documents
                                // are left unattached to a ticket.
                                if (linkDispatchCmd.ExecuteNonQuery() != 1)
                                    throw Block("تعذر تعليم التيكت " + s.DispatchCode + " كمُرحّل. لم يتم الترحيل — تراجعت العملية بالكامل.");
                            }

                            // The audit entry is written in the same transaction, so it exists
                            // only if the posting commits. The sale and waste parts of the text
                            // appear only when those invoices were saved.
                            new AuditTrailService(conn, tx).Log(
                                "ترحيل", "material_dispatch", dispatchId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                "ترحيل تيكت خرسانة " + s.DispatchCode + " للأوردر " + s.OrderCode + "، " + s.CustomerName + " — حجم " + FormatQuantity(s.LoadedQty) +
                                " م³ — أمر إنتاج " + res.ProductionOrderCode +
                                (res.InvoiceId > 0 ? "، فاتورة تيكت نقدية " + res.InvoiceCode + " بكمية " + FormatQuantity(netQty) + " م³ بسعر " + s.PricePerM3.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                                                    : ", بدون فاتورة (التيكت لم يُسلَّم شيئاً)") +
                                (res.ReturnIssueInvoiceId > 0 ? "، فاتورة هدر تركيبة " + res.ReturnIssueInvoiceCode + " بكمية " + FormatQuantity(wasteQty) + " م³"
                                    : "") + ".",
                                userId, fiscalYearId, s.PlantCenterId > 0 ? (int?)s.PlantCenterId : null);
                        });
                    }
                    finally
                    {
                        // Runs after every attempt, committed or not. This helper logs its own
                        // errors and does not rethrow them, so it cannot hide the posting's
                        // outcome.
                        EnsureReturnIssueSubtypeAccess(db);
                    }
                });

                // Runs only after the transaction committed, since any failure above jumps to the
                // catch block.
                if (sale != null) ChartFamilyService.NotifyIfPostedOnHidden(sale.PostedAccountIds);
                if (waste != null) ChartFamilyService.NotifyIfPostedOnHidden(waste.PostedAccountIds);

                // Success is set only after the commit and the notifications, and the message
                // lists only the documents that were actually created.
                res.Success = true;
                res.Message = "تم ترحيل التيكت " + s.DispatchCode + ": أمر إنتاج " + res.ProductionOrderCode +
                    " (" + FormatQuantity(s.LoadedQty) + " م³)" +
                    (res.InvoiceId > 0 ? "، فاتورة تيكت نقدية " + res.InvoiceCode + " (" + FormatQuantity(netQty) + " م³)" : string.Empty) +
                    (res.ReturnIssueInvoiceId > 0 ? "، فاتورة هدر تركيبة " + res.ReturnIssueInvoiceCode + " (" + FormatQuantity(wasteQty) + " م³)" : string.Empty) +
                    ".";
            }
            catch (Exception ex)
            {
                // The fallback label uses the ticket code when it was read, otherwise "#" and the
                // id.
                res.Success = false;
                res.Message = FriendlyError(ex, "فشل الترحيل.", "تعذر ترحيل التيكت " + (res.DispatchCode ?? ("#" + dispatchId)) + ".");
            }

            return res;
        }

        /// <summary>
        /// Reverses a posted ticket: the linked invoices are deleted (stock + ledger), the
        /// production order is cancelled and the ticket is reopened.
        /// </summary>
        public PostResult UnpostDispatch(long dispatchId, string reason, int userId)
        {
            // Reverses one posted ticket. Like PostDispatch it never throws, and it reports
            // through the returned result.
            PostResult res = new PostResult { DispatchId = dispatchId };

            // Reversal needs CanUnpost, which is separate from the posting permission.
            var deny = RequirePermission(r => r.CanUnpost, "إلغاء الترحيل");
            if (deny != null) { res.Message = deny; return res; }

            // A null or all-blank reason is rejected before any database work. The trimmed reason
            // goes into both the cancellation note and the audit entry.
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length == 0) { res.Message = "سبب إلغاء الترحيل مطلوب."; return res; }

            try
            {
                var db = new DatabaseAccess();
                string dispatchCode = null;
                long productionOrderId = 0L;
                int saleInvoiceId = 0, issueInvoiceId = 0;
                bool issueDeleted = false, saleDeleted = false, orderCancelled = false;

                // Reading, clearing, deleting, cancelling and the audit entry all commit or roll
                // back as one unit.
                db.InTransaction(delegate(MySqlConnection conn, MySqlTransaction tx)
                {
                    DateTime dispatchTime;
                    using (var check = new MySqlCommand(
                        "SELECT dispatch_code, dispatch_time, production_order_id, sale_invoice_id, return_invoice_id " +
                        "FROM material_dispatch WHERE dispatch_id = @d FOR UPDATE;", conn, tx))
                    {
                        check.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Int64) { Value = dispatchId });
                        using (var reader = check.ExecuteReader())
                        {
                            // FOR UPDATE holds the ticket row for the whole reversal, so a
                            // concurrent post or unpost waits.
                            if (!reader.Read()) throw Block("لم يتم العثور على التيكت المحدد.");
                            dispatchCode = reader.GetString(0);
                            dispatchTime = reader.GetDateTime(1);
                            // A ticket with no linked order has nothing to reverse.
                            if (reader.IsDBNull(2)) throw Block("التيكت " + dispatchCode + " غير مُرحّل — لا يوجد ترحيل لإلغائه.");
                            productionOrderId = reader.GetInt64(2);
                            // Null invoice ids become 0, which DeleteUsageInvoice treats as
                            // nothing to delete.
                            saleInvoiceId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                            issueInvoiceId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                        }
                    }
                    res.DispatchCode = dispatchCode;

                    // Reversal is only allowed while the plant day of the dispatch is still open;
                    // this call throws otherwise.
                    PlantDailyClosingService.EnsureDayOpen(conn, tx, dispatchTime);

                    // The links are cleared before the invoices are deleted and the order is
                    // cancelled. If any later step throws, the whole transaction rolls back and
                    // the links are restored.
                    using (var clearDispatch = new MySqlCommand(
                        "UPDATE material_dispatch SET production_order_id = NULL, sale_invoice_id = NULL, return_invoice_id = NULL " +
                        "WHERE dispatch_id = @d;", conn, tx))
                    {
                        clearDispatch.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Int64) { Value = dispatchId });
                        clearDispatch.ExecuteNonQuery();
                    }

                    // Waste invoice first, then the sale invoice.
                    issueDeleted = DeleteUsageInvoice(db, tx, issueInvoiceId, res,
                        "ترحيل تيكت: حذف فاتورة هدر تركيبة تيكت " + dispatchCode);
                    // The sale invoice is deleted after the waste invoice. Each call returns true
                    // only when an existing invoice was actually deleted.
                    saleDeleted = DeleteUsageInvoice(db, tx, saleInvoiceId, res,
                        "ترحيل تيكت: حذف فاتورة استهلاك مواد تيكت " + dispatchCode);

                    // The order status is read so that an order that was already cancelled is not
                    // cancelled again.
                    string orderStatus = null;
                    using (var check = new MySqlCommand(
                        "SELECT status FROM prod_order WHERE order_id = @id;", conn, tx))
                    {
                        check.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = productionOrderId });
                        object v = check.ExecuteScalar();
                        orderStatus = v == null || v == DBNull.Value ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // Cancellation runs only when the order row exists and is not Cancelled. It is
                    // passed the same DatabaseAccess, and the cancellation note includes the
                    // ticket code and the user's reason.
                    if (orderStatus != null && orderStatus != "Cancelled")
                    {
                        var reversal = new ProductionOrderService().CancelOrder(productionOrderId, userId,
                            "إلغاء ترحيل تيكت خرسانة " + dispatchCode + ": " + reason, db);
                        // A failed cancellation throws and rolls back the invoice deletions and
                        // the cleared links.
                        if (!reversal.Success)
                            throw Block("تعذر إلغاء أمر الإنتاج للتيكت " + dispatchCode + ":" + Environment.NewLine + (reversal.Message ?? string.Empty));
                        res.ProductionOrderId = productionOrderId;
                        res.ProductionOrderCode = reversal.OrderCode;
                        orderCancelled = true;
                    }
                    else
                    {
                        // A missing order row and an already cancelled order both land here: the
                        // warning is recorded and the reversal goes on.
                        res.Warnings.Add("تيكت " + dispatchCode + ": أمر الإنتاج كان ملغى بالفعل لحظة الإلغاء — لم يُغيَّر شيء فيه.");
                    }

                    // The audit entry combines the actions taken, any warnings and the reason. It
                    // is written in the same transaction as the changes it records.
                    new AuditTrailService(conn, tx).Log(
                        "إلغاء ترحيل", "material_dispatch", dispatchId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "إلغاء ترحيل تيكت خرسانة " + dispatchCode + ": " + DescribeActions(res, orderCancelled, saleDeleted, issueDeleted) +
                        (res.Warnings.Count > 0 ? " (" + string.Join(" ", res.Warnings) + ")" : string.Empty) +
                        ". السبب: " + reason, userId, null, null);
                });

                // Success is set only after the transaction returned, meaning it committed.
                res.Success = true;
                res.Message = "تم إلغاء ترحيل التيكت " + dispatchCode + ": " + DescribeActions(res, orderCancelled, saleDeleted, issueDeleted) +
                    Environment.NewLine + "التيكت عاد إلى حالة «مُسوّى» — يمكن معالجة القرار ثم ترحيله من جديد.";
            }
            catch (Exception ex)
            {
                // Any exception from the transaction, including Blocks thrown inside it, ends up
                // here with a friendly message.
                res.Success = false;
                res.Message = FriendlyError(ex, "فشل إلغاء الترحيل.",
                    "تعذر إلغاء ترحيل التيكت " + (res.DispatchCode ?? ("#" + dispatchId)) + ".");
            }

            return res;
        }

        // ------------------------------------------------------------------

        static string DescribeActions(PostResult res, bool orderCancelled, bool saleDeleted, bool issueDeleted)
        {
            // Lists the actions in a fixed order: sale invoice, waste invoice, then order. For
            // example, all three true gives three clauses joined by Arabic commas.
            var parts = new List<string>();
            if (saleDeleted) parts.Add("حُذفت فاتورة استهلاك مواد الخرسانة المسلّمة (مستند الحركة، أثر معاكس للمخزون)");
            if (issueDeleted) parts.Add("حُذفت فاتورة هدر تركيبة الخرسانة (كمية الاستهلاك المستهلَكة في صافي التسلسل، أثر معاكس للمخزون)");
            if (orderCancelled) parts.Add("أُلغي أمر الإنتاج (" + (res.ProductionOrderCode ?? string.Empty) + ")");
            // With no action taken, a fixed "nothing to reverse" text is returned instead of an
            // empty string.
            return parts.Count > 0 ? string.Join("، ", parts) + "." : "لا شيء لإلغائه.";
        }

        /// <summary>
        /// Deletes one linked invoice inside the transaction. A missing invoice is recorded as a
        /// warning and reported as not deleted.
        /// </summary>
        static bool DeleteUsageInvoice(DatabaseAccess db, MySqlTransaction tx, int invoiceId, PostResult res, string context)
        {
            // Id 0 means the ticket had no such invoice. It returns false with no warning.
            if (invoiceId <= 0) return false;

            // Runs on the transaction's own connection, so it sees rows deleted earlier in the
            // same reversal.
            using (var check = new MySqlCommand(
                "SELECT COUNT(*) FROM invoices WHERE InvoiceID = @d;", tx.Connection, tx))
            {
                check.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Int32) { Value = invoiceId });
                if (Convert.ToInt32(check.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    // An id that points to no invoice is only a warning, so the reversal of the
                    // other documents still goes ahead.
                    res.Warnings.Add(context + ": الفاتورة غير موجودة — لم يُحذف شيء.");
                    return false;
                }
            }

            // The deletion reverses stock and ledger effects through the invoice class, inside the
            // caller's transaction.
            try
            {
                new Invoice { xClsDb = db }.DeleteInvoicesInTransaction(
                    new[] { new Invoice.InvoiceDeleteTarget { InvoiceID = invoiceId } });
                return true;
            }
            catch (InvalidOperationException ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                InvalidOperationException friendly = ErrorReporter.ToUserException(ex, "تعذر حذف الفاتورة — " + context);
                // When no friendly form is produced, the original exception is rethrown with its
                // stack intact.
                if (friendly == null) throw;
                throw friendly;
            }
        }

        // ---- Ticket → invoice lines ------------------------------------

        /// <summary>The cash sale invoice for the delivered portion, priced at the order's
        /// per-m³ rate; built unsaved.</summary>
        static Invoice BuildSaleTicket(DatabaseAccess db, DispatchRecord s, decimal deliveredQty,
            int storeId, int fiscalYearId, DateTime docDate, int userId)
        {
            // The invoice is bound to the posting DatabaseAccess so its later save runs inside
            // that transaction.
            var inv = new Invoice { xClsDb = db };
            // Loads the empty detail table, so the row below gets the column layout the invoice
            // expects.
            inv.Data_Get_NewInvoiceDetails();

            // Example: 6.5 m³ at 85.125 per m³ gives 553.3125, rounded to three decimals as
            // 553.313, midpoint away from zero.
            decimal lineTotal = Math.Round(deliveredQty * s.PricePerM3, 3, MidpointRounding.AwayFromZero);
            DataRow row = inv.Dt_Details.NewRow();
            row["ItemUnitID"] = s.FinalItemUnitId;
            row["StoreID"] = storeId;
            row["Discount"] = 1;
            row["Qty"] = deliveredQty;
            row["Price"] = s.PricePerM3;
            row["Disc"] = 0m;
            row["Amount"] = lineTotal;
            row["TotalAmount"] = lineTotal;
            row["IsNonMaterial"] = false;
            row["Expr1"] = s.MixDesignName;
            inv.Dt_Details.Rows.Add(row);

            // Header fields are filled after the detail row because the VAT computation below
            // reads the detail table.
            inv.FiscalYearID = fiscalYearId;
            inv.InvoiceType = InvoiceTypePolicy.Sale;
            inv.InvoicePayType = 1; // cash
            inv.InvoiceDate = docDate;
            // An empty code is left for the invoice save to assign.
            inv.InvoiceCode = string.Empty;
            inv.UsePosNumberingScope = false;
            inv.AccID = s.CustomerId;
            inv.AccName = s.CustomerName;
            inv.StoreID = storeId;
            inv.UserID = userId;
            // The project account of the order takes priority as the cost center, then the plant
            // center. Both 0 leaves the center null.
            int center = s.ProjectId > 0 ? s.ProjectId : s.PlantCenterId;
            inv.CenterID = center > 0 ? (int?)center : null;
            inv.Notes = "تيكت خرسانة " + s.DispatchCode +
                (string.IsNullOrWhiteSpace(s.TicketNumber) ? string.Empty : " (رقم " + s.TicketNumber + ")") +
                " للأوردر " + s.OrderCode;
            inv.TotalDiscount = 0m;
            // VAT is computed from the detail row just added. When VAT is not applicable, or no
            // result comes back, the tax stays 0.
            var vatSale = new RalveDor.AppForms.Invoice.InvoiceVatService().ComputeExpected(inv.Dt_Details, inv.InvoiceType, 0m, true, inv.InvoiceDate, false);
            inv.TaxAmount = vatSale != null && vatSale.Applicable ? vatSale.ExpectedTax : 0m;
            inv.TotalAmount = lineTotal;
            inv.PaidAmount = 0m;
            // Nothing is paid on posting, so the remaining balance is the line total plus tax, for
            // example 553.313 + 0 when no tax applies.
            inv.Rimining = lineTotal + inv.TaxAmount;
            return inv;
        }

        /// <summary>The plant waste invoice (type 5) for the returned/undelivered concrete:
        /// zero-priced, booked to the waste account and cost center; built unsaved.</summary>
        static Invoice BuildReturnIssue(DatabaseAccess db, DispatchRecord s, decimal wasteQty,
            int storeId, int fiscalYearId, DateTime docDate, int userId, int wasteAccountId, int wasteCenterId)
        {
            // Like the sale invoice, it is bound to the posting DatabaseAccess and saved later
            // inside the transaction.
            var inv = new Invoice { xClsDb = db };
            inv.Data_Get_NewInvoiceDetails();

            DataRow row = inv.Dt_Details.NewRow();
            row["ItemUnitID"] = s.FinalItemUnitId;
            row["StoreID"] = storeId;
            row["Discount"] = 1;
            row["Qty"] = wasteQty;
            // Price and amounts are zero. The material value reaches this invoice only through the
            // per-unit cost written by ApplyUniformPostedCost.
            row["Price"] = 0m;
            row["Disc"] = 0m;
            row["Amount"] = 0m;
            row["TotalAmount"] = 0m;
            row["IsNonMaterial"] = false;
            row["Expr1"] = s.MixDesignName;
            // The waste account id goes into the line's StockCode column and the waste cost center
            // into RootInvoiceID. These are the account and center the waste is booked to.
            row["StockCode"] = wasteAccountId;
            row["RootInvoiceID"] = wasteCenterId;
            inv.Dt_Details.Rows.Add(row);

            inv.FiscalYearID = fiscalYearId;
            // A stock issue rather than a sale, so there is no customer. AccName carries a fixed
            // waste-settlement label instead.
            inv.InvoiceType = InvoiceTypePolicy.StockIssue;
            inv.InvoicePayType = 1;
            inv.InvoiceDate = docDate;
            inv.InvoiceCode = string.Empty;
            inv.UsePosNumberingScope = false;
            inv.StoreID = storeId;
            inv.UserID = userId;
            // The header center is the same waste center that was checked earlier not to be a
            // project.
            inv.CenterID = wasteCenterId;
            inv.AccName = "تسوية هدر الخرسانة";
            inv.Notes = "هدر تركيبة الخرسانة للتيكت " + s.DispatchCode + " للأوردر " + s.OrderCode +
                " — كمية " + FormatQuantity(wasteQty) + " م³ من الكمية المرتجعة (نهاية تسلسل) مهدورة — تُخصم من المصنع، النقل والهالك غير مشمولين.";
            // All header totals are zero, so the invoice moves stock and cost only, with no
            // receivable.
            inv.TotalAmount = 0m;
            inv.TotalDiscount = 0m;
            inv.TaxAmount = 0m;
            inv.PaidAmount = 0m;
            inv.Rimining = 0m;
            return inv;
        }

        /// <summary>
        /// Runs after every posting attempt; a failure here is logged and never breaks the posting.
        /// </summary>
        static void EnsureReturnIssueSubtypeAccess(DatabaseAccess db)
        {
            // Called from the finally block of every posting attempt, so it must not throw.
            try
            {
                // Called through ExecuteScalar on the posting DatabaseAccess after the transaction
                // block has ended.
                db.ExecuteScalar(
                    "CALL AddNewSubFormWithRelations(@SFO_Number, @SFO_AccessType, @SFK_Type);",
                    new[] { new MySqlParameter("@SFO_Number", MySqlDbType.VarChar) { Value = "ConcreteDeliveryPosting" } });
            }
            catch (Exception ex)
            {
                // Logged at Info severity as non-critical, and the exception is swallowed here.
                MelroliaErrorHandling.LogNonCritical(ex, "ConcreteDeliveryPostingService.EnsureReturnIssueSubtypeAccess",
                    MelroliaErrorCategory.Database, null, "Grant sales subtype {SubtypeNumber} to return-issue role",
                    MelroliaErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Despite the parameter name, the callers pass a cost per m³, which is written as-is to
        /// every live detail line. A null invoice, meaning that document is skipped, is a no-op.
        /// </summary>
        static void ApplyUniformPostedCost(Invoice invoice, decimal postedCost)
        {
            if (invoice == null || invoice.Dt_Details == null) return;
            foreach (DataRow line in invoice.Dt_Details.Rows)
            {
                // Deleted rows cannot be written to, so they are skipped.
                if (line.RowState == DataRowState.Deleted) continue;
                // Each cost column is set only when the detail table has it, so a missing column
                // is skipped without error.
                if (line.Table.Columns.Contains("Dt_ItemConmrtial"))
                    line["Dt_ItemConmrtial"] = postedCost;
                if (line.Table.Columns.Contains("CostingPerUnits"))
                    line["CostingPerUnits"] = postedCost;
            }
        }

        // ---- Reads -----------------------------------------------------

        /// <summary>The recipe components of an explicit composition version.</summary>
        List<ResolvedCompositionLine> LoadComponents(int versionId)
        {
            // Rows come in component_line_id order. Inner joins drop any component whose item
            // unit, item or unit row is missing. The mix name comes from a left join, so it can be
            // null.
            const string sql = @"
SELECT c.component_item_unit_id AS ItemUnitID, c.quantity, c.waste_pct,
       i.item_name, i.item_code, s.UnitName, m.MixName, m.MixCode
FROM prod_composition_version_comps c
JOIN item_unit iu ON iu.ItemUnitID = c.component_item_unit_id
JOIN Items i ON i.ItemID = iu.ItemID
JOIN s_units s ON s.UnitID = iu.UnitID
LEFT JOIN cc_mix_design m ON m.id = c.component_mix_design_id
WHERE c.version_id = @version
ORDER BY c.component_line_id;";
            DataTable dt = new DataTable();
            _db.GetData(sql, new[] { new MySqlParameter("@version", MySqlDbType.Int32) { Value = versionId } }, dt);

            // An empty list is returned when the version has no components. PostDispatch blocks on
            // that.
            var components = new List<ResolvedCompositionLine>();
            // SortOrder counts 1, 2, 3, … in the query's row order.
            int sort = 0;
            foreach (DataRow r in dt.Rows)
            {
                // Qty is taken per one unit of output, since OutputQty is fixed at 1. PostDispatch
                // multiplies it by the loaded volume. A null mix name becomes an empty
                // ComponentDisplay, because Convert.ToString of DBNull yields an empty string.
                components.Add(new ResolvedCompositionLine
                {
                    ComponentItemUnitID = Convert.ToInt32(r["ItemUnitID"], System.Globalization.CultureInfo.InvariantCulture),
                    ComponentDisplay = Convert.ToString(r["MixName"], System.Globalization.CultureInfo.InvariantCulture),
                    Qty = Convert.ToDecimal(r["quantity"], System.Globalization.CultureInfo.InvariantCulture),
                    OutputQty = 1m,
                    WastePct = Convert.ToDecimal(r["waste_pct"], System.Globalization.CultureInfo.InvariantCulture),
                    SortOrder = ++sort,
                });
            }
            return components;
        }

        /// <summary>
        /// Resolves the store for both the production order and the invoices. An explicit plant
        /// store row wins, otherwise exactly one store must match the name filter.
        /// </summary>
        int ResolvePlantStore()
        {
            // The configured plant store is used as-is when the row exists.
            object stored = _db.ExecuteScalar(
                "SELECT store_id FROM prod_plant_store WHERE code = 'FOAM_CONC' LIMIT 1;", null);
            if (stored != null && stored != DBNull.Value)
                return Convert.ToInt32(stored, System.Globalization.CultureInfo.InvariantCulture);

            // The fallback filter requires a concrete or foam word in the store name plus specific
            // type and usage values. The same text is reused for both the count and the fetch.
            const string namedExactFilter = "(InvoiceType IN (1, 2, 23) OR InventoryUsageType IN (2, 3, 4)) " +
                "AND (StoreName LIKE '%خرسان%' OR StoreName LIKE '%رغوي%') " +
                "AND ((InvoiceType = 23 AND InventoryUsageType = 2 AND RelationshipValueType = 0) " +
                 "OR (InventoryUsageType IN (3, 4) AND RelationshipValueType IN (0, 2)))";
            object namedCountValue = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM inventory_stores WHERE " + namedExactFilter + ";", null);
            long namedCount = namedCountValue == null || namedCountValue == DBNull.Value
                ? 0L : Convert.ToInt64(namedCountValue, System.Globalization.CultureInfo.InvariantCulture);
            // Two or more matches are ambiguous, so posting stops instead of picking one.
            if (namedCount > 1)
                throw Block("يوجد " + namedCount + " مخازن مرشحة لخرسانة العياري." + Environment.NewLine + "حدد PlantStoreID صراحة.");
            // With a count of at most one, this returns the single match or nothing.
            object named = _db.ExecuteScalar("SELECT StoreID FROM inventory_stores WHERE " + namedExactFilter + " LIMIT 1;", null);
            if (named == null || named == DBNull.Value)
                throw Block("تعذر تحديد مخزن المصنع: لا يوجد مخزن بيانات عمل صالح.");
            return Convert.ToInt32(named, System.Globalization.CultureInfo.InvariantCulture);
        }

        DispatchRecord ReadDispatchState(long dispatchId)
        {
            // One row per ticket. The inner join to the concrete order means a ticket without an
            // order reads as not found. The left joins are coalesced to 0 or '' so missing setup
            // is caught by PostDispatch's checks instead of by null errors. A NULL return volume
            // reads as 0.
            const string sql = @"
SELECT d.dispatch_code, COALESCE(d.ticket_number, '') AS ticket_number, d.batch_dispatch_order_id,
       o.order_code, d.status, d.loaded_qty_m3, COALESCE(d.return_qty_m3, 0) AS return_qty_m3,
       d.dispatch_time, d.production_order_id,
       COALESCE(o.delivery_customer_id, 0) AS delivery_customer_id,
       COALESCE(a.AccName, '') AS customer_name,
       COALESCE(o.project_account_id, 0) AS project_account_id,
       COALESCE(o.price_per_unit, 0) AS price_per_unit,
       COALESCE(o.mix_design_id, 0) AS mix_design_id,
       COALESCE(m.MixName, '') AS mix_name,
       COALESCE(m.final_item_unit_id, 0) AS mix_final_item_unit_id,
       COALESCE(o.plant_center_id, 0) AS plant_center_id,
       COALESCE(v.version_id, 0) AS version_id,
       COALESCE(v.version_number, 0) AS version_number,
       CASE WHEN v.status = 'Approved' THEN 1 ELSE 0 END AS version_approved,
       COALESCE(v.mix_design_id, 0) AS version_mix_design_id
FROM material_dispatch d
JOIN batch_dispatch_order o ON o.order_id = d.batch_dispatch_order_id
LEFT JOIN sys_account a ON a.AccountID = o.delivery_customer_id
LEFT JOIN cc_mix_design m ON m.id = o.mix_design_id
LEFT JOIN prod_composition_version v ON v.version_id = o.composition_version_id
WHERE d.dispatch_id = @d;";
            DataTable dt = new DataTable();
            _db.GetData(sql,
                new[] { new MySqlParameter("@d", MySqlDbType.Int64) { Value = dispatchId } }, dt);
            // Covers a missing ticket and a ticket whose order row does not exist.
            if (dt.Rows.Count == 0) throw Block("لم يتم العثور على التيكت.");

            DataRow r = dt.Rows[0];
            // Every field is converted with the invariant culture. AlreadyPosted is true whenever
            // production_order_id is not NULL.
            return new DispatchRecord
            {
                DispatchId = dispatchId,
                DispatchCode = Convert.ToString(r["dispatch_code"], System.Globalization.CultureInfo.InvariantCulture),
                TicketNumber = Convert.ToString(r["ticket_number"], System.Globalization.CultureInfo.InvariantCulture),
                OrderId = Convert.ToInt64(r["batch_dispatch_order_id"], System.Globalization.CultureInfo.InvariantCulture),
                OrderCode = Convert.ToString(r["order_code"], System.Globalization.CultureInfo.InvariantCulture),
                Status = Convert.ToString(r["status"], System.Globalization.CultureInfo.InvariantCulture),
                LoadedQty = Convert.ToDecimal(r["loaded_qty_m3"], System.Globalization.CultureInfo.InvariantCulture),
                ReturnQty = Convert.ToDecimal(r["return_qty_m3"], System.Globalization.CultureInfo.InvariantCulture),
                DispatchTime = Convert.ToDateTime(r["dispatch_time"], System.Globalization.CultureInfo.InvariantCulture),
                CustomerId = Convert.ToInt32(r["delivery_customer_id"], System.Globalization.CultureInfo.InvariantCulture),
                CustomerName = Convert.ToString(r["customer_name"], System.Globalization.CultureInfo.InvariantCulture),
                ProjectId = Convert.ToInt32(r["project_account_id"], System.Globalization.CultureInfo.InvariantCulture),
                PricePerM3 = Convert.ToDecimal(r["price_per_unit"], System.Globalization.CultureInfo.InvariantCulture),
                MixDesignId = Convert.ToInt32(r["mix_design_id"], System.Globalization.CultureInfo.InvariantCulture),
                MixDesignName = Convert.ToString(r["mix_name"], System.Globalization.CultureInfo.InvariantCulture),
                FinalItemUnitId = Convert.ToInt32(r["mix_final_item_unit_id"], System.Globalization.CultureInfo.InvariantCulture),
                PlantCenterId = Convert.ToInt32(r["plant_center_id"], System.Globalization.CultureInfo.InvariantCulture),
                VersionId = Convert.ToInt32(r["version_id"], System.Globalization.CultureInfo.InvariantCulture),
                VersionNumber = Convert.ToInt32(r["version_number"], System.Globalization.CultureInfo.InvariantCulture),
                VersionApproved = Convert.ToInt32(r["version_approved"], System.Globalization.CultureInfo.InvariantCulture) == 1,
                VersionMixId = Convert.ToInt32(r["version_mix_design_id"], System.Globalization.CultureInfo.InvariantCulture),
                AlreadyPosted = !(r["production_order_id"] == DBNull.Value),
            };
        }

        /// <summary>The dispatch state slice the posting needs.</summary>
        sealed class DispatchRecord
        {
            /// <summary>
            /// A plain snapshot filled by ReadDispatchState and read by PostDispatch and the
            /// invoice builders. Status, LoadedQty, ReturnQty and OrderId are compared again under
            /// lock before anything is written.
            /// </summary>
            public long DispatchId;
            public string DispatchCode;
            public string TicketNumber;
            public long OrderId;
            public string OrderCode;
            public string Status;
            public decimal LoadedQty;
            public decimal ReturnQty;
            public DateTime DispatchTime;
            public int CustomerId;
            public string CustomerName;
            public int ProjectId;
            public decimal PricePerM3;
            public int MixDesignId;
            public string MixDesignName;
            public int FinalItemUnitId;
            public int PlantCenterId;
            public int VersionId;
            public int VersionNumber;
            public bool VersionApproved;
            public int VersionMixId;
            public bool AlreadyPosted;
        }

        // ---- Small helpers ---------------------------------------------

        static string RequirePermission(Func<PermissionRecord, bool> canDo, string actionWord)
        {
            // A missing permission record denies the action.
            PermissionRecord perm = PermissionService.For(PermissionForm);
            // Null means allowed. Otherwise it returns the Arabic denial message with the action
            // word filled in.
            return perm != null && canDo(perm)
                ? null
                : "ليست لديك صلاحية " + actionWord + ".";
        }

        /// <summary>
        /// Builds the suffix for batch messages. For example, day 2024-03-05 together with an order
        /// filter yields the day text followed by the order phrase. With no filters it is empty.
        /// </summary>
        static string ScopeText(DateTime? day, long? orderId)
        {
            string text = string.Empty;
            if (day.HasValue) text += " يوم " + day.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (orderId.HasValue && orderId.Value > 0) text += " لأمر الخرسانة المحدد";
            return text;
        }

        /// <summary>
        /// Wraps the reporter so every failure message in this class goes through the same
        /// accounting error path, with a technical fallback and an operation hint.
        /// </summary>
        static string FriendlyError(Exception ex, string technicalFallback, string operationHint)
        {
            return ErrorReporter.ReportAccountingError(ex, technicalFallback, operationHint);
        }

        /// <summary>A user-facing validation block: the exception message is shown as-is.</summary>
        static InvalidOperationException Block(string message)
        {
            // Every block message in this class is marked user-facing, which lets
            // DeleteUsageInvoice and the error reporter pass it through unchanged.
            return MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(message));
        }

        /// <summary>
        /// Two decimals with the invariant culture, so 6.5 prints as "6.50" and 8 as "8.00" in
        /// messages and invoice notes.
        /// </summary>
        static string FormatQuantity(decimal value) { return value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
