/*
 * Holds one finding of the cash flow completeness check and the report that collects such
 * findings. The report counts as completed only while FailureReason is blank. Its counts and
 * headline are recomputed from Findings on every read, so callers only add to the list or set
 * FailureReason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor
{
    /// <summary>
    /// بند في تقرير فحص اكتمال قواعد قائمة التدفقات النقدية.
    /// </summary>
    public sealed class CashFlowCheckFinding
    {
        public CashFlowCheckKind Kind { get; set; }
        public CashFlowCheckSeverity Severity { get; set; }
        public CashFlowCheckTarget Target { get; set; }
        public string GroupTitle { get; set; }
        public string Detail { get; set; }
        public string FixHint { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public string RuleKey { get; set; }
        public decimal Amount { get; set; }
        public int Count { get; set; }

        public string SeverityText
        {
            // Only Blocking gets the ec() text; Warning and any other severity fall to eC().
            get { return Severity == CashFlowCheckSeverity.Blocking ? Localization2.UiStrings.ec() : Localization2.UiStrings.eC(); }
        }

        public string TargetText
        {
            // Any target other than CashFlowRules, such as PostingRules, gets the eD() text.
            get { return Target == CashFlowCheckTarget.CashFlowRules ? Localization2.UiStrings.ed() : Localization2.UiStrings.eD(); }
        }

        public string AmountText
        {
            // A zero amount shows as an empty cell, so count-only findings carry no number; any
            // other value is formatted with the pattern from ET().
            get { return Amount == 0m ? string.Empty : Amount.ToString(Localization2.UiStrings.ET()); }
        }
    }

    public sealed class CashFlowCheckReport
    {
        public List<CashFlowCheckFinding> Findings { get; private set; }

        public CashFlowCheckReport()
        {
            Findings = new List<CashFlowCheckFinding>();
        }

        /// <summary>سبب تعذّر الفحص (قاعدة غير متاحة...) — يجب إظهاره ولا يُخفيه.</summary>
        public string FailureReason { get; set; }

        public bool Completed { get { return string.IsNullOrWhiteSpace(FailureReason); } }
        public int BlockingCount { get { return Findings.Count(f => f.Severity == CashFlowCheckSeverity.Blocking); } }
        public int WarningCount { get { return Findings.Count(f => f.Severity == CashFlowCheckSeverity.Warning); } }

        public string Headline
        {
            get
            {
                // A failure wins over any findings collected before it, and an empty completed
                // report gets its own text rather than zero counts.
                if (!Completed)
                    return Localization2.UiStrings.eE() + FailureReason;
                if (Findings.Count == 0)
                    return Localization2.UiStrings.ee();
                return Localization2.UiStrings.eF() + BlockingCount + Localization2.UiStrings.ef() + WarningCount + Localization2.UiStrings.eG();
            }
        }
    }
}
