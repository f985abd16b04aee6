/*
 * Maps a stored AutoRuleCode to display text in four tiers: manual overrides, fallbacks,
 * unclassified reasons, and explicit rules shown by name. RuleText picks the tier: a prefix test
 * decides manual or fallback, then an exact lookup in the matching table gives the wording. Every
 * lookup trims the code, treats null as empty and ignores case. Codes that match a prefix but not
 * a table entry get generic manual or fallback text instead of failing.
 */
using System;
using System.Collections.Generic;

namespace RalveDor
{
    /// <summary>
    /// Turns the codes in <c>acc_CashFlowEntries.AutoRuleCode</c> into reader-facing text for the CFC report.
    /// One place for the mapping — the grid and the details pane look the text up here rather than
    /// keeping private copies that drift apart.
    /// </summary>
    public static class CashFlowRuleDisplay
    {
        /// <summary>Manual override codes written when an accountant picks a section by hand.</summary>
        private static readonly Dictionary<String, String> ManualKinds =
            new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase)
            {
                { CashFlowAutoCodes.ManualCode,        ClsMessages.cfcMan  },
                { CashFlowAutoCodes.ManualRuleCode,    ClsMessages.cfcMan + ClsMessages.pndrmRul   },
                { CashFlowAutoCodes.InlineCode,        ClsMessages.cfcMan + ClsMessages.inlineTx   },
                { "MANUAL_CLASSIFY",                   ClsMessages.cfcMan + ClsMessages.cfcMcls    },
                { CashFlowAutoCodes.ManualRuleCodeV1,  ClsMessages.cfcMan + ClsMessages.pndrmRul   },
                { CashFlowAutoCodes.InlineCodeV1,      ClsMessages.cfcMan + ClsMessages.inlineTx   },
            };

