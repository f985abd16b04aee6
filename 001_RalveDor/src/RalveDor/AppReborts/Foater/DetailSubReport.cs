/*
 * Builds a right-to-left invoice line-item subreport in code. It has a bordered header table, a
 * data-bound detail row that repeats for each record in alternating colors, and a footer label
 * with the summed quantity. The constructor creates the three bands, both tables and the label,
 * and each table builder stores its row's cells and its sixth cell in fields. Just before
 * printing, OnBeforePrint walks a DataView source to total the quantity field and to detect any
 * discount above 0.005. ApplyColumnWidths then rebuilds both rows with or without the sixth cell,
 * and the total is formatted into the label.
 */
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;

namespace RalveDor.AppReborts.Foater
{
    public class DetailSubReport : XtraReport
    {
        /// <summary>
        /// Both width arrays add up to this value (32+250+60+66+100+78+140.2264 = 726.2264).
        /// Putting 328 and 0 in place of 250 and 78 keeps the same total, so either layout spans
        /// the same width.
        /// </summary>
        private const float TableWidth = 726.2264f;

        // Column widths, in column order.
        private static readonly float[] ColumnWidths = { 32f, 250f, 60f, 66f, 100f, 78f, 140.2264f };

        // Used when the invoice has zero discount on every line. The
        // discount column is hidden and its allocation redistributed
        // to the Item column so the row still reaches the right edge.
        private static readonly float[] ColumnWidthsNoDiscount = { 32f, 328f, 60f, 66f, 100f, 0f, 140.2264f };

        // Non-static - tracks this report's total quantity
        // so it is NOT shared between DetailSubReport inside the same form.
        public XRLabel TotalQtyLabel;
        /// <summary>
        /// Reset to zero at the start of each BeforePrint and then summed over the data rows, so it
        /// reflects only the latest print pass.
        /// </summary>
        public decimal TotalQty;

        public DetailSubReport()
        {
            this.InitializeComponent();

            // RTL across the whole report
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = RightToLeftLayout.Yes;

            // Custom paper with zero margins, so the 726.2264-wide tables and the footer label sit
            // inside the 727-unit page with no offset.
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            this.PageWidth = 727;
            this.PageHeight = 300;
            this.Margins = new DXMargins(0f, 0f, 0f, 0f);

            // Header band
            PageHeaderBand headerBand = new PageHeaderBand() { HeightF = 30f };
            this.Bands.Add(headerBand);

            // Detail band - alternating rows: soft blue-white / pure white.
            DetailBand detailBand = new DetailBand() { HeightF = 25f };
            this.Bands.Add(detailBand);

            ReportFooterBand footerBand = new ReportFooterBand() { HeightF = 30f };
            this.Bands.Add(footerBand);

            // Header table
            XRTable headerTable = this.CreateHeaderTable();
            headerBand.Controls.Add(headerTable);

            // Detail table
            XRTable detailTable = this.CreateDetailTable();
            detailBand.Controls.Add(detailTable);

            // Banded styles - all colors defined as literal values.
            this.StyleSheet.AddRange(new XRControlStyle[]
            {
                new XRControlStyle
                {
                    Name = Localization2.UiStrings.AltRowStyleName(),
                    BackColor = Color.FromArgb(246, 249, 255)   // soft blue-white
                },
                new XRControlStyle
                {
                    Name = Localization2.UiStrings.RegularRowStyleName(),
                    BackColor = Color.White                     // pure white
                }
            });
            // These names are looked up in the style sheet filled above, so they must return the
            // same strings as the Name values given there.
            detailBand.EvenStyleName = Localization2.UiStrings.AltRowStyleName(); // index 0 — soft blue-white
            detailBand.OddStyleName = Localization2.UiStrings.RegularRowStyleName(); // index 1 — pure white

            // Footer - total quantity label right below the table
            this.TotalQtyLabel = new XRLabel
            {
                BoundsF = new RectangleF(0f, 2f, TableWidth, 24f),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleLeft,
                Padding = new PaddingInfo(2, 8, 0, 0, 100f),
                RightToLeft = RightToLeft.Yes
            };
            footerBand.Controls.Add(this.TotalQtyLabel);

            // The layout and total are decided when printing starts, not here, because the
            // constructor receives no data.
            this.BeforePrint += new BeforePrintEventHandler(this.OnBeforePrint);
        }

