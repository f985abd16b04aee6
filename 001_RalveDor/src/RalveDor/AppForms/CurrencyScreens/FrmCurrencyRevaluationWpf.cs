/*
 * Hosts a WPF currency revaluation surface inside a DevExpress form through an ElementHost, and
 * feeds the surface permission flags and dialog callbacks. The constructor reads the permission
 * record to work out the edit and delete flags. It hands the surface callbacks for yes/no
 * confirmation, for action authorization that falls back to a supervisor PIN, and for text input.
 * View rights are checked only when the form is shown, so a denied user closes the form before the
 * surface is initialized. On close the surface is detached and the host disposed.
 */
using System;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.CurrencyScreens
{
    /// <summary>
    /// شاشة إعادة تقييم الأرصدة بالعملة الأجنبية (WPF داخل XtraForm مع ElementHost).
    /// </summary>
    public class FrmCurrencyRevaluationWpf : XtraForm
    {
        private ElementHost _host;
        private CurrencyRevaluationWpfSurface _surface;
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmCurrencyRevaluation";

        /// <summary>
        /// Looks the record up on first use and caches it; if the lookup returns null, nothing is
        /// cached and each later access repeats the lookup.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));
        public FrmCurrencyRevaluationWpf()
        {
            Name = PermissionKey;
            Text = "إعادة تقييم الأرصدة بالعملة الأجنبية";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1180, 700);
            WindowState = System.Windows.Forms.FormWindowState.Normal;

            // RequireSupervisorEdit alone is enough to enable editing, but such a user is still
            // sent to the supervisor PIN check by the authorization callback below.
            bool canEdit = PR != null && (PR.CanPost || PR.CanApprove || PR.CanClosePeriod || PR.RequireSupervisorEdit);
            bool canDelete = PR != null && (PR.CanVoid || PR.CanDelete);
            _surface = new CurrencyRevaluationWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                canEdit,
                (title, body) =>
                    MessageBox.Show(
                        this,
                        body,
                        title,
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes,
                actionTag =>
                {
                    // Post, approve or close-period rights authorize the action at once; anyone
                    // else, including users whose edit right comes only from
                    // RequireSupervisorEdit, must pass the supervisor PIN check for that action
                    // tag.
                    if (PR != null && (PR.CanPost || PR.CanApprove || PR.CanClosePeriod))
                        return true;

                    return AppForms.UserAndLogin.FrmSupervisorPin.Require(actionTag, this);
                },
                canDelete,
                (prompt, defaultResponse) =>
                {
                    var args = new XtraInputBoxArgs
                    {
                        Owner = this,
                        Caption = "إعادة التقييم",
                        Prompt = prompt,
                        DefaultButtonIndex = 0,
                        DefaultResponse = defaultResponse ?? string.Empty
                    };
                    object result = XtraInputBox.Show(args);
                    // A null result means the box was cancelled, and null is passed back so the
                    // surface can tell cancelling apart from an answer.
                    if (result == null)
                        return null;
                    string text = Convert.ToString(result);
                    // A blank answer falls back to the default, or to empty when the default is
                    // null; an answer of "  5 " comes back as "5".
                    return string.IsNullOrWhiteSpace(text)
                        ? (defaultResponse ?? string.Empty)
                        : text.Trim();
                });

            _host = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);

            FormClosed += HandleFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            try
            {
                // The surface already exists at this point, but without view rights
                // InitializeSurface is never reached.
                if (PR == null || !PR.CanView)
                {
                    MessageBox.Show(this, Resources.MessageTranslations.AccessDenied, Resources.MessageTranslations.Permission, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    Close();
                    return;
                }

                // Clears both the WinForms wait cursor and any WPF override cursor before the
                // surface loads.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;

                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the form stays open even when
                // initialization fails.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "FrmCurrencyRevaluationWpf.OnShown", Name, null, "تعذر تهيئة شاشة إعادة التقييم", null, null, null, DaqiqErrorSeverity.Error);
            }
        }
        private void HandleFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Detaches the WPF surface before the host is disposed; setting the field to null
                // makes any later call skip this block.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
