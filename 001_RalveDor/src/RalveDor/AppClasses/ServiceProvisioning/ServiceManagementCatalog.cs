namespace RalveDor.AppClasses.ServiceProvisioning
{
    /// <summary>Captions of the service-sale feature; hidden texts, so each returns its own name.</summary>
    public static class ServiceManagementCatalog
    {
        public static string SaleModeCaption() => nameof(SaleModeCaption);
    }
}
