/*
 * Runs a paged, filtered and sorted search over voucher headers in MySQL, reports their matching
 * count and receipt and payment sums, and loads the detail lines of one header. BuildFilterSql
 * turns a SanadReviewQuery into a WHERE suffix and a parameter list. RunSearch passes that pair to
 * RunTotals first and to the page query second. The count clamps the page index. SQL text comes
 * from UiStrings fragments joined with BuildSourceSql. Each RunTotals call overwrites the
 * instance's last totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using static RalveDor.Classes.DaqiqCostCenterScope;
using UiStrings = Localization2.UiStrings;

namespace RalveDor
{
    /// <summary>
    /// Has no connection or command state of its own; every operation creates a new DatabaseAccess.
    /// The only mutable field is the cached last totals.
    /// </summary>
    public sealed class SanadReviewReadService : ISanadReviewReadService
    {
        /// <summary>
        /// SQL expression text for detail lines. The base-currency amount falls back to SbAmount
        /// when SbAmountBC is NULL.
        /// </summary>
        private const string DetailAmountBcExpr = "COALESCE(b.SbAmountBC, b.SbAmount)";
        private const string DetailAmountFcExpr = "b.SbAmountFC";
        private const string DetailCurrencyIdExpr = "b.CurrencyID";
        private const string DetailBaseCurrencyIdExpr = "b.BaseCurrencyID";
        /// <summary>
        /// A NULL exchange rate is read as 1, so the foreign and base amounts are treated as equal.
        /// </summary>
        private const string DetailRateExpr = "COALESCE(b.ExchangeRate, 1)";

        /// <summary>
        /// Case-insensitive map from caller sort names to SQL expressions. Only these expression
        /// texts are placed in ORDER BY; any other name falls back to b.ShDate in RunSearch.
        /// </summary>
        private static readonly Dictionary<string, string> SortWhitelist = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ShDate", "b.ShDate" },
            { "ShCode", "b.ShCode" },
            { "TotalAmount", "TotalAmount" },
            { "EntrySource", "COALESCE(q.EntrySource,'')" },
        };

        /// <summary>
        /// Overwritten by every RunTotals call, whether from SearchAsync or GetTotalsAsync, so it
        /// holds the totals of whichever call finished last.
        /// </summary>
        private SanadReviewTotalsDto _lastTotals = null;
        public SanadReviewTotalsDto LastTotals { get { return _lastTotals; } }

        /// <summary>
        /// Composes a source expression from UiStrings fragments. Ungrouped, it returns the value
        /// alone or wrapped with the fallback. Grouped, it builds a keyed grouping subquery under a
        /// table alias and adds the fallback branch only when one is given.
        /// </summary>
        internal static string BuildSourceSql(
            string valueExpression,
            string fallbackExpression,
            string alias,
            string aliasedExpression,
            string keyColumn,
            bool grouped)
        {
            // A blank value expression is replaced by a UiStrings default so the composed SQL
            // always has a value part.
            if (string.IsNullOrWhiteSpace(valueExpression))
                valueExpression = UiStrings.RP();

            if (!grouped)
            {
                if (string.IsNullOrWhiteSpace(fallbackExpression))
                    return valueExpression;
                return UiStrings.bSe() + fallbackExpression + UiStrings.jw() + valueExpression + ")";
            }

            // Blank alias, aliased expression and key each take a UiStrings default. A default
            // aliased expression is built from the chosen table alias.
            var tableAlias = string.IsNullOrWhiteSpace(alias) ? UiStrings.RP() : alias;
            var aliasedValue = string.IsNullOrWhiteSpace(aliasedExpression) ? UiStrings.bSe() + tableAlias + UiStrings.lO() : aliasedExpression;
            var key = string.IsNullOrWhiteSpace(keyColumn) ? UiStrings.Ro() : keyColumn;
            // The grouping fragment uses the key and the value expression twice each, so both must
            // be valid in the same subquery.
            var grouping = UiStrings.Lbz() + key + UiStrings.LCA() + valueExpression + UiStrings.LCa() + key + UiStrings.LCB() + valueExpression + UiStrings.CXF();

            // The two grouped forms differ only in whether the fallback expression is placed
            // before the grouping fragment and in the closing fragment.
            if (!string.IsNullOrWhiteSpace(fallbackExpression))
            {
                return UiStrings.LCb() + tableAlias + UiStrings.LCC() + aliasedValue + UiStrings.LCc() + tableAlias +
                    UiStrings.LCD() + fallbackExpression + UiStrings.jw() + grouping + UiStrings.aYB();
            }

            return UiStrings.LCb() + tableAlias + UiStrings.LCC() + aliasedValue + UiStrings.LCc() + tableAlias +
                UiStrings.LCd() + grouping + UiStrings.axz();
        }

        /// <summary>
        /// Produces the grouped source join shared by the totals query and the page query, so both
        /// are filtered over the same joined rows.
        /// </summary>
        private static string BuildSourceJoinSql()
        {
            var source = UiStrings.Doi() +
                BuildSourceSql(UiStrings.LCF(), UiStrings.LCf(), UiStrings.LCG(), UiStrings.LCg(), UiStrings.LNh(), true) + ")";
            return UiStrings.LNI() + source + UiStrings.LNi();
        }

        /// <summary>
        /// Adds one AND clause and its matching parameters for each filter that is set. Returns an
        /// empty string when none is set, or a suffix starting with " AND " for appending to an
        /// existing WHERE. Aliases b, pl and q must exist in the SQL this is appended to.
        /// </summary>
        private static string BuildFilterSql(SanadReviewQuery query, List<MySqlParameter> parameters)
        {
            var parts = new List<string>();
            if (query.DateFrom.HasValue)
            {
                parts.Add("b.ShDate >= @DateFrom");
                parameters.Add(new MySqlParameter("@DateFrom", query.DateFrom.Value.Date));
            }
            if (query.DateTo.HasValue)
            {
                parts.Add("b.ShDate < @DateToExclusive");
                // The bound is the start of the day after DateTo's date, minus one tick, compared
                // with <, so the time of day in DateTo is ignored.
                parameters.Add(new MySqlParameter("@DateToExclusive", query.DateTo.Value.Date.AddDays(1).AddTicks(-1)));
            }
            if (query.AccountId.HasValue)
            {
                // Matches a header when one of its own body lines has the account, or when a body
                // line reached through tbl_SanadRef has it.
                parts.Add("(EXISTS (SELECT 1 FROM tbl_SanadBody pb_filter WHERE pb_filter.ShID = b.ShID AND pb_filter.AccountID = @AccId) OR EXISTS (SELECT 1 FROM tbl_SanadRef srf WHERE srf.ShID = b.ShID AND EXISTS (SELECT 1 FROM tbl_SanadBody bf WHERE bf.SbID = srf.SbID AND bf.AccountID = @AccId)))");
                parameters.Add(new MySqlParameter("@AccId", query.AccountId.Value));
            }
            if (query.CashBoxId.HasValue)
            {
                // Matches on the header-level cash box, or on the cash box of any body line linked
                // through tbl_SanadRef.
                parts.Add("(pl.CashBoxID = @CbId OR EXISTS (SELECT 1 FROM tbl_SanadRef srf2 INNER JOIN tbl_SanadBody bf2 ON bf2.SbID = srf2.SbID WHERE srf2.ShID = b.ShID AND bf2.CashboxID = @CbId))");
                parameters.Add(new MySqlParameter("@CbId", query.CashBoxId.Value));
            }
            if (query.UserId.HasValue)
            {
                parts.Add("b.UserID = @UID");
                parameters.Add(new MySqlParameter("@UID", query.UserId.Value));
            }

            // The center filter goes through EnforceNullable first. Only a positive result adds a
            // clause, so zero or a null result leaves centers unfiltered.
            var cidCc = EnforceNullable(query.CenterId, "فیلتر مرکز هزینه");
            if (cidCc.HasValue && cidCc.Value > 0)
            {
                parts.Add("(pl.CenterID = @Cid OR EXISTS (SELECT 1 FROM tbl_SanadRef srf4 INNER JOIN tbl_SanadBody bf4 ON bf4.SbID = srf4.SbID WHERE srf4.ShID = b.ShID AND bf4.CenterID = @Cid))");
                parameters.Add(new MySqlParameter("@Cid", cidCc.Value));
            }
            if (query.ShType.HasValue)
            {
                parts.Add("b.ShType = @ShType");
                parameters.Add(new MySqlParameter("@ShType", query.ShType.Value));
            }
            if (!string.IsNullOrWhiteSpace(query.ShCode))
            {
                // Backslash is doubled before % and _ are escaped, so the added escape characters
                // are not doubled again. For example, "10_A" becomes the pattern "%10\_A%", a
                // substring match with a literal underscore.
                var escaped = query.ShCode.Trim()
                    .Replace("\\", "\\\\")
                    .Replace("%", "\\%")
                    .Replace("_", "\\_");
                parts.Add("b.ShCode LIKE @ShCodeLike ESCAPE '\\\\'");
                parameters.Add(new MySqlParameter("@ShCodeLike", "%" + escaped + "%"));
            }
            // A SettlementInvoiceId of zero or below adds no clause, so it behaves the same as no
            // value.
            if (query.SettlementInvoiceId.HasValue)
            {
                if (query.SettlementInvoiceId.Value > 0)
                {
                    // Matches invoices attached directly to the header, or attached to body lines
                    // linked through tbl_SanadRef.
                    parts.Add(@"(EXISTS (SELECT 1 FROM tbl_SanadBodyInv sbi_flt WHERE sbi_flt.ShID = b.ShID AND sbi_flt.InvID = @SetInvFltId) OR EXISTS (SELECT 1 FROM tbl_SanadRef srf_flt INNER JOIN tbl_SanadBodyInv sbi_flt2 ON sbi_flt2.SbID = srf_flt.SbID WHERE srf_flt.ShID = b.ShID AND sbi_flt2.InvID = @SetInvFltId))");
                    parameters.Add(new MySqlParameter("@SetInvFltId", query.SettlementInvoiceId.Value));
                }
            }

            if (!string.IsNullOrWhiteSpace(query.EntrySource))
            {
                parts.Add("COALESCE(q.EntrySource,'')=@EntrySource");
                parameters.Add(new MySqlParameter("@EntrySource", query.EntrySource.Trim()));
            }

            if (query.ShIds != null && query.ShIds.Count > 0)
            {
                var idNames = new List<string>();
                var idIndex = 0;
                // Non-positive and duplicate ids are dropped. Each kept id gets its own parameter,
                // @ShId0, @ShId1 and so on. If no id survives, no IN clause is added and the list
                // does not narrow the result.
                foreach (var id in query.ShIds.Where(shId => shId > 0).Distinct())
                {
                    var name = "@ShId" + idIndex++;
                    idNames.Add(name);
                    parameters.Add(new MySqlParameter(name, id));
                }

                if (idNames.Count > 0)
                    parts.Add("b.ShID IN (" + string.Join(",", idNames) + ")");
            }

            return parts.Count == 0 ? "" : " AND " + string.Join(" AND ", parts);
        }

        /// <summary>کپی پارامتر برای استفاده در دو کوئری متوالی (داده + جمع).</summary>
        private static MySqlParameter CloneParam(MySqlParameter p)
        {
            // Builds a new object from only the name and value, so each GetData call gets its own
            // instances. This lets one filter list serve the totals query and then the page query.
            return new MySqlParameter(p.ParameterName, p.Value);
        }

        /// <summary>خواندن ایمن عدد از DataRow با پشتیبانی DBNull.</summary>
        internal static int GetInt(DataRow r, string col)
        {
            // A NULL column reads as 0, so it cannot be told apart from a stored zero.
            return r[col] != DBNull.Value ? Convert.ToInt32(r[col]) : 0;
        }

        /// <summary>خواندن ایمن decimal از DataRow با پشتیبانی DBNull.</summary>
        internal static decimal GetDecimal(DataRow r, string col)
        {
            return r[col] != DBNull.Value ? Convert.ToDecimal(r[col]) : 0m;
        }

        /// <summary>خواندن ایمن متن از DataRow با پشتیبانی DBNull.</summary>
        internal static string GetString(DataRow r, string col)
        {
            return r[col] != DBNull.Value ? Convert.ToString(r[col]) : "";
        }

        /// <summary>
        /// Rejects a null query before scheduling. The token can cancel the task before it starts,
        /// and RunSearch also checks it between queries.
        /// </summary>
        public Task<PagedResult<SanadReviewRowDto>> SearchAsync(SanadReviewQuery query, CancellationToken cancellationToken)
        {
            if (query == null) throw new ArgumentNullException("query");
            return Task.Run(() => RunSearch(query, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Builds its own filter and parameters and runs only the totals query. As a side effect it
        /// updates LastTotals.
        /// </summary>
        public Task<SanadReviewTotalsDto> GetTotalsAsync(SanadReviewQuery query, CancellationToken cancellationToken)
        {
            if (query == null) throw new ArgumentNullException("query");
            return Task.Run(delegate
            {
                var cl = new DatabaseAccess();
                var ps = new List<MySqlParameter>();
                var filter = SanadReviewReadService.BuildFilterSql(query, ps);
                return RunTotals(cl, filter, ps);
            }, cancellationToken);
        }

        /// <summary>
        /// Runs the totals query first because its count sets the valid page range and TotalCount.
        /// It then runs the page query with the same filter.
        /// </summary>
        private PagedResult<SanadReviewRowDto> RunSearch(SanadReviewQuery query, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cls = new DatabaseAccess();

            // A page size of zero or below becomes 1, which keeps the page-index division below
            // from dividing by zero.
            int ps = Math.Max(1, query.PageSize);
            var pList = new List<MySqlParameter>();
            var filter = BuildFilterSql(query, pList);
            var totals = RunTotals(cls, filter, pList);

            cancellationToken.ThrowIfCancellationRequested();

            // Clamps the page index to the last existing page. With 45 matches and size 20, maxIdx
            // is 44/20 = 2, so PageIndex 5 becomes 2 and the offset is 40. With no matches, the
            // index is 0.
            int maxIdx = Math.Max(0, (totals.MatchingCount - 1) / ps);
            int pi = Math.Max(0, Math.Min(query.PageIndex, maxIdx));

            string sortCol;
            if (string.IsNullOrWhiteSpace(query.SortField) || !SortWhitelist.TryGetValue(query.SortField.Trim(), out sortCol))
                sortCol = "b.ShDate";
            // With no sort field the order is always DESC on b.ShDate, whatever SortDescending
            // says. An unknown field still uses the requested direction on b.ShDate.
            string sortDirection = string.IsNullOrWhiteSpace(query.SortField) || query.SortDescending ? "DESC" : "ASC";

            // The direction appears twice because the UiStrings template has two ORDER BY slots.
            // The last two arguments are the LIMIT and the offset.
            string sql = string.Format(UiStrings.LNP(), new object[]
            {
                SanadTypePolicy.BuildTypeSqlCase("b"),
                UiStrings.Nh(),
                UiStrings.LNQ(),
                UiStrings.LNq(),
                UiStrings.LMl(),
                BuildSourceJoinSql(),
                filter,
                sortCol,
                sortDirection,
                sortDirection,
                ps,
                pi * ps
            });

            var table = new DataTable();
            cls.GetData(sql, pList.Select(CloneParam).ToArray(), table);
            cancellationToken.ThrowIfCancellationRequested();

            var list = new List<SanadReviewRowDto>(table.Rows.Count);
            foreach (DataRow r in table.Rows)
            {
                list.Add(new SanadReviewRowDto
                {
                    ShId = GetInt(r, "ShID"),
                    ShRef = r["ShID"] == DBNull.Value ? 0 : Convert.ToInt64(r["ShID"]),
                    ShCode = GetString(r, "ShCode"),
                    ShNoPaper = GetString(r, "ShNoPaper"),
                    ShDate = r["ShDate"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(r["ShDate"]) : null,
                    ShType = GetInt(r, "ShType"),
                    ShTypeName = GetString(r, "ShTypeName"),
                    CashBoxName = GetString(r, "CashBoxName"),
                    UserName = GetString(r, "UserName"),
                    Notes = GetString(r, "Notes"),
                    TotalAmount = GetDecimal(r, "TotalAmount"),
                    TotalAmountFC = GetDecimal(r, "TotalAmountFC"),
                    CurrencyCode = GetString(r, "CurrencyCode"),
                    DocumentRate = GetDecimal(r, "DocumentRate"),
                    EntrySource = GetString(r, "EntrySource"),
                    HasSettlementLinks = GetInt(r, "HasSettlementLinks") != 0,
                    DetailsCount = GetInt(r, "DetailsCount")
                });
            }

            return new PagedResult<SanadReviewRowDto>
            {
                Items = list,
                TotalCount = totals.MatchingCount,
                PageIndex = pi,
                PageSize = ps
            };
        }

        /// <summary>
        /// Reads only the first row of the aggregate query. With no row, the counts and sums stay
        /// at their defaults.
        /// </summary>
        private SanadReviewTotalsDto RunTotals(DatabaseAccess cls, string filter, List<MySqlParameter> pList)
        {
            string sql = UiStrings.LNS() + BuildSourceJoinSql() + filter + UiStrings.axF();

            var dt = new DataTable();
            cls.GetData(sql, pList.Select(CloneParam).ToArray(), dt);

            var dto = new SanadReviewTotalsDto();
            if (dt.Rows.Count > 0)
            {
                var r = dt.Rows[0];
                dto.MatchingCount = GetInt(r, "MatchingCount");
                dto.ReceiptSum = GetDecimal(r, "ReceiptSum");
                dto.PaymentSum = GetDecimal(r, "PaymentSum");
            }
            _lastTotals = dto;
            return dto;
        }

        /// <summary>
        /// Returns Found = false with no lines when shId is not positive or no header has that id.
        /// Otherwise it loads the lines and fills the count and total.
        /// </summary>
        public Task<SanadLinesDto> GetSanadLinesAsync(int shId, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var dto = new SanadLinesDto { Found = false, Lines = new List<SanadLineDto>() };
                if (shId <= 0)
                    return dto;

                var cls = new DatabaseAccess();
                // The header lookup comes before the lines query, so a missing header is reported
                // without a lines query being run.
                var hdr = cls.ExecuteScalar(
                    "SELECT ShCode FROM tbl_SanadHead WHERE ShID = @Id LIMIT 1",
                    new[] { new MySqlParameter("@Id", shId) });
                if (hdr == null || hdr == DBNull.Value)
                    return dto;

                dto.Found = true;
                dto.ShCode = Convert.ToString(hdr);

                // Uses the same grouped source arguments as BuildSourceJoinSql. The template
                // expects the header id in @Id.
                var source = BuildSourceSql(UiStrings.LCF(), UiStrings.LCf(), UiStrings.LCG(), UiStrings.LCg(), UiStrings.LNh(), true);
                var linesSql = UiStrings.LNU() + source + UiStrings.LNu();
                var detTable = new DataTable();
                cls.GetData(linesSql, new[] { new MySqlParameter("@Id", shId) }, detTable);
                cancellationToken.ThrowIfCancellationRequested();

                // The cast holds because Lines was set to a List when the object was created
                // above.
                var lines = (List<SanadLineDto>)dto.Lines;
                foreach (DataRow r in detTable.Rows)
                {
                    lines.Add(new SanadLineDto
                    {
                        AccountName = GetString(r, "AccountName"),
                        Amount = GetDecimal(r, "detail_amount"),
                        AmountFC = GetDecimal(r, "detail_amount_fc"),
                        Notes = GetString(r, "Notes"),
                        CurrencyCode = GetString(r, "CurrencyCode")
                    });
                }

                dto.LinesCount = lines.Count;
                // AmountTotal sums only the base-currency Amount of each line, not AmountFC.
                dto.AmountTotal = lines.Sum(line => line.Amount);
                return dto;
            }, cancellationToken);
        }

        /// <summary>
        /// Loads the same grouped line source into a raw DataTable with a different leading
        /// fragment. It takes no cancellation token and returns an empty table when shId is not
        /// positive.
        /// </summary>
        internal static DataTable LoadLinesTable(int shId)
        {
            var dt = new DataTable();
            if (shId <= 0)
                return dt;

            var cls = new DatabaseAccess();
            var source = BuildSourceSql(UiStrings.LCF(), UiStrings.LCf(), UiStrings.LCG(), UiStrings.LCg(), UiStrings.LNh(), true);
            var sql = UiStrings.LNV() + source + UiStrings.LNu();
            cls.GetData(sql, new[] { new MySqlParameter("@Id", shId) }, dt);
            return dt;
        }
    }
}
