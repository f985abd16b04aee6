/*
 * Produces the trial balance as an Arabic-captioned DataTable. It runs a KashfHisab trial-balance
 * build for a fiscal year, date range and cost center, then reshapes its rows into fixed display
 * columns with a bold total row. An optional comparison context supplies previous-period balances,
 * from either a shifted build of the previous fiscal year or a manual opening-balance snapshot.
 * Reconciliation deltas and flags travel on the result's ExtendedProperties. The level helpers
 * load the account tree and roll detail rows up to an ancestor level, and VerifyLevelTotals checks
 * that the rolled-up totals still match the detail totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Threading;

namespace RalveDor.AppReports.Builders
{

    /// <summary>
    /// Builds the data source for the Trial Balance Statement on top of
    /// <see cref="KashfHisab.Build_TrialBalance"/> and maps the model columns into the
    /// Arabic-caption keys that the Generic Table builder understands as well-known columns.
    /// </summary>
    public static class TrialBalanceStatementData
    {
        /// <summary>Previous-period balances and captions used by the comparison columns.</summary>
        public sealed class ComparisonContext
        {
            /// <summary>
            /// Keyed ordinally by account code; each value is a net already passed through the
            /// statement rounding. A rejected source leaves this empty, so BuildArabicTable adds no
            /// comparison columns.
            /// </summary>
            public Dictionary<string, decimal> Balances { get; set; } = new Dictionary<string, decimal>(StringComparer.Ordinal);
            public string SourceCaption { get; set; } = "";
            public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Set only for the shifted previous-fiscal-year comparison; manual snapshot and
            /// rejected contexts leave both dates null.
            /// </summary>
            public DateTime? PreviousFrom { get; set; }
            public DateTime? PreviousTo { get; set; }
            public string PeriodCaption { get; set; } = "";
            /// <summary>
            /// Carries the rejection text from the source service, or the duration-mismatch note
            /// when the two fiscal years differ by more than seven days; otherwise empty.
            /// </summary>
            public string Message { get; set; } = "";
        }

        /// <summary>Totals for one reporting level, used by header/footer verification.</summary>
        public sealed class LevelTotals
        {
            /// <summary>
            /// Zero marks the unaggregated detail rows; positive values are the aggregation level
            /// requested in VerifyLevelTotals.
            /// </summary>
            public int Level { get; set; }
            public int RowCount { get; set; }
            public decimal SumDebit { get; set; }
            public decimal SumCredit { get; set; }
            /// <summary>
            /// Summed from the "_CalcEnd" column, while Net is summed from "_CalcEnd_Net".
            /// </summary>
            public decimal OpeningNet { get; set; }
            public decimal Net { get; set; }
        }

        /// <summary>
        /// Holds the row read from fiscal_year by ResolveFiscalYearRange, with both dates truncated
        /// to midnight.
        /// </summary>
        private sealed class FiscalYearInfo
        {
            public int FiscalYearID { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Name { get; set; } = "";
        }

        /// <summary>
        /// One accounts_tree record as loaded by GetAccountHierarchyCache, used to walk from an
        /// account up to its ancestors.
        /// </summary>
        private sealed class AccountNode
        {
            public int AccountID;
            public int? ParentID;
            /// <summary>
            /// Zero means no level was stored; ResolvedLevel then derives it by counting parents.
            /// </summary>
            public int Level;
            public int DMType;
            public string Code = "";
            public string Name = "";
            public string AccountType = "";
        }

        /// <summary>Arabic header for the opening DEBIT column of the end-period variant.</summary>
        public const string ColumnOpeningDebit = "رصيد أول المدة مدين";

        /// <summary>Arabic header for the opening CREDIT column of the end-period variant.</summary>
        public const string ColumnOpeningCredit = "رصيد أول المدة دائن";

        // Statement row keys and table property names the trial balance screen uses; their text was not shipped: each is its own name.
        public const string ColDebit = "ColDebit";
        public const string ColCredit = "ColCredit";
        public const string ColDebitBalance = "ColDebitBalance";
        public const string ColCreditBalance = "ColCreditBalance";
        public const string ColNature = "ColNature";
        public const string ColPrevious = "ColPrevious";
        public const string ColChange = "ColChange";
        public const string ColChangePercent = "ColChangePercent";
        public const string PropDebitCreditDifference = "PropDebitCreditDifference";
        public const string PropBalancesDifference = "PropBalancesDifference";


        /// <summary>
        /// Builds the trial balance as a package table (the source for both the package and
        /// the normal calibrated builders). Null when there is no data.
        /// </summary>
        public static DataTable BuildPackageTable(
            int fiscalYearId, DateTime fromDate, DateTime toDate,
            int costCenterId, bool postClosing)
        {
            // Times are dropped so both the model and the comparison shift work on whole days.
            DateTime from = fromDate.Date;
            DateTime to = toDate.Date;
            // The same mode is passed on to BuildComparisonContext, so the previous-period build
            // uses identical closing rules.
            var mode = postClosing ? KashfHisab.TrialBalanceMode.PostClosing : KashfHisab.TrialBalanceMode.Cumulative;

            // IncludeChildren is off, so the model yields the flat account rows that
            // BuildArabicTable maps one to one.
            var model = new KashfHisab
            {
                IncludeChildren = false,
                DateFrom = from,
                DateTo = to,
                CurrentCostCenterID = costCenterId,
                CurrentFiscalYearID = fiscalYearId
            };
            // Fills model.Dt_Trial; everything below reads only that table.
            model.Build_TrialBalance(null, mode, false, false, null);

            var dt = model.Dt_Trial;
            if (dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            // In post-closing mode, rows whose balances both round to zero are removed first. The
            // table is then flagged so BuildArabicTable checks only the closing delta when
            // deciding reconciliation.
            if (postClosing)
            {
                dt = FilterPostClosingRows(dt);
                if (dt != null) dt.ExtendedProperties[ReportTextKeys.PostClosingReconciled] = true;
            }

            if (dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            // Opened-accounts filtering is off for the comparison build here, and no cancellation
            // is possible because CancellationToken.None is passed to it and to the mapping.
            var comparison = BuildComparisonContext(fiscalYearId, from, to, costCenterId,
                mode, false, CancellationToken.None);

            return BuildArabicTable(dt, CancellationToken.None, comparison);
        }

        /// <summary>Builds the trial balance restricted to one account category.</summary>
        public static DataTable BuildSubTrialBalanceTable(
            int fiscalYearId, DateTime fromDate, DateTime toDate,
            int costCenterId, int accountCategoryId,
            bool postClosing, bool excludeClosed, CancellationToken ct)
        {
            // A category id of zero or below is rejected before any database work; the message is
            // shown to the user as is.
            if (accountCategoryId <= 0)
            {
                throw new InvalidOperationException("يجب اختيار نوع الحساب المراد عرض ميزان مراجعه له");

            }
            var model = new KashfHisab
            {
                IncludeChildren = false,
                DateFrom = fromDate.Date,
                DateTo = toDate.Date,
                CurrentCostCenterID = costCenterId,
                CurrentFiscalYearID = fiscalYearId
            };

            // The third argument passes excludeClosed through, so closed accounts can be dropped
            // at the model level.
            model.Build_SubTrialBalance(
                accountCategoryId,
                postClosing ? KashfHisab.TrialBalanceMode.PostClosing : KashfHisab.TrialBalanceMode.Cumulative,
                excludeClosed);
            // Cancellation is checked only after the build has finished; the build itself receives
            // no token.
            ct.ThrowIfCancellationRequested();

            if (model.Dt_Trial == null || model.Dt_Trial.Rows.Count == 0)
            {
                return null;
            }

            // No comparison context is passed, so the sub trial balance gets no comparison columns
            // and no comparison captions or message in its properties.
            return BuildArabicTable(model.Dt_Trial, ct, null);
        }

        /// <summary>
        /// Keeps only the rows whose rounded debit or credit balance is non-zero.
        /// The source is returned unchanged when it is empty or lacks the balance columns.
        /// </summary>
        public static DataTable FilterPostClosingRows(DataTable source)
        {
            if (source == null || source.Rows.Count == 0)
            {
                return source;
            }

            // Tables without both balance columns cannot be judged, so they pass through
            // unfiltered.
            if (!source.Columns.Contains("عليه") || !source.Columns.Contains("له"))
            {
                return source;
            }


            // Clone copies only the schema, so the filtered table starts empty and receives copies
            // of the kept rows.
            DataTable filtered = source.Clone();

            foreach (DataRow row in source.Rows)
            {
                decimal debit = row["عليه"] == DBNull.Value ? 0m : Convert.ToDecimal(row["عليه"]);
                decimal credit = row["له"] == DBNull.Value ? 0m : Convert.ToDecimal(row["له"]);
                // Rounding happens before the zero test, so a balance that only shows as zero at
                // statement precision still counts as zero.
                debit = Round(debit);
                credit = Round(credit);

                // A row stays when either side is non-zero, including a row that carries both a
                // debit and a credit balance.
                if (debit != 0m || credit != 0m)
                {
                    filtered.ImportRow(row);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Resolves the comparison-period balance source. A rejected source yields a
        /// context that only carries the rejection message. Returns null when no source
        /// exists (highlight disabled for that comparison).
        /// </summary>
        public static ComparisonContext BuildComparisonContext(
            int currentFiscalYearId, DateTime currentFrom, DateTime currentTo,
            int costCenterId, KashfHisab.TrialBalanceMode mode, bool excludeClosed,
            CancellationToken ct)
        {
            FinancialComparisonSourceResult source;
            // The connection is disposed before any further query; the later builds and lookups
            // open their own connections.
            using (var db = new DatabaseAccess())
            {
                var service = new FinancialComparisonSourceService(db);
                source = service.ResolvePreviousSource(
                    currentFiscalYearId, null, null, costCenterId);
            }

            // A rejection outranks every other outcome. The returned context has no balances, so
            // no comparison columns appear, but its message and caption still reach the output
            // properties.
            if (source.IsRejected)
            {
                return new ComparisonContext
                {
                    SourceCaption = source.SourceCaption,
                    Message = source.RejectionMessage
                };
            }

            // No previous source means comparison is switched off: BuildArabicTable receives null
            // and writes no comparison properties at all.
            if (source.Source == FinancialComparisonPreviousSource.None)
            {
                return null;
            }

            if (source.Source == FinancialComparisonPreviousSource.Manual)
            {
                // Manual balances fall back to the current fiscal year when the service names
                // none, and to the latest snapshot date when it gives no date.
                return BuildManualBalanceContext(
                    source.ManualBalancesFiscalYearId ?? currentFiscalYearId, costCenterId,
                    source.ManualSnapshotDate, ct);
            }

            if (source.PreviousFiscalYearId.HasValue)
            {
                // Either lookup throws when its fiscal year row is missing, so a dangling
                // previous-year id fails the whole build.
                var currentYear = ResolveFiscalYearRange(currentFiscalYearId);
                var previousYear = ResolveFiscalYearRange(source.PreviousFiscalYearId.Value);

                // Both ends of the current range are mapped into the previous fiscal year by the
                // service, using the start and end of each year.
                DateTime cmpFrom = FinancialComparisonSourceService.ShiftToComparisonFiscalYear(
                    currentFrom, currentYear.StartDate, currentYear.EndDate,
                    previousYear.StartDate, previousYear.EndDate);

                DateTime cmpTo = FinancialComparisonSourceService.ShiftToComparisonFiscalYear(
                    currentTo, currentYear.StartDate, currentYear.EndDate,
                    previousYear.StartDate, previousYear.EndDate);
                // Shifting can invert a very short range, so the end is clamped to the start,
                // which gives at least a one-day window.
                if (cmpTo < cmpFrom)
                {
                    cmpTo = cmpFrom;
                }

                // Independent build for the comparison fiscal year with the same mode;
                // only the dates and fiscal year are shifted.
                var cmpModel = new KashfHisab
                {
                    IncludeChildren = false,
                    DateFrom = cmpFrom.Date,
                    DateTo = cmpTo.Date,
                    CurrentCostCenterID = costCenterId,
                    CurrentFiscalYearID = source.PreviousFiscalYearId.Value
                };
                // The comparison build honours excludeClosed, unlike the current-period build in
                // BuildPackageTable.
                cmpModel.Build_TrialBalance(null, mode, excludeClosed, false, null);

                var names = new Dictionary<string, string>(StringComparer.Ordinal);
                // The names map is filled alongside the balances, so accounts found only in the
                // previous period can still be labelled.
                var balances = ExtractBalanceMap(cmpModel.Dt_Trial, ct, names);

                string sourceCaption = ReportTextKeys.ComparisonCaption + previousYear.Name;
                // Lengths are inclusive of both ends: a start and end that are 364 days apart give
                // 365 days.
                int currentDays = (currentYear.EndDate - currentYear.StartDate).Days + 1;
                int previousDays = (previousYear.EndDate - previousYear.StartDate).Days + 1;
                // A tolerance of seven days is allowed. With a current year of 365 days, a 358-day
                // previous year adds no note, but a 357-day one (difference 8) does.
                if (Math.Abs(previousDays - currentDays) > 7)
                {
                    // Over 366 days is always reported as irregular, even when the previous year
                    // is also longer than the current one.
                    string durationNote = previousDays > 366 ? ReportTextKeys.ComparisonDurationIrregular
                        : previousDays < currentDays ? ReportTextKeys.ComparisonDurationShorter
                        : ReportTextKeys.ComparisonDurationLonger;
                    sourceCaption += durationNote;
                }

                var context = new ComparisonContext()
                {
                    Balances = balances,
                    Names = names,
                    SourceCaption = sourceCaption,
                    PreviousFrom = cmpFrom.Date,
                    PreviousTo = cmpTo.Date,
                    // Explicit "fiscal year + period" caption so the delta header can
                    // never be mistaken for a whole-fiscal-year comparison.
                    PeriodCaption = ReportTextKeys.PeriodOf + MelroliaFormats.FormatDate(cmpFrom)
                        + ReportTextKeys.RangeDash + MelroliaFormats.FormatDate(cmpTo)
                };
                // Uses the same seven-day test as the caption note, so the message and the caption
                // suffix always appear together.
                if (Math.Abs(previousDays - currentDays) > 7)
                {
                    context.Message = string.Format(ReportTextKeys.ComparisonDurationDifferent,
                           previousYear.Name, MelroliaFormats.FormatDate(previousYear.StartDate), MelroliaFormats.FormatDate(previousYear.EndDate), previousDays)
                        + string.Format(ReportTextKeys.ComparisonDurationDifferentNote, currentDays);
                }
                return context;
            }

            // A source that is neither None, Manual nor tied to a previous fiscal year id yields
            // no comparison.
            return null;
        }



        /// <summary>
        /// Converts a trial-balance table into account code → rounded net from "_CalcEnd_Net". A
        /// null table gives an empty map, and a missing net column gives zero for every code.
        /// </summary>
        private static Dictionary<string, decimal> ExtractBalanceMap(
            DataTable dt, CancellationToken ct, Dictionary<string, string> names = null)
        {
            var map = new Dictionary<string, decimal>(StringComparer.Ordinal);

            if (dt == null)
            {
                return map;
            }

            foreach (DataRow row in dt.Rows)
            {
                ct.ThrowIfCancellationRequested();

                // Rows without a code cannot be matched against the current period, so they are
                // skipped.
                string code = (Convert.ToString(row[DbSchema.Column.AccountCode]) ?? "");
                if (string.IsNullOrWhiteSpace(code))
                {
                    continue;
                }

                decimal net = dt.Columns.Contains("_CalcEnd_Net") && row["_CalcEnd_Net"] != DBNull.Value
                    ? Convert.ToDecimal(row["_CalcEnd_Net"])
                    : 0m;

                // A repeated code overwrites the earlier value, so the last row for that code
                // wins; it is not summed.
                map[code] = Round(net);

                if (names != null && dt.Columns.Contains(DbSchema.Column.AccountName))
                {
                    names[code] = Convert.ToString(row[DbSchema.Column.AccountName]) ?? "";
                }
            }

            return map;
        }

        private static ComparisonContext BuildManualBalanceContext(
            int fiscalYearId, int costCenterId, DateTime? asOf, CancellationToken ct)
        {
            // An explicit snapshot date takes priority; otherwise the newest snapshot in the year
            // is used, and with no snapshot at all the comparison is disabled.
            DateTime? effectiveAsOf = asOf ?? ResolveLatestOpeningSnapshotDate(fiscalYearId, costCenterId);
            if (!effectiveAsOf.HasValue)
            {
                return null;
            }

            // The cost-center condition and its parameter are both added only for a positive id,
            // so the SQL placeholder and the parameter list always agree.
            string spendingFilter = costCenterId > 0
                ? "AND " + CostCenterHierarchyService.Condition("tk.CostCenterID", costCenterId, "@COST_CENTER_ID") + " "
                : "";

            // The correlated subquery keeps, for each account and MType, only the snapshot row
            // with the latest transaction date on or before @AsOf. Older or later entries for the
            // same account are ignored.
            string sql =
                "SELECT td_all.AccountID, tk.AccountCode, tk.AccountName, tk.AccountType, td_all.MType, td_all.OpeningBalance " +
                "FROM accounts_tree_openingbalancestatement_data td_all " +
                "INNER JOIN accounts_tree tk ON tk.AccountID = td_all.AccountID " +
                "WHERE td_all.FiscalYearID = @FiscalYearID " + spendingFilter +
                "AND td_all.OpeningBalanceTransactionDate = ( " +
                "SELECT MAX(td_inner.OpeningBalanceTransactionDate) " +
                "FROM accounts_tree_openingbalancestatement_data td_inner " +
                "WHERE  td_inner.FiscalYearID = td_all.FiscalYearID AND td_inner.AccountID = td_all.AccountID AND td_inner.MType = td_all.MType " +
                "AND td_inner.OpeningBalanceTransactionDate <= @AsOf ) " +
                "ORDER BY tk.AccountCode ASC";

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = effectiveAsOf.Value.Date }
            };
            // Zero or a negative cost center id means no cost-center filter.
            if (costCenterId > 0)
            {
                parameters.Add(new MySqlParameter("@COST_CENTER_ID", MySqlDbType.Int32) { Value = costCenterId });
            }

            var balanceDataTable = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(sql, parameters.ToArray(), balanceDataTable);
            }

            var balances = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var names = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (DataRow row in balanceDataTable.Rows)
            {
                ct.ThrowIfCancellationRequested();

                string codeKey = Convert.ToString(row[DbSchema.Column.AccountCode]) ?? "";
                if (string.IsNullOrWhiteSpace(codeKey))
                {
                    continue;
                }

                // The account type text, not the MType column, is what decides how the stored
                // opening balance is split into debit and credit.
                string mType = Convert.ToString(row[DbSchema.Column.AccountType]) ?? "";
                var openingBalanceValue = row["OpeningBalance"] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(row["OpeningBalance"]);


                // The service turns the single stored amount into a debit and a credit part
                // according to the account type.
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(mType, openingBalanceValue, out var debit, out var credit);


                decimal value = debit - credit;

                // Unlike ExtractBalanceMap, rows sharing a code are summed here; for example, two
                // MType rows of 100 and -30 for one account give 70.
                balances[codeKey] = (balances.TryGetValue(codeKey, out var existingValue) ? existingValue : 0m) + Round(value);
                names[codeKey] = Convert.ToString(row[DbSchema.Column.AccountName]) ?? "";
            }

            // PreviousFrom and PreviousTo stay null and Message stays empty for a snapshot
            // comparison.
            return new ComparisonContext
            {
                Balances = balances,
                Names = names,
                SourceCaption = ReportTextKeys.OpeningSnapshotCaption + MelroliaFormats.FormatDate(effectiveAsOf.Value),
                PeriodCaption = ReportTextKeys.OpeningSnapshotOnDate + MelroliaFormats.FormatDate(effectiveAsOf.Value)
            };
        }

        private static DateTime? ResolveLatestOpeningSnapshotDate(
            int fiscalYearId, int costCenterId)
        {
            string spendingFilter = costCenterId > 0
                ? "AND " + CostCenterHierarchyService.Condition("accounts_tree.CostCenterID", costCenterId, "@COST_CENTER_ID") + " "
                : "";

            // MAX over no matching rows returns SQL NULL, which the check below turns into a null
            // date.
            string sql =
                "SELECT MAX(accounts_tree_openingbalancestatement_data.OpeningBalanceTransactionDate) AS MaxDate " +
                "FROM accounts_tree_openingbalancestatement_data " +
                "INNER JOIN accounts_tree ON accounts_tree.AccountID = accounts_tree_openingbalancestatement_data.AccountID " +
                "WHERE accounts_tree_openingbalancestatement_data.FiscalYearID = @FiscalYearID " + spendingFilter;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
            {
                parameters.Add(new MySqlParameter("@COST_CENTER_ID", MySqlDbType.Int32) { Value = costCenterId });
            }

            using (var db = new DatabaseAccess())
            {
                object scalar = db.ExecuteScalar(sql, parameters.ToArray());
                // Both a null reader result and DBNull mean that no snapshot exists for the year
                // and cost center.
                if (scalar == null || scalar == DBNull.Value)
                {
                    return null;
                }
                return Convert.ToDateTime(scalar).Date;
            }
        }

        private static FiscalYearInfo ResolveFiscalYearRange(int fiscalYearId)
        {
            var dataTable = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(
                    "SELECT FiscalYearID, FiscalYearName, FiscalYearStartDate, FiscalYearEndDate " +
                    "FROM fiscal_year WHERE FiscalYearID = @FiscalYearID LIMIT 1",
                    new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } },
                    dataTable);
            }

            // A missing fiscal year is treated as an error, not as an empty comparison.
            if (dataTable.Rows.Count == 0)
            {
                throw new InvalidOperationException("تعذر العثور على بيانات السنة المالية المحددة.");
            }

            DataRow row = dataTable.Rows[0];
            return new FiscalYearInfo
            {
                FiscalYearID = Convert.ToInt32(row["FiscalYearID"]),
                Name = Convert.ToString(row["FiscalYearName"]) ?? "",
                StartDate = Convert.ToDateTime(row["FiscalYearStartDate"]).Date,
                EndDate = Convert.ToDateTime(row["FiscalYearEndDate"]).Date
            };
        }

        public static DataTable BuildArabicTable(
            DataTable baseDt, CancellationToken ct, ComparisonContext comparison = null)
        {
            // Convenience overload without the opening-balance columns.
            return BuildArabicTable(baseDt, ct, comparison, false);
        }

        public static DataTable BuildArabicTable(
            DataTable baseDt, CancellationToken ct, ComparisonContext comparison,
            bool includeOpeningColumns)
        {
            // Column order is code, name, optional opening debit/credit, period debit/credit, end
            // debit/credit, balance type, the optional four comparison columns, and finally the
            // bold flag. ApplyResidueVariance reads the code and bold columns by these same
            // literal names.
            const string colCode = "رقم_الحساب";
            const string colName = "الحساب";
            const string colOpeningDebit = ColumnOpeningDebit;
            const string colOpeningCredit = ColumnOpeningCredit;
            const string colEndDebit = "رصيد_آخر_المده_مدين";
            const string colEndCredit = "رصيد_آخر_المده_دائن";
            const string colComparison = "الفترة_المماثلة";
            const string colChange = "التغير_عن_الفترة_المماثلة";
            const string colChangePercent = "نسبة_التغير";
            const string colSourceDynamic = "عمود_المقارنة_الديناميكي";
            const string colBold = "غامق";
            string colDebit = ReportTextKeys.BalanceDebit;
            string colCredit = ReportTextKeys.BalanceCredit;

            DataTable result = new DataTable();
            result.Columns.Add(colCode, typeof(string));
            result.Columns.Add(colName, typeof(string));

            // Opening columns appear only when the caller asks for them and the source has both
            // opening columns; otherwise the request is silently ignored.
            bool openingApplicable = includeOpeningColumns && baseDt != null
                && baseDt.Columns.Contains("_CalcOpenDebit") && baseDt.Columns.Contains("_CalcOpenCredit");
            if (openingApplicable)
            {
                result.Columns.Add(colOpeningDebit, typeof(decimal));
                result.Columns.Add(colOpeningCredit, typeof(decimal));
            }

            result.Columns.Add(colDebit, typeof(decimal));
            result.Columns.Add(colCredit, typeof(decimal));
            result.Columns.Add(colEndDebit, typeof(decimal));
            result.Columns.Add(colEndCredit, typeof(decimal));
            result.Columns.Add(ReportColumns.StatementCurrentBalanceType, typeof(string));

            // A context with no balances, such as a rejected source, produces no comparison
            // columns.
            bool hasComparison = comparison != null && comparison.Balances != null && comparison.Balances.Count > 0;
            if (hasComparison)
            {
                result.Columns.Add(colComparison, typeof(decimal));
                result.Columns.Add(colChange, typeof(decimal));
                result.Columns.Add(colChangePercent, typeof(decimal));
                result.Columns.Add(colSourceDynamic, typeof(string));
                result.ExtendedProperties[ReportTextKeys.StatementComparisonCaption] = comparison.SourceCaption;
            }
            // The period caption and message are written for any non-null context, so a rejection
            // message still reaches the report with no comparison columns.
            if (comparison != null)
            {
                result.ExtendedProperties[ReportTextKeys.StatementComparisonPeriod] = comparison.PeriodCaption ?? "";
                result.ExtendedProperties[ReportTextKeys.StatementComparisonMessage] = comparison.Message ?? "";
            }

            result.Columns.Add(colBold, typeof(bool));

            // Totals add up rounded row values for display, while the deltas on the following
            // lines add up unrounded debit-minus-credit amounts so the reconciliation check is not
            // distorted by rounding.
            decimal openingDebitTotal = 0, openingCreditTotal = 0;
            decimal debitTotal = 0, creditTotal = 0;
            decimal endDebitTotal = 0, endCreditTotal = 0;
            decimal comparisonTotal = 0, changeTotal = 0;
            decimal openingDelta = 0, endDelta = 0, closingDelta = 0;

            // Rows are collected first and added to the table later, so comparison-only rows can
            // be merged and the list re-sorted by code.
            var accountRows = new List<DataRow>();
            var emittedCodes = new HashSet<string>(StringComparer.Ordinal);

            if (baseDt != null)
                foreach (DataRow sourceRow in baseDt.Rows)
                {
                    ct.ThrowIfCancellationRequested();

                    // A DBNull code converts to an empty string; a null code skips the comparison
                    // lookup and is never recorded as emitted.
                    string code = Convert.ToString(sourceRow[DbSchema.Column.AccountCode]);
                    string name = Convert.ToString(sourceRow[DbSchema.Column.AccountName]);

                    decimal sourceOpenDebit = baseDt.Columns.Contains("_CalcOpenDebit")
                        ? (sourceRow["_CalcOpenDebit"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(sourceRow["_CalcOpenDebit"]))
                        : 0m;

                    decimal sourceOpenCredit = baseDt.Columns.Contains("_CalcOpenCredit")
                        ? (sourceRow["_CalcOpenCredit"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(sourceRow["_CalcOpenCredit"]))
                        : 0m;

                    // The period debit and credit come from the
                    // "_CalcEnd_DebitAmount"/"_CalcEnd_CreditAmount" columns, while the end
                    // balances come from the two balance columns read next.
                    decimal sourceDebit = sourceRow["_CalcEnd_DebitAmount"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(sourceRow["_CalcEnd_DebitAmount"]);

                    decimal sourceCredit = sourceRow["_CalcEnd_CreditAmount"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(sourceRow["_CalcEnd_CreditAmount"]);

                    decimal balanceDebit = sourceRow["عليه"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(sourceRow["عليه"]);

                    decimal balanceCredit = sourceRow["له"] == DBNull.Value
                        ? 0m
                        : Convert.ToDecimal(sourceRow["له"]);

                    // The three deltas measure, on raw values, how far the opening, period and
                    // closing sides fall short of balancing.
                    openingDelta += (sourceOpenDebit - sourceOpenCredit);
                    endDelta += (sourceDebit - sourceCredit);
                    closingDelta += (balanceDebit - balanceCredit);

                    decimal debit = Round(sourceDebit);
                    decimal credit = Round(sourceCredit);
                    balanceDebit = Round(balanceDebit);
                    balanceCredit = Round(balanceCredit);

                    // The balance type follows the rounded values. Debit wins when both sides are
                    // positive, and a row rounding to zero on both sides shows the zero caption.
                    string displayBalanceType = balanceDebit > 0m
                        ? colDebit
                        : (balanceCredit > 0
                            ? colCredit
                            : ReportTextKeys.BalanceZero);
                    DataRow arabicRow = result.NewRow();
                    arabicRow[colCode] = code;
                    arabicRow[colName] = name;

                    if (openingApplicable)
                    {
                        decimal openingDebitLocal = sourceRow["_CalcOpenDebit"] == DBNull.Value
                            ? 0m
                            : Round(Convert.ToDecimal(sourceRow["_CalcOpenDebit"]));

                        decimal openingCreditLocal = sourceRow["_CalcOpenCredit"] == DBNull.Value
                            ? 0m
                            : Round(Convert.ToDecimal(sourceRow["_CalcOpenCredit"]));

                        arabicRow[colOpeningDebit] = openingDebitLocal;
                        arabicRow[colOpeningCredit] = openingCreditLocal;

                        openingDebitTotal += openingDebitLocal;
                        openingCreditTotal += openingCreditLocal;
                    }

                    arabicRow[colDebit] = debit;
                    arabicRow[colCredit] = credit;
                    arabicRow[colEndDebit] = balanceDebit;
                    arabicRow[colEndCredit] = balanceCredit;
                    arabicRow[ReportColumns.StatementCurrentBalanceType] = displayBalanceType;

                    if (hasComparison)
                    {
                        // The current value is signed with debit positive, for example a credit
                        // balance of 40 gives -40, and it is compared with the stored previous
                        // net.
                        decimal currentValue = Round(balanceDebit - balanceCredit);
                        decimal previousValue;
                        if (code == null || !comparison.Balances.TryGetValue(code, out previousValue))
                        {
                            previousValue = 0m;
                        }

                        decimal change = Round(currentValue - previousValue);
                        // A zero previous value gives 0% when current is also zero and 100%
                        // otherwise. For example, previous 100 and current 80 give a change of -20
                        // and -20.00%; previous -100 and current 150 give a change of 250 and
                        // 250.00% because the divisor is the absolute value.
                        decimal percent = previousValue == 0m
                            ? (currentValue == 0m ? 0m : 100m)
                            : Math.Round((change / Math.Abs(previousValue)) * 100m, 2, MidpointRounding.AwayFromZero);

                        arabicRow[colComparison] = previousValue;
                        arabicRow[colChange] = change;
                        arabicRow[colChangePercent] = percent;
                        arabicRow[colSourceDynamic] = comparison.SourceCaption;

                        comparisonTotal += previousValue;
                        changeTotal += change;
                    }

                    arabicRow[colBold] = false;

                    accountRows.Add(arabicRow);
                    // Recorded codes prevent the same account from also receiving a
                    // comparison-only row below.
                    if (code != null) emittedCodes.Add(code);

                    debitTotal += debit;
                    creditTotal += credit;
                    endDebitTotal += balanceDebit;
                    endCreditTotal += balanceCredit;
                }

            // Comparison rows for accounts that exist in the previous period only.
            int comparisonOnlyCount = 0;
            if (hasComparison)
            {
                foreach (var kvp in comparison.Balances.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    ct.ThrowIfCancellationRequested();
                    // Only accounts that are absent now and were non-zero before get a row, which
                    // also keeps the division below away from zero.
                    if (emittedCodes.Contains(kvp.Key)) continue;
                    if (kvp.Value == 0m) continue;

                    string resolvedName;
                    if (comparison.Names == null || !comparison.Names.TryGetValue(kvp.Key, out resolvedName))
                        resolvedName = kvp.Key;
                    decimal valueP = kvp.Value;
                    // The current value is zero, so the change is the negated previous value. The
                    // percent is always -100 for a positive previous value and +100 for a negative
                    // one; for example 40 gives a change of -40 and -100.00%.
                    decimal changeP = Round(decimal.Zero - valueP);
                    DataRow compRow = result.NewRow();
                    compRow[colCode] = kvp.Key;
                    compRow[colName] = resolvedName;
                    if (openingApplicable) { compRow[colOpeningDebit] = 0m; compRow[colOpeningCredit] = 0m; }
                    compRow[colDebit] = 0m;
                    compRow[colCredit] = 0m;
                    compRow[colEndDebit] = 0m;
                    compRow[colEndCredit] = 0m;
                    compRow[ReportColumns.StatementCurrentBalanceType] = ReportTextKeys.BalanceZero;
                    compRow[colComparison] = valueP;
                    compRow[colChange] = changeP;
                    compRow[colChangePercent] = Math.Round((changeP / Math.Abs(valueP)) * 100m, 2, MidpointRounding.AwayFromZero);
                    compRow[colSourceDynamic] = comparison.SourceCaption;
                    compRow[colBold] = false;
                    accountRows.Add(compRow);
                    comparisonTotal += valueP; changeTotal += changeP;
                    comparisonOnlyCount++;
                }

                // The merged list is re-sorted by code only when comparison-only rows were added;
                // otherwise the source row order is kept.
                if (comparisonOnlyCount > 0)
                    accountRows = accountRows.OrderBy(r => Convert.ToString(r[colCode]) ?? "", StringComparer.Ordinal).ToList();
            }

            foreach (DataRow ar in accountRows) result.Rows.Add(ar);

            // Collapse micro-cent binary-float residue on the display totals.
            debitTotal = Round(debitTotal);
            // Totals were built from rounded values, so this only collapses accumulated residue,
            // and it happens before the residue check compares the two sides.
            creditTotal = Round(creditTotal);
            endDebitTotal = Round(endDebitTotal);
            endCreditTotal = Round(endCreditTotal);

            // Sub-cent residue is absorbed only at statement precision 0, when the
            // source delta is negligible and the displayed gap is at most 15.
            if (RalveDor.Classes.DaqiqDecimalPrecision.StatementDecimals <= 0)
            {
                // With zero statement decimals, rows can round so the sides no longer match
                // although the raw data balances. For example, if raw closing delta is 0 but
                // rounded end debits total 20 and credits 21, the gap of 1 is within 15, so 1 is
                // added to the largest end debit and both totals become 21. End columns are fixed
                // first, then period, then opening.
                if (Math.Abs(closingDelta) <= 0.01m && endDebitTotal != endCreditTotal && Math.Abs(endDebitTotal - endCreditTotal) <= 15m)
                    ApplyResidueVariance(result, colEndDebit, colEndCredit, ref endDebitTotal, ref endCreditTotal);
                if (Math.Abs(endDelta) <= 0.01m && debitTotal != creditTotal && Math.Abs(debitTotal - creditTotal) <= 15m)
                    ApplyResidueVariance(result, colDebit, colCredit, ref debitTotal, ref creditTotal);
                // The opening totals are sums of rounded values and are passed straight in without
                // a separate rounding step.
                if (openingApplicable && Math.Abs(openingDelta) <= 0.01m && openingDebitTotal != openingCreditTotal && Math.Abs(openingDebitTotal - openingCreditTotal) <= 15m)
                    ApplyResidueVariance(result, colOpeningDebit, colOpeningCredit, ref openingDebitTotal, ref openingCreditTotal);
            }

            // The deltas are stored and checked at two decimals, away from zero, whatever the
            // statement precision is.
            decimal roundedOpeningDelta = Math.Round(openingDelta, 2, MidpointRounding.AwayFromZero);
            decimal roundedEndDelta = Math.Round(endDelta, 2, MidpointRounding.AwayFromZero);
            decimal roundedClosingDelta = Math.Round(closingDelta, 2, MidpointRounding.AwayFromZero);

            decimal reconciliationTolerance = RalveDor.AppReports.Accounts.ReconciliationTolerance.Base;
            // A table flagged as post-closing reconciled is judged on the closing delta alone.
            // Without opening columns, the closing and period deltas must both be within
            // tolerance; with opening columns, all three must be.
            bool differenceReconciles = baseDt != null
                && baseDt.ExtendedProperties.ContainsKey(ReportTextKeys.PostClosingReconciled)
                && Convert.ToBoolean(baseDt.ExtendedProperties[ReportTextKeys.PostClosingReconciled])
                ? RalveDor.AppReports.Accounts.ReconciliationTolerance.Within(roundedClosingDelta, reconciliationTolerance)
                : (!openingApplicable
                ? RalveDor.AppReports.Accounts.ReconciliationTolerance.Within(roundedClosingDelta, reconciliationTolerance)
                    && RalveDor.AppReports.Accounts.ReconciliationTolerance.Within(roundedEndDelta, reconciliationTolerance)
                // End-period variant (opening + ending columns): the opening delta
                // must also be within tolerance.
                : RalveDor.AppReports.Accounts.ReconciliationTolerance.Within(roundedOpeningDelta, reconciliationTolerance)
                    && RalveDor.AppReports.Accounts.ReconciliationTolerance.Within(roundedEndDelta, reconciliationTolerance)
                    && RalveDor.AppReports.Accounts.ReconciliationTolerance.Within(roundedClosingDelta, reconciliationTolerance));

            // Downstream readers get the rounded deltas, the outcome, the tolerance used and the
            // number of comparison-only rows appended.
            result.ExtendedProperties[ReportTextKeys.OpeningDifference] = roundedOpeningDelta;
            result.ExtendedProperties[ReportTextKeys.EndDifference] = roundedEndDelta;
            result.ExtendedProperties[ReportTextKeys.ClosingDifference] = roundedClosingDelta;
            result.ExtendedProperties[ReportTextKeys.IsReconciled] = differenceReconciles;
            result.ExtendedProperties[ReportTextKeys.ReconciliationTolerance] = reconciliationTolerance;
            result.ExtendedProperties[ReportTextKeys.TrialBalanceComparisonRowsAppended] = comparisonOnlyCount;
            // The total row's balance-type cell shows the zero caption when balanced and the
            // mismatch caption otherwise, so the footer itself signals the result.
            string trialDifferenceText = differenceReconciles
                ? ReportTextKeys.BalanceZero
                : ReportTextKeys.ReconciliationMismatch;

            // The total row has an empty code and the bold flag set, which is how
            // ApplyResidueVariance and any display styling recognise it.
            var totalRow = result.NewRow();
            totalRow[colCode] = "";
            totalRow[colName] = "الإجمالي";

            if (openingApplicable)
            {
                // Opening totals are rounded only here, after any residue adjustment.
                totalRow[colOpeningDebit] = Round(openingDebitTotal);
                totalRow[colOpeningCredit] = Round(openingCreditTotal);
            }

            totalRow[colDebit] = debitTotal;
            totalRow[colCredit] = creditTotal;
            totalRow[colEndDebit] = endDebitTotal;
            totalRow[colEndCredit] = endCreditTotal;
            totalRow[ReportColumns.StatementCurrentBalanceType] = trialDifferenceText;

            if (hasComparison)
            {
                // The total percent uses the same rule as the rows, but on the summed previous
                // values and changes, so it is not an average of the row percents.
                comparisonTotal = Round(comparisonTotal);
                changeTotal = Round(changeTotal);
                decimal percent = comparisonTotal == 0m
                    ? (changeTotal == 0m ? 0m : 100m)
                    : Math.Round((changeTotal / Math.Abs(comparisonTotal)) * 100m, 2, MidpointRounding.AwayFromZero);

                totalRow[colComparison] = comparisonTotal;
                totalRow[colChange] = changeTotal;
                totalRow[colChangePercent] = percent;
                totalRow[colSourceDynamic] = comparison.SourceCaption;
            }
            totalRow[colBold] = true;

            result.Rows.Add(totalRow);
            return result;
        }

        #region  levels
        /// <summary>
        /// Rolls a trial-balance table up to the given account level. A null table gives null, and
        /// a non-positive level or a table without an AccountID column gives an unmodified copy.
        /// The account tree is reloaded from the database on each call.
        /// </summary>
        public static DataTable AggregateToLevel(
            DataTable baseDt, int level, CancellationToken ct)
        {
            if (baseDt == null)
            {
                return null;
            }

            // no usable target level (0 or absent column): return a plain copy
            // rather than throwing, so callers (and verification) never crash.
            if (level <= 0 || !baseDt.Columns.Contains(DbSchema.Column.AccountID))
            {
                return baseDt.Copy();
            }

            return AggregateToLevelInternal(baseDt, level, GetAccountHierarchyCache(), ct);
        }

        /// <summary>
        /// Returns the stored level when it is positive. Otherwise it counts the root as 1 and adds
        /// one per parent found, so an account two parents below a root resolves to 3.
        /// </summary>
        private static int ResolvedLevel(AccountNode node, Dictionary<int, AccountNode> tree)
        {
            if (node.Level > 0) return node.Level;
            int lv = 1;
            AccountNode cur = node;
            // The walk stops after 32 hops or at a parent missing from the tree, so cycles or
            // broken links cannot loop forever.
            for (int guard = 0; guard < 32 && cur.ParentID.HasValue; guard++)
            {
                if (!tree.TryGetValue(cur.ParentID.Value, out cur)) break;
                lv++;
            }
            return lv;
        }

        /// <summary>
        /// Despite the name, this queries the whole accounts_tree on every call; VerifyLevelTotals
        /// loads it once and reuses it across levels.
        /// </summary>
        private static Dictionary<int, AccountNode> GetAccountHierarchyCache()
        {
            var dataTable = new DataTable();
            using (var db = new DatabaseAccess())
            {
                db.GetData(
                    "SELECT AccountID, AccountCode, AccountName, ParentID, AccountLevel, AccountType, DMType " +
                    "FROM accounts_tree",
                    null, dataTable);
            }

            var tree = new Dictionary<int, AccountNode>();
            foreach (DataRow row in dataTable.Rows)
            {
                int id = row[DbSchema.Column.AccountID] == DBNull.Value ? 0 : Convert.ToInt32(row[DbSchema.Column.AccountID]);
                // Rows with a null or non-positive id are dropped; a repeated id keeps the last
                // row read.
                if (id <= 0) continue;
                tree[id] = new AccountNode
                {
                    AccountID = id,
                    Code = Convert.ToString(row[DbSchema.Column.AccountCode]) ?? "",
                    Name = Convert.ToString(row[DbSchema.Column.AccountName]) ?? "",
                    ParentID = row[DbSchema.Column.ParentID] == DBNull.Value ? (int?)null : Convert.ToInt32(row[DbSchema.Column.ParentID]),
                    Level = row[DbSchema.Column.AccountLevel] == DBNull.Value ? 0 : Convert.ToInt32(row[DbSchema.Column.AccountLevel]),
                    AccountType = Convert.ToString(row[DbSchema.Column.AccountType]) ?? "",
                    DMType = row[DbSchema.Column.DMType] == DBNull.Value ? 0 : Convert.ToInt32(row[DbSchema.Column.DMType])
                };
            }
            return tree;
        }


        /// <summary>
        /// Aggregates the table to each requested level and compares the level totals
        /// (debit, credit, opening net, final net) with the detail totals. The largest
        /// absolute difference is returned in <paramref name="maxDifference"/>.
        /// </summary>
        public static IReadOnlyList<LevelTotals> VerifyLevelTotals(
            DataTable baseDt, IEnumerable<int> levels, CancellationToken ct, out decimal maxDifference)
        {
            maxDifference = 0m;
            var totals = new List<LevelTotals>();

            if (baseDt == null)
            {
                return totals;
            }

            // The tree is loaded lazily, so a call with no positive levels never touches the
            // database.
            Dictionary<int, AccountNode> tree = null;

            // Level 0 is the detail baseline against which every aggregated level is compared.
            LevelTotals leaf = ComputeTotals(baseDt, 0);
            totals.Add(leaf);

            // Non-positive and duplicate levels are ignored, and a null sequence is treated as
            // empty.
            foreach (int level in (levels ?? Enumerable.Empty<int>()).Where(l => l > 0).Distinct())
            {
                ct.ThrowIfCancellationRequested();
                if (tree == null) tree = GetAccountHierarchyCache();

                LevelTotals levelTotal = ComputeTotals(AggregateToLevelInternal(baseDt, level, tree, ct), level);
                totals.Add(levelTotal);

                // Only the largest absolute difference across all four measures and all levels is
                // kept; which level or measure produced it is not reported.
                maxDifference = Math.Max(maxDifference, Math.Abs(levelTotal.SumDebit - leaf.SumDebit));
                maxDifference = Math.Max(maxDifference, Math.Abs(levelTotal.SumCredit - leaf.SumCredit));
                maxDifference = Math.Max(maxDifference, Math.Abs(levelTotal.OpeningNet - leaf.OpeningNet));
                maxDifference = Math.Max(maxDifference, Math.Abs(levelTotal.Net - leaf.Net));
            }

            return totals;
        }

        /// <summary>
        /// Sums the four measures over every row, with missing columns or DBNull counted as zero,
        /// and rounds each sum once at the end.
        /// </summary>
        private static LevelTotals ComputeTotals(DataTable dt, int level)
        {
            var t = new LevelTotals { Level = level };
            if (dt == null)
            {
                return t;
            }
            foreach (DataRow r in dt.Rows)
            {
                t.RowCount++;
                t.SumDebit += Dec(r, "_CalcEnd_DebitAmount");
                t.SumCredit += Dec(r, "_CalcEnd_CreditAmount");
                t.OpeningNet += Dec(r, "_CalcEnd");
                t.Net += Dec(r, "_CalcEnd_Net");
            }
            t.SumDebit = Round(t.SumDebit);
            t.SumCredit = Round(t.SumCredit);
            t.OpeningNet = Round(t.OpeningNet);
            t.Net = Round(t.Net);
            return t;
        }

        /// <summary>
        /// Every amount in this class goes through the statement rounding, so the configured
        /// statement precision controls all displayed and compared values.
        /// </summary>
        private static decimal Round(decimal value) { return RalveDor.Classes.DaqiqDecimalPrecision.RoundStatement(value); }

        // Adds the residual gap to the largest amount on the smaller side so that the
        // two columns balance; the total row and rounding rows are skipped.
        private static void ApplyResidueVariance(DataTable dt, string debitCol, string creditCol, ref decimal colDebitTotal, ref decimal colCreditTotal)
        {
            // The gap is debit minus credit: a positive gap means credit is short, a negative gap
            // means debit is short.
            decimal gap = colDebitTotal - colCreditTotal;
            if (gap == 0m || dt == null) return;

            string targetCol = gap > 0m ? creditCol : debitCol;
            decimal variance = Math.Abs(gap);

            DataRow target = null;
            decimal bestMag = 0m;
            // Only a row with a strictly positive value on the short side can absorb the gap. If
            // several rows share the largest value, the first one wins; if none is positive,
            // nothing changes and the totals stay unequal.
            foreach (DataRow r in dt.Rows)
            {
                // Bold rows and rows whose code starts with either reserved prefix are never
                // adjusted.
                if (r["غامق"] != DBNull.Value && Convert.ToBoolean(r["غامق"])) continue;
                string code = Convert.ToString(r["رقم_الحساب"]) ?? "";
                if (code.StartsWith("f_t_l_x-", StringComparison.Ordinal) || code.StartsWith("rounding_difference", StringComparison.Ordinal)) continue;
                decimal v = r[targetCol] == DBNull.Value ? 0m : Convert.ToDecimal(r[targetCol]);
                if (v > bestMag) { bestMag = v; target = r; }
            }
            if (target != null)
            {
                // Both the row and the matching running total grow by the same amount, so
                // afterwards the two totals agree.
                target[targetCol] = bestMag + variance;
                if (gap > 0m) colCreditTotal += variance; else colDebitTotal += variance;
            }
        }

        /// <summary>
        /// Groups source rows by the ancestor at or above the target level, sums the metric
        /// columns, and rebuilds the debit/credit balance columns from the summed nets. Extended
        /// properties are copied over, and the target level is recorded.
        /// </summary>
        private static DataTable AggregateToLevelInternal(DataTable baseDt, int level, Dictionary<int, AccountNode> tree, CancellationToken ct)
        {
            // Only these columns are summed; any other column keeps the value copied from the
            // first source row of each group.
            string[] metricColumns = {
            "_CalcEnd_DebitAmount","_CalcEnd_CreditAmount",
            "_CalcPeriodDebit","_CalcPeriodCredit","_CalcPeriodNet","_CalcEnd","_CalcEnd_Net"
        };

            // Clone gives the same schema with no rows, plus a counter column for the number of
            // merged source rows.
            DataTable aggregated = baseDt.Clone();
            if (!aggregated.Columns.Contains("_AggLevel")) aggregated.Columns.Add("_AggLevel", typeof(int));
            var rollups = new Dictionary<int, DataRow>();
            var parents = new List<DataRow>();

            foreach (DataRow sourceRow in baseDt.Rows)
            {
                ct.ThrowIfCancellationRequested();

                int accountID = sourceRow[DbSchema.Column.AccountID] == DBNull.Value ? 0 : Convert.ToInt32(sourceRow[DbSchema.Column.AccountID]);
                // Accounts missing from the tree get no ancestor and stay keyed by their own id,
                // so all rows with a null or zero id merge into one group.
                AccountNode parent = ResolveAncestor(accountID, level, tree);

                int parentID = parent != null ? parent.AccountID : accountID;
                DataRow rollup;
                if (!rollups.TryGetValue(parentID, out rollup))
                {
                    rollup = aggregated.NewRow();
                    // The first row of a group seeds every column; its metrics are then reset to
                    // zero so the loop below adds every row, including this one, exactly once.
                    rollup.ItemArray = (object[])sourceRow.ItemArray.Clone();

                    foreach (string metric in metricColumns)
                    {
                        if (aggregated.Columns.Contains(metric)) rollup[metric] = 0m;
                    }

                    // Identity columns are replaced with the ancestor's tree data. This also
                    // happens when the account is itself at or above the level, since
                    // ResolveAncestor then returns its own node.
                    if (parent != null)
                    {
                        rollup[DbSchema.Column.AccountID] = parent.AccountID;
                        if (aggregated.Columns.Contains(DbSchema.Column.AccountCode)) rollup[DbSchema.Column.AccountCode] = parent.Code;
                        if (aggregated.Columns.Contains(DbSchema.Column.AccountName)) rollup[DbSchema.Column.AccountName] = parent.Name;
                        if (aggregated.Columns.Contains(DbSchema.Column.AccountType)) rollup[DbSchema.Column.AccountType] = parent.AccountType;
                        if (aggregated.Columns.Contains(DbSchema.Column.DMType)) rollup[DbSchema.Column.DMType] = parent.DMType;
                        if (aggregated.Columns.Contains(DbSchema.Column.AccountLevel)) rollup[DbSchema.Column.AccountLevel] = parent.Level;
                        if (aggregated.Columns.Contains(DbSchema.Column.ParentID)) rollup[DbSchema.Column.ParentID] = parent.ParentID.HasValue ? (object)parent.ParentID.Value : DBNull.Value;
                    }

                    rollup["_AggLevel"] = 0;
                    rollups[parentID] = rollup;
                    parents.Add(rollup);
                }

                foreach (string metric in metricColumns)
                {
                    if (!aggregated.Columns.Contains(metric)) continue;
                    decimal value = sourceRow[metric] == DBNull.Value ? 0m : Convert.ToDecimal(sourceRow[metric]);
                    rollup[metric] = Convert.ToDecimal(rollup[metric]) + value;
                }
                // The counter column ends up holding the number of detail rows merged into this
                // group.
                rollup["_AggLevel"] = Convert.ToInt32(rollup["_AggLevel"]) + 1;
            }

            // Groups are added in ordinal code order, not in the order they were first met.
            foreach (DataRow rollup in parents.OrderBy(r => Convert.ToString(r[DbSchema.Column.AccountCode]) ?? "", StringComparer.Ordinal))
            {
                // The summed net is rounded and split by sign. For example, two children with nets
                // 30 and -50 give -20, which becomes debit 0 and credit 20.
                decimal balance = Round(Dec(rollup, "_CalcEnd_Net"));
                if (aggregated.Columns.Contains("_CalcEnd_Net")) rollup["_CalcEnd_Net"] = balance;
                if (aggregated.Columns.Contains("عليه"))
                    rollup["عليه"] = balance > 0m ? balance : 0m;
                if (aggregated.Columns.Contains("له"))
                    rollup["له"] = balance < 0m ? -balance : 0m;

                // The opening side is rebuilt the same way from the summed "_CalcEnd", overwriting
                // any opening columns copied from the first row.
                decimal opening = Round(Dec(rollup, "_CalcEnd"));
                if (aggregated.Columns.Contains("_CalcEnd")) rollup["_CalcEnd"] = opening;
                if (aggregated.Columns.Contains("_CalcOpenDebit"))
                    rollup["_CalcOpenDebit"] = opening > 0m ? opening : 0m;
                if (aggregated.Columns.Contains("_CalcOpenCredit"))
                    rollup["_CalcOpenCredit"] = opening < 0m ? -opening : 0m;

                aggregated.Rows.Add(rollup);
            }

            // Copying the source properties keeps flags such as the post-closing marker on the
            // aggregated table for BuildArabicTable.
            foreach (System.Collections.DictionaryEntry entry in baseDt.ExtendedProperties)
            {
                aggregated.ExtendedProperties[entry.Key] = entry.Value;
            }
            aggregated.ExtendedProperties[ReportTextKeys.AggregationTargetLevel] = level;
            return aggregated;
        }

        // Walks up the tree until the account is at or above the target level; an
        // unknown parent or a root account is terminal.
        private static AccountNode ResolveAncestor(
            int accountID, int targetLevel,
            Dictionary<int, AccountNode> tree)
        {
            if (tree == null || !tree.TryGetValue(accountID, out AccountNode node))
            {
                return null;
            }

            // The loop climbs while the node's resolved level is deeper than the target. For
            // example, with consistent levels, an account at level 4 and a target of 2 climbs two
            // parents; the 32-step cap stops cycles.
            for (int guard = 0; guard < 32; guard++)
            {
                bool needsAncestor = ResolvedLevel(node, tree) > targetLevel;

                if (!needsAncestor || !node.ParentID.HasValue)
                {
                    return node;
                }
                if (!tree.TryGetValue(node.ParentID.Value, out AccountNode parent))
                {
                    return node;
                }
                node = parent;
            }

            return node;
        }

        /// <summary>
        /// A null row, a missing column or DBNull all read as zero, so totals never fail on partial
        /// schemas.
        /// </summary>
        private static decimal Dec(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(row[column]);
        }
        #endregion
    }
}
