/*
 * Holds static delegate fields through which project screens open one another by project id; the
 * shell assigns them. A caller passes the chosen field to Invoke, which runs it with the owner
 * window and centerId. When the field was never assigned, Invoke reports an error through
 * MelroliaUiGuard instead and returns without opening anything.
 */
using System;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Navigation hooks that the shell wires so project screens can open one another.
    /// </summary>
    public static class ProjectNavigationHooks
    {
        /// <summary>
        /// Each of these hooks takes the owner window and the project's centerId; they stay null
        /// until assigned.
        /// </summary>
        public static Action<System.Windows.Forms.IWin32Window, int> OpenProjectFile;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenProgressBilling;
        /// <summary>
        /// This variant also passes two optional decimals, so it does not match Invoke's signature
        /// and must be called directly.
        /// </summary>
        public static Action<System.Windows.Forms.IWin32Window, int, decimal?, decimal?> OpenProgressBillingPrefilled;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenWages;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenExpense;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenSubcontractorBill;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenAdvanceReceipt;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenCollection;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenProgressUpdate;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenCompletionWizard;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenFinancialClose;
        public static Action<System.Windows.Forms.IWin32Window, int> OpenMaterialReturn;
        /// <summary>
        /// Returns an int from the opened screen and takes a ProjectPrefill, so it also cannot go
        /// through Invoke.
        /// </summary>
        public static Func<System.Windows.Forms.IWin32Window, ProjectPrefill, int> OpenNewProjectFromContract;

        /// <summary>
        /// Invokes a navigation hook, or reports a clean error when the hook
        /// has not been wired. Never throws into a Click handler.
        /// </summary>
        public static void Invoke(Action<System.Windows.Forms.IWin32Window, int> hook, System.Windows.Forms.IWin32Window owner, int centerId)
        {
            if (hook == null)
            {
                // For an unassigned hook the error is reported with the Ui category and Error
                // severity, and the method returns instead of throwing.
                MelroliaUiGuard.Report(
                    new InvalidOperationException("تعذّر فتح شاشة الملف العيني للمشروع " + centerId),
                    nameof(hook),
                    nameof(Invoke),
                    "ملفات المشاريع",
                    MelroliaErrorCategory.Ui,
                    MelroliaErrorSeverity.Error);
                return;
            }
            hook(owner, centerId);
        }
    }
}
