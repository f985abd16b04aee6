/*
 * Manages role records in a WinForms form whose visible content is a hosted WPF surface. The
 * surface's new, save, delete, refresh and row double-click events go to handlers that check
 * permissions and then hand database work to one of four background workers. Each worker's DoWork
 * uses the shared xRole object and records an outcome code. Its RunWorkerCompleted handler turns
 * that code into an alert and, after success, a grid reload or a reset of the detail fields. The
 * isNew flag decides whether a save is an insert or an update; it becomes false only after a
 * double-clicked row loads, and returns to true after New, a successful save, or any delete
 * attempt.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;
using MySql.Data.MySqlClient;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;

namespace RalveDor.AppForms.Security
{
    public class FrmRoles : DevExpress.XtraEditors.XtraForm
    {
        // ── Permission scope ──────────────────────────────────────
        private RalveDor.Permission.PermissionRecord _pr;

        private const string ThisForm = "FrmRoles";

        /// <summary>
        /// Returns the cached record when it is set, and otherwise looks one up, so code reached
        /// before OnShown still gets a permission record.
        /// </summary>
        private RalveDor.Permission.PermissionRecord PR =>
            _pr ?? RalveDor.Permission.PermissionService.For(UiStrings.aIL());

        /// <summary>
        /// Shared by all four workers: handlers write RoleID and field values here before starting
        /// a worker, and the workers read and refill it. Delete and double-click refuse to start
        /// while any of the save, delete or edit workers is busy; save checks only its own worker.
        /// </summary>
        private readonly Role xRole = new Role();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        /// <summary>
        /// True means the next save inserts; false means it updates the role loaded by a row
        /// double-click.
        /// </summary>
        private bool isNew = true;
        /// <summary>Set by the classic menu when it opens the roles manager (FrmMainNew.Menu).</summary>
        public bool EditMode { get; set; }
        /// <summary>
        /// Outcome code written on the background thread by the save, delete and edit workers and
        /// read by their completion handlers: 0 success, 1 connection check failed, 2 exception or
        /// unsuccessful delete, 3 duplicate check hit, 4 user-facing refusal of a delete.
        /// </summary>
        private sbyte errType;
        private readonly BackgroundWorker bgwLoad = new BackgroundWorker();
        private readonly BackgroundWorker bgwSave = new BackgroundWorker();
        private readonly BackgroundWorker bgwDelete = new BackgroundWorker();
        private readonly BackgroundWorker bgwEdit = new BackgroundWorker();
        private ElementHost _wpfHost;
        private RolesWpfSurface _surface;
        /// <summary>
        /// Message of the validation exception from the last delete attempt, shown when errType is
        /// 4; cleared once the delete worker's connection check passes.
        /// </summary>
        private string _deleteRefusalReason;
        private IContainer components;

        public FrmRoles()
        {
            InitializeComponent();
            Text = UiStrings.EIv();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            // Must run before RegisterEventHandlers, which subscribes to events on _surface and
            // would fail on a null surface.
            InitializeWpfSurface();
            RegisterEventHandlers();
        }

        private void InitializeWpfSurface()
        {
            _surface = new RolesWpfSurface();
            _wpfHost = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_wpfHost);
        }

        /// <summary>
        /// Detaches the WPF child before disposing the host. Both fields are cleared even when
        /// disposal throws ObjectDisposedException or InvalidOperationException, so a later call
        /// finds nothing left to release.
        /// </summary>
        private void ReleaseWpfSurface()
        {
            try
            {
                if (_wpfHost != null && !_wpfHost.IsDisposed)
                {
                    _wpfHost.Child = null;
                    _wpfHost.Dispose();
                }
                _wpfHost = null;
                _surface = null;
            }
            catch (ObjectDisposedException) { _wpfHost = null; _surface = null; }
            catch (InvalidOperationException) { _wpfHost = null; _surface = null; }
        }

        // ── Form Load ─────────────────────────────────────────────────────
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Permissions are read here rather than in the constructor. ApplyPermissions may close
            // the form, and the CanView check below keeps a closed form from starting a load.
            _pr = RalveDor.Permission.PermissionService.For(UiStrings.aIL());
            ApplyPermissions();
            if (PR.CanView && !bgwLoad.IsBusy)
                bgwLoad.RunWorkerAsync();
        }

        private void ApplyPermissions()
        {
            if (!PR.CanView)
            {
                MessageBox.Show(this, UiStrings.gT(), UiStrings.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            _surface.SetNewEnabled(PR.CanAdd);
            // One Save button serves both insert and update, so it is enabled when either right is
            // present; the save handler then checks the right that matches isNew.
            _surface.SetSaveEnabled(PR.CanAdd || PR.CanEdit);
            _surface.SetDeleteEnabled(PR.CanDelete);
            _surface.SetSystemCheckEnabled(PR.CanApprove);
        }

        // ── Register Event Handlers ───────────────────────────────────────
        private void RegisterEventHandlers()
        {
            _surface.NewRequested += bt_new_Click;
            _surface.SaveRequested += bt_save_Click;
            _surface.DeleteRequested += bt_delete_Click;
            _surface.RefreshRequested += bt_refresh_Click;
            _surface.RowDoubleClicked += _onWpfRowDoubleClicked;
            bgwLoad.DoWork += bgwLoad_DoWork;
            bgwLoad.RunWorkerCompleted += bgwLoad_RunWorkerCompleted;
            bgwSave.DoWork += bgwSave_DoWork;
            bgwSave.RunWorkerCompleted += bgwSave_RunWorkerCompleted;
            bgwDelete.DoWork += bgwDelete_DoWork;
            bgwDelete.RunWorkerCompleted += bgwDelete_RunWorkerCompleted;
            bgwEdit.DoWork += bgwEdit_DoWork;
            bgwEdit.RunWorkerCompleted += bgwEdit_RunWorkerCompleted;
        }

        // ── New ───────────────────────────────────────────────────────────
        private void bt_new_Click(object sender, EventArgs e)
        {
            if (!PR.CanAdd)
            {
                MessageBox.Show(this, UiStrings.Gv(), UiStrings.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Switches to insert mode and clears the detail fields; xRole keeps its previous
            // values until the next save copies the fields into it.
            isNew = true;
            _surface.SetNameText(UiStrings.EmptyValueText());
            _surface.SetSystemChecked(false);
            _surface.SetInheritSelection(null);
            _surface.FocusNameField();
        }

        // ── Save ──────────────────────────────────────────────────────────
        private void bt_save_Click(object sender, EventArgs e)
        {
            // The right required depends on the mode: inserting needs CanAdd, and updating a
            // double-clicked role needs CanEdit.
            if (isNew && !PR.CanAdd)
            {
                MessageBox.Show(this, UiStrings.Gv(), UiStrings.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!isNew && !PR.CanEdit)
            {
                MessageBox.Show(this, UiStrings.Gw(), UiStrings.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string txtName = _surface.GetNameText();
            if (string.IsNullOrWhiteSpace(txtName))
            {
                MessageBox.Show(this, UiStrings.EIW(), UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _surface.FocusNameField();
                return;
            }
            // Values are copied into xRole on the UI thread before the worker starts; the name is
            // trimmed, so " Admin " is stored as "Admin".
            xRole.RoleName = txtName.Trim();
            xRole.IsSystem = _surface.GetSystemChecked();
            xRole.InheritsRoleID = _surface.GetInheritSelection();

            // isNew goes to the worker as its argument, so DoWork sees the mode as it was at click
            // time. A save requested while bgwSave is busy is dropped without a message.
            errType = 0;
            if (!bgwSave.IsBusy)
                bgwSave.RunWorkerAsync(isNew);
        }

        // ── Delete ────────────────────────────────────────────────────────
        private void bt_delete_Click(object sender, EventArgs e)
        {
            if (!PR.CanDelete)
            {
                MessageBox.Show(this, UiStrings.HL(), UiStrings.GW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RolesWpfSurface.RoleRow selected = _surface.GetSelectedRow();
            if (selected == null)
            {
                MessageBox.Show(UiStrings.EIw(), UiStrings.aL());
                return;
            }
            int id = selected.RoleID;
            string roleName = selected.RoleName;
            if (MessageBox.Show(UiStrings.EIX() + roleName + UiStrings.EIx(),
                UiStrings.Hm(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Checked only after the confirmation dialog; if a save, delete or edit worker is
            // running, the delete is dropped without a message.
            if (bgwDelete.IsBusy || bgwSave.IsBusy || bgwEdit.IsBusy)
                return;
            // The delete worker reads its target from the shared xRole, so the id is placed there
            // first.
            xRole.RoleID = id;
            bgwDelete.RunWorkerAsync();
        }

        // ── Refresh ───────────────────────────────────────────────────────
        private void bt_refresh_Click(object sender, EventArgs e)
        {
            if (!bgwLoad.IsBusy)
                bgwLoad.RunWorkerAsync();
        }

        // ── BackgroundWorker: Load Grid ───────────────────────────────────
        private void bgwLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The load reports through e.Result rather than errType: 1 for a failed connection
                // check, 0 for success and 2 for an exception.
                if (!xRole.xClsDb.CheckConn()) { e.Result = 1; return; }
                xRole.Data_Get();
                e.Result = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security,
                    UiStrings.EIY(),
                    UiStrings.aIL(), UiStrings.aIL(), UiStrings.EIy(), null,
                    null, null, MelroliaErrorSeverity.Error);
                e.Result = 2;
            }
        }

        private void bgwLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            int result = Convert.ToInt32(e.Result);
            if (result == 0)
            {
                DataTable dtLkp;
                // The lookup table is fetched here on the UI thread, after the worker has filled
                // Dt_Get. On failure the method returns before the grid or the inherit list is
                // touched.
                try { dtLkp = xRole.Data_Get_Lkp(); }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security,
                        UiStrings.EIZ(),
                        UiStrings.aIL(), UiStrings.aIL(), UiStrings.EIz(), null,
                        UiStrings.BJp(), null, MelroliaErrorSeverity.Error);
                    xClsMain.ShowErrorAlert(UiStrings.EiA());
                    return;
                }

                // Maps role id to name so each row's inherited role can be shown by name; a
                // repeated id keeps the last name seen.
                var roleNames = new Dictionary<int, string>();
                foreach (DataRow r in dtLkp.Rows)
                {
                    int id = Convert.ToInt32(r[UiStrings.ceL()]);
                    roleNames[id] = r[UiStrings.tu()]?.ToString() ?? UiStrings.EmptyValueText();
                }

                HashSet<int> inUse = MelroliaBusinessTypeService.LoadRolesInUse();
                var gridItems = new List<RolesWpfSurface.RoleRow>();
                foreach (DataRow row in xRole.Dt_Get.Rows)
                {
                    int rid = Convert.ToInt32(row[UiStrings.ceL()]);
                    string rName = row[UiStrings.tu()]?.ToString() ?? UiStrings.EmptyValueText();
                    // A role is skipped only when it is both absent from the in-use set and
                    // rejected by IsRoleVisible, so a role in use is always listed.
                    if (!inUse.Contains(rid) && !MelroliaBusinessTypeService.IsRoleVisible(rid, rName))
                        continue;
                    bool isSystem = row[UiStrings.bxT()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.bxT()]);
                    int? inheritsId = row[UiStrings.Eia()] != DBNull.Value
                        ? Convert.ToInt32(row[UiStrings.Eia()])
                        : (int?)null;
                    // A known id shows its lookup name. An id missing from the lookup shows the
                    // number itself, so inheriting 7 with no row 7 gives "7". No inherited role
                    // shows the empty marker.
                    string inheritsName = inheritsId.HasValue && roleNames.ContainsKey(inheritsId.Value)
                        ? roleNames[inheritsId.Value]
                        : inheritsId.HasValue ? inheritsId.Value.ToString() : UiStrings.EmptyMarker();

                    gridItems.Add(new RolesWpfSurface.RoleRow
                    {
                        RoleID = rid,
                        RoleName = rName,
                        IsSystem = isSystem,
                        IsSystemText = isSystem ? UiStrings.EiB() : UiStrings.EmptyMarker(),
                        InheritsRoleID = inheritsId,
                        InheritsRoleName = inheritsName
                    });
                }
                _surface.SetGridRows(gridItems);

                // The first entry has a null RoleID, so the inherit selector can express "inherits
                // nothing", matching the null that the New and reset paths select.
                var inheritItems = new List<RolesWpfSurface.LkpItem>
                {
                    new RolesWpfSurface.LkpItem { RoleID = null, RoleName = UiStrings.EmptyValueText() }
                };
                foreach (DataRow row in dtLkp.Rows)
                {
                    int rid = Convert.ToInt32(row[UiStrings.ceL()]);
                    string rName = row[UiStrings.tu()]?.ToString() ?? UiStrings.EmptyValueText();
                    // Uses the same filter as the grid, so the inherit choices match the listed
                    // roles.
                    if (!inUse.Contains(rid) && !MelroliaBusinessTypeService.IsRoleVisible(rid, rName))
                        continue;
                    inheritItems.Add(new RolesWpfSurface.LkpItem { RoleID = rid, RoleName = rName });
                }
                _surface.SetInheritSource(inheritItems);
            }
            else if (result == 1)
                xClsMain.ShowErrorAlert(UiStrings.EdA());
            else
                xClsMain.ShowErrorAlert(UiStrings.Eib());
        }

        // ── BackgroundWorker: Save ────────────────────────────────────────
        private void bgwSave_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isNewRecord = (bool)e.Argument;
            try
            {
                if (!xRole.xClsDb.CheckConn()) { errType = 1; return; }
                if (isNewRecord)
                {
                    // Both branches run a duplicate check first and stop with errType 3 before any
                    // write.
                    if (xRole.IsDuplicateForInsert())
                    {
                        errType = 3;
                        return;
                    }
                    xRole.Insert();
                }
                else
                {
                    if (xRole.IsDuplicateForUpdate())
                    {
                        errType = 3;
                        return;
                    }
                    xRole.Update();
                }
                // Refreshes Dt_Get after the write; the completion handler still starts a full
                // load, which also rebuilds the lookup and the inherit list.
                xRole.Data_Get();
                errType = 0;
            }
            catch (MySqlException ex)
            {
                MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security,
                    UiStrings.EiC(),
                    UiStrings.aIL(), UiStrings.aIL(), isNewRecord ? UiStrings.EiD() : UiStrings.Eic(), null,
                    UiStrings.cHT(), xRole.RoleID.ToString(), MelroliaErrorSeverity.Error);
                // A database exception and any other exception are logged with different texts,
                // but both reach the UI as code 2.
                errType = 2;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security,
                    UiStrings.Eid(),
                    UiStrings.aIL(), UiStrings.aIL(), isNewRecord ? UiStrings.Eie() : UiStrings.EiE(), null,
                    UiStrings.cHT(), xRole.RoleID.ToString(), MelroliaErrorSeverity.Error);
                errType = 2;
            }
        }

        private void bgwSave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (errType == 0)
            {
                // isNew still holds the mode of this save here, so the insert or update message is
                // chosen correctly; it is reset only below.
                xClsMain.ShowAlert(isNew ? UiStrings.Eif() : UiStrings.EiF());
                if (!bgwLoad.IsBusy)
                    bgwLoad.RunWorkerAsync();
                // After a successful save the form returns to insert mode with empty fields,
                // whichever mode the save used.
                isNew = true;
                _surface.SetNameText(UiStrings.EmptyValueText());
                _surface.SetSystemChecked(false);
                _surface.SetInheritSelection(null);
            }
            else if (errType == 1)
                xClsMain.ShowErrorAlert(UiStrings.EdA());
            else if (errType == 3)
                xClsMain.ShowValidationAlert(UiStrings.EiG());
            else
                xClsMain.ShowErrorAlert(UiStrings.Eig());
        }

        // ── BackgroundWorker: Delete ──────────────────────────────────────
        private void bgwDelete_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xRole.xClsDb.CheckConn()) { errType = 1; return; }
                _deleteRefusalReason = null;
                bool deleted = xRole.Delete();
                xRole.Data_Get();
                // A false return from Delete without an exception is reported like an error, as
                // code 2.
                errType = deleted ? (sbyte)0 : (sbyte)2;
            }
            catch (InvalidOperationException validationEx) when (MelroliaErrorHandling.IsUserFacingValidation(validationEx))
            {
                // Only InvalidOperationException instances accepted by IsUserFacingValidation land
                // here. Their message is shown to the user unchanged, and nothing is logged.
                _deleteRefusalReason = validationEx.Message;
                errType = 4;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security,
                    UiStrings.EiH(),
                    UiStrings.aIL(), UiStrings.aIL(), UiStrings.Eih(), null,
                    UiStrings.cHT(), xRole.RoleID.ToString(), MelroliaErrorSeverity.Error);
                errType = 2;
            }
        }

        private void bgwDelete_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The role id on xRole now belongs to the delete target, so the form returns to insert mode.
            isNew = true;
            _surface.SetNameText(UiStrings.EmptyValueText());
            _surface.SetSystemChecked(false);
            _surface.SetInheritSelection(null);
            if (errType == 0)
            {
                xClsMain.ShowAlert(UiStrings.EiI());
                if (!bgwLoad.IsBusy)
                    bgwLoad.RunWorkerAsync();
            }
            else if (errType == 1)
                xClsMain.ShowErrorAlert(UiStrings.EdA());
            else if (errType == 4)
                xClsMain.ShowValidationAlert(_deleteRefusalReason ?? UiStrings.Eih());
            else
                xClsMain.ShowErrorAlert(UiStrings.Eii());
        }

        // ── BackgroundWorker: Populate detail from grid double-click ──────
        private void _onWpfRowDoubleClicked(object sender, int roleId)
        {
            // Ignored while any writing or loading worker is busy, so the shared xRole.RoleID is
            // not changed under a running worker.
            if (bgwEdit.IsBusy || bgwSave.IsBusy || bgwDelete.IsBusy)
                return;
            xRole.RoleID = roleId;
            bgwEdit.RunWorkerAsync();
        }

        private void bgwEdit_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (!xRole.xClsDb.CheckConn()) { errType = 1; return; }
                xRole.Data_Get_WithID();
                errType = 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Security,
                    UiStrings.EiJ(),
                    UiStrings.aIL(), UiStrings.aIL(), UiStrings.Eij(), null,
                    UiStrings.cHT(), xRole.RoleID.ToString(), MelroliaErrorSeverity.Error);
                errType = 2;
            }
        }

        private void bgwEdit_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A successful call that returns no rows falls through to the final branch and shows
            // the same error as an exception.
            if (errType == 0 && xRole.Dt_Get_WithID.Rows.Count > 0)
            {
                DataRow row = xRole.Dt_Get_WithID.Rows[0];
                // The loaded role becomes the update target: the next save takes the update path
                // with the RoleID set by the double-click.
                isNew = false;
                _surface.SetNameText(row[UiStrings.tu()].ToString());
                _surface.SetSystemChecked(row[UiStrings.bxT()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.bxT()]));
                _surface.SetInheritSelection(row[UiStrings.Eia()] != DBNull.Value
                    ? Convert.ToInt32(row[UiStrings.Eia()])
                    : (int?)null);
            }
            else if (errType == 1)
                xClsMain.ShowErrorAlert(UiStrings.EiK());
            else
                xClsMain.ShowErrorAlert(UiStrings.Eik());
        }

        // ── Dispose ───────────────────────────────────────────────────────
        protected override void Dispose(bool disposing)
        {
            // Managed resources, including the WPF host, are released only on an explicit dispose,
            // not on the finalizer path.
            if (disposing)
            {
                ReleaseWpfSurface();
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ══════════════════════════════════════════════════════════════════
        // Designer-generated code
        // ══════════════════════════════════════════════════════════════════

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1024, 620);
            MinimumSize = new System.Drawing.Size(860, 520);
            Name = UiStrings.aIL();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Text = UiStrings.EIv();
            ResumeLayout(false);
        }
    }
}
