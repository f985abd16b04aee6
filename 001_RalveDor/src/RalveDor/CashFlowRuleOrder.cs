/*
 * Sets the one order in which cash-flow rules are tried, and renders rule scope and source names
 * for display. Sort drops null rules and sorts by Compare. Compare works through five keys in
 * turn: Priority ascending, then ScopeWeight, MatchWeight and PatternLength each descending, and
 * finally RuleID ascending. Because RuleID breaks every remaining tie, two distinct rules with
 * different IDs never compare equal. DescribeScope, ModuleName and DocTypeName turn a rule's
 * filters into grid text, and PolicyText joins the fixed policy lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;

namespace RalveDor
{
    /// <summary>
    /// Single source of truth for CFC rule priority. Lower Priority number wins after
    /// line facts match. Ties: narrower scope → stronger account pattern → longer
    /// pattern text → RuleID (deterministic, UI and backend identical).
    /// </summary>
    public static class CashFlowRuleOrder
    {
        /// <summary>Non-null rules in deterministic resolution order.</summary>
        public static List<CashFlowRule> Sort(IEnumerable<CashFlowRule> rules)
        {
            // A null sequence gives an empty list. Null entries are removed before sorting, so
            // Compare's null handling applies only to direct callers.
            var list = (rules ?? Enumerable.Empty<CashFlowRule>()).Where(r => r != null).ToList();
            list.Sort(Compare);
            return list;
        }

        public static int Compare(CashFlowRule a, CashFlowRule b)
        {
            // Nulls sort after every non-null rule.
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            var byPriority = a.Priority.CompareTo(b.Priority);
            if (byPriority != 0) return byPriority;

            // The arguments are swapped (b first) so a higher weight sorts earlier. For example,
            // at equal Priority, a rule with a document type and direction (4+1=5) comes before
            // one with a head type and module (2+1=3).
            var byScope = ScopeWeight(b).CompareTo(ScopeWeight(a));
            if (byScope != 0) return byScope;

            var byMatch = MatchWeight(b).CompareTo(MatchWeight(a));
            if (byMatch != 0) return byMatch;

            var byLength = PatternLength(b).CompareTo(PatternLength(a));
            if (byLength != 0) return byLength;

            // The final key is RuleID ascending, so the older or lower-numbered rule wins a full
            // tie.
            return a.RuleID.CompareTo(b.RuleID);
        }

        /// <summary>Higher = more constrained screen (document type weighs most).</summary>
        public static int ScopeWeight(CashFlowRule rule)
        {
            if (rule == null) return 0;
            // The weight ranges from 0 to 8. A document type alone (4) ties with head type, module
            // and a non-Any direction together (2+1+1=4).
            var weight = 0;
            if (!string.IsNullOrWhiteSpace(rule.SourceDocType)) weight += 4;
            if (rule.RegHeadType.HasValue) weight += 2;
            if (!string.IsNullOrWhiteSpace(rule.SourceModule)) weight += 1;
            if (rule.Direction != CashFlowEntryDirection.Any) weight += 1;
            return weight;
        }

        public static int MatchWeight(CashFlowRule rule)
        {
            if (rule == null) return 0;
            // ExactCode outranks Prefix. Every other mode, including NameContains, weighs 0.
            switch (rule.MatchMode)
            {
                case CashFlowMatchMode.ExactCode:
                    return 2;
                case CashFlowMatchMode.Prefix:
                    return 1;
                default:
                    return 0;
            }
        }

        public static int PatternLength(CashFlowRule rule)
        {
            if (rule == null) return 0;
            // NameContains rules are measured on the name pattern and all other modes on the
            // account code, after trimming. A null pattern measures 0.
            var text = rule.MatchMode == CashFlowMatchMode.NameContains
                ? rule.AccountNamePattern
                : rule.AccountCode;
            return (text ?? string.Empty).Trim().Length;
        }

        /// <summary>Scope cells for the rule grid.</summary>
        public static string DescribeScope(CashFlowRule rule)
        {
            if (rule == null) return string.Empty;

            var parts = new List<string>();
            // Direction In is labelled as debit and Out as credit. Any adds no part.
            if (rule.Direction == CashFlowEntryDirection.In)
                parts.Add(ClsMessages.cfcScopeDirDebit);
            else if (rule.Direction == CashFlowEntryDirection.Out)
                parts.Add(ClsMessages.cfcScopeDirCredit);

            if (!string.IsNullOrWhiteSpace(rule.SourceModule))
                parts.Add(ClsMessages.cfcScopeModulePrefix + ModuleName(rule.SourceModule));

            if (!string.IsNullOrWhiteSpace(rule.SourceDocType))
                parts.Add(ClsMessages.cfcScopeDocPrefix + DocTypeName(rule.SourceDocType));

            if (rule.RegHeadType.HasValue)
                parts.Add(ClsMessages.cfcScopeType + ReportFormatHelper.GetRegHeadTypeName(rule.RegHeadType.Value, null));

            // A rule with no scope filters at all is shown with the global scope text.
            return parts.Count > 0 ? string.Join(ClsMessages.cfcScopeSep, parts) : ClsMessages.cfcScopeGlobal;
        }

        public static string ModuleName(string sourceModule)
        {
            // Trimmed before matching. A blank module gives an empty string, while an unrecognized
            // one gives the unknown-module text rather than the raw value.
            switch ((sourceModule ?? string.Empty).Trim())
            {
                case MaliyaModuleNames.Journals: return ClsMessages.cfcModJournals;
                case MaliyaModuleNames.Gyod: return ClsMessages.cfcModInvoices;
                case MaliyaModuleNames.Advances: return ClsMessages.cfcModAdvances;
                case MaliyaModuleNames.AdvancesMoves: return ClsMessages.cfcModMoves;
                case "": return string.Empty;
                default: return ClsMessages.cfcModUnknown;
            }
        }

        public static string DocTypeName(string sourceDocType)
        {
            // Same pattern as ModuleName: a blank doc type gives an empty string, and an
            // unrecognized one gives the unknown-document text.
            switch ((sourceDocType ?? string.Empty).Trim())
            {
                case MaliyaSourceDocTypes.ReceiptVoucher: return ClsMessages.cfcDocCashReceipt;
                case MaliyaSourceDocTypes.PaymentVoucher: return ClsMessages.cfcDocCashPayment;
                case MaliyaSourceDocTypes.JournalVoucher: return ClsMessages.cfcDocJournal;
                case MaliyaSourceDocTypes.ExpenseInvoice: return ClsMessages.cfcDocExpenses;
                case MaliyaSourceDocTypes.ComplexInvoice: return ClsMessages.cfcDocComplexInvoice;
                case MaliyaSourceDocTypes.AccountsPayableSettlement: return ClsMessages.cfcDocSupplierSettle;
                case MaliyaSourceDocTypes.AdvanceLiquidation: return ClsMessages.cfcDocLiquidation;
                case MaliyaSourceDocTypes.AdvanceClosing: return ClsMessages.cfcDocClosing;
                case MaliyaSourceDocTypes.FinanceCharge: return ClsMessages.cfcDocFinanceCharge;
                case MaliyaSourceDocTypes.AdvanceRelease: return ClsMessages.cfcDocAdvanceRelease;
                case MaliyaSourceDocTypes.AdvanceOpening: return ClsMessages.cfcDocOpening;
                case MaliyaSourceDocTypes.AdvanceAdjustment: return ClsMessages.cfcDocAdjustment;
                case "": return string.Empty;
                default: return ClsMessages.cfcDocUnknown;
            }
        }

        public static readonly string[] PolicyLines =
        {
            ClsMessages.cfcPolicy1,
            ClsMessages.cfcPolicy2,
            ClsMessages.cfcPolicy3,
            ClsMessages.cfcPolicy4,
            ClsMessages.cfcPolicy5,
        };

        public static string PolicyText
        {
            // Rebuilt from PolicyLines on every read, with one line per entry separated by
            // Environment.NewLine.
            get { return string.Join(Environment.NewLine, PolicyLines); }
        }
    }
}
