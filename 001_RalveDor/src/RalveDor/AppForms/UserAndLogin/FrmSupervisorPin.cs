/*
 * A modal dialog showing a reason and asking for a supervisor password. OK passes the typed text
 * to the form's User object. On success it records the approver's id and display name and closes
 * with OK. On failure it shows the refusal text and clears the box for another try. The static
 * helpers build the dialog, show it, dispose of it and return whether approval was given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.UserAndLogin
{
    /// <summary>
    /// طلب كلمة مرور المشرف قبل العمليات الحساسة. يتحقق عبر User.TryLoadSupervisorByPassword
    /// (BCrypt على مستخدمي دور المشرف + MelroliaLoginThrottle.SupervisorKey). لا كلمة افتراضية.
    /// </summary>
    public class FrmSupervisorPin : XtraForm
    {
        /// <summary>
        /// The check loads this object. Its UserID, FullName and UserName are read only after a
        /// successful check.
        /// </summary>
        private readonly User xUser = new User();
        private readonly LabelControl LblReason = new LabelControl();
        private readonly TextEdit TxtPin = new TextEdit();
        private readonly LabelControl LblError = new LabelControl();
        private readonly SimpleButton BtnOk = new SimpleButton();
        private readonly SimpleButton BtnCancel = new SimpleButton();

        /// <summary>
        /// These stay 0 and null until a check succeeds.
        /// </summary>
        public int ApproverUserId { get; private set; }
        public string ApproverName { get; private set; }

        public FrmSupervisorPin(string reason)
        {
            Text = "موافقة المشرف";
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 190);

            // A null reason is shown as an empty label.
            LblReason.Text = reason ?? string.Empty;
            LblReason.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            LblReason.SetBounds(12, 12, 396, 70);
            TxtPin.Properties.UseSystemPasswordChar = true;
            TxtPin.SetBounds(12, 90, 396, 24);
            LblError.ForeColor = Color.Firebrick;
            LblError.SetBounds(12, 118, 396, 22);
            BtnOk.Text = "موافق";
            BtnOk.SetBounds(228, 148, 90, 30);
            BtnOk.Click += BtnOk_Click;
            BtnCancel.Text = "إلغاء";
            // Cancel closes the dialog through its DialogResult with no handler. Escape does the
            // same through CancelButton.
            BtnCancel.DialogResult = DialogResult.Cancel;
            BtnCancel.SetBounds(318, 148, 90, 30);

            Controls.AddRange(new Control[] { LblReason, TxtPin, LblError, BtnOk, BtnCancel });
            // Enter runs BtnOk_Click. OK has no DialogResult of its own, so the form closes only
            // when the handler sets one.
            AcceptButton = BtnOk;
            CancelButton = BtnCancel;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            string refusal;
            if (xUser.TryLoadSupervisorByPassword(TxtPin.Text, out refusal))
            {
                ApproverUserId = xUser.UserID;
                // The display name falls back to the login name when the full name is blank.
                ApproverName = string.IsNullOrWhiteSpace(xUser.FullName) ? xUser.UserName : xUser.FullName;
                DialogResult = DialogResult.OK;
                return;
            }
            // The refusal from the check takes precedence, and a fixed message is used only when
            // the check gives none.
            LblError.Text = refusal ?? "كلمة مرور المشرف غير صحيحة.";
            // The typed password is cleared after each failure, so a retry starts empty.
            TxtPin.Text = string.Empty;
            TxtPin.Focus();
        }

        public static bool Require(string reason, IWin32Window owner = null)
        {
            // Discards the approver, leaving only the yes/no answer.
            return RequireWithApprover(reason, owner, out _, out _);
        }

        public static bool RequireWithApprover(string reason, IWin32Window owner, out int approverId, out string approverName)
        {
            // The out values are set first, so a cancelled dialog returns 0 and null.
            approverId = 0;
            approverName = null;
            // The properties are read inside the using block, before the form is disposed.
            using (var frm = new FrmSupervisorPin(reason))
            {
                if (frm.ShowDialog(owner) != DialogResult.OK)
                    return false;
                approverId = frm.ApproverUserId;
                approverName = frm.ApproverName;
                return true;
            }
        }
    }
}
