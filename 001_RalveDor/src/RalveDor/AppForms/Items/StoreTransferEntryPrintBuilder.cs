/*
 * Builds a DevExpress XtraReport for a store transfer or conversion document from a
 * StoreTransferPrintSnapshot alone, and hands it to the print center for printing, preview or PDF
 * export. Build sizes the page through StoreDocumentPrintLayout and flattens the snapshot lines
 * into a DataTable bound as the report data source. It then derives column widths from weights and
 * adds four bands in order: report header, page header with column titles, a detail row bound to
 * the table, and a page footer with totals and signatures. One column list drives both the header
 * and detail tables so they stay aligned, and both are mirrored for right-to-left reading. A
 * Metrics object scales A4 sizes down when A5 is chosen.
 */
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// مسودة الطباعة تُبنى من <see cref="StoreTransferPrintSnapshot"/> أي من اللقطة الممررة
    /// من النافذة إلى الطباعة أو المعاينة مباشرة، وبذلك تكون نتائج الطباعة والمعاينة متطابقة
    /// ولا تُعاد قراءة قاعدة البيانات بينهما على الإطلاق.
    /// </summary>
    public static class StoreTransferEntryPrintBuilder
    {
        /// <summary>
        /// Profile name given to the print center for every print, preview and PDF export of this
        /// document.
        /// </summary>
        private const string ProfileKey = "FrmStoreTransfer";

        public static void PrintOrPreview(StoreTransferPrintSnapshot snapshot)
        {
            // With no settings the report is A4, and Overrides returns ForcePreview true, no copy
            // count and PreserveReportPaper false.
            PrintOrPreview(snapshot, null);
        }

        /// <summary>
        /// تطبيق إعدادات المستند المحفوظة (القياس + الطباعة/المعاينة + عدد النسخ).
        /// </summary>
        public static void PrintOrPreview(StoreTransferPrintSnapshot snapshot, MelroliaDocumentPrintSettingsModel settings)
        {
            // The paper size and the overrides come from the same settings. Unset settings give A4
            // and a forced preview. Saved settings use their own preview flag, with copies clamped
            // to 1..20, so 25 becomes 20 and 0 becomes 1.
            MelroliaPrintCenterService.PrintOrPreview(
                Build(snapshot, StoreDocumentPrintLayout.UseA5(settings)),
                ProfileKey,
                StoreDocumentPrintLayout.Overrides(settings, true));
        }

        public static void ExportPdf(StoreTransferPrintSnapshot snapshot, string filePath)
        {
            // Default export: A4 with preserveReportPaper false.
            ExportPdf(snapshot, filePath, false, false);
        }

        public static void ExportPdf(StoreTransferPrintSnapshot snapshot, string filePath, bool a5, bool preserveReportPaper)
        {
            MelroliaPrintCenterService.ExportReportToPdf(Build(snapshot, a5), ProfileKey, filePath, preserveReportPaper);
        }

        /// <summary>
        /// مسودة الطباعة من لقطة مجمّدة فقط، فلا تُقرأ أي أعمدة من لون العرض في النموذج ولا تُستنتج أي كميات.
        /// </summary>
        public static XtraReport Build(StoreTransferPrintSnapshot snapshot)
        {
            return Build(snapshot, false);
        }

        public static XtraReport Build(StoreTransferPrintSnapshot snapshot, bool a5)
        {
            // A null snapshot fails fast. An empty line list still yields a report with headers,
            // no detail rows and zero totals.
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = StoreDocumentPrintLayout.PaperKindFor(a5),
                Margins = StoreDocumentPrintLayout.MarginsFor(a5)
            };
            // Right-to-left is set on the report itself; the table cells are additionally
            // reordered by ReverseColumnsForRtl.
            report.RightToLeft = RightToLeft.Yes;

            var r = report;
            // Read after PaperKind and Margins are set so it reflects the chosen size. In the
            // default hundredths of an inch, A4 gives 827 - 50 - 50 = 727, matching
            // A4ContentWidth. A5 gives 583 - 35 - 35 = 513, so Metrics scales widths by about
            // 0.706.
            float contentWidth = r.PageWidth - r.Margins.Left - r.Margins.Right;
            var metric = new StoreDocumentPrintLayout.Metrics(a5, contentWidth);

            var dataTable = BuildDataTable(snapshot);
            r.DataSource = dataTable;
            // Naming the table as DataMember makes the detail band repeat once per snapshot line.
            r.DataMember = dataTable.TableName;

            // Widths are computed once and shared by the page header and detail band, so each
            // title cell matches the width of its data cell.
            var columns = BuildColumns(snapshot, contentWidth);

            // Bands are added in page order: document header, per-page column titles, detail rows,
            // footer.
            r.Bands.Add(BuildHeaderBand(snapshot, contentWidth, metric));
            r.Bands.Add(BuildPageHeaderBand(columns, contentWidth, metric));
            r.Bands.Add(BuildDetailBand(columns, contentWidth, metric));
            r.Bands.Add(BuildFooter(snapshot, contentWidth));

            return r;
        }

        private static DataTable BuildDataTable(StoreTransferPrintSnapshot snapshot)
        {
            var table = new DataTable("StoreTransferPrint");
            table.Columns.Add("No", typeof(int));
            table.Columns.Add("NameAr", typeof(string));
            table.Columns.Add("UnitName", typeof(string));
            table.Columns.Add("Barcode", typeof(string));
            table.Columns.Add("ToUnitName", typeof(string));
            table.Columns.Add("FromUnitFactory", typeof(decimal));
            table.Columns.Add("ToUnitFactory", typeof(decimal));
            table.Columns.Add("QtyText", typeof(string));
            table.Columns.Add("CostText", typeof(string));
            table.Columns.Add("TotalText", typeof(string));
            table.Columns.Add("ResultQtyText", typeof(string));

            // Row numbers start at 1 and follow the order of snapshot.Lines.
            int rowNumber = 1;
            foreach (var line in snapshot.Lines)
            {
                var row = table.NewRow();
                row["No"] = rowNumber++;
                // A non-blank measure text goes on a second line under the item name in the same
                // cell; a null item name becomes empty.
                row["NameAr"] = string.IsNullOrWhiteSpace(line.MeasureText)
                    ? (line.ItemName ?? string.Empty)
                    : (line.ItemName ?? string.Empty) + Environment.NewLine + line.MeasureText;
                row["UnitName"] = line.UnitName ?? string.Empty;
                row["Barcode"] = line.Barcode ?? string.Empty;
                row["ToUnitName"] = line.ToUnitName ?? string.Empty;
                // A missing factor is stored as DBNull, so the table holds null instead of 0.
                row["FromUnitFactory"] = line.FromUnitFactory.HasValue ? (object)line.FromUnitFactory.Value : DBNull.Value;
                row["ToUnitFactory"] = line.ToUnitFactory.HasValue ? (object)line.ToUnitFactory.Value : DBNull.Value;

                decimal qty = line.Qty;
                // Zero or negative values print as a dash. Quantities use N4 in the current
                // culture, so 1234.5 prints as 1,234.5000 under an en-US culture.
                row["QtyText"] = qty > 0 ? qty.ToString("N4") : "—";
                decimal cost = line.Cost;
                row["CostText"] = cost > 0 ? MelroliaMoneyPrint.FormatBase(cost) : "—";
                // The total is computed per line from the frozen quantity and cost: qty 3 and cost
                // 12.5 give 37.5, which is then passed to FormatBase.
                decimal total = qty * cost;
                row["TotalText"] = total > 0 ? MelroliaMoneyPrint.FormatBase(total) : "—";
                decimal resultQty = line.ResultQty ?? 0;
                // The 0.######## format drops trailing zeros, so 2.50 prints as 2.5 and 4 prints
                // as 4; a null or non-positive result prints a dash.
                row["ResultQtyText"] = line.ResultQty.HasValue && resultQty > 0 ? resultQty.ToString("0.########") : "—";

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// One printed column. Weight is its relative share of the content width, Width is filled
        /// in by BuildColumns, and Numeric marks cells that stay on one line on A5.
        /// </summary>
        private sealed class PrintColumn
        {
            public string Header;
            public string Expression;
            public float Weight;
            public float Width;
            public TextAlignment Align;
            public bool Numeric;
        }

        private static List<PrintColumn> BuildColumns(StoreTransferPrintSnapshot snapshot, float width)
        {
            TextAlignment center = TextAlignment.MiddleCenter;
            TextAlignment right = TextAlignment.MiddleRight;

            var columns = new List<PrintColumn>();
            // Convert documents get eight base columns, including the target factor, result and
            // target unit. Other kinds get five, with the source factor instead.
            if (StoreTransferEntryRules.IsConvertKind(snapshot.Kind))
            {
                columns.Add(new PrintColumn { Header = "م", Expression = "[No]", Weight = 0.04f, Align = center, Numeric = true });
                columns.Add(new PrintColumn { Header = "نوع القطع", Expression = "[NameAr]", Weight = 0.18f, Align = right });
                columns.Add(new PrintColumn { Header = "وحدة المصدر", Expression = "[UnitName]", Weight = 0.08f, Align = center });
                columns.Add(new PrintColumn { Header = "الكمية", Expression = "[QtyText]", Weight = 0.08f, Align = right, Numeric = true });
                columns.Add(new PrintColumn { Header = "معامل الهدف", Expression = "[ToUnitFactory]", Weight = 0.08f, Align = right, Numeric = true });
                columns.Add(new PrintColumn { Header = "النتيجة", Expression = "[ResultQtyText]", Weight = 0.12f, Align = right });
                columns.Add(new PrintColumn { Header = "الوحدة", Expression = "[ToUnitName]", Weight = 0.08f, Align = right, Numeric = true });
                columns.Add(new PrintColumn { Header = "الباركود", Expression = "[Barcode]", Weight = 0.1f, Align = right, Numeric = true });
            }
            else
            {
                columns.Add(new PrintColumn { Header = "م", Expression = "[No]", Weight = 0.05f, Align = center, Numeric = true });
                columns.Add(new PrintColumn { Header = "نوع القطع", Expression = "[NameAr]", Weight = 0.25f, Align = right });
                columns.Add(new PrintColumn { Header = "وحدة المصدر", Expression = "[UnitName]", Weight = 0.1f, Align = center });
                columns.Add(new PrintColumn { Header = "معامل التحويل", Expression = "[FromUnitFactory]", Weight = 0.15f, Align = center, Numeric = true });
                columns.Add(new PrintColumn { Header = "الكمية", Expression = "[QtyText]", Weight = 0.1f, Align = right, Numeric = true });
            }

            // Cost and total columns are added only when the snapshot allows viewing cost; the
            // footer applies the same flag to the cost total.
            if (snapshot.CanViewCost)
            {
                bool convert = StoreTransferEntryRules.IsConvertKind(snapshot.Kind);
                columns.Add(new PrintColumn { Header = "سعر التكلفة", Expression = "[CostText]", Weight = convert ? 0.08f : 0.1f, Align = right, Numeric = true });
                columns.Add(new PrintColumn { Header = "الإجمالي", Expression = "[TotalText]", Weight = convert ? 0.08f : 0.1f, Align = right, Numeric = true });
            }

            // Weights are divided by their sum, so they need not add to 1. The non-convert set
            // with cost sums to 0.85, so the 0.25 name column on 727 units gets 727 × 0.25 / 0.85
            // ≈ 213.8.
            float totalWeight = columns.Sum(c => c.Weight);
            foreach (var col in columns)
            {
                col.Width = width * (col.Weight / totalWeight);
            }

            return columns;
        }

        private static ReportHeaderBand BuildHeaderBand(StoreTransferPrintSnapshot snapshot, float w, StoreDocumentPrintLayout.Metrics m)
        {
            // Header positions are A4 values passed through Metrics. On A5, heights shrink by 0.8
            // and widths by the content-width ratio. Fonts shrink by 0.85, rounded to half a point
            // with a 7-point floor, so the 18-point title becomes 15.5 and size 8 stays at 7.
            var band = new ReportHeaderBand { HeightF = m.ScaleHeight(140), KeepTogether = true };

            // The logo's width and height both use ScaleWidth, so its aspect ratio is kept on A5.
            band.Controls.Add(new XRPictureBox
            {
                LocationF = new PointF(0, m.ScaleHeight(5)),
                SizeF = new SizeF(m.ScaleWidth(120), m.ScaleWidth(80)),
                Sizing = ImageSizeMode.StretchImage,
                Image = MelroliaCompanyIdentity.Logo()
            });

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(w * 0.25f, m.ScaleHeight(10)),
                SizeF = new SizeF(w * 0.5f, m.ScaleHeight(35)),
                Font = new Font("Tahoma", m.ScaleFont(18), FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = StoreTransferEntryRules.PrintTitle(snapshot.Kind)
            });

            // Company lines start at content width minus their scaled width, so their right edge
            // meets the right edge of the content area.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(w - m.ScaleWidth(270), m.ScaleHeight(10)),
                SizeF = new SizeF(m.ScaleWidth(270), m.ScaleHeight(22)),
                Font = new Font("Tahoma", m.ScaleFont(11), FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = snapshot.CompanyName ?? string.Empty
            });

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(w - m.ScaleWidth(270), m.ScaleHeight(32)),
                SizeF = new SizeF(m.ScaleWidth(270), m.ScaleHeight(18)),
                Font = new Font("Tahoma", m.ScaleFont(9)),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = snapshot.CompanyAddress ?? string.Empty
            });

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(w - m.ScaleWidth(270), m.ScaleHeight(50)),
                SizeF = new SizeF(m.ScaleWidth(270), m.ScaleHeight(18)),
                Font = new Font("Tahoma", m.ScaleFont(9)),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = snapshot.CompanyPhone ?? string.Empty
            });

            float metaTop = m.ScaleHeight(70);
            // A5 uses a shorter separator between metadata fields to save horizontal space.
            string separator = m.IsA5 ? "  ·  " : "   |   ";
            // The destination store is added only for plain transfers with a non-blank destination
            // name.
            string toStore = snapshot.Kind == StoreTransferKind.Transfer && !string.IsNullOrWhiteSpace(snapshot.DestStoreName)
                ? " ← " + snapshot.DestStoreName
                : string.Empty;

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, metaTop),
                SizeF = new SizeF(w, m.ScaleHeight(25)),
                Font = new Font("Tahoma", m.ScaleFont(11)),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "المخزن: " + (snapshot.SourceStoreName ?? string.Empty) + separator + toStore
            });

            // A blank transfer number prints as a dash.
            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, metaTop + m.ScaleHeight(25)),
                SizeF = new SizeF(w, m.ScaleHeight(25)),
                Font = new Font("Tahoma", m.ScaleFont(10)),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "رقم الحركة: " + (string.IsNullOrWhiteSpace(snapshot.TransferNo) ? "—" : snapshot.TransferNo)
                    + separator + "التاريخ: " + MelroliaFormats.FormatDateTime(snapshot.DocumentDate)
                    + separator + "الحالة: " + (snapshot.StatusName ?? string.Empty)
            });

            band.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0, metaTop + m.ScaleHeight(50)),
                SizeF = new SizeF(w, m.ScaleHeight(25)),
                Font = new Font("Tahoma", m.ScaleFont(10)),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "ملاحظات: " + (snapshot.Notes ?? string.Empty)
            });

            // The separator line's width follows the content width, but its 3-unit height and
            // 2-unit stroke are not scaled.
            band.Controls.Add(new XRLine
            {
                LocationF = new PointF(0, metaTop + m.ScaleHeight(75)),
                SizeF = new SizeF(w, 3),
                LineWidth = 2
            });

            return band;
        }

        private static PageHeaderBand BuildPageHeaderBand(List<PrintColumn> columns, float width, StoreDocumentPrintLayout.Metrics m)
        {
            // A page header band repeats on every printed page, so the column titles appear above
            // the detail rows on each page.
            var band = new PageHeaderBand { HeightF = m.ScaleHeight(40) };
            var headerTable = new XRTable
            {
                LocationF = new PointF(0, m.ScaleHeight(5)),
                SizeF = new SizeF(width, m.ScaleHeight(32)),
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderWidth = 1,
                BackColor = Color.FromArgb(52, 73, 94),
                ForeColor = Color.White,
                Font = new Font("Tahoma", m.ScaleFont(9), FontStyle.Bold),
                Padding = m.CellPadding(),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var headerRow = new XRTableRow { HeightF = m.ScaleHeight(32) };
            foreach (var col in columns)
            {
                headerRow.Cells.Add(new XRTableCell { Text = col.Header, WidthF = col.Width });
            }

            headerTable.Rows.Add(headerRow);
            // Reversed the same way as the detail table, so each title stays above its own column.
            ReverseColumnsForRtl(headerTable);
            band.Controls.Add(headerTable);

            return band;
        }

        private static DetailBand BuildDetailBand(List<PrintColumn> columns, float width, StoreDocumentPrintLayout.Metrics m)
        {
            // The detail band repeats once per DataTable row, and KeepTogether stops a row from
            // splitting across pages.
            var band = new DetailBand { HeightF = m.ScaleHeight(25), KeepTogether = true };
            var dataTable = new XRTable
            {
                LocationF = new PointF(0, 0),
                SizeF = new SizeF(width, m.ScaleHeight(25)),
                Borders = DevExpress.XtraPrinting.BorderSide.Bottom | DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right,
                BorderColor = Color.LightGray,
                BorderWidth = 0.5f,
                Font = new Font("Tahoma", m.ScaleFont(8)),
                Padding = m.CellPadding()
            };

            var row = new XRTableRow { HeightF = m.ScaleHeight(25) };
            foreach (var col in columns)
            {
                var cell = CreateCell(col.Expression, col.Width, col.Align);
                // Only cells flagged Numeric stop wrapping; KeepOnOneLine does nothing on A4 or
                // for a null cell.
                if (col.Numeric)
                {
                    m.KeepOnOneLine(cell);
                }
                row.Cells.Add(cell);
            }

            dataTable.Rows.Add(row);
            ReverseColumnsForRtl(dataTable);
            band.Controls.Add(dataTable);

            return band;
        }

        private static XRTableCell CreateCell(string exp, float width, TextAlignment align)
        {
            var cell = new XRTableCell { WidthF = width, TextAlignment = align };

            // An expression written as expr|'format' is split at the bar. The first part is bound
            // to Text, and the second, with single quotes trimmed, becomes TextFormatString. Any
            // parts after a second bar are ignored.
            if (exp.Contains("|"))
            {
                string[] parts = exp.Split(new string[] { "|" }, StringSplitOptions.None);
                // Bindings are evaluated on BeforePrint, so each detail row reads the values of
                // the current data row.
                cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", parts[0]));
                cell.TextFormatString = parts[1].Trim(new char[] { '\'' });
            }
            else
            {
                cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", exp));
            }

            return cell;
        }

        private static PageFooterBand BuildFooter(StoreTransferPrintSnapshot snapshot, float width)
        {
            // Totals are summed over every line from Qty and Qty × Cost, independent of the
            // formatted text in the table.
            decimal totalQty = 0;
            decimal totalAmount = 0;
            foreach (var line in snapshot.Lines)
            {
                totalQty += line.Qty;
                totalAmount += line.Qty * line.Cost;
            }

            // Invariant culture fixes the separators, so a total of 1234.5 prints as 1,234.5000
            // whatever the user's culture.
            string extraNote = "إجمالي المحول: " + totalQty.ToString("N4", System.Globalization.CultureInfo.InvariantCulture);
            if (snapshot.CanViewCost)
            {
                extraNote += "   |   إجمالي التكلفة: " + MelroliaMoneyPrint.FormatBase(totalAmount);
            }

            // The shared footer builder receives the content width, the totals note, a
            // non-official flag and three signature captions.
            return MelroliaReportFooter.Build(width, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = false,
                ExtraNote = extraNote,
                SignatureCaptions = new[] { "أمين المستودع", "المراجع", "المعتمد" }
            });
        }

        /// <summary>
        /// Rebuilds each row's cells in reverse order, leaving rows with zero or one cell alone.
        /// Cells keep their widths, so column sizes move with them.
        /// </summary>
        private static void ReverseColumnsForRtl(XRTable table)
        {
            if (table == null)
            {
                return;
            }

            foreach (XRTableRow row in table.Rows)
            {
                if (row.Cells != null && row.Cells.Count > 1)
                {
                    // The cells are copied to a list before Clear so they can be re-added in
                    // reverse.
                    var cells = row.Cells.Cast<XRTableCell>().ToList();
                    row.Cells.Clear();
                    cells.Reverse();
                    foreach (var cell in cells)
                    {
                        row.Cells.Add(cell);
                    }
                }
            }
        }
    }
}
