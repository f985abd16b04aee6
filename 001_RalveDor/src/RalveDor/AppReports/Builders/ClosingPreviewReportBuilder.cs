/*
 * Builds a DevExpress report that previews a closing from a caller-supplied DataTable, in one of
 * two layouts chosen by the request's IsOfficial flag: an official landscape layout with seven
 * columns, a company identity block and a summary footer, or an analytical portrait layout with
 * five columns. Build wraps the request in a private instance, copies the preview rows into a
 * string-only table, binds that table as the report's data source, adds header, column-header,
 * detail and footer bands, and applies the draft watermark. Amount columns pass through one
 * formatter, so blanks and zeros print as " -" and negatives print as their absolute value
 * followed by " -". Column-header and detail tables are filled in one cell order and then reversed
 * by ArabicReportLayoutHelper.
 */
using System;
using System.Data;
using System.Drawing;
using RalveDor.AppReports;
using System.Drawing.Printing;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;



namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Immutable set of inputs for one closing preview: the period, the footer summary and the
    /// company contact lines, plus the template and company name that go to StatementPrintRequest.
    /// </summary>
    public sealed class ClosingPreviewPrintRequest : StatementPrintRequest
    {
        public ClosingPreviewPrintRequest(
            StatementPrintTemplate template,
            DateTime dateFrom,
            DateTime dateTo,
            string summaryText,
            string companyName,
            string companyAddress,
            string companyPhone)
            : base(template, companyName)
        {
            DateFrom = dateFrom;
            DateTo = dateTo;
            SummaryText = summaryText;
            CompanyAddress = companyAddress;
            CompanyPhone = companyPhone;
        }

        public DateTime DateFrom { get; }
        public DateTime DateTo { get; }
        public string SummaryText { get; }
        public string CompanyAddress { get; }
        public string CompanyPhone { get; }
    }

    /// <summary>
    /// Holds one request for the duration of a single Build call; every layout method reads dates
    /// and company text from it.
    /// </summary>
    public sealed class ClosingPreviewReportBuilder
    {
        private readonly ClosingPreviewPrintRequest _request;

        private ClosingPreviewReportBuilder(ClosingPreviewPrintRequest request)
        {
            // A null request fails here, before the preview table is touched; a null preview fails
            // later, when its Rows are enumerated.
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public static XtraReport Build(DataTable preview, ClosingPreviewPrintRequest request)
        {
            var builder = new ClosingPreviewReportBuilder(request);
            // IsOfficial is inherited from StatementPrintRequest and is the only switch between
            // the two layouts.
            return builder._request.IsOfficial
                ? builder.BuildOfficialPreview(preview)
                : builder.BuildAnalyticalPreview(preview);
        }

        private static void ReverseTable(XRTable table)
            => ArabicReportLayoutHelper.ReverseTable(table);

        /// <summary>
        /// Copies every preview row into a new table whose columns are all strings, so the report
        /// binds to finished display text rather than raw values. The source must contain all seven
        /// named columns, because the DataRow indexer throws on an unknown column name.
        /// </summary>
        private static DataTable BuildOfficialReportTable(DataTable preview)
        {
            var table = new DataTable("MelroliaClosingPreviewPrint");
            table.Columns.Add("QuantityIn", typeof(string));
            table.Columns.Add("PriceIn", typeof(string));
            table.Columns.Add("NameColumn", typeof(string));
            table.Columns.Add("NoteAccount", typeof(string));
            table.Columns.Add("DebitValue", typeof(string));
            table.Columns.Add("CreditValue", typeof(string));
            table.Columns.Add("RowKind", typeof(string));

            foreach (DataRow row in preview.Rows)
            {
                var output = table.NewRow();
                // An empty cell holds DBNull.Value rather than null, and DBNull prints as an empty
                // string, so blank text cells print blank rather than "-".
                output["QuantityIn"] = row["QuantityIn"]?.ToString() ?? "-";
                output["PriceIn"] = row["PriceIn"]?.ToString() ?? "-";
                output["NameColumn"] = row["NameColumn"]?.ToString() ?? "-";
                output["NoteAccount"] = row["NoteAccount"]?.ToString() ?? "-";
                // Amounts are converted to text here, so the detail cells need no format string.
                output["DebitValue"] = FormatReportAmountLtrColumn(row["DebitValue"]);
                output["CreditValue"] = FormatReportAmountLtrColumn(row["CreditValue"]);
                output["RowKind"] = row["RowKind"]?.ToString() ?? "-";
                table.Rows.Add(output);
            }

            return table;
        }

        /// <summary>
        /// Same copy as the official table but limited to five columns; QuantityIn and NoteAccount
        /// are neither required in the source nor carried over.
        /// </summary>
        private static DataTable BuildAnalyticalReportTable(DataTable preview)
        {
            var table = new DataTable("MelroliaClosingPreviewAnalytical");
            table.Columns.Add("PriceIn", typeof(string));
            table.Columns.Add("NameColumn", typeof(string));
            table.Columns.Add("DebitValue", typeof(string));
            table.Columns.Add("CreditValue", typeof(string));
            table.Columns.Add("RowKind", typeof(string));

            foreach (DataRow row in preview.Rows)
            {
                var output = table.NewRow();
                output["PriceIn"] = row["PriceIn"]?.ToString() ?? "-";
                output["NameColumn"] = row["NameColumn"]?.ToString() ?? "-";
                output["DebitValue"] = FormatReportAmountLtrColumn(row["DebitValue"]);
                output["CreditValue"] = FormatReportAmountLtrColumn(row["CreditValue"]);
                output["RowKind"] = row["RowKind"]?.ToString() ?? "-";
                table.Rows.Add(output);
            }

            return table;
        }

        /// <summary>
        /// Turns an amount cell into display text. Null, DBNull and zero all give " -". For -1500
        /// the absolute value 1500 goes to FormatMoney and " -" is appended, so the sign trails the
        /// number instead of leading it. A value that Convert.ToDecimal cannot handle, such as a
        /// non-numeric string, throws and stops the whole build.
        /// </summary>
        private static string FormatReportAmountLtrColumn(object value)
        {
            if (value == null || value == DBNull.Value)
                return " -";
            var n = Convert.ToDecimal(value);
            if (n == 0m)
                return " -";
            if (n < 0)
                return FormatMoney(Math.Abs(n)) + " -";
            // Positive amounts come back without a suffix; "-" stands in only if FormatMoney
            // returns null.
            return FormatMoney(n) ?? "-";
        }

        /// <summary>
        /// Public entry point to the shared money format, used here for both layouts' amount
        /// columns.
        /// </summary>
        public static string FormatMoney(decimal value)
        {
            return MelroliaMoneyPrint.FormatBase(value);
        }

        /// <summary>
        /// Single dark header row for the official layout. Seven headers and seven widths are
        /// expected, since indexes 0 to 6 are read from both arrays.
        /// </summary>
        private static PageHeaderBand BuildOfficialTableHeader(float pageWidth, string[] headers, float[] widths)
        {
            var band = new PageHeaderBand { HeightF = 34 };
            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, pageWidth, 32),
                BackColor = Color.FromArgb(52, 73, 94),
                ForeColor = Color.White,
                Font = new Font("Cairo SemiBold", 9.5f, FontStyle.Bold),
                Borders = BorderSide.All
            };

            var row = new XRTableRow();
            // Header i gets widths[6 - i], which is the same width order the official detail row
            // uses, so header and data columns line up before and after the reversal.
            row.Cells.Add(new XRTableCell { Text = headers[0], WidthF = widths[6] });
            row.Cells.Add(new XRTableCell { Text = headers[1], WidthF = widths[5] });
            row.Cells.Add(new XRTableCell { Text = headers[2], WidthF = widths[4] });
            row.Cells.Add(new XRTableCell { Text = headers[3], WidthF = widths[3] });
            row.Cells.Add(new XRTableCell { Text = headers[4], WidthF = widths[2] });
            row.Cells.Add(new XRTableCell { Text = headers[5], WidthF = widths[1] });
            row.Cells.Add(new XRTableCell { Text = headers[6], WidthF = widths[0] });
            table.Rows.Add(row);

            // Reversing after the cells are added flips the column order for the right-to-left
            // layout; cells added later would not be flipped.
            ReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Official page header, 135 units tall: logo at the top left, a 300-wide stack of name,
        /// address and phone against the right edge, a centered title and period, and a rule near
        /// the bottom.
        /// </summary>
        private ReportHeaderBand BuildOfficialReportHeader(float pageWidth)
        {
            var header = new ReportHeaderBand { HeightF = 135 };

            var logo = new XRPictureBox
            {
                LocationF = new PointFloat(0, 5),
                SizeF = new SizeF(120, 80),
                Sizing = ImageSizeMode.StretchImage,
                Image = MelroliaCompanyIdentity.Logo()
            };
            header.Controls.Add(logo);

            // The identity lines stack downward from y = 5 with heights 26, 20 and 20, so the
            // phone line ends at y = 71.
            var identityWidth = 300f;
            // With a pageWidth of 1000 the identity block starts at x = 700 and ends exactly at
            // the right margin.
            var identityX = pageWidth - identityWidth;
            var lineY = 5f;

            header.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(identityX, lineY, identityWidth, 26),
                Text = _request.CompanyName ?? "دقيق",
                Font = new Font("Cairo SemiBold", 13f, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(41, 128, 185)
            });
            lineY += 26;

            header.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(identityX, lineY, identityWidth, 20),
                Text = _request.CompanyAddress ?? "-",
                Font = new Font("Cairo SemiBold", 9.5f),
                TextAlignment = TextAlignment.MiddleLeft
            });
            lineY += 20;

            header.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(identityX, lineY, identityWidth, 20),
                Text = _request.CompanyPhone ?? "-",
                Font = new Font("Cairo SemiBold", 9.5f),
                TextAlignment = TextAlignment.MiddleLeft
            });

            // A left offset of 0.22 and a width of 0.56 leave 0.22 on each side, which centers the
            // title; the period label below uses 0.15 and 0.7 the same way.
            header.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(pageWidth * 0.22f, 35, pageWidth * 0.56f, 30),
                Text = "تقرير العمليات",
                Font = new Font("Cairo SemiBold", 18f, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter
            });

            header.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(pageWidth * 0.15f, 70, pageWidth * 0.7f, 22),
                Text = "الفترة من " + MelroliaFormats.FormatDate(_request.DateFrom) + " إلى " + MelroliaFormats.FormatDate(_request.DateTo),
                Font = new Font("Cairo SemiBold", 10.5f),
                TextAlignment = TextAlignment.MiddleCenter
            });

            // Rule at y = 127, 2 high, ending at 129 inside the 135-high band.
            header.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0, 127, pageWidth, 2)
            });

            return header;
        }

        /// <summary>
        /// KeepTogether keeps the separator and the wrapped summary on one page; the 40-high label
        /// can show only a few lines of summary before clipping.
        /// </summary>
        private static ReportFooterBand BuildOfficialReportFooter(float pageWidth, string summaryText)
        {
            return new ReportFooterBand
            {
                HeightF = 55,
                KeepTogether = true,
                Controls =
                {
                    new XRLine
                    {
                        BoundsF = new RectangleF(0, 0, pageWidth, 1),
                        ForeColor = Color.Gray
                    },

                    new XRLabel
                    {
                        BoundsF = new RectangleF(0, 8, pageWidth, 40),
                        Text = summaryText,
                        Font = new Font("Cairo SemiBold", 8.5f, FontStyle.Italic),
                        TextAlignment = TextAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(160, 80, 0),
                        Multiline = true,
                        WordWrap = true
                    }
                }
            };
        }

        /// <summary>
        /// Landscape A4 with right-to-left flow. The width percentages are computed from the
        /// printable width, so the table spans margin to margin.
        /// </summary>
        private XtraReport BuildOfficialPreview(DataTable preview)
        {
            var report = new XtraReport
            {
                Landscape = true,
                PaperKind = DXPaperKind.A4,
                Margins = new Margins(40, 40, 60, 60),
                RightToLeft = RightToLeft.Yes
            };

            // Printable width is the page width minus the left and right margins, and every band
            // lays out against this one figure.
            var pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // These shares sum to 1.00 (0.06 + 0.12 + 0.22 + 0.10 + 0.12 + 0.12 + 0.26), so the
            // seven columns fill the row exactly.
            var widths = new[]
            {
                pageWidth * 0.06f,
                pageWidth * 0.12f,
                pageWidth * 0.22f,
                pageWidth * 0.10f,
                pageWidth * 0.12f,
                pageWidth * 0.12f,
                pageWidth * 0.26f
            };

            var headers = new[]
            {
                "مدين",
                "دائن",
                "الكمية",
                "السعر",
                "الاسم",
                "البيان",
                "X"
            };

            // The report binds by DataMember to this table's name, so the name set in
            // BuildOfficialReportTable must stay in step with the binding.
            var reportData = BuildOfficialReportTable(preview);

            report.DataSource = reportData;
            report.DataMember = reportData.TableName;

            report.Bands.Add(BuildOfficialReportHeader(pageWidth));
            report.Bands.Add(BuildOfficialTableHeader(pageWidth, headers, widths));
            report.Bands.Add(BuildOfficialDetail(pageWidth, widths));
            // The official layout reuses the analytical page footer, built with IsOfficial set to
            // false, in addition to its own report footer.
            report.Bands.Add(BuildAnalyticalFooter(pageWidth));
            report.Bands.Add(BuildOfficialReportFooter(pageWidth, _request.SummaryText));

            // Applied last, after all bands exist, to whichever layout was built.
            MelroliaDraftWatermark.ApplyPreview(report);
            return report;
        }

        /// <summary>
        /// Fixed 26-high data row; the top border is omitted so consecutive rows share a single
        /// line.
        /// </summary>
        private static DetailBand BuildOfficialDetail(float pageWidth, float[] widths)
        {
            var detail = new DetailBand { HeightF = 26 };

            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, pageWidth, 26),
                Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                Font = new Font("Cairo SemiBold", 9)
            };

            var row = new XRTableRow();
            // Detail cell i also takes widths[6 - i], mirroring BuildOfficialTableHeader, so
            // RowKind sits in the widest column (0.26) and QuantityIn in the narrowest (0.06).
            row.Cells.Add(DetailCell("RowKind", widths[6], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("CreditValue", widths[5], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("DebitValue", widths[4], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("NoteAccount", widths[3], TextAlignment.MiddleCenter));
            row.Cells.Add(DetailCell("NameColumn", widths[2], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("PriceIn", widths[1], TextAlignment.MiddleCenter));
            row.Cells.Add(DetailCell("QuantityIn", widths[0], TextAlignment.MiddleCenter));
            table.Rows.Add(row);

            ReverseTable(table);
            detail.Controls.Add(table);
            return detail;
        }

        /// <summary>
        /// Analytical column header: a single bordered-bottom row, reversed for right-to-left. It
        /// reads indexes 0 to 4, so five headers and widths are required.
        /// </summary>
        private static PageHeaderBand BuildAnalyticalTableHeader(float pageWidth, string[] headers, float[] widths)
        {
            var band = new PageHeaderBand { HeightF = 40 };

            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, pageWidth, 36),
                Font = new Font("Arial Bold", 10, FontStyle.Bold),
                Borders = BorderSide.Bottom
            };

            var row = new XRTableRow();
            // Headers are added from index 4 down to 0 with their matching widths, the same
            // descending order used in BuildAnalyticalDetail.
            row.Cells.Add(new XRTableCell { Text = headers[4], WidthF = widths[4], TextAlignment = TextAlignment.MiddleCenter });
            row.Cells.Add(new XRTableCell { Text = headers[3], WidthF = widths[3], TextAlignment = TextAlignment.MiddleCenter });
            row.Cells.Add(new XRTableCell { Text = headers[2], WidthF = widths[2], TextAlignment = TextAlignment.MiddleCenter });
            row.Cells.Add(new XRTableCell { Text = headers[1], WidthF = widths[1], TextAlignment = TextAlignment.MiddleCenter });
            row.Cells.Add(new XRTableCell { Text = headers[0], WidthF = widths[0], TextAlignment = TextAlignment.MiddleCenter });
            table.Rows.Add(row);

            ReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Three centered full-width lines at y = 5, 35 and 65 inside a 100-high band; no logo or
        /// contact details in this layout.
        /// </summary>
        private ReportHeaderBand BuildAnalyticalReportHeader(float pageWidth)
        {
            return new ReportHeaderBand
            {
                HeightF = 100,
                Controls =
                {
                    new XRLabel
                    {
                        // A fixed company prefix is joined to the request's CompanyName, so a null
                        // name leaves only the prefix.
                        BoundsF = new RectangleF(0, 5, pageWidth, 24),
                        Text = "شركة الدقيق للأغذية - " + _request.CompanyName,
                        Font = new Font("Arial Bold", 11, FontStyle.Bold),
                        TextAlignment = TextAlignment.MiddleCenter
                    },
                    new XRLabel
                    {
                        BoundsF = new RectangleF(0, 35, pageWidth, 26),
                        Text = "تقرير العمليات",
                        Font = new Font("Arial Bold", 13, FontStyle.Bold),
                        TextAlignment = TextAlignment.MiddleCenter
                    },
                    new XRLabel
                    {
                        BoundsF = new RectangleF(0, 65, pageWidth, 20),
                        Text = "الفترة من " + MelroliaFormats.FormatDate(_request.DateFrom) + " إلى " + MelroliaFormats.FormatDate(_request.DateTo),
                        Font = new Font("Arial Bold", 10, FontStyle.Regular),
                        TextAlignment = TextAlignment.MiddleCenter
                    }
                }
            };
        }

        /// <summary>
        /// Borderless, fixed 28-high row. Its five cells take widths[4] down to widths[0], matching
        /// the analytical header order.
        /// </summary>
        private static DetailBand BuildAnalyticalDetail(float pageWidth, float[] widths)
        {
            var detail = new DetailBand { HeightF = 28 };

            var table = new XRTable
            {
                BoundsF = new RectangleF(0, 0, pageWidth, 28),
                Font = new Font("Arial Bold", 9.5f),
                Borders = BorderSide.None
            };

            var row = new XRTableRow();
            row.Cells.Add(DetailCell("RowKind", widths[4], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("CreditValue", widths[3], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("DebitValue", widths[2], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("NameColumn", widths[1], TextAlignment.MiddleRight));
            row.Cells.Add(DetailCell("PriceIn", widths[0], TextAlignment.MiddleCenter));
            table.Rows.Add(row);

            ReverseTable(table);
            detail.Controls.Add(table);
            return detail;
        }

        /// <summary>
        /// Portrait A4 with right-to-left flow and no report footer, so SummaryText, CompanyAddress
        /// and CompanyPhone are not printed in this layout.
        /// </summary>
        private XtraReport BuildAnalyticalPreview(DataTable preview)
        {
            var report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new Margins(45, 45, 55, 55),
                RightToLeft = RightToLeft.Yes
            };

            var pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // These shares sum to 1.00 (0.18 + 0.34 + 0.16 × 3), and the 0.34 column is the
            // widest.
            var widths = new[]
            {
                pageWidth * 0.18f,
                pageWidth * 0.34f,
                pageWidth * 0.16f,
                pageWidth * 0.16f,
                pageWidth * 0.16f
            };

            // Five headers, matched to the widths above by index.
            var headers = new[] { "البيان", "الاسم", "الكمية", "دائن", "مدين" };
            var reportData = BuildAnalyticalReportTable(preview);

            report.DataSource = reportData;
            report.DataMember = reportData.TableName;

            report.Bands.Add(BuildAnalyticalReportHeader(pageWidth));
            report.Bands.Add(BuildAnalyticalTableHeader(pageWidth, headers, widths));
            report.Bands.Add(BuildAnalyticalDetail(pageWidth, widths));
            report.Bands.Add(BuildAnalyticalFooter(pageWidth));

            MelroliaDraftWatermark.ApplyPreview(report);
            return report;
        }

        /// <summary>
        /// Delegates to the shared MelroliaReportFooter builder with the non-official option; both
        /// layouts get this page footer.
        /// </summary>
        private static PageFooterBand BuildAnalyticalFooter(float pageWidth)
        {
            return MelroliaReportFooter.Build(pageWidth, new MelroliaReportFooter.FooterOptions
            {
                IsOfficial = false
            });
        }

        /// <summary>
        /// Creates one bound data cell. CanGrow and WordWrap are off, so the row height stays fixed
        /// and long text is clipped instead of pushing rows apart.
        /// </summary>
        private static XRTableCell DetailCell(
            string dataField, float width, TextAlignment textAlignment)
        {
            var cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(dataField, textAlignment),
                CanGrow = false,
                WordWrap = false,
                Padding = new PaddingInfo(4, 4, 2, 2)
            };
            // The binding runs at BeforePrint and copies the bound column's string into Text; the
            // column name must match a column of the bound table, or the expression cannot
            // resolve.
            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + dataField + "]"));
            return cell;
        }
    }
}
