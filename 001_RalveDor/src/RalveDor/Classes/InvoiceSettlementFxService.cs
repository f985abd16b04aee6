using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;

namespace RalveDor.Classes
{
    /// <summary>
    /// Holds a database handle, a currency-compatibility helper, posting-account rules and a lazily
    /// built rate service; apart from that lazy field it keeps no state between calls, and each
    /// public method works only on the arguments it receives.
    /// </summary>
    public sealed class InvoiceSettlementFxService
    {
        /// <summary>
        /// Public source-document type names for the two kinds of FX entry this class posts; the
        /// posting and deletion code itself passes the DocumentSourceTypes values rather than these
        /// constants.
        /// </summary>
        public const string AverageRateRealizedSourceDocType = "SanadFxRealized";
        public const string SettlementRealizedSourceDocType = "SanadFxSettlement";
        /// <summary>
        /// Passed as the header type when an FX entry is posted, and used as the fallback type when
        /// deleting an entry whose type column cannot be read.
        /// </summary>
        private const int FxRealizedRefType = 3;
        private readonly ClsDb _db;
        private readonly MultiCurrencyDbCompat _compat;
        /// <summary>
        /// Created on first use by the FxRateService property; it stays null until a rate actually
        /// has to be looked up.
        /// </summary>
        private DocumentExchangeRateService _fxRateService;
        /// <summary>
        /// Each service instance builds its own posting-rule reader, which
        /// ResolveRealizedFxAccounts uses to find the gain and loss accounts.
        /// </summary>
        private readonly RalveDor.AppForms.Settings.PostingAccountSettingsService _postingRules = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
        private const decimal MaterialityThreshold = 0.01m;

        /// <summary>
        /// One invoice's share of a settlement voucher, carried in three currencies: the settlement
        /// currency, the base currency and the invoice's own currency. BuildAllocations fills every
        /// field, ApplyCarryingAmounts may overwrite the three carrying fields, and the insert and
        /// posting methods read them.
        /// </summary>
        public sealed class Allocation
        {
            public int InvoiceID { get; set; }
            public string InvoiceCode { get; set; }
            public int InvoiceType { get; set; }
            public int InvoiceCurrencyID { get; set; }
            public int BaseCurrencyID { get; set; }
            public decimal InvoiceRate { get; set; }
            /// <summary>
            /// Rate for the invoice currency on the settlement date, as resolved by the rate
            /// service or read from the grid's current-rate column; 1 when the invoice is in base
            /// currency.
            /// </summary>
            public decimal CurrentInvoiceRate { get; set; }
            public int SettlementCurrencyID { get; set; }
            public decimal SettlementRate { get; set; }
            /// <summary>
            /// Balance still open on the invoice before this settlement, in base currency;
            /// RemainingInvoiceFC is the same balance in the invoice's own currency.
            /// </summary>
            public decimal RemainingBC { get; set; }
            public decimal RemainingInvoiceFC { get; set; }
            public decimal PaidAmountSettlement { get; set; }
            public decimal DiscountAmountSettlement { get; set; }
            /// <summary>
            /// Contract alias: row/allocation dimension amount in settlement currency.
            /// </summary>
            public decimal PaidAmountSettlementFC { get { return PaidAmountSettlement; } }

