/*
 * Turns figures already computed from several financial statements into ReconciliationCheck items,
 * each holding two captioned amounts, their difference, a tolerance and a severity; nothing here
 * reads a data source. Every check builder other than Skip works out one side from its inputs, for
 * example by adding unposted profit or comprehensive income, flipping a sign or rolling opening
 * plus movements, and then hands both sides to Compare. Compare marks the check skipped when
 * either amount is null, and otherwise sets Ok or the failure severity by way of
 * ReconciliationTolerance. NominalAccountsClosed and OpeningHasNoResultAccounts can then raise the
 * result to Danger, and DistributionsDeclared fails with Warning instead. SelfVerify runs the
 * builders on passing and failing synthetic numbers and collects the names of those that
 * misbehave.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Localization2;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// ثوابت المطابقة بين القوائم المالية. كل دالة تَستَقبل أرقاماً محسوبة مسبقاً ولا تستدعي
    /// طبقة البيانات مطلقاً — فهي بالتالي مختبرة ذاتياً (SelfVerify) بأرقام اصطناعية معروفة
    /// النتيجة دون قاعدة بيانات.
    /// لا تغيّر أي قيم قوائم — هي فقط تُنتج بنود فحص تُعرض لمن يصدّر القائمة.
    /// </summary>
    public static class FinancialStatementsInvariants
    {
        // --- البناء الموحّد ---------------------------------------------------------

        /// <summary>
        /// المقارنة الأساسية: الفرق المطلق مقارنةً بالسماحية (ضمنها = متّفق؛ تجاوزها
        /// = تناقض بالخطورة المحددة). أحد الطرفين غائب (null) ⇒ خانة «لم يُحسب»،
        /// لا «نجاح» مُتخيّل.
        /// </summary>
        public static ReconciliationCheck Compare(
            string invariant, string code, string label,
            string leftCaption, decimal? left,
            string rightCaption, decimal? right,
            decimal tolerance,
            FinancialStatementValidationSeverity failSeverity = FinancialStatementValidationSeverity.Danger,
            string note = null, string skipReason = null)
        {
            // Every caption and label is turned from null into an empty string, so consumers of
            // the check never see null text. The two amounts are kept as given, including null, so
            // a skipped check still shows which side was missing.
            var check = new ReconciliationCheck
            {
                Invariant = invariant ?? string.Empty,
                Code = code ?? string.Empty,
                Label = label ?? string.Empty,
                LeftCaption = leftCaption ?? string.Empty,
                LeftAmount = left,
                RightCaption = rightCaption ?? string.Empty,
                RightAmount = right,
                Tolerance = tolerance,
                Note = note ?? string.Empty
            };

            // A check with a missing side is reported as not computed rather than as a pass or a
            // failure. Difference is left unset on this path.
            if (!left.HasValue || !right.HasValue)
            {
                // IsSkipped together with Info severity is the pair that SelfVerify's Expect
                // treats as neither a pass nor a caught failure.
                check.IsSkipped = true;
                check.Severity = FinancialStatementValidationSeverity.Info;
                // A blank or whitespace skipReason falls back to UiStrings.dAa(). Any caller note
                // already copied into Note is replaced, so on this path the note only explains the
                // skip.
                check.Note = string.IsNullOrWhiteSpace(skipReason)
                    ? UiStrings.dAa()
                    : skipReason;
                return check;
            }

            // The difference comes from ReconciliationTolerance rather than plain subtraction.
            // SelfVerify expects Difference(1000.006, 999.994) to come out as 0.01, not the raw
            // 0.012.
            var difference = ReconciliationTolerance.Difference(left.Value, right.Value);
            check.Difference = difference;
            // Within tolerance gives Ok; anything else gives failSeverity, which is Danger unless
            // the caller passes another value. For example, a difference of 0.02 against tolerance
            // 0.01 fails.
            check.Severity = ReconciliationTolerance.Within(difference, tolerance)
                ? FinancialStatementValidationSeverity.Ok
                : failSeverity;
            return check;
        }

        /// <summary>
        /// Builds a skipped Info check with no amounts at all. Unlike Compare, a null reason
        /// becomes an empty note and does not fall back to a default text.
        /// </summary>
        public static ReconciliationCheck Skip(string invariant, string code, string label,
            string reason)
        {
            return new ReconciliationCheck
            {
                Invariant = invariant ?? string.Empty,
                Code = code ?? string.Empty,
                Label = label ?? string.Empty,
                IsSkipped = true,
                Severity = FinancialStatementValidationSeverity.Info,
                Note = reason ?? string.Empty
            };
        }

        // --- (1) قائمة المركز المالي = حقوق الملكية + صافي الربح غير المرحّل --------

        /// <summary>
        /// إجمالي الأصول = الالتزامات وحقوق الملكية + صافي الربح غير المرحّل لذلك التاريخ.
        /// </summary>
        public static ReconciliationCheck BalanceSheetBalances(string code, string columnCaption,
            decimal? totalAssets, decimal? liabilitiesAndEquity, decimal unpostedProfit,
            decimal tolerance, bool withRegulatoryDeferral = false)
        {
            // The right side is liabilities and equity plus unposted profit. For example, 20000 +
            // 1000 = 21000, which matches total assets of 21000; assets of 21000.02 miss by 0.02
            // and fail at tolerance 0.01. A null liabilities side stays null so that Compare skips
            // the check.
            decimal? adjustedSide = liabilitiesAndEquity.HasValue
                ? liabilitiesAndEquity.Value + unpostedProfit : (decimal?)null;
            // The note shows the added profit only when it is non-zero, so a zero adjustment adds
            // no text.
            string note = unpostedProfit != 0m
                ? UiStrings.dAB() + ReconciliationCheck.FormatAmount(unpostedProfit) + UiStrings.dAb()
                : null;

            // With the regulatory deferral flag the extra note is joined after the profit note,
            // and both captions switch to their DPV/DPw variants.
            if (withRegulatoryDeferral)
                note = Append(note, UiStrings.dAC());
            // The label embeds the column caption, so each balance-sheet column produces its own
            // distinguishable check under the same code.
            return Compare(UiStrings.DLz(),
                code, UiStrings.dAc() + columnCaption + UiStrings.EU(),
                withRegulatoryDeferral ? UiStrings.DPV()
                    : UiStrings.DGK(),
                totalAssets,
                withRegulatoryDeferral ? UiStrings.DPw()
                    : UiStrings.DPW(),
                adjustedSide, tolerance,
                note: note);
        }

        // --- (2)(4) صافي ربح قائمة الدخل مقابل حسابٍ مشتقّ -------------------------

        public static ReconciliationCheck ProfitLink(string code, string counterpartLabel,
            decimal? incomeStatementProfit, string counterpartCaption, decimal? counterpartProfit,
            decimal tolerance, string skipReason = null)
        {
            // A direct pass-through: the income-statement profit is always the left side, and the
            // counterpart caption and amount come from the caller. A null on either side is
            // skipped, using the caller's skipReason when one is given.
            return Compare(
                UiStrings.DlA(), code,
                UiStrings.dAD() + counterpartLabel,
                UiStrings.DZZ(),
                incomeStatementProfit, counterpartCaption, counterpartProfit, tolerance,
                skipReason: skipReason);
        }

        // --- (2-extra) نتيجة الإقفال = قائمة الدخل ---------------------------------

        /// <summary>
        /// النتيجة المرحّلة في قيود الإقفال = صافي الربح في قائمة الدخل، مع إضافة أرصدة
        /// الدخل الشامل التي انتقلت إلى حسابات النتيجة.
        /// </summary>
        public static ReconciliationCheck ClosingEntryResult(decimal? incomeStatementProfit,
            decimal ociInResultAccounts, decimal? closingEntryResult, decimal tolerance)
        {
            // The left side is profit plus comprehensive income moved into result accounts. For
            // example, 1000 + (-50) = 950, which matches a closing result of 950; 950.02 fails at
            // 0.01.
            decimal? diagonalSide = incomeStatementProfit.HasValue
                ? incomeStatementProfit.Value + ociInResultAccounts : (decimal?)null;
            // The left caption and the note both change only when the moved amount is non-zero, so
            // the plain case reads like the ordinary profit link.
            string note = ociInResultAccounts != 0m
                ? UiStrings.dAd()
                + ReconciliationCheck.FormatAmount(ociInResultAccounts) + UiStrings.dAE()
                : null;
            return Compare(
                UiStrings.DlA(),
                UiStrings.Dyo(),
                UiStrings.DyP(),
                ociInResultAccounts != 0m
                    ? UiStrings.DZz()
                    : UiStrings.DZZ(),
                diagonalSide, UiStrings.dAe(),
                closingEntryResult, tolerance, note: note);
        }

        // --- (3) قائمة التغيرات في حقوق الملكية -------------------------------------

        /// <summary>رصيد الإقفال = حقوق الملكية في المركز المالي + صافي الربح غير المرحّل.</summary>
        public static ReconciliationCheck EquityTotal(decimal? equityStatementClosing,
            decimal? balanceSheetEquity, decimal unpostedProfit, decimal tolerance,
            string note = null)
        {
            // The expected closing equity is balance-sheet equity plus unposted profit, for
            // example 10000 + 1000 = 11000. A null balance-sheet equity leaves expected as null,
            // which makes the check skipped.
            decimal? expected = balanceSheetEquity.HasValue
                ? balanceSheetEquity.Value + unpostedProfit : (decimal?)null;
            string implied = unpostedProfit != 0m
                ? UiStrings.dAF()
                + ReconciliationCheck.FormatAmount(unpostedProfit)
                + UiStrings.dAf()
                : null;
            // The implied-profit note comes first and the caller's note is joined after it by
            // Append. Either part may be absent.
            return Compare(
                UiStrings.Dla(),
                UiStrings.DyQ(),
                UiStrings.Dyq(),
                UiStrings.dAG(),
                equityStatementClosing, UiStrings.dAg(),
                expected, tolerance,
                note: Append(implied, note));
        }

        /// <summary>كل مكوّن في قائمة التغيرات = مكوّنه في المركز المالي.</summary>
        public static ReconciliationCheck EquityComponent(string componentKey, string title,
            decimal? equityStatementClosing, decimal? balanceSheetAmount, decimal tolerance,
            string note = null)
        {
            // The code is DyS() followed by the component key, so each equity component yields a
            // separate code. The two sides are passed in as they are, with no adjustment.
            return Compare(
                UiStrings.DlB(),
                UiStrings.DyS() + componentKey,
                UiStrings.Dys() + title
                    + UiStrings.Mr(),
                UiStrings.dAH(),
                equityStatementClosing, UiStrings.dAh(),
                balanceSheetAmount, tolerance, note: note);
        }

        /// <summary>
        /// الدخل الشامل الآخر في قائمة الدخل = حركته في قائمة التغيرات في حقوق الملكية.
        /// </summary>
        public static ReconciliationCheck OtherComprehensiveIncome(decimal? incomeStatementOci,
            decimal? equityOciMovement, decimal tolerance)
        {
            // Plain comparison of comprehensive income as reported in the income statement against
            // its movement in the equity statement. The self-test expects 550 against 50 to fail
            // with Danger.
            return Compare(
                UiStrings.Dlb(), UiStrings.Dyx(),
                UiStrings.DyY(),
                UiStrings.dAI(),
                incomeStatementOci,
                UiStrings.dAi(),
                equityOciMovement, tolerance);
        }

        /// <summary>افتتاحي + التعديلات + الحركات = إقفال لكل مكوّن من مكوّنات حقوق الملكية.</summary>
        public static ReconciliationCheck ComponentRoll(string invariant, string code,
            string title, decimal? opening, decimal? adjustments, decimal? movements,
            decimal? closing, decimal tolerance)
        {
            // A missing adjustments value counts as zero, but a missing opening or movements value
            // makes expected null and the check skipped. For example, 0 + 0 + 950 = 950 matches a
            // closing of 950, while a closing of 1000 fails.
            decimal? expected = (opening.HasValue && movements.HasValue)
                ? opening.Value + (adjustments ?? 0m) + movements.Value : (decimal?)null;
            // Closing is the left side and the rolled expectation is the right, so the stored
            // Difference is measured between the reported closing and the computed one.
            return Compare(invariant, code,
                UiStrings.dAJ() + title + UiStrings.dAj(),
                UiStrings.dAK(),
                closing, UiStrings.dAk(),
                expected, tolerance);
        }

        // --- (4) تحويل الاحتياطي ----------------------------------------------------

        /// <summary>زيادة الاحتياطي = عكس التغير في الأرباح المبقاة.</summary>
        public static ReconciliationCheck ReserveRow(decimal? reserveIncrease262,
            decimal? retainedDecrease263, decimal tolerance)
        {
            // The retained-earnings change is negated before comparing. A reserve increase of 50
            // matches a retained decrease passed in as -50, because -(-50) = 50; a value of 0
            // gives a gap of 50.
            decimal? expected = retainedDecrease263.HasValue ? -retainedDecrease263.Value : (decimal?)null;
            return Compare(
                UiStrings.DlC(), UiStrings.dAL(),
                UiStrings.dAl(),
                UiStrings.dAM(),
                reserveIncrease262, UiStrings.dAm(),
                expected, tolerance);
        }

        /// <summary>
        /// Compares the reserve increase against the reserve movement in the ledger as given, with
        /// no sign change, unlike ReserveRow.
        /// </summary>
        public static ReconciliationCheck ReserveLedger(decimal? reserveIncrease262,
            decimal? ledgerReserveMovement, decimal tolerance)
        {
            return Compare(
                UiStrings.DlC(), UiStrings.Dyv(),
                UiStrings.dAN(),
                UiStrings.dAn(),
                reserveIncrease262, UiStrings.dAO(),
                ledgerReserveMovement, tolerance);
        }

        // --- (5) النقدية في قائمة التدفق النقدي = النقدية في المركز المالي ---------

        public static ReconciliationCheck CashLink(decimal? cashFlowClosing,
            decimal? balanceSheetCash, decimal tolerance)
        {
            // Cash at the end of the cash-flow statement is compared directly with balance-sheet
            // cash. Both sides come from the caller, with no adjustment.
            return Compare(
                UiStrings.DlD(), UiStrings.Dyz(),
                UiStrings.DZA(),
                UiStrings.dAo(),
                cashFlowClosing, UiStrings.dAP(),
                balanceSheetCash, tolerance);
        }

        // --- (6) القيد الختامي ------------------------------------------------------

        /// <summary>قيد الإقفال = صافي الربح قبل الضرائب (+ دخل شامل منقول إلى حسابات النتيجة).</summary>
        public static ReconciliationCheck ClosingEntryProfitBeforeTax(
            decimal? incomeStatementPbt, decimal? closingEntryPbt, decimal tolerance,
            decimal ociInResultAccounts = 0m)
        {
            // The same adjustment as ClosingEntryResult, applied before tax. For example, 1150 +
            // (-50) = 1100 matches a closing-entry figure of 1100. The optional parameter defaults
            // to 0, so callers without moved comprehensive income get a straight comparison.
            decimal? diagonalSide = incomeStatementPbt.HasValue
                ? incomeStatementPbt.Value + ociInResultAccounts : (decimal?)null;
            // The note is built only for a non-zero moved amount and reuses the dAE() suffix that
            // ClosingEntryResult also uses.
            string note = ociInResultAccounts != 0m
                ? UiStrings.dAp()
                    + ReconciliationCheck.FormatAmount(ociInResultAccounts)
                    + UiStrings.dAE()
                : null;
            return Compare(
                UiStrings.Dld(),
                UiStrings.DZB(),
                UiStrings.dAQ(),
                ociInResultAccounts != 0m
                    ? UiStrings.dAR()
                    : UiStrings.dAq(), diagonalSide,
                UiStrings.dAr(),
                closingEntryPbt, tolerance,
                note: note);
        }

        /// <summary>ضريبة قيد الإقفال = ضريبة الدخل الظاهرة في قائمة الدخل.</summary>
        public static ReconciliationCheck ClosingEntryTax(decimal? incomeStatementTax,
            decimal? closingEntryTax, decimal tolerance)
        {
            // Straight comparison of income-statement tax against tax in the closing entry, with
            // Danger on mismatch.
            return Compare(
                UiStrings.Dld(),
                UiStrings.dAS(),
                UiStrings.dAs(),
                UiStrings.dAT(),
                incomeStatementTax, UiStrings.dAt(), closingEntryTax, tolerance);
        }

        // --- (8) طريقتا التدفق التشغيلي ---------------------------------------------

        /// <summary>المتوقع = مجموع التدفق التشغيلي − بند الموازنة.</summary>
        public static ReconciliationCheck IndirectOperating(decimal? operatingTotal,
            decimal? balancingLine, decimal tolerance)
        {
            // A null balancing line counts as zero. Because expected is the total minus that line
            // and is compared with the same total, the check passes only when the balancing line
            // itself is within tolerance. For example, 4000 - 0.02 = 3999.98 against 4000 differs
            // by 0.02 and fails.
            decimal? expected = operatingTotal.HasValue
                ? operatingTotal.Value - (balancingLine ?? 0m) : (decimal?)null;
            return Compare(
                UiStrings.DlE(), UiStrings.DZC(),
                UiStrings.DZc(),
                UiStrings.dAU(),
                expected, UiStrings.dAu(),
                operatingTotal, tolerance);
        }

        /// <summary>المجموع غير المباشر = المجموع المباشر.</summary>
        public static ReconciliationCheck OperatingMethods(decimal? indirect, decimal? direct,
            decimal tolerance)
        {
            // Shares its invariant, code and label with IndirectOperating and differs only in
            // captions, so the two results look alike apart from their amounts.
            return Compare(
                UiStrings.DlE(), UiStrings.DZC(),
                UiStrings.DZc(),
                UiStrings.dAV(),
                indirect,
                UiStrings.dAv(),
                direct, tolerance);
        }

        // --- الرصيد الافتتاحي = إقفال التاريخ السابق --------------------------------

        public static ReconciliationCheck OpeningEqualsPriorClosing(string code, string label,
            string leftCaption, decimal? opening, string rightCaption, decimal? priorClosing,
            decimal tolerance, string note = null, string skipReason = null)
        {
            // Generic opening-versus-prior-closing check; code, label and captions all come from
            // the caller. A null amount is skipped with the optional skipReason.
            return Compare(
                UiStrings.Dle(), code, label,
                leftCaption, opening, rightCaption, priorClosing, tolerance, note: note,
                skipReason: skipReason);
        }

        // --- ميزان المراجعة المتوازن ------------------------------------------------

        public static ReconciliationCheck TrialBalanceBalanced(decimal? totalDebit,
            decimal? totalCredit, decimal tolerance)
        {
            // Compares total debit with total credit. The self-test expects 26000.02 against 26000
            // to fail with Danger.
            return Compare(
                UiStrings.DlF(), UiStrings.DZo(),
                UiStrings.DZP(),
                UiStrings.dAW(), totalDebit,
                UiStrings.dAw(), totalCredit, tolerance);
        }

        /// <summary>مجموعات ميزان المراجعة = المبالغ المقابلة في القوائم.</summary>
        public static ReconciliationCheck TrialBalanceGroups(string code, string label,
            string leftCaption, decimal? trialBalance, string rightCaption, decimal? statement,
            decimal tolerance, string note = null)
        {
            // Generic trial-balance-group check with caller-supplied code and captions. The
            // trial-balance amount is always the left side.
            return Compare(
                UiStrings.Dlf(), code, label,
                leftCaption, trialBalance, rightCaption, statement, tolerance, note: note);
        }

        // --- قيود اليومية = ميزان المراجعة ------------------------------------------

        /// <summary>إجمالي المدين في قيود اليومية = إجمالي المدين في ميزان المراجعة.</summary>
        public static ReconciliationCheck JournalEqualsTrialBalance(decimal? journalDebit,
            decimal? trialBalanceDebit, decimal tolerance)
        {
            // Always attaches the fixed note UiStrings.dAZ(), even when the check passes.
            return Compare(
                UiStrings.DlG(), UiStrings.dAX(),
                UiStrings.dAx(),
                UiStrings.dAY(),
                journalDebit, UiStrings.dAy(),
                trialBalanceDebit, tolerance,
                note: UiStrings.dAZ());
        }

        /// <summary>أرقام المقارنة متطابقة مع الفترة السابقة.</summary>
        public static ReconciliationCheck ComparativeEqualsPrior(string code, string label,
            string leftCaption, decimal? comparative, string rightCaption, decimal? prior,
            decimal tolerance, string note = null)
        {
            // Compares comparative figures with prior-period figures. Code, label and captions
            // come from the caller.
            return Compare(
                UiStrings.Dlg(), code, label,
                leftCaption, comparative, rightCaption, prior, tolerance, note: note);
        }

        // --- (12) الاستهلاك ---------------------------------------------------------

        public static ReconciliationCheck Depreciation(string code, string counterpartCaption,
            decimal? incomeStatementDepreciation, decimal? counterpart, decimal tolerance,
            string skipReason = null)
        {
            // The counterpart caption is used both inside the label and as the right caption, so
            // the label names what depreciation is being compared against.
            return Compare(
                UiStrings.DlH(), code,
                UiStrings.dAz() + counterpartCaption,
                UiStrings.daA(), incomeStatementDepreciation,
                counterpartCaption, counterpart, tolerance, skipReason: skipReason);
        }

        // --- (11) الحسابات الاسمية مقفلة بالكامل ------------------------------------

        public static ReconciliationCheck NominalAccountsClosed(
            IEnumerable<KeyValuePair<string, decimal>> nominalBalances)
        {
            // A null sequence counts as empty. Balances whose absolute value is 0.005 or less
            // count as closed, so 0.004 is ignored while 0.02 is kept.
            var balances = (nominalBalances ?? Enumerable.Empty<KeyValuePair<string, decimal>>())
                .Where(p => Math.Abs(p.Value) > 0.005m).ToList();
            // Absolute values are summed so opposite balances cannot cancel each other out. For
            // example, +100 and -100 give a residual of 200, not 0.
            var residual = balances.Sum(p => Math.Abs(p.Value));
            // The note gives the number of open accounts and up to five keys. UiStrings.Chm() is
            // appended only when more than five are open, to mark the list as cut short.
            string note = balances.Count == 0 ? null
                : UiStrings.daa()
                  + balances.Count.ToString(CultureInfo.InvariantCulture)
                  + UiStrings.bdF()
                  + string.Join(UiStrings.Lh(), balances.Take(5).Select(p => p.Key))
                  + (balances.Count > 5
                    ? UiStrings.Chm()
                    : string.Empty);
            // The residual is rounded to two places and compared with zero at zero tolerance. Any
            // rounded residual other than zero therefore fails.
            var check = Compare(
                UiStrings.Dlh(),
                UiStrings.Dzm(),
                UiStrings.daB(),
                UiStrings.dab(),
                Math.Round(residual, 2, MidpointRounding.AwayFromZero), UiStrings.daC(),
                0m, decimal.Zero, note: note);
            // Any open balance forces Danger even when the rounded residual compares equal to
            // zero. Severities that rank below Danger are raised; higher ones are kept.
            if (balances.Count > 0 && check.Severity < FinancialStatementValidationSeverity.Danger)
                check.Severity = FinancialStatementValidationSeverity.Danger;
            return check;
        }

        // --- (13) الأرباح الموزّعة المعلَنة = حركة مدينة في حقوق الملكية ------------

        public static ReconciliationCheck DistributionsDeclared(decimal? declaredShare,
            decimal? equityDividends, decimal tolerance, string skipReason = null)
        {
            // Equity dividends arrive with a debit sign and are negated, so a declared share of
            // 500 matches a movement of -500. A movement of -450 gives a gap of 50.
            decimal? rightAmount = equityDividends.HasValue ? -equityDividends.Value : (decimal?)null;
            // The failure severity is Warning rather than Danger, which is why SelfVerify checks
            // this builder separately from Expect.
            var check = Compare(
                UiStrings.DlI(),
                UiStrings.Dyy(),
                UiStrings.DyZ(),
                UiStrings.dac(),
                declaredShare,
                UiStrings.daD(),
                rightAmount, tolerance, FinancialStatementValidationSeverity.Warning,
                skipReason: skipReason);
            // The default explanation UiStrings.dad() is added only on failure and only when no
            // note is present, so a skip reason or an earlier note is never overwritten.
            if (check.IsFailure && string.IsNullOrWhiteSpace(check.Note))
                check.Note = UiStrings.dad();
            return check;
        }

        /// <summary>الحساب 2691 يجب أن يكون رصيده صفراً.</summary>
        public static ReconciliationCheck ActivityAccountClosed(decimal? balance2691,
            decimal tolerance)
        {
            // Compares the account balance with zero within the caller's tolerance. It shares its
            // invariant text with NominalAccountsClosed.
            return Compare(
                UiStrings.Dlh(),
                UiStrings.daE(),
                UiStrings.dae(),
                UiStrings.daF(), balance2691,
                UiStrings.daC(), 0m, tolerance);
        }

        // --- الرصيد الافتتاحي لا يحوي بنود إيرادات/مصروفات -------------------------

        public static ReconciliationCheck OpeningHasNoResultAccounts(decimal? openingResultMagnitude,
            IEnumerable<string> entryCodes, decimal tolerance)
        {
            // Blank codes are dropped and duplicates removed by ordinal comparison, and at most
            // four codes are kept for the note. A null list gives an empty sample.
            string sample = entryCodes == null ? string.Empty
                : string.Join(UiStrings.Lh(), entryCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).Take(4));
            // The note appears only when the magnitude exceeds the tolerance. The sample is
            // inserted only when non-empty, placed between UiStrings.Er() and UiStrings.EU().
            string note = (openingResultMagnitude.HasValue && openingResultMagnitude.Value > tolerance)
                ? UiStrings.daf()
                  + (sample.Length > 0 ? UiStrings.Er() + sample + UiStrings.EU() : string.Empty)
                  + UiStrings.daG()
                : null;
            var check = Compare(
                UiStrings.dag(), UiStrings.daH(),
                UiStrings.dah(),
                UiStrings.daI(), openingResultMagnitude,
                UiStrings.daC(), 0m, tolerance, note: note);
            // Any magnitude above 0.005 forces Danger even when it is within tolerance. For
            // example, 0.008 at tolerance 0.01 passes Compare but is still raised to Danger.
            if (openingResultMagnitude.HasValue && openingResultMagnitude.Value > 0.005m
                && check.Severity < FinancialStatementValidationSeverity.Danger)
                check.Severity = FinancialStatementValidationSeverity.Danger;
            return check;
        }

        // --- اختبار ذاتي: حالتان لكل ثابت (سليم/مكسور) ------------------------------

        /// <summary>
        /// يتحقق كل ثابت بمثالين (سليم/مكسور) بأرقام اصطناعية معروفة، ويعيد قائمة الإخفاقات.
        /// </summary>
        public static List<string> SelfVerify()
        {
            // Holds one entry per failed expectation. An empty list returned from SelfVerify means
            // every case behaved as expected.
            var failures = new List<string>();
            void Expect(string name, ReconciliationCheck ok, ReconciliationCheck bad)
            {
                // The passing example must give an unskipped Ok. A null or skipped result also
                // counts as a failure, so a builder that wrongly skips is caught.
                if (ok == null || ok.IsSkipped || ok.Severity != FinancialStatementValidationSeverity.Ok)
                    failures.Add(name + UiStrings.daT()); // المثال السليم لم ينجح
                // The failing example must give exactly Danger, so a builder that only warns would
                // fail here. That is why the Warning-level distributions check is tested outside
                // Expect.
                if (bad == null || bad.IsSkipped || bad.Severity != FinancialStatementValidationSeverity.Danger)
                    failures.Add(name + UiStrings.dat()); // المثال المشوّه لم يُلتقَط
            }

            // Each pair differs only in one amount, shifted just past the 0.01 tolerance. For
            // example, assets of 21000.02 against 20000 + 1000 give a difference of 0.02.
            Expect(UiStrings.DLz(), BalanceSheetBalances(UiStrings.ctB(),
                       UiStrings.tm(), 21000m, 20000m, 1000m, 0.01m),
                   BalanceSheetBalances(UiStrings.ctB(), UiStrings.tm(), 21000.02m, 20000m, 1000m, 0.01m));
            Expect(UiStrings.DlA(), ProfitLink(UiStrings.ctB(),
                       UiStrings.tm(), 1000m, UiStrings.tm(), 1000m, 0.01m),
                   ProfitLink(UiStrings.ctB(), UiStrings.tm(), 1000m, UiStrings.tm(), 999.98m, 0.01m));
            Expect(UiStrings.Dla(),
                   EquityTotal(11000m, 10000m, 1000m, 0.01m),
                   EquityTotal(11000.02m, 10000m, 1000m, 0.01m));
            Expect(UiStrings.DlB(),
                   EquityComponent(UiStrings.Dic(), UiStrings.tm(), 1000m, 1000m, 0.01m),
                   EquityComponent(UiStrings.Dic(), UiStrings.tm(), 1000m, 1000.02m, 0.01m));
            Expect(UiStrings.Dlb(),
                   OtherComprehensiveIncome(50m, 50m, 0.01m),
                   OtherComprehensiveIncome(550m, 50m, 0.01m));
            // The passing case feeds the retained decrease as -50 so that its negation matches the
            // reserve increase of 50.
            Expect(UiStrings.dai(),
                   ReserveRow(50m, -50m, 0.01m),
                   ReserveRow(50m, 0m, 0.01m));
            Expect(UiStrings.daJ(),
                   ReserveLedger(50m, 50m, 0.01m), ReserveLedger(0m, 50m, 0.01m));
            Expect(UiStrings.Dlc(),
                   ComponentRoll(UiStrings.Dlc(), UiStrings.ctB(), UiStrings.Dic(), 0m, 0m, 950m, 950m, 0.01m),
                   ComponentRoll(UiStrings.Dlc(), UiStrings.ctB(), UiStrings.Dic(), 0m, 0m, 950m, 1000m, 0.01m));
            Expect(UiStrings.DlD(),
                   CashLink(9680m, 9680m, 0.01m), CashLink(10200m, 9680m, 0.01m));
            Expect(UiStrings.Dld(),
                   ClosingEntryProfitBeforeTax(1150m, 1150m, 0.01m), ClosingEntryProfitBeforeTax(1150m, 1149.98m, 0.01m));
            // The failing case uses a balancing line of 0.02, which is the whole difference once
            // it is subtracted from the total.
            Expect(UiStrings.DlE(),
                   IndirectOperating(4000m, 0m, 0.01m), IndirectOperating(4000m, 0.02m, 0.01m));
            Expect(UiStrings.daj(),
                   OperatingMethods(4000m, 4000m, 0.01m), OperatingMethods(4000.02m, 4000m, 0.01m));
            Expect(UiStrings.Dle(),
                   OpeningEqualsPriorClosing(UiStrings.ctB(), UiStrings.tm(), UiStrings.tm(), 10000m,
                       UiStrings.tm(), 10000m, 0.01m),
                   OpeningEqualsPriorClosing(UiStrings.ctB(), UiStrings.tm(),
                       UiStrings.tm(), 0m, UiStrings.tm(), 10000m, 0.01m));
            Expect(UiStrings.DlF(),
                   TrialBalanceBalanced(26000m, 26000m, 0.01m), TrialBalanceBalanced(26000.02m, 26000m, 0.01m));
            Expect(UiStrings.Dlf(),
                   TrialBalanceGroups(UiStrings.ctB(),
                       UiStrings.tm(), UiStrings.tm(), 11000m, UiStrings.tm(), 11000m,
                       0.01m),
                   TrialBalanceGroups(UiStrings.ctB(),
                       UiStrings.tm(), UiStrings.tm(), 11000m, UiStrings.tm(), 10999.98m, 0.01m));
            Expect(UiStrings.DlG(),
                   JournalEqualsTrialBalance(26000m, 26000m, 0.01m), JournalEqualsTrialBalance(26000.02m, 26000m, 0.01m));
            Expect(UiStrings.Dlg(),
                   ComparativeEqualsPrior(UiStrings.ctB(), UiStrings.tm(), UiStrings.tm(), 10000m,
                       UiStrings.tm(), 10000m, 0.01m),
                   ComparativeEqualsPrior(UiStrings.ctB(), UiStrings.tm(),
                       UiStrings.tm(), 10000m, UiStrings.tm(), 9999.98m, 0.01m));
            Expect(UiStrings.DlH(),
                   Depreciation(UiStrings.ctB(), UiStrings.tm(),
                       150m, 150m, 0.01m), Depreciation(UiStrings.ctB(), UiStrings.tm(), 150m, 0m, 0.01m));
            // 0.004 falls under the 0.005 threshold and counts as closed; 0.02 is above it and
            // must give Danger.
            Expect(UiStrings.Dlh(),
                   NominalAccountsClosed(new[] { new KeyValuePair<string, decimal>(UiStrings.daK(), 0.004m) }),
                   NominalAccountsClosed(new[] { new KeyValuePair<string, decimal>(UiStrings.daK(), 0.02m) }));
            // A zero magnitude with no codes must pass. A large magnitude with one code must reach
            // Danger through the forced escalation.
            Expect(UiStrings.dag(), OpeningHasNoResultAccounts(0m, null, 0.01m),
                   OpeningHasNoResultAccounts(37600000m, new[] { UiStrings.dak() }, 0.01m));
            // The same balance-sheet identity with the regulatory-deferral captions: 20100 + 1000
            // = 21100.
            Expect(UiStrings.daL(),
                   BalanceSheetBalances(UiStrings.ctB(), UiStrings.tm(), 21100m, 20100m, 1000m, 0.01m, true),
                   BalanceSheetBalances(UiStrings.ctB(), UiStrings.tm(), 21100.02m, 20100m, 1000m, 0.01m, true));
            Expect(UiStrings.dal(),
                   ClosingEntryResult(1000m, -50m, 950m, 0.01m),
                   ClosingEntryResult(1000m, -50m, 950.02m, 0.01m));
            // Moved comprehensive income of -50 lowers the expected pre-tax figure from 1150 to
            // 1100.
            Expect(UiStrings.daM(),
                   ClosingEntryProfitBeforeTax(1150m, 1100m, 0.01m, -50m),
                   ClosingEntryProfitBeforeTax(1150m, 1100.02m, 0.01m, -50m));
            // Both cases expect 50. The passing case uses the table that has the extra row-key
            // column and the failing case uses the one without it, so the OciTotal produced by
            // EquityChangesFigures must change with that column.
            Expect(UiStrings.dam(),
                   OtherComprehensiveIncome(50m, EquityChangesFigures.From(JournalDt(true)).OciTotal, 0.01m),
                   OtherComprehensiveIncome(50m, EquityChangesFigures.From(JournalDt(false)).OciTotal, 0.01m));

            // التوزيعات تُبلَّغ بخطورة «تحذير» لا «خطر».
            var okDistributions = DistributionsDeclared(500m, -500m, 0.01m);
            // Dividends of -450 against a declared 500 leave a gap of 50, which must give Warning
            // rather than Danger.
            var badDistributions = DistributionsDeclared(500m, -450m, 0.01m);
            if (okDistributions.IsSkipped || okDistributions.Severity != FinancialStatementValidationSeverity.Ok)
                failures.Add(UiStrings.daN());
            if (badDistributions.IsSkipped || badDistributions.Severity != FinancialStatementValidationSeverity.Warning)
                failures.Add(UiStrings.dan());

            // طرف غائب ⇒ «لم يُحسب».
            if (!DistributionsDeclared(null, -500m, 0.01m).IsSkipped)
                failures.Add(UiStrings.daO());
            // A null profit on the left must produce a skipped check rather than a pass or a
            // failure.
            if (!ProfitLink(UiStrings.ctB(), UiStrings.tm(), null, UiStrings.tm(), 1000m, 0.01m).IsSkipped)
                failures.Add(UiStrings.dao());

            // Pins down the tolerance rounding that every check relies on, using inputs whose raw
            // difference is 0.012.
            if (ReconciliationTolerance.Difference(1000.006m, 999.994m) != 0.01m)
                failures.Add(UiStrings.daP());
            return failures;
        }

        /// <summary>
        /// Builds a three-row journal table for the comprehensive-income self-test. The optional
        /// column is added only when withRowKey is true.
        /// </summary>
        private static DataTable JournalDt(bool withRowKey)
        {
            var dt = new DataTable(UiStrings.dap());
            dt.Columns.Add(UiStrings.DgJ(), typeof(string));
            dt.Columns.Add(UiStrings.Dgt(), typeof(decimal));
            dt.Columns.Add(UiStrings.DgV(), typeof(decimal));
            dt.Columns.Add(UiStrings.eN(), typeof(decimal));
            dt.Columns.Add(UiStrings.bxt(), typeof(int));
            dt.Columns.Add(UiStrings.cTz(), typeof(string));
            if (withRowKey) dt.Columns.Add(UiStrings.daQ(), typeof(string));
            // The second column is always written as zero. The optional column is written only
            // when it exists, because assigning to a missing DataRow column throws.
            void Row(string acc, decimal debit, decimal credit, int nature, string side, string rowKey)
            {
                var r = dt.NewRow();
                r[UiStrings.DgJ()] = acc; r[UiStrings.Dgt()] = 0m; r[UiStrings.DgV()] = debit;
                r[UiStrings.eN()] = credit; r[UiStrings.bxt()] = nature; r[UiStrings.cTz()] = side;
                if (withRowKey) r[UiStrings.daQ()] = rowKey;
                dt.Rows.Add(r);
            }
            // The row amounts, nature numbers and side texts are fixed test inputs for
            // EquityChangesFigures.From and are matched against the expected OciTotal of 50.
            Row(UiStrings.daq(), 0m, 0m, 10, UiStrings.daR(), UiStrings.daR());
            Row(UiStrings.dar(), 50m, 50m, 999, UiStrings.cGS(), UiStrings.daS());
            Row(UiStrings.das(), 50m, 50m, 100, UiStrings.bpQ(), UiStrings.bpQ());
            return dt;
        }

        /// <summary>
        /// Joins two notes with the UiStrings.bzU() separator and drops a part that is null or
        /// blank. When both are blank the second value is returned as it stands, which may be null.
        /// </summary>
        private static string Append(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first)) return second;
            if (string.IsNullOrWhiteSpace(second)) return first;
            return first + UiStrings.bzU() + second;
        }
    }
}
