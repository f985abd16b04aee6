/*
 * WinForms host for the WPF account editor surface. The form is used either as a modal dialog or
 * as a maximized tab in the application shell. The constructor builds the surface with the current
 * account-form permission and wires its save and close events to this form. OnShown loads the
 * surface in new mode, using a parent ID, or in edit mode, using an account ID. The static helpers
 * check add or edit rights before creating a form. Closing is vetoed while the surface reports it
 * cannot close, and the host is detached and disposed once the form has closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RalveDor;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using DevExpress.XtraEditors;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts.WpfNative
{
    public sealed class FrmAccountEditorWpf : XtraForm
    {
        private readonly bool _isNew;
        /// <summary>
        /// Holds the parent account ID when _isNew is true and the edited account's ID otherwise.
        /// </summary>
        private readonly int _refId;
        private System.Windows.Forms.Integration.ElementHost _host;
        private AccountEditorWpfSurface _surface;
        /// <summary>
        /// Latches true on the first save and is never reset, so a later cancel still reports that
        /// something was saved.
        /// </summary>
        private bool _savedAnything;

        public bool SavedAnything => _savedAnything;
        public event Action AccountSaved;

        public FrmAccountEditorWpf(bool isNew, int refId)
        {
            _isNew = isNew;
            _refId = refId;
            Text = isNew ? "ثبت حساب جدید" : "ویرایش حساب";
            Name = "frmAccountEditorWpf";
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(860, 620);
            KeyPreview = true;

            DaqiqAppIcon.Apply(this);

            // The permission is fetched again here so that a form constructed directly still hands
            // the surface the current rights.
            var permission = PermissionService.For(RalveDor.Models.DaqiqPermissionForms.frmAccounts);
            _surface = new AccountEditorWpfSurface(permission);
            _surface.Saved += () => {
                _savedAnything = true;
                AccountSaved?.Invoke();
            };
            // Goes through Close, so the FormClosing veto below still applies.
            _surface.CloseRequested += () => Close();

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            DaqiqUnsavedMark.Bind(this, _surface.Tracker);

            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // The null check is needed because FormClosed clears _surface.
            FormClosing += (_, e) => { if (_surface != null && !_surface.CanClose()) e.Cancel = true; };
            FormClosed += (_, args) =>
            {
                // Guards against running the teardown twice. The child is detached before Dispose
                // so the WPF surface is released from the host first.
                if (_host == null) return;
                _host.Child = null;
                _host.Dispose();
                _host = null;
                _surface = null;
            };
        }

        /// <summary>
        /// Loading waits until the window is shown. The try/catch is needed because an exception
        /// escaping an async void method is not returned to any caller, so failures are reported
        /// here and then the form is closed.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                if (_isNew)
                {
                    await _surface.InitializeNewAsync(_refId);
                }
                else
                {
                    await _surface.InitializeEditAsync(_refId);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.ShowErrorAlert(ex, "ویرایش حساب", this, DaqiqErrorCategory.Ui, "حساب");
                Close();
            }
        }

        /// <summary>
        /// Switches from dialog sizing to tab hosting: manual position, no minimum size, and
        /// maximized.
        /// </summary>
        public void ConfigureAsMdiChild()
        {
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = true;
            MaximizeBox = true;
            MinimumSize = Size.Empty;
            WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Returns null after showing a warning when the add right is missing, so callers must
        /// check for null.
        /// </summary>
        public static FrmAccountEditorWpf CreateNewTab(int parentId)
        {
            var permission = PermissionService.For(RalveDor.Models.DaqiqPermissionForms.frmAccounts);
            if (permission == null || !permission.CanAdd) { MessageBox.Show("شما مجوز ثبت حساب جدید را ندارید.", "مجوز دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            var form = new FrmAccountEditorWpf(isNew: true, refId: parentId);
            form.ConfigureAsMdiChild();
            return form;
        }

        /// <summary>
        /// An account ID of zero or less is rejected before permissions are checked. A non-blank
        /// title is trimmed and appended to the caption.
        /// </summary>
        public static FrmAccountEditorWpf CreateEditTab(int accountId, string accountTitle = null)
        {
            if (accountId <= 0) { MessageBox.Show("حساب انتخاب نشده", "مجوز دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            var permission = PermissionService.For(RalveDor.Models.DaqiqPermissionForms.frmAccounts);
            if (permission == null || !permission.CanEdit) { MessageBox.Show("شما مجوز ویرایش حساب را ندارید.", "مجوز دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            var form = new FrmAccountEditorWpf(isNew: false, refId: accountId);
            if (!string.IsNullOrWhiteSpace(accountTitle)) form.Text = "ویرایش حساب — " + accountTitle.Trim();
            form.ConfigureAsMdiChild();
            return form;
        }

        /// <summary>
        /// Tries the shell tab first; if the shell declines, the form is shown modally and disposed
        /// afterwards by the using block.
        /// </summary>
        public static void OpenNewInTabOrDialog(IWin32Window owner, int parentId, Action onSaved = null)
        {
            var form = CreateNewTab(parentId);
            if (form == null) return;
            if (onSaved != null) form.AccountSaved += onSaved;
            if (DaqiqScreenHostPolicy.TryOpenInShell(form, owner, RalveDor.Models.DaqiqPermissionForms.frmAccounts))
                return;
            using (form) form.ShowDialog(owner);
        }

        public static void OpenEditInTabOrDialog(IWin32Window owner, int accountId, string accountTitle = null, Action onSaved = null)
        {
            var form = CreateEditTab(accountId, accountTitle);
            if (form == null) return;
            if (onSaved != null) form.AccountSaved += onSaved;
            // The shell key includes the account ID, so account 42 uses "accounts-native-wpf-42"
            // and each account gets a distinct key, while new-account tabs share the
            // permission-form key.
            if (DaqiqScreenHostPolicy.TryOpenInShell(form, owner, "accounts-native-wpf-" + accountId))
                return;
            using (form) form.ShowDialog(owner);
        }

        /// <summary>
        /// Always modal and keeps dialog sizing, because ConfigureAsMdiChild is not called; returns
        /// whether any save happened while the dialog was open.
        /// </summary>
        public static bool ShowNew(IWin32Window owner, int parentId)
        {
            var permission = PermissionService.For(RalveDor.Models.DaqiqPermissionForms.frmAccounts);
            if (permission == null || !permission.CanAdd)
            {
                MessageBox.Show("شما مجوز ثبت حساب جدید را ندارید.", "مجوز دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            using (var form = new FrmAccountEditorWpf(isNew: true, refId: parentId))
            {
                form.ShowDialog(owner);
                return form.SavedAnything;
            }
        }

        /// <summary>
        /// Same checks and return rule as CreateEditTab and ShowNew, but always shown as a modal
        /// dialog.
        /// </summary>
        public static bool ShowEdit(IWin32Window owner, int accountId)
        {
            if (accountId <= 0)
            {
                MessageBox.Show("حساب انتخاب نشده", "مجوز دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var permission = PermissionService.For(RalveDor.Models.DaqiqPermissionForms.frmAccounts);
            if (permission == null || !permission.CanEdit)
            {
                MessageBox.Show("شما مجوز ویرایش حساب را ندارید.", "مجوز دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            using (var form = new FrmAccountEditorWpf(isNew: false, refId: accountId))
            {
                form.ShowDialog(owner);
                return form.SavedAnything;
            }
        }
    }
}
