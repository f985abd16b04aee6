/*
 * Builds a right-to-left A4 report with a fixed layout, then fills it from a row table through
 * BindData. The constructor sets up the page and calls CreateBands, which creates the header
 * labels, a column-title table that repeats on each page, a detail table whose cells get their
 * values from expression bindings, and a footer. BindData copies the usable input rows into a new
 * DataTable, makes it the DataSource and sets the label texts from its parameters and from the
 * quantity total it adds up. The label fields are created in CreateBands, so BindData works only
 * on an instance made by this constructor.
 */
using System;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;

using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReborts.Foater
{
    public sealed class PrepOrderReportA4 : XtraReport
    {
        /// <summary>
        /// One shared color for the account-line rule, both table grids and the total-line rule, so
        /// changing it restyles every drawn line at once.
        /// </summary>
        private static readonly Color LineColor = Color.FromArgb(90, 90, 90);

        // Bands controls
        private XRLabel _lblCompany;
        /// <summary>
        /// Created in CreateBands with empty text and filled in by BindData.
        /// </summary>
        private XRLabel _lblInfoLine;
        private XRLabel _lblAccountLine;
        private XRTable _headerTable;
        private XRTable _detailTable;
        private XRLabel _lblTotalQty;
        private XRLabel _lblSignatures;

        public PrepOrderReportA4()
        {
            // Page setup
            ReportUnit = ReportUnit.HundredthsOfAnInch;
            // Every control below is 770 units wide and starts at x 0, so all bands share one left
            // edge and width.
            PaperKind = DXPaperKind.A4;
            Margins = (DXMargins)new Margins(40, 40, 40, 40);

            // These two settings make text read right to left and mirror the placement of controls
            // within each band.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = RightToLeftLayout.Yes;

            // Report-wide default font, although every control below also sets its own font.
            Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 10f);

            CreateBands();
        }

        /// <summary>
        /// Adds four bands in order: report header (printed once), page header, detail (once per
        /// data row) and report footer.
        /// </summary>
        private void CreateBands()
        {
            // ReportHeader (Company + info + Title)
            var rh = new ReportHeaderBand { HeightF = 150 };

            _lblCompany = new XRLabel
            {
                BoundsF = new RectangleF(0, 0, 770, 40),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 18f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = string.Empty
            };
            rh.Controls.Add(_lblCompany);

            _lblInfoLine = new XRLabel
            {
                BoundsF = new RectangleF(0, 44, 770, 26),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 11f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = string.Empty
            };
            rh.Controls.Add(_lblInfoLine);

            // The bottom border on this label draws a rule that closes the header block above the
            // title.
            _lblAccountLine = new XRLabel
            {
                BoundsF = new RectangleF(0, 78, 770, 28),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 12f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(8, 8, 0, 0),
                Borders = BorderSide.Bottom,
                BorderColor = LineColor,
                BorderWidth = 1f,
                Text = string.Empty
            };
            rh.Controls.Add(_lblAccountLine);

            // The title stays local and is not kept in a field because its text is set here and
            // never changed later.
            var title = new XRLabel
            {
                BoundsF = new RectangleF(0, 114, 770, 28),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 13f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = Localization2.UiStrings.Xh()
            };
            rh.Controls.Add(title);

            Bands.Add(rh);

            // PageHeader (Table Header) - height 30
            var ph = new PageHeaderBand { HeightF = 30 };

            _headerTable = new XRTable
            {
                BoundsF = new RectangleF(0, 0, 770, 28),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 10.5f, DXFontStyle.Bold),
                Borders = BorderSide.All,
                BorderColor = LineColor,
                BorderWidth = 1f,
                BackColor = Color.FromArgb(240, 242, 246)
            };

            // The weights 0.5, 1.4, 3.4, 1.1, 1.1 and 1.5 add up to 9.0, and each cell gets that
            // share of 770. For example, 3.4/9 × 770 ≈ 291. The detail row uses the same weights,
            // so changing one row without the other misaligns the columns.
            var headerRow = new XRTableRow();
            headerRow.Cells.Add(Cell(Localization2.UiStrings.NoHeader(), 0.5f));
            headerRow.Cells.Add(Cell(Localization2.UiStrings.XI(), 1.4f));
            headerRow.Cells.Add(Cell(Localization2.UiStrings.Xi(), 3.4f));
            headerRow.Cells.Add(Cell(Localization2.UiStrings.XJ(), 1.1f));
            headerRow.Cells.Add(Cell(Localization2.UiStrings.Xj(), 1.1f));
            headerRow.Cells.Add(Cell(Localization2.UiStrings.XK(), 1.5f));
            _headerTable.Rows.Add(headerRow);

            ph.Controls.Add(_headerTable);
            Bands.Add(ph);

            // Detail - height 26 per row
            var detail = new DetailBand { HeightF = 26 };

            // The table is 24 high inside a 26-high band, which leaves a 2-unit gap under each
            // printed row.
            _detailTable = new XRTable
            {
                BoundsF = new RectangleF(0, 0, 770, 24),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 10f),
                Borders = BorderSide.All,
                BorderColor = LineColor,
                BorderWidth = 1f
            };

            var detailRow = new XRTableRow();
            detailRow.Cells.Add(CellBind(Localization2.UiStrings.Xk(), 0.5f, TextAlignment.MiddleCenter));
            detailRow.Cells.Add(CellBind(Localization2.UiStrings.XL(), 1.4f, TextAlignment.MiddleCenter));
            detailRow.Cells.Add(CellBind(Localization2.UiStrings.Xl(), 3.4f, TextAlignment.MiddleRight));
            detailRow.Cells.Add(CellBind(Localization2.UiStrings.XM(), 1.1f, TextAlignment.MiddleCenter));
            detailRow.Cells.Add(CellBind(Localization2.UiStrings.Xm(), 1.1f, TextAlignment.MiddleCenter));
            detailRow.Cells.Add(CellBind(Localization2.UiStrings.XN(), 1.5f, TextAlignment.MiddleCenter));
            _detailTable.Rows.Add(detailRow);

            detail.Controls.Add(_detailTable);
            Bands.Add(detail);

            // ReportFooter - total qty + signatures
            var rf = new ReportFooterBand { HeightF = 110 };

            // The top border draws a rule above the total line, and the label sits 6 units down in
            // the footer.
            _lblTotalQty = new XRLabel
            {
                BoundsF = new RectangleF(0, 6, 770, 28),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 12f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(10, 10, 0, 0),
                Borders = BorderSide.Top,
                BorderColor = LineColor,
                BorderWidth = 1f,
                Text = string.Empty
            };
            rf.Controls.Add(_lblTotalQty);

            // The signature text is fixed at construction, and BindData does not change it.
            _lblSignatures = new XRLabel
            {
                BoundsF = new RectangleF(0, 56, 770, 30),
                Font = new DXFont(Localization2.UiStrings.DefaultFontFamily(), 11f),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = Localization2.UiStrings.Xn()
            };
            rf.Controls.Add(_lblSignatures);

            Bands.Add(rf);
        }

        /// <summary>
        /// Builds a header cell with static text that is always centered. Its padding matches
        /// CellBind so the header and detail text line up.
        /// </summary>
        private static XRTableCell Cell(string text, float weight)
        {
            return new XRTableCell
            {
                Text = text,
                Weight = weight,
                TextAlignment = TextAlignment.MiddleCenter,
                Padding = new PaddingInfo(4, 4, 2, 2)
            };
        }

        /// <summary>
        /// Builds a detail cell with no static text. Its content comes from an expression binding
        /// whose expression is propName. CanShrink is false so an empty value still prints a
        /// full-height cell.
        /// </summary>
        private static XRTableCell CellBind(string propName, float weight, TextAlignment align)
        {
            var c = new XRTableCell
            {
                Weight = weight,
                TextAlignment = align,
                Padding = new PaddingInfo(4, 4, 2, 2),
                CanShrink = false
            };
            c.ExpressionBindings.Add(new ExpressionBinding(Localization2.UiStrings.BindingEventName(), Localization2.UiStrings.BindingPropertyName(), propName));
            return c;
        }

        /// <summary>
        /// Replaces the DataSource and all the label texts on each call. Null or blank text
        /// arguments fall back to empty or placeholder text rather than throwing.
        /// </summary>
        public void BindData(
            DataTable invoiceItems,
            string companyName,
            string invoiceCode,
            DateTime invoiceDate,
            string accountName,
            string fallbackStoreName)
        {
            // Builds a new table instead of binding invoiceItems directly, so the report sees only
            // the kept rows, in a fixed set of columns.
            var dt = new DataTable(Localization2.UiStrings.XO());
            dt.Columns.Add(Localization2.UiStrings.NW(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.MZ(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.ItemCodeField(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.ItemNameField(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.QuantityAltField(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.Xo(), typeof(string));

            decimal totalQty = 0;
            // The row number counts up only for kept rows, so numbering has no gaps. For example,
            // if three input rows come in and the second has quantity 0, the printed numbers are 1
            // and 2.
            int row = 1;

            // A null table gives an empty report with a total of 0 and a count of 0.
            if (invoiceItems != null)
            {
                foreach (DataRow r in invoiceItems.Rows)
                {
                    // Reading the fields of a deleted DataRow throws, so deleted rows are skipped
                    // before any value is read.
                    if (r.RowState == DataRowState.Deleted) continue;

                    decimal qty = GetDecimal(r, Localization2.UiStrings.QuantityField(), Localization2.UiStrings.QuantityAltField(), Localization2.UiStrings.XP(), Localization2.UiStrings.mI());
                    // Rows whose quantity is zero, negative or unreadable are dropped, because
                    // GetDecimal returns 0 when no listed column parses.
                    if (qty <= 0) continue;

                    var nr = dt.NewRow();
                    nr[Localization2.UiStrings.NW()] = row++;
                    nr[Localization2.UiStrings.MZ()] = GetString(r, Localization2.UiStrings.Xp(), Localization2.UiStrings.MZ(), Localization2.UiStrings.XQ());
                    nr[Localization2.UiStrings.ItemCodeField()] = GetString(r, Localization2.UiStrings.Xq(), Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.XR(), Localization2.UiStrings.gN());
                    nr[Localization2.UiStrings.ItemNameField()] = GetString(r, Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.Xr(), Localization2.UiStrings.MeasureKeyPrefix());
                    // The quantity is stored as formatted text because this column is typed
                    // string. The footer total uses the same format string, so the rows and the
                    // total look alike.
                    nr[Localization2.UiStrings.QuantityAltField()] = qty.ToString(Localization2.UiStrings.XS());
                    string itemStore = GetString(r, Localization2.UiStrings.Xo(), Localization2.UiStrings.Xs());
                    // A blank per-row store value takes fallbackStoreName, and a null fallback
                    // becomes empty.
                    nr[Localization2.UiStrings.Xo()] = string.IsNullOrWhiteSpace(itemStore) ? (fallbackStoreName ?? string.Empty) : itemStore;

                    dt.Rows.Add(nr);
                    totalQty += qty;
                }
            }

            DataSource = dt;

            _lblCompany.Text = string.IsNullOrWhiteSpace(companyName) ? string.Empty : companyName.Trim();
            // The same invoiceDate is printed twice with two different format strings, joined by
            // separator texts.
            _lblInfoLine.Text = Localization2.UiStrings.XT() + (invoiceCode ?? string.Empty)
                + Localization2.UiStrings.Xt() + invoiceDate.ToString(Localization2.UiStrings.gv())
                + Localization2.UiStrings.XU() + invoiceDate.ToString(Localization2.UiStrings.DateTimeFormat());

            _lblAccountLine.Text = Localization2.UiStrings.XV() + (string.IsNullOrWhiteSpace(accountName) ? Localization2.UiStrings.EmptyValueText() : accountName.Trim()) + Localization2.UiStrings.Xv();
            // The count is the number of kept rows, not the number of input rows.
            _lblTotalQty.Text = Localization2.UiStrings.XW() + totalQty.ToString(Localization2.UiStrings.XS()) + Localization2.UiStrings.Xw() + dt.Rows.Count.ToString();

            // Concatenating a null invoiceCode or accountName adds nothing here, but unlike the
            // labels above, these values are not trimmed.
            DisplayName = Localization2.UiStrings.XX() + invoiceCode + Localization2.UiStrings.PayTypeSeparator() + accountName;
        }

        /// <summary>
        /// Returns the first trimmed, non-blank value among the named columns, in argument order.
        /// Names missing from the row's table and DBNull values are skipped without an error. If
        /// nothing qualifies, it returns an empty string.
        /// </summary>
        private static string GetString(DataRow r, params string[] columns)
        {
            foreach (var c in columns)
            {
                if (r.Table.Columns.Contains(c) && r[c] != DBNull.Value)
                {
                    var s = Convert.ToString(r[c]);
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Tries the columns in argument order and returns the first value that parses. Failing
        /// text moves on to the next column instead of throwing, and 0 means no column gave a
        /// number.
        /// </summary>
        private static decimal GetDecimal(DataRow r, params string[] columns)
        {
            foreach (var c in columns)
            {
                if (r.Table.Columns.Contains(c) && r[c] != DBNull.Value)
                {
                    decimal v;
                    // Converting to text with the invariant culture gives a stored numeric value a
                    // '.' decimal point, which the invariant parse then accepts.
                    // NumberStyles.Number also accepts a sign and thousands commas, so "1,250.5"
                    // parses as 1250.5.
                    if (decimal.TryParse(Convert.ToString(r[c], CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out v))
                        return v;
                }
            }
            return 0;
        }
    }
}
