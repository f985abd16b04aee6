using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Warranty
{
    public enum WarrantyPolicySource
    {
        /// <summary>
        /// None is zero, so an unset source reads as None.
        /// </summary>
        None = 0,
        Unit = 1,
        Category = 2,
        DefaultPolicy = 3,
        LineOverride = 4
    }

    public enum WarrantyTypeKind
    {
        Assurance = 1,
        Service = 2,
        // Names its callers use for the same two kinds: the standard (product) warranty is the
        // assurance type, the extended one the service type.
        Standard = Assurance,
        Product = Assurance,
        Extended = Service
    }

    public enum WarrantyProviderKind
    {
        Us = 1,
        Manufacturer = 2,
        // Names its callers use: the store is "us"; a third party is the next provider.
        Store = Us,
        ThirdParty = 3
    }

    public enum WarrantyStartTrigger
    {
        Invoice = 1,
        Delivery = 2,
        Installation = 3
    }

    public enum WarrantyRegistrationStatus
    {
        PendingActivation = 0,
        Active = 1,
        /// <summary>
        /// Value 2 is not used. Keep the explicit numbers when adding a status.
        /// </summary>
        VoidedByReturn = 3,
        Replaced = 4,
        // Names its callers use: pending is pending activation, void is voided by return, and
        // expired takes the free value 2.
        Pending = PendingActivation,
        Void = VoidedByReturn,
        Expired = 2
    }
}
