/*
 * A DevExpress WinForms window that hosts the WPF replenishment planner surface in an ElementHost
 * filling the form. The constructor turns the user's permission record into run and approve flags
 * and hands them to the surface with the current user ID and two callbacks: a yes/no message box
 * and purchase-order creation. Purchase-order creation maps the rows the surface picked into a
 * prefill table and opens an invoice form with it. F5 is forwarded to the surface's run shortcut
 * and Escape closes the form. If the view check in OnShown fails, the form closes itself.
 */
using System;
using System.Windows.Forms;
using App;
using RalveDor.AppClasses.Replenishment;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Replenishment
{
    public class FrmReplenishmentPlanner : DevExpress.XtraEditors.XtraForm
    {
        public const string PermissionKey = "FrmReplenishmentPlanner";

        private System.Windows.Forms.Integration.ElementHost _host;
        private ReplenishmentPlannerWpfSurface _surface;
        private PermissionRecord _pr;
        /// <summary>
        /// The record is fetched on first use and cached. If PermissionService.For returns null,
        /// _pr stays null, so every later access asks again.
        /// </summary>
        private PermissionRecord PR { get { return _pr ?? (_pr = PermissionService.For(Localization2.UiStrings.aGi())); } }

        public FrmReplenishmentPlanner()
        {
            Name = Localization2.UiStrings.aGi();
            Text = Localization2.UiStrings.aGJ();
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1280, 720);
            WindowState = FormWindowState.Normal;

            // Running needs either add or approve rights, while converting needs approve alone. A
            // null record disables both.
            bool canRun = PR != null && (PR.CanAdd || PR.CanApprove);
            bool canApprove = PR != null && PR.CanApprove;

            _surface = new ReplenishmentPlannerWpfSurface(
                canRun, canApprove, AppSettings2.Default.CurrentUserID,
                ConfirmYesNo, CreatePurchaseOrderFromSuggestions);

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            // Detaches the WPF surface before disposing the host. Nulling the field makes a second
            // FormClosed call do nothing.
            FormClosed += (s, e) =>
            {
                if (_host != null)
                {
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 is consumed even when _surface is null. The surface checks its own run
            // permission, so there is no check here.
            if (keyData == Keys.F5)
            {
                if (_surface != null) _surface.ShortcutRun();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!PermissionUI.EnsureCanView(Localization2.UiStrings.aGi(), this))
                BeginInvoke(new System.Action(Close));
        }

        /// <summary>
        /// The surface calls this as its purchase-order callback, and a null or empty table does
        /// nothing. Exceptions from building or showing the invoice form are logged and shown in an
        /// error box, not rethrown. As a result, the surface goes on to record its decisions even
        /// when the form fails to open.
        /// </summary>
        private void CreatePurchaseOrderFromSuggestions(System.Data.DataTable picked)
        {
            try
            {
                if (picked == null || picked.Rows.Count == 0) return;
                System.Data.DataTable prefill = ToPrefill(picked);

                var frm = new Invoice.FrmInvoicePro(Localization2.UiStrings.TaxInvoiceTitle(), Localization2.UiStrings.lu());
                // The description passed with the details ends with the current time, formatted by
                // a localized format string.
                frm.LoadPredefinedDetails(prefill, Localization2.UiStrings.GoE() + DateTime.Now.ToString(Localization2.UiStrings.Zr()));
                frm.Show(this);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.Goe(), Localization2.UiStrings.aGi(), null, Localization2.UiStrings.GoF(), null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(this, Localization2.UiStrings.Gof(), Localization2.UiStrings.GoG(),
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a new six-column table, one row per suggestion. Unit ID and quantity are copied
        /// straight across, so those source columns must exist. The three text columns fall back to
        /// an empty string when the source lacks them, and the first int column is always DBNull.
        /// For example, a suggestion with unit 3 and 12 in the GOi column becomes a prefill row
        /// with unit 3, quantity 12 and a null first column.
        /// </summary>
        private static System.Data.DataTable ToPrefill(System.Data.DataTable suggestions)
        {
            System.Data.DataTable t = new System.Data.DataTable();
            t.Columns.Add(Localization2.UiStrings.bot(), typeof(int));
            t.Columns.Add(Localization2.UiStrings.UnitIdField(), typeof(int));
            t.Columns.Add(Localization2.UiStrings.ItemCodeField(), typeof(string));
            t.Columns.Add(Localization2.UiStrings.MZ(), typeof(string));
            t.Columns.Add(Localization2.UiStrings.ItemNameField(), typeof(string));
            t.Columns.Add(Localization2.UiStrings.QuantityField(), typeof(decimal));

            foreach (System.Data.DataRow r in suggestions.Rows)
            {
                System.Data.DataRow row = t.NewRow();
                row[Localization2.UiStrings.UnitIdField()] = r[Localization2.UiStrings.UnitIdField()];
                row[Localization2.UiStrings.ItemCodeField()] = r.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField()) ? r[Localization2.UiStrings.ItemCodeField()] : string.Empty;
                row[Localization2.UiStrings.MZ()] = r.Table.Columns.Contains(Localization2.UiStrings.MZ()) ? r[Localization2.UiStrings.MZ()] : string.Empty;
                row[Localization2.UiStrings.ItemNameField()] = r.Table.Columns.Contains(Localization2.UiStrings.ItemNameField()) ? r[Localization2.UiStrings.ItemNameField()] : string.Empty;
                // Quantity comes from the same GOi column that the surface requires to be above
                // zero before a row is picked.
                row[Localization2.UiStrings.QuantityField()] = r[Localization2.UiStrings.GOi()];
                row[Localization2.UiStrings.bot()] = System.DBNull.Value;
                t.Rows.Add(row);
            }
            return t;
        }

        /// <summary>
        /// Returns true only when Yes is chosen. The callback takes the title first, but
        /// MessageBox.Show takes the text before the caption, which is why the arguments are
        /// swapped.
        /// </summary>
        private bool ConfirmYesNo(string title, string message)
        {
            return MessageBox.Show(this, message, title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
