namespace RalveDor.Classes
{
    /// <summary>Provision and deferred-tax posting: the result a posting hands back to its screen.</summary>
    public sealed class ProvisionWizardService
    {
        public sealed class PostResult
        {
            public bool Success { get; set; }
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            public string Message { get; set; }
        }
    }
}
