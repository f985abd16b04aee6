using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Statement assignment read from the balance-sheet section register.
    /// </summary>
    public static class StatementClassifier
    {
        /// <summary>
        /// Codes of the balance-sheet sections that do not affect the balance.
        /// </summary>
        public static string[] OffBalancePrefixes()
        {
            // Re-read from the register on each call. Invariant culture keeps the codes as plain
            // digits for prefix matching.
            return UasStatementMap.BalanceSheet.Sections
                .Where(s => !s.AffectsBalance)
                .Select(s => s.SectionCode.ToString(CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Whether an account code belongs to net assets: it starts with one of
        /// the net-asset leading digits and falls in no off-balance section.
        /// </summary>
        public static bool IsNetAssetAccount(string code)
        {
            // A null, empty or whitespace code is never a net-asset account.
            if (string.IsNullOrWhiteSpace(code)) return false;
            // The off-balance check applies to both leading-digit branches. The BBt branch
            // excludes codes that start with bas.
            return (code.StartsWith(Localization2.UiStrings.Ro(), StringComparison.Ordinal)
                || (code.StartsWith(Localization2.UiStrings.BBt(), StringComparison.Ordinal) && !code.StartsWith(Localization2.UiStrings.bas(), StringComparison.Ordinal)))
                && !FinancialLedgerFacts.StartsWithAny(code, OffBalancePrefixes());
        }

        /// <summary>Whether a regulatory deferral section (18 or 28) affects
        /// the balance.</summary>
        public static bool RegulatoryDeferralAffectsBalance()
        {
            // True when either section 18 or section 28 affects the balance.
            return UasStatementMap.BalanceSheet.Sections.Any(s =>
                (s.SectionCode == 18 || s.SectionCode == 28) && s.AffectsBalance);
        }

        /// <summary>Every line code of the equity section (26) from the
        /// register, plus the revaluation surplus and deficit lines under the
        /// 2026 chart standard.</summary>
        public static string[] EquityLineCodes()
        {
            var lines = UasStatementMap.BalanceSheet.Sections
                .Where(s => s.SectionCode == 26)
                .SelectMany(s => s.LineCodes).Select(c => c.ToString(CultureInfo.InvariantCulture)).ToList();
            // The two extra lines are added only under the Uas2026 chart standard.
            if (ChartStandardResolver.Current == ChartStandard.Uas2026)
            {
                lines.Add(Localization2.UiStrings.DhG());
                lines.Add(Localization2.UiStrings.DhH());
            }
            // Distinct drops the extra lines if the register already lists them and keeps
            // first-occurrence order.
            return lines.Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>Whether every component prefix starts with one of the
        /// equity line codes.</summary>
        public static bool IsCoveredByBalanceSheetLines(IEnumerable<string> componentPrefixes)
        {
            var lines = EquityLineCodes();
            // Null becomes empty. An empty list returns false, so there is no vacuous coverage.
            var pre = (componentPrefixes ?? Enumerable.Empty<string>()).ToArray();
            // Coverage is by prefix: a component prefix counts when it begins with some equity
            // line code.
            return pre.Length > 0 && pre.All(pfx => lines.Any(l => pfx.StartsWith(l, StringComparison.Ordinal)));
        }
    }
}