        // Cells captured at construction so the rows can be rebuilt
        // when the discount column is shown or hidden.
        private DevExpress.XtraReports.UI.XRTableCell[] _headerCells = new DevExpress.XtraReports.UI.XRTableCell[0];
        private DevExpress.XtraReports.UI.XRTableCell[] _dataCells = new DevExpress.XtraReports.UI.XRTableCell[0];
        /// <summary>
        /// Holds the sixth cell of each row by reference. ApplyTableColumnWidths skips it by
        /// identity, and AppliedDiscountColumnWidth checks whether it is still in the row.
        /// </summary>
        private DevExpress.XtraReports.UI.XRTableCell _headerDiscountCell;
        private DevExpress.XtraReports.UI.XRTableCell _dataDiscountCell;
        private DevExpress.XtraReports.UI.XRTable _headerTable;
        private DevExpress.XtraReports.UI.XRTable _detailTable;

        /// <summary>
        /// Copies the row's cells into a new array, so the snapshot still holds every original cell
        /// after row.Cells.Clear() removes them from the row.
        /// </summary>
        private static DevExpress.XtraReports.UI.XRTableCell[] GetCells(DevExpress.XtraReports.UI.XRTableRow row)
        {
            DevExpress.XtraReports.UI.XRTableCell[] array = new DevExpress.XtraReports.UI.XRTableCell[row.Cells.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = row.Cells[i];
            }
            return array;
        }

        // WidthF of the discount column in the detail table, or 0 when it is hidden.
        public float AppliedDiscountColumnWidth
        {
            get
            {
                // A hidden discount cell is removed from the row, not just made invisible, so
                // membership in Rows[0] decides whether a width is reported.
                if (_dataDiscountCell != null && _detailTable != null && _detailTable.Rows[0].Cells.Contains(_dataDiscountCell))
                {
                    return _dataDiscountCell.WidthF;
                }
                return 0f;
            }
        }

        // WidthF of the Item column in the detail table.
        public float AppliedItemColumnWidth
        {
            get
            {
                if (_detailTable != null)
                {
                    // Index 1 is the second cell, which absorbs the discount column's 78 when that
                    // column is hidden (250 versus 328 in the weight arrays).
                    return _detailTable.Rows[0].Cells[1].WidthF;
                }
                return 0f;
            }
        }

        // WidthF of the row-number column in the detail table.
        public float AppliedRowNoColumnWidth
        {
            get
            {
                if (_detailTable != null)
                {
                    return _detailTable.Rows[0].Cells[0].WidthF;
                }
                return 0f;
            }
        }


        /// <summary>
        /// Sizes the columns of the header and detail tables, showing the
        /// discount column only when the invoice has any meaningful discount.
        /// </summary>
        public void ApplyColumnWidths(bool withDiscount)
        {
            // Both tables get the same choice so header and detail columns stay aligned.
            ApplyTableColumnWidths(_headerTable, _headerDiscountCell, withDiscount);
            ApplyTableColumnWidths(_detailTable, _dataDiscountCell, withDiscount);
        }

