namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// These permission keys are plain string constants, so each key is its exact spelling.
    /// </summary>
    public static class ContractPermissionKeys
    {
        public const string Register = "FrmContracts";
        public const string Amendments = "FrmContractAmendments";
        public const string Templates = "FrmContractTemplates";
        public const string ManualNumber = "FrmContractManualNumber";
        public const string BacklogReport = "RptContractsBacklog";
    }

    /// <summary>
    /// All four contract enums are byte-backed, so any new value must fit within 0 to 255.
    /// </summary>
    public enum ContractPricingMode : byte { LumpSum = 1, UnitPrice = 2, CostPlus = 3 }
    public enum ContractRecognitionMode : byte { OverTime = 1, PointInTime = 2, StraightLine = 3 }
    public enum ContractWarrantyStartTrigger : byte { Handover = 1, FinalAcceptance = 2, Signing = 3 }
    public enum ContractRetentionRelease : byte { AllAtFinalAcceptance = 1, TwoHalves = 2 }
    public enum ContractStatus : byte
    {
        /// <summary>
        /// Numbers are explicit and skip 6 and 7, so a new member needs its own unused number.
        /// </summary>
        Draft = 0, Approved = 1, InProgress = 2, Suspended = 3,
        Completed = 4, Closed = 5, Terminated = 8, Cancelled = 9
    }
}
