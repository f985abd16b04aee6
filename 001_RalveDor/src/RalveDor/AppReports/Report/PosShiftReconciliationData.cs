/*
 * Two data holders for a point-of-sale shift reconciliation. One carries a shift's identity, time
 * window, user, main cash box, opening cash, status, four DataTables and four integer counts. The
 * other groups six named DataTables, all created empty by its constructor.
 */
using System;
using System.Data;

namespace RalveDor.AppReports.Report
{
    /// <summary>
    /// The DataTable properties here are not initialized, so each is null until a caller assigns
    /// it.
    /// </summary>
    public sealed class PosShiftReconciliationSnapshot
    {
        public long ShiftID { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int UserID { get; set; }
        public string UserName { get; set; }
        public int MainCashBoxID { get; set; }
        public string MainCashBoxName { get; set; }
        public decimal OpeningCash { get; set; }
        public string ShiftStatus { get; set; }
        public DataTable PaymentSummary { get; set; }
        public DataTable LedgerSummary { get; set; }
        public DataTable DrawerMovement { get; set; }
        public DataTable Diagnostics { get; set; }
        /// <summary>
        /// These four counts default to zero when never set.
        /// </summary>
        public int MissingShiftLinks { get; set; }
        public int MissingInvoiceShiftLinks { get; set; }
        public int InvoicesWithoutPaymentSplits { get; set; }
        public int SavedCountRows { get; set; }
    }

    public sealed class PosShiftReconciliationResult
    {
        public DataTable Header { get; set; }
        public DataTable PaymentSummary { get; set; }
        public DataTable LedgerSummary { get; set; }
        public DataTable DifferenceSummary { get; set; }
        public DataTable Diagnostics { get; set; }
        public DataTable DrawerMovement { get; set; }

        /// <summary>
        /// Each table gets a name but no columns or rows. Readers can use any property without a
        /// null check, but columns must be added before rows.
        /// </summary>
        public PosShiftReconciliationResult()
        {
            Header = new DataTable("ShiftHeader");
            PaymentSummary = new DataTable("PaymentSummary");
            LedgerSummary = new DataTable("LedgerSummary");
            DifferenceSummary = new DataTable("DifferenceSummary");
            Diagnostics = new DataTable("Diagnostics");
            DrawerMovement = new DataTable("DrawerMovement");
        }
    }
}
