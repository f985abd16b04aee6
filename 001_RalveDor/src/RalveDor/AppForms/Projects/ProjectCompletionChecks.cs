using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// One line of the completion readiness checklist.
    /// </summary>
    public sealed class ProjectCompletionCheck
    {
        /// <summary>True when the condition is met.</summary>
        public bool Passed { get; set; }

        /// <summary>
        /// True (the default) when a failure stops completion; false for
        /// advisory checks, which only warn.
        /// </summary>
        public bool Blocking
        {
            // The default is true, so a check that never sets it stops completion when it fails.
            get;
            set;
        } = true;

        public string Code { get; set; }
        public string Title { get; set; }

        /// <summary>Plain sentence: the figures and what was found.</summary>
        public string Detail { get; set; }

        /// <summary>What to do. Empty when Passed.</summary>
        public string SuggestedAction { get; set; }

        /// <summary>
        /// Optional: a hook key the form can act on so a failed check carries
        /// its own resolution.
        /// </summary>
        public string ActionHook { get; set; }
        /// <summary>
        /// The glyph is a check mark when the check passed, a cross for a blocking failure, and a
        /// warning sign for an advisory failure.
        /// </summary>
        public string Glyph { get { return Passed ? "\u2714" : (Blocking ? "\u2718" : "\u26a0"); } }
        /// <summary>
        /// This is false when the check passed, even if SuggestedAction has text.
        /// </summary>
        public bool HasAction { get { return !Passed && !string.IsNullOrWhiteSpace(SuggestedAction); } }
    }

    /// <summary>The full checklist for one project.</summary>
    public sealed class ProjectCompletionChecks
    {
        public List<ProjectCompletionCheck> Items { get; } = new List<ProjectCompletionCheck>();

        public int CenterId { get; set; }
        public string CenterName { get; set; }
        public ProjectLedgerFigures Figures { get; set; }
        public ProjectProfileService.ProjectProfileData Profile { get; set; }

        /// <summary>The project is already completed.</summary>
        public bool AlreadyCompleted { get; set; }

        /// <summary>The project_status_log entry that already completed it, when there is one.</summary>
        public ProjectStatusLogEntry CompletionEntry { get; set; }

        /// <summary>True when none of the failed checks is blocking.</summary>
        public bool CanProceed { get { return Items.All(i => i.Passed || !i.Blocking); } }

        /// <summary>
        /// Advisory failures are not counted. An empty Items gives 0, and CanProceed is then true.
        /// </summary>
        public int BlockingFailures { get { return Items.Count(i => !i.Passed && i.Blocking); } }

        /// <summary>First failed blocking check's detail, or null when there is none.</summary>
        public string FirstBlockReason
        {
            get
            {
                // This takes the first failure in list order, so the order of Items decides which
                // reason is shown.
                ProjectCompletionCheck first = Items.FirstOrDefault(i => !i.Passed && i.Blocking);
                return first != null ? first.Detail : null;
            }
        }
    }

    /// <summary>
    /// One line of a completion entry, as shown on the review grid and the printed sheet.
    /// </summary>
    public sealed class ProjectCompletionLine
    {
        public int AccountID { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Note { get; set; }

        public string EntryName { get; set; }

        /// <summary>
        /// A zero amount shows blank, so each line displays only its debit or only its credit side.
        /// </summary>
        public string DebitText { get { return Convert.ToDecimal(this.Debit, NumberFormatInfo.InvariantInfo) == 0m ? string.Empty : MelroliaFormats.FormatMoney(Debit); } }
        public string CreditText { get { return Convert.ToDecimal(this.Credit, NumberFormatInfo.InvariantInfo) == 0m ? string.Empty : MelroliaFormats.FormatMoney(Credit); } }
    }

    /// <summary>
    /// The final contract certificate: gross amount, retention, advance recovery
    /// and the net due from the customer, with its lines.
    /// </summary>
    public sealed class ProjectFinalCertificatePlan
    {
        /// <summary>Gross certificate amount.</summary>
        public decimal Gross { get; set; }

        /// <summary>The contract's retention percentage, for the review screen.</summary>
        public decimal RetentionPercent { get; set; }

        public decimal Retention { get; set; }
        public decimal AdvanceRecovery { get; set; }
        public decimal NetCustomer { get; set; }
        public string Summary { get; set; }
        public List<ProjectCompletionLine> Lines { get; } = new List<ProjectCompletionLine>();
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>
    /// Everything the review screen shows and can veto before a project is completed.
    /// </summary>
    public sealed class ProjectCompletionPreview
    {
        public List<string> PlainItems { get; } = new List<string>();
        public int CenterId { get; set; }
        public string CenterCode { get; set; }
        public string CenterName { get; set; }
        public DateTime AsOf { get; set; }

        public decimal FinalContractValue { get; set; }

        /// <summary>Booked contract revenue before this entry.</summary>
        public decimal RevenueBefore { get; set; }

        /// <summary>
        /// True-up delta of the contract revenue. Positive → uplift; negative → reversal.
        /// </summary>
        public decimal RevenueDelta { get; set; }

        public decimal CostIncurred { get; set; }

        public decimal FinalProfit
        {
            // Example: a value of 1,000,000 and a cost of 850,000 give a profit of 150,000.
            get { return FinalContractValue - CostIncurred; }
        }

        public decimal MarginPercent
        {
            get
            {
                // A zero contract value gives 0 instead of dividing by zero. Example: 150,000 /
                // 1,000,000 × 100 = 15.00. Rounding goes to two places away from zero, so 12.345
                // becomes 12.35.
                return FinalContractValue == 0m
                    ? 0m
                    : System.Math.Round((FinalProfit / FinalContractValue) * 100m, 2,
                        MidpointRounding.AwayFromZero);
            }
        }

        internal decimal EngineLossDelta { get; set; }

        internal decimal EngineCostTransfer { get; set; }

        public decimal WipTransfer { get; set; }
        public decimal LossProvisionRelease { get; set; }
        public decimal AssetNetting { get; set; }
        public decimal MaintenancePercent { get; set; }
        public decimal MaintenanceProvision { get; set; }
        public decimal PercentBefore { get; set; }

        public string RevenueMethod { get; set; }

        /// <summary>The final contract certificate, or null when there is none.</summary>
        public ProjectFinalCertificatePlan FinalCertificate { get; set; }

        /// <summary>True only when there is a genuine, non-trivial remaining certificate.</summary>
        public bool HasFinalCertificate
        {
            // A Gross below 0.0005, including any negative Gross, counts as no certificate. For
            // example, 0.0004 gives false.
            get { return FinalCertificate != null && FinalCertificate.Gross >= 0.0005m; }
        }
        public decimal ProjectedCustomerBalance { get; set; }
        public decimal ProjectedRetentionBalance { get; set; }
        public bool CanCloseAfterCompletion { get; set; }
        public string CloseDisabledReason { get; set; }

        /// <summary>The certificate lines, kept separate so the print can show where they came from.</summary>
        public List<ProjectCompletionLine> CertificateLines
        {
            get
            {
                // With no certificate this returns a fresh empty list, so adding to it does not
                // change the preview.
                return FinalCertificate != null
                    ? FinalCertificate.Lines
                    : new List<ProjectCompletionLine>();
            }
        }
        /// <summary>All lines: the certificate first, then the revenue entry, then the settlement.</summary>
        public IEnumerable<ProjectCompletionLine> AllLines
        {
            get
            {
                // Lines come out in this order: certificate, then revenue entry, then settlement.
                return CertificateLines.Concat(RevenueEntryLines).Concat(SettlementLines);
            }
        }
        /// <summary>True when the revenue half had anything to do.</summary>
        public bool HasRevenueEntry { get { return RevenueEntryLines.Count > 0; } }

        /// <summary>True when the settlement half had anything to do.</summary>
        public bool HasSettlementEntry { get { return SettlementLines.Count > 0; } }
        /// <summary>
        /// HasRevenueEntry and HasSettlementEntry are true only while these lists hold at least one
        /// line.
        /// </summary>
        public List<ProjectCompletionLine> RevenueEntryLines { get; } = new List<ProjectCompletionLine>();
        public List<ProjectCompletionLine> SettlementLines { get; } = new List<ProjectCompletionLine>();
        public List<string> Warnings { get; } = new List<string>();
        public string Explanation { get; set; }
        public bool CanPost { get; set; }
        public string BlockReason { get; set; }
        public ProjectCompletionChecks Checks { get; set; }
    }

    /// <summary>What a completion run produced, for the confirmation message.</summary>
    public sealed class ProjectCompletionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int LogID { get; set; }
        public int RevenueRegHeadID { get; set; }
        public string RevenueRegHeadCode { get; set; }
        public int SettlementRegHeadID { get; set; }
        public string SettlementRegHeadCode { get; set; }

        public string FinalBillingRegHeadCode { get; set; }
        public int FinalBillingRegHeadID { get; set; }

        /// <summary>True when the contractual close also ran.</summary>
        public bool Closed { get; set; }
        public List<string> ReversalCodes { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
    }
}
