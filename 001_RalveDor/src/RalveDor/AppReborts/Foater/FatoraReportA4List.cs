/*
 * Prints a list of invoices on A4 pages. Header rows come from one DataTable, and each invoice's
 * line items come from a second table, filtered into a subreport. LoadInvoices must run before the
 * report is built. It makes the header table the data source and binds each control to the first
 * candidate column that exists. It also groups on the invoice id with a page break between groups
 * and hooks the detail band's BeforePrint. For each group, DetailSubReport_BeforePrint filters the
 * stored detail table down to the current invoice. For each header row, DetailReport1_BeforePrint
 * hides total rows whose amounts are near zero.
 */
using App;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using DevExpress.XtraTabbedMdi;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;

namespace RalveDor.AppReborts.Foater
{
    public class FatoraReportA4List : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Used by FormatPaperAmount so that amount text does not depend on the machine's culture.
        /// </summary>
        private static readonly CultureInfo ReportCulture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Set by LoadInvoices and read by DetailSubReport_BeforePrint for every group; while it is
        /// null, the subreport prints nothing.
        /// </summary>
        DataTable _detailTable;
        /// <summary>
        /// Only the constructor reads it, to fetch the logo.
        /// </summary>
        readonly CompanyInfo xInFo = new CompanyInfo();

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.DetailBand DetailReport1;
        private XRLabel xrLabel7;
        private XRLabel xrLabel8;
        private XRLabel LblAddress;
        private XRLabel FhCode;
        private XRLabel FhDate;
        private XRLabel FhType;
        private XRLabel xrLabel2;
        private XRPageInfo xrPageInfo2;
        private XRLabel LblPhone;
        private XRLabel UserName;
        private XRLabel lableUser;
        private XRLabel xrLabel14;
        private XRPictureBox PicLogo;
        private XRTable xrTable1;
        private XRTableRow xrTableRow4;
        private XRTableCell FhTotal;
        private XRTableCell xrTableCell12;
        private XRTableRow xrTableRow6;
        private XRTableCell FhExpensec;
        private XRTableCell xrTableCell17;
        private XRTableRow xrTableRow7;
        private XRLine xrLine1;
        private XRLabel LblComName;
        private XRLabel xrLabel1;
        private XRLabel TxtName;
        private XRLabel TxtPhone;
        private XRLabel xrLabel9;
        private XRLabel TxtAddress;
        private XRLabel xrLabel5;
        private XRLabel ComActivite;
        private XRTableCell TxtAmoutWord;
        private XRTableCell FbItemQtyTotal;
        private XRTableCell FhNote;
        private XRTableCell xrTableCell3;
        private XRPageInfo xrPageInfo1;
        private DevExpress.XtraTabbedMdi.XtraTabbedMdiManager xtraTabbedMdiManager1;
        private GroupHeaderBand GroupHeader1;
        private XRSubreport xrSubreportDetails;
        private XRTableRow xrTableRow1;
        private XRTableCell FhTax;
        private XRTableCell xrTableCell4;
        private XRTableCell FhAddition;
        private XRTableCell xrTableCell6;
        private XRTableRow xrTableRow2;
        private XRTableCell FhDaf;
        private XRTableCell xrTableCell8;
        private XRTableCell FhDiscount;
        private XRTableCell xrTableCell10;
        private XRTableRow xrTableRow3;
        private XRTableCell TxtAmoutWordMotabaqy;
        private XRTableCell FhMotabaqy;
        private XRTableCell xrTableCell15;
        private XRTableCell xrTableCell5;
        private XRLabel LblJournalEntryCode;
        public FatoraReportA4List()
        {
            InitializeComponent();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = RightToLeftLayout.No;

            // The display name carries the time at which the report object was created, not the
            // print time.
            DisplayName = DaqiqReportDisplayNames.Build(Consts.Titles.Invoice, null, DateTime.Now);
            // If loading the logo fails, the error is logged and the report still builds, with an
            // empty picture box.
            try
            {
                PicLogo.Image = xInFo.GetCompanyLogo();
            }
            catch (Exception error) { DaqiqErrorHandling.LogException(error, DaqiqErrorCategory.Printing, Consts.Titles.CompanyInfo, Consts.AppMessages.ModuleName, null, Consts.AppMessages.Export, null, null, null, DaqiqErrorSeverity.Error); }

            // Company and user labels are filled once from settings here, so they stay the same
            // for every invoice in the list.
            LblComName.Text = SafeText(AppSettings2.Default.ComName);
            LblAddress.Text = SafeText(AppSettings2.Default.ComAddress);
            UserName.Text = SafeText(AppSettings2.Default.CurrUserFullName);
            // A whitespace-only phone setting prints as blank rather than as spaces.
            LblPhone.Text = string.IsNullOrWhiteSpace(AppSettings2.Default.ComPhone) ? string.Empty : AppSettings2.Default.ComPhone;
            if (ComActivite != null)
            {
                ComActivite.Text = string.Empty;
            }

            if (xrLabel14 != null)
            {
                // Overwrites the footer label at runtime with the same text the designer gives it.
                xrLabel14.Text = "نسخة مكتب";
            }
        }
        /// <summary>
        /// Turns null and DBNull into an empty string so labels never show a placeholder for
        /// missing settings.
        /// </summary>
        private static string SafeText(object value) => value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        /// <summary>
        /// Removes both kinds of binding and the designer text before any rebinding. Without this,
        /// a second LoadInvoices call would stack bindings, and an unbound control would keep
        /// designer text such as "FhTax".
        /// </summary>
        private static void ClearControl(XRControl control)
        {
            if (control == null) return;
            control.DataBindings.Clear();
            control.ExpressionBindings.Clear();
            control.Text = string.Empty;
        }

        /// <summary>
        /// Binds to the first name, in the given order, that is non-blank and exists in the table,
        /// then stops. For example, with candidates FhCode and FhFullCode and only FhFullCode in
        /// the table, the control binds to FhFullCode. With no match, the control is left cleared
        /// and prints empty.
        /// </summary>
        private static void BindControl(XRControl control, DataTable table, params string[] columnNames)
        {
            ClearControl(control);
            if (control == null || table == null || columnNames == null) return;

            foreach (string columnName in columnNames)
            {
                if (!string.IsNullOrWhiteSpace(columnName) && table.Columns.Contains(columnName))
                {
                    control.DataBindings.Add(Consts.Internal.Text, table, columnName);
                    return;
                }
            }
        }

        /// <summary>
        /// Single-column form with a format string; if the column is missing, the control is left
        /// cleared.
        /// </summary>
        private static void BindControl(XRControl control, DataTable table, string columnName, string formatString)
        {
            ClearControl(control);
            if (control == null || table == null || !table.Columns.Contains(columnName)) return;
            control.DataBindings.Add(Consts.Internal.Text, table, columnName, formatString);
        }

