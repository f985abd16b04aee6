/*
 * Plugs the sales statement into the report host. The host supplies a permission key and a title,
 * and CreateReportSurface builds a SalesStatementReport from the host and the permissions it is
 * given. SalesStatementSurface holds the report's display flags, counts, margin, rows and amount
 * format.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.DAL;
using RalveDor.Models.DTO;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmSalesStatementWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey => "تقرير كشف حركة بيع";

        protected override string TitleText => "كشف حركة بيع";

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new SalesStatements.SalesStatementReport(this, permissions);
        }
    }
}

namespace SalesStatements
{
    internal sealed class SalesStatementSurface
    {
        public bool Detailed;
        public bool ShowCost;
        public bool ShowProfit;
        public int ItemCount;
        public int InvoiceCount;
        public decimal NetMargin;
        /// <summary>
        /// Readonly fixes only the list references, so the row and summary contents can still be
        /// cleared and refilled.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Summary = new List<StatementRow>();
        /// <summary>
        /// Amounts default to two decimal places.
        /// </summary>
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