        // Rebuilds the row from the captured cells, leaving out the discount
        // cell when it is not wanted, and re-applies the column weights.
        private void ApplyTableColumnWidths(DevExpress.XtraReports.UI.XRTable table, DevExpress.XtraReports.UI.XRTableCell discountCell, bool withDiscount)
        {
            // Returns without change until the table builders have filled these fields; after
            // construction all three are set.
            if (table == null || table.Rows.Count == 0 || discountCell == null)
                return;

            // BeginInit defers layout until EndInit, so the table is not recalculated while half
            // rebuilt. The finally makes sure EndInit runs even if a step throws.
            table.BeginInit();
            try
            {
                var row = table.Rows[0];
                // Chooses the snapshot by table reference; any table other than the header uses
                // the detail cells.
                var cells = (table == _headerTable) ? _headerCells : _dataCells;
                // Weights are looked up by each cell's original index, so skipping the discount
                // cell at index 5 does not shift later cells. The last cell still gets 140.2264.
                var widths = withDiscount ? ColumnWidths : ColumnWidthsNoDiscount;

                // Reset to original schema, then prune the discount cell
                // when this report variant doesn't have a discount column.
                row.Cells.Clear();
                // Cells are re-added from the snapshot in their original order, so alternating
                // calls put the discount cell back at its original position.
                for (int i = 0; i < cells.Length; i++)
                {
                    if (!withDiscount && cells[i] == discountCell) continue;
                    row.Cells.Add(cells[i]);
                }

                for (int i = 0; i < cells.Length; i++)
                {
                    if (!withDiscount && cells[i] == discountCell) continue;
                    // Weights are relative shares; without the discount cell, 32, 328, 60, 66, 100
                    // and 140.2264 still add up to the full table width.
                    cells[i].Weight = widths[i];
                }

                table.WidthF = TableWidth;
            }
            finally
            {
                table.EndInit();
            }

            // Visibility is set after EndInit. When the cell is hidden, it is also out of the row.
            discountCell.Visible = withDiscount;
        }

        private XRTable CreateHeaderTable()
        {
            XRTable table = new XRTable
            {
                BoundsF = new RectangleF(0f, 0f, TableWidth, 30f),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.5f, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                BackColor = Color.FromArgb(230, 237, 248),    // soft blue header band
                Borders = BorderSide.Top | BorderSide.Right | BorderSide.Bottom | BorderSide.Left,
                BorderColor = Color.FromArgb(190, 200, 215),
                BorderWidth = 1f,
            };

            XRTableRow headerRow = new XRTableRow();
            table.Rows.Add(headerRow);

            AddHeaderCell(headerRow, Localization2.UiStrings.NoHeader(), ColumnWidths[0]);
            AddHeaderCell(headerRow, Localization2.UiStrings.ItemColumnHeader(), ColumnWidths[1]);
            AddHeaderCell(headerRow, Localization2.UiStrings.QuantityHeader(), ColumnWidths[2]);
            AddHeaderCell(headerRow, Localization2.UiStrings.UnitPriceHeader(), ColumnWidths[3]);
            AddHeaderCell(headerRow, Localization2.UiStrings.SpecialHeader(), ColumnWidths[4]);
            // The sixth header cell is kept as the cell whose presence ApplyColumnWidths toggles.
            _headerDiscountCell = AddHeaderCell(headerRow, Localization2.UiStrings.ItemNameHeader(), ColumnWidths[5]);
            AddHeaderCell(headerRow, Localization2.UiStrings.ItemCodeHeader(), ColumnWidths[6]);
            _headerTable = table;
            // The snapshot is taken after all seven cells are added, so its indices line up with
            // both width arrays.
            _headerCells = GetCells(headerRow);

            return table;
        }

        private XRTable CreateDetailTable()
        {
            XRTable table = new XRTable
            {
                BoundsF = new RectangleF(0f, 0f, TableWidth, 25f),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f, FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.Bottom | BorderSide.Left | BorderSide.Right,
                BorderColor = Color.FromArgb(210, 216, 225),
                BorderWidth = 1f,
            };

            XRTableRow row = new XRTableRow();
            table.Rows.Add(row);

            AddBoundCell(row, Localization2.UiStrings.RowNumberField(), ColumnWidths[0], TextAlignment.MiddleCenter);
            AddBoundCell(row, Localization2.UiStrings.ItemCodeField(), ColumnWidths[1], TextAlignment.MiddleRight);
            AddBoundCell(row, Localization2.UiStrings.ItemNameField(), ColumnWidths[2], TextAlignment.MiddleCenter);
            AddBoundCell(row, Localization2.UiStrings.UnitPriceField(), ColumnWidths[3], TextAlignment.MiddleCenter);
            AddBoundCell(row, Localization2.UiStrings.SpecialField(), ColumnWidths[4], TextAlignment.MiddleCenter);
            // The sixth detail cell pairs with the sixth header cell and is shown or hidden
            // together with it.
            _dataDiscountCell = AddBoundCell(row, Localization2.UiStrings.DiscountPercentField(), ColumnWidths[5], TextAlignment.MiddleCenter);
            AddBoundCell(row, Localization2.UiStrings.TotalField(), ColumnWidths[6], TextAlignment.MiddleCenter);
            _detailTable = table;
            _dataCells = GetCells(row);

            return table;
        }

