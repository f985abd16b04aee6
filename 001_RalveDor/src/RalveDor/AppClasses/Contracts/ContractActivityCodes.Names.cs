namespace RalveDor.AppClasses.Contracts
{
    // Activity codes the contract service names, whose values were not shipped: each returns its own name.
    public static partial class ContractActivityCodes
    {
        public const string TransferDoc = "TransferDoc";
        public const string ProjectNote = "ProjectNote";
        public const string PmSite = "PmSite";
        public const string GeneralWorkMaint = "GeneralWorkMaint";
    }
}
