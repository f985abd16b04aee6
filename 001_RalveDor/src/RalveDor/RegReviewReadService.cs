/*
 * Serves a journal-entry review screen: it searches entry headers with filters, paging and
 * sorting, totals the matching entries, and loads the detail lines of a single entry, all through
 * MySQL queries sent via DatabaseAccess. A search builds one parameterized WHERE clause from the
 * query and runs the aggregate totals query first. That count clamps the requested page before the
 * page itself is fetched, either in two steps (page ids, then full rows) or in one query when the
 * sort is on a debit or credit total. Which optional currency, rate and foreign-amount columns
 * exist is probed once and cached in a static CompatState; a callback registered with
 * MelroliaDatabaseContext sets that cache back to null so the next call probes again. Each row
 * becomes a DTO carrying an imbalance flag and a text reason the entry is blocked from edit or
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>مراجع القيود (Reghead) — صف نتيجة البحث.</summary>
    public sealed class RegReviewRowDto
    {
        /// <summary>RegHeadId في قاعدة البيانات.</summary>
        public int RegHeadId { get; set; }
        /// <summary>مرجع القيد الداخلي.</summary>
        public long RegHeadRef { get; set; }
        /// <summary>
        /// Read from COALESCE(h.RegHeadCode,''), so it is empty rather than null when the database
        /// value is missing.
        /// </summary>
        public string RegHeadCode { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int RegType { get; set; }
        public string RegTypeName { get; set; }
        /// <summary>
        /// Holds the display text from Regs.DescribeStatus, not the raw h.Status value; BlockReason
        /// is computed from the raw value instead.
        /// </summary>
        public string StatusText { get; set; }
        public string UserName { get; set; }
        /// <summary>اسم من اعتمد القيد (RegApprover).</summary>
        public string ApproverName { get; set; }
        /// <summary>
        /// Taken from h.RegHeadDateTim only when the approver columns exist; otherwise the query
        /// selects NULL and this stays null.
        /// </summary>
        public DateTime? ApprovedAt { get; set; }
        /// <summary>
        /// The header note after JournalNoteDisplay.Clean, not the stored text.
        /// </summary>
        public string Notes { get; set; }
        /// <summary>
        /// Mapped from h.IsCheck; a NULL column reads as false.
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>السنة المالية مقفلة.</summary>
        public bool FiscalYearClosed { get; set; }
        /// <summary>
        /// Sum of the entry's regdetail MSA values; an entry with no detail lines gets 0 through
        /// the LEFT JOIN and COALESCE.
        /// </summary>
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        /// <summary>
        /// Sums MFC/DFC when those columns exist; otherwise the query sums MSA/DSA again, so on
        /// such a schema these equal the base totals.
        /// </summary>
        public decimal TotalDebitFC { get; set; }
        public decimal TotalCreditFC { get; set; }
        /// <summary>
        /// Empty when reghead has no CurrencyId column or the id matches no currency row.
        /// </summary>
        public string CurrencyCode { get; set; }
        /// <summary>
        /// From h.ExchangeRate; when that column is missing the query selects NULL, which
        /// ReadDecimal turns into 0.
        /// </summary>
        public decimal DocumentRate { get; set; }
        /// <summary>
        /// True when |TotalDebit − TotalCredit| &gt; BalanceEpsilon (0.01): 100.00 against 99.98
        /// differs by 0.02 and is flagged; 100.00 against 99.995 differs by 0.005 and is not.
        /// </summary>
        public bool IsUnbalanced { get; set; }
        /// <summary>
        /// Empty string when GetBlockReason finds nothing that blocks edit or delete.
        /// </summary>
        public string BlockReason { get; set; }
    }

    /// <summary>سطر من سطور قيد (تفاصيل Regdetail).</summary>
    public sealed class RegLineDto
    {
        public string AccountCode { get; set; }
        /// <summary>
        /// Empty when the line's account matches no account row, because of the LEFT JOIN.
        /// </summary>
        public string AccountName { get; set; }
        /// <summary>بيان السطر — حقل Notes في Regdetail.</summary>
        public string Notes { get; set; }
        /// <summary>رقم مستند السطر — حقل Paperno.</summary>
        public string PaperNo { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        /// <summary>
        /// Same fallback as the header: MFC/DFC when present, otherwise copies of the base MSA/DSA
        /// amounts.
        /// </summary>
        public decimal DebitFC { get; set; }
        public decimal CreditFC { get; set; }
        /// <summary>نوع السطر (Regdetail.RegType).</summary>
        public string LineType { get; set; }
        /// <summary>رمز عملة السطر (CurrencyId → Currency.Code) — للعرض في التفاصيل متعددة العملات.</summary>
        public string CurrencyCode { get; set; }
    }

    /// <summary>
    /// Result of GetRegLinesAsync; when Found is false, Lines is an empty list and the counts and
    /// totals stay 0.
    /// </summary>
    public sealed class RegLinesDto
    {
        public bool Found { get; set; }
        public string RegHeadCode { get; set; }
        public IReadOnlyList<RegLineDto> Lines { get; set; }
        /// <summary>
        /// LinesCount equals Lines.Count, and the two totals are sums of the lines' base Debit and
        /// Credit only, not the foreign-currency amounts.
        /// </summary>
        public int LinesCount { get; set; }
        public decimal DebitTotal { get; set; }
        public decimal CreditTotal { get; set; }
    }

    /// <summary>هدف حذف.</summary>
    public sealed class RegDeleteTargetDto
    {
        public int RegHeadId { get; set; }
        public string RegHeadCode { get; set; }
    }

    public sealed class DeleteRegsResultDto
    {
        /// <summary>حذف شيء فعلياً.</summary>
        public bool AnySucceeded { get; set; }
        public IReadOnlyList<string> SucceededCodes { get; set; }
        /// <summary>كود القيد → سبب الفشل.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> FailedItems { get; set; }
        /// <summary>نص مُنسّق للعرض.</summary>
        public string UserMessage { get; set; }
    }

    /// <summary>نتيجة ترحيل قيد من حالة تحت الإجراء إلى دائم.</summary>
    public sealed class MakePermanentResultDto
    {
        public bool Success { get; set; }
        public string UserMessage { get; set; }
        /// <summary>صافي النقدية سالب — يتطلب موافقة المراجع قبل التثبيت.</summary>
        public bool RequiresNegativeCashApproval { get; set; }
        /// <summary>تفاصيل إضافية للمراجع (حالة المستند، الصافي).</summary>
        public string NegativeCashDetails { get; set; }
    }

    /// <summary>تنفيذ SQL لمراجع القيود على DatabaseAccess.</summary>
    public sealed class RegReviewReadService : IRegReviewReadService
    {
        /// <summary>
        /// Registers a reset under the name "RegReviewReadService" that nulls the cached
        /// CompatState inside _compatLock; when invoked, the next LoadCompatState call probes the
        /// schema again.
        /// </summary>
        static RegReviewReadService()
        {
            Classes.MelroliaDatabaseContext.Register("RegReviewReadService", () =>
            {
                lock (_compatLock)
                {
                    _compat = null;
                }
            });
        }

        /// <summary>
        /// Used both for IsUnbalanced in C# and, formatted into the SQL text, for UnbalancedCount,
        /// so a row flagged on the page and the count in the totals agree.
        /// </summary>
        internal const decimal BalanceEpsilon = 0.01m;

        /// <summary>
        /// Maps the accepted sort names (matched case-insensitively) to SQL expressions. Its values
        /// are concatenated into ORDER BY, so only these fixed strings reach the SQL. TotalDebit
        /// and TotalCredit map to aliases of the totals join rather than reghead columns.
        /// </summary>
        private static readonly Dictionary<string, string> SortWhitelist = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "CreatedDate", "h.CreatedDate" },
            { "RegHeadCode", "h.RegHeadCode" },
            { "TotalDebit", "TotalDebit" },
            { "TotalCredit", "TotalCredit" },
            { "StatusText", "h.Status" },
        };

        /// <summary>
        /// Null until the first probe and after a reset; read without the lock on the fast path of
        /// LoadCompatState.
        /// </summary>
        private static CompatState _compat;
        private static readonly object _compatLock = new object();

        /// <summary>
        /// Each flag records whether one optional column exists in reghead or regdetail; the query
        /// builders pick columns and joins from these flags.
        /// </summary>
        internal sealed class CompatState
        {
            public bool HasHeaderCurrencyId;
            public bool HasHeaderBaseCurrencyId;
            public bool HasHeaderExchangeRate;
            public bool HasDetailCurrencyId;
            public bool HasRegMFC;
            public bool HasRegDFC;
        }

        /// <summary>
        /// Double-checked locking: a cached state is returned without locking; otherwise the first
        /// caller inside the lock runs six ColumnExists probes against the given db. Later callers'
        /// db arguments are not used until the cache is reset.
        /// </summary>
        internal static CompatState LoadCompatState(DatabaseAccess db)
        {
            if (_compat != null)
            {
                return _compat;
            }
            lock (_compatLock)
            {
                if (_compat != null)
                {
                    return _compat;
                }
                MultiCurrencyDbCompat c = new MultiCurrencyDbCompat(db);
                // The state is fully built by the initializer before it is stored in _compat, so a
                // reader on the unlocked fast path never sees a partly set object.
                _compat = new CompatState
                {
                    HasHeaderCurrencyId = c.ColumnExists("reghead", "CurrencyId"),
                    HasHeaderBaseCurrencyId = c.ColumnExists("reghead", "BaseCurrencyId"),
                    HasHeaderExchangeRate = c.ColumnExists("reghead", "ExchangeRate"),
                    HasDetailCurrencyId = c.ColumnExists("regdetail", "CurrencyId"),
                    HasRegMFC = c.ColumnExists("regdetail", "MFC"),
                    HasRegDFC = c.ColumnExists("regdetail", "DFC"),
                };
                return _compat;
            }
        }

        /// <summary>
        /// Builds a derived table of per-entry sums joined back on h.RegHead. The filter is placed
        /// inside the subquery so only matching entries are aggregated. It must start with WHERE
        /// and use the alias h, which the subquery also gives to reghead.
        /// </summary>
        private static string BuildTotalsJoin(CompatState compat, string filter = "")
        {
            // Without MFC/DFC columns the foreign-currency sums fall back to the base MSA/DSA
            // columns.
            string debitExpr = compat.HasRegMFC ? "ld.MFC" : "ld.MSA";
            string creditExpr = compat.HasRegDFC ? "ld.DFC" : "ld.DSA";
            string headCondition = string.IsNullOrWhiteSpace(filter) ? string.Empty : " " + filter;
            // The INNER JOIN drops entries with no lines from the subquery; the outer LEFT JOIN
            // then yields NULL totals, which callers coalesce to 0.
            return " LEFT JOIN (SELECT h.RegHead, COALESCE(SUM(ld.MSA), 0) AS TotalDebit, COALESCE(SUM(ld.DSA), 0) AS TotalCredit, COALESCE(SUM(" + debitExpr +
                   "), 0) AS TotalDebitFC, COALESCE(SUM(" + creditExpr + "), 0) AS TotalCreditFC " +
                   "FROM reghead h INNER JOIN regdetail ld ON ld.RegHead = h.RegHead" + headCondition +
                   " GROUP BY h.RegHead) ls ON ls.RegHead = h.RegHead ";
        }

        /// <summary>
        /// Appends one parameter per condition to the caller's list and returns "WHERE c1 AND c2
        /// …", or an empty string when no filter is set. The text is used more than once per query,
        /// inside the totals join and again outside it.
        /// </summary>
        private static string BuildWhereClause(RegReviewQuery query, List<MySqlParameter> parameters)
        {
            List<string> conditions = new List<string>();
            if (query.DateFrom.HasValue)
            {
                conditions.Add("h.CreatedDate >= @df");
                parameters.Add(new MySqlParameter("@df", query.DateFrom.Value.Date));
            }
            if (query.DateTo.HasValue)
            {
                conditions.Add("h.CreatedDate < @dt");
                // Takes the start of the next day minus one tick with a strict "<": for DateTo on
                // day D the bound is the last tick of D, so any time on D passes.
                parameters.Add(new MySqlParameter("@dt", query.DateTo.Value.Date.AddDays(1).AddTicks(-1)));
            }
            if (query.AccountId.HasValue)
            {
                // EXISTS matches an entry once even when several of its lines post to the account.
                conditions.Add("EXISTS (SELECT 1 FROM regdetail lac WHERE lac.RegHead=h.RegHead AND lac.Account=@aid)");
                parameters.Add(new MySqlParameter("@aid", query.AccountId.Value));
            }
            if (query.UserId.HasValue)
            {
                conditions.Add("h.User=@uid");
                parameters.Add(new MySqlParameter("@uid", query.UserId.Value));
            }
            // The cost-center filter is applied only when EnforceNullable returns a positive id;
            // null or zero adds no condition.
            int? scope = MelroliaCostCenterScope.EnforceNullable(query.CenterId, "RegReview");
            if (scope.HasValue && scope.Value > 0)
            {
                conditions.Add("h.CostCenter=@uc");
                parameters.Add(new MySqlParameter("@uc", scope.Value));
            }
            if (query.RegType.HasValue)
            {
                conditions.Add("h.RegType=@rt");
                parameters.Add(new MySqlParameter("@rt", MySqlDbType.Int32) { Value = query.RegType.Value });
            }
            if (!string.IsNullOrEmpty(query.StatusText))
            {
                conditions.Add("h.Status=@st");
                parameters.Add(new MySqlParameter("@st", query.StatusText));
            }
            if (!string.IsNullOrWhiteSpace(query.RegHeadCode))
            {
                conditions.Add("h.RegHeadCode LIKE @hc");
                // The trimmed code is wrapped in % so it matches as a substring anywhere in
                // RegHeadCode.
                parameters.Add(new MySqlParameter("@hc", "%" + query.RegHeadCode.Trim() + "%"));
            }
            // Non-positive ids are dropped and duplicates removed, each remaining id getting its
            // own @ridN parameter: {5, 5, -1, 7} gives @rid0=5 and @rid1=7, then "h.RegHead IN
            // (@rid0,@rid1)". If no id survives, no IN condition is added.
            if (query.RegHeadIds != null && query.RegHeadIds.Count > 0)
            {
                List<string> parameterNames = new List<string>();
                int idx = 0;
                foreach (int regHeadId in query.RegHeadIds.Where(id => id > 0).Distinct())
                {
                    string parameterName = "@rid" + idx++;
                    parameterNames.Add(parameterName);
                    parameters.Add(new MySqlParameter(parameterName, regHeadId));
                }
                if (parameterNames.Count > 0)
                {
                    conditions.Add("h.RegHead IN (" + string.Join(",", parameterNames) + ")");
                }
            }
            return (conditions.Count > 0) ? "WHERE " + string.Join(" AND ", conditions) : "";
        }

        /// <summary>
        /// The null check throws on the caller's thread, before any task is started.
        /// </summary>
        public Task<PagedResult<RegReviewRowDto>> SearchAsync(RegReviewQuery query, CancellationToken cancellationToken)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            return Task.Run(() => Search(query, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Runs the same filter and totals query as a search without fetching a page; this also
        /// overwrites LastTotals.
        /// </summary>
        public Task<RegReviewTotalsDto> GetTotalsAsync(RegReviewQuery query, CancellationToken cancellationToken)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            return Task.Run(() =>
            {
                DatabaseAccess db = new DatabaseAccess();
                CompatState compat = LoadCompatState(db);
                List<MySqlParameter> parameters = new List<MySqlParameter>();
                string where = BuildWhereClause(query, parameters);
                return LoadTotals(db, compat, where, parameters);
            }, cancellationToken);
        }

        /// <summary>
        /// Runs on a pool thread. Totals come first because their MatchingCount clamps the page
        /// index, and the same count becomes TotalCount in the result.
        /// </summary>
        private PagedResult<RegReviewRowDto> Search(RegReviewQuery query, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DatabaseAccess db = new DatabaseAccess();
            CompatState compat = LoadCompatState(db);
            // A page size of zero or less is treated as 1, which also keeps the division below
            // from dividing by zero.
            int pageSize = Math.Max(1, query.PageSize);
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            string where = BuildWhereClause(query, parameters);
            RegReviewTotalsDto totals = LoadTotals(db, compat, where, parameters);
            cancellationToken.ThrowIfCancellationRequested();

            // With 45 matches and pageSize 20, lastPage is 44/20 = 2, so a requested page 5
            // becomes 2; a negative request becomes 0. With 0 matches, (−1)/20 truncates to 0 in
            // C#, so the page is 0.
            int lastPage = Math.Max(0, (totals.MatchingCount - 1) / pageSize);
            int pageIndex = Math.Max(0, Math.Min(query.PageIndex, lastPage));
            // An empty or unknown sort name falls back to h.CreatedDate.
            if (string.IsNullOrWhiteSpace(query.SortField) || !SortWhitelist.TryGetValue(query.SortField.Trim(), out string sortColumn))
            {
                sortColumn = "h.CreatedDate";
            }
            // No sort name means newest first; an unknown non-empty name still sorts by
            // CreatedDate but in the direction SortDescending gives.
            string dir = (string.IsNullOrWhiteSpace(query.SortField) || query.SortDescending) ? "DESC" : "ASC";
            string currencySelect = compat.HasHeaderCurrencyId ? ", h.CurrencyId, COALESCE(head_currency.Code,'') AS CurrencyCode" : ", NULL AS CurrencyId, '' AS CurrencyCode";
            string baseCurrencySelect = compat.HasHeaderBaseCurrencyId ? ", h.BaseCurrencyId, COALESCE(base_currency.Code,'') AS BaseCurrencyCode" : ", NULL AS BaseCurrencyId";
            string rateSelect = compat.HasHeaderExchangeRate ? ", h.ExchangeRate" : ", NULL AS ExchangeRate";
            string currencyJoin = compat.HasHeaderCurrencyId ? " LEFT JOIN currency head_currency ON head_currency.Currency = h.CurrencyId" : string.Empty;
            string baseCurrencyJoin = compat.HasHeaderBaseCurrencyId ? " LEFT JOIN currency base_currency ON base_currency.Currency = h.BaseCurrencyId" : string.Empty;
            // Unlike CompatState, the approver-column check is made on every search.
            bool hasApprover = MelroliaSchemaContract.HasJournalApproverColumns(db);
            string approverSelect = hasApprover ? ", COALESCE(apprusr.Name,'') AS ApproverName, h.RegHeadDateTim AS ApprovedAt" : ", NULL AS ApproverName, NULL AS ApprovedAt";
            string approverJoin = hasApprover ? " LEFT JOIN user apprusr ON h.RegApprover=apprusr.User" : string.Empty;
            // Sorting by a total needs the totals join over the whole filtered set, so that case
            // uses one query with LIMIT/OFFSET. Other sorts page on reghead alone and then
            // aggregate only the page's ids.
            bool useSortedWindowStats = string.Equals(sortColumn, "TotalDebit", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(sortColumn, "TotalCredit", StringComparison.OrdinalIgnoreCase);
            DataTable table = new DataTable();
            if (!useSortedWindowStats)
            {
                DataTable ids = new DataTable();
                // h.RegHead in the same direction breaks ties, giving a stable order so rows do
                // not repeat or vanish across pages.
                string idsSql = string.Format("SELECT h.RegHead FROM reghead h {0} ORDER BY {1} {2}, h.RegHead {3} LIMIT {4} OFFSET {5}",
                    where, sortColumn, dir, dir, pageSize, pageIndex * pageSize);
                // Each command gets fresh parameter objects, since the same list already fed the
                // totals query.
                db.GetData(idsSql, parameters.Select(CloneParameter).ToArray(), ids);
                cancellationToken.ThrowIfCancellationRequested();
                // An empty id page leaves the table empty, and the result has no items.
                if (ids.Rows.Count > 0)
                {
                    List<MySqlParameter> pageParameters = new List<MySqlParameter>();
                    List<string> parameterNames = new List<string>(ids.Rows.Count);
                    for (int rowIndex = 0; rowIndex < ids.Rows.Count; rowIndex++)
                    {
                        string item = "@pid" + rowIndex;
                        parameterNames.Add(item);
                        pageParameters.Add(new MySqlParameter(item, MySqlDbType.Int32)
                        {
                            Value = Convert.ToInt32(ids.Rows[rowIndex][0])
                        });
                    }
                    // Used both as the totals-join filter and as the outer WHERE, so sums are
                    // computed only for the page's entries.
                    string regHeadIn = "WHERE h.RegHead IN (" + string.Join(",", parameterNames) + ")";
                    // ORDER BY is repeated because IN does not keep the order of the id query.
                    string pageSql = "SELECT h.RegHead, h.RegHeadV, COALESCE(h.RegHeadCode,'') AS RegHeadCode, h.CreatedDate, h.RegType" + approverSelect + ", " +
                                     RegTypePolicy.BuildTypeSqlCase("h.RegType") + " AS RegTypeName, COALESCE(h.Status,'') AS Status, " +
                                     "COALESCE(h.IsCheck,0) AS IsCheck, COALESCE(h.FeneralAccountsClosed,0) AS FeneralAccountsClosed, " +
                                     "COALESCE(u.Name,'') AS UserName, COALESCE(h.RegHeadNote,'') AS RegHeadNote, h.RegHeadDateTim, h.RegHeadYarTim" +
                                     currencySelect + baseCurrencySelect + rateSelect +
                                     ", COALESCE(ls.TotalDebit,0) AS TotalDebit, COALESCE(ls.TotalCredit,0) AS TotalCredit, " +
                                     "COALESCE(ls.TotalDebitFC,0) AS TotalDebitFC, COALESCE(ls.TotalCreditFC,0) AS TotalCreditFC " +
                                     "FROM reghead h LEFT JOIN user u ON h.User=u.User" + approverJoin + currencyJoin + baseCurrencyJoin +
                                     BuildTotalsJoin(compat, regHeadIn) + " " + regHeadIn +
                                     " ORDER BY " + sortColumn + " " + dir + ", h.RegHead " + dir;
                    db.GetData(pageSql, pageParameters.ToArray(), table);
                }
            }
            else
            {
                // Here the full filter goes into both the totals join and the outer WHERE, with
                // the page's offset and limit applied after sorting on the totals.
                string sql = string.Format("SELECT h.RegHead, h.RegHeadV, COALESCE(h.RegHeadCode,'') AS RegHeadCode, h.CreatedDate, h.RegType{0}, " +
                                           "{1} AS RegTypeName, COALESCE(h.Status,'') AS Status, " +
                                           "COALESCE(h.IsCheck,0) AS IsCheck, COALESCE(h.FeneralAccountsClosed,0) AS FeneralAccountsClosed, " +
                                           "COALESCE(u.Name,'') AS UserName, COALESCE(h.RegHeadNote,'') AS RegHeadNote, h.RegHeadDateTim, h.RegHeadYarTim{2}{3}{4}, " +
                                           "COALESCE(ls.TotalDebit,0) AS TotalDebit, COALESCE(ls.TotalCredit,0) AS TotalCredit, " +
                                           "COALESCE(ls.TotalDebitFC,0) AS TotalDebitFC, COALESCE(ls.TotalCreditFC,0) AS TotalCreditFC " +
                                           "FROM reghead h LEFT JOIN user u ON h.User=u.User{5}{6}{7}{8}{9} " +
                                           "ORDER BY {10} {11}, h.RegHead {12} LIMIT {13} OFFSET {14}",
                    approverSelect, RegTypePolicy.BuildTypeSqlCase("h.RegType"), currencySelect, baseCurrencySelect, rateSelect,
                    approverJoin, currencyJoin, baseCurrencyJoin, BuildTotalsJoin(compat, where), where,
                    sortColumn, dir, dir, pageSize, pageIndex * pageSize);
                db.GetData(sql, parameters.Select(CloneParameter).ToArray(), table);
            }
            cancellationToken.ThrowIfCancellationRequested();
            List<RegReviewRowDto> rows = new List<RegReviewRowDto>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                decimal totalDebit = ReadDecimal(row, "TotalDebit");
                decimal totalCredit = ReadDecimal(row, "TotalCredit");
                string statusText = ReadString(row, "Status");
                bool isClosed = ReadBool(row, "IsCheck");
                bool fiscalClosed = ReadBool(row, "FeneralAccountsClosed");
                rows.Add(new RegReviewRowDto
                {
                    RegHeadId = ReadInt(row, "RegHead"),
                    RegHeadRef = (row["RegHeadV"] == DBNull.Value) ? 0L : Convert.ToInt64(row["RegHeadV"]),
                    RegHeadCode = ReadString(row, "RegHeadCode"),
                    CreatedDate = (row["CreatedDate"] != DBNull.Value) ? new DateTime?(Convert.ToDateTime(row["CreatedDate"])) : null,
                    RegType = ReadInt(row, "RegType"),
                    RegTypeName = ReadString(row, "RegTypeName"),
                    StatusText = Regs.DescribeStatus(statusText),
                    UserName = ReadString(row, "UserName"),
                    ApproverName = ReadString(row, "ApproverName"),
                    ApprovedAt = (row["ApprovedAt"] != DBNull.Value) ? new DateTime?(Convert.ToDateTime(row["ApprovedAt"])) : null,
                    Notes = JournalNoteDisplay.Clean(ReadString(row, "RegHeadNote")),
                    IsClosed = isClosed,
                    FiscalYearClosed = fiscalClosed,
                    TotalDebit = totalDebit,
                    TotalCredit = totalCredit,
                    TotalDebitFC = ReadDecimal(row, "TotalDebitFC"),
                    TotalCreditFC = ReadDecimal(row, "TotalCreditFC"),
                    CurrencyCode = ReadString(row, "CurrencyCode"),
                    DocumentRate = ReadDecimal(row, "ExchangeRate"),
                    IsUnbalanced = (Math.Abs(totalDebit - totalCredit) > BalanceEpsilon),
                    BlockReason = GetBlockReason(statusText, isClosed, fiscalClosed)
                });
            }
            // PageIndex is the clamped index, so it may differ from the requested one.
            return new PagedResult<RegReviewRowDto>
            {
                Items = rows,
                TotalCount = totals.MatchingCount,
                PageIndex = pageIndex,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins: closed fiscal year, then IsCheck or
        /// a closed status, then a status posted from a financial document, then any status not
        /// manually editable. An entry that is both closed and in a closed year gets the
        /// fiscal-year text. An empty result means nothing blocks it.
        /// </summary>
        internal static string GetBlockReason(string status, bool isClosed, bool fiscalYearClosed)
        {
            if (fiscalYearClosed)
            {
                return "مغلق — بعد إقفال السنة المالية (لا حذف/تعديل من الواجهة)";
            }
            if (isClosed || Regs.IsClosedStatus(status))
            {
                return "مغلق بالترحيل أو الحالة — لا حذف/تعديل من الواجهة";
            }
            if (Regs.IsPostedFromFinancialDocumentStatus(status))
            {
                return "مسلسل من مستند مالي — لا حذف من هذا المراجع";
            }
            if (!Regs.IsManualEditableStatus(status))
            {
                return "لا يمكن التعديل أو الحذف (انظر الحالة)";
            }
            return string.Empty;
        }

        /// <summary>
        /// Set by every LoadTotals call from both Search and GetTotalsAsync, which run on pool
        /// threads; after overlapping calls it holds whichever finished last.
        /// </summary>
        public RegReviewTotalsDto LastTotals { get; private set; }

        /// <summary>
        /// COUNT(*) counts headers, since the derived table has one row per entry. UnbalancedCount
        /// counts entries whose totals differ by more than BalanceEpsilon; entries with no lines
        /// count as 0/0 and balanced. If no row comes back, the DTO keeps its default values.
        /// </summary>
        private RegReviewTotalsDto LoadTotals(DatabaseAccess db, CompatState compat, string where, List<MySqlParameter> parameters)
        {
            string sql = "SELECT COUNT(*) AS MatchingCount, " +
                         "COALESCE(SUM(ls.TotalDebit), 0) AS TotalDebitSum, " +
                         "COALESCE(SUM(ls.TotalCredit), 0) AS TotalCreditSum, " +
                         "COALESCE(SUM(CASE WHEN ABS(COALESCE(ls.TotalDebit,0)-COALESCE(ls.TotalCredit,0)) > " + BalanceEpsilon.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                         " THEN 1 ELSE 0 END), 0) AS UnbalancedCount " +
                         "FROM reghead h" + BuildTotalsJoin(compat, where) + where;
            DataTable dataTable = new DataTable();
            db.GetData(sql, parameters.Select(CloneParameter).ToArray(), dataTable);
            RegReviewTotalsDto regReviewTotalsDto = new RegReviewTotalsDto();
            if (dataTable.Rows.Count > 0)
            {
                DataRow dataRow = dataTable.Rows[0];
                regReviewTotalsDto.MatchingCount = ReadInt(dataRow, "MatchingCount");
                regReviewTotalsDto.TotalDebitSum = ReadDecimal(dataRow, "TotalDebitSum");
                regReviewTotalsDto.TotalCreditSum = ReadDecimal(dataRow, "TotalCreditSum");
                regReviewTotalsDto.UnbalancedCount = ReadInt(dataRow, "UnbalancedCount");
            }
            LastTotals = regReviewTotalsDto;
            return regReviewTotalsDto;
        }

        /// <summary>
        /// Runs the lookup on a pool thread; the token is checked before and after the detail
        /// query.
        /// </summary>
        public Task<RegLinesDto> GetRegLinesAsync(int regHeadId, CancellationToken cancellationToken)
        {
            return Task.Run(() => LoadRegLines(regHeadId, cancellationToken), cancellationToken);
        }

        private static RegLinesDto LoadRegLines(int regHeadId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RegLinesDto regLinesDto = new RegLinesDto { Found = false, Lines = new List<RegLineDto>() };
            // A non-positive id returns Found = false without touching the database.
            if (regHeadId <= 0) return regLinesDto;
            DatabaseAccess db = new DatabaseAccess();
            CompatState compat = LoadCompatState(db);
            // This lookup both confirms the header exists and supplies its code; no row means
            // Found stays false and no lines are loaded.
            object obj = db.ExecuteScalar("SELECT COALESCE(RegHeadCode,'') AS RegHeadCode FROM reghead WHERE RegHead=@rh LIMIT 1", new MySqlParameter[] { new MySqlParameter("@rh", regHeadId) });
            if (obj == null || obj == DBNull.Value) return regLinesDto;
            regLinesDto.Found = true;
            regLinesDto.RegHeadCode = Convert.ToString(obj);
            string debitFcColumn = compat.HasRegMFC ? "ld.MFC" : "ld.MSA";
            string creditFcColumn = compat.HasRegDFC ? "ld.DFC" : "ld.DSA";
            // The line's own currency is preferred, then the header's; with neither column the SQL
            // selects NULL, which becomes ''.
            string currencyCode = compat.HasDetailCurrencyId ? "cur.Code" : compat.HasHeaderCurrencyId ? "curh.Code" : "NULL";
            string currencyJoin = compat.HasDetailCurrencyId ? " LEFT JOIN currency cur ON cur.Currency = ld.CurrencyId" : compat.HasHeaderCurrencyId ? " LEFT JOIN currency curh ON curh.Currency = h.CurrencyId" : string.Empty;
            DataTable detailTable = new DataTable();
            db.GetData("SELECT COALESCE(AC.Name,'') AS AName, COALESCE(AC.Code,'') AS APCode, " +
                "COALESCE(ld.Notes,'') AS LNotes, COALESCE(ld.Paperno,'') AS LPaperNo, " +
                "COALESCE(ld.MSA,0) AS Debit, COALESCE(ld.DSA,0) AS Credit, " +
                "COALESCE(" + debitFcColumn + ",0) AS DebitFC, COALESCE(" + creditFcColumn + ",0) AS CreditFC, " +
                "COALESCE(ld.RegType,0) AS LineType, COALESCE(" + currencyCode + ",'') AS CurrencyCode " +
                "FROM regdetail ld LEFT JOIN account AC ON ld.Account = AC.Account " +
                "LEFT JOIN reghead h ON h.RegHead = ld.RegHead" + currencyJoin +
                " WHERE ld.RegHead = @rh ORDER BY ld.RegDetail", new MySqlParameter[]
            {
                new MySqlParameter("@rh", regHeadId)
            }, detailTable);
            cancellationToken.ThrowIfCancellationRequested();
            // The cast holds because Lines was set to a List<RegLineDto> when the DTO was created.
            List<RegLineDto> lines = (List<RegLineDto>)(regLinesDto.Lines);
            foreach (DataRow row in detailTable.Rows)
            {
                lines.Add(new RegLineDto
                {
                    AccountCode = ReadString(row, "APCode"),
                    AccountName = ReadString(row, "AName"),
                    Notes = JournalNoteDisplay.Clean(ReadString(row, "LNotes")),
                    PaperNo = ReadString(row, "LPaperNo"),
                    Debit = ReadDecimal(row, "Debit"),
                    Credit = ReadDecimal(row, "Credit"),
                    DebitFC = ReadDecimal(row, "DebitFC"),
                    CreditFC = ReadDecimal(row, "CreditFC"),
                    LineType = ReadString(row, "LineType"),
                    CurrencyCode = ReadString(row, "CurrencyCode")
                });
            }
            regLinesDto.LinesCount = lines.Count;
            regLinesDto.DebitTotal = lines.Sum(item => item.Debit);
            regLinesDto.CreditTotal = lines.Sum(item => item.Credit);
            return regLinesDto;
        }

        private static MySqlParameter CloneParameter(MySqlParameter parameter)
        {
            return new MySqlParameter(parameter.ParameterName, parameter.Value);
        }

        /// <summary>
        /// DBNull gives 0. The column must exist in the table, because the DataRow indexer throws
        /// for an unknown name.
        /// </summary>
        private static int ReadInt(DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToInt32(row[column]);
            }
            return 0;
        }

        private static decimal ReadDecimal(DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToDecimal(row[column]);
            }
            return 0m;
        }

        private static string ReadString(DataRow row, string column)
        {
            if (row[column] != DBNull.Value)
            {
                return Convert.ToString(row[column]);
            }
            return string.Empty;
        }

        /// <summary>
        /// DBNull gives false; for numeric values Convert.ToBoolean returns true for any non-zero
        /// value.
        /// </summary>
        private static bool ReadBool(DataRow row, string column)
        {
            return row[column] != DBNull.Value && Convert.ToBoolean(row[column]);
        }
    }
}
