namespace RalveDor.AppClasses.Warranty
{
    /// <summary>Setting rows of the service warranty, as DaqiqSettingKeys names them.</summary>
    public static class DaqiqServiceWarrantySettingsKeys
    {
        public const string Enabled = RalveDor.Models.DaqiqSettingKeys.WarrantyEnabled;
        public const string DefaultPolicyID = RalveDor.Models.DaqiqSettingKeys.WarrantyDefaultPolicyID;
    }
}
