namespace RalveDor.AppClasses.Contracts
{
    // Activity codes the contract service names, whose values were not shipped: each returns its own name.
    public static partial class ContractActivityCodes
    {
        public const string TransferDoc = "TransferDoc";
        public const string ProjectNote = "ProjectNote";
        public const string PmSite = "PmSite";
        public const string GeneralWorkMaint = "GeneralWorkMaint";

        // The contract register's activity filter: contracting and services are the codes above;
        // trading, rental and support have no code of their own in the list, so they normalize to Other.
        public const string Contracting = Construction;
        public const string Services = Service;
        public const string Trading = "TRADING";
        public const string Rental = "RENTAL";
        public const string Support = "SUPPORT";
    }
}
