/*
 * Fills static delegate hooks on ProjectNavigationHooks and ProjectFileWpfSurface so that code
 * elsewhere can open project screens by calling a hook with an owner window and a project id.
 * Register must run before those hooks are invoked, and it records that it has run for
 * IsRegistered. Most hooks build a fresh dialog per call and pass it to ShowDialog, which shows it
 * modally and disposes it afterwards.
 */
using System.Windows.Forms;

namespace RalveDor.AppForms.Projects
{
    public static class ProjectOperationsRegistration
    {
        /// <summary>
        /// Set only after every hook below has been assigned; calling Register again just reassigns
        /// the same hooks.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            ProjectNavigationHooks.OpenProgressBilling = (owner, id) => ShowDialog(new Operations.ProgressBillingDialog(id), owner);
            ProjectNavigationHooks.OpenProgressBillingPrefilled = (owner, id, exe, adv) =>
                ShowDialog(new Operations.ProgressBillingDialog(id, exe, adv), owner);
            ProjectNavigationHooks.OpenWages = (owner, id) => ShowDialog(new Operations.WagesDialog(id), owner);
            ProjectNavigationHooks.OpenExpense = (owner, id) => ShowDialog(new Operations.ProjectExpenseDialog(id), owner);
            ProjectNavigationHooks.OpenSubcontractorBill = (owner, id) => ShowDialog(new Operations.SubcontractorBillDialog(id), owner);
            ProjectNavigationHooks.OpenAdvanceReceipt = (owner, id) => ShowDialog(new Operations.AdvanceReceiptDialog(id), owner);
            ProjectNavigationHooks.OpenCollection = (owner, id) => ShowDialog(new Operations.ProjectCollectionDialog(id), owner);
            ProjectNavigationHooks.OpenProgressUpdate = (owner, id) => ShowDialog(new Operations.ProgressUpdateDialog(id), owner);
            ProjectNavigationHooks.OpenMaterialReturn = (owner, id) => ShowDialog(new Operations.MaterialReturnDialog(id), owner);

            // These two hooks skip ShowDialog and leave showing and owner handling to the WPF
            // host.
            ProjectNavigationHooks.OpenProjectFile = (owner, id) => FrmProjectFileWpfHost.OpenForProject(id, owner);
            ProjectNavigationHooks.OpenNewProjectFromContract = (owner, pre) => FrmProjectFileWpfHost.OpenNewProjectDialog(owner, pre);

            // A null owner is passed here because this hook receives only an id.
            ProjectFileWpfSurface.OpenProjectDashboard = id => FrmProjectDashboardWpfHost.Open(null, id);

            _registered = true;
        }

        public static bool IsRegistered => _registered;

        private static void ShowDialog(System.Windows.Forms.Form form, IWin32Window owner, bool modal = true)
        {
            if (form == null) { return; }
            if (!modal)
            {
                AiTopicModels.StatusVisuals.ShowScreen(form, owner, null);
                return;
            }
            // Disposing after the modal call returns frees the form once the user closes it.
            using (form)
            {
                if (owner != null)
                {
                    form.ShowDialog(owner);
                }
                else
                {
                    form.ShowDialog();
                }
            }
        }
    }
}
