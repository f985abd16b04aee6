/*
 * Builds the financial, cost-center, stock-movement and store-balance tabs of the dashboard
 * analysis, filling each tab's metrics, charts, notes and table. Each builder creates a state
 * object holding this service and the filter, and passes that object's loader methods to RunPart,
 * AddChartBlock or AddTableBlock together with the cancellation token. RunPart receives
 * tab.Failures and returns a result with Ok, Value, Reason and TraceCode, which decides how each
 * block is shown. The financial builder runs in a fixed order: fiscal year first, then the income
 * and balance-sheet steps, then a breakdown step only when both of those succeeded. All of these
 * steps share state.Financial. When a step fails, the blocks that depend on it are still added and
 * marked unavailable with that step's reason and trace code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        /// <summary>
        /// Produces six headline metrics, two statement charts, a monthly trend chart, a ratio
        /// chart, explanatory notes and a breakdown table. The two early returns leave the tab with
        /// metrics only, and the first also sets a table. Later code reads state.Financial after
        /// the apply steps run, so the dto must exist before they are called.
        /// </summary>
        private void BuildFinancialSection(DashboardTabView tab, DashboardAnalysisRequest request, DashboardFilterDto filter, CancellationToken token)
        {
            // The state object carries the service and filter into every loader delegate below, so
            // both fields must be set before the first RunPart call.
            FinancialContext state = new FinancialContext();
            state.Service = this;
            state.filter = filter;

            // Uses a fixed day/month/year pattern with the Inv provider, so captions and notes do
            // not change with the thread culture.
            string toDateText = state.filter.DateTo.ToString("dd/MM/yyyy", Inv);

            string caption = "حتى " + toDateText;

            // Fiscal-year selection gates everything else, and its Value is read only after Ok is
            // confirmed.
            var ctx = RunPart<FiscalYearInfo>(tab.Failures, "اختيار السنة المالية", "كود-1", state.CreateContext, token);

            // On a failed selection, all six metrics come from the shared label list so their
            // order matches the success path, and the table is marked unavailable with the same
            // reason and trace code. No notes or charts are added.
            if (!ctx.Ok)
            {
                foreach (string[] item in FinancialMetricLabels())
                {
                    tab.Metrics.Add(DashboardMetric.Unavailable(item[0], item[1], ctx.Reason, ctx.TraceCode));
                }
                tab.Table = new DashboardTableBlock { Title = "تفصيل القوائم المالية", State = DashboardValueState.Unavailable, StateText = ctx.Reason, TraceCode = ctx.TraceCode };
                return;
            }

            state.FiscalYear = ctx.Value;
            // A null result or a non-positive id means no fiscal year covers the filter range.
            // This is reported as not applicable rather than unavailable, with a note and no table
            // or charts.
            if (state.FiscalYear == null || state.FiscalYear.FiscalYearId <= 0)
            {
                foreach (string[] labels in FinancialMetricLabels())
                {
                    tab.Metrics.Add(DashboardMetric.NotApplicable(labels[0], labels[1], "لا توجد سنة مالية تغطّي الفترة المختارة"));
                }
                tab.Notes.Add("لا توجد سنة مالية تغطّي الفترة المختارة");
                return;
            }

            // Both dates are cut to .Date, so any time of day in the filter is dropped. The as-of
            // date is the end of the range.
            state.Financial = new DashboardFinancialDto
            {
                FiscalYearId = state.FiscalYear.FiscalYearId,
                FiscalYearName = state.FiscalYear.FiscalYearName,
                DateFrom = state.filter.DateFrom.Date,
                DateTo = state.filter.DateTo.Date,
                AsOfDate = state.filter.DateTo.Date
            };

            // The income and balance-sheet steps run one after the other, regardless of each
            // other's outcome, and each records its own failure. Their results are kept to decide
            // which metrics and charts are available.
            var statements = RunPart<bool>(tab.Failures, "القوائم المالية", "بنية2", state.ApplyIncomeSnapshot, token);
            var positionAttempt = RunPart<bool>(tab.Failures, "المركز المالي", "بنية-3", state.ApplyBalanceSheet, token);

            // Falls back to the numeric id, formatted with Inv, when the fiscal year has a blank
            // name, so the note never shows an empty year label.
            string fiscalYearLabel = string.IsNullOrWhiteSpace(state.FiscalYear.FiscalYearName)
                ? state.FiscalYear.FiscalYearId.ToString(Inv) : state.FiscalYear.FiscalYearName;
            tab.Notes.Add("يعرض التقرير الحركة الفعلية من الصفر " + caption + " لسنة " + fiscalYearLabel + "، فالأرقام ليست رصيداً افتتاحياً للسنة.");

            // Any store selection is called out because these figures are company-wide.
            if (request.IsStoreFiltered) tab.Notes.Add("أرقام القوائم المالية تخص الشركة كلها ولا تتأثر باختيار المخزن.");
            // Checks the failure list kept on the Financial dto itself, not tab.Failures, for this
            // key. The note is added even when the income step reported Ok.
            if (state.Financial.Failures.Has(new[] { "إيجار متبقي في زيرو" })) tab.Notes.Add("تعذّر حساب قتل الإيجار هذه الفترة، فبُنيت القوائم من جانب الجرد.");

            // Gross profit is computed here rather than read from the dto: Revenue minus
            // CostOfGoodsSold, passed through ToRoundedDecimal. For example, 1000 − 640 gives 360.
            // The trailing true marks the two profit figures.
            if (statements.Ok)
            {
                tab.Metrics.Add(BuildDecimalMetric("إيرادات الفترة", "الإيرادات", state.Financial.Revenue, "إجمالي مبيعات السنة المالية " + caption, false));
                tab.Metrics.Add(BuildDecimalMetric("إجمالي الربح", "إشاةر", ToRoundedDecimal(state.Financial.Revenue - state.Financial.CostOfGoodsSold), "الإيرادات بعد تكلفة البضاعة المباعة " + caption, true));
                tab.Metrics.Add(BuildDecimalMetric("صافي الربح", "إقلاع-2", state.Financial.NetProfit, "الإيرادات مطروحاً منها كل المصاريف " + caption, true));
            }
            else
            {
                // Unavailable metrics are built without the profit flag, so it is set by hand to
                // match the flags used on the success path.
                tab.Metrics.Add(DashboardMetric.Unavailable("إيرادات الفترة", "الإيرادات", statements.Reason, statements.TraceCode));
                DashboardMetric grossProfitMetric = DashboardMetric.Unavailable("إجمالي الربح", "إشاةر", statements.Reason, statements.TraceCode);
                grossProfitMetric.IsProfitFigure = true;
                tab.Metrics.Add(grossProfitMetric);
                DashboardMetric netProfitMetric = DashboardMetric.Unavailable("صافي الربح", "إقلاع-2", statements.Reason, statements.TraceCode);
                netProfitMetric.IsProfitFigure = true;
                tab.Metrics.Add(netProfitMetric);
            }

            // Balance-sheet figures are captioned with the as-of date only, because they are
            // positions at a point in time, not movements over the period.
            if (positionAttempt.Ok)
            {
                tab.Metrics.Add(BuildDecimalMetric("إجمالي الأصول", "نإوماؤ", state.Financial.TotalAssets, "من الميزانية العمومية " + toDateText, false));
                tab.Metrics.Add(BuildDecimalMetric("الخصوم", "كود-0", state.Financial.Liabilities, "من الميزانية العمومية " + toDateText, false));
                tab.Metrics.Add(BuildDecimalMetric("حقوق الملكية", "كود", state.Financial.Equity, "من الميزانية العمومية " + toDateText, false));
            }
            else
            {
                tab.Metrics.Add(DashboardMetric.Unavailable("إجمالي الأصول", "نإوماؤ", positionAttempt.Reason, positionAttempt.TraceCode));
                tab.Metrics.Add(DashboardMetric.Unavailable("الخصوم", "كود-0", positionAttempt.Reason, positionAttempt.TraceCode));
                tab.Metrics.Add(DashboardMetric.Unavailable("حقوق الملكية", "كود", positionAttempt.Reason, positionAttempt.TraceCode));
            }

            // Reset to false so that a skipped or failed breakdown counts the same way. The flag
            // then governs both statement charts and the table.
            state.collections = false;
            if (statements.Ok && positionAttempt.Ok)
            {
                // The breakdown runs only when both earlier steps succeeded, since it reads data
                // filled by both.
                var breakdown = RunPart<bool>(tab.Failures, "تفصيل القوائم", "تفصيل القوائم المالية", state.ApplyChartsAndRows, token);
                state.collections = breakdown.Ok;
                if (state.Financial.Failures.Has(new[] { "إيجار متبقي في زيرو" })) tab.Notes.Add("تعذّر تفصيل القتل هذه الفترة.");
            }

            // When the breakdown did not succeed, BuildChart receives null points. If the
            // statements step itself failed, its reason wins; otherwise the chart gets
            // BuildChart's generic unavailable text.
            tab.Charts.Add(BuildChart("القوائم المالية", "أقوى المصروفات", DashboardChartShape.HorizontalBars, state.collections ? state.Financial.IncomeBreakdown : null, statements, "القتل الموجود فعلاً في حركة هذه السنة المالية " + caption, "لم يُسجَّل أي قتل مصروفات."));
            // Same rule for the position chart, keyed on the balance-sheet result.
            tab.Charts.Add(BuildChart("المركز المالي", "ما تملك وما عليها", DashboardChartShape.HorizontalBars, state.collections ? state.Financial.FinancialPositionBreakdown : null, positionAttempt, "الأصول والخصوم على حالتها في " + toDateText, "لا توجد أصول أو خصوم مسجّلة."));

            // The trend chart has its own loader and is built even when the statements or position
            // steps failed. Value2 and Value3 feed the two revenue series; the third series reads
            // Value and is the only one flagged true.
            var trend = AddChartBlock(tab, "تطور الربح والخسارة", "رمز-2", DashboardChartShape.Columns, DashboardNumberKind.Money, state.TrendOrCached, token,
            new[]
            {
                    new DashboardSeries("الإيرادات", DashboardSeriesField.Value2, false),
                    new DashboardSeries("الإيراد المتراكم", DashboardSeriesField.Value3, false),
                    new DashboardSeries("الصافي", DashboardSeriesField.Value, true)
            });
            trend.Wide = true;
            trend.IsProfitFigure = true;
            trend.Basis = "الإيراد والربح الحقيقي ونقطة التعادل يحسب كل نقطة منها المحرك المالي على نفس نطاق السنة المالية (" + request.GrainCaption + ").";
            trend.EmptyText = "تعذّر تكوين النقاط الشهرية لهذه الفترة.";

            // Built directly instead of through a loader, because its points come from figures
            // already on state.Financial.
            var margins = new DashboardChartBlock
            {
                Key = "رمز-و",
                Title = "هوامش الربح والأصول السائلة",
                Shape = DashboardChartShape.HorizontalBars,
                NumberKind = DashboardNumberKind.Percent,
                Series = new List<DashboardSeries> { new DashboardSeries("النسبة", DashboardSeriesField.Value, false) },
                Basis = "نسبة صافي الربح من الإيرادات، ونسبة أرصدة الصندوق من الأصول.",
                EmptyText = "لا توجد نسب تحسب قسمة صحيحة على هذه البيانات."
            };
            // When both steps failed, the statements reason and trace code are shown, because the
            // statements check comes first.
            if (!statements.Ok || !positionAttempt.Ok)
            {
                margins.State = DashboardValueState.Unavailable;
                margins.StateText = !statements.Ok ? statements.Reason : positionAttempt.Reason;
                margins.TraceCode = !statements.Ok ? statements.TraceCode : positionAttempt.TraceCode;
            }
            else
            {
                // A null ratio produces no point. The two notes below explain a missing margin or
                // equity ratio by a non-positive denominator; the cash ratio gets no note.
                decimal? profitMargin = AnalyticsRatio.Percent(state.Financial.NetProfit, state.Financial.Revenue);
                decimal? equityRatio = AnalyticsRatio.Percent(state.Financial.Equity, state.Financial.TotalAssets);
                AddRatioPoint(margins, "هامش الربح", profitMargin, true);
                AddRatioPoint(margins, "الملكية إلى الأصول", equityRatio, false);
                AddRatioPoint(margins, "صندوق إلى أصول", AnalyticsRatio.Percent(state.Financial.CashAndEquivalents, state.Financial.TotalAssets), false);
                if (!profitMargin.HasValue) tab.Notes.Add("نسبة هامش الربح تحتاج إيراداً موجباً، لذلك تُركت دون رقم.");
                if (!equityRatio.HasValue) tab.Notes.Add("نسبة الملكية تحتاج إجمالي أصول موجباً، لذلك تُركت دون رقم.");
            }
            tab.Charts.Add(margins);

            // Without a successful breakdown no table is built. The trace code is taken from the
            // first failure matching the StartsWithPrefix predicate, and is null when none
            // matches.
            if (!state.collections)
            {
                // FirstOrDefault returns null when no failure matches, so the null-conditional
                // access leaves TraceCode null.
                var failure = tab.Failures.FirstOrDefault(DelegateCache.Instance.StartsWithPrefix);
                tab.Table = new DashboardTableBlock
                {
                    Title = "تفصيل القوائم المالية",
                    State = DashboardValueState.Unavailable,
                    StateText = "لا يمكن بناء جدول القوائم لأن حساب القتل فشل في هذه الفترة.",
                    TraceCode = failure?.TraceCode
                };
                return;
            }

            // Cell values must be added in this column order. The two bool columns carry per-row
            // flags and are not listed among the displayed Columns below.
            DataTable table = new DataTable();
            table.Columns.Add("البند", typeof(string));
            table.Columns.Add("القائمة", typeof(string));
            table.Columns.Add("القيمة", typeof(decimal));
            table.Columns.Add("مصدر الرقم", typeof(string));
            table.Columns.Add("تكلفة", typeof(bool));
            table.Columns.Add("ربح", typeof(bool));
            // A null Rows list is treated as empty and null rows are skipped. Null strings become
            // empty text, so those cells never hold DBNull.
            foreach (DashboardFinancialRowDto row in state.Financial.Rows ?? new List<DashboardFinancialRowDto>())
            {
                if (row != null)
                {
                    table.Rows.Add(row.ItemName ?? string.Empty, row.Statement ?? string.Empty, row.Amount, row.SourceNote ?? string.Empty, row.IsCostFigure, row.IsProfitFigure);
                }
            }
            // The Value column is declared as Money. The item column is shown through CaptionKey
            // rather than the Columns list.
            tab.Table = new DashboardTableBlock
            {
                Title = "تفصيل القوائم المالية",
                CaptionKey = "البند",
                CaptionHeader = "عنوان البند",
                Rows = table,
                Basis = "الإيرادات والمصاريف " + caption + "، أما الأصول والخصوم والملكية فعلى حالتها في " + toDateText,
                EmptyText = "لا توجد بنود مالية لهذه الفترة.",
                Columns = new List<DashboardTableColumn>
                {
                    new DashboardTableColumn("القائمة", "قائمة", DashboardColumnKind.Text),
                    new DashboardTableColumn("القيمة", "المبلغ", DashboardColumnKind.Money),
                    new DashboardTableColumn("مصدر الرقم", "من أين جاء الرقم", DashboardColumnKind.Text)
                }
            };
        }

        /// <summary>
        /// Creates a single-series money chart whose one series takes the chart title. A failed
        /// part takes precedence over missing points, and points are assigned only when the part
        /// succeeded and points is non-null.
        /// </summary>
        private static DashboardChartBlock BuildChart(string key, string title, DashboardChartShape shape, List<DashboardChartPointDto> points, PartResult<bool> part, string basis, string emptyText)
        {
            DashboardChartBlock result = new DashboardChartBlock
            {
                Key = key,
                Title = title,
                Shape = shape,
                NumberKind = DashboardNumberKind.Money,
                Series = new List<DashboardSeries> { new DashboardSeries(title, DashboardSeriesField.Value, false) },
                Basis = basis,
                EmptyText = emptyText
            };
            if (!part.Ok)
            {
                result.State = DashboardValueState.Unavailable;

                result.StateText = part.Reason;

                result.TraceCode = part.TraceCode;
            }
            else if (points == null)
            {
                result.State = DashboardValueState.Unavailable;
                result.StateText = "تعذّر احتساب البند.";
            }
            else
            {
                result.Points = points;
            }
            return result;
        }

        /// <summary>
        /// Holds six label/key pairs in the same order the success path adds its metrics, so
        /// failure paths produce an identical metric layout.
        /// </summary>
        private static IEnumerable<string[]> FinancialMetricLabels()
        {
            return new string[][]
            {
                new string[2] { "إيرادات الفترة", "الإيرادات" },
                new string[2] { "إجمالي الربح", "إشاةر" },
                new string[2] { "صافي الربح", "إقلاع-2" },
                new string[2] { "إجمالي الأصول", "نإوماؤ" },
                new string[2] { "الخصوم", "كود-0" },
                new string[2] { "حقوق الملكية", "كود" }
            };
        }

        /// <summary>
        /// Skips null ratios entirely, so a missing ratio leaves no bar rather than a zero bar.
        /// </summary>
        private static void AddRatioPoint(DashboardChartBlock chart, string label, decimal? value, bool isProfitFigure)
        {
            if (!value.HasValue)
            {
                return;
            }
            // Math.Round with two places uses the default to-even midpoint rule. For example,
            // 12.345 becomes 12.34 and 12.355 becomes 12.36.
            chart.Points.Add(new DashboardChartPointDto
            {
                Label = label,
                Value = Math.Round(value.Value, 2),
                IsProfitFigure = isProfitFigure
            });
        }

        /// <summary>
        /// Loads the cost-center rows once through RunPart. All four metrics, five charts and the
        /// table are then derived in memory from that single list, so no later block can fail on
        /// its own.
        /// </summary>
        private void BuildSalesSection(DashboardTabView tab, DashboardAnalysisRequest request, DashboardFilterDto filter, CancellationToken token)
        {
            ProjectRowsContext state = new ProjectRowsContext();
            state.Service = this;
            state.filter = filter;
            string period = FormatPeriod(state.filter.DateFrom, state.filter.DateTo);
            var items = RunPart<List<ProjectRow>>(tab.Failures, "اختيار شركة أو مركز التكلفة", "رمز-ا", state.LoadProfitRows, token);
            // On a failed load, four unavailable metrics and an unavailable table are added, and
            // the method returns before any chart is created.
            if (!items.Ok)
            {
                foreach (string[] item in new string[][]
                {
                    new string[2] { "عدد المراكز", "غماإ-2" },
                    new string[2] { "العقود", "غماء-2" },
                    new string[2] { "إجمالي المصروفات", "إإكةا" },
                    new string[2] { "صافي الربح", "إقلاع-2" }
                })
                {
                    tab.Metrics.Add(DashboardMetric.Unavailable(item[0], item[1], items.Reason, items.TraceCode));
                }
                tab.Table = new DashboardTableBlock
                {
                    Title = "تفصيل العقود والمراكز",
                    State = DashboardValueState.Unavailable,
                    StateText = items.Reason,
                    TraceCode = items.TraceCode
                };
                return;
            }
            // A null list is treated as empty. An empty list still yields metrics, each summing to
            // zero, and charts that show their empty text.
            var projects = items.Value ?? new List<ProjectRow>();
            if (projects.Count == 0)
            {
                tab.Notes.Add("لا توجد عقود أو مراكز في النطاق المختار.");
            }
            if (request.IsStoreFiltered)
            {
                tab.Notes.Add("المصروفات لا تخص مخزناً بعينه؛ فرسالة المخزن لا تقلل منها");
            }
            // Each metric is a plain sum over all rows using cached delegates. Only the last one,
            // built from net profit, is flagged as a profit figure.
            tab.Metrics.Add(BuildDecimalMetric("عدد المراكز", "غماإ-2", projects.Sum(DelegateCache.Instance.GetRevenue), "إجمالي الإيرادات التي أدخلت في مراكز التكلفة " + period, false));
            tab.Metrics.Add(BuildDecimalMetric("العقود", "غماء-2", projects.Sum(DelegateCache.Instance.GetExpenses), "إجمالي المصروفات التي أدخلت في مراكز التكلفة " + period, false));
            tab.Metrics.Add(BuildDecimalMetric("إجمالي المصروفات", "إإكةا", projects.Sum(DelegateCache.Instance.GetWipBalance), "مدفوع من الصندوق حتى " + state.filter.DateTo.ToString("dd/MM/yyyy", Inv), false));
            tab.Metrics.Add(BuildDecimalMetric("صافي الربح", "إقلاع-2", projects.Sum(DelegateCache.Instance.GetNetProfit), "الإيرادات ناقص المصروفات " + period, true));
            // Takes the top eight by net profit, descending. OrderByDescending is stable, so ties
            // keep load order.
            tab.Charts.Add(CreateChartBlock("أفضل 8 بالربح", "رمز-ولk", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money,
                projects.OrderByDescending(DelegateCache.Instance.GetNetProfitAmount).Take(8).Select(DelegateCache.Instance.BuildCenterProfitPoint),
                true, "الإيرادات والمصاريف في الفترة المختارة.", "لا توجد عقود أو مراكز لعرضها."));
            // Takes the bottom eight by ascending net profit. With fewer than sixteen rows the two
            // charts share entries; for example, with five rows both show all five, in opposite
            // order.
            tab.Charts.Add(CreateChartBlock("أضعف 8 بالربح", "رمز-ولو", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money,
                projects.OrderBy(DelegateCache.Instance.GetNetProfitValue).Take(8).Select(DelegateCache.Instance.BuildCenterProfitChartPoint),
                true, "الإيرادات والمصاريف في الفترة المختارة.", "لا توجد عقود أو مراكز لعرضها."));
            // Only rows passing HasExpenses are ranked, so centers without expenses never take a
            // donut slice. At most eight slices are shown.
            tab.Charts.Add(CreateChartBlock("توزيع المصروفات حسب المركز", "رمز-ووا", DashboardChartShape.Donut, DashboardNumberKind.Money,
                projects.Where(DelegateCache.Instance.HasExpenses).OrderByDescending(DelegateCache.Instance.GetExpenseAmount).Take(8).Select(DelegateCache.Instance.BuildCenterExpensePoint),
                false, "القتل الحقيقي المرتبط بهذا المركز في الفترة المختارة.", "لا توجد مصروفات مرتبطة بمركز تكلفة في هذه الفترة."));
            // Ranks by completion percent and keeps eight points, shown as percentages.
            tab.Charts.Add(CreateChartBlock("الرقم الاسترشادي", "رمز-ge", DashboardChartShape.HorizontalBars, DashboardNumberKind.Percent,
                projects.OrderByDescending(DelegateCache.Instance.GetCompletionPercent).Take(8).Select(DelegateCache.Instance.BuildCompletionPoint),
                false, "(صافي الربح ÷ قيمة العقد) — قيمة العقد الخاصة بالمركز إن حُدّدت وإلا إجمالي العقود إن وُجد", "لا توجد عقود أو مراكز لعرضها."));
            // Builds one point per status group. LINQ GroupBy keeps groups in order of first
            // appearance in the list.
            tab.Charts.Add(CreateChartBlock("توزيع العقود حسب حالتها", "رمز-gص", DashboardChartShape.Donut, DashboardNumberKind.Count,
                projects.GroupBy(DelegateCache.Instance.GetProjectStatus).Select(DelegateCache.Instance.CountCentersPerStatus),
                false, "عدد العقود في كل حالة في الفترة المختارة.", "لا توجد عقود أو مراكز لعرضها."));
            // One row per loaded project, with no cap, unlike the charts. Values are added in the
            // column order declared here.
            DataTable projectTable = new DataTable();
            projectTable.Columns.Add("المركز", typeof(string));
            projectTable.Columns.Add("العقد", typeof(string));
            projectTable.Columns.Add("قيمة العقد", typeof(decimal));
            projectTable.Columns.Add("الحالة", typeof(string));
            projectTable.Columns.Add("نسبة الإنجاز", typeof(decimal));
            projectTable.Columns.Add("الإيرادات", typeof(decimal));
            projectTable.Columns.Add("المصروفات", typeof(decimal));
            projectTable.Columns.Add("تكلفة تحت التنفيذ", typeof(decimal));
            projectTable.Columns.Add("صافي الربح", typeof(decimal));
            foreach (ProjectRow project in projects)
            {
                // Null text fields are replaced with empty strings, while numeric fields are
                // copied as they are.
                projectTable.Rows.Add(project.CenterName ?? string.Empty, project.ContractNo ?? string.Empty, project.ContractValue, project.ProjectStatus ?? string.Empty, project.CompletionPercent, project.Revenue, project.Expenses, project.WipBalance, project.NetProfit);
            }
            tab.Table = new DashboardTableBlock
            {
                Title = "تفصيل العقود والمراكز",
                CaptionKey = "المركز",
                CaptionHeader = "اسم المركز",
                Rows = projectTable,
                Basis = "إن عدّدت القيم في بطاقة العقود ظهر مركزٌ مستقلٌّ لكل عقد، وإلا ظهرت مراكز التكلفة كما هي بنفس قيمها وهوامشها والإنجاز.",
                EmptyText = "لا توجد عقود أو مراكز في النطاق المختار.",
                Columns = new List<DashboardTableColumn>
                {
                    new DashboardTableColumn("العقد", "رقم العقد", DashboardColumnKind.Text),
                    new DashboardTableColumn("قيمة العقد", "القيمة", DashboardColumnKind.Money),
                    new DashboardTableColumn("الحالة", "الحالة", DashboardColumnKind.Text),
                    new DashboardTableColumn("نسبة الإنجاز", "نإ%", DashboardColumnKind.Percent),
                    new DashboardTableColumn("الإيرادات", "الإيرادات", DashboardColumnKind.Money),
                    new DashboardTableColumn("المصروفات", "المصروفات", DashboardColumnKind.Money),
                    new DashboardTableColumn("تكلفة تحت التنفيذ", "تإت", DashboardColumnKind.Money),
                    new DashboardTableColumn("صافي الربح", "الصافي", DashboardColumnKind.Money)
                    {
                        IsProfitFigure = true
                    }
                }
            };
        }

        /// <summary>
        /// Builds three independent blocks, each with its own loader. One failing block does not
        /// stop the others, and there is no early return.
        /// </summary>
        private void BuildExpenseSection(DashboardTabView tab, DashboardAnalysisRequest request, DashboardFilterDto filter, CancellationToken token)
        {
            ExpenseReportState state = new ExpenseReportState();
            state.Service = this;
            state.filter = filter;
            // The suffix is appended to the chart basis and table basis texts only when a store is
            // selected.
            string storeSuffix = (request.IsStoreFiltered ? " — للمخزن المختار فقط." : string.Empty);
            DashboardChartBlock firstChart = AddChartBlock(tab, "صافي حركة المخزون بالشهر", "رمز-د", DashboardChartShape.Columns, DashboardNumberKind.Money, state.LoadMainChart, token,
                new[]
                {
                    new DashboardSeries("الكمية", DashboardSeriesField.Value2, false),
                    new DashboardSeries("حركات", DashboardSeriesField.Value3, false),
                    new DashboardSeries("الصافي", DashboardSeriesField.Value, true)
                });
            firstChart.Wide = true;
            // The basis text embeds the joined prefixes from JoinedCashPrefixes and the request
            // grain caption.
            firstChart.Basis = "من الحسابات " + JoinedCashPrefixes() + " (" + request.GrainCaption + ") — صافي حركة = وارد − منصرف، ويُستبعد ما ليس وارداً ولا منصرفاً" + storeSuffix;
            firstChart.EmptyText = "لا توجد حركات مخزنية في الفترة المختارة.";
            // Passes no series definitions, leaving the series setup of this donut to
            // AddChartBlock.
            DashboardChartBlock secondChart = AddChartBlock(tab, "صافي الحركة بحسب النوع", "رمز-الوةد", DashboardChartShape.Donut, DashboardNumberKind.Money, state.LoadSecondaryChart, token, Array.Empty<DashboardSeries>());
            secondChart.Basis = "الأرصدة الصافية على نفس نطاق المخزون والوقت المختار.";
            secondChart.EmptyText = "لا يوجد أقل من حركة بالنوع موجودة في البيانات";
            // The table block returned by AddTableBlock, which also receives the tab, becomes the
            // tab's table.
            tab.Table = AddTableBlock(tab, "تفصيل قيمة حركة المخزون", "بنية-5", "قيمة الحركة", "paymentWordsEtcetera", state.LoadRows, token, "البيانات للفترة المختارة" + storeSuffix, "لا توجد حركات مخزنية في الفترة المختارة.",
                new[]
                {
                    new DashboardTableColumn("الوارد", "الوارد", DashboardColumnKind.Money),
                    new DashboardTableColumn("المنصرف", "المنصرف", DashboardColumnKind.Money)
                });
        }

        /// <summary>
        /// All three blocks share one basis string built from the end date of the filter, so they
        /// describe the same point in time.
        /// </summary>
        private void BuildTrendSection(DashboardTabView tab, DashboardAnalysisRequest request, DashboardFilterDto filter, CancellationToken token)
        {
            ProjectChartContext state = new ProjectChartContext();
            state.Service = this;
            state.filter = filter;
            string basis = "الأرصدة الفعلية القائمة في " + state.filter.DateTo.ToString("dd/MM/yyyy", Inv) + "، وفرق الجرد مقارنة بحركة البضاعة.";
            // A single series mapped to Value.
            DashboardChartBlock firstChart = AddChartBlock(tab, "أعلى الخزن قيمةً بالرصيد", "بنية-Å", DashboardChartShape.Columns, DashboardNumberKind.Money, state.LoadCostCenterChart, token,
                new[] { new DashboardSeries("قيمة المخزون", DashboardSeriesField.Value, false) });
            firstChart.Basis = basis;
            firstChart.EmptyText = "لا توجد خزن مسجّلة.";
            // Passes no series definitions, as in the other section charts.
            DashboardChartBlock secondChart = AddChartBlock(tab, "فروق الجرد حسب المخزن", "بعة إس", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money, state.LoadStatusChart, token, Array.Empty<DashboardSeries>());
            secondChart.Basis = basis;
            secondChart.EmptyText = "لا توجد خزن مسجّلة.";
            // Five numeric columns declared with the Money kind.
            tab.Table = AddTableBlock(tab, "حالة الجرد لكل مخزن", "رمز-ةوش", "مخزن", "Store", state.LoadProjectTable, token, basis, "لا توجد خزن مسجّلة.",
                new[]
                {
                    new DashboardTableColumn("عدد الأصناف", "الأصناف", DashboardColumnKind.Money),
                    new DashboardTableColumn("الكمية", "الكمية", DashboardColumnKind.Money),
                    new DashboardTableColumn("قيمة المخزون", "قيم المخزون", DashboardColumnKind.Money),
                    new DashboardTableColumn("الجرد الأخير", "الجرد الأخير", DashboardColumnKind.Money),
                    new DashboardTableColumn("الإجمالي", "الإجمالي", DashboardColumnKind.Money)
                });
        }

        /// <summary>
        /// Follows the same three-block pattern: two bar charts and a table, each loaded by its own
        /// state method.
        /// </summary>
        private void BuildProfitabilitySection(DashboardTabView tab, DashboardAnalysisRequest request, DashboardFilterDto filter, CancellationToken token)
        {
            OutstandingState state = new OutstandingState();
            state.Service = this;
            state.filter = filter;
            DashboardChartBlock firstChart = AddChartBlock(tab, "أعلى الخزن رصيداً", "بنية-ر1", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money, state.LoadRevenueChart, token, Array.Empty<DashboardSeries>());
            firstChart.Basis = "أرصدة الخزن على نطاق الفترة المختارة.";
            firstChart.EmptyText = "لا توجد أرصدة لعرضها.";
            DashboardChartBlock secondChart = AddChartBlock(tab, "أدنى الخزن رصيداً", "بنية-ر2", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money, state.LoadExpenseChart, token, Array.Empty<DashboardSeries>());
            secondChart.Basis = "أرصدة الخزن على نطاق الفترة المختارة.";
            secondChart.EmptyText = "لا توجد خزن مسجّلة.";
            // The table declares one Count column, four Money columns and one Date column.
            tab.Table = AddTableBlock(tab, "أرصدة الخزن", "بنية-ر3", "مخزن", "Store", state.LoadRevenueTable, token, "أرصدة كل مخزن في الفترة المختارة.", "لا توجد أرصدة لعرضها.",
                new[]
                {
                    new DashboardTableColumn("عدد الأصناف", "الأصناف", DashboardColumnKind.Count),
                    new DashboardTableColumn("الإجمالي", "الإجمالي", DashboardColumnKind.Money),
                    new DashboardTableColumn("الرصيد", "الرصيد", DashboardColumnKind.Money),
                    new DashboardTableColumn("قيمة الرصيد", "قيمة المخزون", DashboardColumnKind.Money),
                    new DashboardTableColumn("الفروقات", "الفروقات", DashboardColumnKind.Money),
                    new DashboardTableColumn("تاريخ آخر جرد", "آخر جرد", DashboardColumnKind.Date)
                });
        }

        /// <summary>
        /// Follows the same three-block pattern, with basis texts that describe end-of-period
        /// values.
        /// </summary>
        private void BuildAgingSection(DashboardTabView tab, DashboardAnalysisRequest request, DashboardFilterDto filter, CancellationToken token)
        {
            AgingState state = new AgingState();
            state.Service = this;
            state.filter = filter;
            DashboardChartBlock firstChart = AddChartBlock(tab, "أعلى المخزون من الفروقات", "بنية-بإى", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money, state.LoadCashChart, token, Array.Empty<DashboardSeries>());
            firstChart.Basis = "الفروقات القائمة في نهاية الفترة المختارة.";
            firstChart.EmptyText = "لا يوجد مخزون مسجّل.";
            DashboardChartBlock secondChart = AddChartBlock(tab, "أعلى الخزن قيمةً", "بنية-بورد", DashboardChartShape.HorizontalBars, DashboardNumberKind.Money, state.LoadTrendChart, token, Array.Empty<DashboardSeries>());
            secondChart.Basis = "قيم الخزن في نهاية الفترة المختارة.";
            secondChart.EmptyText = "لا توجد خزن مسجّلة.";
            // The table uses the same column layout as the store-balance table above.
            tab.Table = AddTableBlock(tab, "أعلى الخزن وأعلى المخزون قيمةً", "بنية-أمريك", "مخزن", "المخزن", state.LoadStatementTable, token, "الأرصدة والفروقات لكل مخزن في نهاية الفترة المختارة.", "لا يوجد مخزون مسجّل.",
                new[]
                {
                    new DashboardTableColumn("عدد الأصناف", "الأصناف", DashboardColumnKind.Count),
                    new DashboardTableColumn("الإجمالي", "الإجمالي", DashboardColumnKind.Money),
                    new DashboardTableColumn("الرصيد", "الرصيد", DashboardColumnKind.Money),
                    new DashboardTableColumn("قيمة الرصيد", "قيمة المخزون", DashboardColumnKind.Money),
                    new DashboardTableColumn("الفروقات", "الفروقات", DashboardColumnKind.Money),
                    new DashboardTableColumn("تاريخ آخر جرد", "آخر جرد", DashboardColumnKind.Date)
                });
        }
    }
}
