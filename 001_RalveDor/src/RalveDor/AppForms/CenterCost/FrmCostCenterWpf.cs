namespace RalveDor.AppForms.CenterCost
{
    /// <summary>
    /// The cost-centers screen that the navigation and the classic menu open (not in the first
    /// commit), in its plainest form: the existing cost-center form, with the state the menu sets.
    /// </summary>
    public class FrmCostCenterWpf : FrmCostCenter
    {
        public int _intFormState;
    }
}
