using DevExpress.XtraReports.UI;

namespace RalveDor.Classes
{
    /// <summary>
    /// A4 statement report named by ClsMain.ShowKasifReport: a title cell (report name) and a filter cell
    /// (period) in its report header, over the grid's data source set by the caller.
    /// </summary>
    public class KasifRptA4 : XtraReport
    {
        public XRTableCell CellRptName = new XRTableCell();
        public XRTableCell CellFilter = new XRTableCell();

        public KasifRptA4()
        {
            var rowName = new XRTableRow();
            rowName.Cells.Add(CellRptName);
            var rowFilter = new XRTableRow();
            rowFilter.Cells.Add(CellFilter);
            var table = new XRTable();
            table.Rows.Add(rowName);
            table.Rows.Add(rowFilter);
            var header = new ReportHeaderBand();
            header.Controls.Add(table);
            Bands.Add(header);
            Bands.Add(new DetailBand());
        }

        /// <summary>Binds the report to the data source the caller set.</summary>
        public void DataBainding()
        {
            DataMember = string.Empty;
        }
    }
}
