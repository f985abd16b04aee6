/*
 * Shows a small fixed dialog with the invoice totals level, the touch input flag and the unified
 * surface flag. The constructor reads all three from DaqiqInvoicePaymentSettingsRepository into
 * the controls. OK writes them back and closes, and closing the dialog any other way saves
 * nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// The invoice screen's payment settings: totals level, touch input and the unified surface,
    /// read from and written to DaqiqInvoicePaymentSettingsRepository. OK saves and closes.
    /// </summary>
    public class FrmInvoicePaymentSettingsPopup : XtraForm
    {
        private readonly ComboBox _cmbTotalsLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly CheckBox _chkTouchInput = new CheckBox { Text = nameof(DaqiqInvoicePaymentSettingsRepository.GetTouchInputMode), Dock = DockStyle.Top };
        private readonly CheckBox _chkUnifiedSurface = new CheckBox { Text = nameof(DaqiqInvoicePaymentSettingsRepository.GetUseUnifiedSurface), Dock = DockStyle.Top };
        private readonly Button _btnOk = new Button { Text = nameof(DialogResult.OK), Dock = DockStyle.Bottom };

        public bool IsDarkMode { get; set; }

        public FrmInvoicePaymentSettingsPopup()
        {
            Text = nameof(FrmInvoicePaymentSettingsPopup);
            ClientSize = new Size(360, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            foreach (DaqiqInvoiceTotalsLevel level in Enum.GetValues(typeof(DaqiqInvoiceTotalsLevel)))
                _cmbTotalsLevel.Items.Add(level);
            // The combo holds the enum values themselves, so SelectedItem can be set from the
            // stored level and read back with a type test. A stored value that is not among them
            // leaves nothing selected, and OK then skips saving the level.
            _cmbTotalsLevel.SelectedItem = DaqiqInvoicePaymentSettingsRepository.GetTotalsLevel();
            _chkTouchInput.Checked = DaqiqInvoicePaymentSettingsRepository.GetTouchInputMode();
            _chkUnifiedSurface.Checked = DaqiqInvoicePaymentSettingsRepository.GetUseUnifiedSurface();
            _btnOk.Click += OnOkClick;
            AcceptButton = _btnOk;
            // WinForms docks from the last-added control backwards. The OK button therefore takes
            // the bottom first, then the combo takes the top strip, and the touch check box and
            // then the unified check box stack beneath it.
            Controls.Add(_chkUnifiedSurface);
            Controls.Add(_chkTouchInput);
            Controls.Add(_cmbTotalsLevel);
            Controls.Add(_btnOk);
        }

        /// <summary>
        /// IsDarkMode is read only here, so it must be set before the form is shown. Changing it
        /// later has no effect.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsDarkMode)
            {
                BackColor = Color.FromArgb(37, 37, 38);
                ForeColor = Color.Gainsboro;
            }
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            if (_cmbTotalsLevel.SelectedItem is DaqiqInvoiceTotalsLevel level)
                DaqiqInvoicePaymentSettingsRepository.SetTotalsLevel(level);
            DaqiqInvoicePaymentSettingsRepository.SetTouchInputMode(_chkTouchInput.Checked);
            DaqiqInvoicePaymentSettingsRepository.SetUseUnifiedSurface(_chkUnifiedSurface.Checked);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
