/*
 * Hosts a WPF contract-templates surface inside a DevExpress WinForms form through an ElementHost
 * that fills the client area. The constructor builds the surface and host; if either throws, the
 * error is logged and shown, and the form stays open without them. When the form is first shown it
 * fetches the permission record, closes if viewing is not allowed or no surface was built, and
 * otherwise initializes the surface. Closing the form detaches and disposes the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using PermissionRecord = RalveDor.Permission.PermissionRecord;
namespace RalveDor.AppForms.Contracts
{
    public class FrmContractTemplatesWpfHost : XtraForm
    {
        private ElementHost    _host;
        private ContractTemplatesWpfSurface     _surface;
        private const  string  PermissionKey = "FrmContractTemplates";
        private PermissionRecord _pr;
        /// <summary>
        /// Fetches the record on first read and caches it; a null result is fetched again on the
        /// next read.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(PermissionKey));

        public FrmContractTemplatesWpfHost()
        {
            Name            = PermissionKey;
            Text            = "ШҐШЇШ§Ш±Ш© Щ‚Щ€Ш§Щ„ШЁ Ш§Щ„Ш№Щ‚Щ€ШЇ";
            RightToLeft     = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition   = FormStartPosition.Manual;
            ClientSize      = new Size(1280, 760);
            WindowState     = FormWindowState.Normal;
            MelroliaAppIcon.Apply(this);

            try
            {
                // The surface is built before the host so the host can take it as its child in one
                // step.
                _surface = new ContractTemplatesWpfSurface(this);
                _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FORM_BUILD_FAILED",
                    PermissionKey,
                    null,
                    "ШЁЩ†Ш§ШЎ Щ†Щ…Щ€Ш°Ш¬ Щ‚Щ€Ш§Щ„ШЁ Ш§Щ„Ш№Щ‚Щ€ШЇ.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.Error(this, "Ш®Ш·ШЈ",
                    "ШЁЩ†Ш§ШЎ Щ†Щ…Щ€Ш°Ш¬ Щ‚Щ€Ш§Щ„ШЁ Ш§Щ„Ш№Щ‚Щ€ШЇ.",
                    "ШЄШ№Ш°Ш± ШЄШ¬Щ‡ЩЉШІ Ш§Щ„ЩљЩ†ЩЉШ©.", null);
            }

            // Registered outside the try so cleanup runs even when the host was never created.
            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Refetches on each show so the check below uses a current record rather than an
                // older cached one.
                _pr = PermissionService.For(PermissionKey);
                if (PR == null || !PR.CanView)
                {
                    MelroliaDialogs.Warn(this, "ШµЩ„Ш§Ш­ЩЉШ©", "Щ„Ш§ ШЄЩ…Щ„Щѓ ШµЩ„Ш§Ш­ЩЉШ§ШЄ Ш§Щ„Ш§Ш·Щ„Ш§Ш№.", null);
                    Close(); return;
                }
                // Reached when the constructor failed before assigning the surface.
                if (_surface == null) { Close(); return; }
                // Runs only after the permission check passes.
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "FORM_INIT_FAILED",
                    PermissionKey,
                    null,
                    "ШЄШ­Щ…ЩЉЩ„ Щ†Щ…Щ€Ш°Ш¬ Щ‚Щ€Ш§Щ„ШЁ Ш§Щ„Ш№Щ‚Щ€ШЇ.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "Ш®Ш·ШЈ", "ШЄШ­Щ…ЩЉЩ„", "ШЄШ№Ш°Ш± ШЄШ­Щ…ЩЉЩ„ Щ‚Щ€Ш§Щ„ШЁ Ш§Щ„Ш№Щ‚Щ€ШЇ.", ex);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host == null) return;
            // Clears the host's reference to the WPF surface before the host is disposed.
            _host.Child = null;
            _host.Dispose();
            // Nulling makes a repeated close event return at the guard above.
            _host = null;
        }
    }
}