        /// <summary>
        /// Header cells hold fixed text and neither wrap nor shrink, which keeps each caption on
        /// one line.
        /// </summary>
        private static XRTableCell AddHeaderCell(XRTableRow row, string text, float width)
        {
            XRTableCell cell = new XRTableCell
            {
                Text = text,
                WidthF = width,
                Padding = new PaddingInfo(2, 2, 0, 0, 100f),
                TextAlignment = TextAlignment.MiddleCenter,
                WordWrap = false,
                CanShrink = false,
            };
            row.Cells.Add(cell);
            return cell;
        }

        // Bound version: each row's text comes from the given column name in the current
        // data row instead of having a fixed static Text.
        private static XRTableCell AddBoundCell(XRTableRow row, string columnName, float width, TextAlignment align)
        {
            XRTableCell cell = new XRTableCell
            {
                WidthF = width,
                Padding = new PaddingInfo(2, 4, 0, 0, 100f),
                TextAlignment = align,
                Multiline = true
            };
            // The null data source makes the binding read columnName from the report's own
            // DataSource for each detail record.
            cell.DataBindings.Add(Localization2.UiStrings.BindingPropertyName(), null, columnName);
            row.Cells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Parses the invariant string form with invariant culture first, then falls back to the
        /// current culture, and returns 0 if both fail. For example, 2.5m becomes "2.5" and parses
        /// back to 2.5, while "abc" yields 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal parsed;
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            if (decimal.TryParse(Convert.ToString(value), out parsed))
            {
                return parsed;
            }

            return 0;
        }

        private void OnBeforePrint(object sender, CancelEventArgs e)
        {
            // Reset first, because BeforePrint can fire again for the same report and the total
            // would otherwise keep growing.
            TotalQty = 0;

            bool hasDiscount = false;
            // Only a DataView source is examined; with any other source the total stays 0 and the
            // discount column is hidden.
            DataView view = this.DataSource as DataView;
            if (view != null)
            {
                foreach (DataRowView rowView in view)
                {
                    if (rowView == null || rowView.Row == null) continue;

                    // The column check runs for each row, so data without the quantity column adds
                    // nothing instead of throwing.
                    if (rowView.Row.Table.Columns.Contains(Localization2.UiStrings.QuantityField()))
                        TotalQty += ToDecimal(rowView[Localization2.UiStrings.QuantityField()]);

                    if (rowView.Row.Table.Columns.Contains(Localization2.UiStrings.DiscountField()))
                    {
                        decimal d = ToDecimal(rowView[Localization2.UiStrings.DiscountField()]);
                        // Counts a discount only beyond half a cent either way: 0.004 counts as
                        // none, while 0.01 or -0.01 shows the column. One such row is enough.
                        if (Math.Abs(d) > 0.005m) hasDiscount = true;
                    }
                }
            }

            // Applied before rendering so every printed row uses the chosen layout.
            ApplyColumnWidths(hasDiscount);

            TotalQtyLabel.Text = Localization2.UiStrings.TotalQuantityCaption() + FormatQuantity(TotalQty);
        }

        private static string FormatQuantity(decimal d)
        {
            // Rounding to 6 places first lets tiny fractions vanish. 3.0000001 becomes 3.000000,
            // equals its truncation, and takes the integer format, while 2.5 keeps its fraction
            // and takes the decimal format.
            decimal rounded = Math.Round(d, 6);
            if (rounded == Math.Truncate(rounded))
            {
                return rounded.ToString(Localization2.UiStrings.IntegerFormat(), CultureInfo.InvariantCulture);
            }

            return rounded.ToString(Localization2.UiStrings.DecimalFormat(), CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Empty, so the call at the start of the constructor does nothing; all layout is built in
        /// code.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }
}
