/*
 * Mutable data holders for contracts: the header, its priced lines, billing milestones, amendments
 * and versions of the contract text. The types refer to each other through integer ids such as
 * ContractID, AmendmentID and TemplateID, not object references, and they share no state. Their
 * logic is limited to derived read-only flags, shallow clones and one conversion from a milestone
 * into a ContractMilestoneSpec that keeps only its planning terms. Property initializers supply
 * defaults such as today's date, sale direction, point-in-time recognition, lump-sum pricing and
 * an exchange rate of 1, and these hold for every new instance until overwritten.
 */
using System;

namespace RalveDor.AppClasses.Contracts
{
    // ---------------------------------------------------------------- header

    public sealed class ContractHeader
    {
        /// <summary>
        /// Header of one contract. Every property is settable and nothing is validated here, so
        /// values such as ExchangeRate, OriginalValue or CurrentValue hold whatever the caller
        /// assigns.
        /// </summary>
        public int ContractID { get; set; }
        public string ContractNo { get; set; }

        public string NumberScope { get; set; }

        public int? ContractSeq { get; set; }
        public string ExternalRef { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, and DisplayNo falls back to it while
        /// ContractNo is blank.
        /// </summary>
        public string DraftCode { get; set; } = string.Empty;

        public ContractDirection Direction { get; set; } = ContractDirection.Sale;
        public string ActivityCode { get; set; } = ContractActivity.DefaultCode;

        public ContractRecognitionMode RecognitionMode { get; set; } = ContractRecognitionMode.PointInTime;
        public ContractPricingMode PricingMode { get; set; } = ContractPricingMode.LumpSum;
        public decimal? CostPlusPercent { get; set; }

        public int PartyAccountID { get; set; }
        public string PartyRepresentative { get; set; }
        public string PartyTitle { get; set; }
        public string PartyPhone { get; set; }
        public string PartyAddress { get; set; }
        public string PartyEmail { get; set; }

        public string OurRepresentative { get; set; }
        public string OurTitle { get; set; }

        public int? CenterID { get; set; }
        public int? ParentContractID { get; set; }
        public int? RenewedFromContractID { get; set; }
        public string SiteName { get; set; }
        public string SiteAddress { get; set; }
        public int? TemplateID { get; set; }

        /// <summary>
        /// DateTime.Today is read when the instance is constructed, so an object built just before
        /// midnight keeps the earlier day.
        /// </summary>
        public DateTime ContractDate { get; set; } = DateTime.Today;
        public DateTime? SignedDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? HandoverDate { get; set; }
        public DateTime? FinalAcceptanceDate { get; set; }

        public int CurrencyID { get; set; }
        public decimal ExchangeRate { get; set; } = 1m;
        public bool ValueIncludesTax { get; set; }

        public decimal OriginalValue { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal CurrentValueBC { get; set; }

        public decimal? AdvancePercent { get; set; }
        public decimal? AdvanceRecoveryPercent { get; set; }
        public decimal? RetentionPercent { get; set; }
        public ContractRetentionRelease? RetentionRelease { get; set; }
        public decimal? PenaltyPerDay { get; set; }
        public decimal? PenaltyCapPercent { get; set; }
        public int? WarrantyMonths { get; set; }
        public ContractWarrantyStartTrigger? WarrantyStartTrigger { get; set; }
        public decimal? MaintenanceProvisionPercent { get; set; }

        public string CustomFieldsJson { get; set; }

        public ContractStatus Status { get; set; }
        public int? ApprovedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public DateTime? TerminatedAt { get; set; }
        public string TerminationReason { get; set; }
        public string Notes { get; set; }

        public int? CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int RowVer { get; set; }

        /// <summary>Official number when there is one, else the draft code.</summary>
        public string DisplayNo => !string.IsNullOrWhiteSpace(ContractNo) ? ContractNo : (DraftCode ?? string.Empty);

        /// <summary>
        /// IsNumbered uses the same blank test as DisplayNo, so DisplayNo returns ContractNo
        /// exactly when IsNumbered is true. A ContractNo of only whitespace counts as unnumbered.
        /// </summary>
        public bool IsDraft => Status == ContractStatus.Draft;
        public bool IsNumbered => !string.IsNullOrWhiteSpace(ContractNo);
    }

    // ----------------------------------------------------------------- line

    public sealed class ContractLine
    {
        /// <summary>
        /// One row of a contract's priced content. LineTotal is stored, and nothing here recomputes
        /// it from Quantity and UnitPrice, so it keeps whatever was last assigned.
        /// </summary>
        public int LineID { get; set; }
        public int ContractID { get; set; }
        public int? AmendmentID { get; set; }
        public int LineNo { get; set; }

        public ContractLineChangeType? ChangeType { get; set; }

        public ContractLineKind LineKind { get; set; } = ContractLineKind.Item;

        public int? ItemUnitID { get; set; }

        public string Description { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public int? WarrantyMonths { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Only the Heading kind is a heading; every other LineKind, including the Item default,
        /// gives false.
        /// </summary>
        public bool IsHeading => LineKind == ContractLineKind.Heading;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every property here is a value type, a
        /// nullable, an enum or an immutable string, so editing the clone never changes the source
        /// line.
        /// </summary>
        public ContractLine Clone() => (ContractLine)MemberwiseClone();
    }

    // ------------------------------------------------------------ milestone

    public sealed class ContractMilestone
    {
        /// <summary>
        /// One billing step of a contract. Its status, billing ids and amounts are plain settable
        /// fields, and the flags below are computed from them on each read.
        /// </summary>
        public int MilestoneID { get; set; }
        public int ContractID { get; set; }

        public int? AmendmentID { get; set; }

        public int SeqNo { get; set; }
        public string Title { get; set; }

        public ContractMilestoneTrigger TriggerType { get; set; } = ContractMilestoneTrigger.FixedDate;
        public int? DueAfterDays { get; set; }
        public DateTime? PlannedDate { get; set; }
        public decimal? Percent { get; set; }

        public decimal Amount { get; set; }

        public bool IsAdvance { get; set; }
        public decimal CarriedIn { get; set; }
        public decimal AmountToBill { get; set; }

        public ContractMilestoneStatus Status { get; set; }
        public DateTime? AchievedDate { get; set; }

        public int? InvoiceID { get; set; }
        public int? SanadID { get; set; }
        public int? RegHeadID { get; set; }
        public decimal BilledAmount { get; set; }

        public int? SupersededByAmendmentID { get; set; }

        /// <summary>
        /// Billed and Paid milestones still count as active; only superseded and cancelled ones are
        /// excluded. IsOpen is narrower, covering just Planned or Due, so every open milestone is
        /// active but not the reverse.
        /// </summary>
        public bool IsActive => Status != ContractMilestoneStatus.SupersededByAmendment && Status != ContractMilestoneStatus.Cancelled;
        public bool IsOpen => Status == ContractMilestoneStatus.Planned || Status == ContractMilestoneStatus.Due;
        public bool IsBilledOrPaid => Status == ContractMilestoneStatus.Billed || Status == ContractMilestoneStatus.Paid;

        /// <summary>
        /// Looks at billing traces, not at Status. Any nonzero BilledAmount or any of the three
        /// document ids makes it true, so a Planned or Cancelled milestone can still report
        /// billing.
        /// </summary>
        public bool HasBilling => BilledAmount != 0 || InvoiceID.HasValue || SanadID.HasValue || RegHeadID.HasValue;

        /// <summary>
        /// Shallow copy, and independent for the same reason as ContractLine.Clone: every field is
        /// a value, a nullable, an enum or a string.
        /// </summary>
        public ContractMilestone Clone() => (ContractMilestone)MemberwiseClone();
    }

    /// <summary>
    /// Terms for defining a milestone, without ids, status or billing data. Percent and Amount are
    /// both nullable, so either one can carry the value.
    /// </summary>
    public sealed class ContractMilestoneSpec
    {
        public string Title { get; set; }
        public ContractMilestoneTrigger TriggerType { get; set; } = ContractMilestoneTrigger.FixedDate;
        public decimal? Percent { get; set; }
        public decimal? Amount { get; set; }
        public int? DueAfterDays { get; set; }
        public DateTime? PlannedDate { get; set; }
        public bool IsAdvance { get; set; }

        /// <summary>
        /// Copies the title, trigger, timing and advance flag. Percent takes the override when one
        /// is given, else the source percent. Amount is kept only when neither exists, so the spec
        /// never carries both. Example: a source with Percent null and Amount 500 and no override
        /// gives Amount 500; the same source with override 10 gives Percent 10 and Amount null. A
        /// null milestone throws ArgumentNullException.
        /// </summary>
        public static ContractMilestoneSpec FromMilestone(ContractMilestone m, decimal? percentOverride = null)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            return new ContractMilestoneSpec
            {
                Title = m.Title,
                Percent = percentOverride ?? m.Percent,
                Amount = percentOverride.HasValue || m.Percent.HasValue ? null : (decimal?)m.Amount,
                TriggerType = m.TriggerType,
                DueAfterDays = m.DueAfterDays,
                PlannedDate = m.PlannedDate,
                IsAdvance = m.IsAdvance
            };
        }
    }

    // ------------------------------------------------------------ amendment

    public sealed class ContractAmendment
    {
        /// <summary>
        /// One change record against a contract. ValueBefore, ValueChange and ValueAfter are
        /// separate stored values, and nothing here derives one from the others.
        /// </summary>
        public int AmendmentID { get; set; }
        public int ContractID { get; set; }
        public int AmendmentNo { get; set; }
        public string AmendmentCode { get; set; }
        public string ExternalRef { get; set; }
        public DateTime AmendmentDate { get; set; } = DateTime.Today;
        public DateTime? EffectiveDate { get; set; }

        /// <summary>
        /// A combination of ContractAmendmentKind bits, which ContractDisplay.KindFlagsName renders
        /// as a comma-joined label list.
        /// </summary>
        public ContractAmendmentKind KindFlags { get; set; }

        public ContractIfrsTreatment IfrsTreatment { get; set; } = ContractIfrsTreatment.CumulativeCatchUp;

        public bool PricePending { get; set; }

        public decimal ValueBefore { get; set; }
        public decimal ValueChange { get; set; }
        public decimal ValueAfter { get; set; }
        public decimal? EstimatedCostChange { get; set; }
        public DateTime? EndDateBefore { get; set; }
        public DateTime? EndDateAfter { get; set; }
        public string Reason { get; set; }

        public ContractAmendmentStatus Status { get; set; }
        public int? ApprovedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }

        public int? CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Only Approved counts; Draft and Rejected both give false.
        /// </summary>
        public bool IsApproved => Status == ContractAmendmentStatus.Approved;
    }

    // --------------------------------------------------------------- letter

    public sealed class ContractTextVersion
    {
        /// <summary>
        /// One version of a contract or amendment text. Both owner ids are nullable, and nothing
        /// here checks which one is set.
        /// </summary>
        public int TextID { get; set; }
        public int? ContractID { get; set; }
        public int? AmendmentID { get; set; }

        /// <summary>
        /// Starts at 1, and IsCurrent starts true, so a freshly built version presents itself as
        /// the first and current one until the caller changes these.
        /// </summary>
        public int VersionNo { get; set; } = 1;

        public int? TemplateID { get; set; }
        public string Body { get; set; }
        public string RenderedBody { get; set; }
        public string BodyHash { get; set; }

        public string Format { get; set; } = "Md";

        public int? CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }

        public bool IsCurrent { get; set; } = true;
        public string Note { get; set; }

        /// <summary>
        /// Needs both a non-empty BodyHash and a non-null RenderedBody. An empty RenderedBody still
        /// qualifies, while a missing or empty hash alone keeps this false.
        /// </summary>
        public bool IsFrozen => !string.IsNullOrEmpty(BodyHash) && RenderedBody != null;
    }
}
