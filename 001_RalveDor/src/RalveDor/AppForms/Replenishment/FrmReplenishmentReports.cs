/*
 * Hosts the replenishment report: supplies the title, permission key and report screen to the base
 * DaqiqReportHost, and closes the form when Escape is pressed.
 */
namespace RalveDor.AppForms.Replenishment
{
    public class FrmReplenishmentReports : WpfNative.Reports.DaqiqReportHost
    {
        public const string PermissionKey = "FrmReplenishmentReports";
        public FrmReplenishmentReports()
        {
            Name = Localization2.UiStrings.aII();
            Text = Localization2.UiStrings.aIi();
            ClientSize = new System.Drawing.Size(1093, 614);
        }

        protected override string LegacyPermissionKey => Localization2.UiStrings.aII();
        protected override string TitleText => Localization2.UiStrings.aIi();

        protected override WpfNative.Reports.IReportSurface CreateReportSurface(WpfNative.Reports.ReportPermissions permissions)
        {
            // A null permissions object is replaced by one built from three false flags before the
            // screen is created.
            WpfNative.Reports.ReportPermissions effective = permissions ?? new WpfNative.Reports.ReportPermissions(false, false, false);
            return new global::App.Transfers.Views.ReplenishmentReportScreen(
                this,
                effective);
        }

        /// <summary>
        /// Escape is consumed and closes the form; every other key goes to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            if (keyData == System.Windows.Forms.Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
