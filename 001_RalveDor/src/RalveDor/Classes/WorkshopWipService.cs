/*
 * Computes the workshop labour and overhead cost of production orders, posts it to the ledger, and
 * reports on it. UpdateOrderLaborAndOverhead sums an order's work log into labour and overhead
 * amounts. Inside one InTransaction call it reverses the order's earlier entries of type
 * ProductionRegHeadType and posts a fresh entry, then rewrites the order's cost columns.
 * BuildWipReport sets the costs held on open orders against the ledger balance of the account that
 * ResolveWipAccountId finds. BuildOverheadAbsorptionVarianceReport measures absorbed against
 * posted overhead over a date range, and PostOverheadVarianceClosing can post a variance amount
 * against the closing account through AddDetailLine and SaveManualRegInTransaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// خدمة ورشة الإنتاج (ملف تحت العمل).
    /// عمليات الورشة تضيف لطلب الإنتاج تكلفة عمالة وتكلفة صناعية بقيد منفصل:
    /// مدين حساب تحت العمل (13162)، دائن حساب العمالة (الافتراضي 356) وحساب الصناعية (الافتراضي 432).
    /// </summary>
    public sealed class WorkshopWipService
    {
        /// <summary>كود حساب ملف الإنتاج تحت التشغيل (افتراضي).</summary>
        public const string WipAccountCode = "13162";

        /// <summary>
        /// Every entry this class posts gets this type, and the reversal search in
        /// UpdateOrderLaborAndOverhead looks only for heads of this type.
        /// </summary>
        public const int ProductionRegHeadType = 74;

        /// <summary>
        /// One data-access instance is shared by all methods, and the transactional work runs
        /// through its InTransaction.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// The lookup has two steps: first the system account (IfSys = 1) whose code is
        /// WipAccountCode, then, without the IfSys condition, the first account whose name matches
        /// the pattern. It returns 0 when neither exists, and callers treat any value of 0 or less
        /// as not found.
        /// </summary>
        public int ResolveWipAccountId()
        {
            var id = _db.ExecuteScalar(
                "SELECT ChartAccountID FROM fah_accounts WHERE ChartAccountCode = @c AND IfSys = 1 LIMIT 1",
                new MySqlParameter("@c", MySqlDbType.VarChar) { Value = WipAccountCode });
            // The null check covers a query that returns no row, and the DBNull check covers a
            // NULL column.
            if (id != null && id != DBNull.Value) return Convert.ToInt32(id);
            var any = _db.ExecuteScalar(
                "SELECT ChartAccountID FROM fah_accounts WHERE ChartAccountName LIKE '%تحت العمل%' LIMIT 1");
            return any != null && any != DBNull.Value ? Convert.ToInt32(any) : 0;
        }

        /// <summary>
        /// يحسب تكلفة العمالة من سجل الوقت والصناعية من معدل التكلفة الصناعية للساعة،
        /// ويعكس القيود السابقة لطلب الإنتاج قبل ترحيل القيد الجديد.
        /// </summary>
        public bool UpdateOrderLaborAndOverhead(long orderId, decimal overheadRatePerHour = 0m)
        {
            // Ids of zero or less return false before any query runs, and nothing is logged.
            if (orderId <= 0) return false;
            try
            {
                var logs = new DataTable();
                // SUM wrapped in COALESCE returns one row of zeros for an order with no log rows,
                // so the totals below default to 0 rather than failing.
                _db.GetData(
                    @"SELECT COALESCE(SUM(TotalHours),0) AS TH, COALESCE(SUM(TotalWage),0) AS TW
                      FROM pmp_orderworklog WHERE OrderID = @id",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId } }, logs);
                decimal totalHours = 0, totalLaborCost = 0m;
                if (logs.Rows.Count > 0)
                {
                    totalHours = Convert.ToDecimal(logs.Rows[0]["TH"]);
                    totalLaborCost = Convert.ToDecimal(logs.Rows[0]["TW"]);
                }

                // الساعات = إجمالي الوقت ÷ 60، والتكلفة الصناعية = الساعات × كلفة الساعة.
                decimal hourlyOverhead = Math.Round(totalHours / 60m, 4, MidpointRounding.AwayFromZero);
                // Worked example: logged TotalHours sum to 150, giving 150 / 60 = 2.5. At a rate
                // of 20 the overhead is 2.5 × 20 = 50.000. A negative rate is clamped to 0 here,
                // but the raw rate is still written to LaborOverheadRate below.
                decimal overheadCost = Math.Round(hourlyOverhead * Math.Max(0m, overheadRatePerHour), 3, MidpointRounding.AwayFromZero);

                // The base cost excludes ExtraCostTotal, the column this method fills with
                // laborAndOverhead. A stored total of 1000 with ExtraCostTotal 200 gives a base of
                // 800. A NULL quantity reads as 1.
                const string orderCostSql =
                    "SELECT COALESCE(OrderTotalCost,0) - COALESCE(ExtraCostTotal,0) AS OrderTotalCost, COALESCE(OrderQty,1) AS Qty FROM pmp_ordermaster WHERE OrderID = @id";
                // This scalar call only tests whether the order row exists; the values themselves
                // come from the GetData call below. A missing order keeps prevTotal at 0 and
                // quantity at 1.
                var ord = _db.ExecuteScalar(
                    orderCostSql,
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId });
                decimal prevTotal = 0, currentQty = 1m;
                if (ord != null && ord != DBNull.Value)
                {
                    var stat = _db.GetData(
                        orderCostSql,
                        new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId } });
                    if (stat.Rows.Count > 0)
                    {
                        prevTotal = Convert.ToDecimal(stat.Rows[0]["OrderTotalCost"]);
                        currentQty = Convert.ToDecimal(stat.Rows[0]["Qty"]);
                    }
                }

                decimal laborAndOverhead = totalLaborCost + overheadCost;
                // The new total is the stored OrderTotalCost, less the labour and overhead an earlier
                // call added, plus this call's cumulative labour and overhead.
                decimal newTotal = prevTotal + laborAndOverhead;
                // Continuing the example with labour 300: 800 + 300 + 50 = 1150, and with a
                // quantity of 4 the unit cost is 287.50000. A quantity of zero or less gives a
                // unit cost of 0 instead of a division error.
                decimal newUnit = currentQty > 0m ? Math.Round(newTotal / currentQty, 5, MidpointRounding.AwayFromZero) : 0m;

                // Nothing is posted when labour and overhead are both zero. The order row below is
                // still updated.
                if (laborAndOverhead > 0m)
                {
                    // The labour and overhead accounts are resolved only when their amount is
                    // positive. Otherwise they stay 0, and the matching detail line is skipped, so
                    // a 0 account id never reaches an entry. The defaults 356 and 432 are passed
                    // along with allowEmergencyFallback.
                    var leniency = new PostingAccountSettingsService();
                    int wip = ResolveWipAccountId();
                    int lab = totalLaborCost > 0m ? leniency.ResolveRequiredAccount("accounting.labor_absorption_account", "حساب المصروفات العماله", 356, "التكلفة العماله", allowEmergencyFallback: true) : 0;
                    int ovh = overheadCost > 0m ? leniency.ResolveRequiredAccount("accounting.overhead_absorption_account", "حساب المصروفات الصناعية", 432, "التكلفة الصناعية", allowEmergencyFallback: true) : 0;
                    // This exception is caught by the method's own catch block, logged, and turned
                    // into a false return, so the order row is not updated.
                    if (wip <= 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("غير موجود حساب تحت العمل (" + WipAccountCode + ") — أنشئ الحساب قبل ترحيل العمالة."));

                    if (totalLaborCost > 0m || overheadCost > 0m)
                    {
                        // User id 1 is used when no user is signed in.
                        int effectiveUserId = Auth.CurrentUser?.UserID ?? 1;
                        // The fiscal year is resolved for today's date before the transaction
                        // opens, and the entry is dated today as well.
                        int fyId = new FiscalYear().EnsureOpenYearForDate(DateTime.Today);
                        var reversalSvc = new ReversalEntryService();
                        // The reversal search, the reversals and the new entry all run on the
                        // connection and transaction that InTransaction passes in.
                        _db.InTransaction((conn, trans) =>
                        {
                            // --- تصحيح عكسي: نعكس كل القيود السابقة المرحلة لطلب الإنتاج ---
                            var prevRegs = new System.Collections.Generic.List<int>();
                            // The search selects heads of the production type that reference this
                            // order, have status 1 and pass the posted-entries filter. Heads whose
                            // notes match @revnote are excluded so they are not picked up for
                            // reversal.
                            using (var cmd = new MySqlCommand(
                                "SELECT RegHeadID FROM fah_reghead WHERE RegHeadType = @t AND RegHeadRef = @id AND RegHeadStatus = 1" + PostedEntriesSqlFilter.Clause() +
                                " AND RegMasterNotes NOT LIKE @revnote",
                                conn, trans))
                            {
                                cmd.Parameters.Add(new MySqlParameter("@t", MySqlDbType.Int32) { Value = ProductionRegHeadType });
                                cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId });
                                cmd.Parameters.Add(new MySqlParameter("@revnote", MySqlDbType.VarChar) { Value = string.Format("%عكس قيد رقم:%%", orderId) });
                                using (var rdr = cmd.ExecuteReader())
                                    while (rdr.Read()) prevRegs.Add(Convert.ToInt32(rdr[0]));
                            }

                            // Reversals are posted before the new entry. The new entry carries
                            // cumulative totals over the whole work log, not the increase since
                            // the last call.
                            foreach (var oldRegId in prevRegs)
                            {
                                string revMsg;
                                reversalSvc.PostReversalMirrored(oldRegId, effectiveUserId,
                                    $"عكس تكلفة تحت العمل والصناعية لطلب الإنتاج {orderId}", trans, out revMsg, false, "__MELROLIA_RECLASS__");
                            }

                            // --- الترحيل الجديد: مدين تحت العمل، دائن العمالة والصناعية ---
                            var reghead = new Regs();
                            reghead.RegHeadType = ProductionRegHeadType;
                            reghead.CreatedDate = DateTime.Today;
                            reghead.FiscalYearID = fyId;
                            reghead.UserID = effectiveUserId;
                            // RegHeadRef is set to the order id, which is how the next call's
                            // search finds this entry for reversal.
                            reghead.RegHeadRef = orderId;
                            reghead.RegHeadStatus = "1";
                            reghead.RegHeadNotes = $"هيكل/عكس تكالفة ورشة المنتج النهائي {orderId}";
                            reghead.InitializeDetailsTable();

                            // The entry balances because the debit equals the sum of the credit
                            // lines. Labour 300 and overhead 50 give a debit of 350 against
                            // credits of 300 and 50. Line numbers stay consecutive because seq
                            // only advances when a line is added.
                            int seq = 1;
                            // مدين حساب تحت العمل بإجمالي العمالة والصناعية.
                            AddDetailLine(reghead, wip, laborAndOverhead, 0m, $"حساب تحت العمل: لطلب الإنتاج رقم {orderId}", seq++, 0);
                            // عمالة وصناعية (دائن بالقيمة).
                            if (totalLaborCost > 0m) AddDetailLine(reghead, lab, 0m, totalLaborCost, $"حساب التكلفة العمالة لطلب الإنتاج رقم {orderId}", seq++, 0);
                            if (overheadCost > 0m) AddDetailLine(reghead, ovh, 0m, overheadCost, $"حساب التكلفة الصناعات لطلب الإنتاج رقم {orderId}", seq++, 0);

                            reghead.SaveManualRegInTransaction(false, conn, trans);
                        });
                    }
                }

                // The order row is written only after the posting above has gone through, so a
                // posting that throws leaves the order as it was and the method returns false.
                _db.RunSql(
                    @"UPDATE pmp_ordermaster
                      SET LaborOverheadRate = @lr,
                          LaborHours        = @lh,
                          LaborCost         = @lc,
                          OverheadCost      = @oc,
                          ExtraCostTotal    = @ct,
                          OrderTotalCost    = @total,
                          OrderUnitCost     = @unitCost
                      WHERE OrderID = @id",
                    new MySqlParameter("@lr", MySqlDbType.Decimal) { Value = overheadRatePerHour },
                    new MySqlParameter("@lh", MySqlDbType.Decimal) { Value = hourlyOverhead },
                    new MySqlParameter("@lc", MySqlDbType.Decimal) { Value = totalLaborCost },
                    new MySqlParameter("@oc", MySqlDbType.Decimal) { Value = overheadCost },
                    new MySqlParameter("@ct", MySqlDbType.Decimal) { Value = laborAndOverhead },
                    new MySqlParameter("@total", MySqlDbType.Decimal) { Value = newTotal },
                    new MySqlParameter("@unitCost", MySqlDbType.Decimal) { Value = newUnit },
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId });

                // True is returned only when the posting and the update both complete without
                // throwing.
                return true;
            }
            catch (Exception exWip3)
            {
                // Any failure is logged with the Business category and Error severity, and it is
                // not rethrown, so callers see only the false return.
                MelroliaErrorHandling.TryLogException(
                    exWip3,
                    MelroliaErrorCategory.Business,
                    "WorkshopWipService.UpdateOrderLaborAndOverhead",
                    null, null, null, null, null, null,
                    MelroliaErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// Holds one open order in the WIP report. TotalWipCost is computed on read as components
        /// plus labour plus overhead and is not stored.
        /// </summary>
        public sealed class WipItemDto
        {
            public long OrderID { get; set; }
            public string OrderCode { get; set; }
            public string ProductName { get; set; }
            public DateTime OrderDate { get; set; }
            public string Status { get; set; }           // مفتوح / مجدول
            public decimal Qty { get; set; }
            public decimal ComponentsCost { get; set; }
            public decimal LaborHours { get; set; }
            public decimal LaborCost { get; set; }
            public decimal OverheadCost { get; set; }
            public decimal TotalWipCost => ComponentsCost + LaborCost + OverheadCost;
        }

        /// <summary>
        /// Holds the WIP report: the open orders, their summed cost and the ledger balance.
        /// Difference is the absolute gap between the two totals.
        /// </summary>
        public sealed class WipReportResult
        {
            public DateTime AsOfDate { get; set; }
            public int WipAccountID { get; set; }
            public string WipAccountCode { get; set; }
            public List<WipItemDto> OpenOrders { get; } = new List<WipItemDto>();
            public decimal WipOrdersTotalCost { get; set; }   // من أوامر الإنتاج
            public decimal GeneralLedgerWipBalance { get; set; } // من دليل الأستاذ لحساب 13162
            public decimal Difference => Math.Abs(WipOrdersTotalCost - GeneralLedgerWipBalance);
            /// <summary>
            /// The tolerance is half of the third decimal: totals of 1000.004 and 1000.000 count as
            /// reconciled, while 1000.006 and 1000.000 do not.
            /// </summary>
            public bool IsReconciled => Difference <= 0.005m;
        }

        /// <summary>
        /// Order costs and the ledger balance are both rounded to three decimals before comparison,
        /// and the ledger side is read only when the WIP account resolves.
        /// </summary>
        public WipReportResult BuildWipReport(DateTime asOfDate)
        {
            var res = new WipReportResult { AsOfDate = asOfDate.Date, WipAccountCode = WipAccountCode };
            res.WipAccountID = ResolveWipAccountId();

            // Only orders with one of the two listed statuses and an order date on or before asOf,
            // compared by day, are included. Hours are pre-aggregated per order, so orders with no
            // log rows get 0 through the LEFT JOIN. A missing product yields an empty ProductName
            // through Convert.ToString.
            const string wipSql = @"SELECT OM.OrderID, OM.OrderCode, OM.OrderDate, OM.Status,
                                       COALESCE(OM.OrderQty,1) AS Qty,
                                       COALESCE(OM.OrderTotalCost,0) AS OrderTotalCost,
                                       COALESCE(OM.LaborCost,0) AS LaborCost,
                                       COALESCE(OM.OverheadCost,0) AS OverheadCost,
                                       COALESCE(LG.TotalHours,0) AS TotalHours,
                                       P.ProductName
                                FROM pmp_ordermaster OM
                                LEFT JOIN prd_productsmaster P ON OM.ProductID = P.ProductID
                                LEFT JOIN (
                                    SELECT OrderID, COALESCE(SUM(TotalHours),0) AS TotalHours
                                    FROM pmp_orderworklog GROUP BY OrderID
                                ) LG ON OM.OrderID = LG.OrderID
                                WHERE OM.Status IN ('مفتوح','مجدول') AND DATE(OM.OrderDate) <= @asOf
                                ORDER BY OM.OrderDate";
            var dt = new DataTable();
            _db.GetData(wipSql, new[] { new MySqlParameter("@asOf", MySqlDbType.Date) { Value = asOfDate.Date } }, dt);
            decimal sum = 0m;
            // ComponentsCost is filled from the stored OrderTotalCost column, and each item's
            // TotalWipCost is added unrounded to the running sum.
            foreach (DataRow row in dt.Rows)
            {
                var item = new WipItemDto
                {
                    OrderID = Convert.ToInt64(row["OrderID"]),
                    OrderCode = Convert.ToString(row["OrderCode"]),
                    ProductName = Convert.ToString(row["ProductName"]),
                    OrderDate = Convert.ToDateTime(row["OrderDate"]),
                    Status = Convert.ToString(row["Status"]),
                    Qty = Convert.ToDecimal(row["Qty"]),
                    ComponentsCost = Convert.ToDecimal(row["OrderTotalCost"]),
                    LaborHours = Convert.ToDecimal(row["TotalHours"]),
                    LaborCost = Convert.ToDecimal(row["LaborCost"]),
                    OverheadCost = Convert.ToDecimal(row["OverheadCost"])
                };
                sum += item.TotalWipCost;
                res.OpenOrders.Add(item);
            }
            // Rounding is applied once to the final sum, not to each order.
            res.WipOrdersTotalCost = Math.Round(sum, 3, MidpointRounding.AwayFromZero);

            // رصيد الحساب من دليل الأستاذ.
            if (res.WipAccountID > 0)
            {
                // رصيد الحساب حتى تاريخ نهاية اليوم المحدد (يشمل اليوم كامل وما قبله من أرصدة مرحلة)
                var balSql = "SELECT COALESCE(SUM(FinalCredit - FinalDebit),0) FROM fah_reglist WHERE ChartAccountID = @aid"
                    + AccountBalanceAnchorSql.LowerBoundClause("ChartAccountID", "@asOf")
                    + PostedEntriesSqlFilter.Clause()
                    + " AND CreatedDate < @endDate";
                // The end bound is midnight of the day after asOf with a strict less-than, so
                // every time on the asOf day is included. The balance is summed as credit minus
                // debit. When no WIP account is found, the balance stays 0 and Difference equals
                // the order total.
                var bal = _db.ExecuteScalar(balSql,
                    new MySqlParameter("@aid", MySqlDbType.Int32) { Value = res.WipAccountID },
                    new MySqlParameter("@asOf", MySqlDbType.Date) { Value = asOfDate.Date },
                    new MySqlParameter("@endDate", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) });
                if (bal != null && bal != DBNull.Value) res.GeneralLedgerWipBalance = Math.Round(Convert.ToDecimal(bal), 3, MidpointRounding.AwayFromZero);
            }
            return res;
        }

        /// <summary>
        /// تقرير فروق التحميل (Under-Absorbed / Over-Absorbed Variance) الصناعية.
        /// يوازن الفعلي المرحل في دليل الأستاذ مع التحميل الممتص من الأوامر.
        /// يعتبر الفرق الموجب Under-Absorbed إذا كان الفعلي > الممتص، والسالب Over-Absorbed.
        /// </summary>
        public sealed class OverheadVarianceDto
        {
            public DateTime FromDate { get; set; }
            public DateTime ToDate { get; set; }
            public decimal TotalLaborHours { get; set; }
            public decimal AbsorbedOverhead { get; set; }  // الصناعية الممتصة من سجل الوقت
            public decimal ActualOverhead { get; set; }    // الصناعية الفعلية المرحلة في دليل الأستاذ
            /// <summary>
            /// Worked example: actual 120 against absorbed 100 gives 20, which is under-absorbed.
            /// Actual 90 against absorbed 100 gives -10, which is over-absorbed. Exactly 0 shows
            /// the matched status text.
            /// </summary>
            public decimal VarianceAmount => ActualOverhead - AbsorbedOverhead;
            public bool IsUnderAbsorbed => VarianceAmount > 0m;
            public string StatusText => VarianceAmount == 0m ? "مطابق" : (IsUnderAbsorbed ? "Under-Absorbed (تكلفة أكبر)" : "Over-Absorbed (تكلفة أقل)");
        }

        /// <summary>
        /// Fills the absorbed side from the work log and the actual side from the ledger. The two
        /// sides use different date tests, but both include the whole of the toDate day.
        /// </summary>
        public OverheadVarianceDto BuildOverheadAbsorptionVarianceReport(DateTime fromDate, DateTime toDate)
        {
            var res = new OverheadVarianceDto { FromDate = fromDate.Date, ToDate = toDate.Date };

            // Only log rows of completed orders count, filtered by log date with an inclusive
            // BETWEEN on the day. The absorbed figure is the sum, per log row, of LaborHours
            // multiplied by TotalHours.
            const string absorbedSql = @"SELECT COALESCE(SUM(TotalHours),0) AS THrs, 
                                               COALESCE(SUM(LaborHours * TotalHours), 0) AS AbsOverhead
                                         FROM pmp_orderworklog WL
                                         JOIN pmp_ordermaster OM ON WL.OrderID = OM.OrderID
                                         WHERE DATE(WL.OrderLogDate) BETWEEN @fromD AND @toD
                                           AND OM.Status = 'مكتمل'";
            var dt = new DataTable();
            _db.GetData(absorbedSql,
                new[]
                {
                    new MySqlParameter("@fromD", MySqlDbType.Date) { Value = fromDate.Date },
                    new MySqlParameter("@toD", MySqlDbType.Date) { Value = toDate.Date }
                }, dt);
            // The aggregate query returns a single row, with zeros supplied by COALESCE when
            // nothing matches.
            if (dt.Rows.Count > 0)
            {
                res.TotalLaborHours  = Convert.ToDecimal(dt.Rows[0]["THrs"]);
                res.AbsorbedOverhead = Convert.ToDecimal(dt.Rows[0]["AbsOverhead"]);
            }

            // الفعلي: صافي المدين على حساب الصناعية في الفترة.
            string actualSql = @"SELECT COALESCE(SUM(FinalDebit) - SUM(FinalCredit), 0) AS Act
                                       FROM fah_reglist
                                       WHERE ChartAccountID = (
                                           SELECT ChartAccountID FROM fah_accounts WHERE IfSys = 1 AND (ChartAccountCode = '432' OR ChartAccountName LIKE '%الصناعية%') LIMIT 1
                                       )
                                         AND CreatedDate >= @fromD AND CreatedDate < @toD" + PostedEntriesSqlFilter.Clause();
            // The account is the first system account whose code is '432' or whose name matches
            // the pattern. If none exists, no ledger rows match and COALESCE returns 0. Ledger
            // dates run from fromDate up to but not including the day after toDate, and the net is
            // debit minus credit.
            var actDt = _db.ExecuteScalar(actualSql,
                new MySqlParameter("@fromD", MySqlDbType.DateTime) { Value = fromDate.Date },
                new MySqlParameter("@toD",   MySqlDbType.DateTime) { Value = toDate.Date.AddDays(1) });
            if (actDt != null && actDt != DBNull.Value) res.ActualOverhead = Math.Round(Convert.ToDecimal(actDt), 3, MidpointRounding.AwayFromZero);

            return res;
        }
        /// <summary>
        /// The default passed is 0, so an unset setting returns 0 and callers must test for a
        /// positive id.
        /// </summary>
        public int ResolveAbsorptionVarianceAccountId()
        {
            var svc = new PostingAccountSettingsService();
            return svc.ResolveAccount("accounting.overhead_absorption_account", 0, "التكلفة الصناعية");
        }

        /// <summary>
        /// Passes all arguments through to PostOverheadVarianceClosing unchanged.
        /// </summary>
        public bool PostAbsorptionVarianceClosing(DateTime closingDate, decimal varianceAmount, int fiscalYearId, int userId, out string message)
        {
            return PostOverheadVarianceClosing(closingDate, varianceAmount, fiscalYearId, userId, out message);
        }

        /// <summary>
        /// The variance sign follows OverheadVarianceDto.VarianceAmount: positive means
        /// under-absorbed, negative means over-absorbed. The entry carries no RegHeadRef, so the
        /// order reversal search never matches it.
        /// </summary>
        public bool PostOverheadVarianceClosing(DateTime closingDate, decimal varianceAmount, int fiscalYearId, int userId, out string message)
        {
            message = string.Empty;
            // A zero variance counts as success with a message, and nothing is posted.
            if (varianceAmount == 0m)
            {
                message = "لا يوجد فروق تحميل تكاليف صناعية لترحيلها.";
                return true;
            }

            try
            {
                var svc = new PostingAccountSettingsService();
                int varAccId  = svc.ResolveAccount("accounting.overhead_absorption_account", 0, "التكلفة الصناعية");
                int transAccId = svc.ResolveAccount(PostingAccountSettingsService.KeyClosing, 0, PostingAccountSettingsService.NameClosing);

                // Unlike the order posting, neither account has a default or fallback here, so
                // both settings must be present.
                if (varAccId <= 0 || transAccId <= 0)
                {
                    message = "لم يتم ربط حساب فروق التحميل أو حساب ترحيل النتيجة في الإعدادات.";
                    return false;
                }

                // ok becomes true only after the save inside the lambda returns. A throw skips it
                // and lands in the catch, which puts the exception text into message.
                bool ok = false;
                _db.InTransaction((conn, trans) =>
                {
                    var reghead = new Regs();
                    reghead.RegHeadType = ProductionRegHeadType;
                    reghead.CreatedDate = closingDate.Date;
                    reghead.FiscalYearID = fiscalYearId;
                    reghead.UserID = userId;
                    reghead.RegHeadStatus = "1";
                    reghead.RegHeadNotes = $"قيد ترحيل فروق التحميل والصناعية في نهاية الفترة {closingDate:yyyy-MM-dd}";
                    reghead.InitializeDetailsTable();

                    // Worked example: a variance of -25 takes the else branch, debiting the
                    // closing account 25 and crediting the variance account 25.
                    decimal absAmount = Math.Abs(varianceAmount);
                    int seq = 1;

                    if (varianceAmount > 0m)
                    {
                        // Under-Absorbed: مدين حساب الفروق، دائن حساب الترحيل
                        AddDetailLine(reghead, varAccId, absAmount, 0m, "ترحيل Under-Absorbed للتكاليف الصناعية", seq++, 0);
                        AddDetailLine(reghead, transAccId, 0m, absAmount, "إضافة نقص تحميل تكاليف صناعية في نهاية الفترة", seq++, 0);
                    }
                    else
                    {
                        // Over-Absorbed: مدين حساب الترحيل، دائن حساب الفروق
                        AddDetailLine(reghead, transAccId, absAmount, 0m, "إضافة نقص تحميل تكاليف صناعية في نهاية الفترة", seq++, 0);
                        AddDetailLine(reghead, varAccId, 0m, absAmount, "ترحيل Over-Absorbed للتكاليف الصناعية", seq++, 0);
                    }

                    reghead.SaveManualRegInTransaction(false, conn, trans);
                    ok = true;
                });

                if (ok) message = "تم ترحيل فروق التحميل الصناعات بنجاح.";
                return ok;
            }
            catch (Exception exWip4)
            {
                message = "خطأ أثناء ترحيل فروق التحميل: " + exWip4.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends one detail row to the entry's Dt_Details table. The reference and cheque columns
        /// are set to empty strings, and the account id goes into the cLineId column.
        /// </summary>
        private static void AddDetailLine(Regs regs, int accId, decimal debit, decimal credit, string note, int lineNo, int costCenterId)
        {
            var r = regs.Dt_Details.NewRow();
            r[Classes_FAH.Regs.cLineId]   = accId;
            r[Classes_FAH.Regs.cDebit]    = debit;
            r[Classes_FAH.Regs.cCredit]   = credit;
            r[Classes_FAH.Regs.cNote]    = note;
            r[Classes_FAH.Regs.cReference] = "";
            r[Classes_FAH.Regs.cLineNo] = lineNo;
            r[Classes_FAH.Regs.cWithCheque] = "";
            // Cost center values of zero or less are stored as 0, and every caller in this class
            // passes 0.
            r["CostCenterID"] = costCenterId > 0 ? (object)costCenterId : 0;
            regs.Dt_Details.Rows.Add(r);
        }
    }
}
