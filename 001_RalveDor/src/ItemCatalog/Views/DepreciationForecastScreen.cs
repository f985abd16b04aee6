/*
 * Builds a flat monthly depreciation forecast report. The filter bar collects an as-of date, a
 * horizon, an arrears toggle and a cost center. LoadData passes these to
 * DepreciationForecastService and turns the per-asset projections into column definitions, leaf
 * rows and one grand total row, all held in a ForecastReportData payload. ApplyResult then pushes
 * that payload into the grid made by BuildContent and fills the chips, the notes and the title, so
 * BuildContent must run first. Month cells are keyed by the localized "Depr " prefix plus a
 * zero-based index, and this key must match wherever columns and cells are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Assets;
using Localization2;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Standalone (non-drillable) monthly depreciation forecast report.
    /// Flat table: one row per asset, fixed columns + N monthly
    /// depreciation columns.
    /// </summary>
    internal sealed class DepreciationForecastReport : ReportSurfaceBase<ForecastReportData>
    {
        /// <summary>
        /// Key under which the horizon choice is registered in ConfigureFilters and read back with
        /// query.Choice in LoadData; both places must use the same constant.
        /// </summary>
        private const string KeyHorizon = "horizon";
        /// <summary>
        /// Key of the arrears toggle, registered in ConfigureFilters and read with query.Toggle in
        /// LoadData.
        /// </summary>
        private const string KeyArrears = "arrears";
        /// <summary>
        /// Caps the number of month columns, and is also the month count used for the "tuel"
        /// horizon and for any horizon that does not parse. If the result holds 24 months, only the
        /// first 12 get columns.
        /// </summary>
        private const int MaxMonthColumns = 12;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Created in BuildContent and stays null until then, so ApplyResult depends on
        /// BuildContent having run.
        /// </summary>
        private StatementGrid _grid;

        public DepreciationForecastReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions,
                LanguageManager.T("تقرير الإهلاك المالي القادم (على اهتلاك الأشهر التالية)", "Upcoming Financial Depreciation Forecast (Projected Months)"),
                LanguageManager.T("تنبؤ بمقدار الإهلاك المالي (المحاسبي) الشهري القادم لكل أصل ثابت حسب مرحلته الحالية", "Forecasts monthly financial (accounting) depreciation for each fixed asset by current phase"))
        {
        }

        protected override string NoDataTitle => LanguageManager.T("لا توجد أصول صالحة للتنبؤ", "No assets to forecast");
        protected override string NoDataHint => LanguageManager.T("لم يُعثر على أصول ثابتة مسجلة أو لا يوجد متبقي قيمة دفترية قابل للإهلاك.", "No registered fixed assets were found, or there is no remaining book value that can be depreciated.");
        protected override string LoadFailedMessage => LanguageManager.T("تعذر بناء تقرير الإهلاك القادم.", "Could not build the upcoming depreciation report.");
        protected override bool AutoLoadOnOpen => true;

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Horizon defaults to "6" and arrears bucketing defaults to on. LoadData uses the same
            // defaults when a value is absent from the query.
            bar.UseFiscalYear(LanguageManager.T("السنة المالية", "Fiscal Year"))
               .UseDateRange(ReportDateMode.AsOf, LanguageManager.T("حتى تاريخ", "As of date"))
               .UseAccount(LanguageManager.T("الفرع", "Branch"), AccountFilterKind.Branch, false)
               .AddChoice(KeyHorizon, LanguageManager.T("الأفق", "Horizon"),
                    new[]
                    {
                        ReportOptions.Item("6", LanguageManager.T("6 أشهر", "6 months")),
                        ReportOptions.Item("12", LanguageManager.T("12 شهراً", "12 months")),
                        ReportOptions.Item("24", LanguageManager.T("24 شهراً", "24 months")),
                        ReportOptions.Item("tuel", LanguageManager.T("حتى انتهاء الأعمار", "Until end of lives"))
                    }, "6", LanguageManager.T("عدد الأشهر المعروضة في التقرير", "Number of months shown in the report"), true)
               .AddToggle(KeyArrears, LanguageManager.T("احتساب المتأخر دفعة واحدة", "Bucket arrears into current month"), true,
                    LanguageManager.T("يدمج الفترات الماضية غير المرحلة في الشهر الأول", "Merges unposted past periods into the first month"))
               .UseCostCenter(LanguageManager.T("فرع/مركز التكلفة", "Branch / Cost Center"));
            // Changes the filter that UseCostCenter created at the end of the chain above, so it
            // must come after that call.
            bar.CostCenter.AllowIncludeChildren = false;
        }

        protected override UIElement BuildContent()
        {
            // The grid's code column shows the asset code and its caption column the asset name,
            // both set per row in LoadData.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = LanguageManager.T("الرمز", "Code"),
                CodeWidth = 110,
                CaptionHeader = LanguageManager.T("اسم الأصل", "Asset Name"),
                CaptionMinWidth = 240,
            };
            // Exposes the same grid to the base class through PrimaryGrid.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override ForecastReportData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var payload = new ForecastReportData();
            // The "tuel" option is matched ignoring case. It still requests MaxMonthColumns
            // months, but with ToEndOfLife set. Other values are parsed: "24" gives 24, while "0"
            // or text that isn't a number gives 12.
            string horizon = query.Choice(KeyHorizon, "6");
            bool toEol = string.Equals(horizon, "tuel", StringComparison.OrdinalIgnoreCase);
            int months = toEol ? MaxMonthColumns : ParseMonths(horizon);
            // A new service, constructed with a null argument, is used on every load.
            var service = new DepreciationForecastService(null);
            DepreciationForecastResult data = service.Build(new DepreciationForecastQuery
            {
                FromMonth = new DateTime(query.DateTo.Year, query.DateTo.Month, 1),
                Months = months,
                ToEndOfLife = toEol,
                CostCenterID = query.CostCenterId,
                AssetAccountID = query.AccountId,
                IncludeArrears = query.Toggle(KeyArrears, true)
            });
            // The token is checked only after Build returns, so this method does not stop Build
            // partway through.
            cancellationToken.ThrowIfCancellationRequested();
            payload.Data = data;
            // With no rows, the payload carries Data but no columns or rows, and HasData then
            // reports false.
            if (data.Rows.Count == 0)
            {
                return payload;
            }
            // Clamps the column count to whichever is smaller, the cap or the months actually
            // returned: 6 months returned gives 6 columns, 24 gives 12.
            int spanMonths = Math.Min(MaxMonthColumns, data.Months.Count);
            // The first argument is the cell key that the Set calls below use. The branch key here
            // must stay identical to the one in the row Set calls.
            payload.Columns.Add(new ReportColumnDefinition(LanguageManager.T("فرع/مركز التكلفة", "Branch"), LanguageManager.T("فرع/مركز التكلفة", "Branch / Cost Center"), ReportColumnKind.Text) { Width = 120, MinWidth = 90, PrintWeight = 0.9f });
            payload.Columns.Add(new ReportColumnDefinition(LanguageManager.T("حساب المصروف", "Expense Account"), LanguageManager.T("الرمز", "Code"), ReportColumnKind.Code) { Width = 100, PrintWeight = 0.8f });
            payload.Columns.Add(new ReportColumnDefinition(LanguageManager.T("طريقة الإهلاك", "Depreciation Method"), LanguageManager.T("الطريقة", "Method"), ReportColumnKind.Text) { Width = 110, MinWidth = 80, PrintWeight = 0.8f });
            payload.Columns.Add(ReportColumnDefinition.Amount(LanguageManager.T("صافي القيمة الدفترية", "Net Book Value"), LanguageManager.T("صافي الدفتري", "Net Book"), null, 140));
            for (int c = 0; c < spanMonths; c++)
            {
                // Key "Depr 0", "Depr 1", and so on. The header is the month in invariant "MMM yy"
                // form, such as "Mar 25".
                payload.Columns.Add(ReportColumnDefinition.Amount(LanguageManager.T("إهلاك ", "Depr ") + c.ToString(Inv), data.Months[c].ToString("MMM yy", Inv), LanguageManager.T("إهلاك الشهر", "Monthly depreciation"), 108));
            }
            // The total column's header depends on whether the horizon runs to end of life, but
            // its key stays the same.
            payload.Columns.Add(ReportColumnDefinition.Amount(LanguageManager.T("الإجمالي", "Total"), toEol ? LanguageManager.T("مجموع الأفق", "Horizon total") : LanguageManager.T("مجموع المدة", "Period total"), null, 150));
            payload.Columns.Add(new ReportColumnDefinition(LanguageManager.T("نهاية العمر", "End of Life"), LanguageManager.T("النهاية", "End"), ReportColumnKind.Text) { Width = 100, MinWidth = 84, PrintWeight = 0.7f });
            // Ordinal ordering compares character by character, so "A10" sorts before "A2".
            foreach (var row in data.Rows.OrderBy(r => r.AssetCode, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Tag keeps the service row attached to the grid row, and the asset code serves as
                // both row key and code.
                var leaf = new StatementRow(StatementRowKind.Leaf, row.AssetName, 0) { Key = row.AssetCode, Code = row.AssetCode, Tag = row };
                // An asset with no end-of-life month shows the shared empty marker instead of a
                // date.
                var line = leaf
                    .Set(LanguageManager.T("فرع/مركز التكلفة", "Branch"), row.CostCenterName)
                    .Set(LanguageManager.T("حساب المصروف", "Expense Account"), row.ExpenseAccountCode)
                    .Set(LanguageManager.T("طريقة الإهلاك", "Depreciation Method"), row.MethodCaption)
                    .Set(LanguageManager.T("صافي القيمة الدفترية", "Net Book Value"), row.NetBookValue)
                    .Set(LanguageManager.T("الإجمالي", "Total"), row.Total)
                    .Set(LanguageManager.T("نهاية العمر", "End of Life"), row.EndOfLifeMonth.HasValue ? row.EndOfLifeMonth.Value.ToString("MMM yy", Inv) : UiStrings.EmptyMarker());
                // A row with fewer monthly amounts than spanMonths gets 0 in the remaining
                // columns, so every row has a value under every month key.
                for (int c = 0; c < spanMonths; c++)
                {
                    leaf.Set(LanguageManager.T("إهلاك ", "Depr ") + c.ToString(Inv), c < row.MonthlyAmounts.Count ? row.MonthlyAmounts[c] : 0m);
                }
                payload.Rows.Add(leaf);
            }
            // grand total row
            List<decimal> totals = data.MonthTotals;
            // The caption counts assets from the service's AssetCount rather than from the number
            // of rows built here.
            var grand = new StatementRow(StatementRowKind.Grand, LanguageManager.T("الإجمالي: ", "Total: ") + data.AssetCount.ToString(Inv) + LanguageManager.T(" أصل", " asset(s)"), 0);
            // The total comes from the service's GrandTotal, while net book value is summed here
            // over the returned rows.
            grand.Set(LanguageManager.T("الإجمالي", "Total"), data.GrandTotal).Set(LanguageManager.T("صافي القيمة الدفترية", "Net Book Value"), data.Rows.Sum(r => r.NetBookValue));
            for (int c = 0; c < spanMonths; c++)
            {
                // Month totals are padded with 0 the same way as the leaf rows.
                grand.Set(LanguageManager.T("إهلاك ", "Depr ") + c.ToString(Inv), c < totals.Count ? totals[c] : 0m);
            }
            payload.Totals.Add(grand);
            return payload;
        }

        /// <summary>
        /// A payload without rows counts as no data.
        /// </summary>
        protected override bool HasData(ForecastReportData result) => result != null && result.Rows.Count > 0;

        protected override void ApplyResult(ReportQuery query, ForecastReportData result)
        {
            _grid.ShowCodeColumn = true;
            _grid.ShowDrillColumn = false;
            _grid.AmountFormat = ReportAmountFormat.FromDecimals(2, true, true);
            _grid.SetColumns(result.Columns);
            // An empty totals list is passed as null, so the grid is given no totals section.
            _grid.SetRows(result.Rows, result.Totals.Count > 0 ? result.Totals : null);
            var d = result.Data;
            // Each chip falls back to the empty marker or zero when the service result is missing.
            var chips = new List<ReportChip>
            {
                new ReportChip(LanguageManager.T("من شهر", "From"), LanguageManager.T("الفترة", "Period"), d == null ? UiStrings.EmptyMarker() : d.FromMonth.ToString("MMM yy", Inv), ReportChipTone.Neutral, null),
                new ReportChip(null, LanguageManager.T("إلى شهر", "To"), d == null ? UiStrings.EmptyMarker() : d.ToMonth.ToString("MMM yy", Inv), ReportChipTone.Neutral, null),
                new ReportChip(null, LanguageManager.T("الأصول", "Assets"), (d == null ? 0 : d.AssetCount).ToString(Inv), ReportChipTone.Neutral, null),
                new ReportChip(null, LanguageManager.T("إجمالي الإهلاك", "Total Depreciation"), (d == null ? 0m : d.GrandTotal).ToString("#,0.##", Inv), ReportChipTone.Info, null)
            };
            // The warning chip appears only when at least one asset was excluded.
            if (d != null && d.Skipped.Count > 0)
            {
                chips.Add(new ReportChip(LanguageManager.T("استثناءات", "Exclusions"), LanguageManager.T("خارج الحساب", "Excluded"), d.Skipped.Count.ToString(Inv), ReportChipTone.Warning, null));
            }
            // The cost-center chip is added only when a cost center with a positive id is
            // selected.
            if (query.CostCenterId > 0) chips.Add(new ReportChip(null, LanguageManager.T("فرع/مركز التكلفة", "Branch / Cost Center"), query.CostCenterName, ReportChipTone.Info, null));
            SetChips(chips);
            var messages = new List<ReportValidationMessage>();
            if (d != null)
            {
                foreach (string note in d.Notes)
                {
                    messages.Add(new ReportValidationMessage(ReportValidationStatus.Info, LanguageManager.T("ملاحظات الحساب", "Calculation Notes"), note));
                }
                // At most 15 exclusions are listed one by one. With 20 skipped, 15 lines are
                // followed by "And 5 more asset(s)."
                foreach (DepreciationForecastSkipped s in d.Skipped.Take(15))
                {
                    messages.Add(new ReportValidationMessage(ReportValidationStatus.Info, LanguageManager.T("استثناءات", "Exclusions"), s.AssetCode + " - " + s.AssetName + ": " + s.Reason));
                }
                if (d.Skipped.Count > 15)
                {
                    messages.Add(new ReportValidationMessage(ReportValidationStatus.Info, LanguageManager.T("استثناءات", "Exclusions"), LanguageManager.T("و ", "And ") + (d.Skipped.Count - 15).ToString(Inv) + LanguageManager.T(" أصل أخرى.", " more asset(s).")));
                }
            }
            // The overall status is Info regardless of how many notes or exclusions were
            // collected.
            Shell.SetValidation(new ReportValidationState(ReportValidationStatus.Info, messages, string.Empty));
            // The title gains a "from" month suffix only when result data exists.
            SetDynamicTitle(ReportTitle + (d == null ? string.Empty : LanguageManager.T(" — اعتباراً من ", " — from ") + d.FromMonth.ToString("MMM yy", Inv)));
        }

        /// <summary>
        /// Returns MaxMonthColumns for any text that is not a positive integer. Larger values pass
        /// through unchanged, and LoadData's column cap limits what is shown.
        /// </summary>
        private static int ParseMonths(string raw)
        {
            int parsed;
            if (!int.TryParse(raw, NumberStyles.Integer, Inv, out parsed) || parsed <= 0)
            {
                return MaxMonthColumns;
            }
            return parsed;
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                // Asks for landscape output because of the many month columns. The base request
                // may be null, in which case it is returned untouched.
                request.PreferLandscape = true;
            }
            return request;
        }
    }

    /// <summary>
    /// Carries what LoadData built over to ApplyResult: grid rows, the total row, the column set
    /// and the raw service result.
    /// </summary>
    internal sealed class ForecastReportData
    {
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Totals = new List<StatementRow>();
        // Report-owned column set (exact cell keys) — columns are
        // fixed columns + one per projected month, so the generic
        // DataGrid builder cannot know them at design time.
        public readonly List<ReportColumnDefinition> Columns = new List<ReportColumnDefinition>();
        /// <summary>
        /// Raw service result, set even when it has no rows. ApplyResult reads its months, counts,
        /// notes and exclusions.
        /// </summary>
        public DepreciationForecastResult Data;
    }
}
