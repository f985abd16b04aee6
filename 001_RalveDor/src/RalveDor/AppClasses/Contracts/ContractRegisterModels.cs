using System;
using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// One row of the Contracts master grid.
    /// </summary>
    public sealed class ContractRegisterRow
    {
        public int ContractID { get; set; }
        public string ContractNo { get; set; }
        public string DraftCode { get; set; }
        public string DisplayNo { get; set; }
        public string Title { get; set; }
        public ContractDirection Direction { get; set; }
        public string ActivityCode { get; set; }
        public ContractRecognitionMode RecognitionMode { get; set; }
        public ContractPricingMode PricingMode { get; set; }
        public int PartyAccountID { get; set; }
        public string PartyName { get; set; }
        /// <summary>Null while the contract has no center.</summary>
        public int? CenterID { get; set; }
        public string ProjectCode { get; set; }
        public string ProjectName { get; set; }
        public int CurrencyID { get; set; }
        public string CurrencyCode { get; set; }
        public decimal ExchangeRate { get; set; }
        public DateTime ContractDate { get; set; }
        public DateTime? SignedDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? HandoverDate { get; set; }
        public DateTime? FinalAcceptanceDate { get; set; }
        public decimal OriginalValue { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal CurrentValueBC { get; set; }
        public decimal BilledToDate { get; set; }
        public decimal AdvanceBilled { get; set; }
        public decimal RemainingToBill { get; set; }
        public int OpenMilestones { get; set; }
        public int? WarrantyMonths { get; set; }
        public DateTime? WarrantyStart { get; set; }
        public DateTime? WarrantyEnd { get; set; }
        public decimal? PenaltyPerDay { get; set; }
        public decimal? PenaltyCapPercent { get; set; }
        public ContractStatus Status { get; set; }
        public string StatusName { get; set; }
        public bool IsExecutionContract { get; set; }
        public string DerivedState { get; set; }
        public int DaysOverdue { get; set; }
        public decimal PenaltyAccrued { get; set; }

        public bool IsEnded { get; set; }

        /// <summary>Arabic label for <see cref="DerivedState"/>. Read-only; never stored.</summary>
        public string DerivedStateName => ContractDerivedStates.ToArabic(DerivedState);

        /// <summary>Arabic label for <see cref="ActivityCode"/>. Read-only; never stored.</summary>
        public string ActivityName => ContractActivityCodes.ToArabic(ActivityCode);
    }

    /// <summary>
    /// All-optional filter for the contract register. A null field means "no constraint".
    /// </summary>
    public sealed class ContractRegisterFilter
    {
        /// <summary>Status values to include — empty = all.</summary>
        public List<ContractStatus> Statuses { get; } = new List<ContractStatus>();

        /// <summary>A specific derived state; null = no filter.</summary>
        public string DerivedState { get; set; }

        /// <summary>
        /// This filter and IncludeCancelled are plain flags, so unlike the nullable filters they
        /// always carry a value.
        /// </summary>
        public bool EndedOnly { get; set; }

        public ContractDirection? Direction { get; set; }
        public string ActivityCode { get; set; }
        public int? PartyAccountID { get; set; }
        public int? CenterID { get; set; }
        public int? CurrencyID { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string SearchText { get; set; }
        public bool IncludeCancelled { get; set; }
    }

    /// <summary>
    /// The register's KPI strip.
    /// </summary>
    public sealed class ContractRegisterStats
    {
        public int ActiveCount { get; set; }
        public decimal ActiveValueBC { get; set; }
        public decimal BilledToDate { get; set; }
        public decimal Backlog { get; set; }
        public decimal PenaltyAccrued { get; set; }
        public int EndedCount { get; set; }
        public int TotalCount { get; set; }
        /// <summary>Row count per derived-state code.</summary>
        public Dictionary<string, int> CountByDerivedState { get; }
            = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>
    /// One row of the contract billing queue — a milestone together with its owning contract's
    /// identity columns.
    /// </summary>
    public sealed class ContractBillingQueueItem
    {
        // ---- owning contract ----
        public int MilestoneID { get; set; }
        /// <summary>
        /// MilestoneID above is the milestone's own id; the columns from here down to ExchangeRate
        /// belong to the owning contract.
        /// </summary>
        public int ContractID { get; set; }
        public string ContractDisplayNo { get; set; }
        public string ContractTitle { get; set; }
        public ContractDirection Direction { get; set; }
        public int PartyAccountID { get; set; }
        /// <summary>Null while its contract has no center.</summary>
        public int? CenterID { get; set; }
        public int CurrencyID { get; set; }
        /// <summary>The contract's own exchange rate.</summary>
        public decimal ExchangeRate { get; set; }

        // ---- the milestone row itself ----
        public int SeqNo { get; set; }
        public string Title { get; set; }
        public ContractMilestoneStatus Status { get; set; }
        public bool IsAdvance { get; set; }
        public decimal Amount { get; set; }
        public decimal CarriedIn { get; set; }
        public decimal AmountToBill { get; set; }
        public DateTime? PlannedDate { get; set; }
        public DateTime? AchievedDate { get; set; }
        public string BillingDescription { get; set; }
    }

    /// <summary>
    /// A project's current contract binding, as much as the single-project card needs.
    /// </summary>
    public sealed class ProjectContractInfo
    {
        public int CenterID { get; set; }
        public int ContractID { get; set; }
        public string DisplayNo { get; set; }
        public string Title { get; set; }
        public ContractStatus Status { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal CurrentValueBC { get; set; }
        public int CurrencyID { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int PartyAccountID { get; set; }

        /// <summary>The contract button's caption.</summary>
        public string Caption => Localization2.UiStrings.Ewf() + (DisplayNo ?? string.Empty) + Localization2.UiStrings.Er() + ContractDisplay.StatusName(Status) + Localization2.UiStrings.EU();
    }

    /// <summary>
    /// The result of a milestone schedule revision, so the screen can refresh its milestone grid
    /// without a second query.
    /// </summary>
    public sealed class ContractScheduleRevision
    {
        /// <summary>The contract's value after this revision.</summary>
        public decimal ValueAfter { get; set; }
        public decimal TotalBilledBefore { get; set; }
        public decimal TotalBilledAfter { get; set; }
        public decimal RemainingToBill { get; set; }
        /// <summary>
        /// These lists are getter-only and start empty; whoever produces the revision fills them.
        /// </summary>
        public List<ContractMilestone> NewRows { get; } = new List<ContractMilestone>();
        public List<int> SupersededMilestoneIds { get; } = new List<int>();
        /// <summary>Human-readable notes.</summary>
        public List<string> Warnings { get; } = new List<string>();
    }
}
