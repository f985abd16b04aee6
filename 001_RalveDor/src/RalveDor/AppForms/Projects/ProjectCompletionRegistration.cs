/*
 * Connects two project dialogs, the completion wizard and the financial close, to static delegate
 * slots on ProjectNavigationHooks, and looks those slots up by hook name. Register fills the two
 * slots with handlers that run a view-permission check first and only then open a modal dialog for
 * the given project id. ResolveHook reads the slots when it is called, so it returns null for
 * either of these hooks until Register has run.
 */
using System;
using System.Windows.Forms;
using RalveDor.AppForms.Projects;
using RalveDor.Core.Modules;
using RalveDor.Permission;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// يربط Hook الإقفال والختام مع UI الفرع.
    /// </summary>
    public static class ProjectCompletionRegistration
    {
        /// <summary>
        /// Each call replaces whatever delegates were already stored in these two slots, so calling
        /// it again is harmless.
        /// </summary>
        public static void Register()
        {
            ProjectNavigationHooks.OpenCompletionWizard = delegate(IWin32Window owner, int projectId)
            {
                // When the check returns false, the dialog is never created; the owner is passed
                // along with the Arabic view label.
                if (!PermissionUI.EnsureCanView("الإقفال والختام", owner))
                {
                    return;
                }

                // Forms shown with ShowDialog are not disposed on close, so the using block
                // releases the dialog once the modal loop returns.
                using (ProjectCompletionWizardDialog dlg = new ProjectCompletionWizardDialog(projectId))
                {
                    // A null owner uses the parameterless overload, which lets WinForms choose the
                    // currently active window as owner.
                    if (owner != null)
                    {
                        dlg.ShowDialog(owner);
                    }
                    else
                    {
                        dlg.ShowDialog();
                    }
                }
            };

            // Same gate-then-show pattern as above, with its own permission label and dialog type.
            ProjectNavigationHooks.OpenFinancialClose = delegate(IWin32Window owner, int projectId)
            {
                if (!PermissionUI.EnsureCanView("الإقفال المالي", owner))
                {
                    return;
                }

                using (ProjectFinancialCloseDialog dlg = new ProjectFinancialCloseDialog(projectId))
                {
                    if (owner != null)
                    {
                        dlg.ShowDialog(owner);
                    }
                    else
                    {
                        dlg.ShowDialog();
                    }
                }
            };
        }

        /// <summary>
        /// محلل Hook عام حسب الاسم.
        /// </summary>
        public static Action<IWin32Window, int> ResolveHook(string hookName)
        {
            // Ordinal comparison means an exact, case-sensitive match against the key constant.
            if (string.Equals(hookName, ProjectModuleKeys.OpenProjectFileHook, StringComparison.Ordinal))
            {
                // Returns the slot's current value; assigning the slot later does not change a
                // delegate already handed out.
                return ProjectNavigationHooks.OpenProjectFile;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenProgressBillingHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenProgressBilling;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenWagesHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenWages;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenExpenseHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenExpense;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenSubcontractorBillHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenSubcontractorBill;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenAdvanceReceiptHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenAdvanceReceipt;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenCollectionHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenCollection;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenProgressUpdateHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenProgressUpdate;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenCompletionWizardHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenCompletionWizard;
            }

            if (string.Equals(hookName, ProjectModuleKeys.OpenFinancialCloseHook, StringComparison.Ordinal))
            {
                return ProjectNavigationHooks.OpenFinancialClose;
            }

            // Unknown names, and a null name, fall through to here, so callers must check for null
            // before invoking.
            return null;
        }
    }
}
