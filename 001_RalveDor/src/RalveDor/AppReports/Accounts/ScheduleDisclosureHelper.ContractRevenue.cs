/*
 * Builds four contract revenue disclosure tables as DataTables: a revenue movement and contract
 * position matrix, a current-versus-comparative results table, a remaining performance obligation
 * maturity table, and a provision movement table. The first two load cumulative per-project
 * figures with LoadLedgerFigures at two dates and treat the difference as the period's movement.
 * Each builder collects MatrixDisclosureRow items under a running sort counter and passes them,
 * with the column headers, to MatrixDisclosureDataTableFactory. It then stores date labels and a
 * visual profile in the result's ExtendedProperties. Income statement results come from
 * IncomeStatementComparisonService, and provision movements come from a parameterized MySQL query
 * over journal lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        #region الجدول 9 — إفصاح الإيرادات

        /// <summary>
        /// إفصاح مركز العقود وحركة الإيرادات بين أول الفترة وتاريخ المركز.
        /// </summary>
        /// <param name="closeDate">نهاية الفترة المفتوحة (تاريخ المركز).</param>
        private DataTable BuildScheduleDisclosure(int fnYear, DateTime closeDate, DateTime? currentPeriodStartDate)
        {
            // The snapshot holds the closing figures, the opening figures keyed by CenterId, and
            // the sort counter. The row helpers below all receive it by reference.
            var snapshot = new LedgerSnapshot();
            string[] headers = { "البند", "الإجمالي", "الحركة" };
            var rows = new List<MatrixDisclosureRow>();
            // The counter starts at 0, so the first row built with ++snapshot.sort gets sort order
            // 1.
            snapshot.sort = 0;

            // The opening snapshot is taken one day before the period begins, so that it includes
            // everything posted up to the end of the previous day.
            DateTime openDate;
            // Without a period start, the opening snapshot is the day before the fiscal year
            // start. With one, the opening snapshot is the day before the start date.
            if (!currentPeriodStartDate.HasValue)
            {
                // For example, a fiscal year starting on the first of a month puts the opening
                // date on the last day of the previous month.
                var yearStart = GetFiscalYearStart(fnYear).Date;
                openDate = yearStart.AddDays(-1);
            }
            else
            {
                openDate = currentPeriodStartDate.Value.Date.AddDays(-1);
            }

            // The closing figures stay a sequence that is iterated later, while the opening
            // figures are indexed by CenterId for lookup per project. ToDictionary throws if
            // LoadLedgerFigures returns the same CenterId twice.
            snapshot.close = LoadLedgerFigures(closeDate);
            snapshot.open = LoadLedgerFigures(openDate).ToDictionary(x => x.CenterId);

            // The placeholder table is returned only when neither date has any project. If just
            // one side is empty, the full table is built with that side treated as absent.
            if (snapshot.close.Count == 0 && snapshot.open.Count == 0)
            {
                rows.Add(new MatrixDisclosureRow { Description = "لا توجد بيانات.", SortOrder = ++snapshot.sort, RowType = MatrixDisclosureRowTypes.DataRow });
                return MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            }

            // These local selectors are passed as row selectors, the same way the inline lambdas
            // below are.
            decimal Revenue(ProjectLedgerFigures row) => row.ContractRevenue;
            decimal Cost(ProjectLedgerFigures row) => row.BilledToDate;

            // Header and summary rows share snapshot.sort, so the order of these Add calls is the
            // display order of the rows.
            rows.Add(CreateHeaderRow(ref snapshot.sort, "الجدول 5:—حركة الإيرادات وتمرير الربح المضاف"));
            rows.Add(CreateSummaryRow("أرصدة العملاء", row => row.CustomerBalance, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("صافي أصول العقود", row => row.ContractAssetNet, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("صافي التزامات العقود", row => row.ContractLiabilityNet, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("المحتجزات المدينة", row => row.RetentionReceivableBalance, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateHeaderRow(ref snapshot.sort, "الجدول 6: الإيرادات والفوترة"));
            rows.Add(CreateSummaryRow("الإيرادات المعترف بها", Revenue, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("رصيد الفوترة", row => row.BillingBalance, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("الدفعات المقدمة", row => row.AdvancesBalance, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("المفوتر حتى تاريخه", Cost, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateSummaryRow("صافي مركز العقود", row => row.NetContractPosition, MatrixDisclosureRowTypes.GrandTotalRow, ref snapshot));

            // These totals are recomputed directly from the two figure sets rather than taken from
            // the summary rows. Only projects present at the closing date contribute; a project
            // found only in the opening snapshot adds nothing.
            decimal currentRevenue = 0m, currentMargin = 0m, currentCost = 0m;
            foreach (var row in snapshot.close)
            {
                // A project that is new since the opening date has no previous figures, so its
                // whole cumulative amount counts as movement.
                var prev = snapshot.open.TryGetValue(row.CenterId, out var old) ? old : null;
                decimal deltaRevenue = row.ContractRevenue - (prev == null ? 0m : prev.ContractRevenue);
                currentRevenue += deltaRevenue;
                currentCost += row.BilledToDate - (prev == null ? 0m : prev.BilledToDate);
                // Margin is added only for existing projects whose revenue grew, capped at the
                // opening contract liability. Example: a liability of 300 and a revenue increase
                // of 500 add 300; a liability of 800 with the same increase adds 500. A negative
                // opening liability makes Math.Min negative, which reduces the total.
                if (prev != null && deltaRevenue > 0m)
                    currentMargin += Math.Min(prev.ContractLiabilityNet, deltaRevenue);
            }
            rows.Add(CreateHeaderRow(ref snapshot.sort, "الجزء الثاني: إفصاحات مشتركة للإيرادات والمصروفات"));
            rows.Add(CreateAmountRow("إيرادات عقود العام", currentRevenue, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateAmountRow("تمرير الربح المضاف كإيراد", currentMargin, MatrixDisclosureRowTypes.DataRow, ref snapshot));
            rows.Add(CreateAmountRow("تكاليف العقود المتكبدة", currentCost, MatrixDisclosureRowTypes.DataRow, ref snapshot));

            var result = MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            // Both date labels are written after the table is created because they are attached as
            // table metadata, not as rows.
            result.ExtendedProperties["accounts.round.opening.date"] = FormatAsOfLabel(openDate);
            result.ExtendedProperties["accounts.round.closing.date"] = FormatAsOfLabel(closeDate);
            result.ExtendedProperties["accounts.visual.profile"] = "الإيرادات";
            return result;
        }

        /// <summary>
        /// جدول نتائج العقود: الإيراد المعترف به ونتيجة المشاريع من بيان الدخل، مع التفصيل لكل عقد ولكل عميل
        /// ومقارنة بسنة أخرى عند توفرها.
        /// </summary>
        private DataTable BuildComparativeDisclosure(int fnYear, int? comparisonFnYear, DateTime currentAsOfDate, DateTime? previousAsOfDate, int costCenterId = 0)
        {
            string[] headers = { "الفترة الحالية", "الفترة المقارنة" };
            var rows = new List<MatrixDisclosureRow>();
            int sort = 0;
            // A comparison column is shown only when a positive comparison year and a comparison
            // date are both supplied. Otherwise every comparative cell below is null.
            bool hasComparison = comparisonFnYear.HasValue && comparisonFnYear.Value > 0 && previousAsOfDate.HasValue;

            // Movements run from the fiscal year start to the as-of date. The cumulative figures
            // at the end date are returned as well, for the project codes, names and customers
            // used below.
            Dictionary<int, decimal> currentByProject = ComputeRevenueMovements(GetFiscalYearStart(fnYear).Date, currentAsOfDate, out Dictionary<int, ProjectLedgerFigures> currentFigures);
            var previousFigures = new Dictionary<int, ProjectLedgerFigures>();
            Dictionary<int, decimal> previousByProject = hasComparison
                ? ComputeRevenueMovements(GetFiscalYearStart(comparisonFnYear.Value).Date, previousAsOfDate.Value, out previousFigures)
                : new Dictionary<int, decimal>();

            // When filtering to one cost center, every other project is removed from the movement
            // dictionaries. The keys are copied with ToList first because removing entries while
            // enumerating the dictionary would throw. The figure dictionaries are left unfiltered.
            if (costCenterId > 0)
            {
                foreach (int projectId in currentByProject.Keys.Where(id => id != costCenterId).ToList())
                    currentByProject.Remove(projectId);
                foreach (int projectId in previousByProject.Keys.Where(id => id != costCenterId).ToList())
                    previousByProject.Remove(projectId);
            }

            // The same costCenterId is passed to the income statement, so the results figure
            // follows the same project filter as the revenues.
            decimal currentResults = GetIncomeStatementAmount(fnYear, currentAsOfDate, costCenterId);
            decimal? previousResults = hasComparison
                ? GetIncomeStatementAmount(comparisonFnYear.Value, previousAsOfDate.Value, costCenterId)
                : (decimal?)null;
            decimal currentRevenue = currentByProject.Values.Sum();
            decimal previousRevenue = previousByProject.Values.Sum();
            // The "no contracts" table is returned only when both periods have no figures and both
            // revenue sums are zero.
            if (currentFigures.Count == 0 && previousFigures.Count == 0 && currentRevenue == 0m && previousRevenue == 0m)
            {
                rows.Add(new MatrixDisclosureRow { Description = "لا توجد عقود.", SortOrder = ++sort, RowType = MatrixDisclosureRowTypes.DataRow });
                return MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            }

            rows.Add(CreateHeaderRow(ref sort, "جدول النتائج — بيان الدخل"));
            rows.Add(CreateMatrixRow(ref sort, string.Empty, "الإيراد المعترف به حسب الإنجاز", MatrixDisclosureRowTypes.DataRow,
                new[] { MakeValueEntry("الفترة الحالية", currentRevenue),
                        MakeValueEntry("الفترة المقارنة", hasComparison ? previousRevenue : (decimal?)null) }));
            // The cost row is derived, not read: project result minus recognised revenue. Example:
            // a result of 200 and revenue of 1,000 give 200 − 1,000 = −800.
            rows.Add(CreateMatrixRow(ref sort, string.Empty, "تكاليف العقود المحمّلة", MatrixDisclosureRowTypes.DataRow,
                new[] { MakeValueEntry("الفترة الحالية", currentResults - currentRevenue),
                        MakeValueEntry("الفترة المقارنة", hasComparison ? previousResults.Value - previousRevenue : (decimal?)null) }));

            // FigureFor prefers the current period's figures and falls back to the comparative
            // ones. It throws KeyNotFoundException for an id in neither, which HasProjectActivity
            // screens out before any lookup.
            bool HasProjectActivity(int id) => currentFigures.ContainsKey(id) || previousFigures.ContainsKey(id);
            ProjectLedgerFigures FigureFor(int id) => currentFigures.TryGetValue(id, out var figures) ? figures : previousFigures[id];
            string CustomerNameOf(int id) => FigureFor(id).CustomerName;

            // The union keeps a project that had movement in only one of the two periods; its
            // missing side shows as 0.
            var projects = currentByProject.Keys.Union(previousByProject.Keys).Where(HasProjectActivity).ToList();
            if (projects.Count > 0)
            {
                rows.Add(CreateHeaderRow(ref sort, "تفصيل عقود الخدمة"));
                // Ordinal ordering on CenterCode sorts codes by character value, so "10" comes
                // before "9".
                foreach (int projectId in projects.OrderBy(id => FigureFor(id).CenterCode, StringComparer.Ordinal))
                {
                    ProjectLedgerFigures figures = FigureFor(projectId);
                    rows.Add(CreateMatrixRow(ref sort, figures.CenterCode, figures.CenterName, MatrixDisclosureRowTypes.DataRow,
                        new[] { MakeValueEntry("الفترة الحالية", currentByProject.TryGetValue(projectId, out var current) ? current : 0m),
                                MakeValueEntry("الفترة المقارنة", hasComparison ? (previousByProject.TryGetValue(projectId, out var previous) ? previous : 0m) : (decimal?)null) }));
                }

                rows.Add(CreateHeaderRow(ref sort, "التفصيل حسب العميل"));
                // Projects are grouped by customer name string, so two customers with the same
                // name share a row. Each group sums its projects' movements for each period.
                foreach (var group in projects.GroupBy(CustomerNameOf).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    rows.Add(CreateMatrixRow(ref sort, string.Empty, group.Key, MatrixDisclosureRowTypes.DataRow,
                        new[] { MakeValueEntry("الفترة الحالية", group.Sum(id => currentByProject.TryGetValue(id, out var current) ? current : 0m)),
                                MakeValueEntry("الفترة المقارنة", hasComparison ? group.Sum(id => previousByProject.TryGetValue(id, out var previous) ? previous : 0m) : (decimal?)null) }));
                }
            }

            // previousResults is already null when there is no comparison, so that cell stays
            // empty without a further check.
            rows.Add(CreateMatrixRow(ref sort, string.Empty, "إجمالي النتائج", MatrixDisclosureRowTypes.TotalRow,
                new[] { MakeValueEntry("الفترة الحالية", currentResults),
                        MakeValueEntry("الفترة المقارنة", previousResults) }));

            var result = MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            // The date labels are stored as table metadata rather than as rows. The comparative
            // label is added only when a comparison exists.
            result.ExtendedProperties["accounts.round.current.date"] = "تاريخ الفترة الحالية: " + MelroliaFormats.FormatDate(currentAsOfDate.Date);
            if (hasComparison)
            {
                result.ExtendedProperties["accounts.round.previous.date"] = "تاريخ الفترة الحالية: " + MelroliaFormats.FormatDate(previousAsOfDate.Value.Date);
            }
            result.ExtendedProperties["accounts.visual.profile"] = "العقود";
            return result;
        }

        /// <summary>
        /// إيراد كل عقد خلال الفترة: الإيراد التراكمي في نهايتها ناقص الإيراد التراكمي قبل بدايتها.
        /// </summary>
        private Dictionary<int, decimal> ComputeRevenueMovements(DateTime fromDate, DateTime toDate, out Dictionary<int, ProjectLedgerFigures> figures)
        {
            // Figures at the end date are returned to the caller through the out parameter, so the
            // caller gets codes and names without loading them again.
            figures = LoadLedgerFigures(toDate).ToDictionary(x => x.CenterId);
            // The opening cumulative figures are taken at the day before fromDate, so entries
            // dated on fromDate count in the movement.
            var opening = LoadLedgerFigures(fromDate.AddDays(-1)).ToDictionary(x => x.CenterId);
            var movements = new Dictionary<int, decimal>();
            // Movements are keyed only by projects present at the end date. Example: cumulative
            // revenue of 1,000 at the end and 400 before the start gives a movement of 600. A
            // project with no opening figures contributes its full 1,000.
            foreach (var pair in figures)
            {
                opening.TryGetValue(pair.Key, out var before);
                movements[pair.Key] = pair.Value.ContractRevenue - (before == null ? 0m : before.ContractRevenue);
            }
            return movements;
        }

        /// <summary>
        /// نتيجة المشاريع الفعلية من بيان الدخل حتى التاريخ المحدد.
        /// </summary>
        private decimal GetIncomeStatementAmount(int fnYear, DateTime asOfDate, int costCenterId = 0)
        {
            // A new service instance is created on every call; the helper's database and
            // _closingRegHeadType are passed to it.
            System.Data.DataTable table = new IncomeStatementComparisonService(database, _closingRegHeadType)
                .GetIncomeStatementComparison(fnYear, null, asOfDate.Date, null, costCenterId, false, true);
            // Only the row whose code equals ActualProjectResultsAccountCode is read from the
            // returned table.
            return ReadTableAmount(table, AccountsReportMathUtility.ActualProjectResultsAccountCode);
        }

        /// <summary>رصيد حساب بعينه في جدول مطابقة الحساب المعياري.</summary>
        private static decimal ReadTableAmount(DataTable table, string accountCode)
        {
            // A null table, or one without the code or value column, yields 0 instead of throwing.
            if (table == null || !table.Columns.Contains(AccountsReportColumnNames.RowCode) || !table.Columns.Contains(AccountsReportColumnNames.RowValue)) return 0m;
            foreach (DataRow row in table.Rows)
            {
                // Codes are compared as invariant-culture strings with an ordinal match, so the
                // case and every character must be identical.
                if (!string.Equals(Convert.ToString(row[AccountsReportColumnNames.RowCode], InvCulture), accountCode, StringComparison.Ordinal)) continue;
                // The first matching row wins. A DBNull value reads as 0, and any other value is
                // converted with the invariant culture.
                return row[AccountsReportColumnNames.RowValue] == DBNull.Value ? 0m : Convert.ToDecimal(row[AccountsReportColumnNames.RowValue], InvCulture);
            }
            return 0m;
        }

        #endregion

        /// <summary>
        /// التزامات الأداء المتبقية لكل عقد موزعة على فترات الاستحقاق بالتساوي على الأشهر المتبقية حتى نهاية العقد.
        /// </summary>
        private DataTable BuildRemainingObligationSchedule(DateTime asOfDate)
        {
            var asOf = asOfDate.Date;
            string[] headers = { "الالتزامات المتبقية", "أقل من سنة", "سنة إلى سنتين", "أكثر من سنتين", "غير محدد المدة" };
            var rows = new List<MatrixDisclosureRow>();
            int sort = 0;

            // Projects with zero or negative remaining obligation are dropped before bucketing, so
            // every row has a positive total.
            var projects = LoadLedgerFigures(asOf).Where(x => x.RemainingPerformanceObligation > 0m).ToList();
            if (projects.Count == 0)
            {
                rows.Add(new MatrixDisclosureRow { Description = "لا توجد التزامات أداء متبقية.", SortOrder = ++sort, RowType = MatrixDisclosureRowTypes.DataRow });
                return MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            }

            decimal totalRemaining = 0m, lt1 = 0m, s1to2 = 0m, gt2 = 0m, undated = 0m;
            foreach (var p in projects)
            {
                decimal remaining = p.RemainingPerformanceObligation;
                decimal lt = 0m, s12 = 0m, gt = 0m, open = 0m;
                string description = p.CenterName;
                // A project with no end date puts its whole remaining amount into the undated
                // column.
                if (!p.EndDate.HasValue)
                {
                    open = remaining;
                }
                else if (p.EndDate.Value.Date <= asOf)
                {
                    lt = remaining;
                    description = description + " — انتهى في " + MelroliaFormats.FormatDate(p.EndDate.Value.Date);
                }
                else
                {
                    int months = CountMonthsBetween(asOf, p.EndDate.Value.Date);
                    // CountMonthsBetween returns at least 1, so this division never divides by
                    // zero.
                    decimal perMonth = remaining / months;
                    // The obligation is spread evenly per month. Example: 3,000 over 30 months is
                    // 100 a month, giving 1,200 under a year, 1,200 for one to two years, and 600
                    // beyond two years. For 6 months, everything falls in the first bucket.
                    lt = perMonth * Math.Min(12, months);
                    s12 = perMonth * Math.Min(12, Math.Max(0, months - 12));
                    // The last bucket is taken as the remainder, so the three buckets always add
                    // up exactly to remaining even when the per-month division rounds.
                    gt = remaining - lt - s12;
                    description = description + " — ينتهي في " + MelroliaFormats.FormatDate(p.EndDate.Value.Date);
                }

                rows.Add(CreateMatrixRow(ref sort, p.CenterCode, description, MatrixDisclosureRowTypes.DataRow,
                    new[] { MakeValueEntry("الالتزامات المتبقية", remaining), MakeValueEntry("أقل من سنة", lt),
                            MakeValueEntry("سنة إلى سنتين", s12), MakeValueEntry("أكثر من سنتين", gt),
                            MakeValueEntry("غير محدد المدة", open) }));
                // The totals are accumulated from the same values written into each row, so the
                // total row matches the sum of the data rows.
                totalRemaining += remaining; lt1 += lt; s1to2 += s12; gt2 += gt; undated += open;
            }
            rows.Add(CreateMatrixRow(ref sort, string.Empty, "المجموع", MatrixDisclosureRowTypes.TotalRow,
                new[] { MakeValueEntry("الالتزامات المتبقية", totalRemaining), MakeValueEntry("أقل من سنة", lt1),
                        MakeValueEntry("سنة إلى سنتين", s1to2), MakeValueEntry("أكثر من سنتين", gt2),
                        MakeValueEntry("غير محدد المدة", undated) }));

            var result = MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            result.ExtendedProperties["accounts.visual.profile"] = "الإيرادات المطابقة";
            return result;
        }

        /// <summary>عدد الأشهر من التاريخ الأول حتى الثاني، والشهر الجزئي يُحسب كاملًا، وبحد أدنى شهر واحد.</summary>
        private static int CountMonthsBetween(DateTime fromDate, DateTime toDate)
        {
            // Whole calendar months are counted from the year and month difference, ignoring the
            // days at first.
            int months = (toDate.Year - fromDate.Year) * 12 + (toDate.Month - fromDate.Month);
            // A later day of month counts the partial month as a whole one. Example: 15 Jan to 20
            // Mar is 2 + 1 = 3 months, while 15 Jan to 10 Mar stays 2.
            if (toDate.Day > fromDate.Day)
            {
                months++;
            }
            // Equal dates, or a month difference of zero, return 1.
            return Math.Max(1, months);
        }

        /// <summary>
        /// حركة مخصصات الخسائر والصيانة لكل مركز: رصيد أول المدة، المكوَّن، المستخدم، المردود، والرصيد الختامي.
        /// </summary>
        private DataTable BuildProvisionSchedule(int fnYear, DateTime asOfDate)
        {
            string[] headers = { "البند", "المكوَّن", "المستخدم", "الرصيد الختامي", "الإجمالي" };
            var rows = new List<MatrixDisclosureRow>();
            int sort = 0;
            DateTime yearStart = GetFiscalYearStart(fnYear).Date;
            ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(database);
            // Each tuple holds a label, a provision account id, an expense account id and a
            // release account id, in the order QueryLedgerEntries expects.
            var provisions = new List<Tuple<string, int, int, int>>
            {
                Tuple.Create("مخصص الخسائر المتوقعة", accounts.LossProvision, accounts.LossExpense, accounts.LossRelease),
                Tuple.Create("مخصص الصيانة", accounts.MaintenanceProvision, accounts.MaintenanceExpense, accounts.MaintenanceRelease)
            };

            decimal totalOpening = 0m, totalAdditions = 0m, totalUtilized = 0m, totalClosing = 0m, totalReleased = 0m;
            // When journal_details does not exist, no query runs, and the table falls through to
            // the empty-case row with zero totals.
            if (MelroliaSchemaProbeCache.TableExists(database, "journal_details"))
            {
                // A provision whose account id is not positive is skipped entirely.
                foreach (var provision in provisions.Where(t => t.Item2 > 0))
                {
                    foreach (DataRow row in QueryLedgerEntries(provision.Item2, provision.Item3, provision.Item4, yearStart, asOfDate).Rows)
                    {
                        decimal opening = ToDecimalOrZero(row["opening_balance"]);
                        decimal additions = ToDecimalOrZero(row["additions"]);
                        decimal utilized = ToDecimalOrZero(row["utilized"]);
                        decimal released = ToDecimalOrZero(row["released"]);
                        // The closing balance is rolled forward. Example: opening 100, additions
                        // 50, utilized 30 and released 20 give a closing balance of 100.
                        decimal closing = opening + additions - utilized - released;
                        // Centers with all four movement figures at zero are left out of both the
                        // rows and the totals.
                        if (opening != 0m || additions != 0m || utilized != 0m || released != 0m)
                        {
                            string code = Convert.ToString(row["center_code"], InvCulture);
                            string name = Convert.ToString(row["center_name"], InvCulture);
                            rows.Add(CreateMatrixRow(ref sort, code, name + " — " + provision.Item1, MatrixDisclosureRowTypes.DataRow,
                                new[] { MakeValueEntry("البند", opening), MakeValueEntry("المكوَّن", additions),
                                        MakeValueEntry("المستخدم", utilized), MakeValueEntry("الرصيد الختامي", closing),
                                        MakeValueEntry("الإجمالي", released) }));
                            totalOpening += opening;
                            totalAdditions += additions;
                            totalUtilized += utilized;
                            totalClosing += closing;
                            totalReleased += released;
                        }
                    }
                }
            }

            // The placeholder row is added only when no center produced a row. The total row is
            // still appended after it, with all values at zero.
            if (rows.Count == 0)
            {
                rows.Add(new MatrixDisclosureRow { Description = "لا توجد حركات على المخصصات.", SortOrder = ++sort, RowType = MatrixDisclosureRowTypes.DataRow });
            }
            rows.Add(CreateMatrixRow(ref sort, string.Empty, "المجموع", MatrixDisclosureRowTypes.TotalRow,
                new[] { MakeValueEntry("البند", totalOpening), MakeValueEntry("المكوَّن", totalAdditions),
                        MakeValueEntry("المستخدم", totalUtilized), MakeValueEntry("الرصيد الختامي", totalClosing),
                        MakeValueEntry("الإجمالي", totalReleased) }));

            var result = MatrixDisclosureDataTableFactory.ToDataTable(rows, headers, Localization2.UiStrings.ddB());
            // The opening label is the day before the fiscal year start, which matches the cutoff
            // the query uses for opening_balance (entry_date < @fd).
            result.ExtendedProperties["accounts.round.opening.date"] = "كما في " + FormatAsOfLabel(yearStart.AddDays(-1));
            result.ExtendedProperties["accounts.round.closing.date"] = "كما في " + FormatAsOfLabel(asOfDate);
            result.ExtendedProperties["accounts.visual.profile"] = "المخصصات";
            return result;
        }

        /// <summary>
        /// حركات حسابات المخصص ومصروفه ورده لكل مركز حتى تاريخ النهاية، من القيود المرحّلة فقط.
        /// </summary>
        private DataTable QueryLedgerEntries(int provisionAccountId, int expenseAccountId, int releaseAccountId, DateTime fromDate, DateTime toDate)
        {
            // The condition is built for alias j and the @fd and @td parameters, so it must stay
            // in the same query that binds those parameters.
            string lifeCondition = CenterResultSql.ProjectLifeToDateCondition("j", "@fd", "@td");
            // The opening balance is the net credit on the provision account before @fd. From @fd
            // on, credits to the provision count as additions. Utilized is the provision's debits
            // minus the release account's net credit, and released is that net credit. All rows
            // share the date and posted filters, and results are grouped per cost center and
            // ordered by center code.
            string sql =
                "SELECT c.code AS center_code, c.name AS center_name, " +
                "SUM(CASE WHEN j.entry_date < @fd AND d.account_id = @prov THEN d.credit - d.debit ELSE 0 END) AS opening_balance, " +
                "SUM(CASE WHEN j.entry_date >= @fd AND d.account_id = @prov THEN d.credit ELSE 0 END) AS additions, " +
                "SUM(CASE WHEN j.entry_date >= @fd AND d.account_id = @prov THEN d.debit ELSE 0 END) " +
                "- SUM(CASE WHEN j.entry_date >= @fd AND d.account_id = @rel THEN d.credit - d.debit ELSE 0 END) AS utilized, " +
                "SUM(CASE WHEN j.entry_date >= @fd AND d.account_id = @rel THEN d.credit - d.debit ELSE 0 END) AS released " +
                "FROM journal_details d " +
                "INNER JOIN journal_entries j ON j.id = d.entry_id " +
                "INNER JOIN cost_centers c ON c.id = d.cost_center_id " +
                "WHERE d.account_id IN (@prov, @exp, @rel) AND j.entry_date <= @td AND " +
                lifeCondition + PostedEntriesSqlFilter.Clause("j") +
                " GROUP BY c.id, c.code, c.name ORDER BY c.code";
            var table = new DataTable();
            // All values are bound as MySqlParameter objects rather than concatenated into the
            // SQL. Expense and release ids that are not positive are bound as -1.
            database.GetData(sql, new MySqlParameter[]
            {
                new MySqlParameter("@prov", MySqlDbType.Int32) { Value = provisionAccountId },
                new MySqlParameter("@exp", MySqlDbType.Int32) { Value = expenseAccountId > 0 ? expenseAccountId : -1 },
                new MySqlParameter("@rel", MySqlDbType.Int32) { Value = releaseAccountId > 0 ? releaseAccountId : -1 },
                new MySqlParameter("@fd", MySqlDbType.Date) { Value = fromDate.Date },
                new MySqlParameter("@td", MySqlDbType.Date) { Value = toDate.Date }
            }, table);
            return table;
        }
    }
}
