namespace RalveDor.AppClasses.Contracts
{
    // Names its callers use whose values were not shipped: each returns its own name.
    public sealed partial class ContractNumberingService
    {
        public const string PermManualKey = "PermManualKey";
        public static class SettingKeys
        {
            public const string NumberPattern = "NumberPattern";
            public const string CompanyCode = "CompanyCode";
            public const string BranchCode = "BranchCode";
            public const string SeqStart = "SeqStart";
            public const string NumberOnApproval = "NumberOnApproval";
        }
    }
}
