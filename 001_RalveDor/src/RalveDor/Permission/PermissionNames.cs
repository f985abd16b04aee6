namespace RalveDor.Permission
{
    /// <summary>Permission keys named by the company-portfolio screen: each key is its own name.</summary>
    public static class PermissionNames
    {
        public const string PortfolioAccess = nameof(PortfolioAccess);
        public const string PortfolioCreateDatabase = nameof(PortfolioCreateDatabase);
    }
}