            /// <summary>
            /// Contract alias: discount dimension amount in settlement currency.
            /// </summary>
            public decimal DiscountAmountSettlementFC { get { return DiscountAmountSettlement; } }
            public decimal PaidAmountBC { get; set; }
            public decimal DiscountAmountBC { get; set; }
            public decimal PaidAmountInvoiceFC { get; set; }
            public decimal DiscountAmountInvoiceFC { get; set; }
            /// <summary>
            /// Base value of the paid and discounted invoice-currency amount at the rate the
            /// invoice was booked at, i.e. what the receivable or payable is relieved by on the
            /// books.
            /// </summary>
            public decimal HistoricalReliefBC { get; set; }
            /// <summary>
            /// Base value actually settled: the paid plus discount base amounts, whatever currency
            /// the money arrived in.
            /// </summary>
            public decimal SettlementTotalBC { get; set; }
            /// <summary>
            /// SettlementTotalBC minus HistoricalReliefBC. For example, 100 invoice units booked at
            /// 3.70 and settled at 3.75 give 375 - 370 = 5.
            /// </summary>
            public decimal RealizedFxDiffBC { get; set; }
            /// <summary>
            /// Begins equal to InvoiceRate; ApplyCarryingAmounts replaces it with a rate derived
            /// from the party's ledger for foreign invoices, and then CarryingReliefBC and
            /// RealizedFxVsCarryingBC are recomputed from it.
            /// </summary>
            public decimal CarryingRate { get; set; }
            public decimal CarryingReliefBC { get; set; }
            /// <summary>
            /// The difference that PostRealizedFxEntry actually posts, summed per invoice currency.
            /// </summary>
            public decimal RealizedFxVsCarryingBC { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// Throws ArgumentNullException at once for a null handle, so every other member can use
        /// _db without checking.
        /// </summary>
        public InvoiceSettlementFxService(ClsDb db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _compat = new MultiCurrencyDbCompat(_db);
        }

        /// <summary>
        /// Adds any missing currency and balance columns to the grid, then reads every referenced
        /// invoice in one parameterized query and writes the invoice currency, booked rate,
        /// settlement-date rate, currency code, type and remaining balances into each row.
        /// Remaining amounts already in the row win over the invoice's stored ones, and a missing
        /// side is derived from the other through the booked rate. Any row whose invoice the query
        /// does not return causes a user-facing exception, so the grid is never half enriched with
        /// blanks.
        /// </summary>
        public void EnrichSettlementInvoices(DataTable dt, DateTime? settlementDate = null)
        {
            // A null table is ignored; an empty table or one with no invoice IDs returns after the
            // columns are added.
            if (dt == null) return;

            // Base currency is read once and used both as the column default and as the fallback
            // for invoices without their own base currency.
            int baseCurrencyId = ResolveBaseCurrencyId();
            DateTime effectiveDate = (settlementDate ?? DateTime.Today).Date;
            // Columns the grid already has are kept as they are; only absent ones are added, with
            // the given default.
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_InvoiceCurrencyID, typeof(int), 0);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_BaseCurrencyID, typeof(int), baseCurrencyId);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_ExchangeRateInv, typeof(decimal), 0m);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_CurrentExchangeRate, typeof(decimal), 0m);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_InvoiceCurrency, typeof(string), string.Empty);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_RemainingBC, typeof(decimal), 0m);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_RemainingFC, typeof(decimal), 0m);
            EnsureColumn(dt, MultiCurrencyDbCompat.Col_InvoiceType, typeof(int), 0);

            // Builds a distinct ID list so each invoice is fetched once even if it appears in
            // several rows; deleted rows and null IDs are left out.
            List<int> invoiceIds = dt.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted && r.Table.Columns.Contains(MultiCurrencyDbCompat.Col_InvoiceID) && r[MultiCurrencyDbCompat.Col_InvoiceID] != DBNull.Value)
                .Select(r => Convert.ToInt32(r[MultiCurrencyDbCompat.Col_InvoiceID]))
                .Distinct()
                .ToList();

            // No IDs means nothing to query; returning here also avoids building an SQL IN list
            // with no items.
            if (invoiceIds.Count == 0) return;

            // One numbered parameter per ID (prefix plus 0, 1, 2 …) so the IN list is built from
            // parameter names and never from the values themselves.
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            List<string> paramNames = new List<string>();
            for (int i = 0; i < invoiceIds.Count; i++)
            {
                string name = MultiCurrencyDbCompat.Bp_InvoiceId + i.ToString();
                paramNames.Add(name);
                parameters.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = invoiceIds[i] });
            }

            string sql = MultiCurrencyDbCompat.SqlSettInvoiceTypesByIds + string.Join(",", paramNames) + MultiCurrencyDbCompat.SqlParamListClose;
            DataTable invDt = new DataTable();
            _db.GetData(sql, parameters.ToArray(), invDt);

            // Keys the result by invoice ID; ToDictionary throws if the query returns the same ID
            // twice.
            Dictionary<int, DataRow> invoiceMap =
                invDt.AsEnumerable().ToDictionary(r => Convert.ToInt32(r[MultiCurrencyDbCompat.Col_InvoiceID]));

            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (row[MultiCurrencyDbCompat.Col_InvoiceID] == DBNull.Value) continue;

                int invoiceId = Convert.ToInt32(row[MultiCurrencyDbCompat.Col_InvoiceID]);
                DataRow inv;
                // A missing invoice aborts the whole enrichment with a message marked for the user
                // rather than leaving the row with defaults.
                if (!invoiceMap.TryGetValue(invoiceId, out inv))
                {
                    throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        MultiCurrencyDbCompat.MsgInvoiceFetchFailedPrefix + invoiceId +
                        MultiCurrencyDbCompat.MsgInvoiceFetchFailedMid + Environment.NewLine +
                        MultiCurrencyDbCompat.MsgConnectionError + Environment.NewLine +
                        MultiCurrencyDbCompat.MsgContactAdmin));
                }

                // Non-positive or unreadable IDs fall back first to the system base currency and
                // then, for the invoice currency, to the row's base, so a row with no currency
                // data is treated as a plain base-currency invoice.
                int rowBase = ToInt(inv[MultiCurrencyDbCompat.Col_BaseCurrencyID], baseCurrencyId);
                if (rowBase <= 0) rowBase = baseCurrencyId;
                int invCur = ToInt(inv[MultiCurrencyDbCompat.Col_InvoiceCurrencyID], rowBase);
                if (invCur <= 0) invCur = rowBase;

                decimal rate =
                    NormalizeRate(ToDecimal(inv[MultiCurrencyDbCompat.Col_ExchangeRateInv], 0m), invCur, rowBase);
                // Resolves the settlement-date rate for the invoice currency; for a base-currency
                // invoice this is 1, and a failed lookup throws from inside the resolver.
                decimal currentRate = ResolveConcreteDocumentRateFromAutomaticResolver(invCur, effectiveDate, rowBase);

                // Remaining amounts are taken from the grid's own columns first, then from the
                // alternative column names, and stay null when neither has a readable value, so
                // that a value present in the grid can be told apart from one that must be
                // derived.
                decimal? lineRemainingBc = ToNullableDecimal(DbRead(row, MultiCurrencyDbCompat.Col_RemainingBC, MultiCurrencyDbCompat.Col_SetDim_RemainingAmountBC));
                decimal? lineRemainingFc = ToNullableDecimal(DbRead(row, MultiCurrencyDbCompat.Col_RemainingFC, MultiCurrencyDbCompat.Col_SetDim_RemainingAmountFC));
                decimal invoiceRemainingBc = ToDecimal(inv[MultiCurrencyDbCompat.Col_InvoiceRemainingBC], 0m);
                // If the invoice row has no foreign remaining, it is derived from the base
                // remaining at the booked rate: 375 at 3.75 gives 100; with no rate the foreign
                // remaining is 0.
                decimal invoiceRemainingFc = ToDecimal(inv[MultiCurrencyDbCompat.Col_InvoiceRemainingFC], invCur == rowBase ? invoiceRemainingBc : (rate > 0m ? RoundFx(invoiceRemainingBc / rate) : 0m));

                // Grid values override the invoice's stored balances; only a side the grid leaves
                // empty is filled from the invoice.
                decimal remainingBc = lineRemainingBc ?? invoiceRemainingBc;
                decimal remainingFc = lineRemainingFc ?? invoiceRemainingFc;
                // For a base-currency invoice both sides are the same figure, so whichever one the
                // grid supplied is copied to the other.
                if (invCur == rowBase)
                {
                    if (!lineRemainingBc.HasValue && lineRemainingFc.HasValue) remainingBc = remainingFc;
                    if (!lineRemainingFc.HasValue && lineRemainingBc.HasValue) remainingFc = remainingBc;
                }
                else
                {
                    bool missingBc = !lineRemainingBc.HasValue;
                    bool missingFc = !lineRemainingFc.HasValue;
                    // For a foreign invoice, a side given only in the grid is converted to the
                    // other at the booked rate: foreign 100 at 3.75 gives base 375, and base 375
                    // gives foreign 100. When both or neither are given the values from above
                    // stand.
                    if (missingBc && !missingFc)
                    {
                        remainingBc = RoundFx(remainingFc * rate);
                    }
                    else if (missingFc && !missingBc)
                    {
                        remainingFc = rate > 0m ? RoundFx(remainingBc / rate) : 0m;
                    }
                }

                // Negative remaining balances are clipped to zero before rounding to six places,
                // so later payable amounts can never be negative.
                remainingBc = RoundFx(Math.Max(0m, remainingBc));
                remainingFc = RoundFx(Math.Max(0m, remainingFc));

                // All derived values are written back into the grid row, which later code reads
                // instead of querying again.
                row[MultiCurrencyDbCompat.Col_InvoiceCurrencyID] = invCur;
                row[MultiCurrencyDbCompat.Col_BaseCurrencyID] = rowBase;
                row[MultiCurrencyDbCompat.Col_ExchangeRateInv] = rate;
                row[MultiCurrencyDbCompat.Col_CurrentExchangeRate] = currentRate;
                row[MultiCurrencyDbCompat.Col_InvoiceCurrency] = Convert.ToString(inv[MultiCurrencyDbCompat.Col_InvoiceCurrency] ?? string.Empty);
                row[MultiCurrencyDbCompat.Col_InvoiceType] = ToInt(inv[MultiCurrencyDbCompat.Col_InvoiceType], 0);
                row[MultiCurrencyDbCompat.Col_RemainingBC] = remainingBc;
                row[MultiCurrencyDbCompat.Col_RemainingFC] = remainingFc;
            }
        }

        /// <summary>
        /// Returns the one invoice currency shared by all live rows, or the base currency when the
        /// grid is empty or the rows mix currencies. Rows with a missing or unreadable currency
        /// count as base currency.
        /// </summary>
        public int GetCommonInvoiceCurrencyId(DataTable dt, int baseCurrencyId)
        {
            if (dt == null || dt.Rows.Count == 0) return baseCurrencyId;

            List<int> currencies = dt.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => ToInt(r[MultiCurrencyDbCompat.Col_InvoiceCurrencyID], baseCurrencyId))
                .Distinct()
                .ToList();

            if (currencies.Count == 1) return currencies[0];
            if (currencies.Count == 0) return baseCurrencyId;
            return baseCurrencyId;
        }

        /// <summary>
        /// True only when there is at least one row and every non-deleted row is in the base
        /// currency; an empty table gives false.
        /// </summary>
        private bool IsAllBaseCurrencyRows(DataTable dt, int baseCurrencyId)
        {
            if (dt == null || dt.Rows.Count == 0) return false;
            return dt.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).All(r => ToInt(r[MultiCurrencyDbCompat.Col_InvoiceCurrencyID], baseCurrencyId) == baseCurrencyId);
        }

        /// <summary>
        /// Returns the currency code shared by all live rows, ignoring blank codes and letter case;
        /// an empty string means no rows, no code column, or more than one code.
        /// </summary>
        public string GetCommonInvoiceCurrencyCode(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains(MultiCurrencyDbCompat.Col_InvoiceCurrency)) return string.Empty;

            List<string> codes = dt.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => Convert.ToString(r[MultiCurrencyDbCompat.Col_InvoiceCurrency] ?? string.Empty))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With several spellings of the same code in different case, the first one met is the
            // one returned.
            if (codes.Count != 1) return string.Empty;
            return codes[0];
        }

        /// <summary>
        /// Builds one Allocation per payable invoice row. It enriches the grid, works out each
        /// row's payable amount in the settlement currency (capped by an optional pay-now column),
        /// divides the discount, and converts paid and discount amounts into base and invoice
        /// currency. The discount is either one total spread pro rata over the rows
        /// (discountIsTotal) or a fixed amount per row. Rows with nothing paid and no discount are
        /// left out, so the result can be shorter than the grid.
        /// </summary>
        public List<Allocation> BuildAllocations(
            DataTable dt,
            int settlementCurrencyId,
            decimal settlementRate,
            bool discountIsTotal,
            decimal discountInput,
            int baseCurrencyId,
            DateTime? settlementDate = null)
        {
            List<Allocation> allocations = new List<Allocation>();
            if (dt == null || dt.Rows.Count == 0) return allocations;

            DateTime effectiveDate = (settlementDate ?? DateTime.Today).Date;

            // Enrichment must come first: the loop below reads the currency, rate and remaining
            // columns that it writes.
            EnrichSettlementInvoices(dt, effectiveDate);

            // A missing settlement currency means payment in base currency, whose rate is taken as
            // exactly 1.
            int effectiveSettlementCurrencyId = settlementCurrencyId <= 0 ? baseCurrencyId : settlementCurrencyId;
            decimal effectiveSettlementRate = effectiveSettlementCurrencyId == baseCurrencyId
                ? 1m
                : NormalizeRate(settlementRate, effectiveSettlementCurrencyId, baseCurrencyId);

            // A foreign settlement currency without a usable rate stops the build, because every
            // base amount below is derived from that rate.
            if (effectiveSettlementCurrencyId != baseCurrencyId && effectiveSettlementRate <= 0m)
                throw new InvalidOperationException(CurrencyRateContract.BuildMissingMessage(effectiveSettlementCurrencyId, CurrencyRateContract.CurrencyLabel(_db, effectiveSettlementCurrencyId), effectiveDate));

            List<DataRow> rows = dt.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .ToList();

            if (rows.Count == 0) return allocations;

            // The pay-now column is optional; without it, or when its cell is null, the full
            // remaining balance is payable.
            bool hasPayNow = dt.Columns.Contains(MultiCurrencyDbCompat.Col_PayNow);
            // Payable amount for one row in settlement currency: the remaining balance converted
            // by GetRemainingInSettlementCurrency, lowered to the pay-now value when that is
            // smaller. A negative pay-now counts as zero. For example, remaining 250 with pay-now
            // 100 gives 100.
            decimal PayableInSettlement(DataRow r)
            {
                decimal remainingInSettlement = GetRemainingInSettlementCurrency(r, effectiveSettlementCurrencyId, baseCurrencyId, effectiveSettlementRate, effectiveDate);
                if (!hasPayNow || r[MultiCurrencyDbCompat.Col_PayNow] == DBNull.Value) return remainingInSettlement;

                decimal payNow = ToDecimal(r[MultiCurrencyDbCompat.Col_PayNow], remainingInSettlement);
                if (payNow < 0m) payNow = 0m;
                return Math.Min(remainingInSettlement, payNow);
            }

            // The sum is over all live rows, including ones later skipped for having no invoice
            // ID; when nothing is payable no allocations are made.
            decimal sumRows = rows.Sum(PayableInSettlement);
            if (sumRows <= 0m) return allocations;

            decimal enteredDiscount = discountInput < 0m ? 0m : discountInput;
            int rowCount = rows.Count;

            // In per-row mode the total only serves as a cap: 5 entered for 3 rows gives 15. In
            // either mode the total is then held to no more than the payable sum.
            decimal totalDiscount = discountIsTotal
                ? enteredDiscount
                : (enteredDiscount * rowCount);
            // The total discount is capped at the payable sum, so a 500 discount on 300 payable
            // becomes 300.
            totalDiscount = RoundFx(Math.Min(totalDiscount, sumRows));
            decimal remainingDiscount = totalDiscount;

            // Rows are processed in grid order; in total-discount mode that order decides which
            // row takes the rounding remainder.
            for (int i = 0; i < rows.Count; i++)
            {
                DataRow row = rows[i];
                int invId = ToInt(row[MultiCurrencyDbCompat.Col_InvoiceID], 0);
                // Rows without a positive invoice ID produce no allocation.
                if (invId <= 0) continue;

                int rowBase = ToInt(row[MultiCurrencyDbCompat.Col_BaseCurrencyID], baseCurrencyId);
                if (rowBase <= 0) rowBase = baseCurrencyId;

                int invCur = ToInt(row[MultiCurrencyDbCompat.Col_InvoiceCurrencyID], rowBase);
                if (invCur <= 0) invCur = rowBase;

                decimal invoiceRate =
                    NormalizeRate(ToDecimal(row[MultiCurrencyDbCompat.Col_ExchangeRateInv], 0m), invCur, rowBase);
                // Uses the current rate already stored in the grid by enrichment and resolves it
                // only when that cell is empty or zero.
                decimal currentRate = ResolveDocumentExchangeRate(row, effectiveDate, rowBase);

                decimal remainingBc = ToDecimal(row[MultiCurrencyDbCompat.Col_RemainingBC], 0m);
                // The foreign remaining falls back to base remaining divided by the booked rate,
                // the same rule enrichment uses.
                decimal remainingInvoice = ToDecimal(row[MultiCurrencyDbCompat.Col_RemainingFC], invCur == rowBase ? remainingBc : (invoiceRate > 0m ? RoundFx(remainingBc / invoiceRate) : 0m));
                decimal remainingInSettlement = PayableInSettlement(row);

                decimal lineDiscount;
                // Total mode: each row takes its share of the total in proportion to its payable
                // amount, and the last row takes whatever is left, so the shares add up exactly.
                // Example: payable 100 and 200, total 30, gives 100/300 × 30 = 10 for the first
                // row and the remaining 20 for the last.
                if (discountIsTotal)
                {
                    if (i == rows.Count - 1)
                    {
                        lineDiscount = remainingDiscount;
                    }
                    else
                    {
                        lineDiscount = RoundFx(sumRows > 0m ? (remainingInSettlement / sumRows) * totalDiscount : 0m);
                    }
                    // A share is never more than the row's payable amount and never negative; the
                    // running remainder is reduced by what was actually given.
                    if (lineDiscount > remainingInSettlement) lineDiscount = remainingInSettlement;
                    if (lineDiscount < 0m) lineDiscount = 0m;
                    remainingDiscount = RoundFx(Math.Max(0m, remainingDiscount - lineDiscount));
                }
                else
                {
                    // Per-row mode: every row gets the entered amount, capped by its own payable
                    // amount, so entering 50 against a 30 payable row gives 30.
                    lineDiscount = Math.Min(enteredDiscount, remainingInSettlement);
                }

                decimal paidInSettlement = RoundFx(remainingInSettlement - lineDiscount);
                if (paidInSettlement < 0m) paidInSettlement = 0m;

                // A row whose payable amount is zero and which gets no discount creates no
                // allocation.
                if (paidInSettlement <= 0m && lineDiscount <= 0m) continue;

                // Converts to base currency only when the settlement currency differs from the
                // row's base: 100 paid at a settlement rate of 3.75 gives 375.
                decimal paidBc = effectiveSettlementCurrencyId == rowBase ? paidInSettlement : RoundFx(paidInSettlement * effectiveSettlementRate);
                decimal discountBc = effectiveSettlementCurrencyId == rowBase ? lineDiscount : RoundFx(lineDiscount * effectiveSettlementRate);

                decimal paidInvoice;
                decimal discountInvoice;
                // Invoice-currency amounts: for a base-currency invoice they equal the base
                // amounts; when paying in the invoice's own currency they equal the settlement
                // amounts; otherwise the base amount is divided by the invoice currency's current
                // rate.
                if (invCur == rowBase)
                {
                    paidInvoice = paidBc;
                    discountInvoice = discountBc;
                }
                else if (effectiveSettlementCurrencyId == invCur)
                {
                    paidInvoice = paidInSettlement;
                    discountInvoice = lineDiscount;
                }
                else
                {
                    // This cross-currency path cannot divide by a missing rate, so a zero rate
                    // throws the standard missing-rate message for the invoice currency.
                    if (currentRate <= 0m)
                        throw new InvalidOperationException(CurrencyRateContract.BuildMissingMessage(invCur, CurrencyRateContract.CurrencyLabel(_db, invCur), effectiveDate));
                    paidInvoice = RoundFx(paidBc / currentRate);
                    discountInvoice = RoundFx(discountBc / currentRate);
                }

                // Historical relief revalues the invoice-currency amount at the booked rate. A
                // base-currency invoice uses the base amounts directly, so its realized difference
                // is always 0.
                decimal historicalReliefBc = invCur == rowBase ? RoundFx(paidBc + discountBc) : RoundFx((paidInvoice + discountInvoice) * invoiceRate);
                decimal settlementTotalBc = RoundFx(paidBc + discountBc);
                decimal realizedFxDiffBc = RoundFx(settlementTotalBc - historicalReliefBc);

                // The carrying fields start as copies of the historical ones; only
                // ApplyCarryingAmounts sets them to anything else.
                allocations.Add(new Allocation
                {
                    InvoiceID = invId,
                    InvoiceCode = Convert.ToString(row[MultiCurrencyDbCompat.Col_InvoiceCode] ?? string.Empty),
                    InvoiceType = ToInt(row[MultiCurrencyDbCompat.Col_InvoiceType], 0),

                    InvoiceCurrencyID = invCur,
                    BaseCurrencyID = rowBase,

                    InvoiceRate = invoiceRate,
                    CurrentInvoiceRate = currentRate,

                    SettlementCurrencyID = effectiveSettlementCurrencyId,
                    SettlementRate = effectiveSettlementRate,

                    RemainingBC = remainingBc,
                    RemainingInvoiceFC = remainingInvoice,

                    PaidAmountSettlement = RoundFx(paidInSettlement),
                    DiscountAmountSettlement = RoundFx(lineDiscount),

                    PaidAmountBC = RoundFx(paidBc),
                    DiscountAmountBC = RoundFx(discountBc),

                    PaidAmountInvoiceFC = RoundFx(paidInvoice),
                    DiscountAmountInvoiceFC = RoundFx(discountInvoice),

                    HistoricalReliefBC = historicalReliefBc,
                    SettlementTotalBC = settlementTotalBc,
                    RealizedFxDiffBC = realizedFxDiffBc,
                    CarryingRate = invoiceRate,
                    CarryingReliefBC = historicalReliefBc,
                    RealizedFxVsCarryingBC = realizedFxDiffBc,

                    Notes = MultiCurrencyDbCompat.NotesPaymentAgainstInvoicePrefix + Convert.ToString(row[MultiCurrencyDbCompat.Col_InvoiceCode] ?? string.Empty)
                });
            }

            return allocations;
        }

        /// <summary>
        /// Checks that the allocations do not relieve any invoice by more than its open balance.
        /// The balance is the invoice's stored total less the amounts already settled by other
        /// vouchers, and the voucher given by excludeShId is passed to the query to leave it out.
        /// Every breach is collected into one exception, which names each invoice with its
        /// available and requested amounts.
        /// </summary>
        public void EnsureAllocationsWithinRemaining(IReadOnlyList<Allocation> allocations, int excludeShId, MySqlTransaction transaction)
        {
            if (allocations == null || allocations.Count == 0)
            {
                return;
            }

            // Groups allocations by invoice and adds up their historical relief, keeping the first
            // non-blank invoice code for messages; allocations that are null or have no invoice ID
            // are ignored.
            Dictionary<int, Tuple<decimal, string>> relief =
                allocations
                    .Where(a => a != null && a.InvoiceID > 0)
                    .GroupBy(a => a.InvoiceID)
                    .ToDictionary(
                        g => g.Key,
                        g => new Tuple<decimal, string>(
                            RoundFx(g.Sum(a => a.HistoricalReliefBC)),
                            g.Select(a => a.InvoiceCode).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty));

            if (relief.Count == 0)
            {
                return;
            }

            // The same numbered parameter names serve both queries below, so their IN lists line
            // up.
            List<int> invoiceIds = relief.Keys.ToList();
            List<MySqlParameter> paramsList = new List<MySqlParameter>();
            List<string> names = new List<string>();
            for (int i = 0; i < invoiceIds.Count; i++)
            {
                string name = MultiCurrencyDbCompat.Bp_BalanceInvoiceId + i.ToString();
                names.Add(name);
                paramsList.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = invoiceIds[i] });
            }

            DataTable invDt = new DataTable();
            string sqlInvoices =
                MultiCurrencyDbCompat.SqlInvoicesBalanceBcByIds +
                string.Join(",", names) +
                MultiCurrencyDbCompat.SqlInvoicesBalanceBcByIdsClose;
            // Each query gets its own copies of the parameters, so no parameter object is shared
            // by two commands.
            ExecuteRead(sqlInvoices, paramsList.Select(CloneParameter).ToArray(), invDt, transaction);

            DataTable settDt = new DataTable();
            // The settled-totals query takes the same IDs plus the voucher ID to exclude.
            List<MySqlParameter> settParams = paramsList.Select(CloneParameter).ToList();
            settParams.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_ExcludeSh, MySqlDbType.Int32) { Value = excludeShId });
            string sqlSettled =
                MultiCurrencyDbCompat.SqlSettSthTotalsSumByStatus +
                string.Join(",", names) +
                MultiCurrencyDbCompat.SqlSumSthByStatusExcludeShClose;
            ExecuteRead(sqlSettled, settParams.ToArray(), settDt, transaction);
            // Invoices with nothing settled yet return no row and count as 0 settled; ToDictionary
            // throws if the query returns an invoice twice.
            Dictionary<int, decimal> settledByInvoice =
                settDt.AsEnumerable().ToDictionary(
                    r => ToInt(r[MultiCurrencyDbCompat.Col_InvoiceID], 0),
                    r => ToDecimal(r[MultiCurrencyDbCompat.Col_SumAmountBC], 0m));

            List<string> breaches = new List<string>();
            foreach (DataRow row in invDt.Rows)
            {
                int invoiceId = ToInt(row[MultiCurrencyDbCompat.Col_InvoiceID], 0);
                if (!relief.TryGetValue(invoiceId, out Tuple<decimal, string> allocationRelief))
                {
                    continue;
                }

                decimal originalTotal = ToDecimal(row[MultiCurrencyDbCompat.Col_TotalBeforExchange], 0m);
                decimal settledTotal = settledByInvoice.TryGetValue(invoiceId, out decimal previouslySettled)
                    ? previouslySettled
                    : 0m;
                // Available = stored total − settled elsewhere. For example 1000 − 600 = 400;
                // relief of 400.005 still passes the tolerance below, while 400.02 is reported.
                decimal available = RoundFx(originalTotal - settledTotal);
                string invoiceCode = Convert.ToString(row[MultiCurrencyDbCompat.Col_InvoiceCode] ?? string.Empty);
                if (string.IsNullOrWhiteSpace(invoiceCode))
                {
                    invoiceCode = allocationRelief.Item2;
                }

                // Allows 0.01 over the available amount so that six-place rounding of converted
                // amounts does not cause false breaches; invoices the balance query does not
                // return are not checked.
                if (allocationRelief.Item1 > available + 0.01m)
                {
                    breaches.Add(string.Format(MultiCurrencyDbCompat.MsgAllocationExceedsRemainingFormat, invoiceCode, Math.Max(0m, available), allocationRelief.Item1));
                }
            }

            // All breaches are reported together in one exception instead of stopping at the
            // first.
            if (breaches.Count > 0)
            {
                throw new InvalidOperationException(
                    MultiCurrencyDbCompat.MsgDistributionExceedsInvoiceBalance + Environment.NewLine +
                    string.Join(Environment.NewLine, breaches) + Environment.NewLine +
                    MultiCurrencyDbCompat.MsgDeleteOldRestRowsOrReduceDiscount);
            }
        }

        /// <summary>
        /// Runs a read on the transaction's own connection when one is given, so it sees rows
        /// written earlier in that same transaction; otherwise it goes through the shared database
        /// handle.
        /// </summary>
        private void ExecuteRead(string sql, MySqlParameter[] args, DataTable dt, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                {
                    if (args != null && args.Length > 0) cmd.Parameters.AddRange(args);
                    adapter.Fill(dt);
                }
                return;
            }

            _db.GetData(sql, args, dt);
        }

        /// <summary>
        /// Copies only the name, type and value, which gives a fresh parameter object that can be
        /// added to another command.
        /// </summary>
        private static MySqlParameter CloneParameter(MySqlParameter source)
        {
            return new MySqlParameter(source.ParameterName, source.MySqlDbType)
            {
                Value = source.Value
            };
        }

        /// <summary>
        /// Writes one settlement row per allocation with a separate insert each, on the transaction
        /// when one is given. A null voucher throws; a null or empty list writes nothing. A missing
        /// foreign rate throws in the middle of the loop, after earlier rows have been written, so
        /// callers need a transaction to make the batch all-or-nothing.
        /// </summary>
        public void InsertSettlementRows(Sanad sanad, List<Allocation> allocations, int? fxRegHeadId, MySqlTransaction transaction = null)
        {
            if (sanad == null)
            {
                throw new ArgumentNullException(nameof(sanad));
            }

            if (allocations == null || allocations.Count == 0)
            {
                return;
            }

            foreach (Allocation a in allocations)
            {
                // A voucher without a currency gives 0 here, which RequireConcreteRate below
                // treats as base currency with rate 1.
                int settlementCurrencyId = sanad.CurrencyID.GetValueOrDefault();
                List<MySqlParameter> args = new List<MySqlParameter>
                {
                    new MySqlParameter(MultiCurrencyDbCompat.Bp_ShId, MySqlDbType.Int32) { Value = sanad.ShID },
                    new MySqlParameter(MultiCurrencyDbCompat.Bp_SettlementInvoiceId, MySqlDbType.Int32) { Value = a.InvoiceID },
                    new MySqlParameter(MultiCurrencyDbCompat.Bp_InvoiceCurrencyId, MySqlDbType.Int32) { Value = a.InvoiceCurrencyID },
                    new MySqlParameter(MultiCurrencyDbCompat.Bp_SettlementCurrencyId, MySqlDbType.Int32) { Value = settlementCurrencyId },
                    new MySqlParameter(MultiCurrencyDbCompat.Bp_InvoiceRate, MySqlDbType.Decimal) { Value = RequireConcreteRate(a.InvoiceRate, a.InvoiceCurrencyID, a.BaseCurrencyID, MultiCurrencyDbCompat.LabelInvoiceRate, sanad.ShDate) }
                };
                // The settlement rate comes from the voucher, not the allocation, and must be
                // positive unless the voucher's currency is base.
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_SettlementRate, MySqlDbType.Decimal) { Value = RequireConcreteRate(sanad.ExchangeRate, settlementCurrencyId, a.BaseCurrencyID, MultiCurrencyDbCompat.LabelSettlementRate, sanad.ShDate) });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_PaidAmountBC, MySqlDbType.Decimal) { Value = a.PaidAmountBC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_PaidAmountInvoiceFC, MySqlDbType.Decimal) { Value = a.PaidAmountInvoiceFC });
                // The settled columns receive the same values as the paid and discount columns.
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_SettledAmountBC, MySqlDbType.Decimal) { Value = a.PaidAmountBC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_SettledAmountInvoiceFC, MySqlDbType.Decimal) { Value = a.PaidAmountInvoiceFC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_PaidAmountSettlementFC, MySqlDbType.Decimal) { Value = a.PaidAmountSettlementFC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_DiscountAmountBC, MySqlDbType.Decimal) { Value = a.DiscountAmountBC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_DiscountAmountInvoiceFC, MySqlDbType.Decimal) { Value = a.DiscountAmountInvoiceFC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_SettledDiscountBC, MySqlDbType.Decimal) { Value = a.DiscountAmountBC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_SettledDiscountInvoiceFC, MySqlDbType.Decimal) { Value = a.DiscountAmountInvoiceFC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_DiscountAmountSettlementFC, MySqlDbType.Decimal) { Value = a.DiscountAmountSettlementFC });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_RealizedFxDiffBC, MySqlDbType.Decimal) { Value = a.RealizedFxDiffBC });
                // Null when the caller has no FX journal header to link.
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_FxRegHeadId, MySqlDbType.Int32) { Value = (object)fxRegHeadId ?? DBNull.Value });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_SettlementDate, MySqlDbType.DateTime) { Value = sanad.ShDate });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_UserId, MySqlDbType.Int32) { Value = sanad.UserID });
                args.Add(new MySqlParameter(MultiCurrencyDbCompat.Bp_Notes, MySqlDbType.Text) { Value = (object)a.Notes ?? DBNull.Value });

                ExecuteWrite(MultiCurrencyDbCompat.SqlInsertSettlementRow, args.ToArray(), transaction);
            }
        }

        /// <summary>
        /// Returns 1 when either currency is unknown or they are the same, returns the rate when it
        /// is positive, and otherwise throws a user-facing message naming the rate, the currency
        /// and the date. For example a foreign currency with rate 0 throws, while rate 3.75 is
        /// returned as it is.
        /// </summary>
        private decimal RequireConcreteRate(decimal rate, int currencyId, int baseCurrencyId, string rateLabel, DateTime rateDate)
        {
            if (currencyId <= 0 || baseCurrencyId <= 0 || currencyId == baseCurrencyId)
            {
                return 1m;
            }

            if (rate > 0m)
            {
                return rate;
            }

            throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                rateLabel + MultiCurrencyDbCompat.MsgRateMissingForCurrency +
                CurrencyRateContract.CurrencyLabel(_db, currencyId) +
                MultiCurrencyDbCompat.MsgRateMissingSuffix + Environment.NewLine +
                MultiCurrencyDbCompat.MsgRateMissingHint + Environment.NewLine +
                MultiCurrencyDbCompat.MsgRateMissingDatePrefix +
                RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(rateDate) +
                MultiCurrencyDbCompat.MsgRateMissingDateSuffix));
        }

        /// <summary>
        /// Same routing as ExecuteRead: on the transaction's connection when one is given, else
        /// through the shared handle.
        /// </summary>
        private void ExecuteWrite(string sql, MySqlParameter[] args, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (args != null && args.Length > 0) cmd.Parameters.AddRange(args);
                    cmd.ExecuteNonQuery();
                }
                return;
            }

            _db.RunSql(sql, args);
        }

        /// <summary>
        /// Returns the first column of the first row, on the transaction when one is given, else
        /// through the shared handle.
        /// </summary>
        private object ExecuteScalar(string sql, MySqlParameter[] args, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (args != null && args.Length > 0) cmd.Parameters.AddRange(args);
                    return cmd.ExecuteScalar();
                }
            }

            return _db.ExecuteScalar(sql, args);
        }

        /// <summary>
        /// Posts one journal entry for the realized exchange difference of a settlement voucher and
        /// returns its header ID, or 0 when there is nothing to post. Allocations are first
        /// re-priced with carrying rates, then grouped by invoice currency; each group with a
        /// non-zero difference gives a party line and a gain or loss line. Both accounts are
        /// checked for every group before any line is built, so a missing account stops the method
        /// before anything is posted.
        /// </summary>
        public int PostRealizedFxEntry(Sanad sanad, int? partyAccId, IEnumerable<Allocation> allocations, MySqlTransaction transaction = null)
        {
            if (sanad == null || allocations == null)
            {
                return 0;
            }

            // The previous FX entry for this voucher is removed before anything else, so a repost
            // replaces it; this happens even when the method then throws for a missing party
            // account.
            DeleteSettlementRealizedFx(sanad.ShID, transaction);

            // A party account is required whenever there are allocations, because every difference
            // is booked against it.
            if (!partyAccId.HasValue || partyAccId.Value <= 0)
            {
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    MultiCurrencyDbCompat.MsgFxAccountMissing + Environment.NewLine +
                    MultiCurrencyDbCompat.MsgFxSetccaDefaultsReminder + Environment.NewLine +
                    MultiCurrencyDbCompat.MsgFxAccountRequiredForRealizedDiff));
            }

            List<Allocation> validAllocations = allocations.Where(a => a != null).ToList();
            if (validAllocations.Count == 0)
            {
                return 0;
            }

            // Changes the allocation objects in place; the carrying difference read below comes
            // from this step.
            ApplyCarryingAmounts(validAllocations, partyAccId, sanad.ShDate, transaction);

            // Base currency is taken from the voucher, else from the first allocation that has
            // one, else from the system setting.
            int baseCurrencyId = ToInt(sanad.BaseCurrencyID, 0);
            if (baseCurrencyId <= 0)
            {
                baseCurrencyId = validAllocations
                    .Select(a => a.BaseCurrencyID)
                    .FirstOrDefault(x => x > 0);
            }

            if (baseCurrencyId <= 0)
            {
                baseCurrencyId = ResolveBaseCurrencyId();
            }

            // Allocations without an invoice currency fall under base currency. For allocations
            // built by BuildAllocations, base-currency groups sum to zero and are filtered out
            // here along with any other group whose difference rounds to nothing.
            var grouped = validAllocations
                .GroupBy(a => a.InvoiceCurrencyID > 0 ? a.InvoiceCurrencyID : baseCurrencyId)
                .Select(g => new
                {
                    CurrencyId = g.Key,
                    Diff = RoundFx(g.Sum(x => x.RealizedFxVsCarryingBC)),
                    Rate = g.Select(EffectiveInvoiceRate).FirstOrDefault(r => r > 0m)
                })
                .Where(x => Math.Abs(x.Diff) >= 0.000001m)
                .ToList();

            if (grouped.Count == 0)
            {
                return 0;
            }

            // Gain and loss accounts are resolved once for all groups.
            var fxAccounts = ResolveRealizedFxAccounts();

            foreach (var row in grouped)
            {
                // When ShType is 2 a positive difference counts as a gain; for any other ShType a
                // negative one does. For example +5 with ShType 2 gives a gain, while the same +5
                // with another ShType gives a loss.
                bool gain = sanad.ShType == 2 ? row.Diff > 0m : row.Diff < 0m;

                if ((gain && fxAccounts.Gain <= 0) ||
                    (!gain && fxAccounts.Loss <= 0))
                {
                    throw new InvalidOperationException(
                        MultiCurrencyDbCompat.MsgFxRealDiffAccountMissing + Environment.NewLine +
                        MultiCurrencyDbCompat.MsgFxRealDiffSetupHint);
                }
            }

            // Lines are numbered from 1 across all groups in the order they are added.
            List<Regs.RegPostingLine> posting = new List<Regs.RegPostingLine>();
            int lineNo = 1;
            // The paper number falls back to the voucher code when it is null.
            string noPaper = sanad.ShNoPaper ?? sanad.ShCode;

            foreach (var row in grouped)
            {
                bool gain = sanad.ShType == 2 ? row.Diff > 0m : row.Diff < 0m;
                decimal amount = Math.Abs(row.Diff);
                bool isForeign = row.CurrencyId > 0 && row.CurrencyId != baseCurrencyId;
                // The line rate is the allocation's effective invoice rate when one is positive;
                // otherwise it is resolved from the voucher's rate by
                // CurrencyRateContract.Effective.
                decimal rate = row.Rate > 0m
                    ? row.Rate
                    : CurrencyRateContract.Effective(sanad.ExchangeRate, row.CurrencyId, baseCurrencyId, CurrencyRateContract.CurrencyLabel(_db, row.CurrencyId), sanad.ShDate.Date);

                Regs.RegPostingLine partyLine = new Regs.RegPostingLine
                {
                    AccID = partyAccId.Value,
                    Debit = gain ? amount : 0m,
                    Credit = gain ? 0m : amount,
                    RegType = DocumentSourceTypes.Sanad,
                    Notes = MultiCurrencyDbCompat.LineNoteFxSettlementParty,
                    NoPaper = noPaper,
                    LineNo = 0,
                    CostCenterID = sanad.CenterID
                };

                // For a foreign group the party line carries the currency, base currency, rate and
                // date, but zero foreign amounts, so only the base-currency value of the party
                // balance moves.
                if (isForeign)
                {
                    partyLine.CurrencyID = row.CurrencyId;
                    partyLine.BaseCurrencyID = baseCurrencyId;
                    partyLine.ExchangeRate = rate;
                    partyLine.RateDate = sanad.ShDate;
                    partyLine.DebitFC = 0m;
                    partyLine.CreditFC = 0m;
                }

                Regs.RegPostingLine fxLine = new Regs.RegPostingLine
                {
                    AccID = gain ? fxAccounts.Gain : fxAccounts.Loss,
                    Debit = gain ? 0m : amount,
                    Credit = gain ? amount : 0m,
                    RegType = DocumentSourceTypes.Sanad,
                    Notes = gain ? MultiCurrencyDbCompat.LineNoteFxGain : MultiCurrencyDbCompat.LineNoteFxLoss,
                    NoPaper = noPaper,
                    LineNo = 0,
                    CostCenterID = sanad.CenterID
                };

                // A gain is written party debit then gain credit; a loss is written loss debit
                // then party credit, so within each pair the debit line always comes first. A gain
                // of 5 gives party Dr 5 and gain account Cr 5.
                if (gain)
                {
                    partyLine.LineNo = lineNo++;
                    fxLine.LineNo = lineNo++;
                    posting.Add(partyLine);
                    posting.Add(fxLine);
                }
                else
                {
                    fxLine.LineNo = lineNo++;
                    partyLine.LineNo = lineNo++;
                    posting.Add(fxLine);
                    posting.Add(partyLine);
                }
            }

            // The entry header is in the voucher's base currency at rate 1; the foreign details
            // live only on the party lines.
            Regs regs = new Regs
            {
                CurrencyID = sanad.BaseCurrencyID,
                BaseCurrencyID = sanad.BaseCurrencyID,
                ExchangeRate = 1m,
                RateDate = sanad.ShDate,
                RateType = MultiCurrencyDbCompat.BaseFxRateType
            };
            // A user ID that is not positive falls back to the application's current user setting.
            int entryId = regs.PostFromLines(
                regHeadRef: ClsMain.Instance.GetRefCode(),
                regHeadType: FxRealizedRefType,
                regHeadNotes: MultiCurrencyDbCompat.NotePrefixFxSettlement + (sanad.ShCode ?? sanad.ShRef.ToString()),
                regHeadStatus: SourceModules.AccountingVouchers,
                userId: sanad.UserID > 0 ? sanad.UserID : global::App.AppSettings2.Default.CurrentUserID,
                fiscalYearId: sanad.FiscalYearID,
                costCenterId: sanad.CenterID,
                createdDate: sanad.ShDate,
                lines: posting,
                transaction: transaction);
            // Stamps the new header with the settlement FX document type and the voucher ID, which
            // DeleteSettlementRealizedFx later looks up.
            StampRegHeadSource(entryId, DocumentSourceTypes.SanadFxSettlement, sanad.ShID, transaction);
            return entryId;
        }

        /// <summary>
        /// Tags a journal header with its source document so it can be found and deleted with that
        /// document later; a non-positive header ID does nothing.
        /// </summary>
        private void StampRegHeadSource(int regHeadId, string sourceDocType, int sourceDocId, MySqlTransaction transaction)
        {
            if (regHeadId <= 0)
            {
                return;
            }

            // Updates only the header row with this ID.
            const string sql = @"UPDATE regs
                                    SET SourceDocType = @docType,
                                        SourceDocID = @docId
                                    WHERE regHeadID = @id;";

            ExecuteWrite(sql, new[]
            {
                new MySqlParameter(MultiCurrencyDbCompat.Bp_DocType, MySqlDbType.VarChar) { Value = sourceDocType },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_DocId, MySqlDbType.Int64) { Value = sourceDocId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_RegHeadId, MySqlDbType.Int32) { Value = regHeadId }
            }, transaction);
        }

        /// <summary>
        /// Returns the distinct account IDs that appear in the posted lines of the given journal
        /// headers. Null input, an empty list or only non-positive IDs return an empty list without
        /// querying.
        /// </summary>
        public List<int> ReadPostedAccountIds(IEnumerable<int> regHeadIds, MySqlTransaction transaction)
        {
            var accounts = new List<int>();
            // Duplicates and non-positive IDs are removed so every parameter in the IN list is
            // unique.
            var ids = (regHeadIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return accounts;
            }

            List<MySqlParameter> args = new List<MySqlParameter>();
            List<string> names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                string name = MultiCurrencyDbCompat.Bp_Id + i.ToString();
                names.Add(name);
                args.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = ids[i] });
            }

            DataTable dt = new DataTable();
            ExecuteRead(
                MultiCurrencyDbCompat.SqlDistinctAccIdFromGlEntriesByRegHeadIn +
                string.Join(",", names) +
                MultiCurrencyDbCompat.IdInCommaClose,
                args.ToArray(),
                dt,
                transaction);

            // Reads the first column by position and keeps each positive account once, in the
            // order the query returns them.
            foreach (DataRow row in dt.Rows)
            {
                int accId = ToInt(row[0], 0);
                if (accId > 0 && !accounts.Contains(accId))
                {
                    accounts.Add(accId);
                }
            }

            return accounts;
        }

        /// <summary>
        /// A settlement paid in the invoice's own currency uses the settlement rate; any other case
        /// uses the current invoice rate resolved for the settlement date. Null gives 0.
        /// </summary>
        private static decimal EffectiveInvoiceRate(Allocation allocation)
        {
            if (allocation == null)
            {
                return 0m;
            }

            if (allocation.InvoiceCurrencyID > 0 && allocation.InvoiceCurrencyID == allocation.SettlementCurrencyID)
            {
                return allocation.SettlementRate;
            }

            return allocation.CurrentInvoiceRate;
        }

        /// <summary>
        /// Builds the party-account lines of a settlement voucher, one per invoice currency, each
        /// for the base total settled in that currency. The group in the voucher's currency comes
        /// first, has no explicit currency, and also absorbs any advance excess. Other groups carry
        /// their currency with a foreign amount and a rate. If no group is in the voucher currency,
        /// the excess gets a line of its own at the end. A non-positive party account returns an
        /// empty list.
        /// </summary>
        public System.Collections.Generic.List<Regs.SanadPostingAccountLine> BuildSettlementPartyLines(
            System.Collections.Generic.IEnumerable<Allocation> allocations,
            int partyAccId,
            int settlementCurrencyId,
            int baseCurrencyId,
            decimal advanceExcessBC,
            int? costCenterId)
        {
            var result = new System.Collections.Generic.List<Regs.SanadPostingAccountLine>();
            if (partyAccId <= 0) return result;

            // Uses the system base currency when none is given; a missing settlement currency
            // means the voucher is in base currency.
            if (baseCurrencyId <= 0) baseCurrencyId = ResolveBaseCurrencyId();
            int voucherCurrencyId = settlementCurrencyId > 0 ? settlementCurrencyId : baseCurrencyId;
            // A negative advance excess counts as zero.
            decimal excess = System.Math.Max(0m, advanceExcessBC);
            bool advanceFolded = false;

            // The sort puts the voucher-currency group first and the rest in ascending currency ID
            // order, so the line order is the same on every call.
            foreach (var grp in (allocations ?? System.Linq.Enumerable.Empty<Allocation>())
                .Where(a => a != null)
                .GroupBy(a => a.InvoiceCurrencyID > 0 ? a.InvoiceCurrencyID : baseCurrencyId)
                .OrderBy(g => g.Key == voucherCurrencyId ? 0 : 1)
                .ThenBy(g => g.Key)
                .ToList())
            {
                decimal baseAmount = grp.Sum(a => a.SettlementTotalBC);
                // Base amount for the voucher-currency group is the settled base total plus the
                // excess: 375 settled with 25 excess gives 400.
                if (grp.Key == voucherCurrencyId)
                {
                    result.Add(new Regs.SanadPostingAccountLine
                    {
                        AccID = partyAccId,
                        Amount = excess > 0m ? RoundFx(baseAmount + excess) : baseAmount,
                        CostCenterID = costCenterId
                    });
                    advanceFolded = true;
                    continue;
                }

                // Reached only when the voucher currency is foreign; the base-currency group is
                // written with its currency set and rate 1.
                if (grp.Key == baseCurrencyId)
                {
                    result.Add(new Regs.SanadPostingAccountLine
                    {
                        AccID = partyAccId,
                        Amount = baseAmount,
                        CostCenterID = costCenterId,
                        CurrencyID = baseCurrencyId,
                        ExchangeRate = 1m
                    });
                    continue;
                }

                // The foreign amount is everything relieved in the invoice currency, paid plus
                // discount.
                decimal foreignAmount = RoundFx(grp.Sum(a => a.PaidAmountInvoiceFC + a.DiscountAmountInvoiceFC));
                decimal rate = grp.Select(EffectiveInvoiceRate).FirstOrDefault(r => r > 0m);
                // Without a usable effective rate, the rate is derived from the group itself and
                // rounded to seven places: base 375 over foreign 100 gives 3.75. With no foreign
                // amount the rate stays empty.
                if (rate <= 0m && foreignAmount > 0.000001m)
                {
                    rate = Math.Round(baseAmount / foreignAmount, 7, MidpointRounding.AwayFromZero);
                }

                result.Add(new Regs.SanadPostingAccountLine
                {
                    AccID = partyAccId,
                    Amount = baseAmount,
                    CostCenterID = costCenterId,
                    CurrencyID = grp.Key,
                    AmountFC = foreignAmount,
                    ExchangeRate = rate > 0m ? rate : (decimal?)null
                });
            }

            // Excess is added on its own only when no group matched the voucher currency; amounts
            // of 0.000001 or less are dropped.
            if (!advanceFolded && excess > 0.000001m)
            {
                result.Add(new Regs.SanadPostingAccountLine
                {
                    AccID = partyAccId,
                    Amount = RoundFx(excess),
                    CostCenterID = costCenterId
                });
            }
            return result;
        }

        /// <summary>
        /// Returns the label of the first invoice currency whose rate cannot be resolved for the
        /// settlement date, or an empty string when all can. Invoices in base currency or already
        /// in the settlement currency need no such rate and are skipped.
        /// </summary>
        public string FindMissingCrossCurrencySpotRate(IEnumerable<Allocation> allocations, DateTime settlementDate)
        {
            if (allocations == null)
            {
                return string.Empty;
            }

            HashSet<int> emitted = new HashSet<int>();
            foreach (Allocation a in allocations)
            {
                if (a == null || a.InvoiceCurrencyID <= 0 || a.BaseCurrencyID <= 0)
                {
                    continue;
                }

                // These cases need no cross rate: the invoice is in base, or the payment is in the
                // invoice's own currency.
                if (a.InvoiceCurrencyID == a.BaseCurrencyID || a.InvoiceCurrencyID == a.SettlementCurrencyID)
                {
                    continue;
                }

                // Each currency is looked up only once, however many allocations use it.
                if (!emitted.Add(a.InvoiceCurrencyID))
                {
                    continue;
                }

                // The lookup is made for the voucher document type, and a result counts only if it
                // is resolved with a positive rate.
                DocumentExchangeRateResult decision = FxRateService.Resolve(a.InvoiceCurrencyID, a.BaseCurrencyID, settlementDate.Date, DocumentExchangeRateResolver.DocTypeSanad, false);

                if (decision == null || !decision.IsResolved || decision.ExchangeRate <= 0m)
                {
                    return CurrencyRateContract.CurrencyLabel(_db, a.InvoiceCurrencyID);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// For foreign-currency allocations, replaces the carrying rate with one read from the
        /// ledger for the invoice's account and currency between the invoice date and the
        /// settlement date, then recomputes carrying relief and the carrying difference.
        /// Allocations whose invoice, date, account or value cannot be found keep the historical
        /// figures set by BuildAllocations.
        /// </summary>
        public void ApplyCarryingAmounts(IList<Allocation> allocations, int? partyAccId, DateTime settlementDate, MySqlTransaction transaction)
        {
            if (allocations == null || allocations.Count == 0)
            {
                return;
            }

            // Base-currency invoices and allocations without positive IDs are left alone.
            List<Allocation> fxRows = allocations.Where(a => a != null && a.InvoiceID > 0 && a.InvoiceCurrencyID > 0 && a.BaseCurrencyID > 0 && a.InvoiceCurrencyID != a.BaseCurrencyID).ToList();
            if (fxRows.Count == 0)
            {
                return;
            }

            List<int> invoiceIds = fxRows.Select(a => a.InvoiceID).Distinct().ToList();
            List<MySqlParameter> args = new List<MySqlParameter>();
            List<string> names = new List<string>();
            for (int i = 0; i < invoiceIds.Count; i++)
            {
                string name = MultiCurrencyDbCompat.Bp_CarryInvoiceId + i.ToString();
                names.Add(name);
                args.Add(new MySqlParameter(name, MySqlDbType.Int32) { Value = invoiceIds[i] });
            }

            DataTable dt = new DataTable();
            ExecuteRead(MultiCurrencyDbCompat.SqlInvoicesIdCcCpByIds + string.Join(",", names) + MultiCurrencyDbCompat.SqlParamListClose, args.ToArray(), dt, transaction);
            // Keyed by invoice ID; ToDictionary throws if the query returns the same ID twice.
            Dictionary<int, DataRow> invMap = dt.AsEnumerable().ToDictionary(r => ToInt(r[MultiCurrencyDbCompat.Col_InvoiceID], 0));
            string sqlCarry = MultiCurrencyDbCompat.SqlSettSthSumBcParty;

            foreach (Allocation a in fxRows)
            {
                DataRow inv;
                if (!invMap.TryGetValue(a.InvoiceID, out inv) || inv.IsNull(MultiCurrencyDbCompat.Col_InvoiceDate))
                {
                    continue;
                }

                // The account comes from the invoice's own account column, else from the party
                // account passed in; without either the allocation is skipped.
                int cpr = ToInt(inv[MultiCurrencyDbCompat.Col_GenericAccountId], 0);
                if (cpr <= 0)
                {
                    cpr = partyAccId ?? 0;
                }
                if (cpr <= 0)
                {
                    continue;
                }

                // One scalar query per allocation, filtered by account, currency and the span from
                // invoice date to settlement date.
                decimal localBalanceAtSettlement = ToDecimal(ExecuteScalar(sqlCarry, new[]
                {
                        new MySqlParameter(MultiCurrencyDbCompat.Bp_AccId, MySqlDbType.Int32) { Value = cpr },
                        new MySqlParameter(MultiCurrencyDbCompat.Bp_CurrencyId, MySqlDbType.Int32) { Value = a.InvoiceCurrencyID },
                        new MySqlParameter(MultiCurrencyDbCompat.Bp_InvoiceDate, MySqlDbType.Date) { Value = Convert.ToDateTime(inv[MultiCurrencyDbCompat.Col_InvoiceDate]).Date },
                        new MySqlParameter(MultiCurrencyDbCompat.Bp_SettlementDate, MySqlDbType.Date) { Value = settlementDate.Date }
                    }, transaction), 0m);

                // A null, zero or negative result leaves the allocation unchanged.
                if (localBalanceAtSettlement <= 0m)
                {
                    continue;
                }

                // The normalized value is used as the carrying rate; a non-positive result again
                // leaves the allocation unchanged.
                decimal rate = NormalizeRate(localBalanceAtSettlement, a.InvoiceCurrencyID, a.BaseCurrencyID);
                if (rate <= 0m)
                {
                    continue;
                }

                // Example: 100 invoice units at a carrying rate of 3.72 give relief 372; against
                // 375 settled the carrying difference is 3.
                decimal foreignAmount = a.PaidAmountInvoiceFC + a.DiscountAmountInvoiceFC;
                a.CarryingRate = rate;
                a.CarryingReliefBC = RoundFx(foreignAmount * rate);
                a.RealizedFxVsCarryingBC = RoundFx(a.SettlementTotalBC - a.CarryingReliefBC);
            }
        }

        /// <summary>
        /// Posts a realized-difference entry for a posted voucher's foreign-currency lines,
        /// comparing what each account was relieved at with its running average rate. Returns the
        /// new header ID, or 0 when nothing is posted. The earlier entry for the voucher is deleted
        /// first, so a voucher that no longer produces a difference loses its old entry.
        /// </summary>
        public int PostVoucherAverageRateRealizedFx(Sanad sanad, int voucherRegHeadId, IEnumerable<int> excludeAccountIds, MySqlTransaction transaction)
        {
            if (sanad == null || sanad.ShID <= 0) return 0;
            // Deletion comes before the header check, so calling with a zero header ID clears the
            // old entry without posting a new one.
            DeleteVoucherAverageRateRealizedFx(sanad.ShID, transaction);
            if (voucherRegHeadId <= 0) return 0;

            // Without any base currency nothing can be measured, and 0 is returned.
            int baseCurrencyId = ToInt(sanad.BaseCurrencyID, 0);
            if (baseCurrencyId <= 0)
            { baseCurrencyId = ResolveBaseCurrencyId(); }

            if (baseCurrencyId <= 0)
            { return 0; }

            DataTable src = new DataTable();
            ExecuteRead(MultiCurrencyDbCompat.SqlRegsFxAvgSourceByHead, new[] { new MySqlParameter(MultiCurrencyDbCompat.Bp_RegHeadId, MySqlDbType.Int32) { Value = voucherRegHeadId } }, src, transaction);
            if (src.Rows.Count == 0) return 0;

            // An account counts as cash when its code starts with one of the configured
            // balance-sheet cash prefixes; blank prefixes never match.
            string[] cashRoots = CashFlowRuleRepository.GetBalanceSheetCashPrefixes() ?? new string[0];
            bool AccountUsesCashBook(string code)
            {
                return cashRoots.Any(root => !string.IsNullOrWhiteSpace(root) && (code ?? string.Empty).StartsWith(root, StringComparison.Ordinal));
            }

            List<DataRow> rows = src.AsEnumerable().ToList();
            // A voucher whose lines are all cash accounts in one currency is skipped entirely;
            // cash lines in more than one currency still go on to the checks below.
            if (rows.All(r => AccountUsesCashBook(Convert.ToString(r[MultiCurrencyDbCompat.Col_AccCode]))))
            {
                int distinctCurrencies = rows.Select(r => ToInt(r[MultiCurrencyDbCompat.Col_FenderCurrencyID], 0)).Distinct().Count();
                if (distinctCurrencies == 1) return 0;
            }

            // Accounts the caller lists, for example ones already handled by a settlement entry,
            // are left out.
            HashSet<int> excluded = new HashSet<int>(excludeAccountIds ?? Enumerable.Empty<int>());
            // Keeps only posted and approved lines of the two average-rate document types in a
            // foreign currency, then groups them by account and currency so each pair is measured
            // once.
            var groups = rows
                .Where(r => ToInt(r[MultiCurrencyDbCompat.Col_IsPosted], 0) == 1 && ToInt(r[MultiCurrencyDbCompat.Col_IsApproved], 0) == 1)
                .Where(r =>
                {
                    string docType = Convert.ToString(r[MultiCurrencyDbCompat.Col_DocType]);
                    return string.Equals(docType, MultiCurrencyDbCompat.AvgRateDocTypePrimary, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(docType, MultiCurrencyDbCompat.AvgRateDocTypeSecondary, StringComparison.OrdinalIgnoreCase);
                })
                .Where(r => ToInt(r[MultiCurrencyDbCompat.Col_FenderCurrencyID], 0) > 0 && ToInt(r[MultiCurrencyDbCompat.Col_FenderCurrencyID], 0) != baseCurrencyId)
                .Where(r => !excluded.Contains(ToInt(r[MultiCurrencyDbCompat.Col_AccID], 0)))
                .GroupBy(r => new { Acc = ToInt(r[MultiCurrencyDbCompat.Col_AccID], 0), Cur = ToInt(r[MultiCurrencyDbCompat.Col_FenderCurrencyID], 0) })
                .ToList();
            if (groups.Count == 0) return 0;

            var fxAccounts = ResolveRealizedFxAccounts();
            List<Regs.RegPostingLine> posting = new List<Regs.RegPostingLine>();
            int lineNo = 1;
            string noPaper = sanad.ShNoPaper ?? sanad.ShCode;

            // Lines are numbered from 1 across all groups, party line first and FX line second in
            // every pair.
            foreach (var g in groups)
            {
                string accCode = Convert.ToString(g.First()[MultiCurrencyDbCompat.Col_AccCode]);
                // Balance of the account in this currency up to the voucher date, leaving out this
                // voucher and its own earlier average-rate entry.
                var bal = ReadAverageForeignBalance(g.Key.Acc, g.Key.Cur, sanad, voucherRegHeadId, baseCurrencyId, transaction);
                decimal fcBefore = bal.FC, bcBefore = bal.BC;
                // A zero foreign balance gives no average, and base and foreign balances of
                // opposite sign give a meaningless one, so both are skipped.
                if (Math.Abs(fcBefore) < 0.000001m || Math.Sign(fcBefore) != Math.Sign(bcBefore)) continue;

                // Customer accounts with a credit foreign balance and supplier accounts with a
                // debit foreign balance are skipped.
                bool isCust = UasChartMap.Position.Customers.Matches(accCode);
                bool isSup = UasChartMap.Position.Suppliers.Matches(accCode);
                if (isCust && fcBefore < 0m) continue;
                if (isSup && fcBefore > 0m) continue;

                // Average rate = base balance / foreign balance: 3700 / 1000 = 3.7.
                decimal avg = bcBefore / fcBefore;
                // A debit balance is settled by the voucher's credit lines, a credit balance by
                // its debit lines; only that side's amounts are summed.
                bool debitSettlement = fcBefore > 0m;
                decimal achievedFc = debitSettlement ? g.Sum(r => ToDecimal(r[MultiCurrencyDbCompat.Col_CreditAmountFC], 0m)) : g.Sum(r => ToDecimal(r[MultiCurrencyDbCompat.Col_DebitAmountFC], 0m));
                decimal achievedBc = debitSettlement ? g.Sum(r => ToDecimal(r[MultiCurrencyDbCompat.Col_CreditAmountBC], 0m)) : g.Sum(r => ToDecimal(r[MultiCurrencyDbCompat.Col_DebitAmountBC], 0m));
                if (achievedFc <= 0.000001m || achievedBc <= 0.000001m) continue;

                // Only the part that does not exceed the balance is measured. Example: balance
                // 1000 FC at 3.7, voucher credits 1200 FC for 4500 base; settleFc = 1000, planned
                // = 4500 × 1000/1200 = 3750, diff = 3700 − 3750 = −50.
                decimal settleFc = Math.Min(achievedFc, Math.Abs(fcBefore));
                decimal planned = achievedBc * (settleFc / achievedFc);
                // Differences under 0.01 are not posted.
                decimal diff = RoundFx(settleFc * avg - planned);
                if (Math.Abs(diff) < 0.01m) continue;

                // For a debit balance a positive difference credits the party, for a credit
                // balance a negative one does; crediting the party is a loss, anything else a
                // gain. In the −50 example above the party is debited 50 and the gain account
                // credited 50.
                bool creditsParty = debitSettlement ? diff > 0m : diff < 0m;
                bool gain = !creditsParty;
                decimal abs = Math.Abs(diff);
                // A missing gain or loss account throws as soon as it is needed, before the entry
                // is posted.
                int accId = gain ? fxAccounts.Gain : fxAccounts.Loss; if (accId <= 0) throw new InvalidOperationException(MultiCurrencyDbCompat.MsgFxRealDiffAccountMissing + Environment.NewLine + MultiCurrencyDbCompat.MsgFxRealDiffSetupHint);
                // Uses the first line's cost center when positive, else the voucher's.
                int firstCenterId = ToInt(g.First()[MultiCurrencyDbCompat.Col_CostCenterID], 0);
                int? costCenterId = firstCenterId > 0 ? firstCenterId : sanad.CenterID;
                // The party line keeps the foreign currency and average rate with zero foreign
                // amounts, so only its base value changes.
                posting.Add(new Regs.RegPostingLine { AccID = g.Key.Acc, Debit = creditsParty ? 0m : abs, Credit = creditsParty ? abs : 0m, DebitFC = 0m, CreditFC = 0m, CurrencyID = g.Key.Cur, BaseCurrencyID = baseCurrencyId, ExchangeRate = avg, RateDate = sanad.ShDate, RegType = DocumentSourceTypes.Sanad, Notes = MultiCurrencyDbCompat.NoteFxAvgRatePrefix + (sanad.ShCode ?? string.Empty), NoPaper = noPaper, LineNo = lineNo++, CostCenterID = costCenterId });
                posting.Add(new Regs.RegPostingLine { AccID = accId, Debit = creditsParty ? abs : 0m, Credit = creditsParty ? 0m : abs, CurrencyID = baseCurrencyId, BaseCurrencyID = baseCurrencyId, ExchangeRate = 1m, RateDate = sanad.ShDate, RegType = DocumentSourceTypes.Sanad, Notes = gain ? MultiCurrencyDbCompat.LineNoteFxGain : MultiCurrencyDbCompat.LineNoteFxLoss, NoPaper = noPaper, LineNo = lineNo++, CostCenterID = costCenterId });
            }
            if (posting.Count == 0) return 0;

            // Header in base currency at rate 1; the negative-cash guard bypass follows the
            // voucher's own override flag.
            Regs regs = new Regs { CurrencyID = baseCurrencyId, BaseCurrencyID = baseCurrencyId, ExchangeRate = 1m, RateDate = sanad.ShDate, RateType = MultiCurrencyDbCompat.BaseFxRateType, BypassNegativeCashGuard = sanad.AllowNegativeCashOverride };
            int entryId = regs.PostFromLines(ClsMain.Instance.GetRefCode(), FxRealizedRefType, MultiCurrencyDbCompat.NoteFxAvgRatePrefix + (sanad.ShCode ?? sanad.ShRef.ToString()), SourceModules.AccountingVouchers, sanad.UserID > 0 ? sanad.UserID : global::App.AppSettings2.Default.CurrentUserID, sanad.FiscalYearID, sanad.CenterID, sanad.ShDate, posting, false, transaction);
            // Stamps the header with the average-rate document type so
            // DeleteVoucherAverageRateRealizedFx can find it later.
            StampRegHeadSource(entryId, DocumentSourceTypes.SanadFxRealized, sanad.ShID, transaction);
            return entryId;
        }

        /// <summary>
        /// Removes every average-rate FX entry stamped with this voucher ID.
        /// </summary>
        public void DeleteVoucherAverageRateRealizedFx(int shId, MySqlTransaction transaction)
        { DeletePostedFxByHeader(shId, DocumentSourceTypes.SanadFxRealized, transaction); }

        /// <summary>
        /// Removes every settlement FX entry stamped with this voucher ID.
        /// </summary>
        public void DeleteSettlementRealizedFx(int shId, MySqlTransaction transaction)
        { DeletePostedFxByHeader(shId, DocumentSourceTypes.SanadFxSettlement, transaction); }

        /// <summary>
        /// Finds the journal entries stamped with the given document type and voucher ID and
        /// deletes each one by its reference and type. A non-positive voucher ID or blank type does
        /// nothing.
        /// </summary>
        private void DeletePostedFxByHeader(int shId, string docType, MySqlTransaction transaction)
        {
            if (shId <= 0 || string.IsNullOrWhiteSpace(docType)) return;
            DataTable rows = new DataTable(); ExecuteRead(MultiCurrencyDbCompat.SqlRegsRefTypeByDoc, new[] { new MySqlParameter(MultiCurrencyDbCompat.Bp_DocType, MySqlDbType.VarChar) { Value = docType }, new MySqlParameter(MultiCurrencyDbCompat.Bp_ShId, MySqlDbType.Int64) { Value = shId } }, rows, transaction);
            if (rows.Rows.Count == 0) return;
            Regs regs = new Regs();
            // Rows with a null or non-positive reference are skipped; an unreadable type falls
            // back to the FX header type.
            foreach (DataRow r in rows.Rows)
            { long refCode = r[MultiCurrencyDbCompat.Col_FineRef] == DBNull.Value ? 0L : Convert.ToInt64(r[MultiCurrencyDbCompat.Col_FineRef]); int refType = ToInt(r[MultiCurrencyDbCompat.Col_RegType], FxRealizedRefType); if (refCode > 0) regs.DeleteEntryByRefAndType(refCode, refType, transaction); }
        }

        /// <summary>
        /// Returns the account's foreign and base balance in one currency for the voucher's fiscal
        /// year as the sum of two queries: a summary up to the bound date restricted to posted
        /// entries, with this voucher and its own average-rate entry passed in to be left out, and
        /// a separate same-day summary added on top. Empty results count as zero.
        /// </summary>
        private (decimal FC, decimal BC) ReadAverageForeignBalance(int accId, int currencyId, Sanad sanad, int excludeVoucherHeadId, int baseCurrencyId, MySqlTransaction transaction)
        {
            DataTable beforeTable = new DataTable();
            // The date bound passed is the day after the voucher date.
            string sqlBefore = MultiCurrencyDbCompat.SqlRegsForeignBalanceSummaryFrom + PostedEntriesSqlFilter.Clause(MultiCurrencyDbCompat.Alias_RegsH) + MultiCurrencyDbCompat.SqlRegsForeignBalanceSummaryAnd;
            ExecuteRead(sqlBefore, new[]
            {
                new MySqlParameter(MultiCurrencyDbCompat.Bp_AccId, MySqlDbType.Int32) { Value = accId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_CurrencyId, MySqlDbType.Int32) { Value = currencyId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_FiscalYearId, MySqlDbType.Int32) { Value = sanad.FiscalYearID },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_BeforeDate, MySqlDbType.DateTime) { Value = sanad.ShDate.Date.AddDays(1d) },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_RegHeadId, MySqlDbType.Int32) { Value = excludeVoucherHeadId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_DocType, MySqlDbType.VarChar) { Value = DocumentSourceTypes.SanadFxRealized },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_ShId, MySqlDbType.Int64) { Value = sanad.ShID }
            }, beforeTable, transaction);

            decimal fc = beforeTable.Rows.Count > 0 ? ToDecimal(beforeTable.Rows[0][MultiCurrencyDbCompat.Col_SumFeed], 0m) : 0m;
            decimal bc = beforeTable.Rows.Count > 0 ? ToDecimal(beforeTable.Rows[0][MultiCurrencyDbCompat.Col_SumFenderRecite], 0m) : 0m;

            // Same-day totals come from a separate query and are added to the first result.
            DataTable sameDayTable = new DataTable();
            ExecuteRead(MultiCurrencyDbCompat.SqlRegsForeignBalanceSameDay, new[]
            {
                new MySqlParameter(MultiCurrencyDbCompat.Bp_AccId, MySqlDbType.Int32) { Value = accId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_CurrencyId, MySqlDbType.Int32) { Value = currencyId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_FiscalYearId, MySqlDbType.Int32) { Value = sanad.FiscalYearID },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_SameDate, MySqlDbType.Date) { Value = sanad.ShDate.Date }
            }, sameDayTable, transaction);
            if (sameDayTable.Rows.Count > 0)
            {
                fc += ToDecimal(sameDayTable.Rows[0][MultiCurrencyDbCompat.Col_SumFeed], 0m);
                bc += ToDecimal(sameDayTable.Rows[0][MultiCurrencyDbCompat.Col_SumFenderRecite], 0m);
            }
            return (fc, bc);
        }

        /// <summary>
        /// Same two-query pattern as ReadAverageForeignBalance, for any account and date, leaving
        /// out the entry with the given reference. Non-positive account or currency IDs return
        /// zeros without querying.
        /// </summary>
        public (decimal FC, decimal BC) ReadAccountForeignBalance(int accountId, int currencyId, int fiscalYearId, DateTime asOfDate, long excludeRegHeadRef, MySqlTransaction transaction)
        {
            if (accountId <= 0 || currencyId <= 0)
            {
                return (0m, 0m);
            }

            DataTable beforeTable = new DataTable();
            string sqlBefore = MultiCurrencyDbCompat.SqlAccountForeignBalanceSummaryFrom + PostedEntriesSqlFilter.Clause(MultiCurrencyDbCompat.Alias_RegsH) + MultiCurrencyDbCompat.SqlRegsForeignBalanceSummaryAnd;
            ExecuteRead(sqlBefore, new[]
            {
                new MySqlParameter(MultiCurrencyDbCompat.Bp_AccId, MySqlDbType.Int32) { Value = accountId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_CurrencyId, MySqlDbType.Int32) { Value = currencyId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_BeforeDate, MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1d) },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_ExcludeRef, MySqlDbType.Int64) { Value = excludeRegHeadRef }
            }, beforeTable, transaction);

            decimal fc = beforeTable.Rows.Count > 0 ? ToDecimal(beforeTable.Rows[0][MultiCurrencyDbCompat.Col_SumFeed], 0m) : 0m;
            decimal bc = beforeTable.Rows.Count > 0 ? ToDecimal(beforeTable.Rows[0][MultiCurrencyDbCompat.Col_SumFenderRecite], 0m) : 0m;

            DataTable sameDayTable = new DataTable();
            ExecuteRead(MultiCurrencyDbCompat.SqlRegsForeignBalanceSameDay, new[]
            {
                new MySqlParameter(MultiCurrencyDbCompat.Bp_AccId, MySqlDbType.Int32) { Value = accountId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_CurrencyId, MySqlDbType.Int32) { Value = currencyId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_FiscalYearId, MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(MultiCurrencyDbCompat.Bp_SameDate, MySqlDbType.Date) { Value = asOfDate.Date }
            }, sameDayTable, transaction);
            if (sameDayTable.Rows.Count > 0)
            {
                fc += ToDecimal(sameDayTable.Rows[0][MultiCurrencyDbCompat.Col_SumFeed], 0m);
                bc += ToDecimal(sameDayTable.Rows[0][MultiCurrencyDbCompat.Col_SumFenderRecite], 0m);
            }

            return (fc, bc);
        }

        /// <summary>
        /// Reads the realized gain and loss accounts from the posting rules after making sure their
        /// schema exists; an account still missing is looked up with its own scalar query. A result
        /// of 0 means none was found, which callers treat as an error.
        /// </summary>
        public (int Gain, int Loss) ResolveRealizedFxAccounts()
        {
            _postingRules.EnsureSchema();
            int gain = _postingRules.ResolveFxRealizedGainAccount(0, MultiCurrencyDbCompat.LegacyFxRealizedGainSetccaKind);
            int loss = _postingRules.ResolveFxRealizedLossAccount(0, MultiCurrencyDbCompat.LegacyFxRealizedLossSetccaKind);
            // Each account falls back on its own, so a configured gain account is kept even when
            // the loss account needs the fallback.
            if (gain <= 0)
            {
                gain = ToInt(_db.ExecuteScalar(MultiCurrencyDbCompat.SqlFxRealizedGainAccountByWallet, null), 0);
            }

            if (loss <= 0)
            {
                loss = ToInt(_db.ExecuteScalar(MultiCurrencyDbCompat.SqlFxRealizedLossAccountByWallet, null), 0);
            }

            return (gain, loss);
        }

        /// <summary>
        /// Delegates to the compatibility helper; the caller treats a non-positive result as
        /// unknown.
        /// </summary>
        public int ResolveBaseCurrencyId()
        {
            return _compat.ResolveBaseCurrencyId();
        }

        /// <summary>
        /// Delegates to the compatibility helper; every rate read from the grid, the database or
        /// the resolver goes through it before use.
        /// </summary>
        public decimal NormalizeRate(decimal rate, int currencyId, int baseCurrencyId)
        {
            return _compat.NormalizeRate(rate, currencyId, baseCurrencyId);
        }

        /// <summary>
        /// Converts a row's remaining balance into the settlement currency. It works on any grid,
        /// reading each column only if present and falling back to the alternative remaining
        /// columns. If paying in the invoice's own currency the foreign remaining is returned
        /// unchanged. Otherwise a foreign remaining is first taken to base at the settlement-date
        /// rate, then divided by the settlement rate when that currency is not base. Example: 100
        /// at 3.75 gives 375 base; at a settlement rate of 1.5 that is 250. A missing settlement
        /// rate gives 0.
        /// </summary>
        public decimal GetRemainingInSettlementCurrency(
            DataRow row,
            int settlementCurrencyId,
            int baseCurrencyId,
            decimal settlementRate,
            DateTime? settlementDate = null)
        {
            if (row == null)
                return 0m;

            // Missing or non-positive currencies fall back to the base currency passed in, so a
            // bare row is treated as a base-currency balance.
            int rowBaseCurrencyId = ToInt(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_BaseCurrencyID) ? row[MultiCurrencyDbCompat.Col_BaseCurrencyID] : null, baseCurrencyId);
            if (rowBaseCurrencyId <= 0)
                rowBaseCurrencyId = baseCurrencyId;

            int invoiceCurrencyId = ToInt(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_InvoiceCurrencyID) ? row[MultiCurrencyDbCompat.Col_InvoiceCurrencyID] : null, rowBaseCurrencyId);
            if (invoiceCurrencyId <= 0)
                invoiceCurrencyId = rowBaseCurrencyId;

            // The foreign remaining falls back to base remaining divided by the booked rate, the
            // same rule used elsewhere in this class.
            decimal remainingBase = ToDecimal(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_RemainingBC) ? row[MultiCurrencyDbCompat.Col_RemainingBC] : DbRead(row, MultiCurrencyDbCompat.Col_SetDim_RemainingAmountBC), 0m);
            decimal invoiceRate = NormalizeRate(ToDecimal(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_ExchangeRateInv) ? row[MultiCurrencyDbCompat.Col_ExchangeRateInv] : null, 0m), invoiceCurrencyId, rowBaseCurrencyId);
            decimal remainingForeign = ToDecimal(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_RemainingFC) ? row[MultiCurrencyDbCompat.Col_RemainingFC] : DbRead(row, MultiCurrencyDbCompat.Col_SetDim_RemainingAmountFC), invoiceCurrencyId == rowBaseCurrencyId ? remainingBase : (invoiceRate > 0m ? RoundFx(remainingBase / invoiceRate) : 0m));

            // A missing settlement currency means the row's base, so the base remaining is
            // returned as it is.
            int effectiveSettlementCurrencyId = settlementCurrencyId <= 0 ? rowBaseCurrencyId : settlementCurrencyId;
            if (effectiveSettlementCurrencyId == invoiceCurrencyId)
                return RoundFx(remainingForeign);

            decimal remainingInBase;
            // A foreign remaining needs the settlement-date rate and throws if none can be found;
            // the date defaults to today.
            if (invoiceCurrencyId != rowBaseCurrencyId)
            {
                remainingInBase = RoundFx(remainingForeign * RequireDocumentExchangeRate(row, settlementDate ?? DateTime.Today, rowBaseCurrencyId, invoiceCurrencyId));
            }
            else
                remainingInBase = remainingBase;

            if (effectiveSettlementCurrencyId == rowBaseCurrencyId)
                return RoundFx(remainingInBase);

            // A settlement currency without a positive rate gives 0 payable rather than an
            // exception.
            decimal effectiveSettlementRate = NormalizeRate(settlementRate, effectiveSettlementCurrencyId, rowBaseCurrencyId);
            if (effectiveSettlementRate <= 0m)
                return 0m;

            return RoundFx(remainingInBase / effectiveSettlementRate);
        }

        /// <summary>
        /// Returns the invoice currency's rate for the row. A positive value already in the
        /// current-rate column is used; otherwise the rate is resolved and written back into that
        /// column, so later calls for the same row skip the lookup. A base-currency row resolves to
        /// 1.
        /// </summary>
        private decimal ResolveDocumentExchangeRate(DataRow row, DateTime effectiveDate, int baseCurrencyId)
        {
            if (row == null) return 0m;
            int rowBaseCurrencyId = ToInt(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_BaseCurrencyID) ? row[MultiCurrencyDbCompat.Col_BaseCurrencyID] : null, baseCurrencyId);
            if (rowBaseCurrencyId <= 0) rowBaseCurrencyId = baseCurrencyId;
            int invoiceCurrencyId = ToInt(row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_InvoiceCurrencyID) ? row[MultiCurrencyDbCompat.Col_InvoiceCurrencyID] : null, rowBaseCurrencyId);
            if (invoiceCurrencyId <= 0) invoiceCurrencyId = rowBaseCurrencyId;

            // Reading the cached cell first keeps calls for many rows from repeating the same
            // lookup.
            if (row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_CurrentExchangeRate))
            {
                decimal current = ToDecimal(row[MultiCurrencyDbCompat.Col_CurrentExchangeRate], 0m);
                if (current > 0m) return NormalizeRate(current, invoiceCurrencyId, rowBaseCurrencyId);
            }

            // The resolver throws if the lookup itself fails; it can also return 0 when no usable
            // rate comes back.
            decimal resolved = ResolveConcreteDocumentRateFromAutomaticResolver(invoiceCurrencyId, effectiveDate, rowBaseCurrencyId);
            if (row.Table.Columns.Contains(MultiCurrencyDbCompat.Col_CurrentExchangeRate)) row[MultiCurrencyDbCompat.Col_CurrentExchangeRate] = resolved;
            return resolved;
        }

        /// <summary>
        /// Like ResolveDocumentExchangeRate, but a zero result throws the standard missing-rate
        /// message instead of being returned.
        /// </summary>
        private decimal RequireDocumentExchangeRate(DataRow row, DateTime effectiveDate, int baseCurrencyId, int invoiceCurrencyId)
        {
            decimal resolved = ResolveDocumentExchangeRate(row, effectiveDate, baseCurrencyId);
            if (resolved > 0m) return resolved;
            throw new InvalidOperationException(CurrencyRateContract.BuildMissingMessage(invoiceCurrencyId, CurrencyRateContract.CurrencyLabel(_db, invoiceCurrencyId), effectiveDate.Date));
        }

        /// <summary>
        /// Builds the rate service on first use and reuses it for the rest of this instance's life.
        /// </summary>
        private DocumentExchangeRateService FxRateService
        {
            get { return _fxRateService ?? (_fxRateService = new DocumentExchangeRateService(_db)); }
        }

        /// <summary>
        /// Looks up the rate from a foreign currency to base for a date, using the voucher document
        /// type. Returns 1 for base or an unknown currency, throws when the base currency is
        /// unknown or the lookup reports failure, and otherwise returns the normalized rate, or 0
        /// when no positive rate came back.
        /// </summary>
        private decimal ResolveConcreteDocumentRateFromAutomaticResolver(
            int foreignCurrencyId,
            DateTime documentDate,
            int baseCurrencyId)
        {
            if (foreignCurrencyId <= 0 || foreignCurrencyId == baseCurrencyId)
            {
                return 1m;
            }

            if (baseCurrencyId <= 0)
            {
                throw CurrencyRateContract.BuildMissingBaseCurrency();
            }

            // The lookup is made for the voucher document type with the final flag false.
            DocumentExchangeRateResult decision = FxRateService.Resolve(foreignCurrencyId, baseCurrencyId, documentDate, DocumentExchangeRateResolver.DocTypeSanad, false);

            CurrencyRateContract.EnsureLookupSucceededOrThrow(decision, foreignCurrencyId, CurrencyRateContract.CurrencyLabel(_db, foreignCurrencyId), documentDate.Date);
            return decision != null && decision.IsResolved && decision.ExchangeRate > 0m ? NormalizeRate(decision.ExchangeRate, foreignCurrencyId, baseCurrencyId) : 0m;
        }

        /// <summary>
        /// Returns the value of the first listed column that exists and is not null, or DBNull when
        /// none qualifies; blank names are skipped.
        /// </summary>
        private static object DbRead(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null)
            {
                return DBNull.Value;
            }

            foreach (string column in columns)
            {
                if (!string.IsNullOrWhiteSpace(column) && row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                {
                    return row[column];
                }
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Adds a typed column only when the table lacks it, setting its default for rows added
        /// later; an existing column is left as is even if its type differs.
        /// </summary>
        private static void EnsureColumn(DataTable dt, string name, Type type, object defaultValue)
        {
            if (dt.Columns.Contains(name)) return;

            DataColumn column = dt.Columns.Add(name, type);
            if (defaultValue != null)
            {
                column.DefaultValue = defaultValue;
            }
        }

        /// <summary>
        /// Converts a database value to decimal without throwing. Null and DBNull fail, bools
        /// become 1 or 0, integer types convert directly, doubles and floats fail when NaN,
        /// infinite or out of decimal range, and anything else is parsed as text.
        /// </summary>
        private static bool TryToDecimal(object value, out decimal result)
        {
            result = default(decimal);
            if (value == null || value == DBNull.Value) return false;

            if (value is decimal)
            {
                result = (decimal)value;
                return true;
            }
            if (value is bool)
            {
                result = ((bool)value) ? 1m : 0m;
                return true;
            }
            // Integer types of every width convert exactly, since decimal can hold them all.
            if (value is byte || value is sbyte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong)
            {
                result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }
            // The range check comes before the cast so a huge double fails instead of throwing.
            if (value is double)
            {
                double d = (double)value;
                if (Double.IsNaN(d) || Double.IsInfinity(d)) return false;
                if (d > (double)Decimal.MaxValue || d < (double)Decimal.MinValue) return false;
                result = (decimal)d;
                return true;
            }
            if (value is float)
            {
                float f = (float)value;
                if (Single.IsNaN(f) || Single.IsInfinity(f)) return false;
                if (f > (float)Decimal.MaxValue || f < (float)Decimal.MinValue) return false;
                result = (decimal)f;
                return true;
            }

            // Text is trimmed and parsed first with invariant rules and then with the current
            // culture: "1,234.5" succeeds on the first try, while a comma-decimal value such as
            // "3,75" may need the second.
            string s = value as string;
            if (s == null) s = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (String.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();

            if (Decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result)) return true;
            if (Decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out result)) return true;
            return false;
        }

        /// <summary>
        /// Converts to int via TryToDecimal; unreadable or out-of-range values return the fallback.
        /// </summary>
        private static int ToInt(object value, int fallback)
        {
            decimal d;
            if (!TryToDecimal(value, out d)) return fallback;

            // Banker's rounding: 2.5 becomes 2 and 3.5 becomes 4.
            d = Math.Round(d, MidpointRounding.ToEven);
            if (d > (decimal)Int32.MaxValue || d < (decimal)Int32.MinValue) return fallback;
            return (int)d;
        }

        /// <summary>
        /// Returns the fallback when the value cannot be read as a decimal.
        /// </summary>
        private static decimal ToDecimal(object value, decimal fallback)
        {
            decimal result;
            if (!TryToDecimal(value, out result)) return fallback;
            return result;
        }

        /// <summary>
        /// Returns null instead of a fallback, which lets callers tell a missing value from zero.
        /// </summary>
        private static decimal? ToNullableDecimal(object value)
        {
            decimal result;
            if (!TryToDecimal(value, out result)) return null;
            return result;
        }

        /// <summary>
        /// Rounds to six places with halves away from zero: 0.0000005 becomes 0.000001 and
        /// −0.0000005 becomes −0.000001.
        /// </summary>
        private static decimal RoundFx(decimal value)
        {
            return Math.Round(value, 6, MidpointRounding.AwayFromZero);
        }
    }
}
