/*
 * Builds a right-to-left DevExpress report that prints one stock transfer document, and defines
 * the plain data holders used for transfer lists, lines, lookups and printing. BuildTransferReport
 * checks its inputs, takes paper size and margins from StoreDocumentPrintLayout, and copies the
 * detail table into a print table with added text columns. It then picks a column set from the
 * transfer type and the cost flag. That one column list feeds both the page-header band and the
 * detail band, so their cells share the same widths and order. The footer totals are recomputed
 * from the print table, not from the caller's table.
 */
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Items;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace App.Transfers.Views
{
    /// <summary>
    /// Stateless helper: every call creates a new report, print table and column list, so nothing
    /// carries over between prints.
    /// </summary>
    internal static class TransferReportBuilder
    {
        /// <summary>
        /// Transfer types 0 to 5 each get their own title. Any other value, including a negative
        /// one, falls through to the default title.
        /// </summary>
        public static string GetTitleLabel(int transferType)
        {
            switch (transferType)
            {
                case 0: return UiStrings.TransferTitleQuantity();
                case 1: return UiStrings.TransferTitleBalance();
                case 2: return UiStrings.TransferTitleAdjustment();
                case 3: return UiStrings.TransferTitleExp();
                case 4: return UiStrings.TransferTitleAccountBalance();
                case 5: return UiStrings.TransferTitleCashBalance();
                default: return UiStrings.TransferTitleDefault();
            }
        }

        /// <summary>
        /// Uses the same type codes as GetTitleLabel and also falls back to a default, so a new
        /// type code has to be added to both switches to get its own text.
        /// </summary>
        public static string GetSubtitleLabel(int transferType)
        {
            switch (transferType)
            {
                case 0: return UiStrings.TransferSubtitleQuantity();
                case 1: return UiStrings.TransferSubtitleBalance();
                case 2: return UiStrings.TransferSubtitleAdjustment();
                case 3: return UiStrings.TransferSubtitleExp();
                case 4: return UiStrings.TransferSubtitleAccountBalance();
                case 5: return UiStrings.TransferSubtitleCashBalance();
                default: return UiStrings.TransferSubtitleDefault();
            }
        }

        /// <summary>
        /// Builds a single line of number, date and status. A null header prints the empty-value
        /// text in all three places instead of throwing, and a null field inside a header simply
        /// concatenates as nothing.
        /// </summary>
        public static string GetTransferSummary(TransferPrintHeader h)
        {
            return UiStrings.TransferNoPrefix() + (h == null ? UiStrings.EmptyValueText() : h.TransferNo)
                + UiStrings.DateSeparator() + (h == null ? UiStrings.EmptyValueText() : h.TransferDateText)
                + UiStrings.StatusSeparator() + (h == null ? UiStrings.EmptyValueText() : h.StatusName);
        }

        /// <summary>
        /// Convenience entry point that always prints on the full-size layout by passing isA5 as
        /// false.
        /// </summary>
        public static XtraReport CreateTransferReport(TransferPrintHeader h, DataTable details, bool showCost)
        {
            return BuildTransferReport(h, details, showCost, false);
        }

        /// <summary>
        /// The header and the detail table must both be non-null. An empty details table is
        /// accepted and prints a report with no detail rows and zero totals.
        /// </summary>
        public static XtraReport BuildTransferReport(TransferPrintHeader h, DataTable details, bool showCost, bool isA5)
        {
            if (h == null) throw new ArgumentNullException(UiStrings.TransferHeaderParamName());
            if (details == null) throw new InvalidOperationException(UiStrings.NoDetailsMessage());

            // The report is right-to-left, and ReverseCells further down flips the table cell
            // order to match that layout.
            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = StoreDocumentPrintLayout.PaperKindFor(isA5),
                Margins = StoreDocumentPrintLayout.MarginsFor(isA5),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };

            // Every column width and label width below is a fraction or offset of this usable
            // width, so a change in paper or margins rescales the whole layout.
            float usableWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            var layout = new StoreDocumentPrintLayout.Metrics(isA5, usableWidth);
            // The report is bound to a copy, so the columns added for printing never appear in the
            // caller's DataTable.
            var printTable = CreatePrintData(details, showCost);
            report.DataSource = printTable;
            report.DataMember = printTable.TableName;

            // The column list is built once and shared by the page header and the detail band.
            // Building it separately for each would let header cells drift away from their data
            // cells.
            var columns = BuildColumns(h.TransferType, showCost);
            // Bands are added in this order: report header (title, company, stores), page header
            // (column captions), detail (one row per line) and page footer (totals and
            // signatures).
            report.Bands.Add(CreateHeader(usableWidth, h, GetTitleLabel(h.TransferType), GetTransferSummary(h), layout));
            report.Bands.Add(CreatePageHeader(usableWidth, columns, layout));
            report.Bands.Add(CreateDetail(usableWidth, columns, layout));
            report.Bands.Add(CreateFooter(usableWidth, printTable, showCost));
            return report;
        }

        /// <summary>
        /// Types 4 and 5 get a wider layout with item cost, conversion, value and result-quantity
        /// columns. Every other type gets a single plain quantity column. The two columns marked
        /// IsCost are dropped when showCost is false, and the remaining weights are then rescaled.
        /// </summary>
        private static List<ReportColumn> BuildColumns(int transferType, bool showCost)
        {
            var all = new List<ReportColumn>();

            // In this branch the weights without cost columns add up to 0.92, and to 1.10 with the
            // two cost columns, so both cases are rescaled below.
            if (transferType == 4 || transferType == 5)
            {
                all.Add(new ReportColumn { Header = UiStrings.RowNumberHeader(), Weight = 0.05F, Expression = UiStrings.RowNumberExpression(), Alignment = TextAlignment.MiddleCenter, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ItemHeader(), Weight = 0.22F, Expression = UiStrings.ItemExpression(), Alignment = TextAlignment.MiddleRight });
                all.Add(new ReportColumn { Header = UiStrings.UnitHeader(), Weight = 0.10F, Expression = UiStrings.UnitExpression(), Alignment = TextAlignment.MiddleCenter });
                all.Add(new ReportColumn { Header = UiStrings.QuantityTextHeader(), Weight = 0.10F, Expression = UiStrings.QuantityTextExpression(), Alignment = TextAlignment.MiddleRight, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ItemCostHeader(), Weight = 0.10F, Expression = UiStrings.ItemCostExpression(), Format = UiStrings.MoneyFormat(), Alignment = TextAlignment.MiddleRight, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ConversionHeader(), Weight = 0.14F, Expression = UiStrings.ConversionExpression(), Alignment = TextAlignment.MiddleRight });
                all.Add(new ReportColumn { Header = UiStrings.ValueHeader(), Weight = 0.10F, Expression = UiStrings.ValueExpression(), Format = UiStrings.MoneyFormat(), Alignment = TextAlignment.MiddleRight, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ResultQuantityHeader(), Weight = 0.11F, Expression = UiStrings.ResultQuantityExpression(), Alignment = TextAlignment.MiddleRight, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.UnitCostHeader(), Weight = 0.09F, Expression = UiStrings.UnitCostExpression(), Alignment = TextAlignment.MiddleRight, IsCost = true, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ItemCodeHeader(), Weight = 0.09F, Expression = UiStrings.TotalCostExpression(), Alignment = TextAlignment.MiddleRight, IsCost = true, Numeric = true });
            }
            else
            {
                all.Add(new ReportColumn { Header = UiStrings.RowNumberHeader(), Weight = 0.06F, Expression = UiStrings.RowNumberExpression(), Alignment = TextAlignment.MiddleCenter, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ItemHeader(), Weight = 0.30F, Expression = UiStrings.ItemExpression(), Alignment = TextAlignment.MiddleRight });
                all.Add(new ReportColumn { Header = UiStrings.UnitHeader(), Weight = 0.12F, Expression = UiStrings.UnitExpression(), Alignment = TextAlignment.MiddleCenter });
                all.Add(new ReportColumn { Header = UiStrings.QuantityHeader(), Weight = 0.18F, Expression = UiStrings.QuantityExpression(), Alignment = TextAlignment.MiddleCenter, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.QuantityTextHeader(), Weight = 0.12F, Expression = UiStrings.QuantityTextExpression(), Alignment = TextAlignment.MiddleRight, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.UnitCostHeader(), Weight = 0.11F, Expression = UiStrings.UnitCostExpression(), Alignment = TextAlignment.MiddleRight, IsCost = true, Numeric = true });
                all.Add(new ReportColumn { Header = UiStrings.ItemCodeHeader(), Weight = 0.11F, Expression = UiStrings.TotalCostExpression(), Alignment = TextAlignment.MiddleRight, IsCost = true, Numeric = true });
            }

            // The cost-free column set sums to 1.00. The visible weights are scaled so they add
            // up to 1.00 of the usable width. Example: 0.78 visible
            // gives a ratio of 1.00 / 0.78 ≈ 1.282, so the item column goes from 0.30 to about
            // 0.385.
            float sum = 1f;
            // Keeps the declaration order of the columns, which becomes the cell order before the
            // tables are reversed.
            var visible = all.Where(x => showCost || !x.IsCost).ToList();
            float selectedSum = visible.Sum(x => x.Weight);
            // Example for type 4 with cost shown: the sum is 1.10, so the ratio is about 0.909 and
            // the item column shrinks from 0.22 to 0.20. Without cost the sum is 0.92, the ratio
            // is about 1.087 and the item column grows to about 0.239. The tolerance skips
            // rescaling when the sum is already 1, and the positive check avoids dividing by zero.
            if (selectedSum > 0f && Math.Abs(selectedSum - sum) > 0.0001f)
            {
                float ratio = sum / selectedSum;
                // This changes Weight on the column objects themselves. That is fine only because
                // BuildColumns creates new objects on each call.
                foreach (var col in visible) col.Weight *= ratio;
            }
            return visible;
        }

        /// <summary>
        /// Copy brings over the data, Clone gives an empty table with the same schema, and only
        /// rows that are not deleted are imported. Reading fields of a deleted row throws, and the
        /// loops below read every row.
        /// </summary>
        private static DataTable CreatePrintData(DataTable source, bool showCost)
        {
            var sourceRows = source.Copy();
            var table = sourceRows.Clone();
            table.TableName = UiStrings.PrintTableName();
            foreach (DataRow row in sourceRows.Rows)
                if (row.RowState != DataRowState.Deleted) table.ImportRow(row);

            // AddColumn only adds a column the source lacks. A source column with the same name
            // keeps its own type and values, so numbering and text writes below go into that
            // existing column.
            AddColumn(table, UiStrings.RowNumberField(), typeof(int));
            AddColumn(table, UiStrings.QuantityTextField(), typeof(string));
            AddColumn(table, UiStrings.UnitCostTextField(), typeof(string));
            AddColumn(table, UiStrings.TotalCostTextField(), typeof(string));
            AddColumn(table, UiStrings.ConversionTextField(), typeof(string));
            AddColumn(table, UiStrings.ItemCodeField(), typeof(string));
            AddColumn(table, UiStrings.ItemNameField(), typeof(string));
            AddColumn(table, UiStrings.UnitNameField(), typeof(string));
            AddColumn(table, UiStrings.BarcodeField(), typeof(string));
            AddColumn(table, UiStrings.QuantityColumnField(), typeof(decimal));
            AddColumn(table, UiStrings.CostColumnField(), typeof(decimal));
            AddColumn(table, UiStrings.ConversionFactorField(), typeof(decimal));

            // Numbers are 1-based and follow table order after deleted rows have been removed, so
            // they stay continuous.
            int number = 1;
            foreach (DataRow row in table.Rows)
            {
                row[UiStrings.RowNumberField()] = number++;
                // When a row carries a non-blank note, the note is appended on a new line under
                // the item code in the same field. A missing note column or a DBNull note leaves
                // the code unchanged.
                if (table.Columns.Contains(UiStrings.ItemNoteField())
                    && row[UiStrings.ItemNoteField()] != DBNull.Value
                    && !string.IsNullOrWhiteSpace(Convert.ToString(row[UiStrings.ItemNoteField()])))
                {
                    row[UiStrings.ItemCodeField()] = Convert.ToString(row[UiStrings.ItemCodeField()])
                        + Environment.NewLine
                        + Convert.ToString(row[UiStrings.ItemNoteField()]);
                }

                // A missing quantity or cost column reads as null and ToDec turns it into 0, so
                // the line still prints with the empty marker instead of failing.
                decimal qty = ToDec(table.Columns.Contains(UiStrings.QuantityAltField()) ? row[UiStrings.QuantityAltField()] : null);
                decimal cost = ToDec(table.Columns.Contains(UiStrings.CostField()) ? row[UiStrings.CostField()] : null);
                // Example: a quantity of 3 at a cost of 2.5 gives a total of 7.5, which is
                // formatted by MelroliaMoneyPrint only when costs are shown.
                decimal total = qty * cost;

                // Zero and negative quantities print the empty marker. The number uses the current
                // culture here, while the footer total uses the invariant culture.
                row[UiStrings.QuantityTextField()] = qty > 0 ? qty.ToString(UiStrings.QuantityFormat()) : UiStrings.EmptyMarker();
                // With showCost false the cost texts are set to an empty string, so nothing prints
                // even if a cost column were bound to them.
                row[UiStrings.UnitCostTextField()] = showCost
                    ? (cost > 0 ? MelroliaMoneyPrint.FormatBase(cost) : UiStrings.EmptyMarker())
                    : string.Empty;
                row[UiStrings.TotalCostTextField()] = showCost
                    ? (total > 0 ? MelroliaMoneyPrint.FormatBase(total) : UiStrings.EmptyMarker())
                    : string.Empty;
                // This column was just added if the source lacked it, and a new column holds
                // DBNull in every row, so such rows get the empty marker. A factor of zero or
                // below also gets the marker.
                if (row[UiStrings.ConversionFactorField()] != DBNull.Value)
                {
                    decimal conversion = ToDec(row[UiStrings.ConversionFactorField()]);
                    row[UiStrings.ConversionTextField()] = conversion > 0 ? conversion.ToString(UiStrings.ConversionFormat()) : UiStrings.EmptyMarker();
                }
                else row[UiStrings.ConversionTextField()] = UiStrings.EmptyMarker();
            }
            return table;
        }

        /// <summary>
        /// Safe to call more than once for the same name. An existing column is left as it is,
        /// whatever its type.
        /// </summary>
        private static void AddColumn(DataTable table, string name, Type type)
        {
            if (!table.Columns.Contains(name)) table.Columns.Add(name, type);
        }

        /// <summary>
        /// On A5 the vertical positions follow the logo: the info line starts 2 units below the
        /// logo's bottom, which is its top offset plus a height scaled by width, and the store
        /// details sit one scaled line lower. Otherwise the positions are fixed at 42 and 75 with a
        /// band height of 165.
        /// </summary>
        private static ReportHeaderBand CreateHeader(float width, TransferPrintHeader h, string title, string period, StoreDocumentPrintLayout.Metrics m)
        {
            float infoY = m.IsA5 ? m.ScaleHeight(5F) + m.ScaleWidth(80F) + 2F : 42F;
            float detailsY = m.IsA5 ? infoY + m.ScaleHeight(22F) : 75F;

            var band = new ReportHeaderBand
            {
                HeightF = m.IsA5 ? detailsY + m.ScaleHeight(90F) : 165F,
                KeepTogether = true
            };

            // The logo's height uses ScaleWidth, like its width, so the image keeps its 120 to 80
            // proportion on both paper sizes.
            band.Controls.Add(new XRPictureBox
            {
                LocationF = new PointF(0, m.ScaleHeight(5F)),
                SizeF = new SizeF(m.ScaleWidth(120F), m.ScaleWidth(80F)),
                Sizing = DevExpress.XtraPrinting.ImageSizeMode.StretchImage,
                Image = MelroliaCompanyIdentity.Logo()
            });
            // The title spans the middle 56% of the width, from 22% to 78%, so it sits between the
            // logo and the company block.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(width * 0.22F, m.ScaleHeight(8F)),
                SizeF = new SizeF(width * 0.56F, m.ScaleHeight(35F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(17F), FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = title
            });
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, infoY),
                SizeF = new SizeF(width, m.ScaleHeight(22F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(9.5F), FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = period ?? UiStrings.EmptyValueText()
            });
            // The company name, address and phone share one block that is 300 scaled units wide
            // and aligned to the right edge, stacked at scaled offsets 8, 28 and 46.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(width - m.ScaleWidth(300F), m.ScaleHeight(8F)),
                SizeF = new SizeF(m.ScaleWidth(300F), m.ScaleHeight(20F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(11F), FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = (AppSettings2.Default.ComName ?? UiStrings.EmptyValueText())
            });
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(width - m.ScaleWidth(300F), m.ScaleHeight(28F)),
                SizeF = new SizeF(m.ScaleWidth(300F), m.ScaleHeight(18F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(8.5F)),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = (AppSettings2.Default.ComAddress ?? UiStrings.EmptyValueText())
            });
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(width - m.ScaleWidth(300F), m.ScaleHeight(46F)),
                SizeF = new SizeF(m.ScaleWidth(300F), m.ScaleHeight(18F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(8.5F)),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = (AppSettings2.Default.ComPhone ?? UiStrings.EmptyValueText())
            });

            // Null store names and notes are replaced first, so every string below is non-null
            // before the blank checks run.
            string source = h.SourceStoreName ?? UiStrings.EmptyValueText();
            string destination = h.DestStoreName ?? UiStrings.EmptyValueText();
            string moveNotes = h.Notes ?? UiStrings.EmptyValueText();
            // The destination part is added only when the destination text is not blank. Otherwise
            // the line shows just the source store.
            string stores = string.IsNullOrWhiteSpace(destination)
                ? UiStrings.StoresPrefix() + source
                : UiStrings.StoresPrefix() + source + UiStrings.DestinationPrefix() + destination;

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, detailsY),
                SizeF = new SizeF(width, m.ScaleHeight(22F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(10F), FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = stores
            });
            // The creator, status and creation time are concatenated as they stand, so a null
            // value prints as nothing between its separators.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, detailsY + m.ScaleHeight(22F)),
                SizeF = new SizeF(width, m.ScaleHeight(22F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(9.5F), FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.CreatedByPrefix() + h.CreatedByName + UiStrings.StatusSeparator() + h.StatusName + UiStrings.CreatedAtSeparator() + h.CreatedAtText
            });
            // A blank note prints the empty marker after the note prefix instead of an empty tail.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, detailsY + m.ScaleHeight(44F)),
                SizeF = new SizeF(width, m.ScaleHeight(24F)),
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(9.5F), FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.InvoiceNotePrefix() + (string.IsNullOrWhiteSpace(moveNotes) ? UiStrings.EmptyMarker() : moveNotes)
            });
            // The dividing line sits 70 scaled units below the details start, closing the header
            // block above the column captions.
            band.Controls.Add(new XRLine
            {
                LocationF = new PointF(0, detailsY + m.ScaleHeight(70F)),
                SizeF = new SizeF(width, 3F),
                LineWidth = 2F
            });
            return band;
        }

        /// <summary>
        /// The page header repeats on each page. Its cells take the same width-times-weight sizes
        /// as the detail cells, so after rescaling they fill the usable width.
        /// </summary>
        private static PageHeaderBand CreatePageHeader(float width, List<ReportColumn> columns, StoreDocumentPrintLayout.Metrics m)
        {
            var band = new PageHeaderBand { HeightF = m.ScaleHeight(40F) };
            var table = new XRTable
            {
                LocationF = new PointF(0, m.ScaleHeight(5F)),
                SizeF = new SizeF(width, m.ScaleHeight(32F)),
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderWidth = 1,
                BackColor = Color.FromArgb(52, 73, 94),
                ForeColor = Color.White,
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(9F), FontStyle.Bold),
                Padding = m.CellPadding(),
                TextAlignment = TextAlignment.MiddleCenter
            };
            var row = new XRTableRow { HeightF = m.ScaleHeight(32F) };
            foreach (var c in columns) row.Cells.Add(new XRTableCell { Text = c.Header, WidthF = width * c.Weight });
            table.Rows.Add(row);
            // The page header and the detail table are reversed in the same way. Reversing only
            // one of them would put captions over the wrong data.
            ReverseCells(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// The detail band repeats once per print-table row. Each cell gets its value through an
        /// expression binding instead of fixed text, and KeepTogether stops a row from splitting
        /// across pages.
        /// </summary>
        private static DetailBand CreateDetail(float width, List<ReportColumn> columns, StoreDocumentPrintLayout.Metrics m)
        {
            var band = new DetailBand { HeightF = m.ScaleHeight(25F), KeepTogether = true };
            var table = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(width, m.ScaleHeight(25F)),
                Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderColor = Color.LightGray,
                BorderWidth = 0.5F,
                Font = new Font(UiStrings.DefaultFontFamily(), m.ScaleFont(8F)),
                Padding = m.CellPadding()
            };
            var row = new XRTableRow { HeightF = m.ScaleHeight(25F) };
            foreach (var c in columns)
            {
                var cell = new XRTableCell { WidthF = width * c.Weight, TextAlignment = c.Alignment };
                // The event name, property name and expression all come from UiStrings, so the
                // bound field names live there and not in this file.
                cell.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), c.Expression));
                // Only columns that set a Format, the money columns, get a format string. The
                // others show the bound value as it is.
                if (!string.IsNullOrEmpty(c.Format)) cell.TextFormatString = c.Format;
                // Cells marked Numeric are passed to the layout metrics to keep them on one line.
                // Text cells such as the item cell, which can hold a note on a second line, are
                // left to wrap.
                if (c.Numeric) m.KeepOnOneLine(cell);
                row.Cells.Add(cell);
            }
            table.Rows.Add(row);
            ReverseCells(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// The totals add every row, including ones with a zero or negative quantity that print the
        /// empty marker as their line text. Example: rows of 2 at 5 and 3 at 1.5 give a quantity
        /// total of 5 and a value of 14.5.
        /// </summary>
        private static PageFooterBand CreateFooter(float width, DataTable table, bool showCost)
        {
            decimal qty = 0M, value = 0M;
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                decimal q = ToDec(table.Columns.Contains(UiStrings.QuantityAltField()) ? row[UiStrings.QuantityAltField()] : null);
                decimal c = ToDec(table.Columns.Contains(UiStrings.CostField()) ? row[UiStrings.CostField()] : null);
                qty += q;
                value += q * c;
            }
            string extra = UiStrings.TotalQuantityPrefix() + qty.ToString(UiStrings.TotalQuantityFormat(), CultureInfo.InvariantCulture);
            // The value total is appended only when costs are shown, matching the hidden cost
            // columns.
            if (showCost) extra += UiStrings.TotalValuePrefix() + MelroliaMoneyPrint.FormatBase(value);
            // The footer is marked not official and carries the totals text plus three signature
            // captions, in this order.
            return MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = false,
                ExtraNote = extra,
                SignatureCaptions = new[]
                {
                    UiStrings.ResponsibleSignatureCaption(),
                    UiStrings.StoreSignatureCaption(),
                    UiStrings.ManagementApprovalCaption()
                }
            });
        }

        /// <summary>
        /// Reorders the cells of every row by taking them out and adding them back in reverse. Rows
        /// with zero or one cell are left alone, and a null table does nothing.
        /// </summary>
        private static void ReverseCells(XRTable table)
        {
            if (table == null) return;
            foreach (XRTableRow row in table.Rows)
            {
                if (row.Cells == null || row.Cells.Count <= 1) continue;
                var list = row.Cells.Cast<XRTableCell>().ToList();
                row.Cells.Clear();
                list.Reverse();
                foreach (var cell in list) row.Cells.Add(cell);
            }
        }

        /// <summary>
        /// Returns 0 for null, DBNull and text that cannot be parsed. Decimals pass through
        /// unchanged and other numeric types go through Convert.ToDecimal, which throws for a
        /// double that is NaN or out of range. Text is parsed first with the invariant culture and
        /// NumberStyles.Any, then with the current culture, so the invariant pass reads "1,5" as 15
        /// before the second pass is tried.
        /// </summary>
        private static decimal ToDec(object value)
        {
            if (value == null || value == DBNull.Value) return 0M;
            if (value is decimal) return (decimal)value;
            if (value is double || value is float || value is int || value is long || value is short || value is byte)
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            decimal parsed;
            if (decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return parsed;
            if (decimal.TryParse(value.ToString(), out parsed)) return parsed;
            return 0M;
        }

        /// <summary>
        /// Mutable settings for one printed column. Weight is a fraction of the usable width and is
        /// rescaled in place by BuildColumns.
        /// </summary>
        private sealed class ReportColumn
        {
            public string Header;
            public float Weight;
            public string Expression;
            public string Format;
            public TextAlignment Alignment;
            /// <summary>
            /// Columns with IsCost set are removed completely when costs are hidden, instead of
            /// being printed blank.
            /// </summary>
            public bool IsCost;
            public bool Numeric;
        }
    }

    /// <summary>
    /// Pairs an id with a display name. ToString returns an empty string for a null name, so any
    /// control that shows items through ToString prints a blank entry instead of failing.
    /// </summary>
    internal sealed class StoreListItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name ?? string.Empty; }
    }

    /// <summary>
    /// The three lists are readonly fields: their references never change, but callers fill and
    /// clear their contents. All three reuse StoreListItem as an id and name pair.
    /// </summary>
    internal sealed class LookupData
    {
        public readonly List<StoreListItem> Stores = new List<StoreListItem>();
        public readonly List<StoreListItem> Users = new List<StoreListItem>();
        public readonly List<StoreListItem> FiscalYears = new List<StoreListItem>();
    }

    /// <summary>
    /// One flat row of a transfer list. Several values come in pairs of a raw value and ready-made
    /// text, such as the date, cost, creation time, status and notes, and SearchText is visible
    /// only inside the assembly.
    /// </summary>
    internal sealed class TransferListRow
    {
        public int RowNumber { get; set; }
        public int TransferID { get; set; }
        public string TransferNo { get; set; }
        public DateTime? TransferDate { get; set; }
        public string TransferDateText { get; set; }
        public int TransferType { get; set; }
        public string TransferTypeName { get; set; }
        public string SourceStoreName { get; set; }
        public string DestStoreName { get; set; }
        public decimal TotalQty { get; set; }
        public decimal TotalCost { get; set; }
        public string TotalCostText { get; set; }
        public string CreatedByName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string CreatedAtText { get; set; }
        public string CreatedAtPrintText { get; set; }
        public int Status { get; set; }
        public string StatusName { get; set; }
        public string StatusText { get; set; }
        public string FiscalStatus { get; set; }
        public string FiscalStatusText { get; set; }
        public bool IsFiscalYearClosed { get; set; }
        public int FiscalYearID { get; set; }
        public string Notes { get; set; }
        public string NotesOneLine { get; set; }
        public long MovementRef { get; set; }
        public int? RegHeadID { get; set; }
        internal string SearchText { get; set; }
    }

    /// <summary>
    /// One line of a transfer. Cost and total are kept both as decimals and as display text, and
    /// the result quantity is nullable, so "no result" stays distinct from zero.
    /// </summary>
    internal sealed class TransferLine
    {
        public int LineNo { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string UnitName { get; set; }
        public string Barcode { get; set; }
        public decimal Qty { get; set; }
        public decimal Cost { get; set; }
        public decimal LineTotalCost { get; set; }
        public string CostText { get; set; }
        public string TotalText { get; set; }
        public string ToUnitName { get; set; }
        public decimal? ResultQty { get; set; }
        public string ResultQtyText { get; set; }
        public string LineNotes { get; set; }
    }

    /// <summary>
    /// Input to BuildTransferReport. TransferType selects the title and the column layout, and the
    /// text fields are printed exactly as supplied.
    /// </summary>
    internal sealed class TransferPrintHeader
    {
        public int TransferID { get; set; }
        public int TransferType { get; set; }
        public string TransferNo { get; set; }
        public string TransferDateText { get; set; }
        public string StatusName { get; set; }
        public string SourceStoreName { get; set; }
        public string DestStoreName { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedAtText { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Holds the two inputs BuildTransferReport needs, a header and a DataTable of lines, so they
    /// can be passed around together.
    /// </summary>
    internal sealed class TransferPrintModel
    {
        public TransferPrintHeader Header { get; set; }
        public DataTable Lines { get; set; }
    }

}
