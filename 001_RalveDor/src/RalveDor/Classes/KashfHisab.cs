/*
 * Builds accounting reports against a MySQL ledger: account statements, journal registers, trial
 * balances, receivable and payable aging, due schedules, income-closing previews, cashbox
 * reconciliation, revenue-expense summaries, inventory and cost-center statements, company cost
 * and the general ledger. Filter state (dates, account, children flag, cost center, fiscal-year
 * and closing flags) is set on the instance first. Each report then joins UiStrings SQL fragments
 * with condition helpers and binds values through MySqlParameter lists, which the helpers extend
 * only when a name is missing. Build_ methods replace a public Dt_ table and totals on the
 * instance, while Get and Preview methods return new tables or data sets. Methods that change
 * filters for one run restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes.Classes_General;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using AccountModels;
using Localization2;

namespace RalveDor.Classes
{
    /// <summary>
    /// Instance state links every call. The filter properties feed CostCenterFilter,
    /// FiscalYearFilter, AccountFilter and PostedFilter, and results land in public fields and
    /// properties that the next build of the same report overwrites. Each report therefore sees
    /// whatever filters the previous caller left set, unless the method takes the value as an
    /// argument or saves and restores it.
    /// </summary>
    public class KashfHisab : ClsStatic
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string COL_CURRENT_BALANCE = nameof(COL_CURRENT_BALANCE);
        public const string COL_REG_DATE = nameof(COL_REG_DATE);
        public const string COL_TRAN_CODE = nameof(COL_TRAN_CODE);
        public const string Col_Code = nameof(Col_Code);
        public const string Col_ID = nameof(Col_ID);
        // ==========================================
        // --- حقول الفلترة العامة ---
        // ==========================================

        private int _currentCostCenterId;

        /// <summary>
        /// Reads pass the stored value through DaqiqCostCenterScope.Enforce, so a read can return a
        /// different id than the one written. Every filter below reads this getter rather than the
        /// field, and a result of zero or less means no cost-center restriction anywhere in this
        /// class.
        /// </summary>
        public int CurrentCostCenterID { get { return DaqiqCostCenterScope.Enforce(_currentCostCenterId, null); } set { _currentCostCenterId = value; } }
        /// <summary>
        /// Account id read by AccountFilter; zero or less means no account restriction. Several
        /// methods set it for one call and restore the previous value afterwards.
        /// </summary>
        public int AccountIDFilter { get; set; }
        /// <summary>
        /// When true, AccountFilter runs its ledger query and matches all returned ids instead of
        /// the single selected id.
        /// </summary>
        public bool IncludeChildren { get; set; }
        /// <summary>
        /// Report window. Most queries bind DateFrom.Date as an inclusive lower bound and
        /// DateTo.Date plus one day as an exclusive upper bound, so every time of day on the last
        /// date is included.
        /// </summary>
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Receivable category ids for Build_Aging. Null or empty makes CategoryCondition fall back
        /// to category 132, and that empty case is also what allows the rejected-cheque widening.
        /// </summary>
        public int[] AR_CategoryIds { get; set; }
        /// <summary>
        /// Payable category ids for Build_AgingAP. Null or empty falls back to category 232 through
        /// CategoryCondition.
        /// </summary>
        public int[] AP_CategoryIds { get; set; }
        /// <summary>
        /// Read by PostedFilter only when its caller passes honorClosingJournals as true.
        /// Build_TrialBalance sets it from the mode and restores the earlier value in finally.
        /// </summary>
        public bool ExcludeClosingJournals { get; set; }

        /// <summary>Report-only fiscal-year restriction for invoice lists. Off by default.</summary>
        public bool EnforceFiscalYearOnInvoices { get; set; } = false;

        /// <summary>
        /// Signed balance after the last account-statement row: the opening plus each movement's
        /// debit minus its credit. It is reset to zero at the start of every
        /// Build_AccountStatement.
        /// </summary>
        public decimal Raseed { get; private set; }
        /// <summary>
        /// Sums over statement movement rows only. The inserted opening row and the subtotal and
        /// closing rows added after the loop are not included.
        /// </summary>
        public decimal TotalDebit { get; private set; }
        public decimal TotalCredit { get; private set; }

        /// <summary>
        /// Set to UiStrings.bfd when Raseed is zero or positive and to UiStrings.bfe when it is
        /// negative.
        /// </summary>
        public string DMTypeFinal { get; private set; }

        /// <summary>
        /// Disposable service form: set filters, run the existing account statement builder, return owned data.
        /// </summary>
        public (DataTable StatementTable, decimal OpeningBalance, decimal TotalDebit, decimal TotalCredit)
            BuildAccountStatement(DateTime from, DateTime to, int? accId = null, bool includeChildren = false, int? ccId = null)
        {
            // The three filters are saved before being overwritten and written back in finally, so
            // the instance keeps its settings even if the build throws. DateFrom and DateTo are
            // not saved and keep the passed range after the call.
            int prevAccount = AccountIDFilter;
            bool prevIncludeChildren = IncludeChildren;
            // This read goes through the enforcing getter, so the value written back in finally is
            // the enforced value, not necessarily the raw value stored before.
            int prevCostCenter = CurrentCostCenterID;
            try
            {
                // A null account or null cost center becomes zero, which AccountFilter and
                // CostCenterFilter treat as no restriction.
                AccountIDFilter = accId ?? 0;
                IncludeChildren = includeChildren;
                CurrentCostCenterID = ccId ?? 0;
                DateFrom = from;
                DateTo = to;

                // Fills Dt_AccountStatement, Raseed, TotalDebit and TotalCredit from the filters
                // just set.
                Build_AccountStatement();

                // Copy gives the caller its own table with schema and rows, so a later build that
                // replaces Dt_AccountStatement leaves the returned data alone. The tuple's
                // OpeningBalance slot carries Raseed, which is the balance after all movements,
                // not the opening row's amount.
                return (Dt_AccountStatement.Copy(), Raseed, TotalDebit, TotalCredit);
            }
            finally
            {
                AccountIDFilter = prevAccount;
                IncludeChildren = prevIncludeChildren;
                CurrentCostCenterID = prevCostCenter;
            }
        }

        // ==========================================
        private string CostCenterFilter(string alias, List<MySqlParameter> dbParams, string colName = "CenterID", int? ccId = null)
        {
            // Builds a cost-center condition on alias.colName. An explicit ccId takes priority
            // over CurrentCostCenterID, and zero or less returns string.Empty, so callers can
            // append the result without checking it first.
            int cc = ccId ?? CurrentCostCenterID;
            if (cc <= 0) return string.Empty;

            string prefix = string.IsNullOrEmpty(alias) ? string.Empty : alias + UiStrings.El();
            // The parameter is added only when the list has no parameter of that name, compared
            // case-insensitively, so several filters sharing one list bind a single value. If the
            // name is already present, the earlier value is used even if it differs from cc. A
            // null list skips binding, and the caller must then supply UiStrings.lAy itself.
            if (dbParams != null && !dbParams.Any(x => string.Equals(x.ParameterName, UiStrings.lAy(), StringComparison.OrdinalIgnoreCase)))
            {
                dbParams.Add(new MySqlParameter(UiStrings.lAy(), MySqlDbType.Int32) { Value = cc });
            }
            // CostCenterHierarchyService.Condition turns the qualified column, the center id and
            // the parameter name into condition text. That text is wrapped between UiStrings.axl
            // and UiStrings.FieldSeparator before being returned.
            return UiStrings.axl() + CostCenterHierarchyService.Condition(prefix + colName, cc, UiStrings.lAy()) + UiStrings.FieldSeparator();
        }

        private string AccountFilter(MySqlParameterCollection parameters, string paramName, bool useHierarchy)
        {
            // With no account selected, the fixed UiStrings.lAZ text is returned and no parameter
            // is added to the collection.
            if (AccountIDFilter <= 0) return UiStrings.lAZ();

            // Single-id form: binds AccountIDFilter under paramName plus the UiStrings.Bxx suffix.
            // Because each report passes its own paramName, two account filters can live in one
            // command without a name clash.
            if (!useHierarchy)
            {
                parameters.Add(new MySqlParameter(paramName + UiStrings.Bxx(), MySqlDbType.Int32) { Value = AccountIDFilter });
                return UiStrings.lAz() + paramName + UiStrings.laA();
            }

            // Hierarchy form runs the UiStrings.laa query with the selected id bound as laB and
            // collects the ey column of each returned row, converted with the invariant culture.
            List<int> ledgerIds = new List<int>();
            DataTable ledgerRoot = xClsDb.GetData(UiStrings.laa(),
                new MySqlParameter[] { new MySqlParameter(UiStrings.laB(), MySqlDbType.Int32) { Value = AccountIDFilter } });
            foreach (DataRow row in ledgerRoot.Rows)
            {
                ledgerIds.Add(Convert.ToInt32(row[UiStrings.ey()], CultureInfo.InvariantCulture));
            }

            // Zero or one returned id falls back to the single-id parameter form, exactly as in
            // non-hierarchy mode. A leaf account whose query returns only itself takes this path.
            if (ledgerIds.Count <= 1)
            {
                parameters.Add(new MySqlParameter(paramName + UiStrings.Bxx(), MySqlDbType.Int32) { Value = AccountIDFilter });
                return UiStrings.lAz() + paramName + UiStrings.laA();
            }

            // Two or more ids are written into the condition text as invariant-culture integers
            // joined by UiStrings.ld between lab and MT, and no parameter is added. For ids 10, 11
            // and 12 the middle part is those three numbers separated by ld.
            return UiStrings.lab() + string.Join(UiStrings.ld(), ledgerIds.Select(id => id.ToString(CultureInfo.InvariantCulture))) + UiStrings.MT();
        }

        private string QualifyAccountFilter(string query, string alias)
        {
            // Blank input and text equal to UiStrings.Czl after trimming both become
            // UiStrings.lAZ, so the no-account form is returned without any alias.
            if (string.IsNullOrWhiteSpace(query)) return UiStrings.lAZ();

            if (query.Trim() == UiStrings.Czl())
            {
                return UiStrings.lAZ();
            }

            // Otherwise each UiStrings.laC token is replaced by FieldSeparator plus the alias
            // prefix plus lac, and each laD token by FieldSeparator plus the prefix plus lad. A
            // condition built for an unaliased query can then be used where the table has an
            // alias. A blank alias uses EmptyValueText as prefix.
            string prefix = string.IsNullOrWhiteSpace(alias) ? UiStrings.EmptyValueText() : alias.Trim() + UiStrings.El();
            return query
                .Replace(UiStrings.laC(), UiStrings.FieldSeparator() + prefix + UiStrings.lac())
                .Replace(UiStrings.laD(), UiStrings.FieldSeparator() + prefix + UiStrings.lad());
        }

        // تصفية السنة المالية الحالية (لا تُفرض إلا عندما تتوفر سنة حالية ويكون الفرض مفعّلاً)
        private string FiscalYearFilter(List<MySqlParameter> dbParams, string tableAlias = "")
        {
            // The year comes from CurrentFiscalYearID and falls back to
            // AppSettings2.Default.ActiveFiscalYearID when that is zero or less.
            int fy = CurrentFiscalYearID > 0 ? CurrentFiscalYearID : AppSettings2.Default.ActiveFiscalYearID;
            // Returns string.Empty when no year resolves or EnforceFiscalYear is false. dbParams
            // must not be null here, since it is used without the null check CostCenterFilter has.
            if (fy <= 0 || !EnforceFiscalYear) return string.Empty;

            string p = string.IsNullOrEmpty(tableAlias) ? UiStrings.EmptyValueText() : tableAlias + UiStrings.El();
            // Added once per list by exact name match, so calling this helper twice on one list
            // binds a single year value.
            if (!dbParams.Any(x => x.ParameterName == UiStrings.laE()))
                dbParams.Add(new MySqlParameter(UiStrings.laE(), MySqlDbType.Int32) { Value = fy });
            return UiStrings.axl() + p + UiStrings.lae();
        }

        // ==========================================
        // دالات منطقية بسيطة
        // ==========================================

        private bool ExcludesClosingSetup()
        {
            // With the defaults (ExcludeClosedEntries, ViewClosedYears and EnforceFiscalYear all
            // true) this is false. Turning off ViewClosedYears or EnforceFiscalYear while
            // ExcludeClosedEntries stays true makes it true, and turning off ExcludeClosedEntries
            // makes it false whatever the others are.
            return ExcludeClosedEntries && (!ViewClosedYears || !EnforceFiscalYear);
        }

        public static bool IncludesClosingEntries(TrialBalanceMode mode)
        {
            // Only PostClosing counts. Every alias that shares PreClosing's value compares equal
            // to PreClosing and returns false.
            return mode == TrialBalanceMode.PostClosing;
        }

        private string PostedFilter(string tableAlias = "", bool honorClosingJournals = false, bool dateBounded = false)
        {
            // Conditions are collected in order and joined with UiStrings.axl, with one more axl
            // in front, the same leading form CostCenterFilter and FiscalYearFilter produce.
            List<string> conditions = new List<string>();
            string t = string.IsNullOrEmpty(tableAlias) ? UiStrings.EmptyValueText() : tableAlias + UiStrings.El();

            // excludeSetup follows ExcludesClosingSetup. excludeClosing needs both the caller's
            // honorClosingJournals argument and the ExcludeClosingJournals property to be true.
            bool excludeSetup = this.ExcludesClosingSetup();
            bool excludeClosing = honorClosingJournals && ExcludeClosingJournals;
            if (excludeSetup)
            {
                // Date-bounded queries that are not already dropping closing journals get
                // UiStrings.laF formatted with the alias three times and ClosingRegHeadType. Every
                // other case uses the fixed lf, laf and laG form around the alias.
                if (dateBounded && !excludeClosing)
                {
                    conditions.Add(string.Format(UiStrings.laF(), t, t, t, ClosingRegHeadType));
                }
                else
                {
                    conditions.Add(UiStrings.lf() + t + UiStrings.laf() + t + UiStrings.laG());
                }
            }

            if (excludeClosing)
            {
                // Closing-journal exclusion formats UiStrings.lag with the alias and
                // ClosingRegHeadType. It can be added together with one of the setup conditions
                // above.
                conditions.Add(string.Format(UiStrings.lag(), t, ClosingRegHeadType));
            }
            // The posted-entries clause is added on every call. After trimming, its first
            // UiStrings.laH().Length characters are cut off before joining; Substring throws if
            // the trimmed clause is shorter than that.
            conditions.Add(PostedEntriesSqlFilter.Clause(tableAlias).Trim().Substring(UiStrings.laH().Length));

            if (conditions.Count <= 0) return UiStrings.EmptyValueText();
            return UiStrings.axl() + string.Join(UiStrings.axl(), conditions);
        }

        private decimal GetAccOpeningSigned(string accClause, List<MySqlParameter> p, DateTime firstDate, DateTime? beforeDate = null)
        {
            // Returns the sum of two scalar queries over the same account clause. The first query
            // works on a copy of p with firstDate under UiStrings.kZy. Copying keeps the caller's
            // list unchanged and lets each query add its own cost-center and fiscal-year
            // parameters without meeting the other's.
            List<MySqlParameter> prevP = new List<MySqlParameter>(p) { new MySqlParameter(UiStrings.kZy(), MySqlDbType.DateTime) { Value = firstDate } };
            string ccPrevStr = CostCenterFilter(UiStrings.CNk(), prevP, UiStrings.adj());
            string fyFilterPrev = FiscalYearFilter(prevP, UiStrings.CNk());

            // The first query's posted filter honors closing journals and is date bounded. Its
            // scalar, with null or DBNull read as zero, becomes prevDC.
            string qPrev = UiStrings.lah() + accClause + UiStrings.laI() + PostedFilter(UiStrings.CNk(), true, true) + ccPrevStr + fyFilterPrev + UiStrings.axF();

            object resPrevObject = xClsDb.ExecuteScalar(qPrev, prevP.ToArray());
            decimal prevDC = resPrevObject == null || resPrevObject == DBNull.Value ? 0 : Convert.ToDecimal(resPrevObject);

            // The second query gets its own copy of p with firstDate under UiStrings.lai. When
            // beforeDate has a value, it also binds laJ and adds the laj clause; otherwise that
            // clause stays empty.
            List<MySqlParameter> p2 = new List<MySqlParameter>(p) { new MySqlParameter(UiStrings.lai(), MySqlDbType.DateTime) { Value = firstDate } };
            string beforeClause = string.Empty;
            if (beforeDate.HasValue)
            {
                p2.Add(new MySqlParameter(UiStrings.laJ(), MySqlDbType.DateTime) { Value = beforeDate.Value });
                beforeClause = UiStrings.laj();
            }

            string ccFilterP2 = CostCenterFilter(UiStrings.CNk(), p2, UiStrings.adj());
            string fyFilterP2 = FiscalYearFilter(p2, UiStrings.CNk());

            // This query's posted filter does not honor closing journals, and it adds
            // AccountBalanceAnchorSql.LedgerOpeningCondition on the same alias, so only rows
            // meeting that anchor rule are summed.
            string q = UiStrings.lah() + accClause + UiStrings.laK() + beforeClause + PostedFilter(UiStrings.CNk(), false, true)
                       + UiStrings.CIY() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk()) + ccFilterP2 + fyFilterP2 + UiStrings.axF();

            object resObject = xClsDb.ExecuteScalar(q, p2.ToArray());
            decimal opDC = resObject == null || resObject == DBNull.Value ? 0 : Convert.ToDecimal(resObject);

            // The two scalars are added. For example, 1,200 from the first query and -200 from the
            // second return 1,000, and the callers split a positive result into their debit-side
            // column.
            return prevDC + opDC;
        }

        private (string Expression, string Label, string Order) GranularityParts(string granularity)
        {
            // A null granularity becomes UiStrings.Bev before upper-casing with the invariant
            // culture. The key is compared with DAW, bSG and bSh in turn, and anything else falls
            // to the laO and lao pair. Every branch returns UiStrings.lal as order text, so only
            // the expression and label vary.
            string key = (granularity ?? UiStrings.Bev()).ToUpperInvariant();
            if (key == UiStrings.DAW())
                return (UiStrings.lak(), UiStrings.laL(), UiStrings.lal());
            if (key == UiStrings.bSG())
                return (UiStrings.laM(), UiStrings.lam(), UiStrings.lal());
            if (key == UiStrings.bSh())
                return (UiStrings.laN(), UiStrings.lan(), UiStrings.lal());
            return (UiStrings.laO(), UiStrings.lao(), UiStrings.lal());
        }

        private static string CategoryCondition(string alias, int[] categoryIds, int defaultCategory)
        {
            // Explicit ids use SubtreeConditionFromIds. Null or empty uses SubtreeCondition with
            // the single default the caller passes: 132 from Build_Aging, 232 from Build_AgingAP
            // and 131 from GetInventoryLedger.
            if (categoryIds != null && categoryIds.Length != 0)
            {
                return DaqiqAccountCategories.SubtreeConditionFromIds(alias, categoryIds);
            }
            return DaqiqAccountCategories.SubtreeCondition(alias, new int[] { defaultCategory });
        }

        // ==========================================
        // تقرير كشف الحساب لحساب
        // ==========================================
        public void Build_AccountStatement()
        {
            // A new table replaces the old one on each call, so references taken earlier keep
            // their rows. These ten columns fix the types the fill uses. WW and cTz are added
            // after the fill only if the query did not already bring them.
            Dt_AccountStatement = new DataTable();
            Dt_AccountStatement.Columns.Add(UiStrings.Wy(), typeof(DateTime));
            Dt_AccountStatement.Columns.Add(UiStrings.aEb(), typeof(int));
            Dt_AccountStatement.Columns.Add(UiStrings.WY(), typeof(string));
            Dt_AccountStatement.Columns.Add(UiStrings.bFt(), typeof(string));
            Dt_AccountStatement.Columns.Add(UiStrings.bFU(), typeof(int));
            Dt_AccountStatement.Columns.Add(UiStrings.z(), typeof(string));
            Dt_AccountStatement.Columns.Add(UiStrings.aa(), typeof(string));
            Dt_AccountStatement.Columns.Add(UiStrings.Wx(), typeof(string));
            Dt_AccountStatement.Columns.Add(UiStrings.WX(), typeof(decimal));
            Dt_AccountStatement.Columns.Add(UiStrings.Ww(), typeof(decimal));

            // Totals, balance and word are reset first, so an empty statement reports zeros rather
            // than the previous run's numbers.
            TotalDebit = 0;
            TotalCredit = 0;
            Raseed = 0;
            DMTypeFinal = UiStrings.EmptyValueText();

            // A throwaway MySqlCommand supplies the collection AccountFilter writes into. Its
            // parameters are then copied into dbParams, the list every later query in this method
            // shares.
            MySqlCommand cmdParams = new MySqlCommand();
            List<MySqlParameter> dbParams = new List<MySqlParameter>();
            string accFilterCond = AccountFilter(cmdParams.Parameters, UiStrings.laP(), IncludeChildren);
            foreach (MySqlParameter p in cmdParams.Parameters) dbParams.Add(p);

            // Opening amount over the same account condition, counted from DateFrom, with DateTo
            // plus one day passed as the before-date.
            decimal dmDs = GetAccOpeningSigned(accFilterCond, dbParams, DateFrom, DateTo.Date.AddDays(1));

            // Cost-center and fiscal-year parameters are appended to dbParams here.
            // GetAccOpeningSigned worked on copies of this list, so none of its parameters are in
            // it.
            string ccCond = CostCenterFilter(UiStrings.EmptyValueText(), dbParams, UiStrings.adj());
            string fyFilter = FiscalYearFilter(dbParams, UiStrings.EmptyValueText());

            // Movement query: account condition, ledger-opening anchor condition, a posted filter
            // honoring closing journals and date bounding, then the cost-center and fiscal-year
            // filters.
            string qMitte = UiStrings.lap() + accFilterCond + UiStrings.laQ()
                            + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.EmptyValueText())
                            + PostedFilter(UiStrings.EmptyValueText(), true, true) + ccCond + fyFilter + UiStrings.laq();

            // The date bounds are added after the filter helpers. kZy takes DateFrom and laR takes
            // DateTo.Date plus one day, so every time on the last day is included.
            dbParams.Add(new MySqlParameter(UiStrings.kZy(), MySqlDbType.DateTime) { Value = DateFrom });
            dbParams.Add(new MySqlParameter(UiStrings.laR(), MySqlDbType.DateTime) { Value = DateTo.Date.AddDays(1) });
            xClsDb.GetData(qMitte, dbParams.ToArray(), Dt_AccountStatement);

            if (!Dt_AccountStatement.Columns.Contains(UiStrings.WW()))
                Dt_AccountStatement.Columns.Add(UiStrings.WW(), typeof(decimal));
            if (!Dt_AccountStatement.Columns.Contains(UiStrings.cTz()))
                Dt_AccountStatement.Columns.Add(UiStrings.cTz(), typeof(string));

            // The opening row gets DBNull in its identifying columns and the UiStrings.lar marker
            // in bFt, then is inserted at index 0 so it comes before every movement.
            DataRow openingRow = Dt_AccountStatement.NewRow();
            openingRow[UiStrings.Wy()] = DBNull.Value;
            openingRow[UiStrings.aEb()] = DBNull.Value;
            openingRow[UiStrings.WY()] = DBNull.Value;
            openingRow[UiStrings.bFt()] = UiStrings.lar();
            openingRow[UiStrings.bFU()] = DBNull.Value;
            openingRow[UiStrings.z()] = DBNull.Value;
            openingRow[UiStrings.aa()] = DBNull.Value;
            openingRow[UiStrings.Wx()] = UiStrings.laS() + DateFrom.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
            // The signed opening is split across two columns: a positive amount goes to WX, a
            // negative one to Ww as its absolute value, and WW keeps the signed figure. -250 gives
            // WX 0 and Ww 250.
            openingRow[UiStrings.WX()] = dmDs > 0 ? dmDs : 0;
            openingRow[UiStrings.Ww()] = dmDs < 0 ? -dmDs : 0;
            openingRow[UiStrings.WW()] = dmDs;
            // cTz set to bDR is one of the two marks the loop checks to keep this row out of the
            // totals.
            openingRow[UiStrings.cTz()] = UiStrings.bDR();
            Dt_AccountStatement.Rows.InsertAt(openingRow, 0);

            // The running balance starts at the opening. Each unmarked row adds its WX value and
            // subtracts its Ww value, and every row, the opening row included, gets the balance
            // after itself in WW.
            decimal currentBound = dmDs;
            foreach (DataRow row in Dt_AccountStatement.Rows)
            {
                // A row counts as opening or subtotal when cTz equals bDR or bFt equals lar. Only
                // the inserted row is set that way here, unless the query returns those values
                // itself.
                bool isSubtotalRow = row[UiStrings.cTz()]?.ToString() == UiStrings.bDR()
                    || row[UiStrings.bFt()]?.ToString() == UiStrings.lar();

                decimal rowDebit = (row[UiStrings.WX()] == DBNull.Value) ? 0 : Convert.ToDecimal(row[UiStrings.WX()]);
                decimal rowCredit = (row[UiStrings.Ww()] == DBNull.Value) ? 0 : Convert.ToDecimal(row[UiStrings.Ww()]);
                // ملاحظة القيد فقط؛ عند غيابها يبقى نوع السند.
                string notes = row[UiStrings.Wx()] == DBNull.Value ? string.Empty : JournalNoteDisplay.Clean(row[UiStrings.Wx()].ToString());
                // The cleaned note replaces Wx, and a blank note is replaced by the row's bFt
                // value. The opening row passes through this too, so its note text is cleaned as
                // well.
                row[UiStrings.Wx()] = string.IsNullOrWhiteSpace(notes) ? row[UiStrings.bFt()] : notes;

                if (!isSubtotalRow)
                {
                    TotalDebit += rowDebit;
                    TotalCredit += rowCredit;
                    // Example: opening 1,000, then a row with debit 200 and a row with credit 500,
                    // give balances 1,200 and 700, TotalDebit 200, TotalCredit 500 and Raseed 700.
                    currentBound = currentBound + rowDebit - rowCredit;
                }

                row[UiStrings.WW()] = currentBound;
            }
            Raseed = currentBound;
            // A zero balance takes the bfd word.
            DMTypeFinal = (Raseed >= 0) ? UiStrings.bfd() : UiStrings.bfe();

            // The subtotal row is added after the loop, so it is not counted in its own totals. WW
            // is DBNull and cTz is TotalField.
            DataRow subtotalRow = Dt_AccountStatement.NewRow();
            subtotalRow[UiStrings.bFt()] = UiStrings.ItemCodeHeader();
            subtotalRow[UiStrings.Wx()] = UiStrings.kFO();
            subtotalRow[UiStrings.WX()] = TotalDebit;
            subtotalRow[UiStrings.Ww()] = TotalCredit;
            subtotalRow[UiStrings.WW()] = DBNull.Value;
            subtotalRow[UiStrings.cTz()] = UiStrings.TotalField();
            Dt_AccountStatement.Rows.Add(subtotalRow);

            // Closing row: the note picks KuM or kFo by sign, then appends CGc and DateTo in
            // format gv with the invariant culture. Raseed is split across WX and Ww like the
            // opening row, so -700 gives Ww 700 and WW -700.
            DataRow finalSaldoRow = Dt_AccountStatement.NewRow();
            finalSaldoRow[UiStrings.bFt()] = UiStrings.EBN();
            finalSaldoRow[UiStrings.Wx()] = (Raseed >= 0 ? UiStrings.KuM() : UiStrings.kFo()) + UiStrings.CGc() + DateTo.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
            finalSaldoRow[UiStrings.WX()] = (Raseed >= 0) ? Raseed : 0;
            finalSaldoRow[UiStrings.Ww()] = (Raseed < 0) ? -Raseed : 0;
            finalSaldoRow[UiStrings.WW()] = Raseed;
            finalSaldoRow[UiStrings.cTz()] = UiStrings.cJo();
            Dt_AccountStatement.Rows.Add(finalSaldoRow);
        }

        // ==========================================
        // تقرير سجل القيود
        // ==========================================
        public void Build_JournalHeads(int? userId, int? regHeadType, string status)
        {
            // Runs the journal register with the instance dates and cost center, passing null when
            // the center is zero or less. Only the DFX table of the returned data set is kept in
            // Dt_JournalHeads.
            Dt_JournalHeads = GetJournalHeadsWithDetailsReportData(DateFrom.Date, DateTo.Date, userId, regHeadType, status, CurrentCostCenterID > 0 ? (int?)CurrentCostCenterID : null).Tables[UiStrings.DFX()];
        }

        private DataTable CreateJournalHeadReportTable()
        {
            // Schema for journal heads. Its column names and types decide how the head query
            // fills, and they are what the loop, CopyJournalFields and the final sort read.
            return new DataTable(UiStrings.DFX())
            {
                Columns =
                {
                    { UiStrings.aEb(), typeof(int) },
                    { UiStrings.CNo(), typeof(DateTime) },
                    { UiStrings.WY(), typeof(string) },
                    { UiStrings.aEB(), typeof(string) },
                    { UiStrings.bes(), typeof(int) },
                    { UiStrings.DFv(), typeof(string) },
                    { UiStrings.cvm(), typeof(string) },
                    { UiStrings.adj(), typeof(int) },
                    { UiStrings.btw(), typeof(string) },
                    { UiStrings.tt(), typeof(int) },
                    { UiStrings.tr(), typeof(string) },
                    { UiStrings.bBH(), typeof(string) },
                    { UiStrings.bhp(), typeof(decimal) },
                    { UiStrings.DAx(), typeof(decimal) },
                    { UiStrings.DAY(), typeof(decimal) },
                    { UiStrings.gZ(), typeof(bool) }
                }
            };
        }

        private DataTable CreateJournalDetailReportTable()
        {
            // Schema for journal detail lines: one row per line, with head id aEb and the ordering
            // columns bFU and cED used when grouping by head.
            return new DataTable(UiStrings.DFx())
            {
                Columns =
                {
                    { UiStrings.aEb(), typeof(int) },
                    { UiStrings.WY(), typeof(string) },
                    { UiStrings.CNo(), typeof(DateTime) },
                    { UiStrings.cED(), typeof(int) },
                    { UiStrings.bFU(), typeof(int) },
                    { UiStrings.ey(), typeof(int) },
                    { UiStrings.z(), typeof(string) },
                    { UiStrings.aa(), typeof(string) },
                    { UiStrings.Wx(), typeof(string) },
                    { UiStrings.WX(), typeof(decimal) },
                    { UiStrings.Ww(), typeof(decimal) },
                    { UiStrings.adj(), typeof(int) },
                    { UiStrings.btw(), typeof(string) }
                }
            };
        }

        private DataTable CreateJournalUnifiedReportTable()
        {
            // Schema for the unified register: detail rows and one total row per head, with cTz
            // marking the row kind and bxt the position within the head.
            return new DataTable(UiStrings.DFa())
            {
                Columns =
                {
                    { UiStrings.cTz(), typeof(string) },
                    { UiStrings.bxt(), typeof(int) },
                    { UiStrings.aEb(), typeof(int) },
                    { UiStrings.CNo(), typeof(DateTime) },
                    { UiStrings.WY(), typeof(string) },
                    { UiStrings.aEB(), typeof(string) },
                    { UiStrings.bes(), typeof(int) },
                    { UiStrings.DFv(), typeof(string) },
                    { UiStrings.cvm(), typeof(string) },
                    { UiStrings.adj(), typeof(int) },
                    { UiStrings.btw(), typeof(string) },
                    { UiStrings.tt(), typeof(int) },
                    { UiStrings.tr(), typeof(string) },
                    { UiStrings.bBH(), typeof(string) },
                    { UiStrings.cED(), typeof(int) },
                    { UiStrings.bFU(), typeof(int) },
                    { UiStrings.ey(), typeof(int) },
                    { UiStrings.z(), typeof(string) },
                    { UiStrings.aa(), typeof(string) },
                    { UiStrings.Wx(), typeof(string) },
                    { UiStrings.WX(), typeof(decimal) },
                    { UiStrings.Ww(), typeof(decimal) },
                    { UiStrings.bhp(), typeof(decimal) },
                    { UiStrings.DAx(), typeof(decimal) },
                    { UiStrings.DAY(), typeof(decimal) }
                }
            };
        }

        public DataSet GetJournalHeadsWithDetailsReportData(DateTime d1, DateTime d2, int? userId, int? regHeadType, string status, int? costCenterId = null)
        {
            // Reversed ranges are rejected by comparing date parts only; equal dates give a
            // one-day range.
            if (d2.Date < d1.Date) throw new Exception(UiStrings.las());

            DateTime fromDate = d1.Date;
            // Exclusive upper bound: the end date plus one day, so that whole day is covered.
            DateTime toDateExclusive = d2.Date.AddDays(1);

            DataSet result = new DataSet(UiStrings.laT());
            DataTable headTable = CreateJournalHeadReportTable();
            DataTable detailTable = CreateJournalDetailReportTable();
            DataTable unifiedTable = CreateJournalUnifiedReportTable();

            // Optional filters bind DBNull instead of being left out of the fixed SQL text. A zero
            // or negative user, type or cost center becomes DBNull, and so does a blank status; a
            // non-blank status is trimmed.
            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.kZy(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.laR(), MySqlDbType.DateTime) { Value = toDateExclusive },
                new MySqlParameter(UiStrings.lat(), MySqlDbType.Int32) { Value = (userId.HasValue && userId.Value > 0) ? (object)userId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.laU(), MySqlDbType.Int32) { Value = (regHeadType.HasValue && regHeadType.Value > 0) ? (object)regHeadType.Value : DBNull.Value },
                new MySqlParameter(UiStrings.lau(), MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(status) ? (object)DBNull.Value : status.Trim() },
                new MySqlParameter(UiStrings.lAy(), MySqlDbType.Int32) { Value = (costCenterId.HasValue && costCenterId.Value > 0) ? (object)costCenterId.Value : DBNull.Value }
            };

            string fyFilter = string.Empty;
            // Unlike FiscalYearFilter, this checks CurrentFiscalYearID only, with no fallback to
            // the active-year setting, and then appends the fixed laV text.
            if (CurrentFiscalYearID > 0 && EnforceFiscalYear)
            {
                dbParams.Add(new MySqlParameter(UiStrings.laE(), MySqlDbType.Int32) { Value = CurrentFiscalYearID });
                fyFilter = UiStrings.laV();
            }
            // The posted filter honors closing journals and is date bounded. The same text goes
            // into the head query and the detail query.
            string noMemoFilter = PostedFilter(UiStrings.EmptyValueText(), true, true);
            // A trimmed status equal to UiStrings.Oa (ordinal comparison) is set back to DBNull,
            // so it behaves like no status filter.
            if (string.Equals((status ?? string.Empty).Trim(), UiStrings.Oa(), StringComparison.Ordinal)) dbParams.First(x => x.ParameterName == UiStrings.lau()).Value = DBNull.Value;
            string sourceFilter = UiStrings.lav();
            // sourceFilter is fixed text, and laW is bound to the fixed UiStrings.law value for
            // both queries.
            dbParams.Add(new MySqlParameter(UiStrings.laW(), MySqlDbType.VarChar) { Value = UiStrings.law() });

            string headSql = UiStrings.laX() + sourceFilter + UiStrings.lax() + noMemoFilter + fyFilter + UiStrings.laY();

            // Head query fill. DAY, DFv and cvm are added when the query did not return them,
            // because the loop below writes all three.
            xClsDb.GetData(headSql, dbParams.ToArray(), headTable);
            if (!headTable.Columns.Contains(UiStrings.DAY())) headTable.Columns.Add(UiStrings.DAY(), typeof(decimal));
            if (!headTable.Columns.Contains(UiStrings.DFv())) headTable.Columns.Add(UiStrings.DFv(), typeof(string));
            if (!headTable.Columns.Contains(UiStrings.cvm())) headTable.Columns.Add(UiStrings.cvm(), typeof(string));
            foreach (DataRow row in headTable.Rows)
            {
                // For each head, DAY is debit minus credit, so 500 and 450 give 50. DFv gets the
                // type name through RegHeadTypeDisplay. cvm takes bEl when that column exists and
                // is not blank, otherwise UiStrings.lS.
                decimal debit = row[UiStrings.bhp()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.bhp()]);
                decimal credit = row[UiStrings.DAx()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.DAx()]);
                row[UiStrings.DAY()] = debit - credit;
                int typeId = row[UiStrings.bes()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.bes()]);
                row[UiStrings.DFv()] = this.RegHeadTypeDisplay(typeId);
                string headStatus = row.Table.Columns.Contains(UiStrings.bEl())
                    ? Convert.ToString(row[UiStrings.bEl()]) ?? UiStrings.EmptyValueText()
                    : UiStrings.EmptyValueText();
                row[UiStrings.cvm()] = string.IsNullOrWhiteSpace(headStatus) ? UiStrings.lS() : headStatus;
                // Notes are cleaned in place with JournalNoteDisplay.CleanCell before any row is
                // copied into the unified table.
                row[UiStrings.bBH()] = JournalNoteDisplay.CleanCell(row[UiStrings.bBH()]);
            }

            string detailSql = UiStrings.lay() + sourceFilter + UiStrings.lax() + noMemoFilter + fyFilter + UiStrings.laZ();

            // The detail query binds the same parameters and uses the same source, posted and
            // fiscal-year filters as the head query, so both tables cover the same heads.
            xClsDb.GetData(detailSql, dbParams.ToArray(), detailTable);
            foreach (DataRow row in detailTable.Rows)
            {
                row[UiStrings.Wx()] = JournalNoteDisplay.CleanCell(row[UiStrings.Wx()]);
            }

            // Details are grouped by head id, and each group is ordered by bFU then cED.
            // Convert.ToInt32 throws if any of these three columns holds DBNull.
            var detailsByHeader = detailTable.AsEnumerable()
                .GroupBy(r => Convert.ToInt32(r[UiStrings.aEb()]))
                .ToDictionary(g => g.Key, g => g
                    .OrderBy(r => Convert.ToInt32(r[UiStrings.bFU()]))
                    .ThenBy(r => Convert.ToInt32(r[UiStrings.cED()]))
                    .ToList());

            // Summary rows are keyed by the head date's text in format bJv. Each row's lBA date is
            // the first day of that date's month, dUo counts heads, bhp and DAx sum head debit and
            // credit, and DAY is their difference.
            DataTable dailySummaryTable = new DataTable(UiStrings.dUP());
            dailySummaryTable.Columns.Add(UiStrings.laz(), typeof(string));
            dailySummaryTable.Columns.Add(UiStrings.lBA(), typeof(DateTime));
            dailySummaryTable.Columns.Add(UiStrings.dUo(), typeof(int));
            dailySummaryTable.Columns.Add(UiStrings.bhp(), typeof(decimal));
            dailySummaryTable.Columns.Add(UiStrings.DAx(), typeof(decimal));
            dailySummaryTable.Columns.Add(UiStrings.DAY(), typeof(decimal));

            // dailyMap finds an existing summary row for a key, compared ordinally, so each key
            // gets exactly one row.
            var dailyMap = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            decimal totalDailyDebit = 0m;
            decimal totalDailyCredit = 0m;

            foreach (DataRow headerRow in headTable.Rows)
            {
                int headerId = Convert.ToInt32(headerRow[UiStrings.aEb()]);
                int headItemCount = 0;
                // A head status equal to UiStrings.RP is blanked before it is copied into unified
                // rows. The head table itself keeps its own aEB value.
                string headerStatus = Convert.ToString(headerRow[UiStrings.aEB()]) ?? UiStrings.EmptyValueText();
                if (headerStatus == UiStrings.RP()) headerStatus = UiStrings.EmptyValueText();
                // A missing head date falls back to the range start, so such heads are counted
                // under fromDate's key.
                DateTime headerDate = headerRow[UiStrings.CNo()] == DBNull.Value ? fromDate : Convert.ToDateTime(headerRow[UiStrings.CNo()]);
                decimal headerDebit = headerRow[UiStrings.bhp()] == DBNull.Value ? 0 : Convert.ToDecimal(headerRow[UiStrings.bhp()]);
                decimal headerCredit = headerRow[UiStrings.DAx()] == DBNull.Value ? 0 : Convert.ToDecimal(headerRow[UiStrings.DAx()]);
                string dailyKey = headerDate.ToString(UiStrings.bJv(), CultureInfo.InvariantCulture);

                if (!dailyMap.TryGetValue(dailyKey, out DataRow dailyRow))
                {
                    dailyRow = dailySummaryTable.NewRow();
                    dailyRow[UiStrings.laz()] = dailyKey;
                    dailyRow[UiStrings.lBA()] = new DateTime(headerDate.Year, headerDate.Month, 1);
                    dailyRow[UiStrings.dUo()] = 0;
                    dailyRow[UiStrings.bhp()] = 0m;
                    dailyRow[UiStrings.DAx()] = 0m;
                    dailyRow[UiStrings.DAY()] = 0m;
                    dailySummaryTable.Rows.Add(dailyRow);
                    dailyMap[dailyKey] = dailyRow;
                }

                // Counters are read back and rewritten because DataRow stores object values, and
                // DAY is recomputed from the updated sums. Two heads with debits 100 and 40 and
                // equal credits give count 2, sums 140 and 140, and DAY 0.
                dailyRow[UiStrings.dUo()] = Convert.ToInt32(dailyRow[UiStrings.dUo()]) + 1;
                dailyRow[UiStrings.bhp()] = Convert.ToDecimal(dailyRow[UiStrings.bhp()]) + headerDebit;
                dailyRow[UiStrings.DAx()] = Convert.ToDecimal(dailyRow[UiStrings.DAx()]) + headerCredit;
                dailyRow[UiStrings.DAY()] = Convert.ToDecimal(dailyRow[UiStrings.bhp()]) - Convert.ToDecimal(dailyRow[UiStrings.DAx()]);
                totalDailyDebit += headerDebit;
                totalDailyCredit += headerCredit;

                // A head with no details skips this block but still gets its total row below.
                if (detailsByHeader.ContainsKey(headerId))
                {
                    foreach (DataRow detailRow in detailsByHeader[headerId])
                    {
                        DataRow mapped = unifiedTable.NewRow();
                        mapped[UiStrings.cTz()] = UiStrings.WU();
                        // headItemCount++ numbers a head's detail rows 0, 1, 2 and so on, and the
                        // total row takes the next number, so by bxt the total comes last within
                        // its head.
                        mapped[UiStrings.bxt()] = headItemCount++;
                        mapped[UiStrings.aEb()] = headerId;
                        mapped[UiStrings.CNo()] = detailRow[UiStrings.CNo()];
                        mapped[UiStrings.WY()] = detailRow[UiStrings.WY()];
                        // Head-level columns come from the head row through CopyJournalFields,
                        // together with the possibly blanked status.
                        CopyJournalFields(headerRow, mapped, headerStatus);
                        mapped[UiStrings.cED()] = detailRow[UiStrings.cED()];
                        mapped[UiStrings.bFU()] = detailRow[UiStrings.bFU()];
                        mapped[UiStrings.ey()] = detailRow[UiStrings.ey()];
                        mapped[UiStrings.z()] = detailRow[UiStrings.z()];
                        mapped[UiStrings.aa()] = detailRow[UiStrings.aa()];
                        mapped[UiStrings.Wx()] = detailRow[UiStrings.Wx()];
                        mapped[UiStrings.WX()] = detailRow[UiStrings.WX()];
                        mapped[UiStrings.Ww()] = detailRow[UiStrings.Ww()];
                        mapped[UiStrings.adj()] = detailRow[UiStrings.adj()];
                        mapped[UiStrings.btw()] = detailRow[UiStrings.btw()];
                        unifiedTable.Rows.Add(mapped);
                    }
                }

                DataRow headTotalRow = unifiedTable.NewRow();
                headTotalRow[UiStrings.cTz()] = UiStrings.TotalField();
                headTotalRow[UiStrings.bxt()] = headItemCount++;
                headTotalRow[UiStrings.aEb()] = headerId;
                headTotalRow[UiStrings.CNo()] = headerRow[UiStrings.CNo()];
                headTotalRow[UiStrings.WY()] = headerRow[UiStrings.WY()];
                CopyJournalFields(headerRow, headTotalRow, headerStatus);
                // aa gets UiStrings.lBa when debit and credit differ by more than 0.01, otherwise
                // DfA. 100.00 against 99.98 gives lBa; 100.00 against 99.995 gives DfA.
                headTotalRow[UiStrings.aa()] = Math.Abs(headerDebit - headerCredit) > 0.01m ? UiStrings.lBa() : UiStrings.DfA();
                headTotalRow[UiStrings.WX()] = headerRow[UiStrings.bhp()];
                headTotalRow[UiStrings.Ww()] = headerRow[UiStrings.DAx()];
                headTotalRow[UiStrings.bhp()] = headerRow[UiStrings.bhp()];
                headTotalRow[UiStrings.DAx()] = headerRow[UiStrings.DAx()];
                headTotalRow[UiStrings.DAY()] = headerRow[UiStrings.DAY()];
                unifiedTable.Rows.Add(headTotalRow);
            }

            // Sorts are applied through DefaultView and materialized with ToTable. Names are set
            // again afterwards so lookups by name, such as DFX in Build_JournalHeads, find each
            // table.
            headTable.DefaultView.Sort = UiStrings.lBB();
            detailTable.DefaultView.Sort = UiStrings.lBb();
            unifiedTable.DefaultView.Sort = UiStrings.lBC();

            result.Tables.Add(headTable.DefaultView.ToTable());
            result.Tables[0].TableName = UiStrings.DFX();
            result.Tables.Add(detailTable.DefaultView.ToTable());
            result.Tables[1].TableName = UiStrings.DFx();
            result.Tables.Add(unifiedTable.DefaultView.ToTable());
            result.Tables[2].TableName = UiStrings.DFa();
            // The summary table is sorted by UiStrings.lBc and stored as the fourth table under
            // dUP.
            dailySummaryTable.DefaultView.Sort = UiStrings.lBc();
            result.Tables.Add(dailySummaryTable.DefaultView.ToTable());
            result.Tables[3].TableName = UiStrings.dUP();
            // Totals over all heads go into ExtendedProperties: summed head debit and credit, the
            // head count, the fiscal year used (0 when not enforced) and the fixed lBd value.
            result.ExtendedProperties[UiStrings.dUn()] = totalDailyDebit;
            result.ExtendedProperties[UiStrings.dUO()] = totalDailyCredit;
            result.ExtendedProperties[UiStrings.dUo()] = headTable.Rows.Count;
            result.ExtendedProperties[UiStrings.gC()] = CurrentFiscalYearID > 0 && EnforceFiscalYear ? CurrentFiscalYearID : 0;
            result.ExtendedProperties[UiStrings.lBD()] = UiStrings.lBd();

            return result;
        }

        private string RegHeadTypeDisplay(int regHeadTypeId)
        {
            // Delegates to ReportFormatHelper.GetRegHeadTypeName, passing null as the second
            // argument.
            return ReportFormatHelper.GetRegHeadTypeName(regHeadTypeId, null);
        }

        /// <summary>Persisted fiscal-year ID for foreign-key and query binding.</summary>
        public int CurrentFiscalYearID { get; set; }

        private FiscalYearInfo GetCurrentFiscalYear()
        {
            // Looks up the year by CurrentFiscalYearID when it is positive. Otherwise it runs the
            // lBe lookup with DateTo's date bound as HxQ. The first returned row is used.
            try
            {
                DataTable years = new DataTable();
                if (CurrentFiscalYearID > 0)
                {
                    xClsDb.GetData(UiStrings.lBE(), new MySqlParameter[] { new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = CurrentFiscalYearID } }, years);
                }
                else
                {
                    xClsDb.GetData(UiStrings.lBe(), new MySqlParameter[] { new MySqlParameter(UiStrings.HxQ(), MySqlDbType.Date) { Value = DateTo.Date } }, years);
                }
                // No row throws. Because the throw is inside the try, that exception is logged and
                // wrapped like any query failure.
                if (years.Rows.Count == 0) throw new Exception(UiStrings.lBF());

                DataRow row = years.Rows[0];
                return new FiscalYearInfo
                {
                    FiscalYearID = Convert.ToInt32(row[UiStrings.gC()]),
                    Name = Convert.ToString(row[UiStrings.gN()]) ?? UiStrings.EmptyValueText(),
                    StartDate = Convert.ToDateTime(row[UiStrings.gX()]).Date,
                    EndDate = Convert.ToDateTime(row[UiStrings.gY()]).Date
                };
            }
            catch (Exception ex)
            {
                // Every failure is logged with the Reporting category and Error severity, then
                // rethrown as a new Exception with the lBH text and the original as its inner
                // exception.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, UiStrings.lBf(), null, UiStrings.lBG(), UiStrings.lBg(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                throw new Exception(UiStrings.lBH(), ex);
            }
        }

        private static bool IsDebitNatureType(string accountType, int dmType)
        {
            // Types aXV and baU count as debit nature, and bat, baT and BVp as credit nature,
            // compared case-insensitively. Any other type falls back to dmType, where 0 means
            // debit nature and any other value credit nature.
            if (string.Equals(accountType, UiStrings.aXV(), StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, UiStrings.baU(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(accountType, UiStrings.bat(), StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, UiStrings.baT(), StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, UiStrings.BVp(), StringComparison.OrdinalIgnoreCase))
                return false;
            return dmType == 0;
        }

        // ==========================================
        // تقرير ميزان المراجعة
        // ==========================================
        public void Build_SubTrialBalance(int accountCatId, TrialBalanceMode mode = TrialBalanceMode.PreClosing, bool? excludeClosedEntriesOverride = null)
        {
            // Sub-trial balance: the category-subtree filter is on and there is no parent account.
            Build_TrialBalance(accountCatId, mode, excludeClosedEntriesOverride, true, null);
        }

        public void Build_TrialBalance(int? accountCatId = null, TrialBalanceMode mode = TrialBalanceMode.PreClosing, bool? excludeClosedEntriesOverride = null, bool categorySubtree = false, int? parentAccountId = null)
        {
            // Each call gets a new table. The two closing flags are saved and restored in finally,
            // so the override and the mode only affect this build.
            Dt_Trial = new DataTable();
            bool prevExcludeClosedEntries = ExcludeClosedEntries;
            bool prevExcludeClosingJournals = ExcludeClosingJournals;
            try
            {
                if (excludeClosedEntriesOverride.HasValue) ExcludeClosedEntries = excludeClosedEntriesOverride.Value;
                // The mode decides closing-journal exclusion: PreClosing and its aliases set the
                // flag, PostClosing clears it.
                ExcludeClosingJournals = mode == TrialBalanceMode.PreClosing;

                // Both dates must lie inside the resolved year, its start and end dates included.
                // Otherwise the exception names the year and its bounds, formatted by
                // DaqiqFormats.FormatDate.
                FiscalYearInfo fiscalYear = GetCurrentFiscalYear();
                if (DateFrom.Date < fiscalYear.StartDate || DateFrom.Date > fiscalYear.EndDate)
                    throw new Exception(UiStrings.lBh() + fiscalYear.Name + UiStrings.lBI() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(fiscalYear.StartDate) + UiStrings.aYe() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(fiscalYear.EndDate));
                if (DateTo.Date < fiscalYear.StartDate || DateTo.Date > fiscalYear.EndDate)
                    throw new Exception(UiStrings.lBi() + fiscalYear.Name + UiStrings.lBI() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(fiscalYear.StartDate) + UiStrings.aYe() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(fiscalYear.EndDate));
                // A reversed range is only checked after both fiscal-year checks pass.
                if (DateTo.Date < DateFrom.Date) throw new Exception(UiStrings.Crh());

                // excludeClosed is the override when one is given; otherwise it is
                // ExcludesClosingSetup, which already reads the overridden ExcludeClosedEntries.
                bool excludeClosed = excludeClosedEntriesOverride.HasValue ? excludeClosedEntriesOverride.Value : ExcludesClosingSetup();

                // Everything is bound as a parameter. Category and cost center bind DBNull when
                // absent, lBK and lBk are 1, lBj and lBL carry the two flags as 1 or 0, and bgD
                // carries ClosingRegHeadType.
                List<MySqlParameter> dbParams = new List<MySqlParameter>
                {
                    new MySqlParameter(UiStrings.bqp(), MySqlDbType.Int32) { Value = fiscalYear.FiscalYearID },
                    new MySqlParameter(UiStrings.lBJ(), MySqlDbType.DateTime) { Value = fiscalYear.StartDate.Date },
                    new MySqlParameter(UiStrings.kZy(), MySqlDbType.DateTime) { Value = DateFrom.Date },
                    new MySqlParameter(UiStrings.laR(), MySqlDbType.DateTime) { Value = DateTo.Date.AddDays(1) },
                    new MySqlParameter(UiStrings.fOT(), MySqlDbType.Int32) { Value = accountCatId.HasValue ? (object)accountCatId.Value : DBNull.Value },
                    new MySqlParameter(UiStrings.deZ(), MySqlDbType.Int32) { Value = CurrentCostCenterID > 0 ? (object)CurrentCostCenterID : DBNull.Value },
                    new MySqlParameter(UiStrings.lBj(), MySqlDbType.Int32) { Value = excludeClosed ? 1 : 0 },
                    new MySqlParameter(UiStrings.lBK(), MySqlDbType.Int32) { Value = 1 },
                    new MySqlParameter(UiStrings.lBk(), MySqlDbType.Int32) { Value = 1 },
                    new MySqlParameter(UiStrings.lBL(), MySqlDbType.Int32) { Value = ExcludeClosingJournals ? 1 : 0 },
                    new MySqlParameter(UiStrings.bgD(), MySqlDbType.Int32) { Value = ClosingRegHeadType }
                };

                // openingCond wraps the ledger-opening condition between lf and lBl. movementCond
                // joins the closed-entry-allowed, opening, closing and cost-center conditions and
                // is inserted four times into the final SQL.
                string openingCond = UiStrings.lf() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk()) + UiStrings.lBl();
                string closingCond = AccountBalanceAnchorSql.ClosingEntryCondition(UiStrings.CNk(), UiStrings.bgD());
                string closedAllowedCond = AccountBalanceAnchorSql.ClosedEntryAllowedCondition(UiStrings.CNk(), UiStrings.lBj(), UiStrings.lBM(), UiStrings.bgD());
                string ccCond = CostCenterHierarchyService.NullableCondition(UiStrings.dEu(), CurrentCostCenterID <= 0 ? (int?)null : CurrentCostCenterID, UiStrings.deZ());
                string movementCond = UiStrings.lBm() + closedAllowedCond + UiStrings.lBN() + openingCond + UiStrings.lBn() + closingCond + UiStrings.lBO() + ccCond;

                // A parent filter applies only when parentAccountId is positive. In that case eQd
                // is bound and both the lBo prefix and the lBP filter text are added.
                bool hasParent = parentAccountId.HasValue && parentAccountId.Value > 0;
                if (hasParent)
                {
                    dbParams.Add(new MySqlParameter(UiStrings.eQd(), MySqlDbType.Int32) { Value = parentAccountId.Value });
                }
                string parentPrefix = hasParent ? UiStrings.lBo() : string.Empty;
                string parentFilter = hasParent ? UiStrings.lBP() : string.Empty;
                // The category-subtree condition is used only when categorySubtree is true and the
                // id is positive; otherwise the fixed lBp text is used.
                string categoryFilter = categorySubtree && accountCatId.HasValue && accountCatId.Value > 0
                    ? UiStrings.CWa() + DaqiqAccountCategories.SubtreeConditionFromIds(UiStrings.bFP(), new int[] { accountCatId.Value })
                    : UiStrings.lBp();

                string sql = parentPrefix + UiStrings.lBQ() + movementCond + UiStrings.lBq() + movementCond + UiStrings.lBR() + movementCond
                             + UiStrings.lBr() + movementCond + UiStrings.lBS() + openingCond + UiStrings.lBs() + closedAllowedCond
                             + UiStrings.lBm() + ccCond + UiStrings.lBT() + PostedEntriesSqlFilter.Clause(UiStrings.CNk())
                             + UiStrings.lBt() + parentFilter + categoryFilter + UiStrings.lBU();

                xClsDb.GetData(sql, dbParams.ToArray(), Dt_Trial);

                // Every column written in the loop is added when the query did not return it.
                if (!Dt_Trial.Columns.Contains(UiStrings.DET())) Dt_Trial.Columns.Add(UiStrings.DET(), typeof(decimal));
                if (!Dt_Trial.Columns.Contains(UiStrings.DEt())) Dt_Trial.Columns.Add(UiStrings.DEt(), typeof(decimal));
                if (!Dt_Trial.Columns.Contains(UiStrings.cJo())) Dt_Trial.Columns.Add(UiStrings.cJo(), typeof(decimal));
                if (!Dt_Trial.Columns.Contains(UiStrings.gC())) Dt_Trial.Columns.Add(UiStrings.gC(), typeof(int));
                if (!Dt_Trial.Columns.Contains(UiStrings.bFF())) Dt_Trial.Columns.Add(UiStrings.bFF(), typeof(string));
                if (!Dt_Trial.Columns.Contains(UiStrings.Dem())) Dt_Trial.Columns.Add(UiStrings.Dem(), typeof(decimal));
                if (!Dt_Trial.Columns.Contains(UiStrings.Deb())) Dt_Trial.Columns.Add(UiStrings.Deb(), typeof(decimal));
                if (!Dt_Trial.Columns.Contains(UiStrings.DeC())) Dt_Trial.Columns.Add(UiStrings.DeC(), typeof(decimal));

                foreach (DataRow row in Dt_Trial.Rows)
                {
                    // Missing numeric values read as zero, and the opening column Deo is optional.
                    decimal debitPart = row[UiStrings.DeI()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.DeI()]);
                    decimal creditPart = row[UiStrings.Dei()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.Dei()]);
                    string accountType = row[UiStrings.eZ()] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(row[UiStrings.eZ()]);
                    int dmType = row[UiStrings.CPs()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.CPs()]);
                    decimal opening = Dt_Trial.Columns.Contains(UiStrings.Deo()) && row[UiStrings.Deo()] != DBNull.Value ? Convert.ToDecimal(row[UiStrings.Deo()]) : 0;
                    decimal periodDebit = row[UiStrings.Den()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.Den()]);
                    decimal periodCredit = row[UiStrings.DeO()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.DeO()]);

                    // The balance is rounded to cents away from zero. Opening 100, period debit 50
                    // and period credit 30 give 120, written as DET 120, DEt 0 and cJo 120. A
                    // balance of -120 would give DET 0 and DEt 120.
                    decimal balance = IsDebitNatureType(accountType, dmType) ? opening + periodDebit - periodCredit : -(periodCredit - periodDebit - opening);
                    balance = Math.Round(balance, 2, MidpointRounding.AwayFromZero);
                    row[UiStrings.DET()] = balance > 0 ? balance : 0;
                    row[UiStrings.DEt()] = balance < 0 ? Math.Abs(balance) : 0;
                    row[UiStrings.cJo()] = balance;
                    row[UiStrings.gC()] = fiscalYear.FiscalYearID;
                    row[UiStrings.bFF()] = fiscalYear.Name ?? UiStrings.EmptyValueText();

                    // openingSigned is the opening plus the period debit minus DeI, less the
                    // period credit minus Dei. Opening 100, debit 50 with DeI 20 and credit 30
                    // with Dei 10 give 110, split into Deb 110 and DeC 0.
                    decimal openingSigned = Math.Round(opening + (periodDebit - debitPart) - (periodCredit - creditPart), 2, MidpointRounding.AwayFromZero);
                    row[UiStrings.Dem()] = openingSigned;
                    row[UiStrings.Deb()] = openingSigned > 0 ? openingSigned : 0;
                    row[UiStrings.DeC()] = openingSigned < 0 ? -openingSigned : 0;
                }

                // Report metadata: fiscal year id, name and bounds, the mode text, the flags used,
                // and the ledger-opening kinds joined by ld. ExcludeClosedEntries here is the
                // possibly overridden value, read before finally restores it.
                Dt_Trial.ExtendedProperties[UiStrings.gC()] = fiscalYear.FiscalYearID;
                Dt_Trial.ExtendedProperties[UiStrings.bFF()] = fiscalYear.Name ?? UiStrings.EmptyValueText();
                Dt_Trial.ExtendedProperties[UiStrings.lBu()] = fiscalYear.StartDate.Date;
                Dt_Trial.ExtendedProperties[UiStrings.lBV()] = fiscalYear.EndDate.Date;
                // For a value shared by several names, Enum.ToString may return any of those
                // names, so consumers should not rely on one alias here.
                Dt_Trial.ExtendedProperties[UiStrings.lBv()] = mode.ToString();
                Dt_Trial.ExtendedProperties[UiStrings.lBW()] = ExcludeClosedEntries;
                Dt_Trial.ExtendedProperties[UiStrings.lBw()] = string.Join<int>(UiStrings.ld(), AccountBalanceAnchorSql.LedgerOpeningKinds);
                Dt_Trial.ExtendedProperties[UiStrings.lBX()] = excludeClosed;
                Dt_Trial.ExtendedProperties[UiStrings.lBx()] = IncludesClosingEntries(mode);
                Dt_Trial.ExtendedProperties[UiStrings.lBY()] = categorySubtree;
            }
            finally
            {
                ExcludeClosedEntries = prevExcludeClosedEntries;
                ExcludeClosingJournals = prevExcludeClosingJournals;
            }
        }

        // ==========================================
        // أعمار الذمم
        // ==========================================
        internal static (decimal, decimal, decimal, decimal, decimal) BucketAgingAmounts(IEnumerable<(DateTime, decimal)> moves, DateTime asOf, int bucket1Days, int bucket2Days, int bucket3Days)
        {
            // Moves are ordered by date. Positive amounts are kept as dated debits, negatives are
            // pooled into one credit sum, and zeros are ignored.
            List<(DateTime, decimal)> debits = new List<(DateTime, decimal)>();
            decimal credit = 0m;
            foreach (var move in moves.OrderBy(x => x.Item1))
            {
                if (move.Item2 > 0)
                    debits.Add((move.Item1, move.Item2));
                else if (move.Item2 < 0)
                    credit += -move.Item2;
            }

            // The pooled credit settles debits oldest first. Debits of 50 on day 0 and 30 on day
            // 31 with credit 60 leave 0 and 20.
            for (int idx = 0; idx < debits.Count && credit > 0; idx++)
            {
                decimal applied = Math.Min(debits[idx].Item2, credit);
                debits[idx] = (debits[idx].Item1, debits[idx].Item2 - applied);
                credit -= applied;
            }

            decimal bucket1 = 0m, bucket2 = 0m, bucket3 = 0m, bucket4 = 0m;
            foreach (var debit in debits)
            {
                // Only unsettled amounts are aged, by whole days between the date parts of asOf
                // and the debit. With thresholds 30, 60 and 90, age 30 goes to the first bucket,
                // 31 to the second and 91 or more to the fourth. A debit dated after asOf has a
                // negative age and lands in the first bucket.
                if (debit.Item2 <= 0) continue;
                int days = (asOf.Date - debit.Item1.Date).Days;
                if (days <= bucket1Days) bucket1 += debit.Item2;
                else if (days <= bucket2Days) bucket2 += debit.Item2;
                else if (days <= bucket3Days) bucket3 += debit.Item2;
                else bucket4 += debit.Item2;
            }
            // The fifth item is the credit left after every debit is settled.
            return (bucket1, bucket2, bucket3, bucket4, credit);
        }

        internal static (decimal, decimal, decimal, decimal, decimal, decimal) BucketAgingWithCredit(decimal openingBalance, IEnumerable<(DateTime, decimal)> moves, DateTime asOf, int bucket1Days, int bucket2Days, int bucket3Days)
        {
            // A null moves sequence is treated as empty.
            List<(DateTime, decimal)> allMoves = (moves ?? Enumerable.Empty<(DateTime, decimal)>()).ToList();
            // All negative moves are totalled first. A negative opening balance joins that credit
            // pool, and the opening then counts as zero.
            decimal credits = allMoves.Where(m => m.Item2 < 0).Sum(m => -m.Item2);
            decimal opening = openingBalance;
            if (opening < 0)
            {
                credits += -opening;
                opening = 0m;
            }
            // Credits reduce the opening balance before any dated debit, so the opening is treated
            // as the oldest amount. Opening 100 with moves +50, then +30, then -120 leaves opening
            // 0 and credit 20.
            decimal applied = Math.Min(opening, credits);
            opening -= applied;
            credits -= applied;

            List<(DateTime, decimal)> debits = allMoves.Where(m => m.Item2 > 0).ToList();
            if (credits > 0)
            {
                // Remaining credit is passed back as one negative move at DateTime.MinValue, and
                // BucketAgingAmounts pools it again. In the example, the 20 reduces the older +50
                // to 30, so 30 and 30 are aged and no credit stays unapplied.
                debits.Add((DateTime.MinValue, -credits));
            }
            var buckets = BucketAgingAmounts(debits, asOf, bucket1Days, bucket2Days, bucket3Days);
            // Tuple order: remaining opening, the four buckets, then unapplied credit.
            return (opening, buckets.Item1, buckets.Item2, buckets.Item3, buckets.Item4, buckets.Item5);
        }

        public void Build_Aging(DateTime asOf, int bucket1Days, int bucket2Days, int bucket3Days)
        {
            // Receivables aging builds a new table on each call. asOf binds as bgz, and the
            // account parameters come from AccountFilter through a throwaway command.
            Dt_Aging = new DataTable();
            List<MySqlParameter> dbParams = new List<MySqlParameter> { new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = asOf } };
            MySqlCommand cmdParams = new MySqlCommand();
            string accFilter = AccountFilter(cmdParams.Parameters, UiStrings.lBy(), IncludeChildren);
            foreach (MySqlParameter p in cmdParams.Parameters) dbParams.Add(p);

            // The default category text wraps CategoryCondition for AR_CategoryIds, or 132 when
            // empty, between FieldSeparator marks.
            string categoryFilter = UiStrings.FieldSeparator() + CategoryCondition(UiStrings.EmptyValueText(), AR_CategoryIds, 132) + UiStrings.FieldSeparator();
            if (AR_CategoryIds == null || AR_CategoryIds.Length == 0)
            {
                // Only when no receivable categories are set and DiwanAgingLayout reports rejected
                // cheques as receivables, the category condition is combined with a
                // rejected-cheque prefix condition and a cash-prefix condition, both built on
                // column lBZ.
                if (RalveDor.AppReports.Accounts.DiwanAgingLayout.RejectedChequesAreReceivables())
                {
                    string rejectedCond = UasChartMap.SqlPrefixCondition(UiStrings.lBZ(), RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesRejectedCheques.Prefixes);
                    string cashCond = UasChartMap.SqlPrefixCondition(UiStrings.lBZ(), CashFlowRuleRepository.GetCashAccountPrefixesForSql());
                    categoryFilter = UiStrings.Er() + CategoryCondition(UiStrings.EmptyValueText(), AR_CategoryIds, 132) + UiStrings.CWq() + rejectedCond + UiStrings.CNB() + cashCond + UiStrings.ked();
                }
            }

            // The cost-center and fiscal-year filters are built here for the moves query, so their
            // parameters are already in dbParams when the accounts query runs.
            string ccFilter = CostCenterFilter(UiStrings.CNk(), dbParams, UiStrings.adj());
            string fyFilter = FiscalYearFilter(dbParams, UiStrings.CNk());
            // The accounts query lists accounts matching the account and category conditions. An
            // account with no moves still gets a row, with zero amounts.
            string accountsSql = UiStrings.lBz() + accFilter + UiStrings.axl() + categoryFilter + UiStrings.lbA();
            DataTable accounts = new DataTable();
            xClsDb.GetData(accountsSql, dbParams.ToArray(), accounts);

            // lba binds asOf.Date plus one day as the exclusive end. lbB, carrying
            // ClosingRegHeadType, is added only if it is not already present.
            dbParams.Add(new MySqlParameter(UiStrings.lba(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) });
            if (!dbParams.Any(x => x.ParameterName == UiStrings.lbB()))
            {
                dbParams.Add(new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType });
            }
            // The moves query carries the ledger-opening condition, the account and category
            // conditions, a posted filter that neither honors closing journals nor is date
            // bounded, and then the cost-center and fiscal-year filters.
            string movesSql = UiStrings.lbb() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk()) + UiStrings.lbC() + accFilter + UiStrings.axl() + categoryFilter
                              + UiStrings.lbc() + PostedFilter(UiStrings.CNk(), false, false) + UiStrings.lbD() + ccFilter + fyFilter + UiStrings.axF();
            DataTable moves = new DataTable();
            xClsDb.GetData(movesSql, dbParams.ToArray(), moves);

            // Column names embed the thresholds. With 30, 60 and 90 they are built from 30; 31 and
            // 60 joined by pF; 61 and 90; and 91 followed by dfm. The thresholds must give
            // distinct names, since Columns.Add throws on a duplicate name.
            string bucket1Col = UiStrings.dfl() + bucket1Days.ToString();
            string bucket2Col = UiStrings.dfM() + (bucket1Days + 1).ToString() + UiStrings.pF() + bucket2Days.ToString();
            string bucket3Col = UiStrings.dfM() + (bucket2Days + 1).ToString() + UiStrings.pF() + bucket3Days.ToString();
            string bucket4Col = UiStrings.dfM() + (bucket3Days + 1).ToString() + UiStrings.dfm();

            Dt_Aging.Columns.Add(UiStrings.ey(), typeof(int));
            Dt_Aging.Columns.Add(UiStrings.z(), typeof(string));
            Dt_Aging.Columns.Add(UiStrings.aa(), typeof(string));
            Dt_Aging.Columns.Add(bucket1Col, typeof(decimal));
            Dt_Aging.Columns.Add(bucket2Col, typeof(decimal));
            Dt_Aging.Columns.Add(bucket3Col, typeof(decimal));
            Dt_Aging.Columns.Add(bucket4Col, typeof(decimal));
            Dt_Aging.Columns.Add(UiStrings.dfL(), typeof(decimal));
            Dt_Aging.Columns.Add(UiStrings.bDR(), typeof(decimal));
            Dt_Aging.Columns.Add(UiStrings.dfN(), typeof(decimal));
            Dt_Aging.Columns.Add(UiStrings.dTx(), typeof(decimal));

            // Accounts in the not-aged set, fetched with false for receivables, keep their total
            // but get no bucket amounts.
            HashSet<int> notAgedAccounts = ProjectLedgerAccounts.NotAgedAccountIds(xClsDb, false);
            // Moves are grouped per account id in a lookup, and an id with no moves yields an
            // empty sequence.
            ILookup<int, DataRow> movesByAccount = moves.AsEnumerable().ToLookup(r => Convert.ToInt32(r[UiStrings.ey()]));

            foreach (DataRow account in accounts.Rows)
            {
                int accountId = Convert.ToInt32(account[UiStrings.ey()]);
                string accountCode = Convert.ToString(account[UiStrings.z()]);
                string accountName = Convert.ToString(account[UiStrings.aa()]);
                decimal opening = 0m;
                List<(DateTime, decimal)> movements = new List<(DateTime, decimal)>();
                foreach (DataRow move in movesByAccount[accountId])
                {
                    decimal amount = move[UiStrings.lbd()] == DBNull.Value ? 0 : Convert.ToDecimal(move[UiStrings.lbd()]);
                    // A move whose lbE flag is 1 adds to the opening amount. Any other move
                    // becomes a dated movement, using CNo as its date.
                    if (Convert.ToInt32(move[UiStrings.lbE()]) == 1)
                        opening += amount;
                    else
                        movements.Add((Convert.ToDateTime(move[UiStrings.CNo()]), amount));
                }

                var aged = BucketAgingWithCredit(opening, movements, asOf, bucket1Days, bucket2Days, bucket3Days);
                decimal openingRemaining = aged.Item1;
                decimal bucket1 = aged.Item2;
                decimal bucket2 = aged.Item3;
                decimal bucket3 = aged.Item4;
                decimal bucket4 = aged.Item5;
                decimal unappliedCredit = aged.Item6;
                // total is the remaining opening plus the four buckets minus unapplied credit.
                // Opening 0, buckets 30 and 30 and no credit give 60.
                decimal total = openingRemaining + (bucket1 + bucket2 + bucket3 + bucket4) - unappliedCredit;
                decimal notAgedAmount = 0m;
                // For not-aged accounts the whole total moves to dTx, and the buckets and
                // unapplied credit are zeroed. bDR still shows the remaining opening and dfN the
                // total.
                if (notAgedAccounts.Contains(accountId))
                {
                    notAgedAmount = total;
                    unappliedCredit = 0m;
                    bucket4 = 0m;
                    bucket3 = 0m;
                    bucket2 = 0m;
                    bucket1 = 0m;
                }

                DataRow row = Dt_Aging.NewRow();
                row[UiStrings.ey()] = accountId;
                row[UiStrings.z()] = accountCode;
                row[UiStrings.aa()] = accountName;
                row[bucket1Col] = bucket1;
                row[bucket2Col] = bucket2;
                row[bucket3Col] = bucket3;
                row[bucket4Col] = bucket4;
                row[UiStrings.dfL()] = unappliedCredit;
                row[UiStrings.bDR()] = openingRemaining;
                row[UiStrings.dfN()] = total;
                row[UiStrings.dTx()] = notAgedAmount;
                Dt_Aging.Rows.Add(row);
            }
        }

        public void Build_AgingAP(DateTime asOf, int bucket1Days, int bucket2Days, int bucket3Days)
        {
            // Payables aging mirrors Build_Aging with these differences: AP_CategoryIds or 232,
            // the lbe account parameter name, moves from lbF, the unapplied amount in column aJW,
            // NotAgedAccountIds called with true, and no rejected-cheque widening.
            Dt_APAging = new DataTable();
            List<MySqlParameter> dbParams = new List<MySqlParameter> { new MySqlParameter(UiStrings.bgz(), MySqlDbType.DateTime) { Value = asOf } };
            MySqlCommand cmdParams = new MySqlCommand();
            string accFilter = AccountFilter(cmdParams.Parameters, UiStrings.lbe(), IncludeChildren);
            foreach (MySqlParameter p in cmdParams.Parameters) dbParams.Add(p);

            string categoryFilter = UiStrings.FieldSeparator() + CategoryCondition(UiStrings.EmptyValueText(), AP_CategoryIds, 232) + UiStrings.FieldSeparator();
            string ccFilter = CostCenterFilter(UiStrings.CNk(), dbParams, UiStrings.adj());
            string fyFilter = FiscalYearFilter(dbParams, UiStrings.CNk());
            string accountsSql = UiStrings.lBz() + accFilter + UiStrings.axl() + categoryFilter + UiStrings.lbA();
            DataTable accounts = new DataTable();
            xClsDb.GetData(accountsSql, dbParams.ToArray(), accounts);

            dbParams.Add(new MySqlParameter(UiStrings.lba(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) });
            if (!dbParams.Any(x => x.ParameterName == UiStrings.lbB()))
            {
                dbParams.Add(new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType });
            }
            string movesSql = UiStrings.lbF() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk()) + UiStrings.lbC() + accFilter + UiStrings.axl() + categoryFilter
                              + UiStrings.lbc() + PostedFilter(UiStrings.CNk(), false, false) + UiStrings.lbD() + ccFilter + fyFilter + UiStrings.axF();
            DataTable moves = new DataTable();
            xClsDb.GetData(movesSql, dbParams.ToArray(), moves);

            string bucket1Col = UiStrings.dfl() + bucket1Days.ToString();
            string bucket2Col = UiStrings.dfM() + (bucket1Days + 1).ToString() + UiStrings.pF() + bucket2Days.ToString();
            string bucket3Col = UiStrings.dfM() + (bucket2Days + 1).ToString() + UiStrings.pF() + bucket3Days.ToString();
            string bucket4Col = UiStrings.dfM() + (bucket3Days + 1).ToString() + UiStrings.dfm();

            Dt_APAging.Columns.Add(UiStrings.ey(), typeof(int));
            Dt_APAging.Columns.Add(UiStrings.z(), typeof(string));
            Dt_APAging.Columns.Add(UiStrings.aa(), typeof(string));
            Dt_APAging.Columns.Add(bucket1Col, typeof(decimal));
            Dt_APAging.Columns.Add(bucket2Col, typeof(decimal));
            Dt_APAging.Columns.Add(bucket3Col, typeof(decimal));
            Dt_APAging.Columns.Add(bucket4Col, typeof(decimal));
            Dt_APAging.Columns.Add(UiStrings.aJW(), typeof(decimal));
            Dt_APAging.Columns.Add(UiStrings.bDR(), typeof(decimal));
            Dt_APAging.Columns.Add(UiStrings.dfN(), typeof(decimal));
            Dt_APAging.Columns.Add(UiStrings.dTx(), typeof(decimal));

            HashSet<int> notAgedAccounts = ProjectLedgerAccounts.NotAgedAccountIds(xClsDb, true);
            ILookup<int, DataRow> movesByAccount = moves.AsEnumerable().ToLookup(r => Convert.ToInt32(r[UiStrings.ey()]));

            foreach (DataRow account in accounts.Rows)
            {
                int accountId = Convert.ToInt32(account[UiStrings.ey()]);
                string accountCode = Convert.ToString(account[UiStrings.z()]);
                string accountName = Convert.ToString(account[UiStrings.aa()]);
                decimal opening = 0m;
                List<(DateTime, decimal)> movements = new List<(DateTime, decimal)>();
                foreach (DataRow move in movesByAccount[accountId])
                {
                    decimal amount = move[UiStrings.lbd()] == DBNull.Value ? 0 : Convert.ToDecimal(move[UiStrings.lbd()]);
                    if (Convert.ToInt32(move[UiStrings.lbE()]) == 1)
                        opening += amount;
                    else
                        movements.Add((Convert.ToDateTime(move[UiStrings.CNo()]), amount));
                }

                // BucketAgingWithCredit ages positive amounts and uses negative ones to offset
                // them, so the lbF query's sign convention decides which side ages. The sixth item
                // is held here as unappliedDebit.
                var aged = BucketAgingWithCredit(opening, movements, asOf, bucket1Days, bucket2Days, bucket3Days);
                decimal openingRemaining = aged.Item1;
                decimal bucket1 = aged.Item2;
                decimal bucket2 = aged.Item3;
                decimal bucket3 = aged.Item4;
                decimal bucket4 = aged.Item5;
                decimal unappliedDebit = aged.Item6;
                // Same total as receivables: opening 20, buckets 10, 0, 0, 5 and unapplied 15 give
                // 20.
                decimal total = openingRemaining + (bucket1 + bucket2 + bucket3 + bucket4) - unappliedDebit;
                decimal notAgedAmount = 0m;
                // Not-aged payables accounts are handled like receivables: the total moves to dTx,
                // and the buckets and unapplied amount are zeroed.
                if (notAgedAccounts.Contains(accountId))
                {
                    notAgedAmount = total;
                    unappliedDebit = 0m;
                    bucket4 = 0m;
                    bucket3 = 0m;
                    bucket2 = 0m;
                    bucket1 = 0m;
                }

                DataRow row = Dt_APAging.NewRow();
                row[UiStrings.ey()] = accountId;
                row[UiStrings.z()] = accountCode;
                row[UiStrings.aa()] = accountName;
                row[bucket1Col] = bucket1;
                row[bucket2Col] = bucket2;
                row[bucket3Col] = bucket3;
                row[bucket4Col] = bucket4;
                row[UiStrings.aJW()] = unappliedDebit;
                row[UiStrings.bDR()] = openingRemaining;
                row[UiStrings.dfN()] = total;
                row[UiStrings.dTx()] = notAgedAmount;
                Dt_APAging.Rows.Add(row);
            }
        }

        // ==========================================
        // معاينة إقفال الإيرادات والمصروفات
        // ==========================================
        public DataTable PreviewIncomeClosing(DateTime dateFrom, DateTime dateTo, int retainedEarningsAccId, MySqlTransaction transaction = null)
        {
            // Income-closing preview: one line for each account with a nonzero rounded balance,
            // then a balancing line on the retained-earnings account when the sides differ.
            DataTable preview = new DataTable(UiStrings.lbf());
            preview.Columns.Add(UiStrings.DHM(), typeof(int));
            preview.Columns.Add(UiStrings.ey(), typeof(int));
            preview.Columns.Add(UiStrings.z(), typeof(string));
            preview.Columns.Add(UiStrings.aa(), typeof(string));
            preview.Columns.Add(UiStrings.eZ(), typeof(string));
            preview.Columns.Add(UiStrings.bfE(), typeof(decimal));
            preview.Columns.Add(UiStrings.aAY(), typeof(decimal));
            preview.Columns.Add(UiStrings.mm(), typeof(string));

            // Period bounds are Lye for dateFrom.Date and LyF for dateTo.Date plus one day. No
            // cost-center filter is applied.
            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) }
            };
            // The posted filter honors closing journals but is not date bounded; the fiscal-year
            // filter follows it.
            string postedFilter = PostedFilter(UiStrings.CNk(), true, false);
            string fyFilter = FiscalYearFilter(dbParams, UiStrings.CNk());
            string sql = UiStrings.lbG() + postedFilter + fyFilter + UiStrings.lbg();

            DataTable balances = new DataTable();
            // With a transaction, the query runs on that transaction's connection, so it sees what
            // the transaction has already written. Without one, xClsDb.GetData is used instead.
            if (transaction != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    cmd.Parameters.AddRange(dbParams.ToArray());
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                    {
                        adapter.Fill(balances);
                    }
                }
            }
            else
            {
                xClsDb.GetData(sql, dbParams.ToArray(), balances);
            }

            int lineNo = 0;
            decimal totalDebit = 0m;
            decimal totalCredit = 0m;
            foreach (DataRow row in balances.Rows)
            {
                int accountId = Convert.ToInt32(row[UiStrings.ey()]);
                string accountCode = Convert.ToString(row[UiStrings.z()]);
                string accountName = Convert.ToString(row[UiStrings.aa()]);
                string accountType = Convert.ToString(row[UiStrings.eZ()]);
                // The balance is rounded with DaqiqDecimalPrecision.RoundToMoney and reversed. A
                // negative balance becomes a debit line, a positive one a credit line, and zero
                // produces no line.
                decimal balance = DaqiqDecimalPrecision.RoundToMoney(Convert.ToDecimal(row[UiStrings.cJo()]));
                decimal debit = 0m;
                decimal credit = 0m;
                if (balance < 0)
                    debit = Math.Abs(balance);
                else if (balance > 0)
                    credit = balance;

                if (debit != 0 || credit != 0)
                {
                    DataRow line = preview.NewRow();
                    // Line numbers start at 1 and increase only for lines actually written.
                    line[UiStrings.DHM()] = ++lineNo;
                    line[UiStrings.ey()] = accountId;
                    line[UiStrings.z()] = accountCode;
                    line[UiStrings.aa()] = accountName;
                    line[UiStrings.eZ()] = accountType;
                    line[UiStrings.bfE()] = debit;
                    line[UiStrings.aAY()] = credit;
                    line[UiStrings.mm()] = UiStrings.lbH();
                    preview.Rows.Add(line);
                    totalDebit += debit;
                    totalCredit += credit;
                }
            }

            // Difference of the written lines. Debits 300 and credits 500 give -200, so the
            // retained line takes debit 200 and each side totals 500.
            decimal difference = totalDebit - totalCredit;
            // Any absolute difference larger than 0.0000001 produces the balancing line.
            if (Math.Abs(difference) > 0.0000001m)
            {
                // If the retained account is not found, the line keeps EmptyValueText as code and
                // Dll as name but still uses the given id.
                string retainedCode = UiStrings.EmptyValueText();
                string retainedName = UiStrings.Dll();
                DataTable retained = new DataTable();
                if (transaction != null)
                {
                    // Same transaction-aware lookup as the balances query, with the id bound as
                    // NL.
                    using (MySqlCommand cmd = new MySqlCommand(UiStrings.lbh(), transaction.Connection, transaction))
                    {
                        cmd.Parameters.Add(new MySqlParameter(UiStrings.NL(), retainedEarningsAccId));
                        using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                        {
                            adapter.Fill(retained);
                        }
                    }
                }
                else
                {
                    xClsDb.GetData(UiStrings.lbh(), new MySqlParameter[] { new MySqlParameter(UiStrings.NL(), retainedEarningsAccId) }, retained);
                }

                if (retained.Rows.Count > 0)
                {
                    retainedCode = Convert.ToString(retained.Rows[0][UiStrings.z()]);
                    retainedName = Convert.ToString(retained.Rows[0][UiStrings.aa()]);
                }

                DataRow line = preview.NewRow();
                line[UiStrings.DHM()] = ++lineNo;
                line[UiStrings.ey()] = retainedEarningsAccId;
                line[UiStrings.z()] = retainedCode;
                line[UiStrings.aa()] = retainedName;
                // The line's type is fixed to baT. Its mm note is lbi when the difference is
                // positive and lbI when it is negative.
                line[UiStrings.eZ()] = UiStrings.baT();
                line[UiStrings.bfE()] = difference < 0 ? Math.Abs(difference) : 0.0m;
                line[UiStrings.aAY()] = difference > 0 ? difference : 0.0m;
                line[UiStrings.mm()] = difference > 0 ? UiStrings.lbi() : UiStrings.lbI();
                preview.Rows.Add(line);
            }
            return preview;
        }

        // ==========================================
        // مطابقة الصناديق
        // ==========================================
        public DataTable GetCashboxReconciliation(DateTime dateFrom, DateTime dateTo, int? cashBoxAccId, string granularity)
        {
            // Cashbox reconciliation: movements grouped per cash account by the chosen period,
            // each row carrying the account's opening and its running balance.
            DataTable movements = new DataTable(UiStrings.lbJ());
            var parts = GranularityParts(granularity);
            string groupExpr = parts.Expression;
            string groupLabel = parts.Label;
            string groupOrder = parts.Order;

            // lbB binds ClosingRegHeadType. The cost-center and fiscal-year helpers then append to
            // this same list.
            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = dateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = dateTo.Date.AddDays(1) },
                new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType }
            };
            string ccFilter = CostCenterFilter(UiStrings.CNk(), dbParams, UiStrings.adj());
            string fyFilter = FiscalYearFilter(dbParams, UiStrings.CNk());
            string openingCond = UiStrings.CNB() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk());
            // When no single account is given, the cash accounts are the subtree of category 134.
            string cashCategoryCond = DaqiqAccountCategories.SubtreeCondition(UiStrings.bFP(), new int[] { 134 });
            string sql;
            // With an account id, the query binds it as laB and covers that account only;
            // otherwise it covers the category 134 subtree. Both forms group by the granularity
            // expression and label and order by its order text.
            if (cashBoxAccId.HasValue)
            {
                dbParams.Add(new MySqlParameter(UiStrings.laB(), MySqlDbType.Int32) { Value = cashBoxAccId.Value });
                sql = UiStrings.lbj() + groupExpr + UiStrings.lbK() + groupLabel + UiStrings.lbk() + openingCond + PostedFilter(UiStrings.CNk(), false, false)
                      + ccFilter + fyFilter + UiStrings.lbL() + groupExpr + UiStrings.jw() + groupLabel + UiStrings.lbl() + groupOrder + UiStrings.axF();
            }
            else
            {
                sql = UiStrings.lbj() + groupExpr + UiStrings.lbK() + groupLabel + UiStrings.lbM() + cashCategoryCond + UiStrings.lbm() + openingCond + PostedFilter(UiStrings.CNk(), false, false)
                      + ccFilter + fyFilter + UiStrings.lbL() + groupExpr + UiStrings.jw() + groupLabel + UiStrings.lbN() + groupOrder + UiStrings.axF();
            }
            xClsDb.GetData(sql, dbParams.ToArray(), movements);

            // Balance columns are added when missing, and every column is made writable, because
            // the loop below writes into copies of these rows.
            if (!movements.Columns.Contains(UiStrings.bDR())) movements.Columns.Add(UiStrings.bDR(), typeof(decimal));
            if (!movements.Columns.Contains(UiStrings.DaC())) movements.Columns.Add(UiStrings.DaC(), typeof(decimal));
            if (!movements.Columns.Contains(UiStrings.DFN())) movements.Columns.Add(UiStrings.DFN(), typeof(decimal));
            foreach (DataColumn column in movements.Columns)
            {
                column.ReadOnly = false;
            }

            DataTable cashboxes = new DataTable();
            // The cashbox list is either the single requested account via lbn, or every account in
            // the cash category via lbO with no parameters.
            if (cashBoxAccId.HasValue)
            {
                xClsDb.GetData(UiStrings.lbn(), new MySqlParameter[] { new MySqlParameter(UiStrings.laB(), MySqlDbType.Int32) { Value = cashBoxAccId.Value } }, cashboxes);
            }
            else
            {
                xClsDb.GetData(UiStrings.lbO() + cashCategoryCond + UiStrings.Imz(), null, cashboxes);
            }

            // Movement rows are collected per account, and accountIds keeps the order in which
            // each account first appears.
            Dictionary<int, List<DataRow>> rowsByAccount = new Dictionary<int, List<DataRow>>();
            List<int> accountIds = new List<int>();
            foreach (DataRow row in movements.Rows)
            {
                int accountId = Convert.ToInt32(row[UiStrings.ey()], CultureInfo.InvariantCulture);
                if (!rowsByAccount.TryGetValue(accountId, out List<DataRow> accountRows))
                {
                    accountRows = new List<DataRow>();
                    rowsByAccount[accountId] = accountRows;
                    accountIds.Add(accountId);
                }
                accountRows.Add(row);
            }

            Dictionary<int, Tuple<string, string>> names = new Dictionary<int, Tuple<string, string>>();
            // Names come from the cashbox list. Cashboxes with no movements are appended to
            // accountIds so they can still appear.
            foreach (DataRow row in cashboxes.Rows)
            {
                int accountId = Convert.ToInt32(row[UiStrings.ey()], CultureInfo.InvariantCulture);
                names[accountId] = Tuple.Create(Convert.ToString(row[UiStrings.z()]), Convert.ToString(row[UiStrings.aa()]));
                if (!rowsByAccount.ContainsKey(accountId))
                {
                    accountIds.Add(accountId);
                }
            }

            // The final order is by account code with ordinal comparison: the cashbox code when
            // known, otherwise the first movement row's z, otherwise empty.
            accountIds = accountIds.Distinct()
                .OrderBy(id => names.ContainsKey(id)
                    ? names[id].Item1
                    : rowsByAccount.ContainsKey(id) ? Convert.ToString(rowsByAccount[id][0][UiStrings.z()]) : string.Empty, StringComparer.Ordinal)
                .ToList();

            // Clone copies the schema only. Columns are made writable and nullable so placeholder
            // rows with missing fields can be added.
            DataTable result = movements.Clone();
            foreach (DataColumn column in result.Columns)
            {
                column.ReadOnly = false;
                column.AllowDBNull = true;
            }

            foreach (int accountId in accountIds)
            {
                // The opening is computed per account through GetAccOpeningSigned, using dateFrom
                // and dateTo plus one day.
                decimal opening = GetAccountOpeningBalance(accountId, dateFrom.Date, dateTo.Date.AddDays(1));
                if (rowsByAccount.TryGetValue(accountId, out List<DataRow> accountRows))
                {
                    // Each copied row gets the opening in bDR, and in DaC and DFN the running
                    // balance after adding its DaB net. Opening 500 with nets 100 and -50 gives
                    // 600, then 550.
                    decimal running = opening;
                    foreach (DataRow source in accountRows)
                    {
                        DataRow target = result.NewRow();
                        target.ItemArray = source.ItemArray;
                        target[UiStrings.bDR()] = opening;
                        decimal net = target[UiStrings.DaB()] == DBNull.Value ? 0 : Convert.ToDecimal(target[UiStrings.DaB()]);
                        running += net;
                        target[UiStrings.DaC()] = running;
                        target[UiStrings.DFN()] = running;
                        result.Rows.Add(target);
                    }
                    continue;
                }

                // An account with no movements gets a placeholder row only when a single cashbox
                // was requested or its opening is at least 0.005 in absolute value. An opening of
                // 0.004 is dropped and 0.005 kept.
                if (cashBoxAccId.HasValue || Math.Abs(opening) >= 0.005m)
                {
                    DataRow emptyRow = result.NewRow();
                    // The placeholder row uses the lbo text in DAX, zero amounts, and the opening
                    // in all three balance columns.
                    emptyRow[UiStrings.DAX()] = UiStrings.lbo();
                    emptyRow[UiStrings.ey()] = accountId;
                    if (names.ContainsKey(accountId))
                    {
                        emptyRow[UiStrings.z()] = names[accountId].Item1;
                        emptyRow[UiStrings.aa()] = names[accountId].Item2;
                    }
                    emptyRow[UiStrings.bfE()] = 0m;
                    emptyRow[UiStrings.aAY()] = 0m;
                    emptyRow[UiStrings.DaB()] = 0m;
                    emptyRow[UiStrings.bDR()] = opening;
                    emptyRow[UiStrings.DaC()] = opening;
                    emptyRow[UiStrings.DFN()] = opening;
                    result.Rows.Add(emptyRow);
                }
            }
            return result;
        }

        private decimal GetAccountOpeningBalance(int accountId, DateTime fromDate, DateTime beforeDate)
        {
            // Single-account opening: binds the id as lbP, uses the lbp clause, and delegates to
            // GetAccOpeningSigned.
            List<MySqlParameter> dbParams = new List<MySqlParameter> { new MySqlParameter(UiStrings.lbP(), MySqlDbType.Int32) { Value = accountId } };
            return GetAccOpeningSigned(UiStrings.lbp(), dbParams, fromDate, beforeDate);
        }

        // ==========================================
        // جدول استحقاق الذمم المدينة
        // ==========================================
        public void Build_ReceivablesDueSchedule(DateTime asOf, int? accId = null, bool onlyOverdue = false, int overdueDays = 0, int defaultCreditDays = 30, string ccColName = "CenterID")
        {
            // Receivables due schedule: rows come straight from a query over sale-kind invoices
            // between DateFrom and DateTo. asOf, the optional account and the overdue options are
            // all bound as parameters.
            Dt_ARDue = new DataTable();
            DateTime fromDate = DateFrom.Date;
            DateTime toDateExclusive = DateTo.Date.AddDays(1);
            // The account id binds DBNull when missing or not positive. onlyOverdue binds as 1 or
            // 0, and the day counts bind as given.
            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.lbQ(), MySqlDbType.DateTime) { Value = toDateExclusive },
                new MySqlParameter(UiStrings.CJX(), MySqlDbType.DateTime) { Value = asOf },
                new MySqlParameter(UiStrings.laB(), MySqlDbType.Int32) { Value = accId.HasValue && accId.Value > 0 ? (object)accId.Value : DBNull.Value },
                new MySqlParameter(UiStrings.lbq(), MySqlDbType.Int32) { Value = onlyOverdue ? 1 : 0 },
                new MySqlParameter(UiStrings.lbR(), MySqlDbType.Int32) { Value = overdueDays },
                new MySqlParameter(UiStrings.lbr(), MySqlDbType.Int32) { Value = defaultCreditDays }
            };
            // The cost-center filter uses the caller's column name with no alias.
            string ccFilter = CostCenterFilter(UiStrings.EmptyValueText(), dbParams, ccColName);
            string fyFilter = UiStrings.EmptyValueText();
            // A fiscal-year filter applies here only when EnforceFiscalYearOnInvoices is on. It
            // reads the active-year setting, not CurrentFiscalYearID or EnforceFiscalYear.
            if (EnforceFiscalYearOnInvoices)
            {
                int fy = AppSettings2.Default.ActiveFiscalYearID;
                if (fy > 0)
                {
                    fyFilter = UiStrings.lbS();
                    if (!dbParams.Any(x => x.ParameterName == UiStrings.lbs()))
                    {
                        dbParams.Add(new MySqlParameter(UiStrings.lbs(), MySqlDbType.Int32) { Value = fy });
                    }
                }
            }

            // Invoice kinds are limited with DaqiqInvoiceKinds.In over SaleKinds, with no alias.
            string sql = UiStrings.lbT() + DaqiqInvoiceKinds.In(UiStrings.EmptyValueText(), DaqiqInvoiceKinds.SaleKinds) + UiStrings.lbt() + ccFilter + fyFilter + UiStrings.lbU();
            xClsDb.GetData(sql, dbParams.ToArray(), Dt_ARDue);

            if (!Dt_ARDue.Columns.Contains(UiStrings.cTz()))
            {
                Dt_ARDue.Columns.Add(UiStrings.cTz(), typeof(string));
            }
            // A total row is added only when there are rows. The Compute sums run before the row
            // is added, so they do not include it.
            if (Dt_ARDue.Rows.Count > 0)
            {
                DataRow totalRow = Dt_ARDue.NewRow();
                totalRow[UiStrings.dtW()] = DBNull.Value;
                totalRow[UiStrings.mj()] = DBNull.Value;
                totalRow[UiStrings.Bzd()] = UiStrings.ItemCodeHeader();
                totalRow[UiStrings.dtX()] = Dt_ARDue.Compute(UiStrings.lbu(), UiStrings.EmptyValueText());
                totalRow[UiStrings.dtY()] = Dt_ARDue.Compute(UiStrings.lbV(), UiStrings.EmptyValueText());
                totalRow[UiStrings.ad()] = Dt_ARDue.Compute(UiStrings.DTi(), UiStrings.EmptyValueText());
                totalRow[UiStrings.cTz()] = UiStrings.TotalField();
                Dt_ARDue.Rows.Add(totalRow);
            }
        }

        // ==========================================
        // ملخص الإيرادات والمصروفات
        // ==========================================
        public void Build_RevenueExpenseSummary(string granularity)
        {
            // Revenue and expense totals grouped by granularity, with a net column dWc computed
            // for each row.
            Dt_RevExp = new DataTable();
            var parts = GranularityParts(granularity);
            string groupExpr = parts.Expression;
            string groupLabel = parts.Label;
            string groupOrder = parts.Order;

            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = DateFrom.Date },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = DateTo.Date.AddDays(1) }
            };
            string ccFilter = CostCenterFilter(UiStrings.EmptyValueText(), dbParams, UiStrings.adj());
            string fyFilter = FiscalYearFilter(dbParams, UiStrings.EmptyValueText());
            // The query adds the ledger-opening anchor condition and a posted filter that honors
            // closing journals without date bounding, followed by the cost-center and fiscal-year
            // filters.
            string sql = UiStrings.lbv() + groupExpr + UiStrings.lbW() + groupLabel + UiStrings.lbw()
                         + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.EmptyValueText()) + UiStrings.lbX()
                         + PostedFilter(UiStrings.EmptyValueText(), true, false) + ccFilter + fyFilter
                         + UiStrings.lbx() + groupExpr + UiStrings.jw() + groupLabel + UiStrings.lbY() + groupOrder + UiStrings.axF();
            xClsDb.GetData(sql, dbParams.ToArray(), Dt_RevExp);

            if (!Dt_RevExp.Columns.Contains(UiStrings.dWc()))
            {
                Dt_RevExp.Columns.Add(UiStrings.dWc(), typeof(decimal));
            }
            foreach (DataRow row in Dt_RevExp.Rows)
            {
                decimal revenue = row[UiStrings.dWC()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.dWC()]);
                decimal expense = row[UiStrings.nj()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.nj()]);
                // Net is dWC minus nj, with missing values as zero; 800 and 650 give 150.
                row[UiStrings.dWc()] = revenue - expense;
            }

            // The total row is built after every net is filled, and its Compute calls run before
            // it is added, so the net total equals the sum of the row nets.
            if (Dt_RevExp.Rows.Count > 0)
            {
                if (!Dt_RevExp.Columns.Contains(UiStrings.cTz()))
                {
                    Dt_RevExp.Columns.Add(UiStrings.cTz(), typeof(string));
                }
                DataRow totalRow = Dt_RevExp.NewRow();
                totalRow[UiStrings.DAX()] = UiStrings.ItemCodeHeader();
                totalRow[UiStrings.dWC()] = Dt_RevExp.Compute(UiStrings.lby(), UiStrings.EmptyValueText());
                totalRow[UiStrings.nj()] = Dt_RevExp.Compute(UiStrings.lbZ(), UiStrings.EmptyValueText());
                totalRow[UiStrings.dWc()] = Dt_RevExp.Compute(UiStrings.lbz(), UiStrings.EmptyValueText());
                totalRow[UiStrings.cTz()] = UiStrings.TotalField();
                Dt_RevExp.Rows.Add(totalRow);
            }
        }

        // ==========================================
        // دفتر المخزون
        // ==========================================
        public DataTable GetInventoryLedger(DateTime dateFrom, DateTime dateTo, int? invAccountId = null, bool includeChildren = true, int[] inventoryCatCodes = null)
        {
            // Inventory ledger returned as a new table: an opening row, movement rows with a
            // running balance, a total row and a closing row.
            DataTable ledger = new DataTable(UiStrings.lCA());
            ledger.Columns.Add(UiStrings.Wy(), typeof(DateTime));
            ledger.Columns.Add(UiStrings.aEb(), typeof(int));
            ledger.Columns.Add(UiStrings.WY(), typeof(string));
            ledger.Columns.Add(UiStrings.bFU(), typeof(int));
            ledger.Columns.Add(UiStrings.bFt(), typeof(string));
            ledger.Columns.Add(UiStrings.Wx(), typeof(string));
            ledger.Columns.Add(UiStrings.z(), typeof(string));
            ledger.Columns.Add(UiStrings.aa(), typeof(string));
            ledger.Columns.Add(UiStrings.WX(), typeof(decimal));
            ledger.Columns.Add(UiStrings.Ww(), typeof(decimal));
            ledger.Columns.Add(UiStrings.WW(), typeof(decimal));
            ledger.Columns.Add(UiStrings.cTz(), typeof(string));

            DateTime fromDate = dateFrom.Date;
            DateTime toDateExclusive = dateTo.Date.AddDays(1);
            // The opening stays zero only if the opening queries return nothing.
            decimal opening = 0.0m;

            // With no positive account id, the ledger covers the inventory category subtree:
            // inventoryCatCodes, or 131 when empty.
            if (!invAccountId.HasValue || invAccountId.Value <= 0)
            {
                List<MySqlParameter> baseParams = new List<MySqlParameter>();
                string openingCategory = CategoryCondition(UiStrings.CNk(), inventoryCatCodes, 131);
                // GetAccOpeningSigned receives a copy of the empty base list, so baseParams stays
                // free of its date parameters.
                opening = GetAccOpeningSigned(openingCategory, new List<MySqlParameter>(baseParams), fromDate, toDateExclusive);
                List<MySqlParameter> dbParams = new List<MySqlParameter>(baseParams)
                {
                    new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                    new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = toDateExclusive }
                };
                string category = CategoryCondition(UiStrings.CNk(), inventoryCatCodes, 131);
                string ccFilter = CostCenterFilter(UiStrings.CNk(), dbParams, UiStrings.adj());
                string fyFilter = FiscalYearFilter(dbParams, UiStrings.CNk());
                // Movement query on alias CNk: the category condition, the ledger-opening
                // condition, a posted filter honoring closing journals and date bounding, and the
                // cost-center and fiscal-year filters.
                string sql = UiStrings.lCa() + category + UiStrings.lCB() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk())
                             + PostedFilter(UiStrings.CNk(), true, true) + ccFilter + fyFilter + UiStrings.lCb();
                xClsDb.GetData(sql, dbParams.ToArray(), ledger);
            }
            else
            {
                // AccountIDFilter is set only while the account condition is built, then restored,
                // so later builds on this instance keep the caller's filter.
                int prevAccount = AccountIDFilter;
                AccountIDFilter = invAccountId.Value;
                MySqlCommand cmdParams = new MySqlCommand();
                string accFilter;
                try
                {
                    // AccountFilter reads AccountIDFilter, which is why the id is set just before
                    // this call.
                    accFilter = AccountFilter(cmdParams.Parameters, UiStrings.lCC(), includeChildren);
                }
                finally
                {
                    AccountIDFilter = prevAccount;
                }
                List<MySqlParameter> baseParams = new List<MySqlParameter>();
                foreach (MySqlParameter p in cmdParams.Parameters) baseParams.Add(p);

                // The opening query uses the condition qualified with alias CNk, while the
                // movement query below uses the raw condition against unaliased columns.
                opening = GetAccOpeningSigned(QualifyAccountFilter(accFilter, UiStrings.CNk()), baseParams, fromDate, toDateExclusive);
                List<MySqlParameter> dbParams = new List<MySqlParameter>(baseParams)
                {
                    new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                    new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = toDateExclusive }
                };
                string ccFilter = CostCenterFilter(UiStrings.EmptyValueText(), dbParams, UiStrings.adj());
                string fyFilter = FiscalYearFilter(dbParams, UiStrings.EmptyValueText());
                string sql = UiStrings.lCc() + accFilter + UiStrings.lCD() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.EmptyValueText())
                             + PostedFilter(UiStrings.EmptyValueText(), true, true) + ccFilter + fyFilter + UiStrings.lCd();
                xClsDb.GetData(sql, dbParams.ToArray(), ledger);
            }

            // Notes are cleaned in place before the opening row is inserted.
            foreach (DataRow row in ledger.Rows)
            {
                row[UiStrings.Wx()] = JournalNoteDisplay.CleanCell(row[UiStrings.Wx()]);
            }

            // The opening row goes in at index 0, marked by bFt lar and cTz bDR, with the signed
            // opening split across WX and Ww.
            DataRow openingRow = ledger.NewRow();
            openingRow[UiStrings.Wy()] = DBNull.Value;
            openingRow[UiStrings.bFt()] = UiStrings.lar();
            openingRow[UiStrings.Wx()] = UiStrings.lCE() + fromDate.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
            openingRow[UiStrings.WX()] = opening > 0 ? opening : 0.0m;
            openingRow[UiStrings.Ww()] = opening < 0 ? -opening : 0.0m;
            openingRow[UiStrings.cTz()] = UiStrings.bDR();
            ledger.Rows.InsertAt(openingRow, 0);

            // The running balance starts at the opening. Marked rows get the opening in WW and
            // stay out of the totals; other rows add WX minus Ww. Opening 50 with a debit of 20
            // and then a credit of 5 gives 70, then 65.
            decimal running = opening;
            decimal totalDebit = 0.0m;
            decimal totalCredit = 0.0m;
            foreach (DataRow row in ledger.Rows)
            {
                bool isSystemRow = row[UiStrings.cTz()]?.ToString() == UiStrings.bDR() || row[UiStrings.bFt()]?.ToString() == UiStrings.lar();
                decimal debit = row[UiStrings.WX()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.WX()]);
                decimal credit = row[UiStrings.Ww()] == DBNull.Value ? 0 : Convert.ToDecimal(row[UiStrings.Ww()]);
                if (!isSystemRow)
                {
                    totalDebit += debit;
                    totalCredit += credit;
                    running += debit - credit;
                    row[UiStrings.WW()] = running;
                }
                else
                {
                    row[UiStrings.WW()] = opening;
                }
            }

            // The total row is added after the loop, so it is not counted. The closing row shows
            // the final running balance split across WX and Ww, with dateTo in the lCF label.
            DataRow totalRow = ledger.NewRow();
            totalRow[UiStrings.bFt()] = UiStrings.lCe();
            totalRow[UiStrings.WX()] = totalDebit;
            totalRow[UiStrings.Ww()] = totalCredit;
            totalRow[UiStrings.cTz()] = UiStrings.TotalField();
            ledger.Rows.Add(totalRow);

            DataRow closingRow = ledger.NewRow();
            closingRow[UiStrings.bFt()] = UiStrings.lCF() + dateTo.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
            closingRow[UiStrings.WX()] = running >= 0 ? running : 0.0m;
            closingRow[UiStrings.Ww()] = running < 0 ? -running : 0.0m;
            closingRow[UiStrings.WW()] = running;
            closingRow[UiStrings.cTz()] = UiStrings.cJo();
            ledger.Rows.Add(closingRow);
            return ledger;
        }

        // ==========================================
        // تكلفة الشركة
        // ==========================================
        public DataTable GetCompanyCost(DateTime asOf, bool includeLiabilities = false, bool includeEquity = false)
        {
            // Company cost: balances up to asOf inclusive, using asOf.Date plus one day as the
            // exclusive bound, then one section row per account type and one total row.
            DataTable cost = new DataTable(UiStrings.DTI());
            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.CJx(), MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) }
            };
            if (!dbParams.Any(x => x.ParameterName == UiStrings.lbB()))
            {
                dbParams.Add(new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType });
            }
            // Only cost-center and posted filters apply here, with no fiscal-year filter. The
            // lower bound comes from AccountBalanceAnchorSql.LowerBoundClause on CNM with the CJx
            // parameter.
            string ccFilter = CostCenterFilter(UiStrings.CNk(), dbParams, UiStrings.adj());
            string sql = UiStrings.lCf() + PostedFilter(UiStrings.CNk(), true, false) + ccFilter
                         + AccountBalanceAnchorSql.LowerBoundClause(UiStrings.CNM(), UiStrings.CJx()) + UiStrings.lCG();
            xClsDb.GetData(sql, dbParams.ToArray(), cost);

            // Without liabilities or equity, rows matching the lCg filter are deleted.
            // AcceptChanges then removes them from the table, so the grouping below no longer sees
            // them.
            if (!includeLiabilities && !includeEquity)
            {
                foreach (DataRow row in cost.Select(UiStrings.lCg()))
                {
                    row.Delete();
                }
                cost.AcceptChanges();
            }

            if (!cost.Columns.Contains(UiStrings.cTz()))
            {
                cost.Columns.Add(UiStrings.cTz(), typeof(string));
            }

            if (cost.Rows.Count > 0)
            {
                // Rows are grouped by eZ and ad is summed, with DBNull as zero. The group key and
                // the sum go into TotalPair, whose Amount is used below as the section key and Sum
                // as its total.
                List<TotalPair<string, decimal>> sections = cost.AsEnumerable()
                    .GroupBy(r => r.Field<string>(UiStrings.eZ()))
                    .Select(g => new TotalPair<string, decimal>(g.Key, g.Sum(r => Convert.ToDecimal(r[UiStrings.ad()] == DBNull.Value ? (object)0m : r[UiStrings.ad()]))))
                    .ToList();
                // Section rows are added after grouping, so they are not counted in their own
                // sums. Each carries cTz DTO, which SumSection looks for.
                foreach (TotalPair<string, decimal> section in sections)
                {
                    DataRow sectionRow = cost.NewRow();
                    sectionRow[UiStrings.aXo()] = UiStrings.lCH() + RalveDor.AppReports.Common.MelroliaCompanyCostService.SectionName(section.Amount);
                    sectionRow[UiStrings.aa()] = UiStrings.EmptyValueText();
                    sectionRow[UiStrings.z()] = UiStrings.EmptyValueText();
                    sectionRow[UiStrings.eZ()] = section.Amount;
                    sectionRow[UiStrings.ad()] = section.Sum;
                    sectionRow[UiStrings.cTz()] = UiStrings.DTO();
                    cost.Rows.Add(sectionRow);
                }

                // With either extra side included, the total adds the matching section sums.
                // Assets 1,000 and liabilities 300 give 1,300 when only liabilities are included.
                if (includeLiabilities | includeEquity)
                {
                    decimal assets = SumSection(cost, UiStrings.aXV());
                    decimal liabilities = SumSection(cost, UiStrings.bat());
                    decimal equity = SumSection(cost, UiStrings.baT());
                    DataRow totalRow = cost.NewRow();
                    decimal total;
                    if (includeLiabilities & includeEquity)
                    {
                        totalRow[UiStrings.aXo()] = UiStrings.lCh();
                        total = assets + liabilities + equity;
                    }
                    else if (includeLiabilities)
                    {
                        totalRow[UiStrings.aXo()] = UiStrings.DTl();
                        total = assets + liabilities;
                    }
                    else
                    {
                        totalRow[UiStrings.aXo()] = UiStrings.lCI();
                        total = assets + equity;
                    }
                    totalRow[UiStrings.aa()] = UiStrings.EmptyValueText();
                    totalRow[UiStrings.z()] = UiStrings.EmptyValueText();
                    totalRow[UiStrings.eZ()] = UiStrings.TotalField();
                    totalRow[UiStrings.ad()] = total;
                    totalRow[UiStrings.cTz()] = UiStrings.DTM();
                    cost.Rows.Add(totalRow);
                }
                else
                {
                    // The assets-only total is the aXV section sum.
                    decimal assets = SumSection(cost, UiStrings.aXV());
                    DataRow totalRow = cost.NewRow();
                    totalRow[UiStrings.aXo()] = UiStrings.lCi();
                    totalRow[UiStrings.aa()] = UiStrings.EmptyValueText();
                    totalRow[UiStrings.z()] = UiStrings.EmptyValueText();
                    totalRow[UiStrings.eZ()] = UiStrings.TotalField();
                    totalRow[UiStrings.ad()] = assets;
                    totalRow[UiStrings.cTz()] = UiStrings.DTM();
                    cost.Rows.Add(totalRow);
                }
            }
            return cost;
        }

        private static decimal SumSection(DataTable cost, string accountType)
        {
            // Sums ad over section rows (cTz DTO) whose eZ equals accountType. Detail rows are
            // skipped, so amounts are not counted twice.
            return cost.AsEnumerable()
                .Where(r => Convert.ToString(r[UiStrings.eZ()]) == accountType && Convert.ToString(r[UiStrings.cTz()]) == UiStrings.DTO())
                .Sum(r => Convert.ToDecimal(r[UiStrings.ad()] == DBNull.Value ? (object)0m : r[UiStrings.ad()]));
        }

        // ==========================================
        // كشف مركز التكلفة
        // ==========================================
        public void Build_CostCenterStatement(bool includeDetailAccounts = false)
        {
            // Cost-center statement: the result before DateFrom, one row per period source row, a
            // totals row and a closing row, with a running result throughout.
            Dt_CostCenterStatement = new DataTable(UiStrings.lCJ());
            Dt_CostCenterStatement.Columns.Add(UiStrings.Wy(), typeof(DateTime));
            Dt_CostCenterStatement.Columns.Add(UiStrings.WY(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.z(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.aa(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.Wx(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.WX(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.Ww(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.WW(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.aEb(), typeof(int));
            Dt_CostCenterStatement.Columns.Add(UiStrings.bFU(), typeof(int));
            Dt_CostCenterStatement.Columns.Add(UiStrings.bFt(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cTz(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXu(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXV(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.adj(), typeof(int));
            Dt_CostCenterStatement.Columns.Add(UiStrings.btw(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXv(), typeof(string));
            Dt_CostCenterStatement.Columns.Add(UiStrings.BVp(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.IF(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXW(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXx(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXw(), typeof(decimal));
            Dt_CostCenterStatement.Columns.Add(UiStrings.cXX(), typeof(string));

            DateTime fromDate = DateFrom.Date;
            DateTime toDateExclusive = DateTo.Date.AddDays(1);
            // The WIP parent code is resolved once and bound as brU for both queries; the two WIP
            // conditions differ only in the aliases they name.
            string openingKinds = CenterResultSql.OpeningKindsList;
            string wipParent = CenterResultSql.ResolveWipParentCode(xClsDb);
            string openingWipCondition = CenterResultSql.WipCondition(UiStrings.CUH(), UiStrings.CTD(), UiStrings.brU());
            string periodWipCondition = CenterResultSql.WipCondition(UiStrings.lCj(), UiStrings.lCK(), UiStrings.brU());

            // The opening query binds only the start date Lye and no end bound.
            List<MySqlParameter> openingParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType },
                new MySqlParameter(UiStrings.brU(), MySqlDbType.VarChar) { Value = wipParent }
            };
            string openingCc = CostCenterFilter(UiStrings.CNk(), openingParams, UiStrings.adj());
            string openingFy = FiscalYearFilter(openingParams, UiStrings.CNk());
            // Opening sums the CenterResultSql revenue and cost expressions, with the
            // opening-kinds list between lCN and EU, then the posted, cost-center and fiscal-year
            // filters on alias CNk.
            string openingSql = UiStrings.lCk() + CenterResultSql.RevenueExpr(UiStrings.lCL(), UiStrings.lCl(), UiStrings.lCM()) + UiStrings.lCm()
                                + CenterResultSql.CostExpr(UiStrings.lCL(), UiStrings.lCl(), UiStrings.lCM(), openingWipCondition) + UiStrings.lCN()
                                + openingKinds + UiStrings.EU() + PostedFilter(UiStrings.CNk(), true, false) + openingCc + openingFy + UiStrings.axF();
            DataTable openingTable = new DataTable();
            xClsDb.GetData(openingSql, openingParams.ToArray(), openingTable);

            // A missing row or DBNull reads as zero. The opening result is income minus cost, so
            // 300 and 200 give 100.
            decimal openingIncome = openingTable.Rows.Count > 0 && openingTable.Rows[0][UiStrings.lCn()] != DBNull.Value ? Convert.ToDecimal(openingTable.Rows[0][UiStrings.lCn()]) : 0;
            decimal openingCost = openingTable.Rows.Count > 0 && openingTable.Rows[0][UiStrings.IF()] != DBNull.Value ? Convert.ToDecimal(openingTable.Rows[0][UiStrings.IF()]) : 0;
            decimal openingResult = openingIncome - openingCost;

            List<MySqlParameter> periodParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = toDateExclusive },
                new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType },
                new MySqlParameter(UiStrings.brU(), MySqlDbType.VarChar) { Value = wipParent }
            };
            // The period filters use alias byt.
            string periodCc = CostCenterFilter(UiStrings.byt(), periodParams, UiStrings.adj());
            string periodFy = FiscalYearFilter(periodParams, UiStrings.byt());
            string incomeExpr = CenterResultSql.RevenueExpr(UiStrings.lCO(), UiStrings.lCo(), UiStrings.lCP());
            string costExpr = CenterResultSql.CostExpr(UiStrings.lCO(), UiStrings.lCo(), UiStrings.lCP(), periodWipCondition);
            string financialDebitExpr = CenterResultSql.FinancialDebitExpr(UiStrings.lCO(), UiStrings.lCo(), periodWipCondition);
            string financialCreditExpr = CenterResultSql.FinancialCreditExpr(UiStrings.lCO(), UiStrings.lCP(), periodWipCondition);
            string periodWhere = UiStrings.lCp() + openingKinds + UiStrings.EU() + PostedFilter(UiStrings.byt(), true, false) + periodCc + periodFy;
            // includeDetailAccounts switches between the lCr to lCU query and the lCQ to lCR
            // query. Both return income, cost and the two financial amounts for each row.
            string periodSql = includeDetailAccounts
                ? UiStrings.lCr() + incomeExpr + UiStrings.lCS() + costExpr + UiStrings.lCs() + financialDebitExpr + UiStrings.lCT() + financialCreditExpr + UiStrings.lCt() + periodWhere + UiStrings.lCU()
                : UiStrings.lCQ() + incomeExpr + UiStrings.cwW() + costExpr + UiStrings.cww() + financialDebitExpr + UiStrings.cwX() + financialCreditExpr + UiStrings.lCq() + periodWhere + UiStrings.lCR();
            DataTable periodTable = new DataTable();
            xClsDb.GetData(periodSql, periodParams.ToArray(), periodTable);

            DataRow openingRow = Dt_CostCenterStatement.NewRow();
            openingRow[UiStrings.Wy()] = DBNull.Value;
            openingRow[UiStrings.WY()] = DBNull.Value;
            openingRow[UiStrings.z()] = DBNull.Value;
            openingRow[UiStrings.aa()] = DBNull.Value;
            openingRow[UiStrings.Wx()] = UiStrings.lCu() + fromDate.ToString(UiStrings.gv(), CultureInfo.InvariantCulture) + UiStrings.lCV();
            // The opening row also shows the result in debit and credit form: WX holds cost, Ww
            // income, cXu cost minus income, and WW the negated result. A result of 100 gives WW
            // -100.
            openingRow[UiStrings.cXv()] = UiStrings.cXa();
            openingRow[UiStrings.BVp()] = openingIncome;
            openingRow[UiStrings.IF()] = openingCost;
            openingRow[UiStrings.cXW()] = openingResult;
            openingRow[UiStrings.cXx()] = openingResult;
            openingRow[UiStrings.cXw()] = DBNull.Value;
            openingRow[UiStrings.cXX()] = DBNull.Value;
            openingRow[UiStrings.WX()] = openingCost;
            openingRow[UiStrings.Ww()] = openingIncome;
            openingRow[UiStrings.cXu()] = openingCost - openingIncome;
            openingRow[UiStrings.WW()] = -openingResult;
            openingRow[UiStrings.cXV()] = CenterResultSql.ResultWord(openingResult);
            openingRow[UiStrings.aEb()] = DBNull.Value;
            openingRow[UiStrings.bFU()] = DBNull.Value;
            openingRow[UiStrings.bFt()] = UiStrings.lCv();
            openingRow[UiStrings.cTz()] = UiStrings.bDR();
            openingRow[UiStrings.adj()] = CurrentCostCenterID;
            openingRow[UiStrings.btw()] = UiStrings.EmptyValueText();
            Dt_CostCenterStatement.Rows.Add(openingRow);

            decimal runningResult = openingResult;
            decimal periodIncome = 0m;
            decimal periodCost = 0m;
            decimal financialKind5 = 0m;
            decimal financialKind4 = 0m;
            decimal financialOther = 0m;

            foreach (DataRow source in periodTable.Rows)
            {
                decimal income = source[UiStrings.BVp()] == DBNull.Value ? 0 : Convert.ToDecimal(source[UiStrings.BVp()]);
                decimal costAmount = source[UiStrings.IF()] == DBNull.Value ? 0 : Convert.ToDecimal(source[UiStrings.IF()]);
                decimal financialDebit = source[UiStrings.cXC()] == DBNull.Value ? 0 : Convert.ToDecimal(source[UiStrings.cXC()]);
                decimal financialCredit = source[UiStrings.cXc()] == DBNull.Value ? 0 : Convert.ToDecimal(source[UiStrings.cXc()]);
                int documentKind = source[UiStrings.bes()] == DBNull.Value ? 0 : Convert.ToInt32(source[UiStrings.bes()]);
                // Rows with income or cost change the result. Rows with neither but a financial
                // amount are listed without changing it, and rows with all four values zero are
                // skipped. The financial amount is the larger of the two financial columns.
                bool hasResult = income != 0 || costAmount != 0;
                decimal financialAmount = Math.Max(financialDebit, financialCredit);
                if (!hasResult && financialAmount == 0) continue;

                DataRow row = Dt_CostCenterStatement.NewRow();
                row[UiStrings.Wy()] = source[UiStrings.Wy()] == DBNull.Value ? DBNull.Value : (object)Convert.ToDateTime(source[UiStrings.Wy()]);
                row[UiStrings.WY()] = source[UiStrings.WY()] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(source[UiStrings.WY()]);
                row[UiStrings.z()] = source[UiStrings.z()] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(source[UiStrings.z()]);
                row[UiStrings.aa()] = source[UiStrings.aa()] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(source[UiStrings.aa()]);
                string notes = source[UiStrings.Wx()] == DBNull.Value ? UiStrings.EmptyValueText() : JournalNoteDisplay.Clean(Convert.ToString(source[UiStrings.Wx()]));
                string typeName = source[UiStrings.bFt()] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(source[UiStrings.bFt()]);
                string kindName = CenterResultSql.DocumentKindName(documentKind);
                // The cleaned note is shown, or the document kind name when the note is blank.
                row[UiStrings.Wx()] = string.IsNullOrWhiteSpace(notes) ? kindName : notes;
                row[UiStrings.cXv()] = kindName;

                if (hasResult)
                {
                    // Example: running 100, income 50 and cost 80 give net -30, running 70, cXu 30
                    // and WW -70.
                    decimal net = income - costAmount;
                    runningResult += net;
                    periodIncome += income;
                    periodCost += costAmount;
                    row[UiStrings.BVp()] = income != 0 ? (object)income : DBNull.Value;
                    row[UiStrings.IF()] = costAmount != 0 ? (object)costAmount : DBNull.Value;
                    row[UiStrings.cXW()] = net;
                    row[UiStrings.cXx()] = runningResult;
                    row[UiStrings.cXw()] = DBNull.Value;
                    row[UiStrings.cXX()] = DBNull.Value;
                    row[UiStrings.WX()] = costAmount;
                    row[UiStrings.Ww()] = income;
                    row[UiStrings.cXu()] = costAmount - income;
                    row[UiStrings.WW()] = -runningResult;
                    row[UiStrings.cXV()] = CenterResultSql.ResultWord(runningResult);
                    row[UiStrings.cTz()] = UiStrings.cGS();
                }
                else
                {
                    // Detail mode labels a row by its larger financial side, with ties going to
                    // lCw. Summary mode labels by document kind and adds the amount to the kind 5,
                    // kind 4 or other total.
                    string financialLabel = includeDetailAccounts
                        ? (financialDebit >= financialCredit ? UiStrings.lCw() : UiStrings.lCW())
                        : CenterResultSql.FinancialLabel(documentKind);
                    if (!includeDetailAccounts)
                    {
                        if (documentKind == 5)
                            financialKind5 += financialAmount;
                        else if (documentKind == 4)
                            financialKind4 += financialAmount;
                        else
                            financialOther += financialAmount;
                    }
                    row[UiStrings.BVp()] = DBNull.Value;
                    row[UiStrings.IF()] = DBNull.Value;
                    row[UiStrings.cXW()] = DBNull.Value;
                    // Financial rows repeat the current running result and set the debit and
                    // credit columns to zero.
                    row[UiStrings.cXx()] = runningResult;
                    row[UiStrings.cXw()] = financialAmount;
                    row[UiStrings.cXX()] = financialLabel;
                    row[UiStrings.WX()] = 0m;
                    row[UiStrings.Ww()] = 0m;
                    row[UiStrings.cXu()] = 0m;
                    row[UiStrings.WW()] = -runningResult;
                    row[UiStrings.cXV()] = financialLabel;
                    row[UiStrings.cTz()] = UiStrings.cXD();
                }

                row[UiStrings.aEb()] = source[UiStrings.aEb()] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(source[UiStrings.aEb()]);
                // When missing, bFU and adj default to 0 and aEb to DBNull.
                row[UiStrings.bFU()] = source[UiStrings.bFU()] == DBNull.Value ? 0 : Convert.ToInt32(source[UiStrings.bFU()]);
                row[UiStrings.bFt()] = string.IsNullOrWhiteSpace(typeName) ? kindName : typeName;
                row[UiStrings.adj()] = source[UiStrings.adj()] == DBNull.Value ? 0 : Convert.ToInt32(source[UiStrings.adj()]);
                row[UiStrings.btw()] = source[UiStrings.btw()] == DBNull.Value ? UiStrings.EmptyValueText() : Convert.ToString(source[UiStrings.btw()]);
                Dt_CostCenterStatement.Rows.Add(row);
            }

            // The period result leaves out both the financial rows and the opening.
            decimal periodResult = periodIncome - periodCost;
            // Each nonzero kind total is formatted with aYG and the invariant culture, and the
            // notes are joined by ArabicWordsSeparator into the totals row's note.
            List<string> financialNotes = new List<string>();
            if (financialKind5 != 0)
                financialNotes.Add(UiStrings.cXd() + financialKind5.ToString(UiStrings.aYG(), CultureInfo.InvariantCulture));
            if (financialKind4 != 0)
                financialNotes.Add(UiStrings.cXE() + financialKind4.ToString(UiStrings.aYG(), CultureInfo.InvariantCulture));
            if (financialOther != 0)
                financialNotes.Add(UiStrings.cXe() + financialOther.ToString(UiStrings.aYG(), CultureInfo.InvariantCulture));

            DataRow totalRow = Dt_CostCenterStatement.NewRow();
            totalRow[UiStrings.Wy()] = DBNull.Value;
            totalRow[UiStrings.WY()] = DBNull.Value;
            totalRow[UiStrings.z()] = DBNull.Value;
            totalRow[UiStrings.aa()] = DBNull.Value;
            totalRow[UiStrings.bFt()] = UiStrings.cXG();
            totalRow[UiStrings.Wx()] = UiStrings.lCX() + (financialNotes.Count > 0 ? UiStrings.cXf() + string.Join(UiStrings.ArabicWordsSeparator(), financialNotes) : UiStrings.EmptyValueText());
            totalRow[UiStrings.cXv()] = UiStrings.ItemCodeHeader();
            totalRow[UiStrings.BVp()] = periodIncome;
            totalRow[UiStrings.IF()] = periodCost;
            totalRow[UiStrings.cXW()] = periodResult;
            totalRow[UiStrings.cXx()] = DBNull.Value;
            totalRow[UiStrings.cXw()] = DBNull.Value;
            totalRow[UiStrings.cXX()] = DBNull.Value;
            totalRow[UiStrings.WX()] = periodCost;
            totalRow[UiStrings.Ww()] = periodIncome;
            totalRow[UiStrings.cXu()] = periodCost - periodIncome;
            totalRow[UiStrings.cXV()] = CenterResultSql.ResultWord(periodResult);
            totalRow[UiStrings.WW()] = DBNull.Value;
            totalRow[UiStrings.cTz()] = UiStrings.TotalField();
            totalRow[UiStrings.adj()] = CurrentCostCenterID;
            totalRow[UiStrings.btw()] = UiStrings.EmptyValueText();
            Dt_CostCenterStatement.Rows.Add(totalRow);

            // Closing row: cumulative income and cost, runningResult, and the word lCZ when
            // positive, lCy when negative and lCY when zero.
            DataRow closingRow = Dt_CostCenterStatement.NewRow();
            closingRow[UiStrings.Wy()] = DBNull.Value;
            closingRow[UiStrings.WY()] = DBNull.Value;
            closingRow[UiStrings.z()] = DBNull.Value;
            closingRow[UiStrings.aa()] = DBNull.Value;
            closingRow[UiStrings.bFt()] = UiStrings.lCx() + DateTo.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
            string resultWord = runningResult > 0 ? UiStrings.lCZ() : runningResult < 0 ? UiStrings.lCy() : UiStrings.lCY();
            closingRow[UiStrings.Wx()] = resultWord + UiStrings.lCz() + DateTo.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
            closingRow[UiStrings.cXv()] = UiStrings.cXi();
            closingRow[UiStrings.BVp()] = openingIncome + periodIncome;
            closingRow[UiStrings.IF()] = openingCost + periodCost;
            closingRow[UiStrings.cXW()] = runningResult;
            closingRow[UiStrings.cXx()] = runningResult;
            closingRow[UiStrings.cXw()] = DBNull.Value;
            closingRow[UiStrings.cXX()] = DBNull.Value;
            closingRow[UiStrings.WX()] = openingCost + periodCost;
            closingRow[UiStrings.Ww()] = openingIncome + periodIncome;
            closingRow[UiStrings.cXu()] = -runningResult;
            closingRow[UiStrings.cXV()] = CenterResultSql.ResultWord(runningResult);
            closingRow[UiStrings.WW()] = -runningResult;
            closingRow[UiStrings.cTz()] = UiStrings.cJo();
            closingRow[UiStrings.adj()] = CurrentCostCenterID;
            closingRow[UiStrings.btw()] = UiStrings.EmptyValueText();
            Dt_CostCenterStatement.Rows.Add(closingRow);

            // Summary values for the caller go into ExtendedProperties. periodCost and
            // periodIncome are each stored under two keys.
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.BzC()] = fromDate;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.Bzc()] = DateTo.Date;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.avg()] = openingResult;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.bhp()] = periodCost;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.DAx()] = periodIncome;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.DFN()] = runningResult;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lcA()] = includeDetailAccounts;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lca()] = periodResult;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lcB()] = periodCost;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lcb()] = periodIncome;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lcC()] = financialKind5;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lcc()] = financialKind4;
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.lcD()] = CurrentCostCenterID > 0;
            // dhs records whether a cost center was selected, using lcE or lcd.
            Dt_CostCenterStatement.ExtendedProperties[UiStrings.dhs()] = CurrentCostCenterID > 0 ? UiStrings.lcE() : UiStrings.lcd();
        }

        private int ToInt(object value)
        {
            // Null and DBNull become 0. Other values go through Convert.ToInt32, which throws on
            // text that is not numeric.
            if (value != null && value != DBNull.Value) return Convert.ToInt32(value);
            return 0;
        }

        private decimal ToDecimal(object value)
        {
            if (value != null && value != DBNull.Value) return Convert.ToDecimal(value);
            return 0m;
        }

        private string ToText(object value)
        {
            // Null and DBNull map to UiStrings.EmptyValueText, and a null conversion result does
            // too.
            if (value != null && value != DBNull.Value)
            {
                return Convert.ToString(value) ?? UiStrings.EmptyValueText();
            }
            return UiStrings.EmptyValueText();
        }

        private DateTime ToDate(object value, DateTime fallback)
        {
            // Null and DBNull give the fallback, which the general ledger passes as the range
            // start.
            if (value != null && value != DBNull.Value) return Convert.ToDateTime(value);
            return fallback;
        }

        private bool IsDebitNature(string accountType, int dmType)
        {
            // Instance wrapper over IsDebitNatureType, used by the general ledger.
            return IsDebitNatureType(accountType, dmType);
        }

        private string BalanceNatureWord(bool debitNature, decimal signedBalance)
        {
            // Zero gives CXJ. Otherwise the word depends on nature and sign: debit nature with 10
            // gives bfd, credit nature with -10 gives bfd, and credit nature with 10 gives bfe.
            if (signedBalance == 0) return UiStrings.CXJ();
            if (debitNature)
            {
                return signedBalance >= 0 ? UiStrings.bfd() : UiStrings.bfe();
            }
            return signedBalance >= 0 ? UiStrings.bfe() : UiStrings.bfd();
        }

        private decimal RoundMoney(decimal value)
        {
            // Rounds to cents away from zero and drops the sign, so -12.345 gives 12.35.
            // BalanceNatureWord reports the side separately.
            return Math.Abs(Math.Round(value, 2, MidpointRounding.AwayFromZero));
        }

        private DataTable CreateLedgerSummaryTable()
        {
            // General-ledger summary schema: one row per account with opening, period debit and
            // credit, closing, and the nature word.
            return new DataTable(UiStrings.DFl())
            {
                Columns =
                {
                    { UiStrings.ey(), typeof(int) },
                    { UiStrings.z(), typeof(string) },
                    { UiStrings.aa(), typeof(string) },
                    { UiStrings.CPv(), typeof(int) },
                    { UiStrings.DAt(), typeof(string) },
                    { UiStrings.avg(), typeof(decimal) },
                    { UiStrings.bhp(), typeof(decimal) },
                    { UiStrings.DAx(), typeof(decimal) },
                    { UiStrings.DFN(), typeof(decimal) },
                    { UiStrings.DFL(), typeof(string) }
                }
            };
        }

        private DataTable CreateLedgerDetailTable()
        {
            // General-ledger detail schema: one row per movement, with its running balance and
            // nature word.
            return new DataTable(UiStrings.DFM())
            {
                Columns =
                {
                    { UiStrings.ey(), typeof(int) },
                    { UiStrings.z(), typeof(string) },
                    { UiStrings.aa(), typeof(string) },
                    { UiStrings.CPv(), typeof(int) },
                    { UiStrings.DAt(), typeof(string) },
                    { UiStrings.Wy(), typeof(DateTime) },
                    { UiStrings.aEb(), typeof(int) },
                    { UiStrings.WY(), typeof(string) },
                    { UiStrings.bFU(), typeof(int) },
                    { UiStrings.bFt(), typeof(string) },
                    { UiStrings.Wx(), typeof(string) },
                    { UiStrings.WX(), typeof(decimal) },
                    { UiStrings.Ww(), typeof(decimal) },
                    { UiStrings.WW(), typeof(decimal) },
                    { UiStrings.DFj(), typeof(string) }
                }
            };
        }

        private DataTable CreateLedgerUnifiedTable()
        {
            // Unified general-ledger schema: the opening, movements and total of each account,
            // ordered within the account by bxt.
            return new DataTable(UiStrings.DFa())
            {
                Columns =
                {
                    { UiStrings.cTz(), typeof(string) },
                    { UiStrings.bxt(), typeof(int) },
                    { UiStrings.ey(), typeof(int) },
                    { UiStrings.z(), typeof(string) },
                    { UiStrings.aa(), typeof(string) },
                    { UiStrings.CPv(), typeof(int) },
                    { UiStrings.DAt(), typeof(string) },
                    { UiStrings.Wy(), typeof(DateTime) },
                    { UiStrings.aEb(), typeof(int) },
                    { UiStrings.WY(), typeof(string) },
                    { UiStrings.bFU(), typeof(int) },
                    { UiStrings.bFt(), typeof(string) },
                    { UiStrings.Wx(), typeof(string) },
                    { UiStrings.avg(), typeof(decimal) },
                    { UiStrings.WX(), typeof(decimal) },
                    { UiStrings.Ww(), typeof(decimal) },
                    { UiStrings.WW(), typeof(decimal) },
                    { UiStrings.DFj(), typeof(string) }
                }
            };
        }

        private FiscalYearInfo ResolveFiscalRange(int fiscalYearID, bool required, DateTime fromDate, DateTime toDate)
        {
            // Returns null when EnforceFiscalYear is off, and the general ledger then runs without
            // a fiscal year.
            if (!EnforceFiscalYear) return null;
            DataTable resolved = new DataTable();
            // The year is looked up by id when the id is positive. If that finds nothing, a
            // required positive id throws; otherwise the lBe lookup for toDate is used, and no
            // match returns null.
            if (fiscalYearID > 0) xClsDb.GetData(UiStrings.lBE(), new[] { new MySqlParameter(UiStrings.azc(), MySqlDbType.Int32) { Value = fiscalYearID } }, resolved);
            if (resolved.Rows.Count == 0)
            {
                if (required && fiscalYearID > 0) throw new Exception(UiStrings.lce());
                resolved = new DataTable();
                xClsDb.GetData(UiStrings.lBe(), new[] { new MySqlParameter(UiStrings.HxQ(), MySqlDbType.Date) { Value = toDate.Date } }, resolved);
                if (resolved.Rows.Count == 0) return null;
            }
            DataRow row = resolved.Rows[0];
            FiscalYearInfo range = new FiscalYearInfo
            {
                FiscalYearID = Convert.ToInt32(row[UiStrings.gC()]),
                Name = Convert.ToString(row[UiStrings.gN()]) ?? UiStrings.EmptyValueText(),
                StartDate = Convert.ToDateTime(row[UiStrings.gX()]).Date,
                EndDate = Convert.ToDateTime(row[UiStrings.gY()]).Date
            };
            // The range must fit inside the year, bounds included. A required year throws with its
            // name and bounds; an optional one returns null.
            if (fromDate.Date >= range.StartDate && toDate.Date <= range.EndDate) return range;
            if (required) throw new Exception(UiStrings.lcF() + range.Name + UiStrings.lBI() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(range.StartDate) + UiStrings.aYe() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(range.EndDate) + UiStrings.El());
            return null;
        }

        public DataTable GetCostCenterOwnResults()
        {
            // Per-center results over DateFrom to DateTo inclusive, with no cost-center filter
            // applied.
            DateTime asOfDate = DateFrom.Date;
            DateTime asOfEnd = DateTo.Date.AddDays(1);
            string openingKinds = CenterResultSql.OpeningKindsList;
            string wipCondition = CenterResultSql.WipCondition(UiStrings.lCj(), UiStrings.lCK(), UiStrings.brU());

            List<MySqlParameter> centerParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = asOfDate },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = asOfEnd },
                new MySqlParameter(UiStrings.lbB(), MySqlDbType.Int32) { Value = ClosingRegHeadType },
                new MySqlParameter(UiStrings.brU(), MySqlDbType.VarChar) { Value = CenterResultSql.ResolveWipParentCode(xClsDb) }
            };

            // Only the fiscal-year filter on alias byt and the posted filter (honoring closing
            // journals, not date bounded) are applied.
            string ledgerFyFilter = FiscalYearFilter(centerParams, UiStrings.byt());
            string sql = UiStrings.lcf() + CenterResultSql.RevenueExpr(UiStrings.lCO(), UiStrings.lCo(), UiStrings.lCP()) + UiStrings.lcG()
                         + CenterResultSql.CostExpr(UiStrings.lCO(), UiStrings.lCo(), UiStrings.lCP(), wipCondition) + UiStrings.lcg()
                         + openingKinds + UiStrings.EU() + PostedFilter(UiStrings.byt(), true, false) + ledgerFyFilter + UiStrings.lcH();

            DataTable dtActual = new DataTable(UiStrings.lch());
            xClsDb.GetData(sql, centerParams.ToArray(), dtActual);
            return dtActual;
        }

        // ==========================================
        // دفتر الأستاذ العام
        // ==========================================
        public DataSet GetGeneralLedgerReportData(DateTime d1, DateTime d2, int? accId, bool includeChildren, int? accountCatId, bool hideZeroAccounts = false, bool includeClosingEntries = false, int closingRegHeadType = 7, int? fiscalYearId = null, int? costCenterId = null, bool excludeClosedEntries = false)
        {
            // General ledger: validates the range, resolves the cost center and fiscal year, then
            // builds summary, detail and unified tables for each account.
            if (d2.Date < d1.Date) throw new Exception(UiStrings.las());

            DateTime fromDate = d1.Date;
            DateTime toDateExclusive = d2.Date.AddDays(1);
            // An explicit costCenterId wins over CurrentCostCenterID. An explicit zero also wins
            // and turns the cost-center filter off.
            int ccId = costCenterId ?? CurrentCostCenterID;
            // A positive fiscalYearId makes the year required, so a missing year or a range
            // outside it throws. Otherwise CurrentFiscalYearID is tried, and a failure only gives
            // null.
            bool fiscalYearRequired = fiscalYearId.HasValue && fiscalYearId.Value > 0;
            FiscalYearInfo fiscalYear = ResolveFiscalRange(fiscalYearRequired ? fiscalYearId.Value : CurrentFiscalYearID, fiscalYearRequired, fromDate, d2.Date);

            DataSet result = new DataSet(UiStrings.lcI());
            DataTable summaryTable = CreateLedgerSummaryTable();
            DataTable detailTable = CreateLedgerDetailTable();
            DataTable unifiedTable = CreateLedgerUnifiedTable();

            // Flags travel as 1 or 0 parameters. Cost center and fiscal year bind DBNull when
            // absent.
            List<MySqlParameter> dbParams = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(UiStrings.LyF(), MySqlDbType.DateTime) { Value = toDateExclusive },
                new MySqlParameter(UiStrings.dIB(), MySqlDbType.Int32) { Value = includeClosingEntries ? 1 : 0 },
                new MySqlParameter(UiStrings.bgD(), MySqlDbType.Int32) { Value = closingRegHeadType },
                new MySqlParameter(UiStrings.lBj(), MySqlDbType.Int32) { Value = excludeClosedEntries ? 1 : 0 },
                new MySqlParameter(UiStrings.lci(), MySqlDbType.Int32) { Value = ccId > 0 ? (object)ccId : DBNull.Value },
                new MySqlParameter(UiStrings.lcJ(), MySqlDbType.Int32) { Value = fiscalYear != null ? (object)fiscalYear.FiscalYearID : DBNull.Value }
            };

            // AccountIDFilter and IncludeChildren are set for AccountFilter and restored in
            // finally, even when a query throws.
            int prevAccount = AccountIDFilter;
            bool prevIncludeChildren = IncludeChildren;
            try
            {
                AccountIDFilter = accId.GetValueOrDefault();
                IncludeChildren = includeChildren;
                MySqlCommand cmdParams = new MySqlCommand();
                string accFilter = AccountFilter(cmdParams.Parameters, UiStrings.lcj(), includeChildren);
                foreach (MySqlParameter p in cmdParams.Parameters) dbParams.Add(p);

                // The same account condition is qualified twice: with CNk for the moves query, and
                // with bFP for the accounts and previous-balance queries.
                string ledgerAccFilter = QualifyAccountFilter(accFilter, UiStrings.CNk());
                string accountAccFilter = QualifyAccountFilter(accFilter, UiStrings.bFP());
                string ledgerCatFilter = UiStrings.EmptyValueText();
                string accountCatFilter = UiStrings.EmptyValueText();
                // The category subtree applies only for a positive id. The same text, built on
                // bFP, is used for both the ledger and account forms.
                if (accountCatId.HasValue && accountCatId.Value > 0)
                {
                    accountCatFilter = ledgerCatFilter = UiStrings.axl() + DaqiqAccountCategories.SubtreeConditionFromIds(UiStrings.bFP(), new int[] { accountCatId.Value }) + UiStrings.FieldSeparator();
                }

                string accountsSql = UiStrings.lcK() + accountAccFilter + UiStrings.dCs() + accountCatFilter + UiStrings.CNi();
                DataTable accounts = new DataTable();
                xClsDb.GetData(accountsSql, dbParams.ToArray(), accounts);

                // Shared SQL pieces: the opening condition, the closing-entry condition on bgD,
                // the closed-entry-allowed condition on lBj, lcL and bgD, and the nullable
                // cost-center condition on lci.
                string openingCond = UiStrings.lf() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.CNk()) + UiStrings.lBl();
                string closingCond = UiStrings.lck() + AccountBalanceAnchorSql.ClosingEntryCondition(UiStrings.CNk(), UiStrings.bgD()) + UiStrings.EU();
                string closedAllowedCond = AccountBalanceAnchorSql.ClosedEntryAllowedCondition(UiStrings.CNk(), UiStrings.lBj(), UiStrings.lcL(), UiStrings.bgD());
                string ccCond = UiStrings.lf() + CostCenterHierarchyService.NullableCondition(UiStrings.dEu(), ccId <= 0 ? (int?)null : ccId, UiStrings.lci()) + UiStrings.EU();
                // With a fiscal year, the moves query also gets the opening condition after lcl;
                // without one, that part is empty.
                string fyOpeningCond = fiscalYear != null ? UiStrings.lcl() + openingCond : string.Empty;

                string movesSql = UiStrings.lcM() + ledgerAccFilter + UiStrings.lcm() + fyOpeningCond + UiStrings.CIz() + closingCond + UiStrings.CIz()
                                  + closedAllowedCond + UiStrings.CIz() + ccCond + UiStrings.dCs() + ledgerCatFilter
                                  + PostedEntriesSqlFilter.Clause(UiStrings.CNk()) + UiStrings.lcN();
                DataTable moves = new DataTable();
                xClsDb.GetData(movesSql, dbParams.ToArray(), moves);

                string prevOpeningCond;
                string prevLowerBound;
                // Previous-balance bounds depend on the year. With one, the opening condition is
                // placed inside lcn, lcO and lco and the lower bound is lcP. Without one, lcp is
                // used and the lower bound comes from LowerBoundClause on CNM and Lye.
                if (fiscalYear != null)
                {
                    prevOpeningCond = UiStrings.lcn() + openingCond + UiStrings.lcO() + openingCond + UiStrings.lco();
                    prevLowerBound = UiStrings.lcP();
                }
                else
                {
                    prevOpeningCond = UiStrings.lcp();
                    prevLowerBound = AccountBalanceAnchorSql.LowerBoundClause(UiStrings.CNM(), UiStrings.Lye());
                }
                string prevSql = UiStrings.lcQ() + prevOpeningCond + UiStrings.lcq() + closingCond + UiStrings.lcq() + closedAllowedCond + UiStrings.lcq() + ccCond
                                 + UiStrings.lcR() + prevOpeningCond + UiStrings.lcq() + closingCond + UiStrings.lcq() + closedAllowedCond + UiStrings.lcq() + ccCond
                                 + UiStrings.lcr() + PostedEntriesSqlFilter.Clause(UiStrings.CNk()) + prevLowerBound + UiStrings.dIc() + accountAccFilter
                                 + UiStrings.dCs() + accountCatFilter + UiStrings.lcS();
                DataTable prevTable = new DataTable();
                xClsDb.GetData(prevSql, dbParams.ToArray(), prevTable);

                // One row per account is expected, since ToDictionary throws ArgumentException on
                // a repeated id. The BAH and BAh columns are wrapped in PreviousBalance, whose
                // PrevDebit and PrevCredit are read below.
                Dictionary<int, PreviousBalance<decimal, decimal>> prevBalances = prevTable.AsEnumerable().ToDictionary(
                    r => ToInt(r[UiStrings.ey()]),
                    r => new PreviousBalance<decimal, decimal>(ToDecimal(r[global::Messages.MessageTexts.BAH()]), ToDecimal(r[global::Messages.MessageTexts.BAh()])));

                Dictionary<int, AccountInfo> accountInfoMap = new Dictionary<int, AccountInfo>();
                foreach (DataRow account in accounts.Rows)
                {
                    int accountId = ToInt(account[UiStrings.ey()]);
                    string accountType = ToText(account[UiStrings.eZ()]);
                    int dmType = ToInt(account[UiStrings.CPs()]);
                    bool debitNature = IsDebitNature(accountType, dmType);
                    decimal prevDebit = prevBalances.ContainsKey(accountId) ? prevBalances[accountId].PrevDebit : 0m;
                    decimal prevCredit = prevBalances.ContainsKey(accountId) ? prevBalances[accountId].PrevCredit : 0m;
                    // The opening is signed by nature: debit nature takes debit minus credit, and
                    // credit nature the reverse. Previous debit 200 and credit 700 give -500 for
                    // debit nature and 500 for credit nature, rounded to cents.
                    decimal openingSigned = debitNature ? prevDebit - prevCredit : prevCredit - prevDebit;
                    accountInfoMap[accountId] = new AccountInfo
                    {
                        AccountID = accountId,
                        AccountCode = ToText(account[UiStrings.z()]),
                        AccountName = ToText(account[UiStrings.aa()]),
                        AccountCatID = ToInt(account[UiStrings.CPv()]),
                        AccountCatName = ToText(account[UiStrings.DAt()]),
                        AccountType = accountType,
                        DMType = dmType,
                        DebitNature = debitNature,
                        OpeningSigned = Math.Round(openingSigned, 2, MidpointRounding.AwayFromZero)
                    };
                }

                // Moves for each account are sorted by date (DBNull as fromDate), then head id,
                // then line, and the running balances below follow that order.
                Dictionary<int, List<DataRow>> movesByAccount = moves.AsEnumerable()
                    .GroupBy(r => ToInt(r[UiStrings.ey()]))
                    .ToDictionary(g => g.Key, g => g
                        .OrderBy(r => ToDate(r[UiStrings.Wy()], fromDate))
                        .ThenBy(r => ToInt(r[UiStrings.aEb()]))
                        .ThenBy(r => ToInt(r[UiStrings.bFU()]))
                        .ToList());

                // Accounts are walked by code. The final row order comes from the DefaultView
                // sorts at the end.
                foreach (int accountId in accountInfoMap.Keys.OrderBy(id => accountInfoMap[id].AccountCode).ToList())
                {
                    AccountInfo info = accountInfoMap[accountId];
                    List<DataRow> accountMoves = movesByAccount.ContainsKey(accountId) ? movesByAccount[accountId] : new List<DataRow>();
                    decimal periodDebit = 0m;
                    decimal periodCredit = 0m;
                    decimal running = info.OpeningSigned;
                    foreach (DataRow move in accountMoves)
                    {
                        periodDebit += ToDecimal(move[UiStrings.WX()]);
                        periodCredit += ToDecimal(move[UiStrings.Ww()]);
                    }
                    // Closing follows nature: a credit-nature opening of 500 with period debit 100
                    // and credit 300 ends at 700.
                    decimal closing = info.DebitNature ? info.OpeningSigned + periodDebit - periodCredit : info.OpeningSigned + periodCredit - periodDebit;
                    // An account counts as zero only when its rounded opening, period sums and
                    // closing are all zero and it has no move rows; only then can hideZeroAccounts
                    // drop it. An account whose moves cancel out stays.
                    bool isZeroAccount = RoundMoney(info.OpeningSigned) == 0
                        && Math.Round(periodDebit, 2, MidpointRounding.AwayFromZero) == 0
                        && Math.Round(periodCredit, 2, MidpointRounding.AwayFromZero) == 0
                        && RoundMoney(closing) == 0
                        && accountMoves.Count == 0;
                    if (hideZeroAccounts && isZeroAccount) continue;

                    DataRow summaryRow = summaryTable.NewRow();
                    summaryRow[UiStrings.ey()] = info.AccountID;
                    summaryRow[UiStrings.z()] = info.AccountCode;
                    summaryRow[UiStrings.aa()] = info.AccountName;
                    summaryRow[UiStrings.CPv()] = info.AccountCatID;
                    summaryRow[UiStrings.DAt()] = info.AccountCatName;
                    // Summary amounts are rounded to cents. Opening and closing are shown
                    // unsigned, with their side in DFL.
                    summaryRow[UiStrings.avg()] = RoundMoney(info.OpeningSigned);
                    summaryRow[UiStrings.bhp()] = Math.Round(periodDebit, 2, MidpointRounding.AwayFromZero);
                    summaryRow[UiStrings.DAx()] = Math.Round(periodCredit, 2, MidpointRounding.AwayFromZero);
                    summaryRow[UiStrings.DFN()] = RoundMoney(closing);
                    summaryRow[UiStrings.DFL()] = BalanceNatureWord(info.DebitNature, closing);
                    summaryTable.Rows.Add(summaryRow);

                    // order numbers the unified rows of one account: 0 for the opening row, then
                    // each movement, then the total.
                    int order = 0;
                    DataRow openingRow = unifiedTable.NewRow();
                    openingRow[UiStrings.cTz()] = UiStrings.bDR();
                    openingRow[UiStrings.bxt()] = order++;
                    openingRow[UiStrings.ey()] = info.AccountID;
                    openingRow[UiStrings.z()] = info.AccountCode;
                    openingRow[UiStrings.aa()] = info.AccountName;
                    openingRow[UiStrings.CPv()] = info.AccountCatID;
                    openingRow[UiStrings.DAt()] = info.AccountCatName;
                    openingRow[UiStrings.Wy()] = fromDate;
                    openingRow[UiStrings.aEb()] = 0;
                    openingRow[UiStrings.WY()] = UiStrings.EmptyValueText();
                    openingRow[UiStrings.bFU()] = 0;
                    openingRow[UiStrings.bFt()] = UiStrings.ea();
                    openingRow[UiStrings.Wx()] = UiStrings.lcs() + BalanceNatureWord(info.DebitNature, info.OpeningSigned);
                    openingRow[UiStrings.avg()] = RoundMoney(info.OpeningSigned);
                    openingRow[UiStrings.WX()] = DBNull.Value;
                    openingRow[UiStrings.Ww()] = DBNull.Value;
                    openingRow[UiStrings.WW()] = RoundMoney(info.OpeningSigned);
                    openingRow[UiStrings.DFj()] = BalanceNatureWord(info.DebitNature, info.OpeningSigned);
                    unifiedTable.Rows.Add(openingRow);

                    foreach (DataRow move in accountMoves)
                    {
                        decimal debit = ToDecimal(move[UiStrings.WX()]);
                        decimal credit = ToDecimal(move[UiStrings.Ww()]);
                        // The running balance follows nature and is shown unsigned with its word.
                        // A debit-nature running balance of 100 after a credit of 150 shows 50
                        // with bfe.
                        running = info.DebitNature ? running + debit - credit : running + credit - debit;

                        DataRow detailRow = detailTable.NewRow();
                        detailRow[UiStrings.ey()] = info.AccountID;
                        detailRow[UiStrings.z()] = info.AccountCode;
                        detailRow[UiStrings.aa()] = info.AccountName;
                        detailRow[UiStrings.CPv()] = info.AccountCatID;
                        detailRow[UiStrings.DAt()] = info.AccountCatName;
                        detailRow[UiStrings.Wy()] = ToDate(move[UiStrings.Wy()], fromDate);
                        detailRow[UiStrings.aEb()] = ToInt(move[UiStrings.aEb()]);
                        detailRow[UiStrings.WY()] = ToText(move[UiStrings.WY()]);
                        detailRow[UiStrings.bFU()] = ToInt(move[UiStrings.bFU()]);
                        detailRow[UiStrings.bFt()] = ToText(move[UiStrings.bFt()]);
                        // The detail row and the unified movement row get the same values, with
                        // notes cleaned in both.
                        detailRow[UiStrings.Wx()] = JournalNoteDisplay.Clean(ToText(move[UiStrings.Wx()]));
                        detailRow[UiStrings.WX()] = Math.Round(debit, 2, MidpointRounding.AwayFromZero);
                        detailRow[UiStrings.Ww()] = Math.Round(credit, 2, MidpointRounding.AwayFromZero);
                        detailRow[UiStrings.WW()] = RoundMoney(running);
                        detailRow[UiStrings.DFj()] = BalanceNatureWord(info.DebitNature, running);
                        detailTable.Rows.Add(detailRow);

                        DataRow movementRow = unifiedTable.NewRow();
                        movementRow[UiStrings.cTz()] = UiStrings.aKC();
                        movementRow[UiStrings.bxt()] = order++;
                        movementRow[UiStrings.ey()] = info.AccountID;
                        movementRow[UiStrings.z()] = info.AccountCode;
                        movementRow[UiStrings.aa()] = info.AccountName;
                        movementRow[UiStrings.CPv()] = info.AccountCatID;
                        movementRow[UiStrings.DAt()] = info.AccountCatName;
                        movementRow[UiStrings.Wy()] = ToDate(move[UiStrings.Wy()], fromDate);
                        movementRow[UiStrings.aEb()] = ToInt(move[UiStrings.aEb()]);
                        movementRow[UiStrings.WY()] = ToText(move[UiStrings.WY()]);
                        movementRow[UiStrings.bFU()] = ToInt(move[UiStrings.bFU()]);
                        movementRow[UiStrings.bFt()] = ToText(move[UiStrings.bFt()]);
                        movementRow[UiStrings.Wx()] = JournalNoteDisplay.Clean(ToText(move[UiStrings.Wx()]));
                        movementRow[UiStrings.avg()] = DBNull.Value;
                        movementRow[UiStrings.WX()] = Math.Round(debit, 2, MidpointRounding.AwayFromZero);
                        movementRow[UiStrings.Ww()] = Math.Round(credit, 2, MidpointRounding.AwayFromZero);
                        movementRow[UiStrings.WW()] = RoundMoney(running);
                        movementRow[UiStrings.DFj()] = BalanceNatureWord(info.DebitNature, running);
                        unifiedTable.Rows.Add(movementRow);
                    }

                    // Total row: the end date, head id int.MaxValue, the last order number, the
                    // period sums and the unsigned closing.
                    DataRow totalRow = unifiedTable.NewRow();
                    totalRow[UiStrings.cTz()] = UiStrings.TotalField();
                    totalRow[UiStrings.bxt()] = order++;
                    totalRow[UiStrings.ey()] = info.AccountID;
                    totalRow[UiStrings.z()] = info.AccountCode;
                    totalRow[UiStrings.aa()] = info.AccountName;
                    totalRow[UiStrings.CPv()] = info.AccountCatID;
                    totalRow[UiStrings.DAt()] = info.AccountCatName;
                    totalRow[UiStrings.Wy()] = d2.Date;
                    totalRow[UiStrings.aEb()] = int.MaxValue;
                    totalRow[UiStrings.WY()] = UiStrings.EmptyValueText();
                    totalRow[UiStrings.bFU()] = 0;
                    totalRow[UiStrings.bFt()] = UiStrings.lcT();
                    totalRow[UiStrings.Wx()] = UiStrings.lct() + BalanceNatureWord(info.DebitNature, closing);
                    totalRow[UiStrings.avg()] = DBNull.Value;
                    totalRow[UiStrings.WX()] = Math.Round(periodDebit, 2, MidpointRounding.AwayFromZero);
                    totalRow[UiStrings.Ww()] = Math.Round(periodCredit, 2, MidpointRounding.AwayFromZero);
                    totalRow[UiStrings.WW()] = RoundMoney(closing);
                    totalRow[UiStrings.DFj()] = BalanceNatureWord(info.DebitNature, closing);
                    unifiedTable.Rows.Add(totalRow);
                }

                // Sorts are applied through DefaultView and ToTable, then names are set again so
                // that the Tables[DFa] lookup in GetGeneralLedger works.
                summaryTable.DefaultView.Sort = UiStrings.lcU();
                detailTable.DefaultView.Sort = UiStrings.lcu();
                unifiedTable.DefaultView.Sort = UiStrings.lcV();

                result.Tables.Add(summaryTable.DefaultView.ToTable());
                result.Tables[0].TableName = UiStrings.DFl();
                result.Tables.Add(detailTable.DefaultView.ToTable());
                result.Tables[1].TableName = UiStrings.DFM();
                result.Tables.Add(unifiedTable.DefaultView.ToTable());
                result.Tables[2].TableName = UiStrings.DFa();

                // Metadata: the range, the selections and flags, and the fiscal year id and name
                // (0 and EmptyValueText without a year). Year bounds are stored only when there is
                // a year, lcx holds lBu or lcY, and the cost center (0 if none) and ledger-opening
                // kinds follow.
                result.ExtendedProperties[UiStrings.BzC()] = fromDate;
                result.ExtendedProperties[UiStrings.Bzc()] = d2.Date;
                result.ExtendedProperties[UiStrings.lcv()] = accId.GetValueOrDefault();
                result.ExtendedProperties[UiStrings.lcW()] = accountCatId.GetValueOrDefault();
                result.ExtendedProperties[UiStrings.lcw()] = includeChildren;
                result.ExtendedProperties[UiStrings.lcX()] = hideZeroAccounts;
                result.ExtendedProperties[UiStrings.dtm()] = includeClosingEntries;
                result.ExtendedProperties[UiStrings.gC()] = fiscalYear != null ? fiscalYear.FiscalYearID : 0;
                result.ExtendedProperties[UiStrings.bFF()] = fiscalYear == null ? UiStrings.EmptyValueText() : fiscalYear.Name ?? UiStrings.EmptyValueText();
                if (fiscalYear != null)
                {
                    result.ExtendedProperties[UiStrings.lBu()] = fiscalYear.StartDate;
                    result.ExtendedProperties[UiStrings.lBV()] = fiscalYear.EndDate;
                }
                result.ExtendedProperties[UiStrings.lcx()] = fiscalYear != null ? UiStrings.lBu() : UiStrings.lcY();
                result.ExtendedProperties[UiStrings.adK()] = ccId > 0 ? ccId : 0;
                result.ExtendedProperties[UiStrings.lBW()] = excludeClosedEntries;
                result.ExtendedProperties[UiStrings.lBw()] = string.Join<int>(UiStrings.ld(), AccountBalanceAnchorSql.LedgerOpeningKinds);
                return result;
            }
            finally
            {
                // Restored even when a query throws.
                AccountIDFilter = prevAccount;
                IncludeChildren = prevIncludeChildren;
            }
        }

        public DataTable GetGeneralLedger(DateTime d1, DateTime d2, int? accId, bool includeChildren, int? accountCatId, bool hideZeroAccounts = false, bool includeClosingEntries = false)
        {
            // Returns the unified table only, using closing type 7, no explicit fiscal year or
            // cost center, and closed entries not excluded.
            return GetGeneralLedgerReportData(d1, d2, accId, includeChildren, accountCatId, hideZeroAccounts, includeClosingEntries, 7, null, null, false).Tables[UiStrings.DFa()];
        }

        public DataTable GetGeneralLedger(DateTime d1, DateTime d2, int? accId = null, bool includeChildren = false)
        {
            // Shortest form: no category, zero accounts kept, and closing entries left out.
            return GetGeneralLedger(d1, d2, accId, includeChildren, null, false, false);
        }

        /// <summary>
        /// Public result tables. Each Build_ method replaces its own field with a new table, so
        /// references taken earlier keep the old data.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_JournalHeads = new DataTable();
        public DataTable Dt_AccountStatement = new DataTable();
        public DataTable Dt_Trial = new DataTable();
        public DataTable Dt_Aging = new DataTable();
        public DataTable Dt_APAging = new DataTable();
        public DataTable Dt_ARDue = new DataTable();
        public DataTable Dt_RevExp = new DataTable();
        public DataTable Dt_CostCenterStatement = new DataTable();

        private ClsMain xClsMain = ClsMain.Instance;

        /// <summary>
        /// ViewClosedYears, ExcludeClosedEntries and EnforceFiscalYear feed ExcludesClosingSetup
        /// and FiscalYearFilter. ClosingRegHeadType, 7 by default, is bound or formatted into the
        /// closing-journal conditions.
        /// </summary>
        public bool ViewClosedYears { get; set; } = true;
        public bool ExcludeClosedEntries { get; set; } = true;
        public int ClosingRegHeadType { get; set; } = 7;
        public bool EnforceFiscalYear { get; set; } = true;

        public KashfHisab()
        {
        }

        internal static void CopyJournalFields(DataRow source, DataRow target, string status)
        {
            // Copies head-level fields onto a unified row. The status comes in as an argument so
            // the caller's blanked RP value is used instead of the head's raw aEB.
            target[UiStrings.aEB()] = status;
            target[UiStrings.bes()] = source[UiStrings.bes()];
            target[UiStrings.DFv()] = source[UiStrings.DFv()];
            target[UiStrings.cvm()] = source[UiStrings.cvm()];
            target[UiStrings.tt()] = source[UiStrings.tt()];
            target[UiStrings.tr()] = source[UiStrings.tr()];
            target[UiStrings.bBH()] = source[UiStrings.bBH()];
        }

        /// <summary>
        /// Fiscal year id, name and date-only bounds, as read from the lookup row.
        /// </summary>
        private sealed class FiscalYearInfo
        {
            public int FiscalYearID { get; set; }
            public string Name { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        /// <summary>
        /// Per-account facts for the general ledger, including the nature and the rounded signed
        /// opening that the loop starts from.
        /// </summary>
        private sealed class AccountInfo
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public int AccountCatID { get; set; }
            public string AccountCatName { get; set; }
            public string AccountType { get; set; }
            public int DMType { get; set; }
            public bool DebitNature { get; set; }
            public decimal OpeningSigned { get; set; }
        }

        /// <summary>
        /// PreClosing = pre-closing view: closing journals are excluded.
        /// PostClosing = final trial balance: closing journals are included.
        /// The screens' other names: without closing entries (cumulative, transactions only, all journal
        /// entries, only with transactions, both accounts) is PreClosing; after closing (closing
        /// adjustments) is PostClosing.
        /// </summary>
        public enum TrialBalanceMode
        {
            /// <summary>
            /// PreClosing is 0 and PostClosing is 1. Every alias reuses one of these values, so
            /// each alias compares equal to its base member.
            /// </summary>
            PreClosing, PostClosing,
            TransactionsOnly = PreClosing, AllJournalEntries = PreClosing, Cumulative = PreClosing,
            OnlyWithTransactions = PreClosing, BothAccounts = PreClosing,
            AfterClosing = PostClosing, ClosingAdjustments = PostClosing
        }

    }
}
