using System;
using RalveDor.AppClasses.Accounts.Chart;

namespace RalveDor.Classes
{
    /// <summary>One effective-dated running-cost revision of a fixed-asset card.</summary>
    public sealed class DepreciationRevision
    {
        public DateTime EffectiveMonth { get; set; }
        public string Method { get; set; } = string.Empty;
        public int RemainingMonths { get; set; }
        public decimal? AnnualRate { get; set; }
        public decimal CapitalAddition { get; set; }
        public decimal ResidualValue { get; set; }
        /// <summary>
        /// Example: effective 2024-03 with RemainingMonths 12 gives 2025-02. Zero or negative
        /// RemainingMonths is treated as 1, so LastMonth is then the effective month itself.
        /// </summary>
        public DateTime LastMonth => DepreciationScheduleCalculator.MonthStart(EffectiveMonth)
            .AddMonths(Math.Max(1, RemainingMonths) - 1);
        public long EventID { get; set; }
        public string SourceEventKind { get; set; } = string.Empty;
    }

    /// <summary>
    /// Monthly depreciation schedule for a fixed-asset card. Three methods:
    /// StraightLine, DecliningBalance, UnitsOfProduction.
    /// </summary>
    public static class DepreciationScheduleCalculator
    {
        public const string MethodStraightLine = "StraightLine";
        public const string MethodDecliningBalance = "DecliningBalance";
        public const string MethodUnitsOfProduction = "UnitsOfProduction";

        public static readonly string[] AllMethods = new[]
        {
            MethodStraightLine, MethodDecliningBalance, MethodUnitsOfProduction
        };

        //  1 — Method helpers

        public static string NormalizeMethod(string method)
        {
            // A missing method defaults to straight-line, so blank method data still depreciates.
            if (string.IsNullOrWhiteSpace(method))
                return MethodStraightLine;
            string trimmed = method.Trim();
            foreach (string s in AllMethods)
                if (string.Equals(trimmed, s, StringComparison.OrdinalIgnoreCase))
                    return s;
            // Unknown text is returned trimmed, not mapped, so every Is* check below is false for
            // it.
            return trimmed;
        }

        public static string MethodCaption(string method)
        {
            switch (NormalizeMethod(method))
            {
                case MethodStraightLine:    return "AssetMethod_StraightLineCaption";
                case MethodDecliningBalance: return "AssetMethod_DecliningBalanceCaption";
                case MethodUnitsOfProduction: return "AssetMethod_UnitsOfProductionCaption";
                default:
                    return string.IsNullOrWhiteSpace(method) ? "AssetMethod_StraightLineCaption" : method.Trim();
            }
        }

        public static bool IsStraightLine(string method) =>
            string.Equals(NormalizeMethod(method), MethodStraightLine, StringComparison.Ordinal);

        public static bool IsDecliningBalance(string method) =>
            string.Equals(NormalizeMethod(method), MethodDecliningBalance, StringComparison.Ordinal);

        /// <summary>Methods whose monthly amount needs an operator usage figure.</summary>
        public static bool IsUnitsOfProduction(string method) =>
            string.Equals(NormalizeMethod(method), MethodUnitsOfProduction, StringComparison.Ordinal);

