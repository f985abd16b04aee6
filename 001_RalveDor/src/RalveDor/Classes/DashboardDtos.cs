/*
 * Holds the data contracts for a dashboard: filters, summary and financial figures, project
 * figures, and a second set of request, metric, summary and series types. MelroliaCardFailureSet
 * records which parts failed to compute, keeps one detail line per newly added part, and can merge
 * another set into itself. The DTOs that carry such a set report missing figures instead of
 * silently showing zero. DashboardAnalysisRequest.ToFilter builds a DashboardFilterDto, and that
 * filter's CacheKey gives a text key for it. The global using makes DaqiqCardFailureSet an alias
 * of MelroliaCardFailureSet in every file of the project.
 */
global using DaqiqCardFailureSet = RalveDor.Classes.MelroliaCardFailureSet;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;

namespace RalveDor.Classes
{
    /// <summary>
    /// نظام الأكواد المختصرة لعرض الفشل الصريح في واجهة الداشبورد.
    /// </summary>
    public static class MelroliaCardState
    {
        /// <summary>
        /// The fixed label for a figure that could not be computed; Unavailable below builds on the
        /// same text.
        /// </summary>
        public const string UnavailableText = "تعذّر الحساب";
        /// <summary>
        /// A fixed label for a figure that is still being computed.
        /// </summary>
        public const string CalculatingText = "جارٍ الحساب…";

        /// <summary>
        /// A blank or whitespace trace code returns the bare unavailable text. Otherwise the
        /// trimmed code is appended after " · ", so "  E12 " gives the text followed by " · E12".
        /// </summary>
        public static string Unavailable(string traceCode) =>
            (string.IsNullOrWhiteSpace(traceCode) ? "تعذّر الحساب" : "تعذّر الحساب · " + traceCode.Trim());
    }

    /// <summary>
    /// تجميع أخطاء بطاقات الداشبورد وتفاصيلها بشكل نص احترافي.
    /// </summary>
    public sealed class MelroliaCardFailureSet
    {
        /// <summary>
        /// Distinct part identifiers compared ordinally, so "Sales" and "sales" count as two parts.
        /// Any and Count read this set, not the detail list.
        /// </summary>
        private readonly HashSet<string> _parts = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Add appends one detail line for each part it accepts. CopyFrom appends every line of the
        /// source, so this list can grow longer than the part count after merges.
        /// </summary>
        private readonly List<string> _details = new List<string>();
        /// <summary>
        /// Add never sets this; only the caller or CopyFrom does.
        /// </summary>
        public string TraceCode { get; set; }

        /// <summary>
        /// True once at least one non-blank part has been recorded.
        /// </summary>
        public bool Any => _parts.Count > 0;
        public int Count => _parts.Count;
        public IEnumerable<string> Details => _details;

        /// <summary>
        /// إضافة سبب فشل لقطعة مالية (مثال: الإيرادات) مع تفاصيلها.
        /// يتجاهل التكرار بناءً على معرف القطعة (part).
        /// </summary>
        public void Add(string part, string partTitle, string reason)
        {
            // A blank part is ignored completely, with no detail and no count.
            if (string.IsNullOrWhiteSpace(part)) return;
            // HashSet.Add returns false for a part already present, so the first reason recorded
            // for a part wins and later ones are dropped.
            if (!_parts.Add(part)) return; // تم الإضافة مسبقاً

            // The title is used when given, otherwise the part id. A blank reason becomes a fixed
            // fallback message. For example, part "rev" with a null title and reason "timeout"
            // gives "rev: timeout".
            _details.Add(
                (string.IsNullOrWhiteSpace(partTitle) ? part : partTitle) +
                ": " +
                (string.IsNullOrWhiteSpace(reason) ? "خطأ غير متوقع في الخدمة." : reason)
            );
        }

