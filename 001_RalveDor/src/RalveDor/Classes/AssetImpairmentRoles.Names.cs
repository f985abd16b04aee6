namespace RalveDor.Classes
{
    // Names its callers use whose values were not shipped: each returns its own name.
    public static partial class AssetImpairmentRoles
    {
        public const string RoleProvision = "RoleProvision";
        public const string RoleImpairmentLoss = "RoleImpairmentLoss";
    }
}
