using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Assets
{
    /// <summary>
    /// ورودی پرسش گزارش تقویم هزینهٔ استهلاک / Depreciation expense schedule query input
    /// </summary>
    public sealed class DepreciationForecastQuery
    {
        /// <summary>تا پایان عمر / To end of life</summary>
        public bool ToEndOfLife { get; set; }
        /// <summary>ماه شروع پرسش / Query start month</summary>
        public DateTime FromMonth { get; set; } = DepreciationScheduleCalculator.MonthStart(DateTime.Today).AddMonths(1);
        /// <summary>طول تقویم (ماه) در حالت محدود / Calendar length in months, bounded mode</summary>
        public int Months { get; set; } = 12;
        /// <summary>شامل ماه‌های معوقه / Include arrears months</summary>
        public bool IncludeArrears { get; set; } = true;
        /// <summary>فیلتر مرکز هزینه (۰=همه) / Cost center filter (0=all)</summary>
        public int CostCenterID { get; set; }
        /// <summary>فیلتر طبقهٔ دارایی (۰=همه) / Asset class filter (0=all)</summary>
        public int AssetClassID { get; set; }
        /// <summary>فیلتر حساب دارایی (۰=همه) / Asset GL account filter (0=all)</summary>
        public int AssetAccountID { get; set; }
    }

    /// <summary>ردیف آتیهٔ هر دارایی؛ خانه‌های ماهانه از FirstForecastMonth تا EndOfLifeMonth / Monthly cells from first forecast month to end of life</summary>
    public sealed class DepreciationForecastRow
    {
        public int AssetID { get; set; }
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClassName { get; set; } = string.Empty;
        public string CostCenterName { get; set; } = string.Empty;
        public string ExpenseAccountCode { get; set; } = string.Empty;
        public int DepExpenseAccountID { get; set; }
        public string MethodCaption { get; set; } = string.Empty;
        public decimal Cost { get; set; }
        public decimal AccumulatedNow { get; set; }
        public decimal NetBookValue { get; set; }
        /// <summary>مانده برای ادامهٔ استهلاک / Remaining depreciable base</summary>
        public decimal RemainingBase { get; set; }
        /// <summary>تعداد ماه‌های معوقه پیش از ماه شروع پرسش / Arrears months before the query start month</summary>
        public int ArrearsMonths { get; set; }
        /// <summary>خانه‌های ماهانه؛ ماه پس از پایان عمر ندارد / Monthly cells from first forecast month to end of life</summary>
        public List<decimal> MonthlyAmounts { get; } = new List<decimal>();
        /// <summary>
        /// This total includes arrears cells. Padding zeros do not change it.
        /// </summary>
        public decimal Total => MonthlyAmounts.Sum();
        /// <summary>خانهٔ ماه پرسش / Cell for the first month of the forecast</summary>
        public decimal FirstMonthAmount => MonthlyAmounts.Count > 0 ? MonthlyAmounts[0] : 0m;
        public DateTime? FirstForecastMonth { get; set; }
        public DateTime? LastForecastMonth { get; set; }
        public DateTime? EndOfLifeMonth { get; set; }
        /// <summary>تعداد ماه‌های واقعاً شمارش‌شده در این گزارش / Months actually counted in this report</summary>
        public int ForecastMonths { get; set; }
    }

    /// <summary>دارایی حذف‌شده از پرسش با علت / Asset excluded from the query with reason</summary>
    public sealed class DepreciationForecastSkipped
    {
        public string AssetCode { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>نتیجهٔ گزارش تقویم هزینهٔ استهلاک / Depreciation expense schedule report result</summary>
    public sealed class DepreciationForecastResult
    {
        public DateTime FromMonth { get; set; }
        public DateTime ToMonth { get; set; }
        public decimal GrandTotal => Rows.Sum(f => f.Total);
        public int AssetCount => Rows.Count;
        public List<DepreciationForecastRow> Rows { get; } = new List<DepreciationForecastRow>();
        /// <summary>جمع ماهانه / Monthly column totals</summary>
        public List<decimal> MonthTotals
        {
            get
            {
                var totals = new List<decimal>();
                for (int i = 0; i < Months.Count; i++)
                    totals.Add(Rows.Sum(r => i < r.MonthlyAmounts.Count ? r.MonthlyAmounts[i] : 0m));
                return totals;
            }
        }
        /// <summary>تقسیم‌بندی بر حساب هزینه / Split by expense GL account</summary>
        public List<(string Account, decimal Amount)> ByExpenseAccount =>
            Rows.GroupBy(f => f.ExpenseAccountCode).Select(f => (Account: f.Key ?? string.Empty, Amount: f.Sum(r => r.Total)))
                .OrderBy(f => f.Account, StringComparer.Ordinal).ToList();
        public List<DepreciationForecastSkipped> Skipped { get; } = new List<DepreciationForecastSkipped>();
        public List<DateTime> Months { get; } = new List<DateTime>();
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>موتور گزارش هزینهٔ استهلاک آتیه / Depreciation expense forecast engine</summary>
    public sealed class DepreciationForecastService
    {
        /// <summary>
        /// 600 months is 50 years. It bounds every month walk in this service.
        /// </summary>
        private const int MaxMonths = 600;        // ۵۰ سال
        private readonly DatabaseAccess _db;
        private readonly FixedAssetService _assets;

        public DepreciationForecastService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
            _assets = new FixedAssetService(_db);
        }

        /// <summary>
        /// علت کنار گذاشتن دارایی از پرسش؛ null یعنی قابل پیش‌بینی / Reason for excluding an asset; null if it can be forecast
        /// </summary>
        private static string SkipReason(FixedAssetCard f)
        {
            // A disposed card is expected to carry a DisposalDate, because .Value throws on null.
            if (f.IsDisposed)
                return "کنار گذاشته شده در تاریخ " + f.DisposalDate.Value.ToString(AppUtils.LOCAL_DATE_FORMAT, CultureInfo.InvariantCulture);
            if (f.IsHeldForSale)
                return "فعالیت عملیاتی متوقف‌شده (نگهداری برای فروش)";
            if (!f.IsDepreciable)
                return "قابل استهلاک نیست";
            // This check must stay before the plain !IsActive check. Otherwise idle assets would
            // be reported only as inactive.
            if (f.IsIdle && !f.IsActive)
                return "در حالت بی‌کاری (استهلاک متوقف)";
            if (!f.IsActive)
                return "غیرفعال";
            // Production-based methods cannot be forecast without usage figures, so they are
            // listed as skipped rather than shown with zero cells.
            if (DepreciationScheduleCalculator.RequiresManualUsage(f))
                return "روش بر پایهٔ تولید؛ مانده باید در «ثبت استهلاک» تأمین شود";
            if (f.UsefulLifeMonths <= 0)
                return "عمر مفید تعریف نشده";
            return null;
        }

        /// <summary>
        /// آخرین ماهی که مبلغ استهلاک دارد / Last month with a positive depreciation amount
        /// </summary>
        private static DateTime? EndOfLife(FixedAssetCard f, decimal accumulated, DateTime start)
        {
            decimal accum = accumulated;
            DateTime d = start;
            DateTime? lastGiven = null;
            // The walk is capped at MaxMonths. It returns null when the first month already yields
            // no amount.
            for (int i = 0; i < MaxMonths; i++)
            {
                decimal amt = DepreciationScheduleCalculator.MonthAmount(f, accum, d);
                if (amt <= 0m) break;
                accum += amt;
                lastGiven = d;
                d = d.AddMonths(1);
            }
            return lastGiven;
        }

        /// <summary>ساخت گزارش تقویم هزینهٔ استهلاک / Builds the depreciation expense schedule</summary>
        public DepreciationForecastResult Build(DepreciationForecastQuery query)
        {
            var q = query ?? new DepreciationForecastQuery();
            var res = new DepreciationForecastResult();

            DateTime from = DepreciationScheduleCalculator.MonthStart(q.FromMonth);
            // End-of-life mode uses the full 50-year cap. Bounded mode clamps Months to 1..600, so
            // 0 gives 1 and 1000 gives 600.
            int pager = q.ToEndOfLife ? MaxMonths : Math.Max(1, Math.Min(q.Months, MaxMonths));
            res.FromMonth = from;
            // This provisional end month is replaced once the shared month axis is known.
            res.ToMonth = from.AddMonths(pager - 1);

            var cards = _assets.LoadAllCards();
            if (cards.Count == 0)
            {
                res.Notes.Add("دارایی ثابتی ثبت نشده است.");
                return res;
            }

            var accumNow = LoadAccumulatedNow();       // نمایش: انباشته در زمان اجرا
            var lastRuns = LastRunMonths();
            var meta = LoadAssetPostingInfo();
            // When no system floor is derived from the fiscal years, the query month itself acts
            // as the floor.
            DateTime floor = FixedAssetService.SystemFloorMonth(_assets.LoadFiscalYears()) ?? from;
            int gridCols = 0;

            foreach (var f in cards)
            {
                // An asset with no reference row gets empty cost center and expense account
                // strings, so it still groups under an empty account.
                if (!meta.TryGetValue(f.AssetID, out var m))
                    m = new AssetPostingInfo();
                // Filters run before SkipReason, so filtered-out assets never appear in the
                // skipped list.
                if (q.CostCenterID > 0 && (f.CostCenterID ?? 0) != q.CostCenterID) continue;
                if (q.AssetAccountID > 0 && f.AssetAccountID != q.AssetAccountID) continue;
                if (q.AssetClassID > 0 && (f.AssetClassID ?? 0) != q.AssetClassID) continue;

                string skip = SkipReason(f);
                if (skip != null)
                {
                    res.Skipped.Add(new DepreciationForecastSkipped { AssetCode = f.AssetCode, AssetName = f.AssetName, Reason = skip });
                    continue;
                }

                // انباشتهٔ مبدأ پیش‌بینی: انباشتهٔ افتتاحیه + Runهای ثبت‌شده
                decimal accum = f.OpeningAccumDep + (accumNow.TryGetValue(f.AssetID, out var a) ? a : 0m);
                decimal baseRemain = Math.Max(0m, f.DepreciableBase - accum);
                // The threshold is half of the 0.001 rounding unit, so a remainder that R3 would
                // show as 0.000 is treated as fully depreciated.
                if (baseRemain <= 0.0005m)
                {
                    res.Skipped.Add(new DepreciationForecastSkipped { AssetCode = f.AssetCode, AssetName = f.AssetName, Reason = "مانده قابل استهلاک صفر است" });
                    continue;
                }

                var row = new DepreciationForecastRow
                {
                    AssetID = f.AssetID,
                    AssetCode = f.AssetCode,
                    AssetName = f.AssetName,
                    AssetClassName = f.AssetClassName,
                    CostCenterName = m.CostCenterName,
                    ExpenseAccountCode = m.ExpenseAccountCode,
                    DepExpenseAccountID = f.DepExpenseAccountID,
                    MethodCaption = DepreciationScheduleCalculator.MethodCaption(f.EffectiveMethod),
                    Cost = f.Cost,
                    AccumulatedNow = R3(accum),
                    NetBookValue = R3(f.Cost - accum),
                    RemainingBase = R3(baseRemain)
                };

                // ماه شروع: ماه بعد از آخرین Run، نه پیش از مرز سیستمی
                DateTime start = f.ResumeMonthWithoutRuns;
                if (start < floor) start = floor;
                if (lastRuns.TryGetValue(f.AssetID, out var lastRun))
                {
                    var annex = lastRun.AddMonths(1);
                    // The start month is the latest of three: the resume month, the system floor,
                    // and the month after the last posted run. A last run in March gives an April
                    // start.
                    if (annex > start) start = annex;
                }

                // ماه‌های معوقه پیش از ماه شروع پرسش
                DateTime fromFirst = q.IncludeArrears || start > from ? start : from;
                // This is counted whenever start is before `from`, whether or not IncludeArrears
                // is set.
                row.ArrearsMonths = start < from ? DepreciationScheduleCalculator.MonthsBetween(start, from) : 0;

                decimal running = accum;
                DateTime cursor = fromFirst;
                int span = pager + (q.IncludeArrears ? row.ArrearsMonths : 0);
                // Included arrears months are added to the bound, so the requested window still gets its
                // full `pager` months after the arrears cells. MaxMonths caps the walk in every
                // mode.
                for (int i = 0; i < span && i < MaxMonths; i++)
                {
                    decimal amount = DepreciationScheduleCalculator.MonthAmount(f, running, cursor);
                    if (amount <= 0m) break;

                    row.MonthlyAmounts.Add(R3(amount));
                    running += amount;
                    if (row.FirstForecastMonth == null) row.FirstForecastMonth = cursor;
                    row.LastForecastMonth = cursor;
                    cursor = cursor.AddMonths(1);
                    // In bounded mode, stop after pager cells plus any included arrears cells. In end-of-life
                    // mode, the loop runs until MonthAmount returns zero or MaxMonths is reached.
                    if (!q.ToEndOfLife && i >= span - 1) break;
                }

                row.ForecastMonths = row.MonthlyAmounts.Count;
                // End of life is walked separately from fromFirst and is not limited by the query
                // window. It can therefore lie after LastForecastMonth in bounded mode.
                row.EndOfLifeMonth = EndOfLife(f, accum, fromFirst);

                // A row can end up with no cells, for example when the first month's amount is
                // already zero. It is then reported as skipped rather than shown as an empty row.
                if (row.MonthlyAmounts.Count == 0)
                {
                    res.Skipped.Add(new DepreciationForecastSkipped { AssetCode = f.AssetCode, AssetName = f.AssetName, Reason = "در بازه بدون استهلاک" });
                    continue;
                }

                gridCols = Math.Max(gridCols, row.MonthlyAmounts.Count);
                res.Rows.Add(row);
            }

            // محور زمانی واحد برای همهٔ ردیف‌ها
            DateTime gridFrom = res.Rows.Where(f => f.FirstForecastMonth.HasValue).Select(f => f.FirstForecastMonth.Value).DefaultIfEmpty(from).Min();
            // gridCols is widened so that it covers each row's leading offset plus its cells.
            foreach (var row in res.Rows)
                gridCols = Math.Max(gridCols, (row.FirstForecastMonth.HasValue ? DepreciationScheduleCalculator.MonthsBetween(gridFrom, row.FirstForecastMonth.Value) : 0) + row.MonthlyAmounts.Count);
            for (int i = 0; i < gridCols; i++)
                res.Months.Add(gridFrom.AddMonths(i));
            foreach (var row in res.Rows)
            {
                int lead = row.FirstForecastMonth.HasValue ? DepreciationScheduleCalculator.MonthsBetween(gridFrom, row.FirstForecastMonth.Value) : 0;
                // Leading zeros are inserted so that cell i of every row lines up with
                // res.Months[i]. For example, with an axis starting in January, a row starting in
                // March gets the months counted by MonthsBetween as zero cells.
                for (int i = 0; i < lead; i++) row.MonthlyAmounts.Insert(0, 0m);
            }
            res.FromMonth = gridFrom;
            res.ToMonth = res.Months.Count > 0 ? res.Months[res.Months.Count - 1] : from;

            if (res.Rows.Any(f => f.ArrearsMonths > 0))
                res.Notes.Add("برداشت‌های استاندارد بر مبنای «الان»؛ برای واگذاری‌های عقب‌افتاده، برداشت عقب‌افتاده در اولین ماه جاری ثبت می‌شود");
            if (res.Skipped.Count > 0)
                res.Notes.Add(res.Skipped.Count.ToString(CultureInfo.InvariantCulture) + " دارایی از پرسش کنار گذاشته شد (به فهرست پایین مراجعه شود)");

            return res;
        }

        /// <summary>انباشتهٔ ثبت‌شده از Runها / Accumulated from posted runs</summary>
        private Dictionary<int, decimal> LoadAccumulatedNow()
        {
            var accumulatedByAsset = new Dictionary<int, decimal>();
            var t = new DataTable();
            _db.GetData("SELECT TRIM(AssetID) AS AssetID, SUM(Amount) AS Amt FROM " + _assets.RunsActiveClause(FixedAssetService.T_RUN_LINES, true) + " GROUP BY AssetID", null, t);
            // A SUM that comes back as NULL is treated as zero accumulated.
            foreach (DataRow r in t.Rows) accumulatedByAsset[Convert.ToInt32(r["AssetID"])] = r["Amt"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Amt"]);
            return accumulatedByAsset;
        }

        private Dictionary<int, DateTime> LastRunMonths()
        {
            var lastRunMonthByAsset = new Dictionary<int, DateTime>();
            var t = new DataTable();
            _db.GetData("SELECT TRIM(AssetID) AS AssetID, MAX(TRIM(Year) * 100 + TRIM(Month)) AS Ym FROM " + _assets.RunsActiveClause(FixedAssetService.T_RUN_LINES, true) + " GROUP BY AssetID", null, t);
            foreach (DataRow r in t.Rows)
            {
                // A NULL maximum means no month is known, so the asset falls back to its resume
                // month.
                if (r["Ym"] == DBNull.Value) continue;
                int ym = Convert.ToInt32(r["Ym"]);
                // Ym packs year * 100 + month. For example, 202403 splits into year 2024 (202403 /
                // 100) and month 3 (202403 % 100).
                lastRunMonthByAsset[Convert.ToInt32(r["AssetID"])] = new DateTime(ym / 100, ym % 100, 1);
            }
            return lastRunMonthByAsset;
        }

        /// <summary>مشخصات مرجع برای تقسیم‌بندی محاسبه: مرکز هزینه و حساب هزینه / Reference info for grouping: cost center and expense account</summary>
        private sealed class AssetPostingInfo
        {
            /// <summary>مرکز هزینه / Cost center</summary>
            public string CostCenterName = string.Empty;
            /// <summary>حساب هزینه / Expense account</summary>
            public string ExpenseAccountCode = string.Empty;
        }

        /// <summary>مرکز هزینه و حساب هزینهٔ هر دارایی / Cost center and expense account per asset</summary>
        private Dictionary<int, AssetPostingInfo> LoadAssetPostingInfo()
        {
            var postingInfoByAsset = new Dictionary<int, AssetPostingInfo>();
            var t = new DataTable();
            _db.GetData("SELECT TRIM(a.AssetID) AS AssetID, TRIM(IFNULL(a.CostCenter,'')) AS CostCenter, TRIM(IFNULL(a.ExpenseAccount,'')) AS ExpenseAccount FROM " + FixedAssetService.T_ASSET + " a", null, t);
            foreach (DataRow r in t.Rows)
                postingInfoByAsset[Convert.ToInt32(r["AssetID"])] = new AssetPostingInfo
                {
                    CostCenterName = Convert.ToString(r["CostCenter"]) ?? string.Empty,
                    ExpenseAccountCode = Convert.ToString(r["ExpenseAccount"]) ?? string.Empty
                };
            return postingInfoByAsset;
        }

        /// <summary>
        /// گرد کردن به سه رقم اعشار / Rounds to three decimals
        /// </summary>
        private static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
    }
}