        /// <summary>Engine computes SL and DB; UoP needs a usage figure.</summary>
        public static bool IsEngineSupported(string method)
        {
            string m = NormalizeMethod(method);
            return string.Equals(m, MethodStraightLine, StringComparison.Ordinal) ||
                   string.Equals(m, MethodDecliningBalance, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null card never requires manual usage.
        /// </summary>
        public static bool RequiresManualUsage(FixedAssetCard card) =>
            card != null && IsUnitsOfProduction(card.EffectiveMethod);

        //  2 — Core math

        public const decimal Epsilon = 0.0005m;
        public const int AmountScale = 3;

        /// <summary>Equal monthly installment for the card (cost − residual ÷ useful life). No opening.</summary>
        public static decimal MonthlyInstallment(decimal cost, decimal residualValue, int usefulLifeMonths)
        {
            // A non-positive life yields zero rather than dividing by zero.
            if (usefulLifeMonths <= 0) return 0m;
            decimal monthly = (cost - residualValue) / usefulLifeMonths;
            // A residual above cost gives zero, not a negative installment. Example: cost 12000,
            // residual 0, life 36 gives 333.333.
            return Math.Round(Math.Max(0m, monthly), AmountScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Carrying cost for a specific posting month: the card cost less the capital additions
        /// of revisions whose effective month lies after that accounting month.
        /// </summary>
        public static decimal CostForMonth(FixedAssetCard card, DateTime month)
        {
            if (card == null) return 0m;
            DateTime effective = MonthStart(month);
            // Additions effective after the month are subtracted, so earlier months see the
            // pre-addition cost. Example: cost 10000 including a 2000 addition effective 2024-06
            // gives 8000 for 2024-05.
            decimal additions = card.RevisionHistory == null
                ? 0m
                : System.Linq.Enumerable.Sum(
                    System.Linq.Enumerable.Where(card.RevisionHistory,
                        f => MonthStart(f.EffectiveMonth) > effective),
                    f => f.CapitalAddition);
            return Math.Max(0m, card.Cost - additions);
        }

        /// <summary>
        /// Active economic terms for a month. This intentionally leaves the immutable card snapshot
        /// untouched: historical rows continue to use the method actually entered for *that* month.
        /// </summary>
        public static DepreciationRevision RevisionForMonth(FixedAssetCard card, DateTime month)
        {
            if (card == null) return null;
            DateTime effective = MonthStart(month);

            // RevisionHistory is the canonical chain. It can contain several revisions; pick the newest
            // one that is already in force for the requested month. The single Revision is only
            // consulted when there is no history.
            if (card.RevisionHistory != null && card.RevisionHistory.Count > 0)
                return System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.ThenByDescending(
                        System.Linq.Enumerable.OrderByDescending(
                            System.Linq.Enumerable.Where(card.RevisionHistory,
                                f => MonthStart(f.EffectiveMonth) <= effective),
                            f => f.EffectiveMonth),
                        f => f.EventID));

            // When RevisionHistory has any entries, this point is never reached, even if none is
            // yet in force. Within one month the later EffectiveMonth, then the higher EventID,
            // wins.
            if (card.Revision != null && MonthStart(card.Revision.EffectiveMonth) <= effective)
                return card.Revision;
            return null;
        }

        /// <summary>
        /// The single amount posted for a month, taking the revision in force for that month
        /// into account. Shared DB/UI/report logic uses this overload.
        /// </summary>
        public static decimal MonthAmount(FixedAssetCard card, decimal accumulatedSoFar, DateTime month)
        {
            if (card == null)
                return 0m;

            DateTime monthStart = MonthStart(month);
            DepreciationRevision revision = RevisionForMonth(card, monthStart);
            bool revised = revision != null;
            decimal activeResidual = revised ? revision.ResidualValue : card.ResidualValue;
            decimal acquisitionCost = CostForMonth(card, monthStart);
            decimal depreciableBase = Math.Max(0m, acquisitionCost - activeResidual);
            // Can go negative when accumulated exceeds the base; the next check then returns zero.
            decimal remainBase = depreciableBase - accumulatedSoFar;

            if (remainBase <= Epsilon)
                return 0m;

            // A revision with a blank method keeps the card's method.
            string method = NormalizeMethod(revised && !string.IsNullOrWhiteSpace(revision.Method)
                ? revision.Method
                : card.DepreciationMethod);

            // Units-of-production is never computed here; the amount comes from the operator's
            // usage figure.
            if (IsUnitsOfProduction(method))
                return 0m;

            decimal monthly;
            if (IsDecliningBalance(method))
            {
                decimal rate = DecliningRatePercent(card, revised ? revision : null);
                // The rate applies to cost less accumulated, not to the base net of residual. A
                // rate outside 0 to 100 gives zero, leaving the tail amount alone to drive the
                // month.
                decimal dbMonthly = rate > 0m && rate < 100m
                    ? Math.Round(Math.Max(0m, acquisitionCost - accumulatedSoFar) *
                                 DecliningFactor(rate), AmountScale, MidpointRounding.AwayFromZero)
                    : 0m;
                DateTime? dbLast = revised ? revision.LastMonth : LastScheduledMonth(card);
                int tailMonths = dbLast.HasValue ? MonthsInclusive(monthStart, dbLast.Value) : 0;
                // Spreads what is left evenly over the months up to the last scheduled month, this
                // month included. At or past the last month, or with no last month, the whole
                // remainder is taken.
                decimal tailAmount = tailMonths <= 1
                    ? remainBase
                    : Math.Round(remainBase / tailMonths, AmountScale, MidpointRounding.AwayFromZero);
                // The declining amount never falls below the even spread, so the base is used up
                // by the last month. Example: remainder 1200 over 12 months gives 100; a declining
                // figure of 80 posts 100.
                monthly = Math.Max(dbMonthly, tailAmount);
            }
            else if (revised) // straight-line method switch / SL mid-term revision
            {
                int elapsedMonths = MonthsBetween(revision.EffectiveMonth, monthStart);
                // In the revision's first month the divisor is RemainingMonths. Example: remainder
                // 900, RemainingMonths 10, elapsed 2 gives left 8 and 112.5.
                int left = revision.RemainingMonths - elapsedMonths;
                monthly = left <= 1
                    ? remainBase
                    : Math.Round(remainBase / left, AmountScale, MidpointRounding.AwayFromZero);
            }
            else
            {
                monthly = MonthlyInstallment(acquisitionCost, card.ResidualValue, card.UsefulLifeMonths);
                // The tolerance is scaled by the whole useful life, not the months left. Example:
                // life 36 allows 0.018, so remainder 333.345 against 333.333 posts 333.345.
                monthly = ApplyCapAmount(monthly, remainBase, card.UsefulLifeMonths);
            }

            if (monthly <= 0m) return 0m;
            // No month ever posts more than the remaining base.
            if (monthly > remainBase) monthly = remainBase;
            return Math.Round(monthly, AmountScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// When the leftover after this month's installment is only rounding residue
        /// (at most 0.0005 per remaining month), the whole remaining base is taken instead.
        /// </summary>
        internal static decimal ApplyCapAmount(decimal activeMonthly, decimal remainBase, int remainingMonths)
        {
            if (activeMonthly <= 0m || remainingMonths <= 0)
                return activeMonthly;

            // Example: 24 months allow a leftover of up to 0.012.
            decimal maxAllowed = (decimal)remainingMonths * 0.0005m;
            decimal leftover  = remainBase - activeMonthly;
            if (leftover > 0m && leftover <= maxAllowed)
                return remainBase;
            return activeMonthly;
        }

        /// <summary>Underlying annual-rate formula for the "Two-Times" preset: 2400 / N. Capped below 100 % so an
        /// N ≤ 24-month life does not silently degenerate into 100 % vanish-in-one-month.</summary>
        public static decimal DoubleDecliningRatePercent(int usefulLifeMonths)
        {
            if (usefulLifeMonths <= 0) return 0m;
            decimal twice = Math.Round(2400m / usefulLifeMonths, 4, MidpointRounding.AwayFromZero);
            // Example: 60 months gives 40. At 24 months 2400/N reaches 100, so 1200/N gives 50. At
            // 12 months or fewer both reach 100 and the result is 0.
            if (twice < 100m) return twice;
            decimal fallback = Math.Round(1200m / usefulLifeMonths, 4, MidpointRounding.AwayFromZero);
            return fallback < 100m ? fallback : 0m;
        }

        /// <summary>
        /// Resolved annual rate for the row's math: prefer the persisted <see cref="FixedAssetCard.AnnualRate"/> when
        /// the card is declining-balance and has a positive rate; otherwise fall back to the preset.
        /// </summary>
        public static decimal DecliningRatePercent(FixedAssetCard card, DepreciationRevision revision)
        {
            if (card == null) return 0m;
            // The stored rate is used only when the card itself is declining-balance. A declining
            // revision on a straight-line card uses the preset.
            if (IsDecliningBalance(card.DepreciationMethod) && card.AnnualRate.HasValue && card.AnnualRate.Value > 0m)
                return card.AnnualRate.Value;
            // The revision's RemainingMonths, when positive, replaces the card life in the preset.
            return DoubleDecliningRatePercent(revision != null && revision.RemainingMonths > 0
                ? revision.RemainingMonths : card.UsefulLifeMonths);
        }

        public static decimal DecliningRatePercent(FixedAssetCard card)
            => DecliningRatePercent(card, card?.Revision);

        /// <summary>Convert annual percentage rate to monthly fraction.</summary>
        internal static decimal DecliningFactor(decimal annualRatePercent)
        {
            if (annualRatePercent <= 0m) return 0m;
            if (annualRatePercent >= 100m) return 1m;
            // Target for twelve compounded months: (1 − f)^12 = 1 − annual rate.
            decimal monthly = 1m - annualRatePercent / 100m;
            decimal approx = 1m - annualRatePercent / 1200m;
            for (int iter = 0; iter < 40; iter++)
            {
                decimal approxPow = 1m;
                for (int k = 0; k < 11; k++) approxPow *= approx;
                // Newton step for the twelfth root, starting near rate/1200 and capped at 40
                // rounds. Example: 40 % gives a root near 0.95832 and a monthly factor near
                // 0.04168.
                decimal next = (11m * approx + monthly / approxPow) / 12m;
                bool converged = Math.Abs(next - approx) < 1e-18m;
                approx = next;
                if (converged) break;
            }
            return 1m - approx;
        }

        /// <summary>Back-compat overload: use today's date.</summary>
        public static decimal MonthAmount(FixedAssetCard card, decimal accumulatedSoFar)
        {
            // Result depends on the system clock.
            return MonthAmount(card, accumulatedSoFar, DateTime.Today);
        }

        //  3 — Helpers (display + lifetime math)

        public static decimal AnnualRatePercent(int usefulLifeMonths)
        {
            if (usefulLifeMonths <= 0) return 0m;
            // Example: 60 months gives 20 %.
            return Math.Round(12m * 100m / usefulLifeMonths, 4, MidpointRounding.AwayFromZero);
        }

        public static int UsefulLifeMonthsFromRate(decimal annualRatePercent)
        {
            if (annualRatePercent <= 0m) return 0;
            // Rounds to whole months. Example: 7 % gives 171, so rate-to-life-to-rate does not
            // round-trip exactly.
            return (int)Math.Round(1200m / annualRatePercent, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Drops the day and time of day; all month comparisons here rely on this.
        /// </summary>
        public static DateTime MonthStart(DateTime d) => new DateTime(d.Year, d.Month, 1);

        public static DateTime MonthEnd(DateTime d)
        {
            var ms = MonthStart(d);
            return ms.AddMonths(1).AddDays(-1);
        }

        public static int MonthsInclusive(DateTime fromMonth, DateTime toMonth)
        {
            var fromMs = MonthStart(fromMonth);
            var toMs   = MonthStart(toMonth);
            // Counts both ends. Example: January to March gives 3, the same month gives 1, and a
            // reversed range gives 0.
            if (toMs < fromMs) return 0;
            int years = toMs.Year - fromMs.Year;
            int months = toMs.Month - fromMs.Month;
            return years * 12 + months + 1;
        }

        public static int MonthsBetween(DateTime fromMonth, DateTime toMonth)
        {
            var fromMs = MonthStart(fromMonth);
            var toMs   = MonthStart(toMonth);
            // Signed and exclusive: the same month gives 0 and an earlier target gives a negative
            // count.
            return (toMs.Year - fromMs.Year) * 12 + (toMs.Month - fromMs.Month);
        }

        public static string MonthText(DateTime month) => month.ToString("yyyy-MM");

        public static string MonthText(int year, int month) =>
            year.ToString("0000") + "-" + month.ToString("00");

        /// <summary>
        /// Example: acquired 2023-05-17 gives 2023-06-01.
        /// </summary>
        public static DateTime OriginalStartMonth(FixedAssetCard card)
            => MonthStart(card.AcquisitionDate).AddMonths(1);

        /// <summary>How many full life-months the opening balance covers from the original schedule start.</summary>
        public static int OpeningCoveredMonths(FixedAssetCard card)
        {
            if (card == null || card.OpeningAccumDep <= 0m) return 0;
            decimal monthly = card.MonthlyInstallment;
            if (monthly <= 0m) return 0;
            // Example: 999.998 ÷ 333.333 = 2.999997, which the tolerance lifts to 3 covered
            // months.
            decimal covered = card.OpeningAccumDep / monthly;
            // Floor with a small tolerance so operator-entered opening balances match schedule cursor.
            return (int)Math.Floor(covered + 0.0005m);
        }

        /// <summary>
        /// Proper resume point for remaining-life / dynamic payment math when the card has no posted JE runs.
        /// Brand-new card with no opening: first schedule month. Opening-only card: the operator's dated
        /// balance covers through OpeningAccumAsOf month, so the first unposted schedule month is the month
        /// after that date. This keeps Accounts→Depreciation aligned with card projections when OpeningAccumAsOf
        /// falls mid-month (for example FY-start rows carry 31-Dec while DepreciationStart is 1-Jan).
        /// Legacy opening-only KPI cards with no OpeningAccumAsOf fall back to the older month-count projection.
        /// </summary>
        public static DateTime ResumeMonthWithoutRuns(FixedAssetCard card)
        {
            if (card.OpeningAccumDep > 0m && card.OpeningAccumAsOf.HasValue)
            {
                // Example: as-of 2023-12-31 resumes in 2024-01.
                DateTime asOfMonth = MonthStart(card.OpeningAccumAsOf.Value).AddMonths(1);
                if (card.DepreciationStart.HasValue)
                {
                    DateTime startMonth = MonthStart(card.DepreciationStart.Value);
                    // The later of the two wins, so an explicit start never moves earlier.
                    return startMonth > asOfMonth ? startMonth : asOfMonth;
                }
                return asOfMonth;
            }

            if (card.DepreciationStart.HasValue)
                return MonthStart(card.DepreciationStart.Value);

            DateTime start = OriginalStartMonth(card);
            // Without an as-of date, the opening balance is converted to whole installments from
            // the original start.
            if (card.OpeningAccumDep > 0m)
                return start.AddMonths(OpeningCoveredMonths(card));
            return start;
        }

        /// <summary>
        /// Opening accumulated depreciation is dated to the day before the first form month
        /// (the seed JE posts on that evening so the first schedule month is not
        /// double-counted). Persisted OpeningAccumAsOf is the operator's override; when NULL
        /// but OpeningAccumDep &gt; 0 (older cards / first load), derive from DepreciationStart:
        /// the first unposted schedule month is DepreciationStart, so opening covers through
        /// DepreciationStart minus one day. Null only when there is no opening balance.
        /// </summary>
        public static DateTime? EffectiveOpeningAccumAsOf(FixedAssetCard card)
        {
            if (card == null || card.OpeningAccumDep <= 0m) return null;
            if (card.OpeningAccumAsOf.HasValue)
                return card.OpeningAccumAsOf.Value.Date;
            return DeriveOpeningAccumAsOf(card);
        }

        /// <summary>
        /// Day the opening balance is dated: one day before the first depreciation month
        /// (DepreciationStart when set, else the original start plus the months the opening
        /// covers). Null when there is no opening accumulated balance. Used only when
        /// OpeningAccumAsOf is NULL (migration upgrade / cards saved before OpeningAccumAsOf
        /// existed) — e.g. start 2022-07-01 → as-of 2022-06-30.
        /// </summary>
        public static DateTime? DeriveOpeningAccumAsOf(FixedAssetCard card)
        {
            if (card == null || card.OpeningAccumDep <= 0m) return null;
            DateTime originalStart = OriginalStartMonth(card);
            DateTime firstScheduleMonth = card.DepreciationStart.HasValue
                ? MonthStart(card.DepreciationStart.Value)
                : originalStart.AddMonths(OpeningCoveredMonths(card));
            // Example: first month 2022-07-01 gives 2022-06-30.
            return firstScheduleMonth.AddDays(-1);
        }

        public static int RemainingMonths(FixedAssetCard card, decimal accumulatedSoFar)
            => RemainingMonths(card, accumulatedSoFar, DateTime.Today);

        public static int RemainingMonths(FixedAssetCard card, decimal accumulatedSoFar, DateTime fromMonth)
        {
            if (card == null) return 0;
            DepreciationRevision revision = RevisionForMonth(card, fromMonth);
            decimal activeResidual = revision != null ? revision.ResidualValue : card.ResidualValue;
            decimal remainBase = Math.Max(0m, CostForMonth(card, fromMonth) - activeResidual) - accumulatedSoFar;
            if (remainBase <= Epsilon) return 0;
            // Revised terms end at the revision's LastMonth. At or after that month, 1 is returned
            // while any base remains.
            if (revision != null && revision.RemainingMonths > 0)
            {
                int revisionLeft = MonthsInclusive(fromMonth, revision.LastMonth);
                return revisionLeft > 0 ? revisionLeft : 1;
            }
            string method = revision != null && !string.IsNullOrWhiteSpace(revision.Method)
                ? revision.Method : card.DepreciationMethod;
            if (IsDecliningBalance(method))
            {
                // Uses the card's schedule, not a revision's, because revisions with positive
                // months returned above.
                DateTime? dbLast = LastScheduledMonth(card);
                if (dbLast.HasValue)
                {
                    int tail = MonthsInclusive(fromMonth, dbLast.Value);
                    return tail > 0 ? tail : 1;
                }
            }
            decimal monthly = MonthAmount(card, accumulatedSoFar, fromMonth);
            if (monthly <= 0m) return 0;
            // The tolerance keeps rounding residue from adding a month. Example: 1000 ÷ 333.333 =
            // 3.000003 gives 3, not 4.
            return (int)Math.Ceiling(remainBase / monthly - 0.0005m);
        }

        /// <summary>Projected final amortization month for the remaining balance, anchored at <paramref name="nextDueMonth"/>.</summary>
        public static DateTime? ProjectedEndMonth(FixedAssetCard card, decimal accumulatedSoFar, DateTime nextDueMonth)
        {
            int remaining = RemainingMonths(card, accumulatedSoFar, nextDueMonth);
            // Example: anchor 2024-01 with 3 months left gives 2024-03. Null when nothing remains.
            return remaining <= 0 ? (DateTime?)null : MonthStart(nextDueMonth).AddMonths(remaining - 1);
        }

        /// <summary>Last month implied by the <em>schedule</em> (first schedule month + UsefulLifeMonths). Used for declining-balance rows where the lifetime span is fixed by useful life, not by Cost/Residual amortization rate.</summary>
        public static DateTime? LastScheduledMonth(FixedAssetCard card)
        {
            if (card == null || card.UsefulLifeMonths <= 0) return null;
            // With an opening balance, DepreciationStart is ignored and the life runs from the
            // original start. Example: acquired 2023-05 with a 60-month life runs 2023-06 to
            // 2028-05.
            DateTime firstScheduleMonth = card.OpeningAccumDep <= 0m && card.DepreciationStart.HasValue
                ? MonthStart(card.DepreciationStart.Value)
                : MonthStart(OriginalStartMonth(card));
            return firstScheduleMonth.AddMonths(card.UsefulLifeMonths - 1);
        }

        public static decimal DisplayInstallment(FixedAssetCard card, decimal accumulatedSoFar, DateTime nextDueMonth)
            => MonthAmount(card, accumulatedSoFar, nextDueMonth);

        /// <summary>
        /// Reverse-lookup: does this asset account code fall under the chart's
        /// fixed-assets HeldForSale group? Any lookup failure counts as "no".
        /// </summary>
        public static bool IsHeldForSaleAccount(string assetAccountCode)
        {
            if (string.IsNullOrWhiteSpace(assetAccountCode))
                return false;
            // Any exception from the chart lookup is reported as "not held for sale" rather than
            // surfaced.
            try { return UasChartMap.FixedAssets.HeldForSale.Matches(assetAccountCode.Trim()); }
            catch (Exception) { return false; }
        }
    }
}
