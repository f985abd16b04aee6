/*
 * Hosts the sales-by-customer report. The host supplies its permission key and title and creates
 * SalesByCustomerSurface as its content. SalesByCustomerData carries that surface's rows, an
 * optional grand total, a two-decimal default amount format and flags for showing cost and profit.
 */
using System.Collections.Generic;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmSalesByCustomerWpfHost : DaqiqReportHost
    {
        protected override string LegacyPermissionKey { get { return Localization2.UiStrings.ahQ(); } }
        protected override string TitleText { get { return "مبيعات العملاء والزبائن"; } }
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new ProjectReports.SalesByCustomerSurface(this, permissions);
        }
    }
}

namespace ProjectReports
{
    internal sealed class SalesByCustomerData
    {
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public StatementRow Total;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
        public bool ShowCost;
        public bool ShowProfit;
    }
}