        /// <summary>
        /// التحقق مما إذا كانت القطع المحددة قد فشلت في الحساب.
        /// </summary>
        public bool Has(params string[] parts)
        {
            // A null array returns false. Calling Has() with no arguments passes an empty array
            // and also returns false.
            if (parts == null) return false;

            for (int i = 0; i < parts.Length; i++)
            {
                // Null entries are skipped. Returns true on the first listed part that failed, so
                // one match is enough.
                if (parts[i] != null && _parts.Contains(parts[i])) return true;
            }
            return false;
        }
        /// <summary>
        /// Detail lines joined with Environment.NewLine in insertion order; an empty set gives an
        /// empty string.
        /// </summary>
        public string Signature => string.Join(Environment.NewLine, _details.ToArray());

        /// <summary>
        /// دمج الأخطاء من مصدر آخر.
        /// </summary>
        public void CopyFrom(MelroliaCardFailureSet source)
        {
            // Merging from null does nothing.
            if (source == null) return;

            // The trace code is replaced only when the source has a non-blank one, so an existing
            // code survives a merge from a set without one.
            if (!string.IsNullOrWhiteSpace(source.TraceCode))
                TraceCode = source.TraceCode;

            // Parts are unioned, and the set absorbs any duplicates.
            foreach (string part in source._parts)
                _parts.Add(part);
            // The source's detail lines are appended as they are, without checking them against
            // parts already present.
            _details.AddRange(source._details);
        }
    }

