/*
 * Builds cash flow statements as DataTables for a period inside a fiscal year, by the direct or
 * the indirect method, and checks the statement's closing cash against the ledger cash balance.
 * GetCashFlowStatement and GetCashFlowStatementComparison both go through the private
 * BuildStatement. It clamps the dates to the fiscal year, builds a movement context and its
 * totals, emits the statement lines, and stores reconciliation figures, reasons and validation
 * issues in the table's ExtendedProperties. The comparison path builds the current period, then a
 * previous column from a prior fiscal year, manual balances, or a copy of the current table,
 * merges them into one table and carries the current period's reconciliation data onto it.
 * GetUnclassifiedCashMovements lists the cash legs left in the unclassified bucket, with their
 * registration numbers. Fiscal-year bounds are read from the yearend table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// خدمة قائمة التدفقات النقدية: تبني القائمة بالطريقة المباشرة وغير المباشرة انطلاقاً من
    /// حركات القيود، وتتحقق من مطابقة رصيد النقدية فيها لرصيد النقدية في دفتر الأستاذ.
    /// </summary>
    public sealed partial class CashFlowStatementService
    {
        /// <summary>
        /// Database access shared by every query and by the helper services this class creates; the
        /// constructor rejects null.
        /// </summary>
        private readonly ClsDb _db;
        /// <summary>
        /// Register-head kind passed at construction; it defaults to DaqiqRegHeadKinds.Closing when
        /// the caller gives none.
        /// </summary>
        private readonly int _closingRegHeadType;

        /// <summary>
        /// Fixed one-cent threshold, used where BuildStatement decides whether UnclassifiedGross
        /// counts as a real unallocated movement.
        /// </summary>
        private const decimal Tolerance = 0.01m;

        /// <summary>
        /// Threshold for the mismatch, gap and direct/indirect tests, never below one cent: a Base
        /// of 0.05 gives 0.05, while a Base of 0 or 0.005 gives 0.01.
        /// </summary>
        private static decimal EffectiveTolerance => Math.Max(0.01m, ReconciliationTolerance.Base);

        /// <summary>
        /// Bucket key for cash legs the rules could not place; GetUnclassifiedCashMovements filters
        /// on the same literal text.
        /// </summary>
        private const string BucketUnclassified = "UNCLASSIFIED";
        private const string BucketFx = "FX_EFFECT_ON_CASH";
        private const string EngineIssuesKey = "CashFlowEngineIssues";

        /// <summary>
        /// Uses the default, case-sensitive string comparer, unlike DirectBucketKeys below.
        /// </summary>
        private static readonly HashSet<string> CashTailKeys = new HashSet<string>(new[]
        {
            "CashBank.Cash", "CashBank.Bank",
        });

        private static readonly string[] InvestingInKeys =
        {
            "Revenue.GainOnDisposal", "Revenue.FAIncome", "Bounce.InterestIncome"
        };

        private static readonly string[] InvestingOutKeys =
        {
            "Expenses.FAOtherPaid", "Expenses.FAExpended"
        };

        private static readonly string[] FinancingInKeys =
        {
            "Loan.CashIn", "Loan.CapitalIn", "RE.Retained"
        };

        private static readonly string[] FinancingOutKeys =
        {
            "Loan.CashOut", "Loan.PrincipalPaid", "LiabExpenses.WithholdingTax",
            "IssueDividends.Declared", "RE.Dividends"
        };

        /// <summary>
        /// Built once when the type is first used, from the static arrays declared above it, so
        /// those arrays must stay above this field in the file. Lookups ignore case, so "cash.bank"
        /// matches "CashBank.Bank".
        /// </summary>
        private static readonly HashSet<string> DirectBucketKeys = BuildDirectBucketKeys();

        /// <summary>The investing, financing and cash-tail keys above, compared without regard to case.</summary>
        private static HashSet<string> BuildDirectBucketKeys()
            => new HashSet<string>(InvestingInKeys.Concat(InvestingOutKeys).Concat(FinancingInKeys).Concat(FinancingOutKeys).Concat(CashTailKeys), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The closing head kind is optional, so callers that only pass a database get the closing
        /// kind as the default.
        /// </summary>
        public CashFlowStatementService(ClsDb db, int closingRegHeadType = DaqiqRegHeadKinds.Closing)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _closingRegHeadType = closingRegHeadType;
        }
        /// <summary>
        /// Static, so its value is shared by every instance in the process, not kept per service.
        /// </summary>
        private static bool _statementRoleSeedsEnsured;

        /// <summary>
        /// Writes the reconciliation flags and the joined reason text onto the table. In
        /// BuildStatement, gross receives the unclassified gross movement and allocationGap
        /// receives the closing cash that the sections do not explain. ReconcileIsClean is true
        /// only when neither amount exceeds EffectiveTolerance and no non-blank extra reason was
        /// passed.
        /// </summary>
        private void WriteTotalsAndNotes(
            DataTable dt,
            decimal gross,
            decimal allocationGap,
            IEnumerable<string> extraReasons = null)
        {
            // Both tests are strict and compare absolute values, so a gap of exactly the tolerance
            // (for example 0.01) is treated as clean.
            bool grossMismatch = Math.Abs(gross) > EffectiveTolerance;
            bool gapDiff       = Math.Abs(allocationGap) > EffectiveTolerance;
            var reasons        = new List<string>();
            // The gross reason prints the absolute amount, while the allocation-gap reason below
            // keeps the sign, so a gap of -150 reads as -150.
            if (grossMismatch)
            {
                reasons.Add(StatementLabels.ReasonGrossMismatch
                    + MelroliaMoneyPrint.FormatBase(Math.Abs(gross)) + ").");
            }
            if (gapDiff)
            {
                reasons.Add(StatementLabels.ReasonAllocationGap
                    + MelroliaMoneyPrint.FormatBase(allocationGap) + ").");
            }
            // Blank or whitespace-only extra reasons are dropped, so they neither add empty lines
            // nor make ReconcileIsClean false.
            if (extraReasons != null)
            {
                reasons.AddRange(extraReasons.Where(r => !string.IsNullOrWhiteSpace(r)));
            }

            // Amounts are rounded for display. The HasGrossMismatch and HasUnclassified flags come
            // from the unrounded values tested above.
            dt.ExtendedProperties["GrossMismatchAmount"]   = RoundForStatement(gross);
            dt.ExtendedProperties["HasGrossMismatch"]      = grossMismatch;
            dt.ExtendedProperties["AllocationGap"]         = RoundForStatement(allocationGap);
            dt.ExtendedProperties["HasUnclassified"]       = gapDiff;
            // Reasons are joined with newlines in a fixed order: gross mismatch, allocation gap,
            // then the extra reasons in the order the caller gave them.
            dt.ExtendedProperties["ReconcileIsClean"]      = (reasons.Count == 0);
            dt.ExtendedProperties["ReconcileReasons"]      = reasons.Count == 0
                ? string.Empty : string.Join(Environment.NewLine, reasons);
        }

        /// <summary>
        /// Public entry for a single-period statement. Date checks, clamping to the fiscal year and
        /// all reconciliation work happen in BuildStatement.
        /// </summary>
        public DataTable GetCashFlowStatement(
            int fiscalYearId,
            DateTime fromDate,
            DateTime toDate,
            CashFlowMethod method = CashFlowMethod.Direct,
            int costCenterId = 0,
            bool hideZeroRows = false,
            CashFlowLayoutMode layoutMode = CashFlowLayoutMode.Official)
        {
            return this.BuildStatement(fiscalYearId, fromDate, toDate, method, costCenterId, hideZeroRows, layoutMode);
        }

        /// <summary>
        /// Builds the current period, chooses where the previous column comes from, and merges both
        /// into one comparison table. The current period's reconciliation properties and
        /// ledger-check issues are then carried onto that table, and previous-period problems are
        /// added only when a prior fiscal year was used.
        /// </summary>
        public DataTable GetCashFlowStatementComparison(
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentFromDate,
            DateTime currentToDate,
            CashFlowMethod method = CashFlowMethod.Direct,
            int costCenterId = 0,
            bool hideZeroRows = false,
            CashFlowLayoutMode layoutMode = CashFlowLayoutMode.Official)
        {
            // Checked before any database work, so reversed dates fail without running a query.
            if (currentFromDate.Date > currentToDate.Date)
                throw new ArgumentException("تاريخ بداية القائمة لا يمكن أن يكون بعد تاريخ نهاية القائمة.");

            // Zero rows are kept in both period tables so the merge can line rows up. Hiding zero
            // rows is applied only once, when BuildComparisonTable builds the merged table.
            DataTable currentDt = this.BuildStatement(currentFiscalYearId, currentFromDate, currentToDate,
                method, costCenterId, hideZeroRows: false, layoutMode: layoutMode);

            DataTable previousDt;
            string ComparisonMode = "NoComparison";
            DateTime? previousFromDate = null;
            DateTime? previousToDate = null;

            // The source service decides between a prior fiscal year, manual balances, or no
            // comparison, based on the current year, the requested previous year and the cost
            // center.
            FinancialComparisonSourceResult source = new FinancialComparisonSourceService(this._db)
                .ResolvePreviousSource(currentFiscalYearId, previousFiscalYearId, null, costCenterId);

            // A prior year is used only when the source says FiscalYear and also supplies a year
            // id. Otherwise control falls to the manual or no-comparison branch.
            if (source.Source == FinancialComparisonPreviousSource.FiscalYear && source.PreviousFiscalYearId.HasValue)
            {
                DateTime pf, pt;
                // The current from/to dates are mapped to a matching period in the previous year.
                // Only the date parts of the results are used for the previous build and the
                // stored dates.
                this.GetComparisonPeriod(currentFiscalYearId, source.PreviousFiscalYearId.Value,
                    currentFromDate.Date, currentToDate.Date, out pf, out pt);
                previousFromDate = pf.Date;
                previousToDate = pt.Date;
                previousDt = this.BuildStatement(source.PreviousFiscalYearId.Value, pf.Date, pt.Date,
                    method, costCenterId, hideZeroRows: false, layoutMode: layoutMode);
                ComparisonMode = "SamePeriodFiscal";
            }
            else if (source.Source == FinancialComparisonPreviousSource.Manual)
            {
                DateTime? manualEffectiveDate;
                // Manual balances are applied to the current table. When no manual year is given,
                // the current fiscal year id is used instead. A null result means no manual
                // comparison could be built.
                previousDt = this.ApplyCashTotals(currentDt, source.ManualBalancesFiscalYearId ?? currentFiscalYearId, costCenterId, out manualEffectiveDate);
                // For manual balances, the effective date fills both the previous from and to
                // properties, because the comparison is a point in time rather than a period.
                if (previousDt != null)
                {
                    ComparisonMode = StatementLabels.ManualBalancesMode;
                    previousFromDate = manualEffectiveDate;
                    previousToDate = manualEffectiveDate;
                }
                else
                {
                    // Without usable manual balances, the previous column is a copy of the current
                    // table and the mode goes back to NoComparison.
                    previousDt = this.CopyToStatementTable(currentDt);
                    ComparisonMode = "NoComparison";
                }
            }
            else
            {
                previousDt = this.CopyToStatementTable(currentDt);
                ComparisonMode = "NoComparison";
            }

            // The source properties below are written whenever the source has the value, even in
            // manual or no-comparison mode. A missing value is stored as DBNull so readers can
            // tell it from zero.
            DataTable compDt = this.BuildComparisonTable(currentDt, previousDt, hideZeroRows);
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowCurrentFiscalYearId] = currentFiscalYearId;
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowCurrentFromDate] = currentFromDate.Date;
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowCurrentToDate] = currentToDate.Date;
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowPreviousFiscalYearId]  = source.PreviousFiscalYearId.HasValue ? (object)source.PreviousFiscalYearId.Value : DBNull.Value;
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowPreviousFromDate]     = previousFromDate.HasValue ? (object)previousFromDate.Value.Date : DBNull.Value;
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowPreviousToDate]       = previousToDate.HasValue ? (object)previousToDate.Value.Date : DBNull.Value;
            compDt.ExtendedProperties["ComparisonMode"] = ComparisonMode;
            compDt.ExtendedProperties["ComparisonSource"] = source.SourceCaption;
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowMethodStored]      = method.ToString();
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowLayoutModeStored]  = layoutMode.ToString();
            compDt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowCostCenterIdStored] = costCenterId;

            // Runs after the comparison keys are set. It overwrites any listed keys already on the
            // merged table with the current period's values, so the reconciliation flags describe
            // the current period.
            CopyExtendedProperties(compDt, currentDt);

            // An unclean prior-year statement makes the comparison unclean as well. The previous
            // reasons are flattened onto one line with " | " and appended after the current
            // reasons.
            if (ComparisonMode == "SamePeriodFiscal"
                && previousDt.ExtendedProperties.ContainsKey("ReconcileIsClean")
                && !Convert.ToBoolean(previousDt.ExtendedProperties["ReconcileIsClean"]))
            {
                string prevIssue = Convert.ToString(previousDt.ExtendedProperties["ReconcileReasons"]) ?? string.Empty;
                string curImbalance = Convert.ToString(compDt.ExtendedProperties["ReconcileReasons"]) ?? string.Empty;
                compDt.ExtendedProperties["ReconcileIsClean"] = false;
                compDt.ExtendedProperties["ReconcileReasons"] =
                    (curImbalance.Length > 0 ? curImbalance + Environment.NewLine : string.Empty)
                    + "تعذر حساب المقارنة بين السنتان: القائمة السابقة " + prevIssue.Replace(Environment.NewLine, " | ");
            }

            // Validation runs on the merged table after its reconciliation properties are final.
            // The ledger-check issues of each period are appended afterwards.
            new FinancialStatementValidationService().ApplyCashFlowValidation(compDt);
            AppendLedgerCheckIssues(compDt, currentDt, null);
            // Issues from the previous table are added only for a prior fiscal year, captioned
            // with StatementLabels.ManualBalancesIssue. Manual and copied previous tables add
            // none.
            if (ComparisonMode == "SamePeriodFiscal")
            {
                AppendLedgerCheckIssues(compDt, previousDt, StatementLabels.ManualBalancesIssue);
            }
            // The ledger cash value from the current period's ledger check is copied only when
            // that check stored one.
            if (currentDt.ExtendedProperties.ContainsKey(FinancialStatementsCrossCheckService.ExtSaib))
            {
                compDt.ExtendedProperties[FinancialStatementsCrossCheckService.ExtSaib] =
                    currentDt.ExtendedProperties[FinancialStatementsCrossCheckService.ExtSaib];
            }
            return compDt;
        }

        #region Freeze/restore of the current period used by comparisons

        /// <summary>
        /// Copies a fixed list of reconciliation and register keys from source to target. Keys that
        /// the source lacks are skipped, so the target keeps its own value for them. Adding a new
        /// statement property means adding it here too if comparisons should show it.
        /// </summary>
        private static void CopyExtendedProperties(DataTable target, DataTable source)
        {
            if (target == null || source == null) return;
            string[] keys =
            {
                "GrossMismatchAmount",
                "HasGrossMismatch",
                "AllocationGap",
                "HasUnclassified",
                "ReconcileIsClean",
                "ReconcileReasons",
                "OpeningCash",
                "ClosingCash",
                "UnclassifiedMovementCount",
                "Method",
                "UnmappedAccounts",
                "ProfitAfterTax",
                "OperatingDirect",
                "OperatingIndirect",
                "DirectIndirectGap",
                "FxEffect",
                "OverdraftChange",
                "ExtRestrictedCashClosing",
                "ExtRestrictedCashOpening",
                "RegisterMissingLines",
                "RegisterStaleLines",
                "RegisterStaleAmount",
                "RegisterStaleExamples",
                "ManualHonoredLines",
                "ManualHonoredAmount",
                "RegisterUnresolvedLines",
                "RegisterUnresolvedExamples",
                "UnclassifiedNet",
                "ReconcileDelta",
                "ExtOpeningCashGross",
                "ExtClosingCashGross",
            };
            foreach (string k in keys)
            {
                if (source.ExtendedProperties.ContainsKey(k))
                    target.ExtendedProperties[k] = source.ExtendedProperties[k];
            }
        }

        /// <summary>
        /// Copies the CashFlowValidationIssues list stored by BuildStatement into the target's
        /// issues as new issue objects. A non-blank suffix is appended to each caption after " - ",
        /// and the source list itself is left unchanged.
        /// </summary>
        private static void AppendLedgerCheckIssues(DataTable target, DataTable source, string captionSuffix)
        {
            if (target == null || source == null) return;
            if (!source.ExtendedProperties.ContainsKey("CashFlowValidationIssues"))
                return;

            // A missing key, a value of another type, or an empty list all end here without adding
            // anything.
            var issues = source.ExtendedProperties["CashFlowValidationIssues"] as List<FinancialStatementValidationIssue>;
            if (issues == null || issues.Count == 0)
                return;

            var mapped = issues.Select(x => new FinancialStatementValidationIssue
            {
                Code = x.Code,
                Message = x.Message,
                Caption = string.IsNullOrWhiteSpace(captionSuffix) ? x.Caption : (x.Caption + " - " + captionSuffix),
                Severity = x.Severity,
                ExpectedAmount = x.ExpectedAmount,
                ActualAmount = x.ActualAmount,
                DifferenceAmount = x.DifferenceAmount,
                Tolerance = x.Tolerance,
                IsReconciled = x.IsReconciled,
                Details = x.Details,
                RelatedPage = x.RelatedPage
            }).ToList();
            FinancialStatementsCrossCheckService.AppendIssues(target, mapped);
        }

        #endregion

        /// <summary>
        /// Lists the unclassified cash legs one row each, ordered by head date and then head id,
        /// with amounts rounded. The gross total is computed from the unrounded amounts. The dates
        /// are used as given, with no clamping to the fiscal year, and closing entries are left out
        /// of the context.
        /// </summary>
        public DataTable GetUnclassifiedCashMovements(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId = 0)
        {
            var dt = new DataTable("UnclassifiedCashMovements");
            dt.Columns.Add("HeadId", typeof(long));
            dt.Columns.Add("RegistrationNo", typeof(string));
            dt.Columns.Add("HeadDate", typeof(DateTime));
            dt.Columns.Add("HeadType", typeof(string));
            dt.Columns.Add("Amount", typeof(decimal));
            dt.Columns.Add("CounterpartyCode", typeof(string));
            dt.Columns.Add("CounterpartyName", typeof(string));
            dt.Columns.Add("Notes", typeof(string));

            // The final false argument excludes closing entries. BuildStatement passes true for
            // the same argument.
            var raw = this.BuildStatementContext(fiscalYearId, fromDate.Date, toDate.Date, costCenterId, /*includeClosing*/ false);
            var legs = this.BuildStatement(raw).Legs
                .Where(l => l.BucketKey == "UNCLASSIFIED")
                .OrderBy(l => l.HeadDate).ThenBy(l => l.HeadId)
                .ToList();

            // With no legs, only the zero total is stored. The FromDate, ToDate and CostCenterId
            // properties are written only when rows exist.
            if (legs.Count == 0)
            {
                dt.ExtendedProperties["UnclassifiedCashGrossTotal"] = 0m;
                return dt;
            }

            // Registration numbers are fetched in one query. Each distinct head id gets its own
            // parameter, @u0, @u1 and so on, so three heads give "IN (@u0,@u1,@u2)".
            var headIds = legs.Select(l => l.HeadId).Distinct().ToList();
            var regNo = new Dictionary<long, string>();
            try
            {
                var pNames = new List<string>();
                var parameters = new List<MySqlParameter>();
                for (int i = 0; i < headIds.Count; i++)
                {
                    string pn = "@u" + i;
                    pNames.Add(pn);
                    parameters.Add(new MySqlParameter(pn, MySqlDbType.Int64) { Value = headIds[i] });
                }
                var idt = new DataTable();
                _db.GetData("SELECT `head_id` AS `HeadId`, `Reg_No` AS `RegistrationNo` FROM `journal_heads` WHERE `head_id` IN ("
                    + string.Join(",", pNames) + ")", parameters.ToArray(), idt);
                foreach (DataRow r in idt.Rows)
                    regNo[Convert.ToInt64(r["HeadId"])] = Convert.ToString(r["RegistrationNo"]) ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Any read failure is rethrown with a localized message, and the original
                // exception kept as the inner exception.
                throw new InvalidOperationException("تعذر قراءة أرقام القيود للحركات غير المصنفة.", ex);
            }

            // Sums the raw leg amounts. The total is rounded once at the end rather than by adding
            // the rounded row amounts.
            decimal gross = 0m;
            foreach (var l in legs)
            {
                var row = dt.NewRow();
                row["HeadId"]             = l.HeadId;
                // Heads not returned by the query get an empty registration number rather than a
                // missing value.
                row["RegistrationNo"]     = regNo.ContainsKey(l.HeadId) ? regNo[l.HeadId] : string.Empty;
                // A leg with DateTime.MinValue as its date is shown as a null date rather than the
                // minimum date.
                row["HeadDate"]           = l.HeadDate == DateTime.MinValue ? (object)DBNull.Value : l.HeadDate;
                // Receipt legs are labelled as receipts; every other direction is labelled as
                // payment.
                row["HeadType"]           = l.Direction == LegDirection.Receipt ? "قبض" : "صرف";
                row["Amount"]             = RoundForStatement(l.Amount);
                row["CounterpartyCode"]   = l.CounterpartyCode ?? string.Empty;
                row["CounterpartyName"]   = l.CounterpartyName ?? string.Empty;
                row["Notes"]              = l.Notes ?? string.Empty;
                dt.Rows.Add(row);
                gross += l.Amount;
            }

            // Rounded to two places with midpoint away from zero, so 10.005 becomes 10.01.
            dt.ExtendedProperties["UnclassifiedCashGrossTotal"] = Math.Round(gross, 2, MidpointRounding.AwayFromZero);
            dt.ExtendedProperties["FromDate"] = fromDate.Date;
            dt.ExtendedProperties["ToDate"]   = toDate.Date;
            dt.ExtendedProperties["CostCenterId"] = costCenterId;
            return dt;
        }

        /// <summary>
        /// Returns the YearType value of the given yearend row as an integer, or null when the row
        /// or the value is missing.
        /// </summary>
        public int? ResolvePreviousFiscalYearId(int currentFiscalYearId)
        {
            object raw = _db.ExecuteScalar(
                "SELECT `YearType` FROM `yearend` WHERE `YearEnd_Id` = @YearEnd_Id LIMIT 1",
                new[] { new MySqlParameter("@YearEnd_Id", MySqlDbType.Int32) { Value = currentFiscalYearId } });

            if (raw == null || raw == DBNull.Value) return null;
            return Convert.ToInt32(raw);
        }

        /// <summary>
        /// Returns the date part of the yearend Date column. Unlike the method above, a missing row
        /// or value throws instead of returning null.
        /// </summary>
        public DateTime GetFiscalYearStartDate(int fiscalYearId)
        {
            object raw = _db.ExecuteScalar(
                "SELECT `Date` FROM `yearend` WHERE `YearEnd_Id` = @YearEnd_Id LIMIT 1",
                new[] { new MySqlParameter("@YearEnd_Id", MySqlDbType.Int32) { Value = fiscalYearId } });

            if (raw == null || raw == DBNull.Value)
                throw new InvalidOperationException("لم يتم العثور على تاريخ بداية السنة المالية.");

            return Convert.ToDateTime(raw).Date;
        }

        /// <summary>
        /// حصل على تاريخ نهاية السنة المالية (العمود الرتيب <c>DateEnd</c>).
        /// </summary>
        public DateTime GetFiscalYearEndDate(int fiscalYearId)
        {
            object raw = _db.ExecuteScalar(
                "SELECT `DateEnd` FROM `yearend` WHERE `YearEnd_Id` = @YearEnd_Id LIMIT 1",
                new[] { new MySqlParameter("@YearEnd_Id", MySqlDbType.Int32) { Value = fiscalYearId } });

            if (raw == null || raw == DBNull.Value)
                throw new InvalidOperationException("لم يتم العثور على تاريخ نهاية السنة المالية.");

            // The time part is dropped, so clamping in BuildStatement compares whole days.
            return Convert.ToDateTime(raw).Date;
        }

        #region الحساب الحقيقي

        /// <summary>
        /// Main computation. It validates and clamps the dates, computes totals from the context,
        /// and picks the operating figure for the method. The closing cash left unexplained by the
        /// sections is stored as the allocation gap, and cross-checks add issues and reasons.
        /// Everything is recorded in ExtendedProperties before validation runs.
        /// </summary>
        private DataTable BuildStatement(
            int fiscalYearId, DateTime fromDate, DateTime toDate,
            CashFlowMethod method, int costCenterId, bool hideZeroRows, CashFlowLayoutMode layoutMode)
        {
            // The order check uses the requested dates before clamping, so a reversed request
            // throws even if clamping would have fixed it.
            if (fromDate.Date > toDate.Date)
                throw new ArgumentException("تاريخ بداية القائمة لا يمكن أن يكون بعد تاريخ نهاية القائمة.");

            DateTime fyStart = GetFiscalYearStartDate(fiscalYearId);
            DateTime fyEnd = GetFiscalYearEndDate(fiscalYearId);
            // The range is clipped to the fiscal year. A start before the year start becomes the
            // year start, and an end after the year end becomes the year end.
            if (fromDate.Date < fyStart) fromDate = fyStart;
            if (toDate.Date > fyEnd) toDate = fyEnd;

            // Runs before the context is built, on every call.
            this.EnsureStatementRoles();

            // Closing entries are included here, unlike in GetUnclassifiedCashMovements.
            var ctx = this.BuildStatementContext(fiscalYearId, fromDate.Date, toDate.Date, costCenterId, /*includeClosing*/ true);
            var totals = this.BuildStatement(ctx);

            var dt = this.CreateStatementTable();
            var rows = new List<StatementLine>();
            var issues = new List<FinancialStatementValidationIssue>();

            bool indirect = (method == CashFlowMethod.Indirect);
            decimal operating = indirect ? totals.OperatingIndirect : totals.OperatingDirect;
            // Opening cash plus the sections is what closing cash should be. For example, opening
            // 400, operating 300, investing -50, financing 200 and FX 0 give 850. A closing of
            // 1,000 then leaves a gross of 150.
            decimal deltaExplained = totals.OpeningCash + operating + totals.Investing + totals.Financing + totals.FxEffect;
            decimal gross = totals.ClosingCash - deltaExplained;

            // The indirect method builds its own operating lines; the direct method uses the
            // general line builder. Investing, financing and reconciliation lines are shared by
            // both.
            if (indirect) AddOperatingRows(rows, totals); else BuildStatementLines(rows, totals);
            AddInvestingFinancingRows(rows, totals, indirect);
            AddReconciliationRows(rows, totals, ctx, indirect, /*gross*/ gross);

            var reconcileReasons = new List<string>();

            // Computed for both methods, so a direct statement is also flagged when the indirect
            // operating figure differs from it by more than the tolerance.
            decimal directIndirectGap = totals.OperatingIndirect - totals.OperatingDirect;
            if (Math.Abs(directIndirectGap) > EffectiveTolerance)
            {
                string dirDiff = "التدفق التشغيلي غير متفق: الطريقة غير المباشرة ("
                    + MelroliaMoneyPrint.FormatBase(totals.OperatingIndirect)
                    + ") تختلف عن المجمعة المباشرة (" + MelroliaMoneyPrint.FormatBase(totals.OperatingDirect)
                    + ") بفارق " + MelroliaMoneyPrint.FormatBase(directIndirectGap) + " — راجع تعيين البنود."
                    + " الواجب أن تؤجر الحركة المعروفة يكون التعيين الصحيح.";
                issues.Add(CreateDangerIssue("ReconciliationDirectIndirectPermitted", dirDiff));
                reconcileReasons.Add(dirDiff);
            }

            // Compares closing cash with the ledger. It also writes the ledger value onto the
            // table when it can be read.
            this.CheckLedgerCashAgainstStatement(ctx, totals, issues, reconcileReasons, dt);

            // Opening-cash validation runs only when the clamped start is the fiscal-year start,
            // which includes requests that began earlier and were clamped.
            if (fromDate.Date == fyStart.Date)
            {
                this.ValidateOpeningCash(ctx, totals, issues, reconcileReasons, dt);
            }

            // The checks from here on add only informational or warning issues. Unlike the checks
            // above, they add no reconcile reasons, so on their own they do not make the statement
            // unclean.
            if (totals.HasPeriodSummaryTb)
            {
                issues.Add(CreateInfoIssue("CashFlowPeriodEstimateUsingPeriodSummaryTB",
                    "تنبيه: يوجد رصيد افتتاحي سابق في ميزان المراجعة اعتبرت كتقدير عبر الرصيد الافتتاحي، وتُقسم بينه وبين التدفق النقدي لهذه المدة."));
            }

            if (totals.RegisterMissingLines > 0)
            {
                issues.Add(CreateInfoIssue("CashFlowRegisterMissingLinesExcluded",
                    $"تحذير: تم استبعاد {totals.RegisterMissingLines} حركات سجل النقدية بسبب غياب التسجيل في دفتر الأستاذ."));
            }
            if (totals.RegisterStaleLines > 0)
            {
                issues.Add(CreateInfoIssue("CashFlowRegisterStaleInclude",
                    $"تنبيه: تم تطبيق {totals.RegisterStaleLines} حركات سجل نقدي يحتوي عليها قيد سابق مرحل"
                    + $" (بعضدة {RoundForStatement(totals.RegisterStaleAmount)}) على حساب"
                    + " " + totals.FormatStaleAccounts(8) + " وفق كل القيود، التزام لذلك"));
            }
            if (totals.ManualHonoredLines > 0)
            {
                issues.Add(CreateInfoIssue("CashFlowRegisterManualPostingHonored",
                    $"تنبيه: تم وضع {totals.ManualHonoredLines} حركات سجل نقدي بحركة "
                    + $"({RoundForStatement(totals.ManualHonoredAmount)}) على حساب "
                    + "\"نقدية Bank/Cash\" وفق >= الثبات الدقيق."));
            }
            if (totals.RegisterUnresolvedLines > 0)
            {
                issues.Add(CreateWarningIssue("CashFlowRegisterUnresolvedDataAssurance",
                    $"تحذير هام: بقي {totals.RegisterUnresolvedLines} حركات في سجل النقدية لم يتم مقاربتها وتدخل سيولة الحسابات البنكية، تحدث حالة الرصيد المكشوف على البنك"));
            }
            if (!string.IsNullOrWhiteSpace(totals.UnmappedAccounts))
            {
                issues.Add(CreateWarningIssue("CashFlowUnmappedOrManualOverride",
                    "حالات التسوية الإضافية المتماثلة بفارق الحالات: الحالات التسوية الإضافية (بعد 5% المأخوذة كـ(بعد Across Photographers Cross Block))، والـآلية بتسلسل كل الهدوء."
                    + totals.UnmappedAccounts));
            }

            dt.ExtendedProperties["OpeningCash"]    = RoundForStatement(totals.OpeningCash);
            dt.ExtendedProperties["ClosingCash"]    = RoundForStatement(totals.ClosingCash);
            // The indirect method never reports an unclassified amount. The direct method reports
            // it only when the gross unclassified movement exceeds the fixed one-cent Tolerance.
            decimal statedUnclassified = indirect ? 0m : totals.UnclassifiedNet;
            bool hasUnallocatedCashMovement = !indirect && Math.Abs(totals.UnclassifiedGross) > Tolerance;
            dt.ExtendedProperties["UnclassifiedNet"] = RoundForStatement(hasUnallocatedCashMovement ? statedUnclassified : 0m);
            // With a gross of 150 and a reported unclassified net of 120, the stored delta is 30.
            // For the indirect method, the delta is the whole 150.
            dt.ExtendedProperties["ReconcileDelta"] = RoundForStatement(gross - (hasUnallocatedCashMovement ? statedUnclassified : 0m));
            // Counts the legs accepted by DelegateCache.Instance.HasBucketKey.
            dt.ExtendedProperties["UnclassifiedMovementCount"] = totals.Legs.Count(DelegateCache.Instance.HasBucketKey);
            dt.ExtendedProperties["Method"] = (method == CashFlowMethod.Direct) ? "Direct" : "Indirect";

            dt.ExtendedProperties["UnmappedAccounts"]  = totals.UnmappedAccounts ?? string.Empty;
            dt.ExtendedProperties["ProfitAfterTax"]    = RoundForStatement(totals.ProfitAfterTax);
            dt.ExtendedProperties["OciInResultAccounts"] = RoundForStatement(totals.OciInResultAccounts);
            dt.ExtendedProperties["OperatingDirect"]   = RoundForStatement(totals.OperatingDirect);
            dt.ExtendedProperties["OperatingIndirect"] = RoundForStatement(totals.OperatingIndirect);
            dt.ExtendedProperties["DirectIndirectGap"] = RoundForStatement(directIndirectGap);
            dt.ExtendedProperties["FxEffect"]          = RoundForStatement(totals.FxEffect);
            dt.ExtendedProperties["OverdraftChange"]   = RoundForStatement(totals.OverdraftChange);
            dt.ExtendedProperties["ExtRestrictedCashClosing"] = RoundForStatement(totals.RestrictedClosing);
            dt.ExtendedProperties["RegisterMissingLines"] = totals.RegisterMissingLines;
            dt.ExtendedProperties["RegisterStaleLines"]   = totals.RegisterStaleLines;
            dt.ExtendedProperties["RegisterStaleAmount"]  = RoundForStatement(totals.RegisterStaleAmount);
            dt.ExtendedProperties["RegisterStaleExamples"] = totals.FormatStaleAccounts(8);
            dt.ExtendedProperties["ManualHonoredLines"]   = totals.ManualHonoredLines;
            dt.ExtendedProperties["ManualHonoredAmount"]  = RoundForStatement(totals.ManualHonoredAmount);
            dt.ExtendedProperties["RegisterUnresolvedLines"] = totals.RegisterUnresolvedLines;
            dt.ExtendedProperties["RegisterUnresolvedExamples"] =
                "حالات التسوية الإضافية المتماثلة بفارق الحالات: حالات التسوية الإضافية (بعد 5٪ المأخوذة كـ(بعد Same Cross Block))، والـآلية بتسلسل كل الهدوء.";
            dt.ExtendedProperties["ExtOpeningCashGross"] = RoundForStatement(totals.OpeningCashGross);
            dt.ExtendedProperties["ExtClosingCashGross"] = RoundForStatement(totals.ClosingCashGross);

            // The unclassified gross goes in as the gross argument and the unexplained closing
            // amount as the allocation gap. The reasons collected above are added after the two
            // built-in reasons.
            this.WriteTotalsAndNotes(dt,
                   /*gross*/ totals.UnclassifiedGross,
                   /*allocationGap*/ gross,
                   /*extra*/ reconcileReasons);

            // Lines are added after the reconciliation properties are written, and zero rows are
            // hidden here when requested.
            this.AppendStatementRows(dt, rows, hideZeroRows);

            dt.ExtendedProperties["FiscalYearId"] = fiscalYearId;
            dt.ExtendedProperties["FromDate"]     = fromDate.Date;
            dt.ExtendedProperties["ToDate"]       = toDate.Date;
            dt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowMethodStored]       = method.ToString();
            dt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowLayoutModeStored]   = layoutMode.ToString();
            dt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowCostCenterIdStored] = costCenterId;
            // The same issue list is stored on the table and then appended through the cross-check
            // service once validation has run.
            dt.ExtendedProperties["CashFlowValidationIssues"] = issues;

            // Runs after every property and the issue list are on the table.
            new FinancialStatementValidationService()
                .ApplyCashFlowValidation(dt);
            FinancialStatementsCrossCheckService.AppendIssues(dt, issues);
            return dt;
        }

        /// <summary>
        /// Builds a statement with no movements, from the printed ledger cash at the end date
        /// alone. Opening and closing cash are both set to that value, and both gaps are zero. The
        /// dates are used without clamping to the fiscal year.
        /// </summary>
        private DataTable BuildLedgerOnlyStatement(
            int fiscalYearId, DateTime fromDate, DateTime toDate,
            CashFlowMethod method, int costCenterId, bool hideZeroRows, CashFlowLayoutMode layoutMode)
        {
            var dt = this.CreateStatementTable();
            var rows = new List<StatementLine>();

            bool indirect = (method == CashFlowMethod.Indirect);
            decimal closing = 0m;
            try
            {
                var sfix = new FinancialStatementsCrossCheckService(this._db);
                // A null ledger value, or any exception while reading it, leaves opening and
                // closing cash at zero.
                closing = sfix.GetLedgerCashAsPrinted(fiscalYearId, toDate.Date, costCenterId) ?? 0m;
            }
            catch
            {
            }

            // The report has only cash balances set, so the line builders receive zero section
            // totals.
            var ctx = new CashFlowReport
            {
                OpeningCash = closing,
                ClosingCash = closing,
                OpeningCashGross = closing,
                ClosingCashGross = closing,
            };
            // Cash roots come from the balance-sheet cash prefixes in the rule repository rather
            // than from a computed context.
            var input = new CashFlowInput
            {
                FiscalYearId = fiscalYearId,
                From = fromDate.Date,
                To = toDate.Date,
                CostCenterId = costCenterId,
                CashRoots = CashFlowRuleRepository.GetBalanceSheetCashPrefixes()
            };

            if (indirect) AddOperatingRows(rows, ctx); else BuildStatementLines(rows, ctx);
            AddInvestingFinancingRows(rows, ctx, indirect);
            // The gross is zero because opening and closing cash are equal and no movements exist.
            AddReconciliationRows(rows, ctx, input, indirect, /*gross*/ 0m);
            var cfi = new List<FinancialStatementValidationIssue>
            {
                CreateInfoIssue("CashFlowDirectResidualEstimateProvenance",
                    "مصدر التقدير الدقيق للترحيل القديم: تمت شباط التقدير من فاندر در الافتتاح والإغلاق دون الحاجة إلى البحث عن الترحيل (القديم). التفاصيل على الحساب بالتقدير.")
            };

            dt.ExtendedProperties["OpeningCash"]  = RoundForStatement(closing);
            dt.ExtendedProperties["ClosingCash"]  = RoundForStatement(closing);
            // Ledger cash is stored directly as the cross-check value, since the statement's
            // closing cash is that value by construction.
            dt.ExtendedProperties[FinancialStatementsCrossCheckService.ExtSaib] = RoundForStatement(closing);
            dt.ExtendedProperties["UnclassifiedNet"] = decimal.Zero;
            dt.ExtendedProperties["ReconcileDelta"]  = decimal.Zero;
            dt.ExtendedProperties["UnclassifiedMovementCount"] = 0;
            // The Method property reads LedgerOnly, while the stored method key below keeps the
            // method the caller asked for.
            dt.ExtendedProperties["Method"]          = "LedgerOnly";
            dt.ExtendedProperties["ExtOpeningCashGross"] = RoundForStatement(closing);
            dt.ExtendedProperties["ExtClosingCashGross"] = RoundForStatement(closing);
            dt.ExtendedProperties["DirectIndirectGap"] = decimal.Zero;
            // Both amounts are zero and there are no extra reasons, so the table is marked clean
            // with an empty reason text.
            this.WriteTotalsAndNotes(dt, /*gross*/ 0m, /*allocationGap*/ 0m, new List<string>());
            this.AppendStatementRows(dt, rows, hideZeroRows);

            dt.ExtendedProperties["FiscalYearId"] = fiscalYearId;
            dt.ExtendedProperties["FromDate"]     = fromDate.Date;
            dt.ExtendedProperties["ToDate"]       = toDate.Date;
            dt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowMethodStored]       = method.ToString();
            dt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowLayoutModeStored]   = layoutMode.ToString();
            dt.ExtendedProperties[StatementConsistencyAuditService.ExtCashFlowCostCenterIdStored] = costCenterId;
            dt.ExtendedProperties["CashFlowValidationIssues"] = cfi;

            new FinancialStatementValidationService()
                .ApplyCashFlowValidation(dt);
            FinancialStatementsCrossCheckService.AppendIssues(dt, cfi);
            return dt;
        }

        /// <summary>
        /// Reads printed ledger cash for the period's end date and compares it with the statement's
        /// rounded closing cash. If the ledger value cannot be read, a Danger issue and a reason
        /// are added instead. Only a Danger comparison result adds a reason, so warnings do not
        /// make the statement unclean.
        /// </summary>
        private void CheckLedgerCashAgainstStatement(
            CashFlowInput input,
            CashFlowReport report,
            List<FinancialStatementValidationIssue> issues,
            List<string> reasons,
            DataTable dt)
        {
            try
            {
                var checker = new FinancialStatementsCrossCheckService(_db);
                decimal? ledgerCash = checker.GetLedgerCashAsPrinted(input.FiscalYearId, input.To, input.CostCenterId);
                // Without a ledger value, the cross-check property is not written on the table and
                // no comparison is made.
                if (!ledgerCash.HasValue)
                {
                    string message = "تعذر قراءة رصيد النقدية في دفتر الأستاذ؛ لم يتم التحقق من مطابقة رصيد آخر المدة في قائمة التدفقات النقدية.";
                    issues.Add(new FinancialStatementValidationIssue
                    {
                        Code = "CashFlowLedgerCashUnavailable",
                        Message = message,
                        Severity = FinancialStatementValidationSeverity.Danger
                    });
                    reasons.Add(message);
                    return;
                }

                // Stored before the comparison, so the ledger value is on the table even when the
                // two amounts differ.
                dt.ExtendedProperties[FinancialStatementsCrossCheckService.ExtSaib] = ledgerCash.Value;
                // Closing cash is rounded before the comparison, so sub-cent residue does not
                // affect the result.
                FinancialStatementValidationIssue issue = checker.CheckCashFlowVsLedgerCash(RoundForStatement(report.ClosingCash), ledgerCash.Value);
                issues.Add(issue);
                // The comparison issue is always recorded; only a Danger result also adds a
                // reconcile reason.
                if (issue.Severity == FinancialStatementValidationSeverity.Danger)
                {
                    reasons.Add(issue.Message);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported with the same unavailable-ledger issue and
                // reason, so callers get a result rather than an exception.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                    "CashFlowStatementService", null, "CheckLedgerCashAgainstStatement",
                    "تعذر مقارنة النقدية في القائمة بنقدية دفتر الأستاذ.", null, null, null,
                    MelroliaErrorSeverity.Error);
                string message = "تعذر قراءة رصيد النقدية في دفتر الأستاذ؛ لم يتم التحقق من مطابقة رصيد آخر المدة في قائمة التدفقات النقدية.";
                issues.Add(new FinancialStatementValidationIssue
                {
                    Code = "CashFlowLedgerCashUnavailable",
                    Message = message,
                    Severity = FinancialStatementValidationSeverity.Danger
                });
                reasons.Add(message);
            }
        }
        #endregion
    }
}
