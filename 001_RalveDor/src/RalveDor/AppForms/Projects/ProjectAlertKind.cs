/*
 * Kinds of project alert; LateBilling is 0 and so the default value.
 */
namespace RalveDor.AppForms.Projects
{
    public enum ProjectAlertKind
    {
        LateBilling = 0,
        LateCollection = 1,
        OnerousContract = 2,
        OverBudget = 3,
        NearBudget = 4,
        LongStall = 5,
        NoEstimate = 6
    }
}
