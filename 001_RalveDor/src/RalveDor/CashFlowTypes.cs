namespace RalveDor
{
    /// <summary>
    /// Cash direction of a journal line or rule (CashFlowClassifierService, CashFlowRulesWpfSurface). Stored as an
    /// integer; Any/Unspecified/Both are the "no direction" value, Debit is an inflow and Credit an outflow.
    /// </summary>
    public enum CashFlowEntryDirection
    {
        Any = 0,
        Unspecified = 0,
        Both = 0,
        In = 1,
        Debit = 1,
        Out = 2,
        Credit = 2
    }

    /// <summary>How a line is treated in the cash-flow statement (FrmCashFlowReview, CashFlowRuleEngine); values as the rules screen lists them.</summary>
    public enum CashFlowTreatment
    {
        Include = 0,
        Unclassified = 1,
        NonCash = 2,
        Exclude = 3
    }

    /// <summary>How a cash-flow rule matches an account (CashFlowRuleEngine): 1 code prefix, 2 exact code, 3 name contains.</summary>
    public enum CashFlowMatchMode
    {
        Prefix = 1,
        ExactCode = 2,
        NameContains = 3
    }

    /// <summary>Kind of a cash-flow bucket (CashFlowBucketInfo).</summary>
    public enum CashFlowBucketKind
    {
        Flow,
        Special,
        StatementRole
    }

    /// <summary>Findings of the cash-flow setup check (CashFlowCheckReport).</summary>
    public enum CashFlowCheckKind
    {
        CashAccountWithoutRule,
        CashRoleByNameIgnored,
        IncludeRuleWithoutSection,
        PostedLinesUnclassified,
        PostingRoleAccountMissing,
        PostingRoleMainAccount,
        PostingRoleTypeMismatch,
        PostingRoleWithoutAccount,
        RuleAccountMissing,
        RuleBucketUnknown
    }

    public enum CashFlowCheckSeverity
    {
        Warning,
        Blocking
    }

    public enum CashFlowCheckTarget
    {
        CashFlowRules,
        PostingRules
    }

    /// <summary>Whether unclassified lines stop a save (Enforce) or are only collected (Collect).</summary>
    public enum CashFlowGateMode
    {
        Enforce,
        Collect
    }

    /// <summary>A cash line no rule classifies (CashFlowClassifierService, CashFlowGateMessage).</summary>
    public sealed class CashFlowUnclassifiedLine
    {
        public int RegID { get; set; }
        public int RegHeadID { get; set; }
        public int AccountID { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public decimal Amount { get; set; }
        public CashFlowEntryDirection Direction { get; set; }
        public string ReasonCode { get; set; }
        public string ReasonText { get; set; }
        public string SuggestedBucket { get; set; }
        public string SuggestedBucketName { get; set; }
        public int SuggestedSection { get; set; }
        public string AccountDisplay => AccountCode + " " + AccountName;
        public string DirectionText => Direction.ToString();
    }
}