    public sealed class DashboardFilterDto
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string PeriodCode { get; set; }
        public int? StoreId { get; set; }
        public string RegionCode { get; set; }
        public string CentralOrderCode { get; set; }
        /// <summary>
        /// Each date is cut to its day and written as yyyyMMdd. A null period becomes "M", a
        /// missing store becomes "ALL", and null region and central-order codes become empty. For
        /// example, StoreId 7 with everything else null gives "&lt;from&gt;_&lt;to&gt;_M_7__". Two
        /// filters that differ only in time of day share a key.
        /// </summary>
        public string CacheKey => string.Format("{0:yyyyMMdd}_{1:yyyyMMdd}_{2}_{3}_{4}_{5}",DateFrom.Date, DateTo.Date,PeriodCode ?? "M",StoreId.HasValue ? StoreId.Value.ToString() : "ALL",RegionCode ?? string.Empty,CentralOrderCode ?? string.Empty);
    }
    public sealed class DashboardLookupDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
    public sealed class DashboardTabLoadState
    {
        public DashboardTabCode TabCode { get; set; }
        public string LastFilterKey { get; set; }
        public DateTime? LoadedAt { get; set; }
        public bool IsDirty { get; set; }
        public DateTime? LastLoadedUtc { get; set; }
    }
    /// <summary>
    /// Headline figures with their change percentages. Failures starts as an empty set, so callers
    /// can add to it without a null check.
    /// </summary>
    public sealed class DashboardSummaryDto
    {
        public int FiscalYearId { get; set; }
        public string FiscalYearName { get; set; }
        public DateTime AsOfDate { get; set; }
        public decimal Sales { get; set;}
        public decimal Expenses { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal NetProfit { get; set; }
        public decimal SalesChangePercent { get; set; }
        public decimal ExpensesChangePercent { get; set; }
        public decimal GrossProfitChangePercent { get; set; }
        public decimal NetProfitChangePercent { get; set; }
        public decimal CashAndEquivalents { get; set; }
        public decimal Receivables { get; set; }
        public decimal Payables { get; set; }
        public decimal InventoryValue { get; set; }
        /// <summary>يفصّل ما تعذّر حسابه بدلاً من تصفير صامت.</summary>
        public MelroliaCardFailureSet Failures { get; set; } = new MelroliaCardFailureSet();
    }
    /// <summary>
    /// Value, Value2 and Value3 are the three numeric slots that DashboardSeries.Read chooses
    /// between.
    /// </summary>
    public sealed class DashboardChartPointDto
    {
        public bool IsCostFigure { get; set; }
        public bool IsProfitFigure { get; set; }
        public string Label { get; set; }
        public string Secondary { get; set; }
        public decimal Value { get; set; }
        public decimal Value2 { get; set; }
        public decimal Value3 { get; set; }
        public string Group { get; set; }
    }
    public sealed class DashboardOverviewDto
    {
        public List<DashboardChartPointDto> CashFlow { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> RevenueExpenseProfit { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> SalesByCategory { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> DailyTrend { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> SlowItems { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> InventoryDetails { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> UsersActivity { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> ProfitAnalysis { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> InventoryMix { get; set; } = new List<DashboardChartPointDto>();
    }
    public sealed class DashboardTabDataDto
    {
        public List<DashboardChartPointDto> MainChart { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> SecondaryChart { get; set; } = new List<DashboardChartPointDto>();
        public List<object> Rows { get; set; } = new List<object>();
    }
    /// <summary>
    /// One labelled amount in a financial statement listing, carrying the same cost and profit
    /// flags as a chart point.
    /// </summary>
    public sealed class DashboardFinancialRowDto
    {
        public bool IsCostFigure { get; set; }
        public bool IsProfitFigure { get; set; }
        public string Statement { get; set; }
        public string ItemName { get; set; }
        public decimal Amount { get; set; }
        public string SourceNote { get; set; }
    }
    /// <summary>
    /// قراءة محاسبية واحدة (قائمة الدخل + الميزانية + اتجاه + نسب) للفترة
    /// [DateFrom..DateTo].
    /// </summary>
    public sealed class DashboardFinancialDto
    {
        /// <summary>
        /// Income statement figures for the period; the class sets no relation between them, so
        /// whoever fills it keeps them consistent.
        /// </summary>
        public decimal Revenue { get; set; }
        public decimal CostOfGoodsSold { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal OtherExpenses { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal IncomeTax { get; set; }
        public decimal NetProfitBeforeTax { get; set; }
        public decimal NetProfit { get; set; }
        /// <summary>
        /// Balance sheet figures, stored as given with no totals derived here.
        /// </summary>
        public decimal NonCurrentAssets { get; set; }
        public decimal CurrentAssets { get; set; }
        public decimal TotalAssets { get; set; }
        public decimal Liabilities { get; set; }
        public decimal OtherLiabilities { get; set; }
        public decimal Equity { get; set; }
        /// <summary>هامش صافي الربح.</summary>
        public decimal? NetProfitMargin { get; set; }
        /// <summary>نسبة الملكية.</summary>
        public decimal? EquityToAssetsRatio { get; set; }
        /// <summary>تفصيل الإيرادات والمصروفات.</summary>
        public List<DashboardChartPointDto> IncomeBreakdown { get; set; } = new List<DashboardChartPointDto>();
        /// <summary>تفصيل أصول/خصوم المركز المالي.</summary>
        public List<DashboardChartPointDto> FinancialPositionBreakdown { get; set; } = new List<DashboardChartPointDto>();
        /// <summary>اتجاه الإيرادات/المصروفات/صافي الربح.</summary>
        public List<DashboardChartPointDto> Trend { get; set; } = new List<DashboardChartPointDto>();
        /// <summary>أهم النسب المحاسبية المشتقة.</summary>
        public List<DashboardChartPointDto> Ratios { get; set; } = new List<DashboardChartPointDto>();
        /// <summary>صفوف قائمة الدخل وقائمة المركز المالي.</summary>
        public List<DashboardFinancialRowDto> Rows { get; set; } = new List<DashboardFinancialRowDto>();

        /// <summary>
        /// Position and stock figures carried alongside the statements.
        /// </summary>
        public decimal CashAndEquivalents { get; set; }
        public decimal Receivables { get; set; }
        public decimal Payables { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal TotalQuantities { get; set; }
        public int ItemsCount { get; set; }
        public int FiscalYearId { get; set; }
        public string FiscalYearName { get; set; }
        /// <summary>
        /// The period the figures cover, as set by whoever fills the DTO.
        /// </summary>
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }

        public string ReportBasis { get; set; }
        public string CompanyName { get; set; }
        public string CurrencyName { get; set; }
        public DateTime AsOfDate { get; set; }
        /// <summary>
        /// تفصيل فشل القطع المالية.
        /// </summary>
        public MelroliaCardFailureSet Failures { get; set; } = new MelroliaCardFailureSet();
    }
    /// <summary>
    /// Project totals and chart lists. Rows holds untyped objects, so consumers must know what was
    /// put in.
    /// </summary>
    public sealed class DashboardProjectsDto
    {
        public decimal TotalRevenue { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal TotalWip { get; set; }
        public decimal TotalProfit { get; set; }
        public List<DashboardChartPointDto> TopProfitable { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> LowProfitable { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> CostCenterExpenses { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> CompletionPercent { get; set; } = new List<DashboardChartPointDto>();
        public List<DashboardChartPointDto> StatusDistribution { get; set; } = new List<DashboardChartPointDto>();
        public List<object> Rows { get; set; } = new List<object>();
    }
    #region الإصدار الثاني من العقود
    public sealed class DashboardAnalysisRequest
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int FiscalYearId { get; set; }
        public string FiscalYearName { get; set; }
        public int? StoreId { get; set; }
        public string StoreName { get; set; }
        public string PeriodCode { get; set; }
        /// <summary>
        /// A store id of zero or below counts as no store filter, the same as null.
        /// </summary>
        public bool IsStoreFiltered => StoreId.HasValue && StoreId.Value > 0;
        public string GrainCaption
        {
            get
            {
                // Comparison is exact and case-sensitive: "W" gives the weekly caption, "Y" the
                // yearly one, and anything else, including null or "w", the monthly one.
                if (PeriodCode == "W")
                    return "اسبوعية";
                if (PeriodCode == "Y")
                    return "سنوية";
                return "شهرية";
            }
        }
        /// <summary>
        /// Dates are cut to their day, a blank period becomes "M", and a non-positive store id
        /// becomes null. Fiscal year, store name, region and central-order code are not carried, so
        /// the resulting CacheKey ends with two empty segments.
        /// </summary>
        public DashboardFilterDto ToFilter()
        {
            return new DashboardFilterDto
            {
                DateFrom = DateFrom.Date,
                DateTo = DateTo.Date,
                PeriodCode = string.IsNullOrWhiteSpace(PeriodCode) ? "M" : PeriodCode,
                StoreId = IsStoreFiltered ? StoreId : null
            };
        }
    }
    public sealed class DashboardMetric
    {
        public string Key { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Any state other than Ok makes ChangePercent return null.
        /// </summary>
        public DashboardValueState State { get; set; }
        public decimal? Value { get; set; }
        public decimal? Previous { get; set; }
        public bool LowerIsBetter { get; set; }
        public bool IsProfitFigure { get; set; }
        public bool IsCostFigure { get; set; }
        public string Basis { get; set; }
        public string Note { get; set; }
        public string StateText { get; set; }
        public string TraceCode { get; set; }
        public string ComparisonNote { get; set; }
        /// <summary>نسبة التغير المئوية مقارنة بالفترة السابقة، أو فارغة عند تعذّر القياس.</summary>
        public decimal? ChangePercent
        {
            get
            {
                // Returns null unless the metric is Ok and both values exist. A previous value of
                // zero also returns null, which avoids dividing by zero.
                if (State != DashboardValueState.Ok || !Value.HasValue || !Previous.HasValue || Previous.Value == 0)
                    return null;
                // Dividing by the absolute previous value keeps the sign meaning the direction of
                // change. Previous -200 and value -100 give +50.0, and value 150 over previous 120
                // gives 25.0. The result is rounded to one decimal with midpoints away from zero,
                // so 12.25 becomes 12.3.
                return Math.Round((Value.Value - Previous.Value) / Math.Abs(Previous.Value) * 100m,1,MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// A blank reason falls back to the unavailable text. Value stays null, so ChangePercent of
        /// the result is null.
        /// </summary>
        public static DashboardMetric Unavailable(string key,string title,string reason, string traceCode)
        {
            return new DashboardMetric
            {
                Key = key,
                Title = title,
                State = DashboardValueState.Unavailable,
                StateText = string.IsNullOrWhiteSpace(reason) ? "تعذّر الحساب" : reason,
                TraceCode = traceCode
            };
        }
        /// <summary>
        /// The reason is stored exactly as given, even when blank, and no trace code is set.
        /// </summary>
        public static DashboardMetric NotApplicable(string key, string title, string reason)
        {
            return new DashboardMetric
            {
                Key = key,
                Title = title,
                State = DashboardValueState.NotApplicable,
                StateText = reason
            };
        }
    }
    /// <summary>
    /// سبب فشل قطعة مالية وتفاصيلها البرمجية.
    /// </summary>
    public sealed class DashboardPartFailure
    {
        /// <summary>
        /// Identifier of the failed part, with Title as its display name.
        /// </summary>
        public string Part { get; set; }
        public string Title { get; set; }
        public string Reason { get; set; }
        public string TraceCode { get; set; }
    }
    public sealed class DashboardAnalysisSummary
    {
        public DashboardAnalysisRequest Request { get; set; }
        /// <summary>
        /// Bounds of the comparison period; nothing here derives them from Request.
        /// </summary>
        public DateTime PreviousFrom { get; set; }
        public DateTime PreviousTo { get; set; }
        public int FiscalYearId { get; set; }
        public string FiscalYearName { get; set; }
        public DateTime LoadedAt { get; set; }
        /// <summary>قائمة تتبع لتفاصيل قطع الفشل.</summary>
        public List<DashboardPartFailure> Failures { get; } = new List<DashboardPartFailure>();
        /// <summary>مذكرات توضيحية مرافقة للتحليل.</summary>
        public List<string> Notes { get; } = new List<string>();
        public DashboardMetric Sales { get; set; }
        public DashboardMetric Expenses { get; set; }
        public DashboardMetric GrossProfit { get; set; }
        public DashboardMetric NetProfit { get; set; }
        public DashboardMetric Cash { get; set; }
        public DashboardMetric Receivables { get; set; }
        public DashboardMetric Payables { get; set; }
        public DashboardMetric Inventory { get; set; }
        public DashboardMetric SalesCost { get; set; }
        /// <summary>
        /// Yields the eight headline metrics in a fixed order and skips null ones. SalesCost is not
        /// included. A new array is built on every enumeration.
        /// </summary>
        public IEnumerable<DashboardMetric> Cards => new[] {Sales,Expenses,GrossProfit,NetProfit,Cash,Receivables,Payables,Inventory}.Where(item => item != null);
    }
    /// <summary>
    /// بيان سلسلة قابل لإعادة الاستخدام لكل الرسوم الجديدة.
    /// </summary>
    public sealed class DashboardSeries
    {
        /// <summary>
        /// A null name is stored as an empty string. Coloring by sign is off unless requested.
        /// </summary>
        public DashboardSeries(string name, DashboardSeriesField field, bool signColored = false)
        {
            Name = name ?? string.Empty;
            Field = field;
            SignColored = signColored;
        }
        public string Name { get; }
        public DashboardSeriesField Field { get; }
        public bool SignColored { get; }
        /// <summary>
        /// A null point reads as 0. Value2 and Value3 are selected by Field, and any other field
        /// value, including Value, reads Value.
        /// </summary>
        public decimal Read(DashboardChartPointDto point)
        {
            if (point == null)
                return 0m;
            switch (Field)
            {
                case DashboardSeriesField.Value2:
                    return point.Value2;
                case DashboardSeriesField.Value3:
                    return point.Value3;
                default:
                    return point.Value;
            }
        }
    }
    #endregion
}
