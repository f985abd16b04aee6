/*
 * Hosts the project-file WPF surface in a WinForms form that runs in one of two modes: a modal
 * dialog that creates a new project, or a non-modal screen that browses existing projects.
 * BuildSurface creates the surface and wires its events. InitializeSurfaceContent then loads the
 * surface and either applies a prefill (modal) or selects a starting project (non-modal).
 * OpenForProject sends a selection request to the main shell, to an open non-modal host or to a
 * fresh host. It does this through a static event and a static pending id shared by all hosts. The
 * file also holds the prefill data bag and the maintenance provision calculation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects
{
    public sealed class FrmProjectFileWpfHost : SettingsSectionHostBase
    {
        /// <summary>
        /// Created in BuildSurface and null until then, so members that use it check for null
        /// first.
        /// </summary>
        private ProjectFileWpfSurface _surface;
        /// <summary>
        /// Project to select on load; 0 means none, in which case the shared pending id is consumed
        /// instead.
        /// </summary>
        private readonly int _initialCenterId;
        /// <summary>
        /// Set only by the private constructor, so the public constructors always build the
        /// non-modal screen and only OpenNewProjectDialog builds the new-project dialog.
        /// </summary>
        private readonly bool _modalNew;
        private ProjectPrefill _prefill;

        /// <summary>
        /// Set only when the modal dialog saves; it stays 0 if the dialog is cancelled or closed
        /// without saving.
        /// </summary>
        public int CreatedCenterId { get; private set; }

        public FrmProjectFileWpfHost()
            : this(0, false)
        {
        }

        public FrmProjectFileWpfHost(int centerId)
            : this(centerId, false)
        {
        }

        private FrmProjectFileWpfHost(int centerId, bool modalNew)
        {
            _initialCenterId = centerId;
            _modalNew = modalNew;
            // Dialog mode gets a fixed 1040 by 760 client area centred on the owner, with no
            // taskbar entry or minimize button.
            if (modalNew)
            {
                WindowState = FormWindowState.Normal;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new System.Drawing.Size(1040, 760);
                MinimizeBox = false;
                ShowInTaskbar = false;
            }
        }

        protected override string PermissionKey
        {
            get { return PermissionRegistry.RL; }
        }

        protected override string TitleText
        {
            get { return _modalNew ? "ملف مشروع جديد" : "ملف مشروع"; }
        }

        protected override UIElement BuildSurface(bool canEdit)
        {
            // The add and delete flags are false when PR is null; canEdit is supplied by the base
            // class.
            _surface = new ProjectFileWpfSurface(PR != null && PR.CanAdd, canEdit, PR != null && PR.CanDelete, _modalNew);
            _surface.Owner = this;
            _surface.CloseRequested += DialogCloseRequested;
            _surface.ProjectSaved += DialogProjectSaved;
            // Reset before subscribing so OnFormClosed removes only a handler this instance
            // actually added; the modal dialog never listens for project selection requests.
            selectHandler = null;
            if (!_modalNew)
            {
                selectHandler = OnProjectSelectRequested;
                SelectProjectRequested += selectHandler;
            }
            // Hands the close guard the surface's Dirty member and a callback to
            // SaveFromCloseGuard, so closing with unsaved changes goes through the surface.
            FormKit.WireCloseGuard(this, _surface.Dirty, () => _surface.SaveFromCloseGuard());

            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
            // The prefill is applied after InitializeSurface so it lands on a loaded surface;
            // dialog mode returns without selecting any project.
            if (_modalNew)
            {
                if (_prefill != null)
                    _surface.ApplyPrefill(_prefill);
                return;
            }
            // An explicit id wins. Otherwise the pending id set by OpenForProject is read and
            // reset to 0 in one atomic step, so only one host consumes it. Example:
            // OpenForProject(42) while the shell is open stores 42; a host later built with id 0
            // selects 42 and leaves the pending id at 0.
            var centerId = _initialCenterId > 0
                ? _initialCenterId
                : System.Threading.Interlocked.Exchange(ref _pendingCenterId, 0);
            if (centerId > 0)
                _surface.SelectProject(centerId);
        }

        /// <summary>
        /// Does nothing if called before BuildSurface has created the surface.
        /// </summary>
        public void SelectProject(int centerId)
        {
            if (_surface != null)
                _surface.SelectProject(centerId);
        }

        public static int OpenNewProjectDialog(IWin32Window owner)
        {
            return OpenNewProjectDialog(owner, null);
        }

        /// <summary>
        /// Returns the new project's id, or 0 when nothing was saved; the form is disposed as soon
        /// as ShowDialog returns.
        /// </summary>
        public static int OpenNewProjectDialog(IWin32Window owner, ProjectPrefill prefill)
        {
            using (var frm = new FrmProjectFileWpfHost(0, true))
            {
                frm._prefill = prefill;
                frm.ShowDialog(owner);
                return frm.CreatedCenterId;
            }
        }

        public static void OpenForProject(int centerId, IWin32Window owner)
        {
            // Non-positive ids are ignored.
            if (centerId <= 0) return;

            var shell = System.Windows.Forms.Application.OpenForms
                .OfType<RalveDor.AppForms.Home.Modern.FrmDaqiqModernMain>()
                .FirstOrDefault(f => !f.IsDisposed);

            // With the shell open, the id is stored for a host not yet built and raised to every
            // listening non-modal host. The shell is then asked to open the screen under the same
            // permission key.
            if (shell != null)
            {
                System.Threading.Interlocked.Exchange(ref _pendingCenterId, centerId);
                SelectProjectRequested?.Invoke(centerId);
                shell.OpenNav(PermissionRegistry.RL);
                return;
            }

            // Without the shell, an open non-modal host is reused; the new-project dialog is
            // skipped because it never selects projects.
            var existing = System.Windows.Forms.Application.OpenForms.OfType<FrmProjectFileWpfHost>().FirstOrDefault(f => !f.IsDisposed && !f._modalNew);
            if (existing != null)
            {
                existing.SelectProject(centerId);
                existing.Activate();
                return;
            }

            RalveDor.AppForms.Home.DaqiqScreenHostPolicy.OpenInShellOrShow(
                new FrmProjectFileWpfHost(centerId), owner, PermissionRegistry.RL);
        }
        /// <summary>
        /// Shared by all hosts; written by OpenForProject and cleared by the first host initialised
        /// with no explicit id.
        /// </summary>
        private static int _pendingCenterId;

        /// <summary>
        /// Static, so each non-modal host adds a handler in BuildSurface and must remove it on
        /// close, or the event keeps the closed form reachable.
        /// </summary>
        private static event Action<int> SelectProjectRequested;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.CloseRequested -= DialogCloseRequested;
                _surface.ProjectSaved -= DialogProjectSaved;
            }
            if (selectHandler != null)
                SelectProjectRequested -= selectHandler;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// In dialog mode the result is set to Cancel before closing, so the ShowDialog caller
        /// reads 0.
        /// </summary>
        private void DialogCloseRequested()
        {
            if (_modalNew)
                DialogResult = DialogResult.Cancel;
            Close();
        }

        private void DialogProjectSaved(int id)
        {
            // The browsing screen ignores saves; only the dialog records the id and closes with
            // OK.
            if (!_modalNew)
                return;
            CreatedCenterId = id;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Skips hosts already disposed or without a surface. When raised off the UI thread, the
        /// selection is posted with BeginInvoke instead of running directly.
        /// </summary>
        private void OnProjectSelectRequested(int id)
        {
            if (IsDisposed || _surface == null)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => _surface.SelectProject(id)));
                return;
            }
            _surface.SelectProject(id);
        }

        private System.Action<int> selectHandler;
    }

    /// <summary>
    /// Starting values for a new project, handed to the surface's ApplyPrefill after it loads when
    /// the dialog is opened with a prefill.
    /// </summary>
    public sealed class ProjectPrefill
    {
        public int ContractID { get; set; }
        public string Name { get; set; }
        public string ContractNo { get; set; }
        public int? CustomerAccountID { get; set; }
        public decimal ContractValue { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public decimal? EstimatedTotalCost { get; set; }
        public string Location { get; set; }
        public string Notes { get; set; }
        public byte PricingMode { get; set; }
        public decimal? CostPlusPercent { get; set; }
        public decimal? RetentionPercent { get; set; }
        public decimal? AdvancePercent { get; set; }
        public decimal? AdvanceRecoveryPercent { get; set; }
        public int? WarrantyMonths { get; set; }
        public decimal? MaintenanceProvisionPercent { get; set; }
    }

    public static class ProjectMaintenanceProvisionRule
    {
        /// <summary>
        /// Returns the provision as a percent of contract value, rounded to 7 decimals away from
        /// zero. A percent over 100 throws a user-facing error even when the contract value is 0. A
        /// non-positive value or percent yields 0. Example: 250000 at 2.5 gives 250000 × 2.5 / 100
        /// = 6250.
        /// </summary>
        public static decimal Compute(decimal contractValue, decimal percent)
        {
            if (percent > 100m) throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("نسبة مخصص الصيانة لا تزيد عن 100."));
            if (contractValue <= 0m || percent <= 0m) return 0m;
            return Math.Round(contractValue * percent / 100m, 7, MidpointRounding.AwayFromZero);
        }
    }
}
