/*
 * Declares the enums and small nested helper types of the partial CashFlowStatementService. Most
 * helpers keep their captured state in public fields and expose instance methods shaped to be used
 * as delegates in LINQ filters and projections. They work over JournalLine, StatementLine, DataRow
 * and line-item tuples of (key, amount, sign flag, flag). Their fields must be set before any
 * method runs; for example, a null isCash throws when a predicate calls it. Several "Alt" members
 * have bodies identical to their counterparts.
 */
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts.IFRS.RecentTransactions;
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        /// <summary>
        /// The aliases share values: OfficialIfrs equals Official (1), and Detailed,
        /// DetailedValidated and Studio equal Analytical (2). Comparisons cannot tell aliases
        /// apart, and ToString on a shared value may return any of its names.
        /// </summary>
        public enum CashFlowLayoutMode { Official = 1, Analytical = 2, OfficialIfrs = Official, Detailed = Analytical, DetailedValidated = Analytical, Studio = Analytical }
        /// <summary>
        /// As with the layout enum, DirectApproxOperating and IndirectOperating are the same values
        /// as Direct and Indirect.
        /// </summary>
        public enum CashFlowMethod { Direct = 1, Indirect = 2, DirectApproxOperating = Direct, IndirectOperating = Indirect }

        private sealed partial class DelegateCache
        {
            /// <summary>
            /// True exactly when MatchesCodePrefix rejects the line's account code.
            /// </summary>
            internal bool IsBlankAccountCode(JournalLine o) => !MatchesCodePrefix(o.AccountCode);
            /// <summary>
            /// Example: debit 50 and credit 120 give 70; the direction is lost.
            /// </summary>
            internal decimal AbsoluteNetAmount(JournalLine o) => Math.Abs(o.Debit - o.Credit);
            /// <summary>
            /// This only clears the flag shared with the rest of the partial class; any re-seeding
            /// depends on code that reads it.
            /// </summary>
            internal void ResetStatementRoleSeeds() { _statementRoleSeedsEnsured = false; }
            internal decimal GetAmount(ValueTuple<string, decimal, bool, bool> x) => x.Item2;
            /// <summary>
            /// A false third tuple element negates the amount: (k, 40, false, x) gives -40.
            /// GetSignedAmountAlt has the same body.
            /// </summary>
            internal decimal GetSignedAmount(ValueTuple<string, decimal, bool, bool> x) => !x.Item3 ? -x.Item2 : x.Item2;
            internal bool IsOperatingTotal(StatementLine o) => o.Key == Localization2.UiStrings.CrK();
            internal decimal GetSignedAmountAlt(ValueTuple<string, decimal, bool, bool> x) => !x.Item3 ? -x.Item2 : x.Item2;
            internal bool IsNotBlank(string o) => !string.IsNullOrWhiteSpace(o);
            /// <summary>
            /// Throws on null, so it is meant to run after an IsNotBlank filter.
            /// </summary>
            internal string TrimText(string o) => o.Trim();
            internal bool StartsWithFirstPrefix(string o) => o.StartsWith(Localization2.UiStrings.bkG(), StringComparison.Ordinal);
            internal bool StartsWithSecondPrefix(string o) => o.StartsWith(Localization2.UiStrings.DeN(), StringComparison.Ordinal);
            /// <summary>
            /// The bkG() prefix is checked before the DeN() prefix. Any other code is cut to its
            /// first three characters, and one of three or fewer is kept whole; "4512" becomes
            /// "451". Null input throws.
            /// </summary>
            internal string NormalizeAccountPrefix(string o) => o.StartsWith(Localization2.UiStrings.bkG(), StringComparison.Ordinal) ? Localization2.UiStrings.bkG() : o.StartsWith(Localization2.UiStrings.DeN(), StringComparison.Ordinal) ? Localization2.UiStrings.DeN() : o.Length <= 3 ? o : o.Substring(0, 3);
            internal bool IsOperatingTotalAlt(StatementLine o) => o.Key == Localization2.UiStrings.CrK();
            /// <summary>
            /// This key differs from the one in IsOperatingTotalAlt only in letter case. Because == is
            /// ordinal and case-sensitive, the two select different lines.
            /// </summary>
            internal bool IsInvestingTotal(StatementLine o) => o.Key == Localization2.UiStrings.Crk();
            internal bool IsFinancingTotal(StatementLine o) => o.Key == Localization2.UiStrings.CrL();
            internal bool IsInvestingHeader(StatementLine o) => o.Key == Localization2.UiStrings.dMc();
            internal bool IsFinancingHeader(StatementLine o) => o.Key == Localization2.UiStrings.dMN();
            internal string ReadRowText(System.Data.DataRow o) => ToSafeString(o[Localization2.UiStrings.bpu()]);
            internal System.Data.DataRow IdentityRow(System.Data.DataRow o) => o;
            internal string ReadRowTextAlt(System.Data.DataRow o) => ToSafeString(o[Localization2.UiStrings.bpu()]);
            internal System.Data.DataRow IdentityRowAlt(System.Data.DataRow o) => o;
            internal int GetSortOrder(ComparativeStatementRow o) => o.SortOrder;
            /// <summary>
            /// Zero and negative values become 0: -5 gives 0, 12 stays 12.
            /// </summary>
            internal decimal ClampPositive(KeyValuePair<string, decimal> o) => !(o.Value > 0m) ? 0m : o.Value;
            internal int GetEntrySortOrder(StatementLine o) => o.SortOrder;
        }

        /// <summary>
        /// Carries a caption suffix used to tag validation issues.
        /// </summary>
        private sealed class CaptionSuffixHolder
        {
            public string captionSuffix;
            /// <summary>
            /// Returns a new issue rather than changing the input. A non-empty suffix appends the
            /// fixed lnW() text to the code and the suffix itself to the message. A null or empty
            /// suffix leaves both unchanged, and severity is copied as is.
            /// </summary>
            internal FinancialStatementValidationIssue ApplySuffixToIssue(FinancialStatementValidationIssue o) => new FinancialStatementValidationIssue { Code = string.IsNullOrEmpty(captionSuffix) ? o.Code : o.Code + Localization2.UiStrings.lnW(), Message = o.Message + (captionSuffix ?? string.Empty), Severity = o.Severity };
        }

        /// <summary>
        /// Holds the captured state (root prefixes, cash test, input and totals) used by its
        /// predicate methods.
        /// </summary>
        private sealed class ClassificationContext
        {
            public string[] roots;
            public Func<string, bool> isCash;
            public CashFlowInput ctx;
            public Dictionary<string, decimal> totalsByKey;
            public Func<JournalLine, bool> EntryIsCash;
            public Func<JournalLine, bool> EntryIsNonOperating;
            public Func<JournalLine, bool> EntryIsTaxPaid;
            public Func<JournalLine, bool> EntryIsTransfer;
            internal bool IsUnderRoots(string o) => StartsWithAnyPrefix(o, roots);
            internal bool IsCashEntry(JournalLine o) => isCash(o.AccountCode);
            internal bool IsCashEntryAlt(JournalLine o) => isCash(o.AccountCode);
            /// <summary>
            /// ClassifyLine runs again on every call, and its two out strings are discarded; only
            /// the returned category is compared.
            /// </summary>
            internal bool IsNonOperatingEntry(JournalLine o) { string p, q; return ClassifyLine(o, isCash, ctx, out p, out q) == CashFlowCategory.NonOperating; }
            internal bool IsNonOperatingEntryAlt(JournalLine o) { string p, q; return ClassifyLine(o, isCash, ctx, out p, out q) == CashFlowCategory.NonOperating; }
            /// <summary>
            /// All four GetTotalByKey variants read totalsByKey through GetAmountOrZero with
            /// identical bodies.
            /// </summary>
            internal decimal GetTotalByKey(string o) => GetAmountOrZero(totalsByKey, o);
            internal decimal GetTotalByKeyAlt(string o) => GetAmountOrZero(totalsByKey, o);
            internal decimal GetTotalByKeyAltTwo(string o) => GetAmountOrZero(totalsByKey, o);
            internal decimal GetTotalByKeyAltThree(string o) => GetAmountOrZero(totalsByKey, o);
        }

        private sealed class ActivityClassifier
        {
            public Func<string, bool> isCash;
            public CashFlowInput ctx;
            /// <summary>
            /// Unlike the NonOperating checks, this ignores the returned category and compares the
            /// first out string to dU() with case-insensitive matching.
            /// </summary>
            internal bool IsOperatingCategory(JournalLine o) { string p, q; ClassifyLine(o, isCash, ctx, out p, out q); return string.Equals(p, Localization2.UiStrings.dU(), StringComparison.OrdinalIgnoreCase); }
            /// <summary>
            /// isCash receives the raw account code, while the chart-map matchers get it trimmed
            /// and with null treated as empty.
            /// </summary>
            internal bool IsNonCashRevenueExceptGainsAndTransfers(JournalLine o) => !isCash(o.AccountCode) && string.Equals(o.AccountType, Localization2.UiStrings.BVp(), StringComparison.OrdinalIgnoreCase) && !RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalGains.Matches((o.AccountCode ?? string.Empty).Trim()) && !RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.ClassifierTransferRevenue.Matches((o.AccountCode ?? string.Empty).Trim());
            internal bool IsNonCashExpenseExceptLossesTaxesAndTransfers(JournalLine o) => !isCash(o.AccountCode) && string.Equals(o.AccountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase) && !RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.CapitalLosses.Matches((o.AccountCode ?? string.Empty).Trim()) && !RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.TaxesPaid.Matches((o.AccountCode ?? string.Empty).Trim()) && !RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.ClassifierTransferExpenses.Matches((o.AccountCode ?? string.Empty).Trim());
            /// <summary>
            /// Among non-cash expense lines this selects exactly the TaxesPaid codes that the
            /// expense predicate above excludes.
            /// </summary>
            internal bool IsTaxPaidEntry(JournalLine o) => !isCash(o.AccountCode) && string.Equals(o.AccountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase) && RalveDor.AppClasses.Accounts.Chart.UasChartMap.CashFlow.TaxesPaid.Matches((o.AccountCode ?? string.Empty).Trim());
        }

        private enum CashFlowCategory { Cash, ProfitLoss, WorkingCapital, NonOperating }
        private enum MetaOrigin { LiveRule, ManualOverride, StoredWithoutLive }
        /// <summary>
        /// The values start at 1, so default(LegDirection), which is 0, is not a named member.
        /// </summary>
        private enum LegDirection { Receipt = 1, Payment = 2 }
        /// <summary>
        /// Element order is key, amount, sign flag (false means negate, as in GetSignedAmount),
        /// then a further flag.
        /// </summary>
        private struct LineItemBucket { public List<ValueTuple<string, decimal, bool, bool>> lineItems; }

        private struct OperatingSection
        {
            public Dictionary<string, decimal> wc;
            public List<ValueTuple<string, decimal, bool, bool>> lineItems;
        }

        private struct InvestingFinancingBucket
        {
            public List<ValueTuple<string, decimal, bool, bool>> invItems;
            public List<ValueTuple<string, decimal, bool, bool>> finItems;
        }

        /// <summary>
        /// A null metas dictionary lets every line through IsNotExcludedMeta. A line with no entry
        /// or a null entry also passes; only an entry with Excluded set is filtered out.
        /// </summary>
        private sealed class CashFlowFilter
        {
            public Func<string, bool> isCash;
            public Dictionary<long, BucketAssignment> metas;
            internal bool IsCashAccount(JournalLine o) => isCash(o.AccountCode);
            internal bool IsNonCashAccount(JournalLine o) => !isCash(o.AccountCode);
            internal bool IsNotExcludedMeta(JournalLine o) => metas == null || !metas.TryGetValue(o.RegId, out BucketAssignment m) || m == null || !m.Excluded;
        }

        private sealed class ExcludedAccountFilter
        {
            public Dictionary<long, BucketAssignment> metas;
            /// <summary>
            /// Unlike CashFlowFilter, this needs metas to be non-null and throws otherwise.
            /// </summary>
            internal bool IsNotExcludedAccount(JournalLine o) => !metas.TryGetValue(o.RegId, out BucketAssignment m) || m == null || !m.Excluded;
        }

        /// <summary>
        /// This and the next three matchers have identical bodies: each is an ordinal,
        /// case-sensitive comparison of the tuple key with the captured key.
        /// </summary>
        private sealed class KeyLineItemMatcher
        {
            public string key;
            internal bool MatchesLineKey(ValueTuple<string, decimal, bool, bool> x) => x.Item1 == key;
        }

        private sealed class LabelLineItemMatcher
        {
            public string key;
            internal bool MatchesLabelKey(ValueTuple<string, decimal, bool, bool> x) => x.Item1 == key;
        }

        private sealed class TotalLineItemMatcher
        {
            public string key;
            internal bool MatchesTotalKey(ValueTuple<string, decimal, bool, bool> x) => x.Item1 == key;
        }

        private sealed class ItemKeyMatcher
        {
            public string key;
            internal bool MatchesItemKey(ValueTuple<string, decimal, bool, bool> x) => x.Item1 == key;
        }

        private sealed class TargetTotalMatcher
        {
            public string targetTotalKey;
            /// <summary>
            /// This and SubTotalAdjustment select StatementLine entries whose Key is exactly the
            /// captured string.
            /// </summary>
            internal bool MatchesTargetTotal(StatementLine o) => o.Key == targetTotalKey;
        }

        private sealed class SubTotalAdjustment
        {
            public string subTotalKey;
            internal bool MatchesSubTotal(StatementLine o) => o.Key == subTotalKey;
        }

        private sealed class RootedKeyFilter
        {
            public string[] roots;
            /// <summary>
            /// Passes each pair's key and the captured roots to StartsWithAnyPrefix and returns its
            /// result.
            /// </summary>
            internal bool MatchesRootedKey(KeyValuePair<string, decimal> o) => StartsWithAnyPrefix(o.Key, roots);
        }
    }
}
