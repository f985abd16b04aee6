/*
 * Lets a cashier open a new POS shift through a borderless WPF panel hosted in a WinForms dialog.
 * On load it builds the panel and fills in the user, cash box, time and an opening amount of zero,
 * disabling opening when that user and cash box already have an open shift. On show it checks the
 * open rights again and closes at once without them. Opening validates the ids and the amount,
 * creates the shift through the shift service, then sets OpenedShiftId and an OK result; a flag
 * blocks a second request while one is running.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Threading;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppReports.Report;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;
using ItemEditor;

namespace RalveDor.AppForms.Invoice
{
    public class FrmPosShiftOpenDialog : XtraForm
    {
        private ElementHost _host;
        private OpenCashPanel _surface;
        /// <summary>
        /// True while OpenShift runs; a second open request in that time is ignored.
        /// </summary>
        private bool _opening;
        private System.ComponentModel.IContainer components;

        // Host state passed in by the caller.
        public bool IsDarkMode { get; set; }

        /// <summary>
        /// Values above 0 override the configured current user and default cash box; 0 or less
        /// falls back to those settings.
        /// </summary>
        public int CurrentUserID { get; set; }
        public int MainCashBoxID { get; set; }

        // Outputs.
        public long OpenedShiftId { get; private set; }

        public FrmPosShiftOpenDialog()
        {
            InitializeComponent();
            // The dialog body is right-to-left (Arabic) WPF; mirror the host
            // to match.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        // Builds the WPF surface and fills in the defaults when the form loads.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Defaults are loaded only when the surface was built; on failure the dialog is
            // already queued to close.
            if (!InitializeWpfSurface()) return;
            LoadDefaults();
        }

        /// <summary>
        /// Passes with the view right on the shift form, or with the view right on the shift center
        /// plus its add or approve right.
        /// </summary>
        private static bool CanOpenShifts()
        {
            if (PermissionService.For(Tables.FrmPosShift).CanView) return true;
            PermissionRecord centerPermission = PermissionService.For(Tables.FrmPosShiftCenter);
            return centerPermission.CanView && (centerPermission.CanAdd || centerPermission.CanApprove);
        }

        #region WPF surface

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Checked here and again in OpenShift. Without the rights it shows the standard
            // permission notice, sets Cancel and posts Close so the close runs after OnShown
            // returns.
            if (!CanOpenShifts())
            {
                PermissionUI.EnsureCanView(Tables.FrmPosShift, this);
                DialogResult = DialogResult.Cancel;
                BeginInvoke(new Action(Close));
                return;
            }
            // Focus goes to the host first, then the panel queues its own focus.
            if (_host != null && !_host.IsDisposed) _host.Select();
            _surface?.QueueFocus();
        }

        private bool InitializeWpfSurface()
        {
            try
            {
                // IsDarkMode must be set before the dialog loads, because the theme and backdrop
                // are chosen here once.
                _surface = new OpenCashPanel(ThemePalette.ForMode(IsDarkMode), this);
                _surface.OpenRequested += OpenShift;
                _surface.CancelRequested += CancelDialog;
                _surface.DragRequested += StartDrag;
                // Match the host form to the WPF surface backdrop.
                BackColor = IsDarkMode ? System.Drawing.Color.FromArgb(18, 22, 25) : System.Drawing.Color.FromArgb(246, 248, 252);
                _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
                Controls.Add(_host);
                FormClosed += OnFormClosedReleaseWpf;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftOpenDialog.InitializeWpfSurface", Tables.FrmPosShift, null,
                    "Initialize WPF native POS shift-open surface", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, ApplicationDefaults.AppName, "تعذر تهيئة واجهة فتح الوردية الأصلية.", null, ex);
                // Close is posted rather than called because this runs inside OnLoad.
                BeginInvoke(new Action(Close));
                return false;
            }
        }

        /// <summary>
        /// Unhooks the three handlers and detaches the panel before disposing the host.
        /// </summary>
        private void OnFormClosedReleaseWpf(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.OpenRequested -= OpenShift;
                _surface.CancelRequested -= CancelDialog;
                _surface.DragRequested -= StartDrag;
            }
            if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
            _surface = null;
        }

        private void StartDrag()
        {
            UiFactory.StartWindowDrag(this);
        }

        private void LoadDefaults()
        {
            try
            {
                // Uses the same user and cash-box fallbacks as OpenShift, so the panel shows the
                // pair that will be opened.
                int userId = CurrentUserID > 0 ? CurrentUserID : global::App.AppSettings2.Default.CurrentUserID;
                int cashBoxId = MainCashBoxID > 0 ? MainCashBoxID : global::App.AppSettings2.Default.AccCashBoxID;
                _surface.SetSessionInfo(
                    PosShiftReconciliationService.ResolveUserName(userId),
                    PosShiftReconciliationService.ResolveAccountName(cashBoxId),
                    MelroliaFormats.FormatDateTime(DateTime.Now));
                _surface.OpeningCashText = UiFactory.FormatDecimal(0m);
                _surface.NotesText = string.Empty;

                // An open shift for this pair disables opening and points the user to the shift
                // center; otherwise opening is enabled.
                PosShiftInfo current = PosShiftService.GetCurrentOpenShift(userId, cashBoxId, 0);
                if (current != null && current.ShiftID > 0)
                {
                    _surface.SetHint("توجد وردية مفتوحة بالفعل لهذا الموظف والصندوق. افتحها أو أغلقها من مركز الورديات بدلاً من إنشاء وردية جديدة.");
                    _surface.OpenEnabled = false;
                }
                else
                {
                    _surface.SetHint("سيتم فتح وردية جديدة عند تأكيد البيانات.");
                    _surface.OpenEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "Invoice.FrmPosShiftOpenDialog.LoadDefaults", Tables.FrmPosShift, null,
                    "Load WPF shift-open dialog defaults", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                // On failure only the hint changes; the open button keeps its current state.
                _surface?.SetHint("تعذر تحميل البيانات الافتراضية.");
            }
        }

        #endregion

        private void OpenShift()
        {
            // Ignores requests while one is in progress or after the panel was released.
            if (_opening || _surface == null) return;
            if (!CanOpenShifts())
            {
                PermissionUI.EnsureCanView(Tables.FrmPosShift, this);
                return;
            }
            // The flag and the disabled button are reset in finally, so each early return below
            // re-enables opening.
            _opening = true;
            _surface.OpenEnabled = false;

            try
            {
                int userId = CurrentUserID > 0 ? CurrentUserID : global::App.AppSettings2.Default.CurrentUserID;
                int cashBoxId = MainCashBoxID > 0 ? MainCashBoxID : global::App.AppSettings2.Default.AccCashBoxID;
                string notes = _surface.NotesText ?? string.Empty;

                // Both ids must be positive after fallback; the dialog stays open so the user can
                // fix the settings or cancel.
                if (userId <= 0 || cashBoxId <= 0)
                {
                    MelroliaDialogs.Warn(this, ApplicationDefaults.AppName, "المستخدم أو الصندوق غير محدد." + Environment.NewLine + "حدد قيم التشغيل الأساسية للنظام.");
                    return;
                }

                decimal openingCash;
                // The text is parsed by UiFactory; a parse failure or a negative amount shows an
                // error on the cash field, while zero is allowed.
                if (!UiFactory.TryParseAmount(_surface.OpeningCashText, out openingCash))
                {
                    _surface.ShowCashError("قيمة الافتتاح ليست رقماً صحيحاً.");
                    return;
                }
                if (openingCash < 0m)
                {
                    _surface.ShowCashError("قيمة الافتتاح يجب ألا تكون سالبة.");
                    return;
                }

                OpenedShiftId = PosShiftService.CreateNewShift(userId, cashBoxId, openingCash, notes, true);
                // A result of 0 or less counts as not opened, and the dialog stays open.
                if (OpenedShiftId <= 0)
                {
                    MelroliaDialogs.Warn(this, ApplicationDefaults.AppName, "لم يتم فتح الوردية." + Environment.NewLine + "قد تكون الوردية موجودة بالفعل أو يوجد خطأ في الاتصال بالبيانات.");
                    return;
                }

                // Setting OK closes the modal dialog, with OpenedShiftId holding the new id.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business,
                    "Invoice.FrmPosShiftOpenDialog.OpenShift", Tables.FrmPosShift, null,
                    "Open POS shift", suggestedFix: null,
                    entityName: null, entityRef: null, MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, ApplicationDefaults.AppName,
                    MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر فتح الوردية.", MelroliaErrorCategory.Business),
                    "إذا استمر القلق بشأن النظام حاول الاتصال بفريق الدعم الفني.", ex);
            }
            finally
            {
                _opening = false;
                // Only a non-OK outcome re-enables the button, so a successful open cannot be
                // requested again while the dialog closes.
                if (DialogResult != DialogResult.OK && _surface != null) _surface.OpenEnabled = true;
            }
        }

        /// <summary>
        /// Setting Cancel closes the modal dialog without creating a shift.
        /// </summary>
        private void CancelDialog() { DialogResult = DialogResult.Cancel; }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #region Form Designer generated code

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // FrmPosShiftOpenDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(560, 540);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmPosShiftOpenDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "فتح وردية";
            ResumeLayout(false);
        }
        #endregion
    }
}
