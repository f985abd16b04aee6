/*
 * Builds a trial balance screen from a fiscal year, a date range, a list mode (all journal entries
 * or closing adjustments only), an option to exclude auto-closing accounts and a cost center.
 * LoadData runs a KashfHisab trial-balance build, turns its Dt_Trial table into a print table
 * through TrialBalanceStatementData, and may add an automatic previous-period comparison. It then
 * walks that print table to produce grid rows, a grand total, one amount format and a balance
 * validation. ApplyResult writes the loaded state into the StatementGrid, which BuildContent must
 * create first. The print builder reuses the same PrintTable that LoadData prepared.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ItemCatalog.Views
{
    // قائمة الأرصدة مع مقارنة آلية (سنة مالية سابقة أو آخر شهر مغلق) وتحقق التوازن.
    // الطباعة عبر TrialBalanceStatementReportBuilder.
    internal sealed class TrialBalanceReport : ReportSurfaceBase<TrialBalanceState>
    {
        /// <summary>
        /// Filter keys shared by ConfigureFilters and LoadData. The bar stores values under these
        /// keys and the query reads them back, so both sides must use the same strings.
        /// </summary>
        private const string KeyMode = "mode";
        private const string KeyExcludeClosed = "excludeClosed";
        /// <summary>
        /// Column names of the table that BuildArabicTable returns. Rows are read by these exact
        /// names, and the row GetDecimal reads an absent column as zero rather than failing.
        /// ColIsTotal is the flag column that marks the table's own total row.
        /// </summary>
        private const string ColCode = "رقم الدليل المحاسبي";
        private const string ColName = "اسم الحساب";
        private const string ColDebit = "مدين";
        private const string ColCredit = "دائن";
        private const string ColDebitBalance = "اجمالي الرصيد المدين";
        private const string ColCreditBalance = "اجمالي الرصيد الدائن";
        private const string ColNature = "الطبيعة";
        private const string ColPrevious = "الرصيد المقارن";
        private const string ColChange = "التغير";
        private const string ColIsTotal = "IsTotalRow";

        /// <summary>
        /// Used to format differences in validation messages as N2, so 1234.5 renders as "1,234.50"
        /// whatever the machine culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Assigned in BuildContent and filled in ApplyResult; it is null until BuildContent has
        /// run.
        /// </summary>
        private StatementGrid _grid;

        public TrialBalanceReport(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, "قائمة الأرصدة", "قائمة الأرصدة (قيود الإقفال)")
        {
        }

        protected override string NoDataTitle
        {
            get { return "لا توجد قيود إقفال للفترة المحددة"; }
        }

        protected override string NoDataHint
        {
            get { return "لا توجد قيود إقفال مرحلة ضمن الفترة المحددة"; }
        }

        protected override string LoadFailedMessage
        {
            get { return "تعذر تحميل قائمة الأرصدة"; }
        }

        // قالبا العرض والطباعة لكشف واحد.
        protected override bool ShowFinancialTemplateButton
        {
            get { return true; }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // The mode choice defaults to "day". LoadData treats only "closing" (case-insensitive)
            // as the closing-adjustments list, so any other value gives the all-entries list. The
            // exclusion toggle defaults to off.
            bar.UseFiscalYear()
                .UseDateRange(ReportDateMode.Range, null)
                .AddChoice(
                    KeyMode,
                    "نوع قائمة الأرصدة",
                    new[]
                    {
                        ReportOptions.Item("day", "قائمة أرصدة اليوم"),
                        ReportOptions.Item("closing", "قائمة أرصدة قيود الإقفال"),
                    },
                    "day",
                    "day:قائمة أرصدة اليوم",
                    true)
                .AddToggle(
                    KeyExcludeClosed,
                    "حسابات الإقفال التلقائي خارج قائمة الأرصدة",
                    false,
                    "حذف الحسابات المخصصة لإقفال السنة من القائمة")
                .UseCostCenter();
            bar.CostCenter.AllowIncludeChildren = true;
        }

        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = ColCode,
                CaptionHeader = ColName,
                CodeWidth = 118d,
                CaptionMinWidth = 220d
            };
            // Drill clicks on a row go through OpenDrill(StatementRow), which forwards the row's
            // Drill to the base OpenDrill.
            _grid.DrillRequested += OpenDrill;
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override TrialBalanceState LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // نوع القائمة: قائمة أرصدة اليوم أو قائمة أرصدة قيود الإقفال.
            bool postClosing = string.Equals(query.Choice(KeyMode, "day"), "closing", StringComparison.OrdinalIgnoreCase);
            // حسابات الإقفال التلقائي خارج القائمة عند تفعيل الخيار.
            bool excludeClosed = query.Toggle(KeyExcludeClosed, false);

            // The flags are stored on the payload so that ApplyResult and the print builder can
            // label the list without reading the query filters again.
            TrialBalanceState payload = new TrialBalanceState { PostClosing = postClosing, ExcludeClosed = excludeClosed };
            // المحرك: KashfHisab.Build_TrialBalance.
            KashfHisab engine = new KashfHisab
            {
                IncludeChildren = false,
                DateFrom = query.DateFrom,
                DateTo = query.DateTo,
                CurrentCostCenterID = query.CostCenterId,
                CurrentFiscalYearID = query.FiscalYearId
            };
            // The list mode maps directly onto the engine mode. The same engineMode is also passed
            // to the comparison build and to the ledger check, so all three use the same kind of
            // entries.
            KashfHisab.TrialBalanceMode engineMode = postClosing ? KashfHisab.TrialBalanceMode.ClosingAdjustments : KashfHisab.TrialBalanceMode.AllJournalEntries;
            // The build takes no cancellation token, so cancellation is only checked after it
            // returns. Its output is then read from engine.Dt_Trial.
            engine.Build_TrialBalance(null, engineMode, excludeClosed, false, null);
            cancellationToken.ThrowIfCancellationRequested();

            DataTable table = engine.Dt_Trial;
            // When the engine returns nothing, the payload goes back with no rows and Comparison
            // still null. HasData then reports no data, and the NoData texts are shown.
            if (table == null || table.Rows.Count == 0)
            {
                return payload;
            }

            if (postClosing)
            {
                // In closing mode only the rows kept by FilterPostClosingRows are used, and an
                // empty result counts as no data as well. The ExtendedProperties flag is set on
                // this filtered table, which is the table BuildArabicTable receives below.
                table = TrialBalanceStatementData.FilterPostClosingRows(table);
                if (table == null || table.Rows.Count == 0)
                {
                    return payload;
                }
                table.ExtendedProperties["ClosingAccountsOnLastLevel"] = true;
            }

            // مقارنة آلية مع الفترة السابقة؛ فشلها لا يبطل العرض، والإلغاء يُعاد رميه.
            TrialBalanceStatementData.ComparisonContext comparison = null;
            // Cancellation is rethrown so that a cancelled load stops instead of being logged. Any
            // other failure is logged at Warning severity and leaves comparison null, so the print
            // table is built without comparison data. It also records a Failed resolution whose
            // message BuildValidation later adds as a warning.
            try
            {
                comparison = TrialBalanceStatementData.BuildComparisonContext(
                    query.FiscalYearId, query.DateFrom, query.DateTo, query.CostCenterId, engineMode, excludeClosed,
                    cancellationToken);
                payload.Comparison = ToResolution(comparison);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception compareFailure)
            {
                DaqiqErrorHandling.TryLogException(
                    compareFailure,
                    DaqiqErrorCategory.Reporting,
                    "تحميل مقارنة قائمة الأرصدة",
                    "قائمة الأرصدة",
                    null,
                    "status=comparison_unavailable",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Warning);
                comparison = null;
                payload.Comparison = ReportComparisonResolution.Failed(
                    ReportComparisonMode.Automatic,
                    ReportLoadErrors.UserMessage(compareFailure, "تعذر تحميل مقارنة الفترة المالية السابقة"));
            }
            cancellationToken.ThrowIfCancellationRequested();

            // The comparison context, which may be null, is passed into the print table build.
            // hasPreviousColumn is then the only switch that decides whether previous and change
            // values are read from rows and totals.
            DataTable printTable = TrialBalanceStatementData.BuildArabicTable(table, cancellationToken, comparison);
            payload.PrintTable = printTable;
            bool hasPreviousColumn = printTable.Columns.Contains(ColPrevious);
            // ToResolution may report a comparison that the table did not turn into a column.
            // HasComparison is cleared in that case, so no comparison values are shown or checked.
            if (!hasPreviousColumn && payload.Comparison.HasComparison)
            {
                // لا عمود مقارن في الطباعة: تحقق القائمة لا يبنى على رقمين لا يعرضهما العرض.
                payload.Comparison.HasComparison = false;
            }

            // معرفات الحسابات حسب الرقم لربط كشف الحساب من الصف دون بحث إضافي.
            Dictionary<string, int> accountIds = new Dictionary<string, int>(StringComparer.Ordinal);
            // The map is built from the engine table, which carries Col_ID. Blank codes are
            // skipped and the first row for a code wins: if code "1101" appears with ids 5 and 9,
            // the map keeps 5. A DBNull id is stored as 0, and an id of 0 later means no drill
            // link.
            foreach (DataRow row in table.Rows)
            {
                string code = Convert.ToString(row[KashfHisab.Col_Code], CultureInfo.InvariantCulture) ?? string.Empty;
                if (code.Length > 0 && !accountIds.ContainsKey(code))
                {
                    accountIds[code] = row[KashfHisab.Col_ID] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(row[KashfHisab.Col_ID], CultureInfo.InvariantCulture);
                }
            }

            // Every amount shown in the grid is collected here so that
            // ReportAmountFormat.ForValues picks one format for all columns.
            List<decimal> amounts = new List<decimal>();
            decimal debitSum = 0m;
            decimal creditSum = 0m;
            decimal debitBalanceSum = 0m;
            decimal creditBalanceSum = 0m;
            decimal previousDebitSum = 0m;
            decimal previousCreditSum = 0m;
            DataRow ocRow = null;

            // Cancellation is checked on each row because the print table can be large.
            foreach (DataRow row in printTable.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A row flagged IsTotalRow is not added to the grid but is remembered as ocRow; if
                // several rows are flagged, the last one wins. It becomes the source of the totals
                // further down.
                if (row.Table.Columns.Contains(ColIsTotal) && row[ColIsTotal] != DBNull.Value
                    && Convert.ToBoolean(row[ColIsTotal], CultureInfo.InvariantCulture))
                {
                    ocRow = row;
                    continue;
                }

                string code = Convert.ToString(row[ColCode], CultureInfo.InvariantCulture) ?? string.Empty;
                string name = Convert.ToString(row[ColName], CultureInfo.InvariantCulture) ?? string.Empty;
                decimal debit = GetDecimal(row, ColDebit);
                decimal credit = GetDecimal(row, ColCredit);
                decimal debitBalance = GetDecimal(row, ColDebitBalance);
                decimal creditBalance = GetDecimal(row, ColCreditBalance);

                // Each other row becomes a level-0 Leaf keyed by its account code. Tag keeps the
                // source DataRow.
                StatementRow statementRow = new StatementRow(StatementRowKind.Leaf, name, 0)
                {
                    Key = code,
                    Code = code,
                    Tag = row
                };
                statementRow.Set(TrialBalanceStatementData.ColDebit, debit)
                    .Set(TrialBalanceStatementData.ColCredit, credit)
                    .Set(TrialBalanceStatementData.ColDebitBalance, debitBalance)
                    .Set(TrialBalanceStatementData.ColCreditBalance, creditBalance)
                    .Set(TrialBalanceStatementData.ColNature, Convert.ToString(row[ColNature], CultureInfo.InvariantCulture));

                if (hasPreviousColumn)
                {
                    // The change percent compares the net balance (debit balance minus credit
                    // balance) with the comparison balance. For example, a debit balance of 150, a
                    // credit balance of 0 and a previous balance of 100 call ChangePercent(150,
                    // 100).
                    decimal previousBalance = GetDecimal(row, ColPrevious);
                    decimal change = GetDecimal(row, ColChange);
                    statementRow.Set(TrialBalanceStatementData.ColPrevious, previousBalance)
                        .Set(TrialBalanceStatementData.ColChange, change)
                        .Set(TrialBalanceStatementData.ColChangePercent, ReportMath.ChangePercent(debitBalance - creditBalance, previousBalance));
                    // previousDebitSum accumulates comparison balances and previousCreditSum
                    // accumulates change values. They become the total row's previous and change
                    // cells.
                    previousDebitSum += previousBalance;
                    previousCreditSum += change;
                    amounts.Add(previousBalance);
                    amounts.Add(change);
                }

                int accountId;
                // A drill link is added only when the code maps to a positive id. Codes with id 0,
                // or codes missing from the engine table, get no link.
                if (accountIds.TryGetValue(code, out accountId) && accountId > 0)
                {
                    statementRow.Drill = AccountStatementDrill.FromQuery(query, accountId, code, name);
                }

                payload.Rows.Add(statementRow);
                debitSum += debit;
                creditSum += credit;
                debitBalanceSum += debitBalance;
                creditBalanceSum += creditBalance;
                amounts.Add(debit);
                amounts.Add(credit);
                amounts.Add(debitBalance);
                amounts.Add(creditBalance);
            }

            // صف الإجمالي في جدول الطباعة يحدد المجاميع عند وجوده.
            if (ocRow != null)
            {
                // When the table has its own total row, its values replace the running sums, so
                // the grid total always matches the printed total. Previous and change totals are
                // replaced only when the comparison column exists.
                debitSum = GetDecimal(ocRow, ColDebit);
                creditSum = GetDecimal(ocRow, ColCredit);
                debitBalanceSum = GetDecimal(ocRow, ColDebitBalance);
                creditBalanceSum = GetDecimal(ocRow, ColCreditBalance);
                if (hasPreviousColumn)
                {
                    previousDebitSum = GetDecimal(ocRow, ColPrevious);
                    previousCreditSum = GetDecimal(ocRow, ColChange);
                }
            }

            // Built only after the loop so that the format sees every row's amounts.
            payload.Format = ReportAmountFormat.ForValues(amounts, null);

            // التوازن: فروق الجدول المحسوبة إن وجدت، وإلا من المجاميع.
            decimal tolerance = ReconciliationTolerance.Base;
            // BuildArabicTable may store both differences as table extended properties. If a
            // property is absent or not a decimal, it is computed from the sums instead: debit and
            // credit balances here, movements below. For example, balances of 1000 and 999.50 give
            // Difference(1000, 999.50) when the property is missing.
            decimal debitCreditDifference = GetDecimal(printTable, TrialBalanceStatementData.PropDebitCreditDifference)
                ?? ReconciliationTolerance.Difference(debitBalanceSum, creditBalanceSum);
            decimal balanceDifference = GetDecimal(printTable, TrialBalanceStatementData.PropBalancesDifference)
                ?? ReconciliationTolerance.Difference(debitSum, creditSum);
            // The balanced or unbalanced label depends only on debitCreditDifference. It is
            // written back into ocRow so the printed total row shows the same label as the grid.
            string nature = ReconciliationTolerance.Within(debitCreditDifference, tolerance) ? "متوازن" : "غير متوازن";
            if (ocRow != null)
            {
                ocRow[ColNature] = nature;
            }

            // The grand total row has the fixed key "__oc". ApplyResult passes it as the grid
            // footer only when there are rows.
            payload.Total = new StatementRow(StatementRowKind.Grand, "المجموع", 0) { Key = "__oc" };
            payload.Total.Set(TrialBalanceStatementData.ColDebit, debitSum)
                .Set(TrialBalanceStatementData.ColCredit, creditSum)
                .Set(TrialBalanceStatementData.ColDebitBalance, debitBalanceSum)
                .Set(TrialBalanceStatementData.ColCreditBalance, creditBalanceSum)
                .Set(TrialBalanceStatementData.ColNature, nature);
            if (hasPreviousColumn)
            {
                // The total change percent uses the net total balance against the summed
                // comparison balance, following the same pattern as each row.
                payload.Total.Set(TrialBalanceStatementData.ColPrevious, previousDebitSum)
                    .Set(TrialBalanceStatementData.ColChange, previousCreditSum)
                    .Set(TrialBalanceStatementData.ColChangePercent, ReportMath.ChangePercent(debitBalanceSum - creditBalanceSum, previousDebitSum));
            }

            // عند تحديد مركز تكلفة مع وجود فرق يُتحقق من الميزان لكل المراكز بنفس الفترة.
            payload.CenterScoped = query.CostCenterId > 0;
            // The ledger check runs only when a cost center is selected and at least one
            // difference is outside tolerance. Otherwise LedgerBalanced is left unset, and
            // BuildValidation treats it as not confirmed.
            payload.CenterName = query.CostCenterCaption;
            bool anyNonZeroDifference = !ReconciliationTolerance.Within(debitCreditDifference, tolerance)
                || !ReconciliationTolerance.Within(balanceDifference, tolerance);
            if (payload.CenterScoped && anyNonZeroDifference)
            {
                CheckLedgerBalance(payload, query, engineMode, excludeClosed, tolerance, cancellationToken);
            }

            // Validation is built last because it reads the ledger fields that CheckLedgerBalance
            // may have set.
            payload.Validation = BuildValidation(payload, balanceDifference, debitCreditDifference, tolerance);
            return payload;
        }

        // تحقق الدفتر الأستاذ: يعاد بناؤه بذات الفترة وبلا مركز تكلفة. الفشل يُسجَّل
        // ولا يبطل العرض.
        private static void CheckLedgerBalance(
            TrialBalanceState payload,
            ReportQuery query,
            KashfHisab.TrialBalanceMode mode,
            bool excludeClosed,
            decimal tolerance,
            CancellationToken cancellationToken)
        {
            try
            {
                // The rebuild uses the same dates, fiscal year, mode and exclusion as the main
                // load but cost center 0. Only the center scope differs between the two results.
                KashfHisab engine = new KashfHisab
                {
                    IncludeChildren = false,
                    DateFrom = query.DateFrom,
                    DateTo = query.DateTo,
                    CurrentCostCenterID = 0,
                    CurrentFiscalYearID = query.FiscalYearId
                };
                engine.Build_TrialBalance(null, mode, excludeClosed, false, null);
                cancellationToken.ThrowIfCancellationRequested();
                DataTable engineTable = engine.Dt_Trial;
                // An empty all-centers result leaves LedgerBalanced unset, so the validation says
                // the ledger did not confirm the balance.
                if (engineTable == null || engineTable.Rows.Count == 0)
                {
                    return;
                }

                DataTable ledgerTable = TrialBalanceStatementData.BuildArabicTable(engineTable, cancellationToken, null);
                decimal? ledgerDebitCreditDifference = GetDecimal(ledgerTable, TrialBalanceStatementData.PropDebitCreditDifference);
                decimal? ledgerBalanceDifference = GetDecimal(ledgerTable, TrialBalanceStatementData.PropBalancesDifference);
                // Both differences must be present as decimals. If either is missing, the method
                // returns without touching the payload.
                if (!ledgerDebitCreditDifference.HasValue || !ledgerBalanceDifference.HasValue)
                {
                    return;
                }

                payload.LedgerBalanceDifference = ledgerDebitCreditDifference.Value;
                // The ledger counts as balanced only when both differences are within tolerance.
                // LedgerBalanceDifference keeps the debit/credit figure that the unbalanced
                // warning quotes.
                payload.LedgerBalanced = ReconciliationTolerance.Within(ledgerDebitCreditDifference.Value, tolerance)
                    && ReconciliationTolerance.Within(ledgerBalanceDifference.Value, tolerance);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ledgerFailure)
            {
                DaqiqErrorHandling.TryLogException(
                    ledgerFailure,
                    DaqiqErrorCategory.Reporting,
                    "تحقق ميزان مداخل اليومية لقائمة الأرصدة",
                    "قائمة الأرصدة",
                    null,
                    "status=ledger_check_unavailable",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Warning);
                // A readable failure text is stored. BuildValidation shows it in place of the
                // ledger-difference wording.
                payload.LedgerCheckFailure = ReportLoadErrors.UserMessage(ledgerFailure, "تعذر التحقق من ميزان مداخل اليومية");
            }
        }

        protected override bool HasData(TrialBalanceState result)
        {
            // The payload has no rows for empty engine output or an empty closing filter, so both
            // cases show the no-data message.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, TrialBalanceState result)
        {
            // Permission is checked once, using the first non-null drill as the sample. If it is
            // denied, every link is removed, which also hides the drill column below.
            if (result.Rows.Count > 0 && !CanDrill(result.Rows.Select(row => row.Drill).FirstOrDefault(drill => drill != null)))
            {
                // لا صلاحية لفتح كشف الحساب: تُزال روابط التفصيل.
                foreach (StatementRow row in result.Rows)
                {
                    row.Drill = null;
                }
            }

            _grid.AmountFormat = result.Format;
            // The drill column appears only when at least one row still has a link after the
            // permission step.
            _grid.ShowDrillColumn = result.Rows.Any(row => row.Drill != null);
            _grid.SetColumns(BuildColumns(result));
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);
            // Chips come from the query and the comparison resolution. A warning chip is added
            // when auto-closing accounts were excluded.
            List<ReportChip> chips = query.BuildChips(result.Comparison, false).ToList();
            if (result.ExcludeClosed)
            {
                chips.Add(new ReportChip("حسابات الإقفال الآلي", string.Empty, "حسابات الإقفال التلقائي خارج قائمة الأرصدة", ReportChipTone.Warning, null));
            }

            SetChips(chips);
            // Validation is shown only when there are rows; otherwise the shell gets the empty
            // state.
            Shell.SetValidation(result.Rows.Count > 0
                ? result.Validation
                : ReportValidationState.Empty);

            string listKind = result.PostClosing ? "قائمة أرصدة قيود الإقفال" : "قائمة أرصدة اليوم";
            string centerCaption = query.CostCenterId > 0 ? query.CostCenterCaption : "جميع مراكز التكلفة";
            // The title joins the list kind, fiscal name and status, and the center. When
            // CostCenterId is 0, the all-centers text is used instead of a center name.
            SetDynamicTitle("الأرصدة — " + listKind + " — " + QueryFiscalCaption(query) + " — " + centerCaption);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(
                (request, settings) =>
                {
                    // The payload must be the TrialBalanceState from a finished load that has a
                    // PrintTable, together with its query. Otherwise printing stops with
                    // InvalidOperationException instead of printing an empty sheet.
                    TrialBalanceState payload = request.Payload as TrialBalanceState;
                    ReportQuery query = request.Query;
                    if (payload == null || payload.PrintTable == null || query == null)
                    {
                        throw new InvalidOperationException("تعذر إعداد بيانات طباعة قائمة الأرصدة.");
                    }

                    return TrialBalanceStatementReportBuilder.Build(
                        payload.PrintTable,
                        new TrialBalancePrintRequest(
                            ReportTemplates.ToStatement(settings.Template),
                            QueryFiscalCaption(query),
                            payload.PostClosing,
                            query.CostCenterId > 0 ? query.CostCenterCaption : "جميع مراكز التكلفة",
                            query.DateFrom,
                            query.DateTo,
                            StatementPrintRequest.CurrentCompanyName));
                },
                null);
        }

        // القالب الرسمي افتراضيا، والطباعة أفقية.
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return null, for example when no output applies; only a non-null
            // request gets the official template and landscape settings.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Official;
                request.PreferLandscape = true;
            }

            return request;
        }

        // أعمدة المقارنة والتغير لا تظهر إلا مع توفر المقارنة.
        private static IEnumerable<ReportColumnDefinition> BuildColumns(TrialBalanceState result)
        {
            // Movement and balance pairs reuse the debit and credit headers and differ only in
            // their group caption. Each column key is a TrialBalanceStatementData column, matching
            // the keys that LoadData sets on each row.
            yield return ReportColumnDefinition.Amount(TrialBalanceStatementData.ColDebit, ColDebit, "الحركة", 124d);
            yield return ReportColumnDefinition.Amount(TrialBalanceStatementData.ColCredit, ColCredit, "الحركة", 124d);
            yield return ReportColumnDefinition.Amount(TrialBalanceStatementData.ColDebitBalance, ColDebit, "الرصيد", 132d);
            yield return ReportColumnDefinition.Amount(TrialBalanceStatementData.ColCreditBalance, ColCredit, "الرصيد", 132d);
            yield return new ReportColumnDefinition(TrialBalanceStatementData.ColNature, ColNature, ReportColumnKind.Text)
            {
                Width = 104d,
                MinWidth = 84d,
                PrintWeight = 0.8f
            };
            if (result.HasComparison)
            {
                string comparisonCaption;
                // The caption prefers manual input first, then a named previous fiscal year. The
                // generic caption is used when no year name was parsed.
                if (result.Comparison.UseManual)
                {
                    comparisonCaption = "الرصيد المقارن (مدخل يدويا)";
                }
                else if (string.IsNullOrWhiteSpace(result.Comparison.PreviousFiscalYearName))
                {
                    comparisonCaption = "الرصيد المقارن";
                }
                else
                {
                    // PreviousFiscalYearName is filled by ToResolution only for captions that
                    // start with the comparison prefix.
                    comparisonCaption = "الرصيد — " + result.Comparison.PreviousFiscalYearName;
                }

                yield return ReportColumnDefinition.Amount(TrialBalanceStatementData.ColPrevious, ColPrevious, comparisonCaption, 132d);
                yield return ReportColumnDefinition.Amount(TrialBalanceStatementData.ColChange, ColChange, comparisonCaption, 124d);
                yield return ReportColumnDefinition.Percent(TrialBalanceStatementData.ColChangePercent, "نسبة التغير", comparisonCaption, 96d);
            }
        }

        private void OpenDrill(StatementRow row)
        {
            OpenDrill(row.Drill);
        }

        private static ReportValidationState BuildValidation(TrialBalanceState result, decimal difference, decimal debitCreditDifference, decimal tolerance)
        {
            List<ReportValidationMessage> messages = new List<ReportValidationMessage>();
            // عند تحديد مركز تكلفة وتوازن الدفتر الأستاذ يكون الفرق معلومة لا خطرا.
            bool ledgerTraceable = result != null && result.CenterScoped && result.LedgerBalanced == true;
            // ledgerTraceable means a center was selected and the all-centers ledger balanced. In
            // that case imbalance messages become Info and explain that the gap comes from the
            // view, not from the entries.
            ReportValidationStatus imbalanceSeverity = ledgerTraceable ? ReportValidationStatus.Info : ReportValidationStatus.Danger;
            string scopedSource = ledgerTraceable ? "مراكز تكلفة متعددة؛" : string.Empty;
            // Each difference adds its own message, so an unbalanced view can give two messages
            // that quote their amounts as absolute N2 values.
            if (!ReconciliationTolerance.Within(debitCreditDifference, tolerance))
            {
                messages.Add(new ReportValidationMessage(
                    imbalanceSeverity,
                    "عدم توازن المدين والدائن",
                    (ledgerTraceable ? "الخلل في طريقة العرض لا في القيود: الدفتر الأستاذ متوازن؛ " : "مجموع المدين والدائن في الموازنة غير متساوٍ بمقدار ")
                    + Math.Abs(debitCreditDifference).ToString("N2", Inv) + scopedSource + "."));
            }

            if (!ReconciliationTolerance.Within(difference, tolerance))
            {
                messages.Add(new ReportValidationMessage(
                    imbalanceSeverity,
                    "عدم توازن",
                    (ledgerTraceable ? "الخلل في طريقة العرض لا في القيود: الدفتر الأستاذ متوازن؛ " : "مجموع الأرصدة المدينة لا يساوي الأرصدة الدائنة؛ الفرق ")
                    + Math.Abs(difference).ToString("N2", Inv) + scopedSource + "."));
            }

            // A traceable case adds an Info note. A scoped case with imbalance but no ledger
            // confirmation instead gets a Warning with the failure text, the ledger difference
            // when LedgerBalanced is false, or a generic note when it is unset.
            if (ledgerTraceable)
            {
                messages.Add(new ReportValidationMessage(
                    ReportValidationStatus.Info,
                    "سياق مراكز تكلفة متعددة",
                    "الدفتر الأستاذ (مداخل اليومية) لنفس الفترة والمراكز متوازن."));
            }
            else if (result != null && result.CenterScoped && messages.Count > 0)
            {
                messages.Add(new ReportValidationMessage(
                    ReportValidationStatus.Warning,
                    "سياق مراكز تكلفة متعددة",
                    string.IsNullOrWhiteSpace(result.LedgerCheckFailure)
                        ? (result.LedgerBalanced == false
                            ? "لم يؤكد التحقق من الدفتر الأستاذ توازن العرض (غير متوازن عند " + Math.Abs(result.LedgerBalanceDifference).ToString("N2", Inv) + ")."
                            : "لم يؤكد التحقق من الدفتر الأستاذ توازن العرض.")
                        : result.LedgerCheckFailure + "."));
            }

            // مصدر المقارنة مدرج ضمن حالة التحقق لا وسمًا مستقلاً.
            if (result.Comparison != null && !string.IsNullOrWhiteSpace(result.Comparison.Error))
            {
                // A comparison failure from LoadData appears here as a Warning, even when the
                // balances agree.
                messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, "مقارنة الفترة السابقة", result.Comparison.Error));
            }

            // The overall status is Danger if any message is Danger, otherwise Warning if any is
            // Warning, otherwise Ok. For example, a center view with a 12.50 gap and a balanced
            // ledger gives only Info messages, so the status is Ok.
            return new ReportValidationState(
                messages.Any(message => message.Severity == ReportValidationStatus.Danger)
                    ? ReportValidationStatus.Danger
                    : (messages.Any(message => message.Severity == ReportValidationStatus.Warning)
                        ? ReportValidationStatus.Warning
                        : ReportValidationStatus.Ok),
                messages,
                result.HasComparison ? result.Comparison.SourceCaption : null);
        }

        private static ReportComparisonResolution ToResolution(TrialBalanceStatementData.ComparisonContext context)
        {
            // A missing context or empty comparison balances means no comparison, with source None
            // and a no-previous-period caption.
            if (context == null || context.Balances == null || context.Balances.Count == 0)
            {
                return new ReportComparisonResolution
                {
                    Mode = ReportComparisonMode.Automatic,
                    HasComparison = false,
                    Source = FinancialComparisonPreviousSource.None,
                    SourceCaption = "لا توجد فترة سابقة"
                };
            }

            string caption = (context.SourceCaption ?? string.Empty).Trim();
            // The source is chosen from the caption text: one prefix means the last closed month,
            // and anything else means the previous fiscal year.
            bool lastClosedMonth = caption.StartsWith("آخر شهر مغلق ", StringComparison.Ordinal);
            ReportComparisonResolution resolution = new ReportComparisonResolution
            {
                Mode = ReportComparisonMode.Automatic,
                HasComparison = true,
                Source = lastClosedMonth
                    ? FinancialComparisonPreviousSource.LastClosedMonth
                    : FinancialComparisonPreviousSource.PreviousFiscalYear,
                SourceCaption = caption
            };
            if (!lastClosedMonth && caption.StartsWith("مقابل ", StringComparison.Ordinal))
            {
                // For a caption that starts with the comparison prefix, the trimmed text after
                // that prefix becomes the year name used in the column captions.
                resolution.PreviousFiscalYearName = caption.Substring("مقابل ".Length).Trim();
            }

            return resolution;
        }

        private static string QueryFiscalCaption(ReportQuery query)
        {
            // Without a fiscal year the caption is empty; otherwise it is the year name and status
            // joined by a dash.
            if (query.FiscalYear == null)
            {
                return string.Empty;
            }

            return query.FiscalYear.Name + " — " + query.FiscalYear.StatusText;
        }

        private static decimal? GetDecimal(DataTable table, string propertyName)
        {
            // Returns null when the table is null, the property is missing or the stored value is
            // not a boxed decimal, for example a double. The caller then uses its fallback
            // calculation.
            if (table == null || !table.ExtendedProperties.ContainsKey(propertyName))
            {
                return null;
            }

            object value = table.ExtendedProperties[propertyName];
            return value is decimal ? (decimal?)value : null;
        }

        // العمود غير الموجود يُقرأ صفرا.
        private static decimal GetDecimal(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column))
            {
                return 0m;
            }

            object value = row[column];
            // Null and DBNull read as zero. Any other value goes through Convert.ToDecimal with
            // invariant culture, so the string "12.5" reads as 12.5.
            return value == null || value == DBNull.Value
                ? 0m
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}
