using System.Windows.Forms;

namespace RalveDor.AppForms.Projects
{
    public static class ProjectOperationsRegistration
    {
        private static bool _registered;

        /// <summary>
        /// Each call overwrites every hook, so calling it again is harmless. The flag is set only
        /// after all hooks are assigned.
        /// </summary>
        public static void Register()
        {
            ProjectNavigationHooks.OpenProgressBilling = (f, id) => ShowDialog(new Operations.ProgressBillingDialog(id), f);
            ProjectNavigationHooks.OpenProgressBillingPrefilled = (f, id, exe, adv) =>
                ShowDialog(new Operations.ProgressBillingDialog(id, exe, adv), f);
            ProjectNavigationHooks.OpenWages = (f, id) => ShowDialog(new Operations.WagesDialog(id), f);
            ProjectNavigationHooks.OpenExpense = (f, id) => ShowDialog(new Operations.ProjectExpenseDialog(id), f);
            ProjectNavigationHooks.OpenSubcontractorBill = (f, id) => ShowDialog(new Operations.SubcontractorBillDialog(id), f);
            ProjectNavigationHooks.OpenAdvanceReceipt = (f, id) => ShowDialog(new Operations.AdvanceReceiptDialog(id), f);
            ProjectNavigationHooks.OpenCollection = (f, id) => ShowDialog(new Operations.ProjectCollectionDialog(id), f);
            ProjectNavigationHooks.OpenProgressUpdate = (f, id) => ShowDialog(new Operations.ProgressUpdateDialog(id), f);
            ProjectNavigationHooks.OpenMaterialReturn = (f, id) => ShowDialog(new Operations.MaterialReturnDialog(id), f);

            ProjectNavigationHooks.OpenProjectFile = (f, id) => FrmProjectFileWpfHost.OpenForProject(id, f);
            ProjectNavigationHooks.OpenNewProjectFromContract = (f, pre) => FrmProjectFileWpfHost.OpenNewProjectDialog(f, pre);

            // The dashboard is opened with no owner window.
            ProjectFileWpfSurface.OpenProjectDashboard = id => FrmProjectDashboardWpfHost.Open(null, id);

            _registered = true;
        }

        public static bool IsRegistered => _registered;

        private static void ShowDialog(System.Windows.Forms.Form f, IWin32Window owner, bool modal = true)
        {
            // A null form is ignored and nothing is shown.
            if (f == null) { return; }
            if (!modal)
            {
                AiTopicModels.StatusVisuals.ShowScreen(f, owner, null);
                return;
            }
            // Forms shown with ShowDialog are only hidden when closed, not disposed, so this using
            // block releases the dialog once it returns.
            using (f)
            {
                if (owner != null)
                {
                    f.ShowDialog(owner);
                }
                else
                {
                    // With no owner given, WinForms uses the currently active window as the owner.
                    f.ShowDialog();
                }
            }
        }
    }
}
