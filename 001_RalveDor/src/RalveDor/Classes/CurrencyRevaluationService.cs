/*
 * Works out the unrealized exchange difference on account balances held in currencies other than
 * the base currency as of an evaluation date, then posts or reverses the journal vouchers for
 * those differences. BuildPreview merges balances from three journal sources by account and
 * currency, drops non-monetary and advance balances, resolves one period-end rate per currency and
 * returns a selectable table. Post takes that table, keeps the selected material rows, and inside
 * a period-close lock and one transaction writes a run row, posts the voucher, links them and
 * stores per-account detail. ReverseRun posts a mirrored voucher for a stored run and marks the
 * run so that only one reversal can be recorded. The public exclusion lists are instance state
 * refilled by every BuildPreview call, so they describe only the latest preview.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.Classes
{
    /// <summary>
    /// Service for monetary FX revaluation at period-end.
    /// Calculates unrealized gains/losses on monetary accounts in foreign currencies
    /// and posts journal entries to account for them in the income statement.
    /// </summary>
    public sealed class CurrencyRevaluationService
    {
        /// <summary>
        /// All helpers built in the constructor share this instance, so their queries go through
        /// the same database access object.
        /// </summary>
        private readonly DatabaseAccess _db;
        private readonly MultiCurrencyDbCompat _compat;
        private readonly MultiCurrencyUiService _currencyUi;
        /// <summary>
        /// Supplies the unrealized gain and loss accounts used by ResolveUnrealizedFxAccounts.
        /// </summary>
        private readonly RalveDor.AppForms.Settings.PostingAccountSettingsService _postingRules;
        /// <summary>
        /// Resolves period-end rates for BuildPreview through ResolvePeriodEndRate.
        /// </summary>
        private readonly DocumentExchangeRateService _fxResolver;

        /// <summary>
        /// Used by ReverseRun when the caller's reason is blank, and also passed to the mirrored
        /// reversal posting.
        /// </summary>
        public const string DefaultReversalReason = "عكس إعادة تقييم العملات";
        /// <summary>
        /// Checked against the reason after trimming, so surrounding spaces do not count toward the
        /// limit.
        /// </summary>
        public const int MaxReversalReasonLength = 200;

        /// <summary>Tracks currencies with no period-end rate during BuildPreview.</summary>
        public List<string> MissingRateCurrencies { get; } = new List<string>();

        /// <summary>
        /// Accounts excluded from <see cref="BuildPreview"/> because they hold
        /// foreign-currency advances (a credit balance on a customer account or a
        /// debit balance on a supplier account). They are listed separately so the
        /// amount stays visible instead of being silently hidden.
        /// </summary>
        public List<string> ExcludedAdvanceAccounts { get; } = new List<string>();

        /// <summary>
        /// Accounts dropped from BuildPreview as non-monetary (fixed assets,
        /// intangible assets, inventory, or not flagged as monetary), each with
        /// the reason, so the user can see exactly what was excluded and why.
        /// </summary>
        public List<string> ExcludedNonMonetaryAccounts { get; } = new List<string>();

        // Only revalue a difference at least this big — sub-cent noise after
        // rounding has no business being posted.
        public static readonly decimal MaterialityThreshold = 0.01m;

        /// <summary>
        /// When no database object is passed, a new one is created; the compat, UI and rate helpers
        /// all receive that same object.
        /// </summary>
        public CurrencyRevaluationService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
            _compat = new MultiCurrencyDbCompat(_db);
            _currencyUi = new MultiCurrencyUiService(_db);
            // Unlike the other helpers, this one is constructed without the database object.
            _postingRules = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
            _fxResolver = new DocumentExchangeRateService(_db);
        }

        /// <summary>
        /// True when the currency-revaluation run table plus the reversal-tracking
        /// columns the reverse path needs are all present.
        /// </summary>
        private bool ReversalColumnsPresent()
        {
            // All four checks must pass; ReverseRun calls this twice, clearing the cached schema
            // snapshot between the calls so a freshly upgraded database is not refused.
            return _compat.TableExists(FinancialTables.CurrencyRevaluationRuns)
                && _compat.ColumnExists(FinancialTables.CurrencyRevaluationRuns, "ReversalRegHeadId")
                && _compat.ColumnExists(FinancialTables.CurrencyRevaluationRuns, "ReversedAt")
                && _compat.ColumnExists(FinancialTables.CurrencyRevaluationRuns, "ReversedBy");
        }

        public void EnsureSchema()
        {
            // Called first by BuildPreview, Post and ReverseRun so that every path validates the
            // schema before touching data.
            DaqiqSchemaContract.ValidateApplicationSchema(_db, false);
        }

        public int ResolveBaseCurrencyId()
        {
            // A result of zero or less means no base currency is configured, which BuildPreview
            // rejects with a dedicated message.
            return _compat.ResolveBaseCurrencyId();
        }

        public int ResolveFiscalYearId(DateTime asOfDate)
        {
            // When no fiscal year contains the date the scalar is null and ToInt returns 0, which
            // BuildPreview and Post both treat as invalid.
            return ToInt(_db.ExecuteScalar(
                FiscalYearSql.ResolveContainingDateId,
                new MySqlParameter("Dt", MySqlDbType.Date) { Value = asOfDate.Date }), 0);
        }

        // ---- Inherently non-monetary ASSET classification ------------------
        // Fixed assets, intangible assets and inventory are carried at their
        // original base-currency cost and are not revalued to the current FX
        // rate. They are recognised by account-code prefix.
        private static readonly string[][] InherentlyNonMonetary = new[]
        {
            new[] { "1112", "أصل ثابت" },                 // property/plant/equipment
            new[] { "124",  "أصل غير ملموس" },             // intangible assets
            new[] { "1111", "مخزون/بضاعة" }                // inventory / goods
        };

        /// <summary>
        /// Non-null (a human-readable reason) when an account should be
        /// excluded from revaluation by classification: it is not flagged as
        /// monetary, or its code belongs to an inherently non-monetary asset
        /// class. Returns null otherwise (so its foreign balance is revalued).
        /// </summary>
        public static string NonMonetaryReason(string accountCode, bool flaggedMonetary)
        {
            // An account not flagged monetary is excluded first, with a fixed reason text, before
            // any code-prefix test is made.
            if (!flaggedMonetary) return "بحث / تحديث";
            // A null code becomes empty, matches no prefix, and so is revalued when the account is
            // flagged monetary.
            string code = (accountCode ?? "").Trim();
            // Prefixes are tested in table order with ordinal comparison: code "11125" matches
            // "1112", "1241" matches "124", while "1113" matches none and yields null.
            foreach (var entry in InherentlyNonMonetary)
            {
                // The reason text is the class label from the table plus a fixed suffix, and
                // BuildPreview shows it beside the account.
                if (code.StartsWith(entry[0], StringComparison.Ordinal))
                    return entry[1] + " — غير نقدي بطبيعته لا يُعاد تقييمه.";
            }
            return null;
        }

        /// <summary>
        /// True for the foreign-currency advance shape being excluded: a credit
        /// balance on a customer account (money received before invoicing) or a
        /// debit balance on a supplier account (money paid before the payable
        /// exists).
        /// </summary>
        public static bool IsNonMonetaryAdvanceBalance(string accountCode, decimal balanceFc)
        {
            // A blank code or a zero balance is never treated as an advance, so such rows fall
            // through to revaluation.
            if (string.IsNullOrWhiteSpace(accountCode) || balanceFc == 0m) return false;
            // Negative: receipt from a customer before a trade receivable exists.
            // Positive: payment to a supplier before a payable is recognized.
            if (balanceFc < 0m && UasChartMap.Position.Customers.Matches(accountCode))
                return true;
            // A positive foreign balance is a debit, so on a supplier account it marks a
            // prepayment rather than a payable.
            if (balanceFc > 0m && UasChartMap.Position.Suppliers.Matches(accountCode))
                return true;
            // Normal shapes such as a customer debit or a supplier credit return false and are
            // revalued; for example a customer balance of +500 returns false.
            return false;
        }

        // =========================================================================
        //  Build preview (MUST be called before Post)
        // =========================================================================

        public DataTable BuildPreview(DateTime asOfDate, int fiscalYearId, int? centerId = null)
        {
            // Must be called before Post, whose input is the table returned here; every check
            // below throws before any list is cleared.
            EnsureSchema();
            // A default date or a year before 1900 is treated as "no date entered".
            if (asOfDate == DateTime.MinValue || asOfDate.Year < 1900)
                throw new InvalidOperationException("اكتب تاريخ إعادة التقييم أولاً.");
            // A fiscal year id of 0 is what ResolveFiscalYearId returns when no year contains the
            // date.
            if (fiscalYearId <= 0)
                throw new InvalidOperationException(string.Format("تاريخ إعادة التقييم {0} لا يقع ضمن أي سنة مالية حتى يُقبل التقييم.", asOfDate) + Environment.NewLine +
                    "افتح السنة المالية التي يقع فيها هذا التاريخ (أو أضفها) ثم أعد المحاولة." + Environment.NewLine +
                    "تُقيَّد فروقات القيمة بتاريخ إعادة التقييم وفي السنة التي يقع فيها.");

            int baseCurrencyId = ResolveBaseCurrencyId();
            if (baseCurrencyId <= 0)
                throw new InvalidOperationException(CurrencyRateContract.BuildMissingBaseCurrencyMessage());

            // Balances come merged per account and currency, with non-monetary flags already
            // combined across sources.
            var rows = LoadMonetaryBalances(asOfDate, fiscalYearId, centerId, baseCurrencyId);

            var result = BuildTable();
            // The three lists are cleared only after loading succeeds, so a failed load leaves the
            // previous preview's lists in place.
            MissingRateCurrencies.Clear();
            ExcludedAdvanceAccounts.Clear();
            ExcludedNonMonetaryAccounts.Clear();
            // Per-call cache, so a currency held by many accounts is resolved once per preview.
            var rateByCurrency = new Dictionary<int, decimal>();
            // Keeps each currency with a missing rate to a single entry in MissingRateCurrencies.
            var missingSeen = new HashSet<int>();

            foreach (DataRow r in rows.AsEnumerable())
            {
                // LoadMonetaryBalances already filters these cases; the test here repeats the
                // guard on the merged rows.
                int accId = ToInt(r["AccID"]);
                int currencyId = ToInt(r["CurrencyID"]);
                // Only revalue foreign-currency accounts (currency ≠ base).
                if (accId <= 0 || currencyId <= 0 || currencyId == baseCurrencyId) continue;

                // BalanceFC is the sum of DebitFC minus CreditFC, so positive means a foreign
                // debit balance.
                decimal balanceFc = ToMoney(ToDecimal(r["BalanceFC"]));
                // Despite the variable name, this is the base-currency value the account currently
                // carries, summed as Debit minus Credit.
                decimal curDiff = ToMoney(ToDecimal(r["OldBaseBalance"]));
                // A row is skipped only when both sums are zero; a row with zero foreign balance
                // but a base remainder of 5 is kept and later shows a loss of 5.
                if (Math.Abs(balanceFc) < 0.000001m && Math.Abs(curDiff) < 0.000001m) continue; // fully-settled account

                string currencyCode = Convert.ToString(r["CurrencyCode"] ?? "");
                string accCode = Convert.ToString(r["AccCode"] ?? "");

                // Two reasons to skip the row entirely, checked in this order:
                //   1. Non-monetary classification (fixed assets, intangibles,
                //      inventory, or not flagged monetary) — listed with its reason.
                //   2. Foreign-currency advances — listed separately, not posted.
                {
                    // The account counts as monetary only when both flags equal 1; the normal and
                    // opening sources default both to 1, and legacy rows can lower the first to 0.
                    bool flaggedMonetary = ToInt(r["IsNonMonetaryBool"]) == 1
                        && ToInt(r["AccNonMonetary"]) == 1;
                    string excludedReason = NonMonetaryReason(accCode, flaggedMonetary);
                    if (excludedReason != null)
                    {
                        // Entries read as code, name, optional currency in parentheses, then the
                        // reason; the currency part is omitted when its code is blank.
                        ExcludedNonMonetaryAccounts.Add(accCode + " — " + Convert.ToString(r["AccName"] ?? "")
                            + (string.IsNullOrWhiteSpace(currencyCode) ? "" : " (" + currencyCode + ")")
                            + " — " + excludedReason);
                        continue;
                    }
                }

                {
                    // The advance test runs only after the classification test passes, so an
                    // account that fails both appears only in the non-monetary list.
                    if (IsNonMonetaryAdvanceBalance(accCode, balanceFc))
                    {
                        ExcludedAdvanceAccounts.Add(accCode + " — " + Convert.ToString(r["AccName"] ?? "")
                            + (string.IsNullOrWhiteSpace(currencyCode) ? "" : " (" + currencyCode + ")"));
                        // Skipped advances get no preview row, so they are neither preselected nor
                        // posted.
                        continue; // keep it out of the processed amount
                    }
                }

                // Get period-end FX rate for this currency.
                if (!rateByCurrency.TryGetValue(currencyId, out decimal endRate))
                {
                    // This call can throw on a failed lookup, which aborts the whole preview
                    // rather than only this account.
                    endRate = ResolvePeriodEndRate(currencyId, baseCurrencyId, asOfDate.Date);
                    rateByCurrency[currencyId] = endRate;
                }
                // No usable rate for this currency as of the evaluation date: skip
                // the account (the caller surfaces MissingRateCurrencies) rather
                // than post a garbage amount.
                if (endRate <= 0)
                {
                    // A zero or negative rate marks the currency as missing; when the currency
                    // code is blank the entry shows the numeric id instead.
                    if (missingSeen.Add(currencyId))
                    {
                        MissingRateCurrencies.Add(string.IsNullOrWhiteSpace(currencyCode)
                            ? string.Format("العملة #{0}", currencyId)
                            : currencyCode);
                    }
                    continue;
                }

                // New base-currency value = balance_fc * end_rate
                decimal newBaseBalance = ToMoney(balanceFc * endRate);
                // Unrealized gain/loss = new base value − old base value.
                decimal gainLoss = ToMoney(newBaseBalance - curDiff);

                // Example: a foreign balance of 1000 at a rate of 3.75 gives a new base value of
                // 3750; with 3700 carried, the gain is 50 and the row reads as a gain.
                var nr = result.NewRow();
                // Rows with a difference under 0.01 are still listed but start unselected, and
                // Post ignores them even if they are ticked.
                nr["Select"] = Math.Abs(gainLoss) >= 0.01m; // preselect only material differences
                nr["AccID"] = accId;
                nr["AccName"] = Convert.ToString(r["AccName"] ?? "");
                nr["AccCode"] = Convert.ToString(r["AccCode"] ?? "");
                nr["CurrencyID"] = currencyId;
                nr["CurrencyCode"] = currencyCode;
                nr["BalanceFC"] = balanceFc;
                nr["OldBaseBalance"] = curDiff;
                nr["EndRate"] = endRate;
                nr["NewBaseBalance"] = newBaseBalance;
                nr["GainLoss"] = gainLoss;
                // A zero difference is labelled neutral rather than as a gain or loss.
                nr["Direction"] = gainLoss > 0 ? "ربح" : gainLoss < 0 ? "خسارة" : "متعادل";
                // Stored on every row so that the preview table records the base currency that its
                // amounts refer to.
                nr["BaseCurrencyID"] = baseCurrencyId;
                result.Rows.Add(nr);
            }

            return result;
        }

        /// <summary>
        /// Tries the accounting lookup mode first and falls back to the settlement mode, taking the
        /// first lookup that returns a positive, non-missing rate.
        /// </summary>
        private decimal ResolvePeriodEndRate(int fromCurrency, int toCurrency, DateTime asOfDate)
        {
            try
            {
                // The result of each lookup is checked by EnsureLookupSucceededOrThrow before its
                // rate is read, so a failed lookup throws instead of falling through.
                var selling = _fxResolver.Resolve(fromCurrency, toCurrency, asOfDate, DocumentExchangeRateService.LookupModeAccounting,false);
                CurrencyRateContract.EnsureLookupSucceededOrThrow(selling, fromCurrency, CurrencyRateContract.CurrencyLabel(_db, fromCurrency), asOfDate.Date);
                if (selling != null && !DocumentExchangeRateService.IsMissing(selling) && selling.ExchangeRate > 0m)
                    return selling.ExchangeRate;

                // Reached only when the first lookup succeeded but yielded no positive rate.
                var purchase = _fxResolver.Resolve(fromCurrency, toCurrency, asOfDate, DocumentExchangeRateService.LookupModeSettlement,false);
                CurrencyRateContract.EnsureLookupSucceededOrThrow(purchase, fromCurrency, CurrencyRateContract.CurrencyLabel(_db, fromCurrency), asOfDate.Date);
                if (purchase != null && !DocumentExchangeRateService.IsMissing(purchase) && purchase.ExchangeRate > 0m)
                    return purchase.ExchangeRate;

                // Zero tells BuildPreview to list the currency as missing and skip its accounts.
                return 0m;
            }
            catch (Exception ex)
            {
                // Log the internal detail; surface only the generic, supportable message.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "CurrencyRevaluationService.ResolvePeriodEndRate", null, "محاسبة الفروقات", "النظام يعرض رسالة عامة", null, null, null, DaqiqErrorSeverity.Error);
                // Any exception, including one thrown by the success checks above, is logged and
                // then replaced by the standard lookup-failure exception that wraps it.
                throw CurrencyRateContract.BuildLookupFailure(fromCurrency, CurrencyRateContract.CurrencyLabel(_db, fromCurrency), asOfDate.Date, ex);
            }
        }

        // =========================================================================
        //  Post: create revaluation journal entries
        // =========================================================================
        
        /// <summary>
        /// Posts revaluation entries with an auto-derived run code.
        /// Debit/credit direction is stored on the voucher lines; a run is
        /// recorded with its details and linked to the posted voucher.
        /// </summary>
        public PostResult Post(DateTime asOfDate, int fiscalYearId, int? centerId, string notes, DataTable preview, int? userId = null)
        {
            // Posts only from a preview table; the rows are read back as given, so any values
            // edited in the table flow into the voucher.
            EnsureSchema();
            if (preview == null) throw new ArgumentNullException("preview");
            if (asOfDate == DateTime.MinValue || asOfDate.Year < 1900) throw new InvalidOperationException("اكتب تاريخ إعادة التقييم أولاً.");
            // Rejects a fiscal year id of zero or less, an unknown year, or a closed year before
            // any lines are built.
            ValidateOpenFiscalYear(fiscalYearId);

            int baseCurrencyId = ResolveBaseCurrencyId();
            // A null or non-positive user id falls back to the current user from settings.
            int effectiveUserId = userId.GetValueOrDefault() > 0 ? userId.Value : AppSettings2.Default.CurrentUserID;

            // Deleted rows are filtered out first because reading values from a deleted DataRow
            // throws; unticked or immaterial rows are dropped next.
            var selected = preview.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Where(r => DataBool(r["Select"]))
                .Where(r => Math.Abs(ToDecimal(r["GainLoss"])) >= 0.01m)
                .ToList();

            // Fails when nothing is selected, or when every selected difference is below 0.01.
            if (selected.Count == 0) throw new InvalidOperationException("لا توجد حسابات للتقييم.");

            // Item1 is the gain account and Item2 the loss account; both must resolve, even when
            // the selection holds only gains or only losses.
            var fxAccounts = ResolveUnrealizedFxAccounts();
            if (fxAccounts.Item1 <= 0 || fxAccounts.Item2 <= 0)
                throw new InvalidOperationException("لم يتم تحديد حسابات ربح/خسارة فروقات العملة." + Environment.NewLine +
                    "اضبط حسابات ربح/خسارة فروقات العملة في إعدادات القيود المالية.");

            // Build revaluation lines.
            var lines = new List<Regs.RegPostingLine>();
            int lineNo = 1;
            foreach (DataRow r in selected)
            {
                int accId = ToInt(r["AccID"]);
                decimal gainLoss = ToMoney(ToDecimal(r["GainLoss"]));
                // Repeats the materiality test after rounding and also drops rows without a valid
                // account id.
                if (accId <= 0 || Math.Abs(gainLoss) < 0.01m) continue;

                string currencyCode = Convert.ToString(r["CurrencyCode"] ?? "");
                string accCode = Convert.ToString(r["AccCode"] ?? "");
                string accName = Convert.ToString(r["AccName"] ?? "");
                string lineNotes = string.Format("{0} تقييم فروقات العملة — حساب {1} ({2}) بتاريخ {3}", currencyCode, accCode, accName, asOfDate);
                int fxCurrencyId = ToInt(r["CurrencyID"]);
                decimal exchangeRate = ToDecimal(r["EndRate"]);
                // A single row without a positive rate aborts the whole post before anything is
                // written.
                if (exchangeRate <= 0)
                    throw new InvalidOperationException(string.Format("لا يمكن ترحيل فروقات {0} بدون سعر صرف رسمي حتى {1:d}.", currencyCode, asOfDate) + Environment.NewLine +
                        "أضف كتاب/سعر صرف فعال للعملة قبل تنفيذ ترحيل التقييم.");

                // Foreign amounts on these lines are zero, so they move the account's
                // base-currency value and leave its foreign amount untouched; using the example of
                // 50, the account is debited 50.
                if (gainLoss > 0m)
                {
                    // Unrealized gain → DR account by gain, CR fx gain.
                    lines.Add(new Regs.RegPostingLine
                    {
                        AccID = accId,
                        Debit = gainLoss,
                        Credit = 0m,
                        DebitFC = 0m,
                        CreditFC = 0m,
                        CurrencyID = fxCurrencyId,
                        BaseCurrencyID = baseCurrencyId,
                        ExchangeRate = exchangeRate,
                        RateDate = asOfDate.Date,
                        RateType = "تقييم فروقات العملة",
                        RegType = "إعادة تقييم",
                        Notes = lineNotes,
                        LineNo = lineNo++,
                        CostCenterID = centerId
                    });
                    // The gain side is booked in the base currency at rate 1 and credited with the
                    // same 50, so each account pair balances on its own.
                    lines.Add(new Regs.RegPostingLine
                    {
                        AccID = fxAccounts.Item1,
                        Debit = 0m,
                        Credit = gainLoss,
                        DebitFC = 0m,
                        CreditFC = 0m,
                        CurrencyID = baseCurrencyId,
                        BaseCurrencyID = baseCurrencyId,
                        ExchangeRate = 1m,
                        RateDate = asOfDate.Date,
                        RateType = "تقييم فروقات العملة",
                        RegType = "إعادة تقييم",
                        Notes = "أرباح فروقات إعادة التقييم — غير نقدي",
                        LineNo = lineNo++,
                        CostCenterID = centerId
                    });
                }
                else
                {
                    // Unrealized loss → DR fx loss, CR account by loss.
                    decimal absLoss = Math.Abs(gainLoss);
                    // For a loss the order is reversed: the loss account is debited first, in base
                    // currency at rate 1, with the absolute amount.
                    lines.Add(new Regs.RegPostingLine
                    {
                        AccID = fxAccounts.Item2,
                        Debit = absLoss,
                        Credit = 0m,
                        DebitFC = 0m,
                        CreditFC = 0m,
                        CurrencyID = baseCurrencyId,
                        BaseCurrencyID = baseCurrencyId,
                        ExchangeRate = 1m,
                        RateDate = asOfDate.Date,
                        RateType = "تقييم فروقات العملة",
                        RegType = "إعادة تقييم",
                        Notes = "خسائر فروقات إعادة التقييم — غير نقدي",
                        LineNo = lineNo++,
                        CostCenterID = centerId
                    });
                    // The revalued account is credited with the same absolute amount in its own
                    // currency at the period-end rate; a difference of -20 gives a debit of 20 and
                    // a credit of 20.
                    lines.Add(new Regs.RegPostingLine
                    {
                        AccID = accId,
                        Debit = 0m,
                        Credit = absLoss,
                        DebitFC = 0m,
                        CreditFC = 0m,
                        CurrencyID = fxCurrencyId,
                        BaseCurrencyID = baseCurrencyId,
                        ExchangeRate = exchangeRate,
                        RateDate = asOfDate.Date,
                        RateType = "تقييم فروقات العملة",
                        RegType = "إعادة تقييم",
                        Notes = lineNotes,
                        LineNo = lineNo++,
                        CostCenterID = centerId
                    });
                }
            }

            // Guards the case where every selected row was skipped inside the loop.
            if (lines.Count == 0) throw new InvalidOperationException("لا توجد سطور تقييم صالحة.");

            // Create run header.
            int runId = 0;
            // These three are filled inside the transaction and read back when building the
            // result.
            int regHeadId = 0;
            string regHeadCode = null;
            // The run code is "CRL-" plus the ISO-formatted evaluation date; inside the
            // transaction it may receive a numeric suffix.
            string runCode = "CRL-" + asOfDate.ToString(DaqiqFormats.IsoDate);
            // Caller notes are trimmed; blank notes are replaced by a generated text that includes
            // the formatted date.
            string headerNotes = string.IsNullOrWhiteSpace(notes)
                ? "ترحيل فروقات إعادة تقييم العملات — بتاريخ " + DaqiqFormats.FormatDate(asOfDate)
                : notes.Trim();

            // The period-close lock wraps the whole transaction, so the checks and writes below
            // run while the lock is held.
            WithPeriodCloseDateLock(fiscalYearId, centerId, () =>
            {
                _db.InTransaction((conn, tx) =>
                {
                    // Checked inside the lock and transaction: the date must lie in an open period
                    // and no later unreversed run may exist for this year and center.
                    EnsurePostingDateOpen(asOfDate, fiscalYearId, centerId);

                    // Example: when the count query reports one run already using the code, the
                    // new run code gets the suffix "-2".
                    var runCodeCount = ToInt(_db.ExecuteScalar(
                        FinancialPostingSql.CountCurrencyRevaluationRunsByCode,
                        new MySqlParameter("RunCode", MySqlDbType.VarChar) { Value = runCode }), 0);
                    if (runCodeCount > 0)
                        runCode = runCode + "-" + (runCodeCount + 1);

                    // The run row is inserted before the voucher so its id can be passed to the
                    // posting engine as the source reference.
                    _db.RunSql(
                        FinancialPostingSql.InsertCurrencyRevaluationRun,
                        new MySqlParameter("RunCode", MySqlDbType.VarChar) { Value = runCode },
                        new MySqlParameter("Dt", MySqlDbType.Date) { Value = asOfDate.Date },
                        new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                        new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = centerId ?? (object)DBNull.Value },
                        new MySqlParameter("BaseCurrencyID", MySqlDbType.Int32) { Value = baseCurrencyId },
                        new MySqlParameter("Notes", MySqlDbType.VarChar) { Value = (object)headerNotes ?? DBNull.Value },
                        new MySqlParameter("UserID", MySqlDbType.Int32) { Value = effectiveUserId });

                    // The last insert id is read from the same transaction that inserted the run
                    // row, which is why this query follows the insert directly.
                    var idVal = _db.ExecuteScalar(
                        FinancialPostingSql.SelectLastInsertId, null);
                    runId = ToInt(idVal, 0);
                    if (runId <= 0) throw new InvalidOperationException("تعذر تحديد هوية سجل تقييم الفروقات بعد الإدخال.");

                    // Post the journal voucher through the regular posting engine.
                    Regs h = new Regs
                    {
                        CurrencyID = baseCurrencyId,
                        BaseCurrencyID = baseCurrencyId,
                        ExchangeRate = 1m,
                        RateDate = asOfDate.Date,
                        RateType = "تقييم فروقات العملة"
                    };

                    // The voucher is posted in base currency at rate 1 inside the same
                    // transaction, with the run id and this service's name passed as the final
                    // arguments.
                    int postedHeadId = h.PostFromLines(
                        ClsMain.Instance.GetRefCode(),
                        3,
                        headerNotes,
                        "إعادة تقييم",
                        effectiveUserId,
                        fiscalYearId,
                        centerId,
                        asOfDate.Date,
                        lines,
                        false,
                        tx,
                        baseCurrencyId,
                        baseCurrencyId,
                        1m,
                        asOfDate.Date,
                        "تقييم فروقات العملة",
                        null,
                        null,
                        true,
                        "CurrencyRevaluationService",
                        runId);

                    regHeadId = postedHeadId;
                    // A non-positive voucher id ends the post with an exception instead of leaving
                    // a run without a voucher.
                    if (regHeadId <= 0) throw new InvalidOperationException("تعذر إنشاء سجل تقييم الفروقات.");
                    regHeadCode = h.RegHeadCode;

                    // Links the run row back to the voucher that was just posted.
                    _db.RunSql(
                        FinancialPostingSql.UpdateCurrencyRevaluationRunRegRefs,
                        new MySqlParameter("RegHeadID", MySqlDbType.Int32) { Value = regHeadId },
                        new MySqlParameter("Notes", MySqlDbType.VarChar) { Value = (object)headerNotes ?? DBNull.Value },
                        new MySqlParameter("RunID", MySqlDbType.Int32) { Value = runId });

                    // Writes one detail row per selected preview row using the preview's values; a
                    // null EndRate is stored as 1.
                    foreach (DataRow r in selected)
                        _db.RunSql(
                            FinancialPostingSql.InsertCurrencyRevaluationRunDetail,
                            new MySqlParameter("RunID", MySqlDbType.Int32) { Value = runId },
                            new MySqlParameter("AccID", MySqlDbType.Int32) { Value = ToInt(r["AccID"]) },
                            new MySqlParameter("CurrencyID", MySqlDbType.Int32) { Value = ToInt(r["CurrencyID"]) },
                            new MySqlParameter("BalanceFC", MySqlDbType.Decimal) { Value = ToDecimal(r["BalanceFC"]) },
                            new MySqlParameter("OldBaseBalance", MySqlDbType.Decimal) { Value = ToDecimal(r["OldBaseBalance"]) },
                            new MySqlParameter("EndRate", MySqlDbType.Decimal) { Value = ToDecimal(r["EndRate"], 1m) },
                            new MySqlParameter("NewBaseBalance", MySqlDbType.Decimal) { Value = ToDecimal(r["NewBaseBalance"]) },
                            new MySqlParameter("GainLoss", MySqlDbType.Decimal) { Value = ToDecimal(r["GainLoss"]) },
                            new MySqlParameter("Notes", MySqlDbType.VarChar) { Value = (object)headerNotes ?? DBNull.Value });
                });
            });

            // RowsCount is the number of selected preview rows, not the number of voucher lines,
            // which is twice that when every row posts.
            return new PostResult
            {
                RunId = runId,
                RegHeadId = regHeadId,
                RowsCount = selected.Count,
                RunCode = runCode,
                RegHeadCode = regHeadCode
            };
        }

        /// <summary>
        /// Looks up each account in the posting settings first, using the given keys, and falls
        /// back to a fixed query only for the account still missing.
        /// </summary>
        public (int, int) ResolveUnrealizedFxAccounts()
        {
            _postingRules.EnsureSchema();
            int gainId = _postingRules.ResolveFxUnrealizedGainAccount(0, "FewqatUnrealizedGain");
            int lossId = _postingRules.ResolveFxUnrealizedLossAccount(0, "FewqatUnrealizedLoss");

            // The fallbacks run independently, so a configured gain account is kept even when the
            // loss account comes from the fallback query.
            if (gainId <= 0 || lossId <= 0)
            {
                if (gainId <= 0)
                    gainId = ToInt(_db.ExecuteScalar(FinancialPostingSql.SelectAccountIdByIacDailyAccountCode, null), 0);
                if (lossId <= 0)
                    lossId = ToInt(_db.ExecuteScalar(FinancialPostingSql.SelectAccountIdByLadaFarwaqByCode, null), 0);
            }

            // Either value can still be 0 here; Post checks both and refuses to continue.
            return (gainId, lossId);
        }

        /// <summary>
        /// Merges three sources into one row per account and currency; the order of the calls sets
        /// the starting flags, as AccumulateRows explains.
        /// </summary>
        private DataTable LoadMonetaryBalances(DateTime asOfDate, int fiscalYearId, int? centerId, int baseCurrencyId)
        {
            var merged = new DataTable();
            merged.Columns.Add("AccID", typeof(int));
            merged.Columns.Add("AccCode", typeof(string));
            merged.Columns.Add("AccName", typeof(string));
            merged.Columns.Add("CurrencyID", typeof(int));
            merged.Columns.Add("CurrencyCode", typeof(string));
            merged.Columns.Add("BalanceFC", typeof(decimal));
            merged.Columns.Add("OldBaseBalance", typeof(decimal));
            merged.Columns.Add("IsNonMonetaryBool", typeof(int));
            merged.Columns.Add("AccNonMonetary", typeof(int));

            // Keys take the form "accountId|currencyId", so the same pair from different sources
            // sums into a single row.
            var map = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            AccumulateRows(QueryNormalFxRows(asOfDate, fiscalYearId, centerId, baseCurrencyId), merged, map, baseCurrencyId);
            AccumulateRows(QueryOpeningBalanceFxRows(asOfDate, fiscalYearId, centerId, baseCurrencyId), merged, map, baseCurrencyId);
            AccumulateRows(QueryLegacyFxRows(asOfDate, fiscalYearId, centerId, baseCurrencyId), merged, map, baseCurrencyId);

            return merged;
        }

        /// <summary>
        /// Reads posted currency lines for the target fiscal year only, grouped by account and
        /// currency, and drops groups whose foreign and base sums are both zero.
        /// </summary>
        private DataTable QueryNormalFxRows(DateTime asOfDate, int fiscalYearId, int? centerId, int baseCurrencyId)
        {
            var dt = new DataTable();
            string sql =
                @"SELECT jl.AccID, jl.AccName, jl.AccCode, jl.CurrencyID,
                        cur.CurrencyCode,
                        SUM(jl.DebitFC - jl.CreditFC) AS BalanceFC,
                        SUM(jl.Debit - jl.Credit) AS OldBaseBalance
                 FROM " + JournalTables.LineCurrency + @" jl
                 INNER JOIN " + JournalTables.Head + @" j ON j.JEID = jl.JEID
                 LEFT JOIN accCurrency cur ON cur.CurrencyID = jl.CurrencyID
                 WHERE " + PostedEntriesSqlFilter.Condition("j") + @"
                   AND jl.CurrencyID IS NOT NULL
                   AND jl.CurrencyID <> @BaseCurrencyID
                   AND j.EntryDate < @AsOfDate
                   AND j.FYID = @FYID
                   AND (@CenterID IS NULL OR j.CenterID = @CenterID)
                 GROUP BY jl.AccID, jl.AccName, jl.AccCode, jl.CurrencyID,
                          cur.CurrencyCode
                 HAVING ABS(SUM(jl.DebitFC) - SUM(jl.CreditFC)) >= 0.000001
                     OR ABS(SUM(jl.Debit) - SUM(jl.Credit)) >= 0.000001;";

            _db.GetData(sql, new MySqlParameter[]
                {
                    new MySqlParameter("BaseCurrencyID", MySqlDbType.Int32) { Value = baseCurrencyId },
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("AsOfDate", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                    new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = (object)centerId ?? DBNull.Value }
                },
                dt);
            return dt;
        }

        /// <summary>
        /// Reads posted currency lines from every fiscal year with a lower id than the target year,
        /// each limited to that year's own date range and to the evaluation date.
        /// </summary>
        private DataTable QueryOpeningBalanceFxRows(DateTime asOfDate, int fiscalYearId, int? centerId, int baseCurrencyId)
        {
            var dt = new DataTable();
            string sql =
                @"SELECT jl.AccID, jl.AccName, jl.AccCode, jl.CurrencyID,
                        cur.CurrencyCode,
                        SUM(jl.DebitFC - jl.CreditFC) AS BalanceFC,
                        SUM(jl.Debit - jl.Credit) AS OldBaseBalance
                 FROM " + JournalTables.LineCurrency + @" jl
                 INNER JOIN " + JournalTables.Head + @" j ON j.JEID = jl.JEID
                 LEFT JOIN accCurrency cur ON cur.CurrencyID = jl.CurrencyID
                 INNER JOIN " + FinancialTables.FiscalYear + @" fy_target
                   ON fy_target.FYID = @FYID
                 INNER JOIN " + FinancialTables.FiscalYear + @" fy_prev
                   ON fy_prev.FYID < fy_target.FYID
                 WHERE " + PostedEntriesSqlFilter.Condition("j") + @"
                   AND jl.CurrencyID IS NOT NULL
                   AND jl.CurrencyID <> @BaseCurrencyID
                   AND j.EntryDate >= fy_prev.StartDate
                   AND j.EntryDate <= LEAST(@Dt, fy_prev.EndDate)
                   AND (@CenterID IS NULL OR j.CenterID = @CenterID)
                 GROUP BY jl.AccID, jl.AccName, jl.AccCode, jl.CurrencyID,
                          cur.CurrencyCode
                 HAVING ABS(SUM(jl.DebitFC) - SUM(jl.CreditFC)) >= 0.000001
                     OR ABS(SUM(jl.Debit) - SUM(jl.Credit)) >= 0.000001;";

            // Unlike the normal query, the date is passed as a plain date and compared with the
            // inclusive LEAST bound.
            _db.GetData(sql, new MySqlParameter[]
                {
                    new MySqlParameter("BaseCurrencyID", MySqlDbType.Int32) { Value = baseCurrencyId },
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("Dt", MySqlDbType.Date) { Value = asOfDate.Date },
                    new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = (object)centerId ?? DBNull.Value }
                },
                dt);
            return dt;
        }

        /// <summary>
        /// Reads the plain journal line table for the target year, excluding voided lines and
        /// heads, and skips any line that already has a currency-line row so it is not counted
        /// twice.
        /// </summary>
        private DataTable QueryLegacyFxRows(DateTime asOfDate, int fiscalYearId, int? centerId, int baseCurrencyId)
        {
            var dt = new DataTable();
            string sql =
                @"SELECT jl.AccID, jl.AccName, jl.AccCode, jl.CurrencyID,
                        cur.CurrencyCode,
                        SUM(jl.DebitFC - jl.CreditFC) AS BalanceFC,
                        SUM(jl.Debit - jl.Credit) AS OldBaseBalance,
                        COALESCE(MIN(CASE WHEN IFNULL(jl.IsNonMonetary,0)=1 THEN 0 ELSE 1 END),1) AS IsNonMonetaryBool
                 FROM " + JournalTables.Line + @" jl
                 INNER JOIN " + JournalTables.Head + @" j ON j.JEID = jl.JEID
                 LEFT JOIN accCurrency cur ON cur.CurrencyID = jl.CurrencyID
                 WHERE jl.CurrencyID IS NOT NULL
                   AND jl.CurrencyID <> @BaseCurrencyID
                   AND j.FYID = @FYID
                   AND IFNULL(jl.IsVoided,0) = 0
                   AND IFNULL(j.IsVoided,0) = 0
                   AND j.EntryDate <= @Dt
                   AND (@CenterID IS NULL OR j.CenterID = @CenterID)
                   AND (jl.AccID IS NULL OR NOT EXISTS (
                        SELECT 1 FROM " + JournalTables.LineCurrency + @" lcExists
                        WHERE lcExists.JEID = j.JEID AND lcExists.JLID = jl.JLID
                   ))
                 GROUP BY jl.AccID, jl.AccName, jl.AccCode, jl.CurrencyID, cur.CurrencyCode
                 HAVING ABS(SUM(jl.DebitFC) - SUM(jl.CreditFC)) >= 0.000001
                     OR ABS(SUM(jl.Debit) - SUM(jl.Credit)) >= 0.000001;";

            // The legacy query uses an inclusive date comparison, so entries on the evaluation
            // date itself are included.
            _db.GetData(sql, new MySqlParameter[]
                {
                    new MySqlParameter("BaseCurrencyID", MySqlDbType.Int32) { Value = baseCurrencyId },
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("Dt", MySqlDbType.Date) { Value = asOfDate.Date },
                    new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = (object)centerId ?? DBNull.Value }
                },
                dt);
            return dt;
        }

        /// <summary>
        /// A null source table is ignored; rows with an invalid id or in the base currency are
        /// skipped, as in BuildPreview.
        /// </summary>
        private static void AccumulateRows(DataTable rows, DataTable merged, Dictionary<string, DataRow> map, int baseCurrencyId)
        {
            if (rows == null) return;
            foreach (DataRow r in rows.Rows)
            {
                int accId = ToInt(r["AccID"]);
                int currencyId = ToInt(r["CurrencyID"]);
                if (accId <= 0 || currencyId <= 0 || currencyId == baseCurrencyId) continue;

                // The account code and name are taken from the first source row for each pair;
                // later rows only add amounts and may lower the flag.
                string key = accId + "|" + currencyId;
                if (!map.TryGetValue(key, out DataRow mr))
                {
                    mr = merged.NewRow();
                    mr["AccID"] = accId;
                    mr["AccCode"] = Convert.ToString(r["AccCode"] ?? "");
                    mr["AccName"] = Convert.ToString(r["AccName"] ?? "");
                    mr["CurrencyID"] = currencyId;
                    mr["CurrencyCode"] = Convert.ToString(r["CurrencyCode"] ?? "");
                    mr["BalanceFC"] = 0m;
                    mr["OldBaseBalance"] = 0m;
                    // The flags start from the source row that first creates the
                    // account/currency entry. The normal query runs first and has neither column,
                    // so its rows start at 1 (monetary). A later legacy row can lower the
                    // flag to 0.
                    mr["IsNonMonetaryBool"] = r.Table.Columns.Contains("IsNonMonetaryBool") ? ToInt(r["IsNonMonetaryBool"]) : 1;
                    mr["AccNonMonetary"] = r.Table.Columns.Contains("AccNonMonetary") ? ToInt(r["AccNonMonetary"]) : 1;
                    merged.Rows.Add(mr);
                    map[key] = mr;
                }
                // Math.Min makes the flag sticky: once any legacy group for the pair reports 0,
                // the merged row stays 0.
                if (r.Table.Columns.Contains("IsNonMonetaryBool"))
                    mr["IsNonMonetaryBool"] = Math.Min(ToInt(mr["IsNonMonetaryBool"]), ToInt(r["IsNonMonetaryBool"]));
                // Each running sum is rounded to seven places after every addition, as ToMoney
                // defines.
                mr["BalanceFC"] = ToMoney(ToDecimal(mr["BalanceFC"]) + ToDecimal(r["BalanceFC"]));
                mr["OldBaseBalance"] = ToMoney(ToDecimal(mr["OldBaseBalance"]) + ToDecimal(r["OldBaseBalance"]));
            }
        }

        /// <summary>
        /// Fails for an id of zero or less, for an id with no matching row, and for a year whose
        /// IsClosed value equals 1.
        /// </summary>
        private void ValidateOpenFiscalYear(int fiscalYearId)
        {
            if (fiscalYearId <= 0)
                throw new InvalidOperationException("تعذر تحديد أمر الشغل الحالي لهذا القيد.");

            var tbl = new DataTable();
            _db.GetData(FiscalYearSql.SelectById, new MySqlParameter[] { new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId } }, tbl);
            if (tbl.Rows.Count == 0)
                throw new InvalidOperationException("سنة مالية غير موجودة.");
            if (Convert.ToInt32(tbl.Rows[0]["IsClosed"]) == 1)
                throw new InvalidOperationException("أمر الشغل " + Convert.ToString(tbl.Rows[0]["FYCodeData"]) + " مغلق. افتح السنة المالية أولاً.");
        }

        /// <summary>
        /// A null or DBNull result means the date is open; any other value is returned as the
        /// closing message.
        /// </summary>
        private string GetClosePeriodMessage(DateTime entryDate, int fiscalYearId, int? centerId)
        {
            try
            {
                object value = _db.ExecuteScalar(FinancialPostingSql.SelectIsPostingDatePeriodClosed, new MySqlParameter("Dt", MySqlDbType.Date) { Value = entryDate.Date }, new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId }, new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = centerId ?? (object)DBNull.Value });
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
            catch (Exception ex) { DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "CurrencyRevaluationService.GetClosePeriodMessage", null, "محاسبة الفروقات", "تظهر رسالة تعذر التحقق من إغلاق الفترة", null, null, null, DaqiqErrorSeverity.Error); throw new InvalidOperationException("تعذر التحقق من حالة الفترة المحاسبية قبل الترحيل.", ex); }
        }

        /// <summary>
        /// Finds the latest unreversed run in the same year with a strictly later date; a null
        /// center matches only runs without a center.
        /// </summary>
        private string FindLaterRun(DateTime entryDate, int fiscalYearId, int? centerId, out DateTime laterAsOfDate)
        {
            laterAsOfDate = DateTime.MinValue;
            var tbl = new DataTable();
            _db.GetData(
                @"SELECT RunCode, AsOfDate
                  FROM " + FinancialTables.CurrencyRevaluationRuns + @"
                  WHERE FYID = @FYID
                    AND ((@CenterID IS NULL AND CenterID IS NULL) OR CenterID = @CenterID)
                    AND AsOfDate > @Dt
                    AND ReversalRegHeadId IS NULL
                  ORDER BY AsOfDate DESC
                  LIMIT 1;",
                new MySqlParameter[]
                {
                    new MySqlParameter("Dt", MySqlDbType.Date) { Value = entryDate.Date },
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = centerId ?? (object)DBNull.Value }
                },
                tbl);
            // A null return means no later run; a run on the same date does not block this check.
            if (tbl.Rows.Count == 0) return null;
            if (tbl.Rows[0]["AsOfDate"] != DBNull.Value)
                laterAsOfDate = Convert.ToDateTime(tbl.Rows[0]["AsOfDate"]).Date;
            return Convert.ToString(tbl.Rows[0]["RunCode"]) ?? "";
        }

        /// <summary>
        /// The period-close check runs before the later-run check, so a closed period is reported
        /// first.
        /// </summary>
        private void EnsurePostingDateOpen(DateTime entryDate, int fiscalYearId, int? centerId)
        {
            string closeMessage = GetClosePeriodMessage(entryDate, fiscalYearId, centerId);
            if (!string.IsNullOrEmpty(closeMessage))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(string.Format("تاريخ الترحيل {0:d} يقع في فترة محاسبية مغلقة: {1}", entryDate, closeMessage) + Environment.NewLine + "لا يمكن ترحيل قيود في فترة مغلقة." + Environment.NewLine + "افتح الفترة أو اختر تاريخاً في فترة مفتوحة."));

            DateTime laterAsOfDate;
            string laterRunCode = FindLaterRun(entryDate, fiscalYearId, centerId, out laterAsOfDate);
            if (!string.IsNullOrEmpty(laterRunCode))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(string.Format("يوجد تقييم مرحّل {0} بتاريخ {1:d} لاحق لتاريخ {2:d}.", laterRunCode, laterAsOfDate, entryDate) + Environment.NewLine + "لا يمكن ترحيل تقييم بتاريخ أسبق من تقييم مرحّل." + Environment.NewLine + "اعكس التقييم اللاحق أولاً أو اختر تاريخاً بعده."));
        }

        /// <summary>
        /// Runs the work on one connection so the named lock is taken and released on the same
        /// session.
        /// </summary>
        private void WithPeriodCloseDateLock(int fiscalYearId, int? centerId, Action work)
        {
            _db.InConnection(() =>
            {
                var acquired = ToInt(_db.ExecuteScalar(
                    FiscalYearSql.SelectGetLockSingleArg,
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = centerId ?? (object)DBNull.Value }), 0);
                // Any result other than 1, including a null result, is reported as the
                // period-close process being busy.
                if (acquired != 1)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("نظام إغلاق الفترات مشغول الآن. انتظر لحظة ثم أعد الترحيل." + Environment.NewLine + "لا يمكن ترحيل قيود محاسبية بأمان أثناء تنفيذ عملية إغلاق الفترات."));
                // The release runs in finally, so the lock is freed even when the work throws.
                try { work(); }
                finally
                {
                    // A failure to release is only logged as a warning; the original outcome of
                    // the work is kept.
                    try { _db.ExecuteScalar(FiscalYearSql.ReleaseLockSingleArg, new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId }, new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = centerId ?? (object)DBNull.Value }); }
                    catch (MySqlException ex) { DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Concurrency, "CurrencyRevaluationService.ReleasePeriodCloseDateLock", null, "محاسبة الفروقات", "يُحرَّر القفل عند إغلاق الاتصال", null, null, null, DaqiqErrorSeverity.Warning); }
                }
            });
        }

        // =========================================================================
        //  Run history query
        // =========================================================================
        
        /// <summary>
        /// Lists posted revaluation runs, optionally for one fiscal year.
        /// </summary>
        public DataTable GetRunHistory(int? fiscalYearId = null)
        {
            // A null or non-positive fiscal year id becomes DBNull, which returns runs from all
            // years.
            var dt = new DataTable();
            string reversal = "RevCol__إحصاء" + Environment.NewLine +
                             ", RevRef__إحصاء" + Environment.NewLine;
            string sql =
                "RunId__إحصاء" + Environment.NewLine +
                ", RunCode__إحصاء" + Environment.NewLine +
                ", PostedAt__إحصاء" + Environment.NewLine +
                reversal +
                "FROM `currencyrevaluationruns`" + Environment.NewLine +
                "WHERE (@FYID IS NULL OR FYID = @FYID)" + Environment.NewLine +
                "ORDER BY PostedAt DESC";

            _db.GetData(sql, new MySqlParameter[]
                {
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId.HasValue && fiscalYearId.Value > 0 ? (object)fiscalYearId.Value : DBNull.Value }
                },
                dt);

            return dt;
        }

        /// <summary>
        /// Reverses a posted revaluation run by posting a mirrored reversal voucher.
        /// Append-only: the original voucher stays intact; the run row stores the
        /// reversal link, who executed it and when, and the action is audited.
        /// </summary>
        public ReverseResult ReverseRun(int runId, string reason, int userId)
        {
            // The steps before the transaction check the input and the schema only; nothing is
            // read from the run yet.
            EnsureSchema();
            if (runId <= 0) throw new InvalidOperationException("حدد سجل إعادة التقييم أولاً.");
            // When the cached schema snapshot says the columns are missing, the cache is cleared
            // and the check repeated once before refusing.
            if (!ReversalColumnsPresent())
            {
                // Invalidate the cached schema snapshot, then re-check before refusing.
                DaqiqSchemaProbeCache.InvalidateSnapshot(_db);
                if (!ReversalColumnsPresent())
                    throw new InvalidOperationException(ReversalColumnsUpgradeMessage);
            }
            // A blank reason becomes the default text; any other reason is trimmed first.
            string effectiveReason = string.IsNullOrWhiteSpace(reason) ? DefaultReversalReason : reason.Trim();
            // Example: a trimmed reason of 201 characters is refused, while 200 is accepted.
            if (effectiveReason.Length > MaxReversalReasonLength)
                throw new InvalidOperationException(string.Format("سبب العكس {0} حرفاً. الحد المسموح هو {1} حرفاً — اختصر السبب.", effectiveReason.Length, MaxReversalReasonLength));
            // A non-positive user id falls back to the current user from settings.
            int effectiveUserId = userId > 0 ? userId : AppSettings2.Default.CurrentUserID;
            var result = new ReverseResult { RunId = runId };

            _db.InTransaction((conn, tx) =>
            {
                var runTable = new DataTable();
                _db.GetData(FinancialPostingSql.SelectCurrencyRevaluationRunForReverse,
                    new MySqlParameter[] { new MySqlParameter("RunID", MySqlDbType.Int32) { Value = runId } },
                    runTable);
                // The run row is read inside the transaction, so the checks below use the stored
                // values rather than caller input.
                if (runTable.Rows.Count == 0) throw new InvalidOperationException("سجل إعادة التقييم غير موجود.");
                var row = runTable.Rows[0];
                string runCode = Convert.ToString(row["RunCode"] ?? "");
                int originalRegHeadId = ToInt(row["RegHeadID"]);
                int reversalRegHeadId = ToInt(row["ReversalRegHeadId"]);
                int fiscalYearId = ToInt(row["FYID"]);
                // A null center stays null, so the later updates and the audit record keep "no
                // center" rather than 0.
                int? centerId = row["CenterID"] == DBNull.Value ? (int?)null : ToInt(row["CenterID"]);
                DateTime asOfDate = row["AsOfDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["AsOfDate"]).Date;
                result.RunCode = runCode;

                // A run that already records a reversal voucher is refused immediately.
                if (reversalRegHeadId > 0) throw new InvalidOperationException("سجل إعادة التقييم " + runCode + " تم عكسه مسبقاً.");
                // A run without a linked original voucher has nothing to mirror and is refused.
                if (originalRegHeadId <= 0) throw new InvalidOperationException("سجل إعادة التقييم " + runCode + " غير مرتبط بقيد قابل للعكس.");

                // The run's own fiscal year must still be open, the same rule that Post applies.
                ValidateOpenFiscalYear(fiscalYearId);
                var cycleGuard = _db.ExecuteScalar(FinancialPostingSql.SelectCycleCloseReversalGuardMessage,
                    new MySqlParameter("FYID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("CenterID", MySqlDbType.Int32) { Value = centerId ?? (object)DBNull.Value },
                    new MySqlParameter("RunID", MySqlDbType.Int32) { Value = runId });
                // Any non-blank message from the cycle-close guard blocks the reversal and is
                // shown to the user.
                if (cycleGuard != null && cycleGuard != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(cycleGuard)))
                    throw new InvalidOperationException("لا يمكن عكس التقييم: " + Convert.ToString(cycleGuard) + "." + Environment.NewLine + "نفّذ العكس قبل إلغاء قيود الإقفال الآلي، أو ألغِ قيد الإقفال المتأخر أولاً.");

                string reversalRegCode;
                // The mirrored reversal is posted in the same transaction, and its code is
                // returned through the out parameter for the message and the audit record.
                int reversalHeadId = new ReversalEntryService().PostReversalMirrored(
                    originalRegHeadId,
                    effectiveUserId,
                    "عكس إعادة تقييم الفروقات " + runCode + " — " + effectiveReason,
                    tx,
                    out reversalRegCode,
                    true,
                    DefaultReversalReason);
                if (reversalHeadId <= 0)
                    throw new InvalidOperationException("تعذر ترحيل قيد عكس التقييم " + runCode + ".");

                // Skipped when the run has no stored date; otherwise the period check uses the
                // run's fiscal year and evaluation date.
                if (asOfDate > DateTime.MinValue)
                    new Regs().EnsurePostingPeriodOpen(fiscalYearId, asOfDate, tx);

                // Links the original voucher to its reversal voucher.
                _db.RunSql(
                    "UPDATE reghead SET ReversalRegHeadID = @ReversalRegHeadID WHERE RegHeadID = @OriginalRegHeadID;",
                    new MySqlParameter("OriginalRegHeadID", MySqlDbType.Int32) { Value = originalRegHeadId },
                    new MySqlParameter("ReversalRegHeadID", MySqlDbType.Int32) { Value = reversalHeadId });
                // Tags the reversal voucher with the run id so it can be traced back to this run.
                _db.RunSql(
                    "UPDATE reghead SET CurrencyRevaluationRunID = @CurrencyRevaluationRunID WHERE RegHeadID = @RegHeadID;",
                    new MySqlParameter("CurrencyRevaluationRunID", MySqlDbType.Int32) { Value = runId },
                    new MySqlParameter("RegHeadID", MySqlDbType.Int32) { Value = reversalHeadId });
                // The IS NULL condition makes the marking conditional: if another session has
                // already recorded a reversal, no row changes.
                int marked = _db.ExecuteNonQuery(
                    "UPDATE " + FinancialTables.CurrencyRevaluationRuns + @"
                     SET ReversalRegHeadId = @ReversalRegHeadID, ReversedAt = NOW(), ReversedBy = @ReversedBy
                     WHERE RunID = @RunID AND ReversalRegHeadId IS NULL;",
                    new MySqlParameter("ReversalRegHeadID", MySqlDbType.Int32) { Value = reversalHeadId },
                    new MySqlParameter("ReversedBy", MySqlDbType.Int32) { Value = effectiveUserId },
                    new MySqlParameter("RunID", MySqlDbType.Int32) { Value = runId });
                // A count other than 1 means the run was not marked, and the transaction fails
                // with a message pointing at a concurrent reversal.
                if (marked != 1)
                    throw new InvalidOperationException("تعذر تسجيل عكس التقييم " + runCode + " — ربما عُكس من مستخدم آخر.");

                // The original voucher code is read only to build the audit text.
                string originalRegCode = Convert.ToString(_db.ExecuteScalar(
                    "SELECT RegHeadCode FROM reghead WHERE RegHeadID = @RegHeadID;",
                    new MySqlParameter("RegHeadID", MySqlDbType.Int32) { Value = originalRegHeadId })) ?? "";

                // The audit entry records the run code, the evaluation date in invariant format,
                // both voucher codes and the reason.
                new AuditTrailService(conn, tx).Log(
                    "Reverse",
                    FinancialTables.CurrencyRevaluationRuns,
                    runId.ToString(),
                    "عكس إعادة تقييم الفروقات " + runCode
                        + " بتاريخ " + asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        + " — القيد الأصلي " + originalRegCode
                        + " — قيد العكس " + reversalRegCode
                        + " — السبب: " + effectiveReason,
                    effectiveUserId,
                    fiscalYearId,
                    centerId);

                result.ReversalRegHeadId = reversalHeadId;
                result.ReversalRegCode = reversalRegCode;
            });
            // Success is set only after the transaction callback returns; failures surface as
            // exceptions, so the returned result always reports success.
            result.Success = true;
            result.Message = "تم عكس سجل التقييم رقم " + result.RunCode + "." + Environment.NewLine
                + "تم ترحيل قيد عكسي في سجل معادلات العملات رقم " + result.ReversalRegCode + Environment.NewLine
                + "الأعمدة المالية والإحصائية الأصلية تُعرض في تكرار العمود.";
            return result;
        }

        // =========================================================================
        //  Helpers
        // =========================================================================
        private static readonly string ReversalColumnsUpgradeMessage = "قاعدة بيانات النظام قديمة: أعمدة تتبع عكس تقييم العملات (ReversalRegHeadID/ReversedAt/ReversedBy) غير موجودة. انتظر اكتمال الترحيل التلقائي ثم أعد المحاولة.";
        /// <summary>
        /// Column names here must match those written by BuildPreview and read by Post; renaming
        /// one breaks both methods.
        /// </summary>
        private static DataTable BuildTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("Select", typeof(bool));
            dt.Columns.Add("AccID", typeof(int));
            dt.Columns.Add("AccCode", typeof(string));
            dt.Columns.Add("AccName", typeof(string));
            dt.Columns.Add("CurrencyID", typeof(int));
            dt.Columns.Add("CurrencyCode", typeof(string));
            dt.Columns.Add("BalanceFC", typeof(decimal));
            dt.Columns.Add("OldBaseBalance", typeof(decimal));
            dt.Columns.Add("EndRate", typeof(decimal));
            dt.Columns.Add("NewBaseBalance", typeof(decimal));
            dt.Columns.Add("GainLoss", typeof(decimal));
            dt.Columns.Add("Direction", typeof(string));
            dt.Columns.Add("BaseCurrencyID", typeof(int));
            return dt;
        }

        /// <summary>
        /// Converts with the invariant culture and trims; null becomes an empty string.
        /// </summary>
        private static string ToStr(object v)
        {
            return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
        }

        /// <summary>
        /// Tries an integer parse first and then a decimal parse rounded to even: "12.5" gives 12,
        /// "13.5" gives 14, and out-of-range or unparsable text returns the default.
        /// </summary>
        private static int ToInt(object v, int defaultValue = 0)
        {
            if (v == null || v == DBNull.Value) return defaultValue;
            if (v is int i) return i;
            var s = ToStr(v);
            if (s.Length == 0) return defaultValue;
            int result;
            if (int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            decimal dec;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dec) && dec >= int.MinValue && dec <= int.MaxValue)
                return (int)decimal.Round(dec, MidpointRounding.ToEven);
            return defaultValue;
        }

        /// <summary>
        /// Null and DBNull return the default, which the detail insert in Post uses to store an
        /// EndRate of 1.
        /// </summary>
        private static decimal ToDecimal(object v, decimal defaultValue = 0m)
        {
            if (v == null || v == DBNull.Value) return defaultValue;
            return DaqiqDecimalPrecision.ToDecimalOrZero(v);
        }

        /// <summary>
        /// Accepts true or false text and numbers: "1" or "2.5" give true, "0" gives false, and any
        /// other text gives false.
        /// </summary>
        private static bool DataBool(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            if (v is bool b) return b;
            var s = ToStr(v);
            if (s.Length == 0) return false;
            bool result;
            if (bool.TryParse(s, out result)) return result;
            decimal dec;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dec))
                return dec != 0m;
            return false;
        }

        /// <summary>
        /// Rounds to seven decimals, half away from zero: 0.00000005 becomes 0.0000001 and
        /// -0.00000005 becomes -0.0000001.
        /// </summary>
        private static decimal ToMoney(decimal v)
        {
            return Math.Round(v, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returned by Post once the transaction completes; it carries both the run identity and
        /// the posted voucher identity.
        /// </summary>
        public sealed class PostResult
        {
            public int RunId { get; set; }
            public int RegHeadId { get; set; }      // real RegHead.RegHeadID
            public int RowsCount { get; set; }
            public string RunCode { get; set; }      // e.g. "CRL-2026-09-14"
            public string RegHeadCode { get; set; }  // real RegHead.RegHeadCode
        }

        /// <summary>
        /// RunCode is set inside the transaction from the stored run, and the reversal fields are
        /// set only after the run has been marked.
        /// </summary>
        public sealed class ReverseResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int RunId { get; set; }
            public string RunCode { get; set; }     // the original run identity
            public int ReversalRegHeadId { get; set; }
            public string ReversalRegCode { get; set; }
        }
    }
}
