/*
 * Contract module enums and permission keys. Most enums are byte-backed, so their values must fit
 * 0 to 255. Several members share another member's number, such as Sales and Sale, Position and
 * Item, or Catchup and CumulativeCatchUp. Compare these by value, since Enum.ToString on a shared
 * value may return either name.
 */
namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Keys the contracts module checks permissions under. Each is a literal string, so changing
    /// one changes which permission entry it matches.
    /// </summary>
    public static class ContractPermissionKeys
    {
        public const string Register = "FrmContracts";
        public const string Amendments = "FrmContractAmendments";
        public const string Templates = "FrmContractTemplates";
        public const string ManualNumber = "FrmContractManualNumber";
        public const string BacklogReport = "RptContractsBacklog";
    }

    public enum ContractPricingMode : byte { LumpSum = 1, UnitPrice = 2, CostPlus = 3, IndependentPricing = 4 }
    public enum ContractRecognitionMode : byte { OverTime = 1, PointInTime = 2, StraightLine = 3, Silent = 4 }
    public enum ContractWarrantyStartTrigger : byte { Handover = 1, FinalAcceptance = 2, Signing = 3, Date = Signing } // Date: the templates screen's name for the third (dated, at signing) start
    public enum ContractRetentionRelease : byte { AllAtFinalAcceptance = 1, TwoHalves = 2 }
    /// <summary>
    /// Numbers are not contiguous: 6 and 7 name no status, so Terminated is 8 and Cancelled is 9.
    /// Code that walks statuses by number cannot assume an unbroken run from 0.
    /// </summary>
    public enum ContractStatus : byte
    {
        Draft = 0, Approved = 1, InProgress = 2, Suspended = 3,
        Completed = 4, Closed = 5, Terminated = 8, Cancelled = 9
    }
}

namespace RalveDor.AppClasses.Contracts
{
    // Written from their callers: stored as bytes (GetByte/MySqlDbType.Byte), KindFlags as Int32 flags.
    public enum ContractDirection : byte { Sale = 1, Sales = Sale, Purchase = 2 }
    public enum ContractLineKind : byte { Item = 1, Position = Item, Work = 2, LumpSum = 3, Heading = 4 }
    public enum ContractMilestoneTrigger : byte { Signing = 1, FixedDate = 2, Event = 3, Handover = 4, FinalAcceptance = 5, Periodic = 6, Percentage = 7, Activation = 8 }
    public enum ContractMilestoneStatus : byte { Planned = 0, Available = 1, Due = 2, PartiallyBilled = 3, Billed = 4, Paid = 5, Cancelled = 6, Superseded = 7, SupersededByAmendment = Superseded }
    /// <summary>
    /// Flags: each kind is its own bit, so one amendment can carry several, e.g. Price | Extension
    /// = 6. None (0) has no bit set, so HasFlag(None) is true for every value.
    /// </summary>
    [System.Flags]
    public enum ContractAmendmentKind { None = 0, Scope = 1, Price = 2, Extension = 4, Reschedule = 8, VariableConsideration = 16, TerminationSettlement = 32 }
    public enum ContractAmendmentStatus : byte { Draft = 0, Approved = 1, Rejected = 2 }
    public enum ContractIfrsTreatment : byte { CumulativeCatchUp = 1, Catchup = CumulativeCatchUp, Prospective = 2, SeparateContract = 3 }
    public enum ContractLineChangeType : byte { New = 1, Reprice = 2, Out = 3, Return = 4 }
    public enum ContractMergeFieldKind { Value, Table, Block, Numbering }
    public enum ContractAction { Save, Approve, StartExecution, Suspend, Resume, Deliver, FinalAccept, Close, Terminate, Cancel, Renew, Amend, Print, DeleteDraft }
}
