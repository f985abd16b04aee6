/*
 * Plain result types: AutoBindResult holds a count and a list of MissingRuleBindInfo entries, each
 * with a rule key, name, suggested code and reason. The list starts empty, so callers can add to
 * it without a null check.
 */
using System.Collections.Generic;

namespace RalveDor.Models
{
    public sealed class MissingRuleBindInfo
    {
        public string RuleKey { get; set; }
        public string RuleName { get; set; }
        public string SuggestedCode { get; set; }
        public string Reason { get; set; }
    }

    public sealed class AutoBindResult
    {
        public int BoundCount { get; set; }
        public List<MissingRuleBindInfo> NotFound { get; set; } = new List<MissingRuleBindInfo>();
    }
}
