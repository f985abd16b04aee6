/*
 * Hosts the project dashboard surface inside the settings-section host and lets other screens open
 * it on a given project. Open first looks for a live, undisposed dashboard and retargets it with
 * ShowProject. Otherwise it stores the id in the static _pendingCenterId, which the parameterless
 * constructor reads and clears through TakePendingCenterId, and then opens a new host through the
 * modern main window or the shell policy. _surface is assigned only in BuildSurface, so
 * InitializeSurfaceContent and ShowProject's forwarding depend on it having run. Until then,
 * _initialCenterId holds the target project.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Home.Modern;
using RalveDor.AppForms.Settings;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// لوحة المشروع — مضيف شاشة داخل الصدفة (WpfHost + SettingsSectionHostBase).
    /// </summary>
    public sealed class FrmProjectDashboardWpfHost : SettingsSectionHostBase
    {
        public const string Key = "FrmProjectDashboard";
        public const string NavName = "navBarItemProjectDashboard";

        /// <summary>سياق البداية للفتح بالنداء قبل تهيئة الشاشة.</summary>
        private static int _pendingCenterId;

        /// <summary>
        /// Read by BuildSurface. ShowProject overwrites it, so a surface built later still opens on
        /// the newest project.
        /// </summary>
        private int _initialCenterId;
        private ProjectDashboardWpfSurface _surface;

        public FrmProjectDashboardWpfHost()
            : this(TakePendingCenterId())
        {
        }

        /// <param name="centerId">المشروع المنتقى — أو صفر للمنتقي.</param>
        public FrmProjectDashboardWpfHost(int centerId)
        {
            _initialCenterId = centerId;
        }

        protected override string PermissionKey
        {
            get { return "tblProjectsCenter"; }
        }

        protected override string TitleText
        {
            get { return "لوحة المشروع"; }
        }

        /// <summary>المشروع المعروض حالياً بعد التنقل في اللوحة.</summary>
        public int CurrentCenterId
        {
            // Before the surface exists this reports the constructor or ShowProject value;
            // afterwards it reports whatever project the surface is showing.
            get { return _surface != null ? _surface.CenterId : _initialCenterId; }
        }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            // The third argument is true only when PR is non-null and reports CanVoid or
            // CanDelete.
            _surface = new ProjectDashboardWpfSurface(this, _initialCenterId, PR != null && (PR.CanVoid || PR.CanDelete));
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
        }

        /// <summary>
        /// فتح المشروع بالنداء من شاشة أخرى: اللوحة المفتوحة تعرض المشروع فوراً، وإلا تُفتح لوحة جديدة.
        /// </summary>
        public static void Open(IWin32Window owner, int centerId)
        {
            if (centerId <= 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("حدد مركز التكلفة."));
            }

            // Only a form that is open and not disposed counts. If there are several, the first in
            // Application.OpenForms wins.
            FrmProjectDashboardWpfHost live = Application.OpenForms.OfType<FrmProjectDashboardWpfHost>().FirstOrDefault(f => !f.IsDisposed);
            FrmDaqiqModernMain modern = DaqiqMainWindow.Current as FrmDaqiqModernMain;

            if (live != null)
            {
                // Retargeting comes first so the panel already shows the new project when it is
                // brought forward.
                live.ShowProject(centerId);
                if (modern != null && !modern.IsDisposed)
                {
                    modern.OpenNav(NavName);
                }
                else
                {
                    live.Activate();
                }

                return;
            }

            // Must be set before OpenNav, so that a host created through the parameterless
            // constructor during that call picks up the id.
            _pendingCenterId = centerId;
            try
            {
                if (modern != null && !modern.IsDisposed)
                {
                    modern.OpenNav(NavName);
                    return;
                }

                // Outside the modern window the id goes straight to the constructor, so this path
                // does not need the pending value.
                DaqiqScreenHostPolicy.OpenInShellOrShow(new FrmProjectDashboardWpfHost(centerId), owner, NavName);
            }
            finally
            {
                _pendingCenterId = 0;
            }
        }

        public void ShowProject(int centerId)
        {
            _initialCenterId = centerId;
            if (_surface != null)
            {
                _surface.ShowProject(centerId);
            }
        }

        public static int TakePendingCenterId()
        {
            // Read-and-clear: a second call returns 0, so only the first construction consumes a
            // pending id.
            int center = _pendingCenterId;
            _pendingCenterId = 0;
            return center;
        }
    }
}
