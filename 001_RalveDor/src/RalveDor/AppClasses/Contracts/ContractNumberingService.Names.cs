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

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>Permission keys of the contract screens, as their hosts name them.</summary>
    public static class PermObjects
    {
        public const string Contracts = "FrmContracts";
    }

    public static class PermForm
    {
        public const string Frm_ContractTemplates = "FrmContractTemplates";
    }
}

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>Setting rows of our representative on contracts.</summary>
    public static class ContractSettings
    {
        public const string OurRepresentative = RalveDor.Models.DaqiqSettingKeys.ContractsOurRepresentative;
        public const string OurRepresentativeTitle = RalveDor.Models.DaqiqSettingKeys.ContractsOurRepresentativeTitle;
    }
}

namespace RalveDor.AppClasses.Contracts
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static class BodyConverter
    {
        public const string ListTableMarker = "ListTableMarker";
        public const string ListOverrideTableMarker = "ListOverrideTableMarker";
    }
}