        /// <summary>
        /// Builds the RowFilter expression that matches the current invoice's id in the detail
        /// table. The literal form follows the column's data type. If the column is missing, it
        /// returns an empty string, and a DataView applies no filter for an empty RowFilter.
        /// </summary>
        private static string ToSubreportFilterLiteral(DataTable table, string columnName, object value)
        {
            if (table == null || string.IsNullOrWhiteSpace(columnName) || !table.Columns.Contains(columnName))
                return string.Empty;

            var column = table.Columns[columnName];
            // A null or DBNull id becomes a null-test expression instead of a comparison.
            if (value == null || value == DBNull.Value)
                return string.Format(CultureInfo.InvariantCulture, Consts.Operators.IsNullValue, columnName);

            if (column.DataType == typeof(string))
            {
                // String values pass through the Consts quote replacement before being placed in
                // the string-column filter format.
                string text = Convert.ToString(value).Replace(Consts.Char.SingleQuote, Consts.Char.DoubleSingleQuote);
                return string.Format(CultureInfo.InvariantCulture, Consts.Char.Filter, columnName, text);
            }

            if (column.DataType == typeof(int) || column.DataType == typeof(long) || column.DataType == typeof(short)
                || column.DataType == typeof(decimal) || column.DataType == typeof(double) || column.DataType == typeof(float))
            {
                decimal n;
                // Parses with the invariant culture first, then the current culture. It always
                // writes the number back invariantly, so the expression uses '.' as the decimal
                // point. For example, a double 12.5 becomes n = 12.5 and the filter text contains
                // 12.5. If neither parse succeeds, control falls through to the generic literal
                // below.
                if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out n)
                    || decimal.TryParse(Convert.ToString(value), out n))
                    return string.Format(CultureInfo.InvariantCulture, Consts.Char.EqualFilter, columnName, n);
            }

            // Every other column type, and numeric values that failed to parse, end up here.
            string literal = Convert.ToString(value).Replace(Consts.Char.SingleQuote, Consts.Char.DoubleSingleQuote);
            return string.Format(CultureInfo.InvariantCulture, Consts.Operators.And, columnName, literal);
        }

        /// <summary>
        /// Rounds to six places, then picks the P0 format for whole numbers and P1 otherwise. For
        /// example, 150.0000001 rounds to 150 and uses P0, while 150.25 uses P1.
        /// </summary>
        private static string FormatPaperAmount(decimal value)
        {
            var normalized = Math.Round(value, 6);
            return normalized == Math.Truncate(normalized)
                ? normalized.ToString(Consts.Numbers.P0, ReportCulture)
                : normalized.ToString(Consts.Numbers.P1, ReportCulture);
        }
        /// <summary>
        /// Throws ArgumentNullException if either table is null. It stores the detail table for the
        /// subreport handler, so it must be called again whenever the data changes.
        /// </summary>
        public void LoadInvoices(DataTable headerTable, DataTable detailTable)
        {
            if (headerTable == null) throw new ArgumentNullException(nameof(headerTable));
            if (detailTable == null) throw new ArgumentNullException(nameof(detailTable));

            // Blank table names get defaults because DataMember is set from the header table's
            // name.
            if (string.IsNullOrWhiteSpace(headerTable.TableName))
                headerTable.TableName = Consts.ReportDisplayNames.ReportTableName;
            if (string.IsNullOrWhiteSpace(detailTable.TableName))
                detailTable.TableName = Consts.Tab.Tab026;

            DataSource = headerTable;
            DataMember = headerTable.TableName;
            _detailTable = detailTable;

            // The date is the only binding with a format string; the rest use the fallback lists,
            // so schema variants with different column names still fill the same controls.
            BindControl(FhDate, headerTable, Consts.Columns.FhDate, Consts.FormatStrings.Date2Lines);
            BindControl(FhCode, headerTable, new[] { Consts.Columns.FhCode, Consts.Columns.FhFullCode });
            BindControl(FhType, headerTable, new[] { Consts.Columns.FhTypeName, Consts.Columns.FhType });
            BindControl(FhNote, headerTable, Consts.Columns.FhNote, Consts.Columns.FhDetlNotes, Consts.Columns.FhDesc);
            BindControl(TxtPhone, headerTable, Consts.Columns.ThPhone, Consts.Columns.AthPhone, Consts.Columns.FhPhone);
            BindControl(TxtAddress, headerTable, Consts.Columns.ThAddress1, Consts.Columns.AthAddress1, Consts.Columns.FhAdd);
            BindControl(TxtName, headerTable, Consts.Columns.ThFullName, Consts.Columns.ThName, Consts.Columns.AthAccName, Consts.Columns.FhAccName);
            BindControl(FhTotal, headerTable, Consts.Columns.FhTotalAfterMotabaqa, Consts.Columns.FhTotal2, Consts.Columns.FhTotal);
            BindControl(FhExpensec, headerTable, new[] { Consts.Columns.FhExp, Consts.Columns.FhExpensec });
            BindControl(FhDaf, headerTable, Consts.Columns.FhPaid, Consts.Columns.FhTotalAfterTax, Consts.Columns.FhDaf);
            BindControl(FhMotabaqy, headerTable, Consts.Columns.FhMotabaqa, Consts.Columns.FhMutabqa2, Consts.Columns.FhMotabah);
            BindControl(FhDiscount, headerTable, new[] { Consts.Columns.FhDis1, Consts.Columns.FhDiscount });
            BindControl(FhAddition, headerTable, new[] { Consts.Columns.FhExp2, Consts.Columns.FhExtraValue });
            BindControl(FhTax, headerTable, new[] { Consts.Columns.FhTax1, Consts.Columns.FhTaxTotal });
            BindControl(FbItemQtyTotal, headerTable, new[] { Consts.Columns.FhTotalQty, Consts.Columns.FhTotalQty2 });
            BindControl(TxtAmoutWord, headerTable, new[] { Consts.Columns.FhAmountWord, Consts.Columns.FhAmountWord2 });
            BindControl(TxtAmoutWordMotabaqy, headerTable, new[] { Consts.Columns.FhMotabaqaAmountWord, Consts.Columns.FhMutabqaAmountWords2 });
            BindControl(LblJournalEntryCode, headerTable, Consts.Columns.FhInvId, Consts.Columns.FhId, Consts.Columns.FhCode);

            // The band is looked up by name, and the code is skipped if it is not found.
            var groupHeader = FindControl(Consts.ControlNames1.GroupHeader1, true) as GroupHeaderBand;
            if (groupHeader != null)
            {
                groupHeader.GroupFields.Clear();
                // Groups on FhId when the header table has it, otherwise on FhInvId. The page
                // break setting then puts each invoice after the first on a fresh page.
                groupHeader.GroupFields.Add(new GroupField(headerTable.Columns.Contains(Consts.Columns.FhId) ? Consts.Columns.FhId : Consts.Columns.FhInvId));
                // Starts a new page before every group header except the first.
                groupHeader.PageBreak = PageBreak.BeforeBandExceptFirstEntry;
            }

            // Unsubscribing before subscribing leaves exactly one handler attached, however many
            // times LoadInvoices is called.
            DetailReport1.BeforePrint -= DetailReport1_BeforePrint;
            DetailReport1.BeforePrint += DetailReport1_BeforePrint;
        }

        /// <summary>
        /// Returns the first candidate present in the current header table. If none is present, or
        /// there is no DataTable source, it returns the last candidate, which the value lookup then
        /// reads. For example, (FhDis1, FhDiscount) with neither column returns FhDiscount.
        /// </summary>
        private string FirstHeaderColumn(params string[] columnNames)
        {
            var table = DataSource as DataTable;
            if (table != null)
                foreach (string name in columnNames)
                    if (table.Columns.Contains(name)) return name;
            return columnNames[columnNames.Length - 1];
        }

        /// <summary>
        /// Runs before each header row prints and sets visibility from that row's amounts. A
        /// magnitude of 0.005 or less counts as zero. So a tax of 0.004 hides the tax cells, and
        /// 0.01 shows them.
        /// </summary>
        private void DetailReport1_BeforePrint(object sender, CancelEventArgs e)
        {
            var amountBeforeTax = GetCurrentColumnDecimal(Consts.Columns.FhTotal);
            // Tax and addition are read by these fixed column names, not through the fallback
            // lists used for their bound cells.
            var taxAmount = GetCurrentColumnDecimal("FhTax");
            var additionAmount = GetCurrentColumnDecimal("FhAddition");
            var daf = GetCurrentColumnDecimal(FirstHeaderColumn(Consts.Columns.FhPaid, Consts.Columns.FhTotalAfterTax, Consts.Columns.FhDaf));
            var discount = GetCurrentColumnDecimal(FirstHeaderColumn(Consts.Columns.FhDis1, Consts.Columns.FhDiscount));
            var motabaqyAmount = GetCurrentColumnDecimal(FirstHeaderColumn(Consts.Columns.FhMotabaqa, Consts.Columns.FhMutabqa2, Consts.Columns.FhMotabah));
            var note = Convert.ToString(GetCurrentColumnValue(Consts.Columns.FhNote) ?? string.Empty).Trim();

            bool hasAmountBeforeTax = Math.Abs(amountBeforeTax) > 0.005m;
            bool hasTaxAmount = Math.Abs(taxAmount) > 0.005m;
            bool hasAdditionAmount = Math.Abs(additionAmount) > 0.005m;
            bool hasPrimaryTotals = Math.Abs(daf) > 0.005m;
            bool hasDiscount = Math.Abs(discount) > 0.005m;

            FhExpensec.Visible = hasAmountBeforeTax;
            xrTableCell17.Visible = hasAmountBeforeTax;
            FhTax.Visible = hasTaxAmount;
            xrTableCell4.Visible = hasTaxAmount;
            FhAddition.Visible = hasAdditionAmount;
            xrTableCell6.Visible = hasAdditionAmount;
            // A shared row is hidden only when both of its amount pairs are hidden; otherwise just
            // the zero pair disappears.
            xrTableRow1.Visible = hasTaxAmount || hasAdditionAmount;

            FhDaf.Visible = hasPrimaryTotals;
            xrTableCell8.Visible = hasPrimaryTotals;
            FhDiscount.Visible = hasDiscount;
            xrTableCell10.Visible = hasDiscount;
            xrTableRow2.Visible = hasPrimaryTotals || hasDiscount;

            // The remaining-amount row follows the same near-zero test. The notes row shows only
            // when the trimmed note is non-empty.
            xrTableRow3.Visible = Math.Abs(motabaqyAmount) > 0.005m;
            xrTableRow7.Visible = note.Length > 0;
        }

        /// <summary>
        /// Gives 0 for null or DBNull, and tries invariant then current-culture parsing. Any
        /// failure of the column lookup is rethrown as a user-facing InvalidOperationException that
        /// wraps the original. A value that is present but not numeric throws a user-facing error
        /// naming the column.
        /// </summary>
        private decimal GetCurrentColumnDecimal(string columnName)
        {
            object value;
            try
            {
                value = GetCurrentColumnValue(columnName);
            }
            catch (Exception ex)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(Consts.AppMessages.ColumnUnavailablePrefix + columnName + Consts.AppMessages.ColumnUnavailableSuffix, ex));
            }
            if (value == null || value == DBNull.Value) return 0m;

            decimal number;
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number)
                || decimal.TryParse(Convert.ToString(value), out number))
                return number;

            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(Consts.AppMessages.ColumnNumberPrefix + columnName + Consts.AppMessages.ColumnNumberSuffix));
        }
        /// <summary>
        /// Clearing ReportSource first keeps a group with no matching rows from showing the
        /// previous invoice's items.
        /// </summary>
        private void DetailSubReport_BeforePrint(object sender, CancelEventArgs e)
        {
            var subreport = sender as XRSubreport;
            if (subreport == null) return;

            subreport.ReportSource = null;

            // Reads FhId from the current header row. If that is blank, it tries FhInvId, but only
            // when the detail table has an FhInvId column.
            object value = GetCurrentColumnValue(Consts.Columns.FhId);
            if (value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(Convert.ToString(value)))
            {
                if (_detailTable != null && _detailTable.Columns.Contains(Consts.Columns.FhInvId))
                    value = GetCurrentColumnValue(Consts.Columns.FhInvId);
            }

            // With no id or no detail rows, the subreport is left empty.
            if (value == null || value == DBNull.Value || _detailTable == null || _detailTable.Rows.Count == 0)
                return;

            // The column to filter on is chosen from the detail table's own columns, independently
            // of the header grouping choice.
            string masterColumn = _detailTable.Columns.Contains(Consts.Columns.FhId) ? Consts.Columns.FhId : Consts.Columns.FhInvId;
            var detailView = new DataView(_detailTable)
            {
                RowFilter = ToSubreportFilterLiteral(_detailTable, masterColumn, value)
            };

            // No matching line items leaves the subreport empty rather than rendering a blank
            // subreport.
            if (detailView.Count == 0)
                return;

            // A new DetailSubReport is created for each group and bound to that invoice's filtered
            // view.
            var rep = new DetailSubReport { DataSource = detailView };
            subreport.ReportSource = rep;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container only on explicit disposal, not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            DevExpress.XtraReports.UI.XRWatermark xrWatermark1 = new DevExpress.XtraReports.UI.XRWatermark();
            this.TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.xrPageInfo1 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.xrLabel14 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrPageInfo2 = new DevExpress.XtraReports.UI.XRPageInfo();
            this.lableUser = new DevExpress.XtraReports.UI.XRLabel();
            this.UserName = new DevExpress.XtraReports.UI.XRLabel();
            this.ComActivite = new DevExpress.XtraReports.UI.XRLabel();
            this.DetailReport1 = new DevExpress.XtraReports.UI.DetailBand();
            this.LblJournalEntryCode = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLine1 = new DevExpress.XtraReports.UI.XRLine();
            this.xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            this.xrTableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            this.TxtAmoutWord = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell12 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow6 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FbItemQtyTotal = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell5 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhExpensec = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell17 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhTax = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhAddition = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell6 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhDaf = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell8 = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhDiscount = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell10 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.TxtAmoutWordMotabaqy = new DevExpress.XtraReports.UI.XRTableCell();
            this.FhMotabaqy = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell15 = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableRow7 = new DevExpress.XtraReports.UI.XRTableRow();
            this.FhNote = new DevExpress.XtraReports.UI.XRTableCell();
            this.xrTableCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.TxtPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel9 = new DevExpress.XtraReports.UI.XRLabel();
            this.TxtAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel5 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel1 = new DevExpress.XtraReports.UI.XRLabel();
            this.TxtName = new DevExpress.XtraReports.UI.XRLabel();
            this.LblComName = new DevExpress.XtraReports.UI.XRLabel();
            this.PicLogo = new DevExpress.XtraReports.UI.XRPictureBox();
            this.LblPhone = new DevExpress.XtraReports.UI.XRLabel();
            this.FhType = new DevExpress.XtraReports.UI.XRLabel();
            this.FhCode = new DevExpress.XtraReports.UI.XRLabel();
            this.FhDate = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel7 = new DevExpress.XtraReports.UI.XRLabel();
            this.xrLabel8 = new DevExpress.XtraReports.UI.XRLabel();
            this.LblAddress = new DevExpress.XtraReports.UI.XRLabel();
            this.xtraTabbedMdiManager1 = new DevExpress.XtraTabbedMdi.XtraTabbedMdiManager(this.components);
            this.GroupHeader1 = new DevExpress.XtraReports.UI.GroupHeaderBand();
            this.xrSubreportDetails = new DevExpress.XtraReports.UI.XRSubreport();
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xtraTabbedMdiManager1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // TopMargin
            // 
            this.TopMargin.HeightF = 9.375F;
            this.TopMargin.Name = "TopMargin";
            // 
            // BottomMargin
            // 
            this.BottomMargin.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.xrPageInfo1,
            this.xrLabel14,
            this.xrLabel2,
            this.xrPageInfo2});
            this.BottomMargin.HeightF = 57.76348F;
            this.BottomMargin.Name = "BottomMargin";
            // 
            // xrPageInfo1
            // 
            this.xrPageInfo1.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F);
            this.xrPageInfo1.LocationFloat = new DevExpress.Utils.PointFloat(312.2007F, 6.999969F);
            this.xrPageInfo1.Name = "xrPageInfo1";
            this.xrPageInfo1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrPageInfo1.SizeF = new System.Drawing.SizeF(134.5812F, 26.125F);
            this.xrPageInfo1.StylePriority.UseFont = false;
            this.xrPageInfo1.StylePriority.UseTextAlignment = false;
            this.xrPageInfo1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // xrLabel14
            // 
            this.xrLabel14.BackColor = System.Drawing.Color.Empty;
            this.xrLabel14.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F);
            this.xrLabel14.LocationFloat = new DevExpress.Utils.PointFloat(475.0535F, 6.999969F);
            this.xrLabel14.Multiline = true;
            this.xrLabel14.Name = "xrLabel14";
            this.xrLabel14.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel14.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel14.SizeF = new System.Drawing.SizeF(264.4985F, 26.125F);
            this.xrLabel14.StylePriority.UseBackColor = false;
            this.xrLabel14.StylePriority.UseFont = false;
            this.xrLabel14.StylePriority.UseTextAlignment = false;
            this.xrLabel14.Text = "نسخة مكتب";
            this.xrLabel14.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLabel2
            // 
            this.xrLabel2.BackColor = System.Drawing.Color.Empty;
            this.xrLabel2.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F);
            this.xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(170.671F, 6.999974F);
            this.xrLabel2.Multiline = true;
            this.xrLabel2.Name = "xrLabel2";
            this.xrLabel2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel2.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel2.SizeF = new System.Drawing.SizeF(86.4584F, 26.125F);
            this.xrLabel2.StylePriority.UseBackColor = false;
            this.xrLabel2.StylePriority.UseFont = false;
            this.xrLabel2.StylePriority.UseTextAlignment = false;
            this.xrLabel2.Text = "تاريخ الطباعة";
            this.xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrPageInfo2
            // 
            this.xrPageInfo2.Font = new DevExpress.Drawing.DXFont("Times New Roman", 9F);
            this.xrPageInfo2.LocationFloat = new DevExpress.Utils.PointFloat(15.32567F, 6.999974F);
            this.xrPageInfo2.Name = "xrPageInfo2";
            this.xrPageInfo2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrPageInfo2.PageInfo = DevExpress.XtraPrinting.PageInfo.DateTime;
            this.xrPageInfo2.SizeF = new System.Drawing.SizeF(155.3453F, 26.12501F);
            this.xrPageInfo2.StylePriority.UseFont = false;
            this.xrPageInfo2.StylePriority.UseTextAlignment = false;
            this.xrPageInfo2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.xrPageInfo2.TextFormatString = "{0:G}";
            // 
            // lableUser
            // 
            this.lableUser.BackColor = System.Drawing.Color.Empty;
            this.lableUser.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.lableUser.LocationFloat = new DevExpress.Utils.PointFloat(236.9841F, 242.9201F);
            this.lableUser.Multiline = true;
            this.lableUser.Name = "lableUser";
            this.lableUser.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.lableUser.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.lableUser.SizeF = new System.Drawing.SizeF(116.4396F, 26.12498F);
            this.lableUser.StylePriority.UseBackColor = false;
            this.lableUser.StylePriority.UseFont = false;
            this.lableUser.StylePriority.UseTextAlignment = false;
            this.lableUser.Text = "المستخدم";
            this.lableUser.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // UserName
            // 
            this.UserName.AutoWidth = true;
            this.UserName.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.UserName.LocationFloat = new DevExpress.Utils.PointFloat(15.32571F, 242.9201F);
            this.UserName.Multiline = true;
            this.UserName.Name = "UserName";
            this.UserName.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 8, 0, 0, 100F);
            this.UserName.SizeF = new System.Drawing.SizeF(217.6585F, 26.12502F);
            this.UserName.StylePriority.UseFont = false;
            this.UserName.StylePriority.UsePadding = false;
            this.UserName.StylePriority.UseTextAlignment = false;
            this.UserName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // ComActivite
            // 
            this.ComActivite.AutoWidth = true;
            this.ComActivite.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.ComActivite.LocationFloat = new DevExpress.Utils.PointFloat(230.532F, 106.21F);
            this.ComActivite.Multiline = true;
            this.ComActivite.Name = "ComActivite";
            this.ComActivite.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.ComActivite.SizeF = new System.Drawing.SizeF(509.02F, 30F);
            this.ComActivite.StylePriority.UseFont = false;
            this.ComActivite.StylePriority.UsePadding = false;
            this.ComActivite.StylePriority.UseTextAlignment = false;
            this.ComActivite.Text = "SAMPLE ACTIVITY";
            this.ComActivite.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // DetailReport1
            // 
            this.DetailReport1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            this.DetailReport1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.LblJournalEntryCode,
            this.xrLine1,
            this.xrTable1});
            this.DetailReport1.HeightF = 219.7916F;
            this.DetailReport1.Name = "DetailReport1";
            this.DetailReport1.StylePriority.UseBorders = false;
            // 
            // LblJournalEntryCode
            // 
            this.LblJournalEntryCode.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblJournalEntryCode.ForeColor = System.Drawing.Color.DimGray;
            this.LblJournalEntryCode.LocationFloat = new DevExpress.Utils.PointFloat(15.3257F, 194F);
            this.LblJournalEntryCode.Multiline = true;
            this.LblJournalEntryCode.Name = "LblJournalEntryCode";
            this.LblJournalEntryCode.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.LblJournalEntryCode.SizeF = new System.Drawing.SizeF(724.2263F, 22F);
            this.LblJournalEntryCode.StylePriority.UseFont = false;
            this.LblJournalEntryCode.StylePriority.UseForeColor = false;
            this.LblJournalEntryCode.StylePriority.UseTextAlignment = false;
            this.LblJournalEntryCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrLine1
            // 
            this.xrLine1.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(70)))), ((int)(((byte)(130)))));
            this.xrLine1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(70)))), ((int)(((byte)(130)))));
            this.xrLine1.LocationFloat = new DevExpress.Utils.PointFloat(15.32571F, 2.000014F);
            this.xrLine1.Name = "xrLine1";
            this.xrLine1.SizeF = new System.Drawing.SizeF(724.2263F, 2.083333F);
            this.xrLine1.StylePriority.UseBorderColor = false;
            this.xrLine1.StylePriority.UseForeColor = false;
            // 
            // xrTable1
            // 
            this.xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(12.47921F, 10.54169F);
            this.xrTable1.Name = "xrTable1";
            this.xrTable1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 96F);
            this.xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
            this.xrTableRow4,
            this.xrTableRow6,
            this.xrTableRow1,
            this.xrTableRow2,
            this.xrTableRow3,
            this.xrTableRow7});
            this.xrTable1.SizeF = new System.Drawing.SizeF(729.0729F, 181.2499F);
            // 
            // xrTableRow4
            // 
            this.xrTableRow4.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.TxtAmoutWord,
            this.FhTotal,
            this.xrTableCell12});
            this.xrTableRow4.Name = "xrTableRow4";
            this.xrTableRow4.Weight = 1D;
            // 
            // TxtAmoutWord
            // 
            this.TxtAmoutWord.BorderColor = System.Drawing.Color.DimGray;
            this.TxtAmoutWord.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F);
            this.TxtAmoutWord.ForeColor = System.Drawing.Color.DimGray;
            this.TxtAmoutWord.Multiline = true;
            this.TxtAmoutWord.Name = "TxtAmoutWord";
            this.TxtAmoutWord.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 29, 0, 0, 100F);
            this.TxtAmoutWord.StylePriority.UseBorderColor = false;
            this.TxtAmoutWord.StylePriority.UseFont = false;
            this.TxtAmoutWord.StylePriority.UseForeColor = false;
            this.TxtAmoutWord.StylePriority.UsePadding = false;
            this.TxtAmoutWord.StylePriority.UseTextAlignment = false;
            this.TxtAmoutWord.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtAmoutWord.Weight = 34.16221188605629D;
            // 
            // FhTotal
            // 
            this.FhTotal.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhTotal.Multiline = true;
            this.FhTotal.Name = "FhTotal";
            this.FhTotal.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhTotal.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.FhTotal.StylePriority.UseFont = false;
            this.FhTotal.StylePriority.UsePadding = false;
            this.FhTotal.StylePriority.UseTextAlignment = false;
            this.FhTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhTotal.Weight = 15.023076849994263D;
            // 
            // xrTableCell12
            // 
            this.xrTableCell12.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell12.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell12.Multiline = true;
            this.xrTableCell12.Name = "xrTableCell12";
            this.xrTableCell12.Padding = new DevExpress.XtraPrinting.PaddingInfo(7, 2, 0, 0, 100F);
            this.xrTableCell12.StylePriority.UseBackColor = false;
            this.xrTableCell12.StylePriority.UseFont = false;
            this.xrTableCell12.StylePriority.UsePadding = false;
            this.xrTableCell12.StylePriority.UseTextAlignment = false;
            this.xrTableCell12.Text = "( و فقط )";
            this.xrTableCell12.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell12.Weight = 6.6893509461706575D;
            // 
            // xrTableRow6
            // 
            this.xrTableRow6.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FbItemQtyTotal,
            this.xrTableCell5,
            this.FhExpensec,
            this.xrTableCell17});
            this.xrTableRow6.Name = "xrTableRow6";
            this.xrTableRow6.Weight = 1D;
            // 
            // FbItemQtyTotal
            // 
            this.FbItemQtyTotal.BackColor = System.Drawing.Color.Transparent;
            this.FbItemQtyTotal.BorderColor = System.Drawing.Color.DimGray;
            this.FbItemQtyTotal.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F);
            this.FbItemQtyTotal.Multiline = true;
            this.FbItemQtyTotal.Name = "FbItemQtyTotal";
            this.FbItemQtyTotal.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FbItemQtyTotal.StylePriority.UseBackColor = false;
            this.FbItemQtyTotal.StylePriority.UseBorderColor = false;
            this.FbItemQtyTotal.StylePriority.UseFont = false;
            this.FbItemQtyTotal.StylePriority.UsePadding = false;
            this.FbItemQtyTotal.StylePriority.UseTextAlignment = false;
            this.FbItemQtyTotal.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FbItemQtyTotal.Weight = 34.090600454449785D;
            // 
            // xrTableCell5
            // 
            this.xrTableCell5.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell5.BorderColor = System.Drawing.Color.DimGray;
            this.xrTableCell5.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell5.Multiline = true;
            this.xrTableCell5.Name = "xrTableCell5";
            this.xrTableCell5.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.xrTableCell5.StylePriority.UseBackColor = false;
            this.xrTableCell5.StylePriority.UseBorderColor = false;
            this.xrTableCell5.StylePriority.UseFont = false;
            this.xrTableCell5.StylePriority.UsePadding = false;
            this.xrTableCell5.StylePriority.UseTextAlignment = false;
            this.xrTableCell5.Text = "اجمالى الكمية";
            this.xrTableCell5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell5.Weight = 16.610673839613153D;
            // 
            // FhExpensec
            // 
            this.FhExpensec.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhExpensec.Multiline = true;
            this.FhExpensec.Name = "FhExpensec";
            this.FhExpensec.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhExpensec.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.FhExpensec.StylePriority.UseFont = false;
            this.FhExpensec.StylePriority.UsePadding = false;
            this.FhExpensec.StylePriority.UseTextAlignment = false;
            this.FhExpensec.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhExpensec.Weight = 22.29625823336469D;
            // 
            // xrTableCell17
            // 
            this.xrTableCell17.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell17.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell17.Multiline = true;
            this.xrTableCell17.Name = "xrTableCell17";
            this.xrTableCell17.Padding = new DevExpress.XtraPrinting.PaddingInfo(7, 2, 0, 0, 100F);
            this.xrTableCell17.StylePriority.UseBackColor = false;
            this.xrTableCell17.StylePriority.UseFont = false;
            this.xrTableCell17.StylePriority.UsePadding = false;
            this.xrTableCell17.StylePriority.UseTextAlignment = false;
            this.xrTableCell17.Text = "المبلغ قبل الضريبة";
            this.xrTableCell17.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell17.Weight = 9.927890511258395D;
            // 
            // xrTableRow1
            // 
            this.xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhTax,
            this.xrTableCell4,
            this.FhAddition,
            this.xrTableCell6});
            this.xrTableRow1.Name = "xrTableRow1";
            this.xrTableRow1.Weight = 1D;
            // 
            // FhTax
            // 
            this.FhTax.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhTax.Multiline = true;
            this.FhTax.Name = "FhTax";
            this.FhTax.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhTax.StylePriority.UseFont = false;
            this.FhTax.StylePriority.UsePadding = false;
            this.FhTax.StylePriority.UseTextAlignment = false;
            this.FhTax.Text = "FhTax";
            this.FhTax.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhTax.Weight = 34.09060074423487D;
            // 
            // xrTableCell4
            // 
            this.xrTableCell4.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell4.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell4.Multiline = true;
            this.xrTableCell4.Name = "xrTableCell4";
            this.xrTableCell4.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.xrTableCell4.StylePriority.UseBackColor = false;
            this.xrTableCell4.StylePriority.UseFont = false;
            this.xrTableCell4.StylePriority.UsePadding = false;
            this.xrTableCell4.StylePriority.UseTextAlignment = false;
            this.xrTableCell4.Text = "الضريبة";
            this.xrTableCell4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell4.Weight = 16.610673549828064D;
            // 
            // FhAddition
            // 
            this.FhAddition.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhAddition.Multiline = true;
            this.FhAddition.Name = "FhAddition";
            this.FhAddition.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhAddition.StylePriority.UseFont = false;
            this.FhAddition.StylePriority.UsePadding = false;
            this.FhAddition.StylePriority.UseTextAlignment = false;
            this.FhAddition.Text = "FhAddition";
            this.FhAddition.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhAddition.Weight = 22.29625823336469D;
            // 
            // xrTableCell6
            // 
            this.xrTableCell6.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell6.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell6.Multiline = true;
            this.xrTableCell6.Name = "xrTableCell6";
            this.xrTableCell6.Padding = new DevExpress.XtraPrinting.PaddingInfo(7, 2, 0, 0, 100F);
            this.xrTableCell6.StylePriority.UseBackColor = false;
            this.xrTableCell6.StylePriority.UseFont = false;
            this.xrTableCell6.StylePriority.UsePadding = false;
            this.xrTableCell6.StylePriority.UseTextAlignment = false;
            this.xrTableCell6.Text = "الاضافة";
            this.xrTableCell6.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell6.Weight = 9.927890511258395D;
            // 
            // xrTableRow2
            // 
            this.xrTableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhDaf,
            this.xrTableCell8,
            this.FhDiscount,
            this.xrTableCell10});
            this.xrTableRow2.Name = "xrTableRow2";
            this.xrTableRow2.Weight = 1D;
            // 
            // FhDaf
            // 
            this.FhDaf.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDaf.Multiline = true;
            this.FhDaf.Name = "FhDaf";
            this.FhDaf.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhDaf.StylePriority.UseFont = false;
            this.FhDaf.StylePriority.UsePadding = false;
            this.FhDaf.StylePriority.UseTextAlignment = false;
            this.FhDaf.Text = "FhDaf";
            this.FhDaf.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDaf.Weight = 34.09060074423487D;
            // 
            // xrTableCell8
            // 
            this.xrTableCell8.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell8.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell8.Multiline = true;
            this.xrTableCell8.Name = "xrTableCell8";
            this.xrTableCell8.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.xrTableCell8.StylePriority.UseBackColor = false;
            this.xrTableCell8.StylePriority.UseFont = false;
            this.xrTableCell8.StylePriority.UsePadding = false;
            this.xrTableCell8.StylePriority.UseTextAlignment = false;
            this.xrTableCell8.Text = "بعد الضريبة";
            this.xrTableCell8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell8.Weight = 16.610673549828064D;
            // 
            // FhDiscount
            // 
            this.FhDiscount.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDiscount.Multiline = true;
            this.FhDiscount.Name = "FhDiscount";
            this.FhDiscount.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhDiscount.StylePriority.UseFont = false;
            this.FhDiscount.StylePriority.UsePadding = false;
            this.FhDiscount.StylePriority.UseTextAlignment = false;
            this.FhDiscount.Text = "FhDiscount";
            this.FhDiscount.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDiscount.Weight = 22.29625823336469D;
            // 
            // xrTableCell10
            // 
            this.xrTableCell10.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell10.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell10.Multiline = true;
            this.xrTableCell10.Name = "xrTableCell10";
            this.xrTableCell10.Padding = new DevExpress.XtraPrinting.PaddingInfo(7, 2, 0, 0, 100F);
            this.xrTableCell10.StylePriority.UseBackColor = false;
            this.xrTableCell10.StylePriority.UseFont = false;
            this.xrTableCell10.StylePriority.UsePadding = false;
            this.xrTableCell10.StylePriority.UseTextAlignment = false;
            this.xrTableCell10.Text = "الخصم";
            this.xrTableCell10.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell10.Weight = 9.927890511258395D;
            // 
            // xrTableRow3
            // 
            this.xrTableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.TxtAmoutWordMotabaqy,
            this.FhMotabaqy,
            this.xrTableCell15});
            this.xrTableRow3.Name = "xrTableRow3";
            this.xrTableRow3.Weight = 1D;
            // 
            // TxtAmoutWordMotabaqy
            // 
            this.TxtAmoutWordMotabaqy.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.TxtAmoutWordMotabaqy.ForeColor = System.Drawing.Color.DimGray;
            this.TxtAmoutWordMotabaqy.Multiline = true;
            this.TxtAmoutWordMotabaqy.Name = "TxtAmoutWordMotabaqy";
            this.TxtAmoutWordMotabaqy.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.TxtAmoutWordMotabaqy.StylePriority.UseFont = false;
            this.TxtAmoutWordMotabaqy.StylePriority.UseForeColor = false;
            this.TxtAmoutWordMotabaqy.StylePriority.UsePadding = false;
            this.TxtAmoutWordMotabaqy.StylePriority.UseTextAlignment = false;
            this.TxtAmoutWordMotabaqy.Text = "TxtAmoutWordMotabaqy";
            this.TxtAmoutWordMotabaqy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtAmoutWordMotabaqy.Weight = 50.70127429406293D;
            // 
            // FhMotabaqy
            // 
            this.FhMotabaqy.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhMotabaqy.Multiline = true;
            this.FhMotabaqy.Name = "FhMotabaqy";
            this.FhMotabaqy.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhMotabaqy.StylePriority.UseFont = false;
            this.FhMotabaqy.StylePriority.UsePadding = false;
            this.FhMotabaqy.StylePriority.UseTextAlignment = false;
            this.FhMotabaqy.Text = "FhMotabaqy";
            this.FhMotabaqy.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhMotabaqy.Weight = 22.29625823336469D;
            // 
            // xrTableCell15
            // 
            this.xrTableCell15.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell15.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell15.Multiline = true;
            this.xrTableCell15.Name = "xrTableCell15";
            this.xrTableCell15.Padding = new DevExpress.XtraPrinting.PaddingInfo(7, 2, 0, 0, 100F);
            this.xrTableCell15.StylePriority.UseBackColor = false;
            this.xrTableCell15.StylePriority.UseFont = false;
            this.xrTableCell15.StylePriority.UsePadding = false;
            this.xrTableCell15.StylePriority.UseTextAlignment = false;
            this.xrTableCell15.Text = "المتبقي";
            this.xrTableCell15.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell15.Weight = 9.927890511258395D;
            // 
            // xrTableRow7
            // 
            this.xrTableRow7.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
            this.FhNote,
            this.xrTableCell3});
            this.xrTableRow7.Name = "xrTableRow7";
            this.xrTableRow7.Weight = 1D;
            // 
            // FhNote
            // 
            this.FhNote.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhNote.Multiline = true;
            this.FhNote.Name = "FhNote";
            this.FhNote.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.FhNote.StylePriority.UseFont = false;
            this.FhNote.StylePriority.UsePadding = false;
            this.FhNote.StylePriority.UseTextAlignment = false;
            this.FhNote.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            this.FhNote.Weight = 33.947867514001416D;
            // 
            // xrTableCell3
            // 
            this.xrTableCell3.BackColor = System.Drawing.Color.AliceBlue;
            this.xrTableCell3.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrTableCell3.Multiline = true;
            this.xrTableCell3.Name = "xrTableCell3";
            this.xrTableCell3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 10, 0, 0, 100F);
            this.xrTableCell3.StylePriority.UseBackColor = false;
            this.xrTableCell3.StylePriority.UseFont = false;
            this.xrTableCell3.StylePriority.UsePadding = false;
            this.xrTableCell3.StylePriority.UseTextAlignment = false;
            this.xrTableCell3.Text = "ملاحظات";
            this.xrTableCell3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.xrTableCell3.Weight = 4.617016843895574D;
            // 
            // TxtPhone
            // 
            this.TxtPhone.AutoWidth = true;
            this.TxtPhone.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.TxtPhone.LocationFloat = new DevExpress.Utils.PointFloat(364.2841F, 213.627F);
            this.TxtPhone.Multiline = true;
            this.TxtPhone.Name = "TxtPhone";
            this.TxtPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TxtPhone.SizeF = new System.Drawing.SizeF(300.8024F, 26.125F);
            this.TxtPhone.StylePriority.UseFont = false;
            this.TxtPhone.StylePriority.UseTextAlignment = false;
            this.TxtPhone.Text = "TxtPhone";
            this.TxtPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtPhone.TextFormatString = "[{0}]";
            // 
            // xrLabel9
            // 
            this.xrLabel9.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel9.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel9.LocationFloat = new DevExpress.Utils.PointFloat(667.0865F, 213.627F);
            this.xrLabel9.Multiline = true;
            this.xrLabel9.Name = "xrLabel9";
            this.xrLabel9.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel9.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel9.SizeF = new System.Drawing.SizeF(74.46552F, 26.125F);
            this.xrLabel9.StylePriority.UseBackColor = false;
            this.xrLabel9.StylePriority.UseFont = false;
            this.xrLabel9.StylePriority.UseTextAlignment = false;
            this.xrLabel9.Text = "التليفون";
            this.xrLabel9.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // TxtAddress
            // 
            this.TxtAddress.AutoWidth = true;
            this.TxtAddress.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.TxtAddress.LocationFloat = new DevExpress.Utils.PointFloat(364.2841F, 241.752F);
            this.TxtAddress.Multiline = true;
            this.TxtAddress.Name = "TxtAddress";
            this.TxtAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TxtAddress.SizeF = new System.Drawing.SizeF(300.8025F, 26.12497F);
            this.TxtAddress.StylePriority.UseFont = false;
            this.TxtAddress.StylePriority.UseTextAlignment = false;
            this.TxtAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtAddress.TextFormatString = "[{0}]";
            // 
            // xrLabel5
            // 
            this.xrLabel5.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel5.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel5.LocationFloat = new DevExpress.Utils.PointFloat(667.0864F, 241.752F);
            this.xrLabel5.Multiline = true;
            this.xrLabel5.Name = "xrLabel5";
            this.xrLabel5.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel5.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel5.SizeF = new System.Drawing.SizeF(74.46558F, 26.12503F);
            this.xrLabel5.StylePriority.UseBackColor = false;
            this.xrLabel5.StylePriority.UseFont = false;
            this.xrLabel5.StylePriority.UseTextAlignment = false;
            this.xrLabel5.Text = "العنوان";
            this.xrLabel5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel1
            // 
            this.xrLabel1.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel1.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel1.LocationFloat = new DevExpress.Utils.PointFloat(667.0865F, 185.502F);
            this.xrLabel1.Multiline = true;
            this.xrLabel1.Name = "xrLabel1";
            this.xrLabel1.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.xrLabel1.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel1.SizeF = new System.Drawing.SizeF(74.46552F, 26.125F);
            this.xrLabel1.StylePriority.UseBackColor = false;
            this.xrLabel1.StylePriority.UseFont = false;
            this.xrLabel1.StylePriority.UsePadding = false;
            this.xrLabel1.StylePriority.UseTextAlignment = false;
            this.xrLabel1.Text = "الاسم";
            this.xrLabel1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // TxtName
            // 
            this.TxtName.AutoWidth = true;
            this.TxtName.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.TxtName.LocationFloat = new DevExpress.Utils.PointFloat(364.2841F, 185.502F);
            this.TxtName.Multiline = true;
            this.TxtName.Name = "TxtName";
            this.TxtName.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.TxtName.SizeF = new System.Drawing.SizeF(300.8024F, 26.125F);
            this.TxtName.StylePriority.UseFont = false;
            this.TxtName.StylePriority.UseTextAlignment = false;
            this.TxtName.Text = "TxtName";
            this.TxtName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.TxtName.TextFormatString = "[{0}]";
            // 
            // LblComName
            // 
            this.LblComName.Font = new DevExpress.Drawing.DXFont("Times New Roman", 16F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblComName.ForeColor = System.Drawing.Color.Black;
            this.LblComName.LocationFloat = new DevExpress.Utils.PointFloat(232.9841F, 2F);
            this.LblComName.Multiline = true;
            this.LblComName.Name = "LblComName";
            this.LblComName.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblComName.SizeF = new System.Drawing.SizeF(508.02F, 38F);
            this.LblComName.StylePriority.UseFont = false;
            this.LblComName.StylePriority.UseForeColor = false;
            this.LblComName.StylePriority.UsePadding = false;
            this.LblComName.StylePriority.UseTextAlignment = false;
            this.LblComName.Text = "SAMPLE COMPANY";
            this.LblComName.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // PicLogo
            // 
            this.PicLogo.LocationFloat = new DevExpress.Utils.PointFloat(13.84659F, 2.333328F);
            this.PicLogo.Name = "PicLogo";
            this.PicLogo.SizeF = new System.Drawing.SizeF(168.2827F, 132.8767F);
            this.PicLogo.Sizing = DevExpress.XtraPrinting.ImageSizeMode.StretchImage;
            // 
            // LblPhone
            // 
            this.LblPhone.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblPhone.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.LblPhone.LocationFloat = new DevExpress.Utils.PointFloat(231.2141F, 76.00002F);
            this.LblPhone.Multiline = true;
            this.LblPhone.Name = "LblPhone";
            this.LblPhone.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblPhone.SizeF = new System.Drawing.SizeF(509.0155F, 28.21001F);
            this.LblPhone.StylePriority.UseFont = false;
            this.LblPhone.StylePriority.UseForeColor = false;
            this.LblPhone.StylePriority.UsePadding = false;
            this.LblPhone.StylePriority.UseTextAlignment = false;
            this.LblPhone.Text = "0100000000 - 0100000001";
            this.LblPhone.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // FhType
            // 
            this.FhType.AnchorHorizontal = DevExpress.XtraReports.UI.HorizontalAnchorStyles.Left | DevExpress.XtraReports.UI.HorizontalAnchorStyles.Right;
            this.FhType.BackColor = System.Drawing.Color.White;
            this.FhType.BorderColor = System.Drawing.Color.Transparent;
            this.FhType.Font = new DevExpress.Drawing.DXFont("Times New Roman", 16F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhType.ForeColor = System.Drawing.Color.DimGray;
            this.FhType.LocationFloat = new DevExpress.Utils.PointFloat(15.32571F, 144.8767F);
            this.FhType.Multiline = true;
            this.FhType.Name = "FhType";
            this.FhType.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            this.FhType.SizeF = new System.Drawing.SizeF(724.2263F, 34.46007F);
            this.FhType.StylePriority.UseBackColor = false;
            this.FhType.StylePriority.UseBorderColor = false;
            this.FhType.StylePriority.UseFont = false;
            this.FhType.StylePriority.UseForeColor = false;
            this.FhType.StylePriority.UsePadding = false;
            this.FhType.StylePriority.UseTextAlignment = false;
            this.FhType.Text = "FhType";
            this.FhType.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // 
            // FhCode
            // 
            this.FhCode.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhCode.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.FhCode.LocationFloat = new DevExpress.Utils.PointFloat(16.80482F, 185.5019F);
            this.FhCode.Multiline = true;
            this.FhCode.Name = "FhCode";
            this.FhCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 8, 0, 0, 100F);
            this.FhCode.SizeF = new System.Drawing.SizeF(216.1793F, 27.29324F);
            this.FhCode.StylePriority.UseFont = false;
            this.FhCode.StylePriority.UseForeColor = false;
            this.FhCode.StylePriority.UsePadding = false;
            this.FhCode.StylePriority.UseTextAlignment = false;
            this.FhCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // FhDate
            // 
            this.FhDate.AutoWidth = true;
            this.FhDate.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.FhDate.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.FhDate.LocationFloat = new DevExpress.Utils.PointFloat(15.32571F, 214.7951F);
            this.FhDate.Multiline = true;
            this.FhDate.Name = "FhDate";
            this.FhDate.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.FhDate.SizeF = new System.Drawing.SizeF(217.6584F, 26.12498F);
            this.FhDate.StylePriority.UseFont = false;
            this.FhDate.StylePriority.UseForeColor = false;
            this.FhDate.StylePriority.UsePadding = false;
            this.FhDate.StylePriority.UseTextAlignment = false;
            this.FhDate.Text = "FhDate";
            this.FhDate.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            this.FhDate.TextFormatString = "[{0}]";
            // 
            // xrLabel7
            // 
            this.xrLabel7.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel7.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel7.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.xrLabel7.LocationFloat = new DevExpress.Utils.PointFloat(236.9841F, 185.502F);
            this.xrLabel7.Multiline = true;
            this.xrLabel7.Name = "xrLabel7";
            this.xrLabel7.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel7.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel7.SizeF = new System.Drawing.SizeF(116.4396F, 27.29311F);
            this.xrLabel7.StylePriority.UseBackColor = false;
            this.xrLabel7.StylePriority.UseFont = false;
            this.xrLabel7.StylePriority.UseForeColor = false;
            this.xrLabel7.StylePriority.UseTextAlignment = false;
            this.xrLabel7.Text = "الكود";
            this.xrLabel7.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // xrLabel8
            // 
            this.xrLabel8.BackColor = System.Drawing.Color.Transparent;
            this.xrLabel8.Font = new DevExpress.Drawing.DXFont("Times New Roman", 11F, DevExpress.Drawing.DXFontStyle.Bold);
            this.xrLabel8.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.xrLabel8.LocationFloat = new DevExpress.Utils.PointFloat(236.9841F, 214.7952F);
            this.xrLabel8.Multiline = true;
            this.xrLabel8.Name = "xrLabel8";
            this.xrLabel8.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            this.xrLabel8.RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes;
            this.xrLabel8.SizeF = new System.Drawing.SizeF(116.4396F, 26.12489F);
            this.xrLabel8.StylePriority.UseBackColor = false;
            this.xrLabel8.StylePriority.UseFont = false;
            this.xrLabel8.StylePriority.UseForeColor = false;
            this.xrLabel8.StylePriority.UseTextAlignment = false;
            this.xrLabel8.Text = "التاريخ";
            this.xrLabel8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            // 
            // LblAddress
            // 
            this.LblAddress.AnchorHorizontal = DevExpress.XtraReports.UI.HorizontalAnchorStyles.Left | DevExpress.XtraReports.UI.HorizontalAnchorStyles.Right;
            this.LblAddress.BackColor = System.Drawing.Color.White;
            this.LblAddress.BorderColor = System.Drawing.Color.Transparent;
            this.LblAddress.Font = new DevExpress.Drawing.DXFont("Times New Roman", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.LblAddress.ForeColor = System.Drawing.Color.Black;
            this.LblAddress.LocationFloat = new DevExpress.Utils.PointFloat(231.2141F, 42F);
            this.LblAddress.Multiline = true;
            this.LblAddress.Name = "LblAddress";
            this.LblAddress.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 15, 0, 0, 100F);
            this.LblAddress.SizeF = new System.Drawing.SizeF(509.79F, 30F);
            this.LblAddress.StylePriority.UseBackColor = false;
            this.LblAddress.StylePriority.UseBorderColor = false;
            this.LblAddress.StylePriority.UseFont = false;
            this.LblAddress.StylePriority.UseForeColor = false;
            this.LblAddress.StylePriority.UsePadding = false;
            this.LblAddress.StylePriority.UseTextAlignment = false;
            this.LblAddress.Text = "1 شارع المثال";
            this.LblAddress.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // GroupHeader1
            // 
            this.GroupHeader1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            this.UserName,
            this.lableUser,
            this.xrSubreportDetails,
            this.ComActivite,
            this.LblComName,
            this.PicLogo,
            this.LblPhone,
            this.LblAddress,
            this.FhType,
            this.FhCode,
            this.FhDate,
            this.xrLabel7,
            this.xrLabel8,
            this.TxtPhone,
            this.xrLabel9,
            this.TxtAddress,
            this.xrLabel5,
            this.xrLabel1,
            this.TxtName});
            this.GroupHeader1.HeightF = 328.0417F;
            this.GroupHeader1.Name = "GroupHeader1";
            // 
            // xrSubreportDetails
            // 
            this.xrSubreportDetails.LocationFloat = new DevExpress.Utils.PointFloat(15.32571F, 276.2534F);
            this.xrSubreportDetails.Name = "xrSubreportDetails";
            this.xrSubreportDetails.SizeF = new System.Drawing.SizeF(726.2264F, 41.78827F);
            this.xrSubreportDetails.BeforePrint += new DevExpress.XtraReports.UI.BeforePrintEventHandler(this.DetailSubReport_BeforePrint);
            // 
            // FatoraReportA4List
            // 
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.TopMargin,
            this.BottomMargin,
            this.DetailReport1,
            this.GroupHeader1});
            this.Font = new DevExpress.Drawing.DXFont("Segoe UI Semibold", 9.75F);
            this.Margins = new DevExpress.Drawing.DXMargins(47F, 23F, 9.375F, 57.76348F);
            this.PageHeight = 1169;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            this.Version = "21.1";
            xrWatermark1.Id = null;
            this.Watermarks.AddRange(new DevExpress.XtraPrinting.Drawing.Watermark[] {
            xrWatermark1});
            ((System.ComponentModel.ISupportInitialize)(this.xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xtraTabbedMdiManager1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
        #endregion
    }
}
