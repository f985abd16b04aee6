using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor
{
    public sealed class CashFlowRule
    {
        public Int64 RuleID { get; set; }
        public String RuleCode { get; set; }
        public String RuleName { get; set; }
        public String AccountCode { get; set; }
        public String AccountNamePattern { get; set; }
        public CashFlowMatchMode MatchMode { get; set; } = CashFlowMatchMode.Prefix;
        public CashFlowEntryDirection Direction { get; set; }
        public String SourceModule { get; set; }
        public String SourceDocType { get; set; }
        public Int32? RegHeadType { get; set; }
        public CashFlowTreatment Treatment { get; set; }
        public Int32? CashFlowSection { get; set; }
        public String CashFlowBucket { get; set; }
        public Int32 Priority { get; set; } = 100;
        public Boolean IsActive { get; set; } = true;
        public String Notes { get; set; }
    }

    /// <summary>Resolved metadata for a single Register line.</summary>
    public sealed class CashFlowMetaResult
    {
        /// <summary>Resolved bucket, or null when this is a non-cash adjustment / excluded entry.</summary>
        public Int32? Section { get; set; }
        public String Bucket { get; set; }
        public Boolean IsNonCash { get; set; }
        public Boolean ExcludeFromCashFlow { get; set; }
        public String AutoRuleCode { get; set; }
        public String Notes { get; set; }
        public Boolean FromExplicitRule { get; set; }
    }

    /// <summary>Context for a single CR/DR line - used by the rule engine. <see cref="RegHeadType"/> arrives as a
    /// raw <c>int</c> from the database.</summary>
    public sealed class CashFlowLineContext
    {
        public Int32 RegID { get; set; }
        public Int32 RegHeadID { get; set; }
        /// <summary>Register head type (raw <c>int</c> from SQL); 0 = unknown.</summary>
        public Int32 RegHeadType { get; set; }
        public Int32? AccountID { get; set; }
        public String AccountCode { get; set; }
        public String AccountName { get; set; }
        public Decimal Debit { get; set; }
        public Decimal Credit { get; set; }
        public String RegNotes { get; set; }
        public String RegType { get; set; }
        public Int32 RegNo { get; set; }
        public Int32? CostCenterID { get; set; }
        public Boolean IsCash { get; set; }

        public Boolean IsDebitOnly  { get { return Debit > 0m && Credit == 0m; } }
        public Boolean IsCreditOnly { get { return Credit > 0m && Debit == 0m; } }
    }

    /// <summary>Describes the document that all its lines belong to.</summary>
    public sealed class CashFlowHeadContext
    {
        public Int32 RegHeadID { get; set; }
        public Int32 RegHeadType { get; set; }
        public String SourceModule { get; set; }
        public String SourceDocType { get; set; }
        public String RegHeadCode { get; set; }

        public List<CashFlowLineContext> Lines { get; set; } = new List<CashFlowLineContext>();

        public Decimal TotalCashDebit { get; set; }
        public Decimal TotalCashCredit { get; set; }
        /// <summary>Debit − Credit among cash lines on this Register head.</summary>
        public Decimal NetCash { get; set; }

        public Boolean HasCashLines { get; set; }
        public Boolean HasCashDebit { get; set; }
        public Boolean HasCashCredit { get; set; }

        /// <summary>True when ≥1 cash debit and ≥1 cash credit with equal totals (treasury transfer 110→120).</summary>
        public Boolean IsCashOnlyHead { get; set; }

        /// <summary>
        /// Head that moves cash between two cash accounts in opposite directions — keep one
        /// In/Out bridge on the cash lines; do not split by non-cash contra accounts.
        /// </summary>
        public Boolean IsInternalCashTransferOnly { get; set; }

        /// <summary>Both Debit and Credit appear on cash lines of the same head (mixed transfer).</summary>
        public Boolean HasMixedCashDirections { get; set; }

        /// <summary>Opening/paired transfer: cash lines with zero Debit or zero Credit that net to zero with mixed cash sides.</summary>
        public Boolean HasOneSidedNonCashLines { get; set; }

        public Decimal NonCashCreditTotal { get; set; }
        public Decimal NonCashDebitTotal { get; set; }

        /// <summary>Non-cash credits and debits balance each other; used when no explicit rule matched.</summary>
        public Boolean HasBalancedMixedSides { get; set; }

        public Boolean IsFxRevaluation { get; set; }

        public CashFlowEntryDirection CashDirection { get; set; }
    }
}
