/*
 * Holds the headline balance sheet totals for the current and previous periods, together with
 * equity detail lines and regulatory deferral amounts, all filled by From from one report
 * DataTable. From scans the rows for named total lines and digit-keyed equity lines. It then fills
 * any total still missing, plus the regulatory, cash, closing-entry and comparison settings, from
 * the table's extended properties. The instance methods read these fields: AssetsForBalance and
 * LiabilitiesAndEquityForBalance choose between plain and regulatory totals, NetAssets subtracts
 * liabilities from assets, and Component sums equity lines by account prefix. When the table lacks
 * the required columns, Available stays false and every total stays null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    public sealed class BalanceSheetFigures
    {
        public const string TotalAssetsLine = "مجموع الأصول";
        public const string TotalLiabilitiesLine = "مجموع الالتزامات";
        public const string TotalEquityLine = "مجموع حقوق الملكية";
        public const string GrandLine = "مجموع الالتزامات وحقوق الملكية";

        /// <summary>
        /// Set only by From, once both the bpU() and CtT() columns exist. Component returns null
        /// while it is false.
        /// </summary>
        public bool Available;

        public decimal? TotalAssets, TotalAssetsPrevious;      // مجموع الأصول (المجموعة الرئيسية)
        public decimal? TotalLiabilities, TotalLiabilitiesPrevious; // مجموع الالتزامات
        public decimal? EquityTotal, EquityTotalPrevious;      // مجموع حقوق الملكية
        public decimal? LiabilitiesAndEquity, LiabilitiesAndEquityPrevious; // الحساب المدمج

        /// <summary>
        /// These stay null unless the matching extended property is present, in which case the
        /// ForBalance methods fall back to the plain totals.
        /// </summary>
        public decimal? TotalAssetsWithRegulatory, TotalAssetsWithRegulatoryPrevious;
        public decimal? LiabilitiesAndEquityWithRegulatory, LiabilitiesAndEquityWithRegulatoryPrevious;

        /// <summary>
        /// These are 0 when the property is absent, so HasRegulatoryDeferral and NetAssets can use
        /// them without null checks.
        /// </summary>
        public decimal RegulatoryDeferralDebit, RegulatoryDeferralDebitPrevious;
        public decimal RegulatoryDeferralCredit, RegulatoryDeferralCreditPrevious;

        public decimal? Cash, CashPrevious;

        public DateTime? PreviousAsOf;
        /// <summary>
        /// True only when the table has the Dft() column, PreviousSource differs from the Caz()
        /// default and PreviousAsOf was read. The previous-period amounts can be filled even when
        /// it is false.
        /// </summary>
        public bool HasPrevious;
        public bool PreviousRestated;
        /// <summary>
        /// Stays 0 unless PreviousRestated is true and the daz() property holds a number.
        /// </summary>
        public decimal PreviousRestatementNetAssets;

        public bool HasRegulatoryDeferral(bool previous)
        {
            // A period counts as having a deferral when either its debit or its credit is
            // non-zero, so a debit and credit that cancel out still count.
            return previous
                ? RegulatoryDeferralDebitPrevious != 0m || RegulatoryDeferralCreditPrevious != 0m
                : RegulatoryDeferralDebit != 0m || RegulatoryDeferralCredit != 0m;
        }

        public decimal? AssetsForBalance(bool previous, bool regulatoryInBalance)
        {
            // With regulatoryInBalance false, the plain total is returned even if a regulatory
            // total exists. With it true, a missing regulatory total falls back to the plain one,
            // which may itself be null.
            var plain = previous ? TotalAssetsPrevious : TotalAssets;
            if (!regulatoryInBalance)
            {
                return plain;
            }

            var withReg = previous ? TotalAssetsWithRegulatoryPrevious : TotalAssetsWithRegulatory;
            return withReg ?? plain;
        }

        /// <summary>الالتزامات وحقوق الملكية المختارة لكشف المركز.</summary>
        public decimal? LiabilitiesAndEquityForBalance(bool previous, bool regulatoryInBalance)
        {
            // Applies the same choice and fallback as AssetsForBalance, so for a given flag both
            // sides of the balance use the same basis.
            var plain = previous ? LiabilitiesAndEquityPrevious : LiabilitiesAndEquity;
            if (!regulatoryInBalance)
            {
                return plain;
            }

            var withReg = previous ? LiabilitiesAndEquityWithRegulatoryPrevious : LiabilitiesAndEquityWithRegulatory;
            return withReg ?? plain;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when HasInterimLine is set, or when
        /// IncludesClosingEntries and CurrentHasClosingEntry are both set.
        /// </summary>
        public bool ProfitInEquity { get { return HasInterimLine || IncludesClosingEntries && CurrentHasClosingEntry; } }

        public decimal? NetAssets(bool previous, bool regulatoryInBalance)
        {
            var a = previous ? TotalAssetsPrevious : TotalAssets;
            var l = previous ? TotalLiabilitiesPrevious : TotalLiabilities;
            // If either total is missing, the result is null instead of treating the missing total
            // as zero.
            if (a == null || l == null)
            {
                return null;
            }

            var result = a.Value - l.Value;
            // With the flag set, the net deferral is added: assets 1000, liabilities 600, debit 50
            // and credit 20 give 400 + 30 = 430. Unlike AssetsForBalance, this never uses the
            // WithRegulatory totals.
            if (regulatoryInBalance)
            {
                result += previous
                    ? RegulatoryDeferralDebitPrevious - RegulatoryDeferralCreditPrevious
                    : RegulatoryDeferralDebit - RegulatoryDeferralCredit;
            }
            return result;
        }

        public bool HasInterimLine;

        /// <summary>
        /// Accumulated from every row named DSV() or DSu(), so two such rows of 100 and 25 give
        /// 125.
        /// </summary>
        public decimal InterimProfitLine, InterimProfitLinePrevious;

        /// <summary>
        /// Each entry is an account key paired with amounts, where the inner Key is the current
        /// amount and the inner Value is the previous one. Entries keep table order, and duplicate
        /// keys are not merged.
        /// </summary>
        public readonly List<KeyValuePair<string, KeyValuePair<decimal, decimal>>> EquityLines =
            new List<KeyValuePair<string, KeyValuePair<decimal, decimal>>>();

        public decimal? Component(IEnumerable<string> prefixes, bool previous)
        {
            if (!Available)
            {
                return null;
            }

            // Blank prefixes are dropped first. A null or all-blank prefix list matches nothing,
            // so the result is 0, not null.
            var ps = (prefixes ?? System.Linq.Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToArray();
            decimal t = 0m;
            foreach (var kv in EquityLines)
            {
                if (!MatchesAnyPrefix(kv.Key, ps))
                {
                    continue;
                }

                t += previous ? kv.Value.Value : kv.Value.Key;
            }

            return t;
        }

        internal static bool MatchesAnyPrefix(string key, string[] ps)
        {
            if (string.IsNullOrWhiteSpace(key) || ps == null)
            {
                return false;
            }
            foreach (var p in ps)
            {
                // Matching works both ways with ordinal comparison: key 3101 matches prefix 31,
                // and key 31 also matches prefix 3101, so a summary line is counted under a more
                // detailed prefix.
                if (key.StartsWith(p, StringComparison.Ordinal)
                    || p.StartsWith(key, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>استخراج الأرقام مما أعاده قالب قائمة المركز المالي بكل صيغه.</summary>
        public static BalanceSheetFigures From(DataTable table)
        {
            var f = new BalanceSheetFigures();
            // Without the bpU() name column and the CtT() amount column, the empty, unavailable
            // object is returned. A missing Dft() column only makes every previous row amount 0.
            if (table == null
                || !table.Columns.Contains(Localization2.UiStrings.bpU())
                || !table.Columns.Contains(Localization2.UiStrings.CtT()))
            {
                return f;
            }

            f.Available = true;
            var hasPrev = table.Columns.Contains(Localization2.UiStrings.Dft());
            var takenEquity = false;
            foreach (System.Data.DataRow row in table.Rows)
            {
                var name = App.DataValueReader.GetRowString(row, Localization2.UiStrings.bpU());
                var dest = App.DataValueReader.GetRowString(row, Localization2.UiStrings.DFk()).ToUpperInvariant();
                // Empty or unparsable amounts count as 0 here, so a named total line always sets
                // its field to a number.
                decimal num = App.DataValueReader.GetRowDecimal(row, Localization2.UiStrings.CtT()) ?? 0m;
                decimal prev = hasPrev ? App.DataValueReader.GetRowDecimal(row, Localization2.UiStrings.Dft()) ?? 0m : 0m;

                // Total assets, total liabilities and equity take only the first matching row,
                // while a later DPW() row overwrites an earlier one.
                if (name == Localization2.UiStrings.DGK() && f.TotalAssets == null) { f.TotalAssets = num; f.TotalAssetsPrevious = prev; }
                else if (name == Localization2.UiStrings.DPv() && f.TotalLiabilities == null) { f.TotalLiabilities = num; f.TotalLiabilitiesPrevious = prev; }
                else if (name == Localization2.UiStrings.Ctz() && !takenEquity) { f.EquityTotal = num; f.EquityTotalPrevious = prev; takenEquity = true; }
                else if (name == Localization2.UiStrings.DPW()) { f.LiabilitiesAndEquity = num; f.LiabilitiesAndEquityPrevious = prev; }
                else if (name == Localization2.UiStrings.DSV() || name == Localization2.UiStrings.DSu())
                {
                    f.HasInterimLine = true;
                    f.InterimProfitLine += num;
                    f.InterimProfitLinePrevious += prev;
                }
                else
                {
                    // Rows whose upper-cased DFk() value is one of these six are skipped. Any
                    // other unnamed row becomes an equity line only when its DGF() key is at least
                    // three characters long, starts with bas() and is all digits; char.IsDigit
                    // also accepts non-ASCII decimal digits such as Arabic-Indic ones.
                    if (dest == Localization2.UiStrings.CUc() || dest == Localization2.UiStrings.DfG() || dest == Localization2.UiStrings.Dff()
                        || dest == Localization2.UiStrings.DfF() || dest == Localization2.UiStrings.CUd() || dest == Localization2.UiStrings.Dfg())
                    {
                        continue;
                    }
                    var key = App.DataValueReader.GetRowString(row, Localization2.UiStrings.DGF());
                    if (key.Length >= 3
                        && key.StartsWith(Localization2.UiStrings.bas(), StringComparison.Ordinal)
                        && System.Linq.Enumerable.All(key, char.IsDigit))
                    {
                        f.EquityLines.Add(new KeyValuePair<string, KeyValuePair<decimal, decimal>>(
                            key,
                            new KeyValuePair<decimal, decimal>(num, prev)));
                    }
                }
            }

            // Row values win, and extended properties only fill totals that no row supplied.
            f.TotalAssets = f.TotalAssets ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.bpY());
            f.TotalLiabilities = f.TotalLiabilities ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.bpy());
            f.EquityTotal = f.EquityTotal ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.bpZ());
            // This is derived only for the current period and only after the fallbacks above, so
            // liabilities 600 and equity 400 give 1000. The previous combined total is never
            // derived this way.
            if (f.LiabilitiesAndEquity == null && f.TotalLiabilities != null && f.EquityTotal != null)
            {
                f.LiabilitiesAndEquity = f.TotalLiabilities.Value + f.EquityTotal.Value;
            }

            f.TotalAssetsPrevious = f.TotalAssetsPrevious ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daU());
            f.TotalLiabilitiesPrevious = f.TotalLiabilitiesPrevious ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dau());
            f.EquityTotalPrevious = f.EquityTotalPrevious ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.DST());
            f.LiabilitiesAndEquityPrevious = f.LiabilitiesAndEquityPrevious ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.DSU());

            // These regulatory totals come only from extended properties and stay null when
            // absent.
            f.TotalAssetsWithRegulatory = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daV());
            f.TotalAssetsWithRegulatoryPrevious = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dav());
            f.LiabilitiesAndEquityWithRegulatory = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.Dsa());
            f.LiabilitiesAndEquityWithRegulatoryPrevious = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.DsB());

            f.RegulatoryDeferralDebit = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daW()) ?? 0m;
            f.RegulatoryDeferralDebitPrevious = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daw()) ?? 0m;
            f.RegulatoryDeferralCredit = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daX()) ?? 0m;
            f.RegulatoryDeferralCreditPrevious = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.dax()) ?? 0m;
            // Cash prefers daY() and falls back to bpz(), while CashPrevious has no fallback.
            f.Cash = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daY()) ?? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.bpz());
            f.CashPrevious = App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.day());
            // An absent DfM() key counts as including closing entries. Only a present value that
            // GetExtendedBool reads as false turns it off.
            f.IncludesClosingEntries = !table.ExtendedProperties.ContainsKey(Localization2.UiStrings.DfM()) || App.DataValueReader.GetExtendedBool(table, Localization2.UiStrings.DfM());
            f.CurrentHasClosingEntry = App.DataValueReader.GetExtendedBool(table, Localization2.UiStrings.DSo());
            f.PreviousHasClosingEntry = App.DataValueReader.GetExtendedBool(table, Localization2.UiStrings.DSP());
            f.PreviousSource = App.DataValueReader.GetExtendedString(table, Localization2.UiStrings.Dfl());
            // A blank source is replaced by the Caz() default, so the HasPrevious test below
            // treats blank and default alike.
            if (f.PreviousSource.Length == 0) { f.PreviousSource = Localization2.UiStrings.Caz(); }
            f.PreviousAsOf = App.DataValueReader.GetExtendedDate(table, Localization2.UiStrings.DGu());
            // المقارنة نفسها: عمودٌ سابق وأصلٌ معلوم، وإلا لا مقارنة ذات معنى.
            f.HasPrevious = hasPrev
                && !string.Equals(f.PreviousSource, Localization2.UiStrings.Caz(), StringComparison.OrdinalIgnoreCase)
                && f.PreviousAsOf != null;
            f.PreviousRestated = App.DataValueReader.GetExtendedBool(table, Localization2.UiStrings.daZ());
            // The restatement amount is read only when PreviousRestated is set; otherwise it is
            // forced to 0.
            f.PreviousRestatementNetAssets = f.PreviousRestated ? App.DataValueReader.GetExtendedDecimal(table, Localization2.UiStrings.daz()) ?? 0m : 0m;
            return f;
        }

        /// <summary>
        /// Caz() is the default that both From and the HasPrevious test treat as having no
        /// comparison source.
        /// </summary>
        public string PreviousSource = Localization2.UiStrings.Caz();

        public bool IncludesClosingEntries;

        public bool CurrentHasClosingEntry, PreviousHasClosingEntry;
    }
}
