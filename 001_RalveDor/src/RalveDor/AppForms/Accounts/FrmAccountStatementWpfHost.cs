/*
 * Opens the account statement report inside the shared report host and passes it optional starting
 * values. Callers set the Initial* properties on the host. CreateReportSurface then copies each of
 * them onto a new AccountStatementReport, together with the host itself and the permissions it
 * receives. The permission key and the title both come from the localized string table.
 */
using System;
using RalveDor.AppForms.WpfNative.Reports;
using ItemEditor;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>
    /// WPF host for «A/C Ledg Statement» (كشف حركة حساب).
    /// </summary>
    public sealed class FrmAccountStatementWpfHost : DaqiqReportHost
    {
        public int InitialAccountId { get; set; }
        public string InitialAccountCode { get; set; }
        public string InitialAccountName { get; set; }

        public DateTime? InitialDateFrom { get; set; }
        public DateTime? InitialDateTo { get; set; }

        public int InitialCostCenterId { get; set; }
        public bool InitialIncludeChildCenters { get; set; }

        protected override string LegacyPermissionKey => Localization2.UiStrings.aHS();
        protected override string TitleText => Localization2.UiStrings.aHs();

        /// <summary>
        /// Only values set before this call reach the report. Zero ids and null dates are passed
        /// through unchanged for the report to interpret.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new AccountStatementReport(this, permissions)
            {
                InitialAccountId = this.InitialAccountId,
                InitialAccountCode = this.InitialAccountCode,
                InitialAccountName = this.InitialAccountName,
                InitialDateFrom = this.InitialDateFrom,
                InitialDateTo = this.InitialDateTo,
                InitialCostCenterId = this.InitialCostCenterId,
                InitialIncludeChildCenters = this.InitialIncludeChildCenters
            };
        }
    }
}
