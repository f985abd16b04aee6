/*
 * Builds a workshop production report for a whole-day range. One query returns rows that pair a
 * session with at most one of its events, and Build folds them into one WorkSession per session
 * id. ComputeSessionHours walks each session's events in time order, and HandleSegment clips every
 * interval to [from, to) and credits it to productive, pause or break hours. Build then sums
 * sessions per worker and order and assigns an estimated quantity per order. Assemble turns the
 * summaries into a worker-totals table, a per-order table and overall totals. GetProductsLookup is
 * a separate query; each call recomputes everything, and the only shared state is the
 * DatabaseAccess instance.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.Classes
{
    /// <summary>
    /// خدمة تقارير حصر إنتاج الورشة.
    ///
    /// 1) صف من الخادم لكل جلسة مع أحداثها الخام، ويُقسَّم الزمن في C# على حدود الفترة.
    /// 2) الساعات المنتجة لا تشمل أوقات التوقف، والاستراحة جزء من التوقف.
    /// 3) الكمية المقدرة توزَّع على العمال حسب ساعات الإنتاج.
    /// </summary>
    public sealed class WorkshopReportService
    {
        // Row field keys its report surface names (its SQL is hidden): each is its own name.
        public const string BreakField = "BreakField";
        public const string EndField = "EndField";
        public const string EstimatedCostField = "EstimatedCostField";
        public const string FinishField = "FinishField";
        public const string HoursField = "HoursField";
        public const string OrderCodeField = "OrderCodeField";
        public const string OrderProductField = "OrderProductField";
        public const string OrderQtyField = "OrderQtyField";
        public const string OrderWorkerKeyField = "OrderWorkerKeyField";
        public const string OrdersField = "OrdersField";
        public const string PauseField = "PauseField";
        public const string ProductIdField = "ProductIdField";
        public const string ProductNameField = "ProductNameField";
        /// <summary>The id and name columns of GetProductsLookup.</summary>
        public string ProdIdField => ProductIdField;
        public string ProdNameField => ProductNameField;
        public const string QtyField = "QtyField";
        public const string StartField = "StartField";
        public const string WorkerCodeField = "WorkerCodeField";
        public const string WorkerIdField = "WorkerIdField";
        public const string WorkerNameField = "WorkerNameField";

        /// <summary>
        /// One DatabaseAccess per service instance, used by both queries; the class keeps nothing
        /// else between calls.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>نتيجة تحتوي جدولي العرض (العمال والطلبات) مع الإجماليات.</summary>
        public sealed class ReportResult
        {
            public DataTable Workers { get; set; }   // إجمالي العامل
            public DataTable Orders  { get; set; }   // تفاصيل حسب العامل × الطلب
            public decimal ProductiveHours { get; set; }
            public decimal PauseHours      { get; set; }
            public decimal BreakHours      { get; set; }
            public decimal EstimatedQty    { get; set; }
            public int OrdersCount         { get; set; }
        }

        /// <summary>
        /// قائمة الأصناف لتعبئة قائمة اختيار الصنف في نافذة التقرير.
        /// </summary>
        public DataTable GetProductsLookup()
        {
            DataTable dt = new DataTable();
            // Passes no parameters, so the list is not narrowed by the report's dates, worker or
            // item.
            _db.GetData(Localization2.UiStrings.csv(), null, dt);
            return dt;
        }

        /// <summary>
        /// جلسة عمل واحدة من الخادم مع أحداثها الخام.
        /// </summary>
        private sealed class WorkSession
        {
            /// <summary>
            /// Key of the sessions dictionary in Build; all rows sharing this id are merged into
            /// one instance.
            /// </summary>
            public long SessionId;
            public long OrderId;
            public int WorkerId;
            public string WorkerCode;
            public string WorkerName;
            public string OrderCode;
            public string ProductName;
            public int ItemId;
            public decimal OrderQty;
            public string OrderStatus;
            public decimal GoodQty;
            public decimal RejectedQty;

            /// <summary>جميع الأحداث الخام للجلسة.</summary>
            public readonly List<WorkEvent> Events = new List<WorkEvent>();

            // تواريخ بداية/نهاية الجلسة
            public DateTime StartedAt;
            /// <summary>
            /// Null for a session still open, in which case ServerNow is used as its end both for
            /// splitting hours and for LastEnd.
            /// </summary>
            public DateTime? EndedAt;
            /// <summary>
            /// Read from the session's first row only, like the other header fields.
            /// </summary>
            public DateTime ServerNow;        // وقت الخادم

            // حقول محسوبة في C#
            public decimal ProductiveHours;
            /// <summary>
            /// PauseHours includes BreakHours, because HandleSegment adds a break interval to both,
            /// so the break figure is part of the pause figure and not an addition to it.
            /// </summary>
            public decimal PauseHours;
            public decimal BreakHours;
        }

        /// <summary>
        /// One state change read from a row; Type decides the next state in ComputeSessionHours,
        /// and PauseReason matters only for pauses.
        /// </summary>
        private sealed class WorkEvent
        {
            public long   EventId;
            public string Type;
            public DateTime At;
            public string PauseReason;
        }

        /// <summary>
        /// One worker × order line summing all of that worker's sessions on the order; EstimatedQty
        /// is filled in later by Build.
        /// </summary>
        private sealed class OrderSummary
        {
            public int WorkerId;
            public string WorkerCode;
            public string WorkerName;
            public long OrderId;
            public string OrderCode;
            public string ProductName;
            public decimal OrderQty;
            public string OrderStatus;
            public decimal ProductiveHours;
            public decimal PauseHours;
            public decimal BreakHours;
            public decimal RejectedQty;
            public decimal EstimatedQty;
            /// <summary>
            /// Span of the summed sessions, clamped into the report window after grouping.
            /// </summary>
            public DateTime FirstStart;
            public DateTime LastEnd;
        }

        /// <summary>
        /// يحسب التقرير للفترة المحددة (الأيام كاملة).
        /// </summary>
        public ReportResult Build(DateTime fromDate, DateTime toDate, int workerId = 0, int itemId = 0)
        {
            // Times are dropped so that whole days are covered; for example, equal fromDate and
            // toDate give the half-open window from that midnight to the next.
            DateTime from = fromDate.Date;
            DateTime to   = toDate.Date.AddDays(1); // نهاية شاملة
            // Reached only when toDate's day is before fromDate's day, since adding one day
            // otherwise makes to later than from.
            if (to <= from)
                throw new InvalidOperationException(Localization2.UiStrings.csW());

            DataTable raw = new DataTable();
            // The window and item id are sent to the query, but workerId is not; it is applied at
            // the end of Build instead.
            _db.GetData(Localization2.UiStrings.csw(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.aYP(), MySqlDbType.DateTime) { Value = from },
                    new MySqlParameter(Localization2.UiStrings.aYp(), MySqlDbType.DateTime) { Value = to },
                    new MySqlParameter(Localization2.UiStrings.BAw(), MySqlDbType.Int32)    { Value = itemId }
                }, raw);

            // A session with several events arrives as several rows, so the dictionary keeps one
            // WorkSession per session id built from the first row seen.
            var sessions = new Dictionary<long, WorkSession>();
            foreach (DataRow r in raw.Rows)
            {
                long sid = Convert.ToInt64(r[Localization2.UiStrings.CZn()]);
                // Later rows of the same session only add their event; their session columns are
                // not read again.
                if (!sessions.TryGetValue(sid, out WorkSession s))
                {
                    s = new WorkSession
                    {
                        SessionId  = sid,
                        OrderId    = Convert.ToInt64(r[Localization2.UiStrings.cFl()]),
                        WorkerId   = Convert.ToInt32(r[Localization2.UiStrings.cFx()]),
                        WorkerCode = Convert.ToString(r[Localization2.UiStrings.csX()]),
                        WorkerName = Convert.ToString(r[Localization2.UiStrings.me()]),
                        OrderCode  = Convert.ToString(r[Localization2.UiStrings.CLg()]),
                        ProductName= Convert.ToString(r[Localization2.UiStrings.cSS()]),
                        ItemId     = Convert.ToInt32(r[Localization2.UiStrings.bot()]),
                        OrderQty   = Convert.ToDecimal(r[Localization2.UiStrings.csx()]),
                        OrderStatus= Convert.ToString(r[Localization2.UiStrings.csY()]),
                        GoodQty    = Convert.ToDecimal(r[Localization2.UiStrings.csy()]),
                        RejectedQty= Convert.ToDecimal(r[Localization2.UiStrings.csZ()]),
                        StartedAt  = Convert.ToDateTime(r[Localization2.UiStrings.CZO()]),
                        EndedAt    = r[Localization2.UiStrings.csz()] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r[Localization2.UiStrings.csz()]),
                        ServerNow  = Convert.ToDateTime(r[Localization2.UiStrings.cTA()])
                    };
                    sessions.Add(sid, s);
                }

                // A null event id means the row carries the session without an event, so only the
                // session is kept and it stays in the starting state for its whole span.
                if (r[Localization2.UiStrings.byL()] != DBNull.Value)
                    s.Events.Add(new WorkEvent
                    {
                        EventId = Convert.ToInt64(r[Localization2.UiStrings.byL()]),
                        Type    = Convert.ToString(r[Localization2.UiStrings.cRF()]),
                        At      = Convert.ToDateTime(r[Localization2.UiStrings.cRf()]),
                        PauseReason = Convert.ToString(r[Localization2.UiStrings.cTa()])
                    });
            }

            // *****************************************************
            // حساب قيم لكل جلسة (تقسيم دقيق عند حدود الفترة/الأحداث)
            // *****************************************************
            foreach (WorkSession s in sessions.Values)
                ComputeSessionHours(s, from, to);

            // **************************************************************
            // تجميع حسب (العامل × الطلب)
            // **************************************************************
            var grouped = sessions.Values
                .GroupBy(s => new { s.WorkerId, s.OrderId })
                .Select(g => new OrderSummary
                {
                    WorkerId      = g.Key.WorkerId,
                    WorkerCode    = g.First().WorkerCode,
                    WorkerName    = g.First().WorkerName,
                    OrderId       = g.Key.OrderId,
                    OrderCode     = g.First().OrderCode,
                    ProductName   = g.First().ProductName,
                    OrderQty      = g.First().OrderQty,
                    OrderStatus   = g.First().OrderStatus,
                    ProductiveHours = g.Sum(x => x.ProductiveHours),
                    PauseHours      = g.Sum(x => x.PauseHours),
                    BreakHours      = g.Sum(x => x.BreakHours),
                    RejectedQty     = g.Sum(x => x.RejectedQty),
                    FirstStart = g.Min(x => x.StartedAt),
                    LastEnd    = g.Max(x => x.EndedAt ?? x.ServerNow)
                })
                .ToList();

            // إجبار العرض داخل النطاق
            foreach (var row in grouped)
            {
                if (row.FirstStart < from) row.FirstStart = from;
                if (row.LastEnd   > to)    row.LastEnd   = to;
            }

            // ******************************************************
            // الكمية المقدرة حسب الطلب
            // ******************************************************
            foreach (var ordGroup in grouped.GroupBy(x => x.OrderId))
            {
                // Productive hours of all workers on this order, used as the denominator of the
                // proportional split below.
                decimal totalHours = ordGroup.Sum(x => x.ProductiveHours);
                // Summaries are already unique per worker and order, so the count of this group is
                // the number of distinct workers on the order.
                int distinctWorkers = ordGroup.Count();

                // Only the two statuses compared below get a quantity; any other status leaves the
                // row at zero whatever its hours.
                foreach (var row in ordGroup)
                {
                    // عامل واحد يأخذ الكمية التامة (أو كمية الطلب)،
                    // وعدة عمال توزع عليهم كمية الطلب طبقاً للساعات
                    if (row.OrderStatus != Localization2.UiStrings.ClK() && row.OrderStatus != Localization2.UiStrings.bAn())
                        row.EstimatedQty = 0;
                    else if (distinctWorkers == 1)
                    {
                        // GoodQty is summed over the worker's sessions on this order from the full
                        // session set, because the summaries do not carry it.
                        decimal totalProductive = sessions.Values
                            .Where(x => x.OrderId == row.OrderId && x.WorkerId == row.WorkerId)
                            .Sum(x => x.GoodQty);
                        // Falls back to the full order quantity when the summed good quantity is
                        // zero or less.
                        row.EstimatedQty = totalProductive > 0 ? totalProductive : row.OrderQty;
                    }
                    else
                    {
                        // Example: an order quantity of 100 with worker A at 3 productive hours
                        // and worker B at 1 gives 100×3/4 = 75 and 100×1/4 = 25; zero total hours
                        // gives zero instead of dividing by zero.
                        row.EstimatedQty = totalHours > 0
                            ? row.OrderQty * row.ProductiveHours / totalHours
                            : 0;
                    }
                }
            }

            // Filtering after the estimate keeps each worker's share computed against every worker
            // on the order, so the figure matches the unfiltered report.
            if (workerId > 0)
                grouped = grouped.Where(x => x.WorkerId == workerId).ToList();
            return Assemble(grouped);
        }

        // =========================================================
        // تقسيم الجلسة بأحداثها:
        //  نقسّم إلى مقاطع زمنية متجاورة عند الأحداث.
        //  تنتمي كل ساعة إلى حالة واحدة (منتجة / توقف) ولا يعاد احتسابها.
        //  نقيد المقاطع داخل [from, to).
        // =========================================================
        private static void ComputeSessionHours(WorkSession s, DateTime from, DateTime to)
        {
            // Uses the session end, or server time for an open session, capped at the window end
            // so that nothing past to is counted.
            DateTime segEnd = s.EndedAt ?? s.ServerNow;
            if (segEnd > to)
                segEnd = to;

            // The start is not moved up to from here; HandleSegment clips each segment instead, so
            // a state change before from still sets the state that applies inside the window.
            DateTime segStart = s.StartedAt;
            // Every session starts in the state HandleSegment counts as productive and stays there
            // until its first event.
            string stateKind  = Localization2.UiStrings.cqu();
            string stateReason = null;

            // Ties in time are broken by EventId, which fixes the order when two events share a
            // timestamp.
            foreach (var ev in s.Events.OrderBy(x => x.At).ThenBy(x => x.EventId))
            {
                // Events before the session start are ignored entirely, including any state change
                // they carry.
                if (ev.At < segStart)
                    continue;

                // The segment up to this event is credited to the state before it; an event after
                // segEnd cuts the segment at segEnd.
                DateTime evAt = ev.At > segEnd ? segEnd : ev.At;
                HandleSegment(s, segStart, evAt, from, to, stateKind, stateReason);

                segStart = ev.At;
                // Once an event lies past segEnd, every remaining event is later still, so the
                // loop stops; the final HandleSegment then sees segStart after segEnd and adds
                // nothing.
                if (segStart > segEnd)
                    break;

                // The cqV type opens a pause with its reason, cqw returns to the productive state,
                // and cRG switches to a state HandleSegment credits to no bucket, so its time is
                // counted nowhere; any other type leaves the state unchanged.
                if (ev.Type == Localization2.UiStrings.cqV())
                {
                    stateKind = Localization2.UiStrings.cqV();
                    stateReason = ev.PauseReason;
                }
                else if (ev.Type == Localization2.UiStrings.cqw())
                {
                    stateKind = Localization2.UiStrings.cqu();
                    stateReason = null;
                }
                else if (ev.Type == Localization2.UiStrings.cRG())
                {
                    stateKind = Localization2.UiStrings.cRG();
                    stateReason = null;
                }
            }

            // Closes the last segment, running from the final event (or from the start if there
            // were no events) to segEnd.
            HandleSegment(s, segStart, segEnd, from, to, stateKind, stateReason);
        }

        private static void HandleSegment(WorkSession s, DateTime segStart, DateTime segEnd,
                                          DateTime from, DateTime to, string stateKind, string stateReason)
        {
            // Zero-length and reversed segments are skipped, for example when two events share a
            // time.
            if (segEnd <= segStart)
                return;

            // Example: a productive segment from 22:00 to 02:00 the next day, with to at that
            // midnight, is clipped to 22:00–24:00 and adds 2 hours.
            DateTime clampStart = segStart < from ? from : segStart;
            DateTime clampEnd   = segEnd   > to   ? to   : segEnd;
            if (clampEnd <= clampStart)
                return;

            // TotalHours is a double cast to decimal; 90 minutes gives 1.5.
            decimal hours = (decimal)(clampEnd - clampStart).TotalHours;

            if (stateKind == Localization2.UiStrings.cqu())
            {
                s.ProductiveHours += hours;
            }
            else if (stateKind == Localization2.UiStrings.cqV())
            {
                s.PauseHours += hours;
                // A pause whose reason equals cqN is also added to BreakHours, while any other
                // reason counts only as pause.
                if (stateReason == Localization2.UiStrings.cqN())
                    s.BreakHours += hours;
            }
        }

        // =========================================================
        // بناء جدولي العرض:
        // الجدول الأول = إجمالي كل عامل
        // الجدول الثاني = تفاصيل كل عامل حسب الطلب
        // =========================================================
        private static ReportResult Assemble(List<OrderSummary> grouped)
        {
            // ---------- الجدول 1: العمال ----------
            var wt = new DataTable();
            // The worker table column names come from the same UiStrings calls used when the rows
            // are written below, so the two lists must stay in step.
            wt.Columns.Add(Localization2.UiStrings.cFx(), typeof(int));
            wt.Columns.Add(Localization2.UiStrings.csX(), typeof(string));
            wt.Columns.Add(Localization2.UiStrings.cSb(), typeof(string));
            wt.Columns.Add(Localization2.UiStrings.cTB(), typeof(int));
            wt.Columns.Add(Localization2.UiStrings.cTb(), typeof(decimal));
            wt.Columns.Add(Localization2.UiStrings.cTC(), typeof(decimal));
            wt.Columns.Add(Localization2.UiStrings.cTc(), typeof(decimal));
            wt.Columns.Add(Localization2.UiStrings.cTD(), typeof(decimal));
            wt.Columns.Add(Localization2.UiStrings.csZ(), typeof(decimal));

            // One row per worker, sorted by the name on that worker's first summary.
            foreach (var item in grouped.GroupBy(x => x.WorkerId).OrderBy(x => x.First().WorkerName))
            {
                DataRow r = wt.NewRow();
                r[Localization2.UiStrings.cFx()] = item.Key;
                r[Localization2.UiStrings.csX()] = item.First().WorkerCode;
                r[Localization2.UiStrings.cSb()] = item.First().WorkerName;
                // Number of distinct orders the worker has among the summaries.
                r[Localization2.UiStrings.cTB()] = item.Select(x => x.OrderId).Distinct().Count();
                // Hours are rounded to 2 places and the quantities below to 3; rounding happens
                // after summing, not per summary.
                r[Localization2.UiStrings.cTb()] = Math.Round(item.Sum(x => x.ProductiveHours), 2);
                r[Localization2.UiStrings.cTC()] = Math.Round(item.Sum(x => x.PauseHours), 2);
                r[Localization2.UiStrings.cTc()] = Math.Round(item.Sum(x => x.BreakHours), 2);
                r[Localization2.UiStrings.cTD()] = Math.Round(item.Sum(x => x.EstimatedQty), 3);
                r[Localization2.UiStrings.csZ()] = Math.Round(item.Sum(x => x.RejectedQty), 3);
                wt.Rows.Add(r);
            }

            // ---------- الجدول 2: الطلبات ----------
            var ot = new DataTable();
            // One row per worker × order summary, linked back to the worker table by the worker id
            // column.
            ot.Columns.Add(Localization2.UiStrings.cFx(), typeof(int));
            ot.Columns.Add(Localization2.UiStrings.CLg(), typeof(string));
            ot.Columns.Add(Localization2.UiStrings.cSS(), typeof(string));
            ot.Columns.Add(Localization2.UiStrings.csY(), typeof(string));
            ot.Columns.Add(Localization2.UiStrings.cTb(), typeof(decimal));
            ot.Columns.Add(Localization2.UiStrings.cTC(), typeof(decimal));
            ot.Columns.Add(Localization2.UiStrings.cTD(), typeof(decimal));
            // Text column filled with one of two UiStrings values, depending on whether the
            // estimate is positive.
            ot.Columns.Add(Localization2.UiStrings.cTd(), typeof(string));
            ot.Columns.Add(Localization2.UiStrings.cTE(), typeof(DateTime));
            ot.Columns.Add(Localization2.UiStrings.cTe(), typeof(DateTime));

            // Summaries that ended most recently come first.
            foreach (var r in grouped.OrderByDescending(x => x.LastEnd))
            {
                DataRow dr = ot.NewRow();
                dr[Localization2.UiStrings.cFx()] = r.WorkerId;
                dr[Localization2.UiStrings.CLg()] = r.OrderCode;
                dr[Localization2.UiStrings.cSS()] = r.ProductName;
                dr[Localization2.UiStrings.csY()] = r.OrderStatus;
                dr[Localization2.UiStrings.cTb()] = Math.Round(r.ProductiveHours, 2);
                dr[Localization2.UiStrings.cTC()] = Math.Round(r.PauseHours, 2);
                dr[Localization2.UiStrings.cTD()] = Math.Round(r.EstimatedQty, 3);
                dr[Localization2.UiStrings.cTd()] = r.EstimatedQty > 0 ? Localization2.UiStrings.cTf() : Localization2.UiStrings.cTF();
                dr[Localization2.UiStrings.cTE()] = r.FirstStart;
                dr[Localization2.UiStrings.cTe()] = r.LastEnd;
                ot.Rows.Add(dr);
            }

            // Totals are summed from the unrounded summaries, so they can differ slightly from the
            // rounded cells. OrdersCount counts distinct orders, so an order shared by two workers
            // counts once, and an empty list gives empty tables and zero totals.
            return new ReportResult
            {
                Workers = wt,
                Orders  = ot,
                ProductiveHours = grouped.Sum(x => x.ProductiveHours),
                PauseHours      = grouped.Sum(x => x.PauseHours),
                BreakHours      = grouped.Sum(x => x.BreakHours),
                EstimatedQty    = grouped.Sum(x => x.EstimatedQty),
                OrdersCount     = grouped.Select(x => x.OrderId).Distinct().Count()
            };
        }
    }
}
