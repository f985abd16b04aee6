/*
 * Shows a dialog for settling an account's invoices by hosting a WPF surface
 * (SanadTasdedWpfSurface) inside this WinForms form through an ElementHost. The constructor builds
 * the surface from the account id, name and invoice list. It then wires the surface's SavedOk and
 * CancelRequested events to copy its WasSaved flag, set DialogResult and close the form. After
 * construction, callers can pre-fill per-invoice payment amounts or load an existing document by
 * id. Both calls are forwarded to the surface, and any error is logged and shown rather than
 * thrown. When the form closes, the host is detached from the surface and disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Sanadat;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Models.Fiels;

namespace RalveDor.AppForms.Sanadat
{
    public class FrmSanadTasdedInvoices : XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _hostWpf;
        private SanadTasdedWpfSurface _surface;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The view permission is checked once the form is on screen. Close is queued with
        /// BeginInvoke, so it runs after OnShown returns rather than in the middle of the show
        /// sequence.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!RalveDor.Permission.PermissionUI.EnsureCanView("FrmSanadTasdedInvoices", this))
                BeginInvoke(new Action(Close));
        }

        public FrmSanadTasdedInvoices(int accId, string accName, List<InvoiceTasdedInfo> invoices)
        {
            Text = "تسدید فواکتورها";
            Name = "FrmSanadTasdedInvoices";
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            MinimizeBox = true;
            MaximizeBox = true;
            KeyPreview = true;
            ClientSize = new Size(1260, 650);
            MinimumSize = new Size(980, 560);

            // A failure while building the surface or host is logged and shown, then rethrown, so
            // the caller never receives a half-built form.
            try
            {
                _surface = new SanadTasdedWpfSurface(accId, accName, invoices);
                _surface.SavedOk += () =>
                {
                    // WasSaved is copied from the surface in both handlers, so a caller can still
                    // read it after the dialog has closed.
                    WasSaved = _surface.WasSaved;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                _surface.CancelRequested += () =>
                {
                    WasSaved = _surface.WasSaved;
                    DialogResult = DialogResult.Cancel;
                    Close();
                };

                _hostWpf = new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = _surface };
                Controls.Add(_hostWpf);
                // The close guard gets the surface's change tracker and a callback that tries to
                // save through the surface.
                FormKit.WireCloseGuard(this, _surface.Tracker, () => _surface.TrySaveFromCloseGuard());
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, "FrmSanadTasdedInvoices.ctor ElementHost", "FrmSanadTasdedInvoices", null, "ElementHost / SanadTasdedWpfSurface", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, KeysGuide.Titles.InfoApp, "ctor تسدیدفواکتورها", "DAQ-TASDED-CTOR", ex);
                throw;
            }
            KeyDown += (_, ke) =>
            {
                // Escape closes with Cancel; KeyPreview lets the form see the key before the
                // focused control does.
                if (ke.KeyCode == Keys.Escape) { ke.Handled = true; DialogResult = DialogResult.Cancel; Close(); }
            };
            FormClosed += (_, __) =>
            {
                if (_hostWpf != null)
                {
                    if (!_hostWpf.IsDisposed)
                    {
                        // The child is detached before the host is disposed, and the field is
                        // nulled, so a second FormClosed run does nothing.
                        _hostWpf.Child = null;
                        _hostWpf.Dispose();
                    }
                    _hostWpf = null;
                }
            };
        }

        /// <summary>
        /// Set only in the SavedOk and CancelRequested handlers; otherwise it stays false.
        /// </summary>
        public bool WasSaved { get; private set; }

        public void SeedPayNowBC(IReadOnlyDictionary<int, decimal> payNowByInvoiceBC)
        {
            try
            {
                // If the surface was never created, nothing happens. Errors are reported to the
                // user but not rethrown.
                _surface?.SeedPayNowBC(payNowByInvoiceBC);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Business, "FrmSanadTasdedInvoices.SeedPayNowBC", "FrmSanadTasdedInvoices", null, "payNowByInvoiceBC", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, KeysGuide.Titles.InfoApp, "پر کردن مقدار پرداخت هر ردیف", "DAQ-TASDED-SEEDPAYNOW", ex);
            }
        }

        public void InitEditSanadFromOutside(int shId)
        {
            // Ids of zero or below are ignored without any message.
            if (shId <= 0) return;
            try
            {
                _surface?.InitEditFromOutside(shId);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Business, "FrmSanadTasdedInvoices.InitEditSanadFromOutside", "FrmSanadTasdedInvoices", null, "SH_Id=" + shId + " | بارگذاری سند تسدید", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, KeysGuide.Titles.InfoApp, "SH_Id=" + shId + " | بارگذاری سند تسدید", "DAQ-TASDED-INITEDIT", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so only the base disposal does any work.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
