/*
 * Builds and runs read-only MySQL queries for an invoice review report: a paged list of invoices
 * with paid, remaining and foreign-currency amounts, footer totals, and the detail lines of one
 * invoice. Each public entry point runs its work on the thread pool, opens its own DatabaseAccess,
 * and reads a process-wide snapshot of which optional columns and tables exist. That snapshot
 * decides which SQL fragments are assembled. SQL text is stitched together from UiStrings
 * fragments, the settlement aggregate subquery and a paid-status CASE, while filter values travel
 * only as MySqlParameter objects built by BuildWhere. Search runs the totals query first so it can
 * clamp the requested page before fetching rows, and ComputeTotals keeps its latest result for
 * LastTotals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Localization2;

namespace RalveDor
{
    /// <summary>
    /// Read-only SQL provider for the invoice-review report.
    /// Contains NO WinForms references and NO session access (receives DTOs).
    /// </summary>
    public sealed class InvoiceReviewReadService : IInvoiceReviewReadService
    {
        private const decimal Eps = 0.000001m;
        /// <summary>Whitelisted ORDER BY columns to block SQL injection via SortField.</summary>
        private static readonly Dictionary<string, string> SortWhitelist = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "InvoiceDate", "m.InvoiceDate" },
            { "InvoiceCode", "m.InvoiceNumber" },
            { "AccountName", "m.AccountID" },
            { "CashBoxName", "m.CashBox" },
            { "TotalAmount", "m.TotalAmount" },
            { "PaidAmount", "m.PaidAmount" },
            { "RemainingAmount", "m.RemainingAmount" }
        };
        /// <summary>Cache of detected schema capabilities, cleared when the database context changes.</summary>
        private static SchemaCapabilities _compat;
        /// <summary>
        /// Guards both the lazy fill in LoadCompatFlags and the reset callback, so a reset cannot
        /// interleave with a half-built snapshot being published.
        /// </summary>
        private static readonly object _compatLock = new object();

        /// <summary>
        /// Runs once per process. It registers a callback with the database context that drops the
        /// cached snapshot, so the next LoadCompatFlags call probes the schema of the new database
        /// again instead of reusing flags from the old one.
        /// </summary>
        static InvoiceReviewReadService()
        {
            MelroliaDatabaseContext.Register(UiStrings.InvoiceReviewCompatKey(), () => { lock (_compatLock) { _compat = null; } });
        }

        /// <summary>
        /// Each flag records the outcome of one probe for a column or table, or of a short chain of
        /// probes. Query builders read these flags to choose between a real column and a literal
        /// fallback such as 0, 1 or NULL.
        /// </summary>
        internal sealed class SchemaCapabilities
        {
            public bool HasCurrencyId, HasBaseCurrencyId, HasExchangeRate, HasCurrencyRate, HasRiminingFC,
                        HasTotalAmountFC, HasOriginInvoiceId, HasSettPaidBC, HasSettDiscountBC, HasSettPaidFC,
                        HasSettDiscountFC, HasSettPaidInvoiceFC, HasSettDiscountInvoiceFC, HasSettFxDiffBC,
                        HasRegsHeader, HasRegHeadRef, HasRegHeadId, HasRegHeadCode, HasCenterId, HasDetailCostBC,
                        HasInstallmentTables, HasPaymentSplitsTable;
        }

        /// <summary>
        /// Probes the schema once and caches the result in the static field. The check before the
        /// lock returns the cached snapshot without locking, and the check inside the lock keeps
        /// two threads that miss together from both probing. The snapshot is published only after
        /// every flag is filled in. The db argument is used only when probing actually happens.
        /// </summary>
        internal static SchemaCapabilities LoadCompatFlags(DatabaseAccess db)
        {
            if (_compat != null) return _compat;
            lock (_compatLock)
            {
                if (_compat != null) return _compat;
                var mc = new MultiCurrencyDbCompat(db);
                var snap = new SchemaCapabilities();
                snap.HasCurrencyId = mc.ColumnExists("tblinvoicesmaster", "CurrencyID");
                snap.HasBaseCurrencyId = mc.ColumnExists("tblinvoicesmaster", "BaseCurrencyID");
                snap.HasExchangeRate = mc.ColumnExists("tblinvoicesmaster", "ExchangeRate");
                snap.HasCurrencyRate = mc.ColumnExists("tblinvoicesmaster", "CurrencyRate");
                snap.HasRiminingFC = mc.ColumnExists("tblinvoicesmaster", "RiminingFC");
                snap.HasTotalAmountFC = mc.ColumnExists("tblinvoicesmaster", "TotalAmountFC");
                snap.HasOriginInvoiceId = mc.ColumnExists("tblinvoicesmaster", "OriginInvoiceID");
                snap.HasSettPaidBC = mc.ColumnExists("tblsettlementdetails", "PaidBaseCurrency");
                snap.HasSettDiscountBC = mc.ColumnExists("tblsettlementdetails", "discountBaseCurrency");
                snap.HasSettPaidFC = mc.ColumnExists("tblsettlementdetails", "PaidForeignCurrency");
                snap.HasSettDiscountFC = mc.ColumnExists("tblsettlementdetails", "discountForeignCurrency");
                snap.HasSettPaidInvoiceFC = mc.ColumnExists("tblsettlementdetails", "PaidInvoiceCurrency");
                snap.HasSettDiscountInvoiceFC = mc.ColumnExists("tblsettlementdetails", "discountInvoiceCurrency");
                snap.HasSettFxDiffBC = mc.ColumnExists("tblsettlementdetails", "CurrencyExchangeDifferenceBaseCurrency");
                snap.HasCenterId = mc.ColumnExists("tblinvoicesmaster", "CenterID");
                snap.HasDetailCostBC = mc.ColumnExists("tblinvoicesdetails", "CompanyCostValueBC");
                snap.HasRegsHeader = mc.TableExists("tblregheadsdetails");
                // The && short-circuits, so when tblregheadsdetails is missing its three column
                // flags are false and those columns are not probed at all.
                snap.HasRegHeadRef = snap.HasRegsHeader && mc.ColumnExists("tblregheadsdetails", "RegHeadRef");
                snap.HasRegHeadId = snap.HasRegsHeader && mc.ColumnExists("tblregheadsdetails", "ID");
                snap.HasRegHeadCode = snap.HasRegsHeader && mc.ColumnExists("tblregheadsdetails", "DocumentNumber");
                // Installment counts need both plan tables, so the flag is true only when both
                // exist.
                snap.HasInstallmentTables = mc.TableExists("tblpaymentplans") && mc.TableExists("tblpaymentplandetails");
                snap.HasPaymentSplitsTable = mc.TableExists("tblpaymentsplits");
                _compat = snap;
                return snap;
            }
        }

        /// <summary>
        /// Chooses the per-invoice rate column, preferring ExchangeRate over CurrencyRate. NULLIF
        /// turns a stored 0 into NULL and COALESCE then yields 1, so a rate of 0 or NULL acts as 1
        /// and a rate of 3.75 passes through unchanged. When neither column exists, the literal 1
        /// is used.
        /// </summary>
        internal static string RateExpression(SchemaCapabilities c)
        {
            if (c.HasExchangeRate) return "COALESCE(NULLIF(m.ExchangeRate,0),1)";
            if (c.HasCurrencyRate) return "COALESCE(NULLIF(m.CurrencyRate,0),1)";
            return "1";
        }

        /// <summary>Settlement aggregate subquery. Columns: SettlementVoucherID, TotalPaidBC,
        /// TotalDiscountBC, TotalPaidInvoice, TotalDiscountInvoice, TotalFxDiffBC.</summary>
        internal static string SettlementExpression(SchemaCapabilities c)
        {
            // When the base-currency columns are absent, the plain amount columns are used
            // instead. Invoice-currency sums prefer the invoice-currency column, then the
            // foreign-currency one, and fall back to the literal 0. This way the subquery always
            // exposes the same six columns.
            string pBC = c.HasSettPaidBC ? "PaidBaseCurrency" : "PaidAmount";
            string dBC = c.HasSettDiscountBC ? "discountBaseCurrency" : "discountAmount";
            string pFCinv = c.HasSettPaidInvoiceFC ? "PaidInvoiceCurrency" : (c.HasSettPaidFC ? "PaidForeignCurrency" : "0");
            string dFCinv = c.HasSettDiscountInvoiceFC ? "discountInvoiceCurrency" : (c.HasSettDiscountFC ? "discountForeignCurrency" : "0");
            string fxd = c.HasSettFxDiffBC ? "CurrencyExchangeDifferenceBaseCurrency" : "0";
            // Grouping by SettlementVoucherID yields one row per voucher under the alias a.
            // Callers join against that alias instead of summing settlement lines themselves.
            return
                "(SELECT SettlementVoucherID, SUM(" + pBC + ") AS TotalPaidBC, SUM(" + dBC + ") AS TotalDiscountBC, " +
                "SUM(" + pFCinv + ") AS TotalPaidInvoice, SUM(" + dFCinv + ") AS TotalDiscountInvoice, " +
                "SUM(" + fxd + ") AS TotalFxDiffBC " +
                "FROM tblsettlementdetails GROUP BY SettlementVoucherID) a";
        }

        /// <summary>Builds the amount expressions of the base select. Returns the foreign-currency amount expression;
        /// outputs the base-currency amount expression and the paid-status CASE expression.</summary>
        internal static string BuildBaseSelect(SchemaCapabilities c, out string baseAmountExpression, out string paidStatusExpression)
        {
            // The rate expression is inserted twice into the rate factor. Every foreign-currency
            // branch below reuses this one composed factor.
            string rate = RateExpression(c);
            string rateFactor = UiStrings.ExpressionOpen() + rate + UiStrings.RateFactorJoin() + rate + UiStrings.ExpressionClose();
            // The stronger currency check is used only when both CurrencyID and BaseCurrencyID
            // exist. Otherwise a default check fragment is used, and every CASE below branches on
            // whichever check was chosen.
            string currencyCheck = c.HasCurrencyId && c.HasBaseCurrencyId ? UiStrings.CurrencyCheckWithBase() : UiStrings.CurrencyCheckDefault();
            string paidBase = UiStrings.PaidBaseSql();
            string discountBase = UiStrings.DiscountBaseSql();
            string paidInvoice = UiStrings.PaidInvoiceSql();
            // The paid amount in base currency is a CASE built from the settlement paid and
            // discount sums, the invoice-currency paid sum and the rate factor. It is reused
            // verbatim inside the foreign paid expression and the status checks, so a change here
            // affects all of them.
            string paidBaseExpr = UiStrings.ExpressionOpen() + currencyCheck + UiStrings.PaidBaseCaseStart() + paidBase + UiStrings.MinusSeparator() + discountBase
                + UiStrings.PaidBaseCaseMiddle() + paidBase + UiStrings.PayTypeSeparator() + discountBase + UiStrings.PaidBaseCaseInvoice() + paidInvoice
                + UiStrings.PaidBaseCaseRate() + rateFactor + UiStrings.PaidBaseCaseElse() + paidBase + UiStrings.ExpressionClose();
            // The foreign paid amount nests the whole base paid expression in two branches, so the
            // generated SQL grows with each layer. Keep the fragments balanced when editing.
            string paidForeignExpr = UiStrings.ExpressionOpen() + currencyCheck + UiStrings.PaidForeignCaseStart() + rateFactor + UiStrings.PaidForeignCaseMiddle() + paidBaseExpr
                + UiStrings.PaidForeignCaseRate() + rateFactor + UiStrings.PaidForeignCaseInvoice() + paidInvoice + UiStrings.PaidForeignCaseInvoiceRepeat() + paidInvoice
                + UiStrings.PaidForeignCaseElse() + paidBaseExpr + UiStrings.PaidForeignCaseEnd();
            string remainingBase = UiStrings.RemainingBaseSql();
            // When the stored RiminingFC column exists, it is used directly. Otherwise the foreign
            // remaining amount is derived from the base remaining amount and the rate factor under
            // the currency check.
            string remainingForeign = c.HasRiminingFC
                ? UiStrings.RemainingForeignSql()
                : UiStrings.ExpressionOpen() + currencyCheck + UiStrings.RemainingForeignCaseStart() + remainingBase + UiStrings.RemainingForeignDivide() + rateFactor
                  + UiStrings.RemainingForeignCaseElse() + remainingBase + UiStrings.ExpressionClose();
            // This base amount expression is what ComputeTotals sums. The foreign one returned
            // below is used only in the row select.
            baseAmountExpression = UiStrings.AmountPartStart() + remainingBase + UiStrings.AmountPartMinus() + paidBaseExpr + UiStrings.AmountPartEnd();
            string foreignAmountExpression = UiStrings.AmountPartStart() + remainingForeign + UiStrings.AmountPartMinus() + paidForeignExpr + UiStrings.AmountPartEnd();
            // The status amount takes the foreign amount when the currency check holds and the
            // base amount otherwise, so invoices in either currency are classified against their
            // own amounts.
            string statusAmount = UiStrings.StatusAmountStart() + currencyCheck + UiStrings.StatusAmountForeign() + foreignAmountExpression
                + UiStrings.StatusAmountElse() + baseAmountExpression + UiStrings.StatusAmountEnd();
            string paidCheck = UiStrings.StatusCheckStart() + paidBaseExpr + UiStrings.MinusSeparator() + paidBase + UiStrings.StatusCheckEnd();
            string discountCheck = UiStrings.StatusCheckStart() + discountBase + UiStrings.StatusCheckEnd();
            // Fills the status format with the status amount twice, the discount check, the paid
            // check and the codes 4, 1, 2 and 0. The filter in BuildWhere and the row mapping in
            // Search both rely on exactly these codes.
            paidStatusExpression = string.Format(UiStrings.PaidStatusCaseFormat(), statusAmount, discountCheck, 4, statusAmount, 1, paidCheck, 2, 0);
            return foreignAmountExpression;
        }

        /// <summary>
        /// Appends one condition and its matching parameters for each filter that is set. Each
        /// condition text comes from UiStrings, so values never enter the SQL text, and the
        /// caller's parameter list is filled in the same order the conditions are added. It returns
        /// an empty string when no filter applies, so callers can always append the result after
        /// their FROM clause.
        /// </summary>
        private static string BuildWhere(InvoiceReviewQuery query, SchemaCapabilities cap, string paidStatusExpression, List<MySqlParameter> parameters)
        {
            var conditions = new List<string>();
            if (query.DateFrom.HasValue)
            {
                conditions.Add(UiStrings.DateFromCondition());
                // Only the date part is kept, so a DateFrom with a time still starts at midnight.
                parameters.Add(new MySqlParameter(UiStrings.DateFromParameter(), query.DateFrom.Value.Date));
            }
            if (query.DateTo.HasValue)
            {
                conditions.Add(UiStrings.DateToCondition());
                // Makes the upper bound inclusive for the whole day. A DateTo of any time on a day
                // becomes that day at 23:59:59.9999999, one tick before the next midnight.
                parameters.Add(new MySqlParameter(UiStrings.DateToParameter(), query.DateTo.Value.Date.AddDays(1).AddTicks(-1)));
            }
            if (!string.IsNullOrWhiteSpace(query.ReceiptNo))
            {
                conditions.Add(UiStrings.ReceiptNoCondition());
                // Receipt number, invoice code and customer name are wrapped in the wildcard on
                // both sides after trimming, so they match as substrings. InvoiceRef below is
                // trimmed but matched without wildcards.
                parameters.Add(new MySqlParameter(UiStrings.ReceiptNoParameter(), UiStrings.LikeWildcard() + query.ReceiptNo.Trim() + UiStrings.LikeWildcard()));
            }
            if (!string.IsNullOrWhiteSpace(query.InvoiceCode))
            {
                conditions.Add(UiStrings.InvoiceCodeCondition());
                parameters.Add(new MySqlParameter(UiStrings.InvoiceCodeParameter(), UiStrings.LikeWildcard() + query.InvoiceCode.Trim() + UiStrings.LikeWildcard()));
            }
            if (!string.IsNullOrWhiteSpace(query.InvoiceRef))
            {
                conditions.Add(UiStrings.InvoiceRefCondition());
                parameters.Add(new MySqlParameter(UiStrings.InvoiceRefParameter(), query.InvoiceRef.Trim()));
            }
            if (query.AccountId.HasValue)
            {
                conditions.Add(UiStrings.AccountCondition());
                parameters.Add(new MySqlParameter(UiStrings.AccountParameter(), query.AccountId.Value));
            }
            if (!string.IsNullOrWhiteSpace(query.CustomerName))
            {
                conditions.Add(UiStrings.CustomerNameCondition());
                parameters.Add(new MySqlParameter(UiStrings.CustomerNameParameter(), UiStrings.LikeWildcard() + query.CustomerName.Trim() + UiStrings.LikeWildcard()));
            }
            // A cash box id of 0 or below is treated as no filter. When the payment-splits table
            // exists, the condition is checked through splits instead of vouchers.
            if (query.CashBoxId.HasValue && query.CashBoxId.Value > 0)
            {
                conditions.Add(cap.HasPaymentSplitsTable ? UiStrings.CashBoxSplitsCondition() : UiStrings.CashBoxVouchersCondition());
                parameters.Add(new MySqlParameter(UiStrings.CashBoxParameter(), query.CashBoxId.Value));
            }
            if (query.UserId.HasValue)
            {
                conditions.Add(UiStrings.UserCondition());
                parameters.Add(new MySqlParameter(UiStrings.UserParameter(), query.UserId.Value));
            }
            if (query.InvoiceType.HasValue)
            {
                conditions.Add(UiStrings.InvoiceTypeCondition());
                parameters.Add(new MySqlParameter(UiStrings.InvoiceTypeParameter(), query.InvoiceType.Value));
            }
            if (query.PayType.HasValue)
            {
                conditions.Add(UiStrings.PayTypeCondition());
                parameters.Add(new MySqlParameter(UiStrings.PayTypeParameter(), query.PayType.Value));
            }
            // Only positive ids are kept, and duplicates are dropped. Each survivor gets its own
            // numbered parameter: {5, 0, 5, 9} produces two parameters with suffixes 0 and 1 and
            // an IN list of those two names. If nothing survives, no condition is added, so a list
            // of only zeros does not filter at all.
            if (query.InvoiceIds != null && query.InvoiceIds.Count > 0)
            {
                var idParams = new List<string>();
                int index = 0;
                foreach (int id in query.InvoiceIds.Where(x => x > 0).Distinct())
                {
                    string name = UiStrings.InvoiceIdParameterPrefix() + (index++).ToString();
                    idParams.Add(name);
                    parameters.Add(new MySqlParameter(name, id));
                }
                if (idParams.Count > 0)
                    conditions.Add(UiStrings.InvoiceIdsInStart() + string.Join(UiStrings.InListSeparator(), idParams) + UiStrings.InListEnd());
            }
            // The requested center first passes through the cost-center scope, which may replace
            // it. The filter is then applied only when the result is positive and
            // tblinvoicesmaster has a CenterID column.
            int? centerId = MelroliaCostCenterScope.EnforceNullable(query.CenterId, UiStrings.InvoiceReviewScopeKey());
            if (centerId.HasValue && centerId.Value > 0 && cap.HasCenterId)
            {
                conditions.Add(UiStrings.CenterCondition());
                parameters.Add(new MySqlParameter(UiStrings.CenterParameter(), centerId.Value));
            }
            // Statuses 1 to 4 each get their own comparison fragment against the paid-status
            // expression. Any other value falls to a shared fragment.
            if (query.PaidStatus.HasValue)
            {
                switch (query.PaidStatus.Value)
                {
                    case 1:
                        conditions.Add(UiStrings.StatusConditionStart() + paidStatusExpression + UiStrings.StatusCode1Condition());
                        break;
                    case 4:
                        conditions.Add(UiStrings.StatusConditionStart() + paidStatusExpression + UiStrings.StatusCode4Condition());
                        break;
                    case 2:
                        conditions.Add(UiStrings.StatusConditionStart() + paidStatusExpression + UiStrings.StatusCode2Condition());
                        break;
                    case 3:
                        conditions.Add(UiStrings.StatusConditionStart() + paidStatusExpression + UiStrings.StatusCode3Condition());
                        break;
                    default:
                        conditions.Add(UiStrings.StatusConditionStart() + paidStatusExpression + UiStrings.StatusOtherCondition());
                        break;
                }
            }
            if (conditions.Count <= 0) return string.Empty;
            return UiStrings.WhereKeyword() + string.Join(UiStrings.AndSeparator(), conditions);
        }

        private PagedResult<InvoiceReviewRowDto> Search(InvoiceReviewQuery query, System.Threading.CancellationToken cancellationToken)
        {
            // Checks are placed before and between the two round trips, so a cancelled request
            // stops before the next query instead of mid-query.
            cancellationToken.ThrowIfCancellationRequested();

            var db = new DatabaseAccess();
            var cap = LoadCompatFlags(db);

            // A page size of 0 or below becomes 1, which keeps the page arithmetic below from
            // dividing by zero.
            int pageSize = Math.Max(1, query.PageSize);
            string baseAmountExpression, paidStatusExpression;
            string foreignAmountExpression = BuildBaseSelect(cap, out baseAmountExpression, out paidStatusExpression);
            var parameters = new List<MySqlParameter>();
            string where = BuildWhere(query, cap, paidStatusExpression, parameters);
            string agg = SettlementExpression(cap);

            // The totals query runs first and shares the WHERE text and parameter list with the
            // page query. Its count therefore matches the rows that paging can reach, and it also
            // refreshes LastTotals.
            var totals = ComputeTotals(db, cap, baseAmountExpression, where, parameters);
            cancellationToken.ThrowIfCancellationRequested();

            // Integer division gives the last page index. With 45 matches and a page size of 20,
            // (45 - 1) / 20 = 2. With 0 matches, -1 / 20 truncates to 0.
            int lastPageIndex = Math.Max(0, (totals.MatchingCount - 1) / pageSize);
            // The requested page is clamped into 0 to the last page index. With the numbers above,
            // a request for page 7 becomes page 2 with offset 40, and a negative page becomes 0.
            int effectivePageIndex = Math.Max(0, Math.Min(query.PageIndex, lastPageIndex));

            // Whitelisted sort (defense against SQL injection through SortField).
            string sortCol;
            // Only keys from SortWhitelist reach the SQL, and keys are matched case-insensitively
            // after trimming. Blank or unknown fields sort by invoice date.
            if (string.IsNullOrWhiteSpace(query.SortField) || !SortWhitelist.TryGetValue(query.SortField.Trim(), out sortCol))
                sortCol = "m.InvoiceDate";
            string sortDir = query.SortDescending ? "DESC" : "ASC";

            string exRateExpr = RateExpression(cap);
            string currencyJoin = cap.HasCurrencyId ? "      LEFT JOIN tblcurrencies AS cur ON cur.ID = m.CurrencyID" : string.Empty;
            // The reg-head subquery is used only when both the reference and document-number
            // columns exist. Without an ID column, it selects NULL in its place.
            string regHeadSelect = cap.HasRegHeadRef && cap.HasRegHeadCode
                ? UiStrings.RegHeadSubqueryStart() + (cap.HasRegHeadId ? "rh.ID" : "NULL") + UiStrings.RegHeadSubqueryEnd()
                : UiStrings.RegHeadSubqueryNone();
            string totalFcSelect = cap.HasTotalAmountFC ? "m.TotalAmountFC" : "NULL";
            string installmentCountSelect = cap.HasInstallmentTables ? "ip.InstallmentCount" : "0";
            // The placeholder order in the select format must match this argument list. The sort
            // direction is supplied twice, and the last two values are the limit and the row
            // offset.
            string sql = string.Format(UiStrings.InvoiceReviewSelectFormat(),
                totalFcSelect,
                exRateExpr,
                cap.HasCurrencyId ? ",cur.CurrencyCode AS CurrencyCode" : string.Empty,
                cap.HasOriginInvoiceId ? ",origInv.InvoiceNumber AS OriginInvoiceCode" : string.Empty,
                regHeadSelect,
                baseAmountExpression,
                foreignAmountExpression,
                installmentCountSelect,
                paidStatusExpression,
                InvoiceTypePolicy.BuildTypeSqlCase("m.InvoiceType"),
                currencyJoin,
                agg,
                where,
                sortCol,
                sortDir,
                sortDir,
                pageSize,
                effectivePageIndex * pageSize);

            // Each query gets fresh parameter objects copied from the shared list, so the same
            // list can feed both the totals query and the page query.
            var prms = parameters.Select(Clone).ToArray();
            var dt = new DataTable();
            db.GetData(sql, prms, dt);
            cancellationToken.ThrowIfCancellationRequested();

            var items = new List<InvoiceReviewRowDto>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
            {
                // The status code is read once and used for both the code and its display name.
                int statusCode = Num(row, "PaidStatusCode");
                // Missing or NULL columns become 0, empty strings or null dates through the
                // helpers, so rows from a schema lacking optional columns still map. For the
                // account name, "A" with cash box "B" gives "A - B". A blank account, or one equal
                // to the cash box name ignoring case, gives the cash box name, unless that is
                // blank, in which case the account name is used.
                items.Add(new InvoiceReviewRowDto
                {
                    InvoiceId = Num(row, "InvoiceID"),
                    InvoiceRef = row["InvoiceRef"] == DBNull.Value ? 0L : Convert.ToInt64(row["InvoiceRef"]),
                    InvoiceCode = Str(row, "InvoiceCode"),
                    InvoiceDate = row["InvoiceDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["InvoiceDate"]),
                    InvoiceType = Num(row, "InvoiceType"),
                    InvoiceTypeName = Str(row, "InvoiceTypeName"),
                    PayType = Num(row, "PayType"),
                    PayTypeName = InvoiceTypePolicy.GetPayTypeName(Num(row, "PayType")),
                    AccountId = Num(row, "AccountID"),
                    AccountName = !string.IsNullOrWhiteSpace(Str(row, "AccountName"))
                        && !string.Equals(Str(row, "AccountName"), Str(row, "CashBoxName"), StringComparison.OrdinalIgnoreCase)
                            ? Str(row, "AccountName") + " - " + Str(row, "CashBoxName") + ""
                            : string.IsNullOrWhiteSpace(Str(row, "CashBoxName"))
                                ? Str(row, "AccountName")
                                : Str(row, "CashBoxName"),
                    CashBoxName = Str(row, "CashBoxName"),
                    UserName = Str(row, "UserName"),
                    ReceiptNo = Str(row, "ReceiptNo"),
                    RegHeadCode = Str(row, "RegHeadCode"),
                    TotalAmount = Dec(row, "TotalAmount"),
                    PaidAmount = Dec(row, "PaidAmount"),
                    RemainingAmount = Dec(row, "RemainingAmount"),
                    PaidStatusCode = statusCode,
                    PaidStatusName = InvoiceTypePolicy.GetPaidStatusName(statusCode),
                    IsFiscalYearClosed = Num(row, "IsFiscalYearClosed") != 0,
                    CurrencyCode = Str(row, "CurrencyCode"),
                    OriginInvoiceCode = Str(row, "OriginInvoiceCode"),
                    DocumentRate = Dec(row, "DocumentRate"),
                    TotalAmountFC = Dec(row, "TotalAmountFC"),
                    RemainingFC = Dec(row, "RemainingFC"),
                    InstallmentCount = Num(row, "InstallmentCount")
                });
            }

            // TotalCount comes from the totals query rather than the rows returned, and the page
            // index reported back is the clamped one, not the one requested.
            return new PagedResult<InvoiceReviewRowDto>
            {
                Items = items,
                TotalCount = totals.MatchingCount,
                PageIndex = effectivePageIndex,
                PageSize = pageSize,
                Totals = new CatalogTotalsDto { MatchingCount = totals.MatchingCount, ActiveCount = 0 }
            };
        }

        // Latest computed totals, for use by the form footer
        public InvoiceReviewTotalsDto LastTotals { get { return _lastTotals; } }
        /// <summary>
        /// Written by every ComputeTotals call, so it holds the totals of whichever Search or
        /// GetTotalsAsync call finished last on this instance.
        /// </summary>
        private InvoiceReviewTotalsDto _lastTotals;

        /// <summary>
        /// Sums the base amount expression over the same settlement aggregate and WHERE clause used
        /// by Search. It reads the count and three sums from the first row. If no row comes back,
        /// all four values stay 0.
        /// </summary>
        private InvoiceReviewTotalsDto ComputeTotals(DatabaseAccess db, SchemaCapabilities cap, string baseAmountExpression, string where, List<MySqlParameter> parameters)
        {
            string countSql =
                UiStrings.TotalsSelectStart() + baseAmountExpression +
                UiStrings.TotalsSelectMiddle() + baseAmountExpression +
                UiStrings.TotalsFromClause() + SettlementExpression(cap) +
                where + ";";

            var prms = parameters.Select(Clone).ToArray();
            var dt = new DataTable();
            db.GetData(countSql, prms, dt);

            var result = new InvoiceReviewTotalsDto();
            if (dt.Rows.Count > 0)
            {
                var r = dt.Rows[0];
                result.MatchingCount = Num(r, "MatchingCount");
                result.TotalAmountSum = Dec(r, "TotalAmountSum");
                result.PaidSum = Dec(r, "PaidSum");
                result.RemainingSum = Dec(r, "RemainingSum");
            }
            _lastTotals = result;
            return result;
        }

        /// <summary>
        /// A null access is replaced by a default instance before the work is scheduled. Passing
        /// the token to Task.Run means a token that is already cancelled cancels the task without
        /// running it.
        /// </summary>
        public Task<InvoiceLinesDto> GetInvoiceLinesAsync(int invoiceId, InvoiceReviewFieldAccess access, System.Threading.CancellationToken cancellationToken)
        {
            var safeAccess = access ?? new InvoiceReviewFieldAccess();
            return Task.Run(() => GetLines(invoiceId, safeAccess, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Returns an empty result with Found left false when the id is 0 or below, or when no
        /// invoice row has that id. Lines are loaded only after the invoice number has been found.
        /// </summary>
        private static InvoiceLinesDto GetLines(int invoiceId, InvoiceReviewFieldAccess access, System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = new InvoiceLinesDto { Lines = new List<InvoiceLineDto>() };
            if (invoiceId <= 0) return result;

            var db = new DatabaseAccess();
            var codeObj = db.ExecuteScalar("SELECT InvoiceNumber FROM tblinvoicesmaster WHERE ID=@p0",
                new MySqlParameter[] { new MySqlParameter("p0", invoiceId) });
            if (codeObj == null || codeObj == DBNull.Value) return result;

            result.Found = true;
            result.InvoiceCode = Convert.ToString(codeObj);
            result.CostFieldsIncluded = access.CanViewCost;

            var dt = new DataTable();
            // When the detail cost column is absent, the literal 0 is used for both the unit cost
            // and the quantity-times-cost product, so the column names in the result stay the
            // same.
            string costCol = LoadCompatFlags(db).HasDetailCostBC ? "m.CompanyCostValueBC" : "0";
            db.GetData(@"SELECT m.ItemID, " + Item.EffectiveItemNameSql("m") + @" ItemName,
                m.UnitID, uint.UnitName,
                m.StoreID, st.StoreName,
                m.Quantity,
                m.PurchasePrice,
                m.Discount,
                m.Total,
                " + costCol + @" CompanyCostValueBC,
                (m.Quantity*" + costCol + @") TotalCost
                FROM tblinvoicesdetails m
                LEFT JOIN tblitems i ON i.ID = m.ItemID
                LEFT JOIN tblunitsofitems uoi ON i.ID = uoi.ItemID AND m.UnitID = uoi.UnitID
                LEFT JOIN tbluints uint ON uint.ID = m.UnitID
                LEFT JOIN tblstores st ON st.ID = m.StoreID
                WHERE m.IsDeleted = 0 AND m.InvoiceMasterID = @p0
                ORDER BY m.ID",
                new MySqlParameter[] { new MySqlParameter("p0", invoiceId) }, dt);
            cancellationToken.ThrowIfCancellationRequested();

            var lines = (List<InvoiceLineDto>)result.Lines;
            foreach (DataRow r in dt.Rows)
            {
                // Cost values are read only when access allows viewing cost. Otherwise they stay
                // 0, even though the query selected them, which matches the CostFieldsIncluded
                // flag set earlier.
                lines.Add(new InvoiceLineDto
                {
                    ItemName = Str(r, "ItemName"),
                    UnitName = Str(r, "UnitName"),
                    StoreName = Str(r, "StoreName"),
                    Quantity = Dec(r, "Quantity"),
                    UnitPrice = Dec(r, "PurchasePrice"),
                    Discount = Dec(r, "Discount"),
                    Total = Dec(r, "Total"),
                    UnitCost = access.CanViewCost ? Dec(r, "CompanyCostValueBC") : 0m,
                    TotalCost = access.CanViewCost ? Dec(r, "TotalCost") : 0m,
                    Notes = string.Empty
                });
            }
            // The count and total come from the mapped lines, so deleted detail rows excluded by
            // IsDeleted are not counted.
            result.LinesCount = lines.Count;
            result.LinesTotal = lines.Sum(l => l.Total);
            return result;
        }

        // ─── helpers ───
        private static MySqlParameter Clone(MySqlParameter src)
        {
            // Copies only the name and value into a new parameter object. That is enough for the
            // plain values BuildWhere creates.
            return new MySqlParameter(src.ParameterName, src.Value);
        }
        /// <summary>
        /// Num, Dec and Str all return 0, 0m or an empty string when the column is missing from the
        /// result or holds DBNull. This lets optional columns be read without checking the schema
        /// again.
        /// </summary>
        private static int Num(DataRow r, string c)
        { return r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToInt32(r[c]) : 0; }
        private static decimal Dec(DataRow r, string c)
        { return r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToDecimal(r[c]) : 0m; }
        private static string Str(DataRow r, string c)
        { return r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToString(r[c]) ?? string.Empty : string.Empty; }

        /// <summary>
        /// A null query throws synchronously, before any work is scheduled. The search itself runs
        /// on the thread pool with the same token.
        /// </summary>
        public System.Threading.Tasks.Task<PagedResult<InvoiceReviewRowDto>> SearchAsync(InvoiceReviewQuery query, InvoiceReviewFieldAccess access, System.Threading.CancellationToken cancellationToken) { if (query == null) { throw new ArgumentNullException("query"); } return System.Threading.Tasks.Task.Run(() => Search(query, cancellationToken), cancellationToken); }

        /// <summary>
        /// Builds the same capabilities, expressions and WHERE clause as Search, but runs only the
        /// totals query. The count therefore agrees with Search for the same query, and LastTotals
        /// is updated as a side effect.
        /// </summary>
        public System.Threading.Tasks.Task<InvoiceReviewTotalsDto> GetTotalsAsync(InvoiceReviewQuery query, System.Threading.CancellationToken cancellationToken)
        {
            if (query == null) { throw new ArgumentNullException("query"); }
            return System.Threading.Tasks.Task.Run(() =>
            {
                var db = new DatabaseAccess();
                var cap = LoadCompatFlags(db);
                string baseAmountExpression, paidStatusExpression;
                // Only the base amount and paid-status expressions are needed here. The returned
                // foreign expression is discarded, but the status expression must still be built
                // because a PaidStatus filter in BuildWhere embeds it.
                BuildBaseSelect(cap, out baseAmountExpression, out paidStatusExpression);
                var parameters = new System.Collections.Generic.List<MySqlParameter>();
                string where = BuildWhere(query, cap, paidStatusExpression, parameters);
                return ComputeTotals(db, cap, baseAmountExpression, where, parameters);
            }, cancellationToken);
        }
    }
}
