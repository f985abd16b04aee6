/*
 * Holds the data for an installment plan: an interest profile with its rate, fixed-amount and
 * bracket settings, one schedule line per installment with its amounts and status, and a plan
 * header that owns those lines. The header derives its totals and counts from Lines on every read,
 * so they are never stored. A null Lines list gives zero for each of them, and status comparisons
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.Models
{
    /// <summary>
    /// ملف تعريف/بروفايل حساب الفايدة.
    /// </summary>
    public sealed class InstallmentInterestProfile
    {
        // Mode and bracket-rule codes named by InvoiceInstallmentService; their stored text was not shipped.
        public const string MODE_NONE = "MODE_NONE";
        public const string MODE_PERCENT = "MODE_PERCENT";
        public const string MODE_FIXED = "MODE_FIXED";
        public const string MODE_BRACKET = "MODE_BRACKET";
        public const string RULE_PRORATA = "RULE_PRORATA";

        public int ProfileID;
        public string ProfileName = string.Empty;
        /// <summary>
        /// A new profile starts in the geometric interest mode from InstallmentPlanConstants rather
        /// than in any of the MODE_ codes above.
        /// </summary>
        public string Mode = InstallmentPlanConstants.InterestModeGeometric;
        public string BracketRule = InstallmentPlanConstants.InterestBracketRuleRoundUp;
        public string BaseScope = InstallmentPlanConstants.InterestBaseOutstanding;
        public decimal RatePercent;
        public decimal FixedAmountBC;
        public decimal BracketSizeBC;
        public decimal BracketFeeBC;
        public bool IsActive = true;
        public bool IsDefault;
        public string Notes = string.Empty;
    }

    /// <summary>
    /// سطر واحد في جدول أقساط مقترح.
    /// </summary>
    public sealed class InstallmentDraftLine
    {
        // Status codes named by InvoiceInstallmentService; paid is the plan constant, the others were not shipped.
        public const string STATUS_PAID = InstallmentPlanConstants.InstStatusPaid;
        public const string STATUS_PARTIAL = "STATUS_PARTIAL";
        public const string STATUS_PARTIAL_OVERDUE = "STATUS_PARTIAL_OVERDUE";
        public const string STATUS_OVERDUE = "STATUS_OVERDUE";
        public const string STATUS_DUE = "STATUS_DUE";
        public const string STATUS_NOT_DUE = "STATUS_NOT_DUE";

        public int SeqNo;
        public DateTime DueDate;
        public decimal AmountBC;
        public decimal PaidBC;
        /// <summary>
        /// This is stored, not derived from AmountBC minus PaidBC. TotalRemainingBC sums this field
        /// as written, so it can differ from the amount minus what was paid.
        /// </summary>
        public decimal RemainingBC;
        public int OverdueDays;
        /// <summary>
        /// A new line starts with the unpaid status constant.
        /// </summary>
        public string InstallmentStatus = InstallmentPlanConstants.InstStatusUnpaid;
    }

    /// <summary>
    /// رأس مخطط أقساط مقترح.
    /// </summary>
    public sealed class InstallmentPlanDraft
    {
        public int MonthsCount;
        public DateTime FirstDueDate;
        public decimal DownPaymentBC;
        public int InterestProfileID;
        public string InterestModeSnapshot = InstallmentPlanConstants.InterestModeGeometric;
        public decimal InterestBaseBC;
        public decimal InterestAmountBC;
        public decimal RoundingStepBC;
        public bool InterestOverridden;
        public int InterestOverriddenBy;
        public decimal TotalPaidOnPlanBC;
        public string Notes = string.Empty;
        public List<InstallmentDraftLine> Lines = new List<InstallmentDraftLine>();

        /// <summary>
        /// This sum is computed again on each read. For example, lines of 100, 100 and 50 give 250.
        /// </summary>
        public decimal TotalScheduledBC =>
            Lines != null ? Lines.Sum(f => f.AmountBC) : 0m;

        public decimal TotalPaidBC =>
            Lines != null ? Lines.Sum(f => f.PaidBC) : 0m;

        public decimal TotalRemainingBC =>
            Lines != null ? Lines.Sum(f => f.RemainingBC) : 0m;

        /// <summary>
        /// PaidCount and RemainingCount use the same case-insensitive paid test, so together they
        /// always equal Lines.Count. A line with a null status counts as remaining.
        /// </summary>
        public int PaidCount =>
            Lines != null ? Lines.Count(f => string.Equals(f.InstallmentStatus, InstallmentPlanConstants.InstStatusPaid, StringComparison.OrdinalIgnoreCase)) : 0;

        /// <summary>
        /// Overdue is matched by prefix, so every status that begins with the overdue prefix is
        /// counted. A null status is read as empty before the test.
        /// </summary>
        public int OverdueCount =>
            Lines != null ? Lines.Count(f => (f.InstallmentStatus ?? string.Empty)
                .StartsWith(InstallmentPlanConstants.InstStatusOverduePrefix, StringComparison.OrdinalIgnoreCase)) : 0;

        public int RemainingCount =>
            Lines != null ? Lines.Count(f => !string.Equals(f.InstallmentStatus, InstallmentPlanConstants.InstStatusPaid, StringComparison.OrdinalIgnoreCase)) : 0;
    }
}