        /// <summary>Fallback codes applied when no configured rule matched a single document.</summary>
        private static readonly Dictionary<String, String> Fallbacks =
            new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase)
            {
                { CashFlowAutoCodes.NetFallbackCode,             ClsMessages.cfcNetFallback },
                { CashFlowAutoCodes.DefaultFallbackCode,         ClsMessages.cfcDefFallback },
                { CashFlowAutoCodes.BucketFallbackCode,          ClsMessages.cfcBucketFallback   + ClsMessages.fullStop },
                { CashFlowAutoCodes.ReclassFallbackCode,         ClsMessages.cfcReclassFallback  + ClsMessages.fullStop },
                { CashFlowAutoCodes.PolicyOpenCode,              ClsMessages.cfcPolicyOpen  + ClsMessages.dot },
                { CashFlowAutoCodes.PolicyPaidCode,              ClsMessages.cfcPolicyPaid  + ClsMessages.dot },
                { CashFlowAutoCodes.InternalTransferCode,        ClsMessages.cfcIntTransfer + ClsMessages.dot },
                { CashFlowAutoCodes.InternalTransferPairedCode,  ClsMessages.cfcIntPaired + ClsMessages.dot },
                { CashFlowAutoCodes.InternalTransferUnpairedCode,ClsMessages.cfcIntUnpaired + ClsMessages.dot },
                { CashFlowAutoCodes.DocumentDirectionCode,       ClsMessages.cfcDocDirection + ClsMessages.dot },
                { CashFlowAutoCodes.MixedDirectionNetCode,       ClsMessages.cfcMixedDir + ClsMessages.dot },
                { CashFlowAutoCodes.FxRevaluationCode,           ClsMessages.cfcFxFallback + ClsMessages.fullStop },
                { CashFlowAutoCodes.OneSidedReconciliationCode,  ClsMessages.cfcExactRecon + ClsMessages.dot },
                { CashFlowAutoCodes.CashOnlyHeadCode,            ClsMessages.cfcCashOnlyHead + ClsMessages.dot },
                { CashFlowAutoCodes.BalancedMixedCode,           ClsMessages.cfcBalancedMixed + ClsMessages.dot },
                { CashFlowAutoCodes.NonCashAdjustmentCode,       ClsMessages.cfcNonCashAdj + ClsMessages.dot },
                { CashFlowAutoCodes.ExcludedCode,                ClsMessages.cfcExcluded + ClsMessages.dot },
            };

        /// <summary>Reason codes recorded on unclassified detail lines.</summary>
        private static readonly Dictionary<String, String> Reasons =
            new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase)
            {
                { CashFlowAutoCodes.ReasonMissingBucket, ClsMessages.cfcNoMapping + ClsMessages.fullStop },
                { CashFlowAutoCodes.ReasonNoRule,       ClsMessages.cfcNoRule + ClsMessages.fullStop },
                { CashFlowAutoCodes.ReasonOneSided,     ClsMessages.cfcUnderClass + ClsMessages.fullStop },
                { CashFlowAutoCodes.ReasonBalancedMixed, ClsMessages.cfcInvNoSplit + ClsMessages.fullStop },
            };

        /// <summary>
        /// Prefix test only: any code starting with the manual prefix counts as manual, even one
        /// missing from ManualKinds. Null is treated as an empty string.
        /// </summary>
        public static Boolean IsManual(String autoRuleCode)
        {
            return (autoRuleCode ?? String.Empty).Trim()
                .StartsWith(CashFlowAutoCodes.ManualPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same prefix test against the fallback prefix. RuleText calls it only after IsManual has
        /// returned false.
        /// </summary>
        public static Boolean IsFallback(String autoRuleCode)
        {
            return (autoRuleCode ?? String.Empty).Trim()
                .StartsWith(CashFlowAutoCodes.FallbackPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Exact exception code (GEN-MANUAL-01/06, GEN-INLINE-01/06, MANUAL_CLASSIFY…).</summary>
        public static String ManualKindText(String autoRuleCode)
        {
            String text;
            // Exact match after trimming. A code that passed IsManual but is not in the table gets
            // the generic manual text.
            return ManualKinds.TryGetValue((autoRuleCode ?? String.Empty).Trim(), out text)
                ? text
                : ClsMessages.cfcManFallback;
        }

        public static String FallbackText(String autoRuleCode)
        {
            String text;
            // Exact match after trimming. An unlisted code with the fallback prefix gets the
            // generic fallback text.
            return Fallbacks.TryGetValue((autoRuleCode ?? String.Empty).Trim(), out text)
                ? text
                : ClsMessages.cfcFallbackFallback;
        }

        /// <summary>A reason to show instead of the rule, or null when the rule should be shown.</summary>
        public static String ReasonText(String autoRuleCode)
        {
            String text;
            // Returns null, not an empty string, so RuleText can tell "not a reason code" apart
            // from a match.
            return Reasons.TryGetValue((autoRuleCode ?? String.Empty).Trim(), out text) ? text : null;
        }

        /// <summary>The grid's Rule column.</summary>
        public static String RuleText(String autoRuleCode, String ruleName)
        {
            var code = (autoRuleCode ?? String.Empty).Trim();
            // An empty or blank code gives an empty cell even when ruleName is set, so a line with
            // no recorded code never shows a rule name.
            if (code.Length == 0)
                return String.Empty;

            // The order of checks decides the result: a code with the manual prefix never reaches
            // the fallback or reason lookups, and only codes that match none of the three tiers
            // show the rule's name.
            if (IsManual(code))
                return ClsMessages.cfcManlPrefix + ManualKindText(code);

            if (IsFallback(code))
                return ClsMessages.cfcFallPrefix + FallbackText(code);

            var reason = ReasonText(code);
            if (reason != null)
                return reason;

            return RuleNameText(ruleName);
        }

        /// <summary>Arabic names are shown as-is; anything else reads as the generic reclassification text.</summary>
        public static String RuleNameText(String ruleName)
        {
            var name = (ruleName ?? String.Empty).Trim();
            // One character in the U+0600–U+06FF block is enough for the whole trimmed name to be
            // returned unchanged. A null, blank or fully non-Arabic name gives the
            // reclassification text.
            foreach (var ch in name)
            {
                if (ch >= '\u0600' && ch <= '\u06FF')
                    return name;
            }

            return ClsMessages.cfcReclass;
        }
    }
}
