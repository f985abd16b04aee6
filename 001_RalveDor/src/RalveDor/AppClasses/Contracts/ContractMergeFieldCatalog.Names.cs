namespace RalveDor.AppClasses.Contracts
{
    // Keys and markers the warranty terms renderer names. The representative is the catalogue's own
    // "Party.Representative"; the rest were not shipped and each returns its own name.
    public static partial class ContractMergeFieldCatalog
    {
        public const string PartyRepresentative = "Party.Representative";
        /// <summary>The body editor's group of user-defined fields; its caption was not shipped, so it names itself.</summary>
        public const string UserDefinedGroup = nameof(UserDefinedGroup);
        public const string PartyManager = "PartyManager";
        public const string PartyAgreement = "PartyAgreement";
        public const string SettingsRepresentative = "SettingsRepresentative";
        public const string SettingsRepresentativeTitle = "SettingsRepresentativeTitle";
        public const string SerialNotAssigned = "SerialNotAssigned";
        public const string MissingTokenMarker = "MissingTokenMarker";
        public const string AmendmentSectionFieldKey = "AmendmentSectionFieldKey";
    }
}
