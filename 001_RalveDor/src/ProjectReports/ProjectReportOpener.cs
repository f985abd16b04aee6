/*
 * Shows a project-scoped report window, reusing an open one if possible. If a window is open, it
 * shows the project there, then either navigates the modern main window or activates the form.
 * Otherwise it records the project in PendingCostCenterStore under reportKey and opens the
 * navigation target, whose filter picks up the project when it loads.
 */
using System.Windows.Forms;
using AiTopicModels;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Home.Modern;
using RalveDor.AppForms.WpfNative.Reports.Screens;

namespace ProjectReports
{
    /// <summary>
    /// فتح نافذة تقرير: إن كانت مفتوحة يُعرض فيها المشروع وتُنشَّط، وإلا يُسجَّل طلب
    /// النطاق المعلّق ثم تُفتح لتلتقطه عند التحميل.
    /// </summary>
    internal static class ProjectReportOpener
    {
        internal static void ShowOrOpen<THost>(IWin32Window owner, string navKey, string reportKey, int projectId) where THost : Form, IProjectScopedReportHost
        {
            THost open = null;
            // The first open form of type THost that is not disposed is reused.
            foreach (Form existing in Application.OpenForms)
            {
                THost host = existing as THost;
                if (host != null && !host.IsDisposed)
                {
                    open = host;
                    break;
                }
            }

            if (open != null)
            {
                // Non-positive ids leave the open report on its current project.
                if (projectId > 0)
                {
                    open.ShowProject(projectId);
                }

                // When the modern main window is available, navigation goes through it rather than
                // activating the form directly.
                FrmDaqiqModernMain main = DaqiqMainWindow.Current as FrmDaqiqModernMain;
                if (main != null && !main.IsDisposed)
                {
                    main.OpenNav(navKey);
                }
                else
                {
                    open.Activate();
                }
            }
            else
            {
                // The request is stored only for positive ids. It has to be consumed within 30
                // seconds of Store to take effect.
                if (projectId > 0)
                {
                    PendingCostCenterStore.Store(reportKey, projectId);
                }

                StatusVisuals.OpenNavigationTarget(owner, navKey);
            }
        }
    }
}
