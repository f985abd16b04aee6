/*
 * A Windows Forms dialog that hosts a WPF share panel through an ElementHost and turns the panel's
 * Confirmed and Cancelled events into a DialogResult. On confirmation it copies the panel's
 * recipients and message into its own properties, so callers should read them only after
 * ShowDialog returns OK. Escape and Ctrl+Enter are handled at form level. When the form closes,
 * the host is detached from the panel and disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;

namespace ProjectReports
{
    /// <summary>
    /// غلاف Windows Forms فقط؛ كل الواجهة والتفاعل في <see cref="WhatsAppSharePanel"/> (WPF).
    /// </summary>
    internal sealed class ShareDialog : XtraForm
    {
        private ElementHost _host;
        private WhatsAppSharePanel _surface;

        /// <summary>
        /// Stays an empty list unless OnConfirmed runs. A cancelled dialog therefore reports no
        /// recipients and an empty Message.
        /// </summary>
        public List<string> Recipients { get; private set; } = new List<string>();
        public string Message { get; private set; } = string.Empty;

        public ShareDialog(string title, string accountName, string phone, string message, string fileName = null, string templateName = null, Func<string> ensurePdf = null)
        {
            Text = string.IsNullOrWhiteSpace(title) ? Localization2.UiStrings.ENp() : title;
            Name = Localization2.UiStrings.JQh();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ControlBox = true;
            ShowInTaskbar = false;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            // Client size starts at 820x740 and can shrink only to the 700x640 minimum, because
            // the form is sizable.
            ClientSize = new Size(820, 740);
            MinimumSize = new Size(700, 640);
            // KeyPreview lets the form see key presses before the focused child control does,
            // which HandleKeyDown depends on.
            KeyPreview = true;
            RalveDor.Models.DaqiqAppIcon.Apply(this);

            // The panel receives ensurePdf unchanged, so it can ask the caller for the PDF path on
            // demand.
            _surface = new WhatsAppSharePanel(accountName, phone, message, fileName, templateName, ensurePdf);
            _surface.Confirmed += OnConfirmed;
            _surface.Cancelled += OnCancelled;

            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            KeyDown += HandleKeyDown;
            FormClosed += HandleFormClosed;
        }

        private void OnConfirmed()
        {
            // The values are copied before Close, so they remain available to the caller after the
            // dialog has closed.
            Recipients = _surface.Recipients;
            Message = _surface.Message;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnCancelled()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            // Ctrl+Enter asks the panel to submit. The form does not close here; it closes only if
            // the panel then raises Confirmed.
            if (e.KeyCode == Keys.Return && e.Control)
            {
                e.Handled = true;
                _surface.Submit();
            }
        }

        private void HandleFormClosed(object sender, FormClosedEventArgs e)
        {
            // The field is cleared before the host is disposed, so a repeated FormClosed call
            // finds null and returns early.
            ElementHost host = _host;
            _host = null;
            if (host == null || host.IsDisposed)
            {
                return;
            }

            // The WPF child is detached before the host is disposed.
            host.Child = null;
            host.Dispose();
        }
    }
}
