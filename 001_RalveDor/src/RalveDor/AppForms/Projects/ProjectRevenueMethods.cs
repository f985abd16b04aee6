namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Revenue-method codes the project file compares with ProjectProfileService.NormalizeRevenueMethod's
    /// result: the manual and cost-plus codes that method returns (its MethodManual and MethodCostPlus).
    /// </summary>
    public static class ProjectRevenueMethods
    {
        public const string ManualPercent = "Manual";
        public const string CostPlusMarkup = "CostPlus";
    }
}
