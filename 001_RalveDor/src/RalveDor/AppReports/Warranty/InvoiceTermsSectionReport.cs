/*
 * Builds a DevExpress sub-report that prints warranty terms for embedding in an invoice report.
 * BuildRows flattens the warranty blocks into one DataTable, with one row per non-empty text line
 * and one row per device, each row tagged with its section title and a row kind. Build then lays
 * out three bands: a report header with the caption, a group header bound to the title column, and
 * a single detail band. The detail band's BeforePrint handler switches between a text label and a
 * device table for each row. Every size is given in hundredths of an inch and converted through
 * ScaleForUnit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using RalveDor.AppClasses.Warranty;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Warranty
{
    /// <summary>
    /// Instances come only from Build, because the constructor is private, and the whole layout is
    /// built in code.
    /// </summary>
    public sealed class InvoiceTermsSectionReport : XtraReport
    {
        /// <summary>
        /// Border colour shared by the caption's bottom rule and the device table grid.
        /// </summary>
        private static readonly Color LineColor = Color.FromArgb(120, 120, 120);
        /// <summary>
        /// Background of the device header row; the detail BeforePrint handler applies it and
        /// resets device rows to transparent.
        /// </summary>
        private static readonly Color DeviceHeadBack = Color.FromArgb(240, 242, 246);
        /// <summary>
        /// Column names of the flattened DataTable; BuildRows, AddRow and the expression bindings
        /// must all use the same strings.
        /// </summary>
        private const string HeadColumn = "TermsHead";
        private const string LineColumn = "TermsLine";
        private const string KindColumn = "RowKind";
        /// <summary>
        /// Row kinds stored in KindColumn. The detail handler treats any value other than the
        /// device header kind or the device kind as a text row.
        /// </summary>
        private const string KindText = "T";
        private const string KindDeviceHead = "H";
        private const string KindDevice = "D";
        private const string DeviceItemColumn = "DevItem";
        private const string DeviceSerialColumn = "DevSerial";
        private const string DeviceStartColumn = "DevStart";
        private const string DeviceEndColumn = "DevEnd";

        private InvoiceTermsSectionReport()
        {
        }

        /// <summary>
        /// Builds the warranty sub-report to embed in a parent invoice report (width/unit follow the
        /// parent). <paramref name="heading"/> is only the title-bar caption. compact shrinks fonts
        /// and spacing for in-form screen preview. Returns null when there is nothing to print.
        /// </summary>
        public static InvoiceTermsSectionReport Build(IList<WarrantyTermsBlock> blocks, string heading,
            float width, ReportUnit unit, bool compact)
        {
            // The table is empty when blocks is null, when every entry is null, or when every body
            // is blank after rendering.
            DataTable dt = BuildRows(blocks);
            if (dt.Rows.Count == 0)
            {
                // Returning null lets the caller skip embedding the section.
                return null;
            }
            // A non-positive width falls back to 740 hundredths of an inch, which becomes 1879.6
            // tenths of a millimetre for a metric report.
            float pageWidth = width > 0F ? width : ScaleForUnit(unit, 740F);
            float headPt = compact ? 8.5F : 12F;   // section title bar (the main block title scale)
            float policyPt = compact ? 8F : 10.5F; // bold policy name above a body
            float bodyPt = compact ? 7.5F : 9.5F;  // terms body
            // Band heights start in hundredths of an inch and compact picks the smaller of each
            // pair, for example a title of 26 instead of 34 before scaling.
            float titleHeight = ScaleForUnit(unit, compact ? 26F : 34F);
            float headerHeight = ScaleForUnit(unit, compact ? 18F : 24F);
            float nameHeight = ScaleForUnit(unit, compact ? 14F : 18F);
            float bodyHeight = ScaleForUnit(unit, compact ? 12F : 16F);
            float labelHeight = ScaleForUnit(unit, compact ? 11F : 15F);

            // Zero margins and a page width equal to the section width let the sub-report fill the
            // parent's content width. PageWidth is truncated to int and kept at least 1.
            // RightToLeft mirrors the layout for Arabic text.
            InvoiceTermsSectionReport report = new InvoiceTermsSectionReport
            {
                ReportUnit = unit,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom,
                Margins = new DXMargins(0F, 0F, 0F, 0F),
                PageWidth = (int)Math.Max(1F, pageWidth),
                PageHeight = (int)ScaleForUnit(unit, 1100F),
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = RightToLeftLayout.Yes,
                Font = new DXFont("Tahoma", bodyPt),
                DataSource = dt
            };

            // The caption label is 22 or 28 units tall inside a 26 or 34 band, which leaves a gap
            // below its bottom rule.
            ReportHeaderBand head = new ReportHeaderBand { HeightF = titleHeight };
            head.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0F, 0F, pageWidth, ScaleForUnit(unit, compact ? 22F : 28F)),
                Font = new DXFont("Tahoma", headPt, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.Bottom,
                BorderColor = LineColor,
                BorderWidth = 1F,
                Text = string.IsNullOrWhiteSpace(heading) ? "الشروط والأحكام" : heading.Trim()
            });
            report.Bands.Add(head);

            // Grouping by the section title: every consecutive run sharing a title (adjacent blocks
            // of the same title) is one group that prints its title once and outputs its body below
            // without repeating the title per row. A second title returning later starts a new
            // group; nothing reorders/merges by title.
            GroupHeaderBand group = new GroupHeaderBand { HeightF = headerHeight };
            // XRColumnSortOrder.None keeps the DataTable order, so the grouping relies on
            // BuildRows writing each block's rows contiguously.
            group.GroupFields.Add(new GroupField(HeadColumn, XRColumnSortOrder.None));
            // The title is not reprinted at the top of continuation pages.
            group.RepeatEveryPage = false;
            XRLabel nameLine = new XRLabel
            {
                BoundsF = new RectangleF(0F, ScaleForUnit(unit, compact ? 3F : 5F), pageWidth, nameHeight),
                Font = new DXFont("Tahoma", policyPt, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(4, 4, 0, 0),
                CanGrow = true,
                WordWrap = true
            };
            // The binding is evaluated at BeforePrint, so the label shows the title of the group
            // being printed.
            nameLine.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + HeadColumn + "]"));
            group.Controls.Add(nameLine);
            report.Bands.Add(group);

            // The detail height is only a minimum; CanGrow on the label and on the table cells
            // lets wrapped text make the row taller.
            DetailBand body = new DetailBand { HeightF = bodyHeight };
            // One detail band serves both shapes: the text line (plain text rows) and the device
            // schedule table (device rows of an equipment-allocation block).
            XRLabel bodyLabel = new XRLabel
            {
                BoundsF = new RectangleF(0F, 0F, pageWidth, labelHeight),
                Font = new DXFont("Tahoma", bodyPt),
                TextAlignment = TextAlignment.TopRight,
                Padding = new PaddingInfo(compact ? 4 : 10, 2, 0, compact ? 1 : 2),
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                CanShrink = true
            };
            // CanShrink together with Visible = false lets a device row collapse the unused text
            // label.
            bodyLabel.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + LineColumn + "]"));
            body.Controls.Add(bodyLabel);
            // The table shares the label's top edge; the handler below makes exactly one of the
            // two visible per row, so they never print over each other.
            XRTable deviceTable = BuildDeviceTable(pageWidth, unit, compact, bodyPt);
            body.Controls.Add(deviceTable);
            // The two fonts are created once and reused for every row, instead of being allocated
            // on each BeforePrint call.
            DXFont deviceHeadFont = new DXFont("Tahoma", bodyPt, DXFontStyle.Bold);
            DXFont deviceRowFont = new DXFont("Tahoma", bodyPt);
            // Runs before each detail row prints and reads that row's kind through
            // GetCurrentColumnValue. Every cell is restyled on every device row, so header bolding
            // and background never carry over to the next device row.
            body.BeforePrint += (sender, e) =>
            {
                // A null kind is read as a text row.
                string rowKind = Convert.ToString(report.GetCurrentColumnValue(KindColumn) ?? KindText);
                bool isTextRow = !string.Equals(rowKind, KindDeviceHead, StringComparison.Ordinal)
                                 && !string.Equals(rowKind, KindDevice, StringComparison.Ordinal);
                bool isHead = string.Equals(rowKind, KindDeviceHead, StringComparison.Ordinal);
                bodyLabel.Visible = isTextRow;
                deviceTable.Visible = !isTextRow;
                foreach (XRTableRow trow in deviceTable.Rows)
                {
                    foreach (XRTableCell tcell in trow.Cells)
                    {
                        tcell.Font = isHead ? deviceHeadFont : deviceRowFont;
                        tcell.BackColor = isHead ? DeviceHeadBack : Color.Transparent;
                    }
                }
            };
            report.Bands.Add(body);

            // The same blank-heading fallback as the caption, used as the report's display name.
            report.DisplayName = string.IsNullOrWhiteSpace(heading) ? "الشروط والأحكام" : heading.Trim();
            return report;
        }

        /// <summary>
        /// The device-schedule layout, hidden unless the row is a device row. Columns: الصنف / الرقم
        /// التسلسلي / من / إلى.
        /// </summary>
        private static XRTable BuildDeviceTable(float pageWidth, ReportUnit unit, bool compact, float fontSize)
        {
            // The padding insets the table from both edges. Math.Max keeps the width at 1 or more
            // even if the padding exceeds half the page.
            float sidePad = ScaleForUnit(unit, compact ? 2F : 10F);
            XRTable table = new XRTable
            {
                BoundsF = new RectangleF(sidePad, 0F, Math.Max(1F, pageWidth - (2F * sidePad)),
                    ScaleForUnit(unit, compact ? 11F : 15F)),
                Font = new DXFont("Tahoma", fontSize),
                Borders = BorderSide.All,
                BorderColor = LineColor,
                BorderWidth = 1F,
                Visible = false
            };
            // A single row whose cells are rebound for each detail row. The weights sum to 8, so
            // the item column takes 3/8 of the width, the serial column 2.2/8, and each date
            // column 1.4/8.
            XRTableRow row = new XRTableRow();
            row.Cells.Add(BuildDeviceCell(DeviceItemColumn, 3F, TextAlignment.MiddleRight));
            row.Cells.Add(BuildDeviceCell(DeviceSerialColumn, 2.2F, TextAlignment.MiddleCenter));
            row.Cells.Add(BuildDeviceCell(DeviceStartColumn, 1.4F, TextAlignment.MiddleCenter));
            row.Cells.Add(BuildDeviceCell(DeviceEndColumn, 1.4F, TextAlignment.MiddleCenter));
            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// The cell's text is read from the named column at print time, and its width share comes
        /// from its weight relative to the sibling cells.
        /// </summary>
        private static XRTableCell BuildDeviceCell(string bindingField, float weight, TextAlignment align)
        {
            XRTableCell cell = new XRTableCell
            {
                Weight = weight,
                TextAlignment = align,
                Padding = new PaddingInfo(3, 3, 1, 1),
                WordWrap = true,
                Multiline = true,
                CanGrow = true
            };
            cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + bindingField + "]"));
            return cell;
        }

        /// <summary>
        /// One row per section title = one cohesive group. The title is rendered ONLY in the group
        /// header; every detail row below carries bodies (plain text rows) or device rows
        /// (equipment-allocation rows). Adjacent same-title members group together even if their
        /// content between differs.
        /// </summary>
        private static DataTable BuildRows(IList<WarrantyTermsBlock> blocks)
        {
            // Every row carries all seven columns. Text rows leave the device columns empty and
            // device rows leave the line empty, as AddRow does.
            DataTable dt = new DataTable("TermsRows");
            dt.Columns.Add(HeadColumn, typeof(string));
            dt.Columns.Add(LineColumn, typeof(string));
            dt.Columns.Add(KindColumn, typeof(string));
            dt.Columns.Add(DeviceItemColumn, typeof(string));
            dt.Columns.Add(DeviceSerialColumn, typeof(string));
            dt.Columns.Add(DeviceStartColumn, typeof(string));
            dt.Columns.Add(DeviceEndColumn, typeof(string));
            // An empty table here makes Build return null.
            if (blocks == null)
            {
                return dt;
            }
            foreach (WarrantyTermsBlock block in blocks)
            {
                if (block == null)
                {
                    continue;
                }
                // A blank policy name falls back to a default title, so the group field is never
                // empty.
                string head = string.IsNullOrWhiteSpace(block.PolicyName) ? "شروط" : block.PolicyName.Trim();
                // The body is first converted to plain text according to the block's format, then
                // passed to Sweep with a string built from the title as its second argument.
                string body = WarrantyTermsRenderer.Sweep(Resolve(block.Body, block.Format), "شروط" + head);

                // A block whose processed body is blank adds no rows at all, including its
                // devices.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    foreach (string line in SplitLines(body))
                    {
                        AddRow(dt, head, KindText, line, null);
                    }
                    // Devices follow the text under the same title. An intro line comes first,
                    // then a header row whose captions are passed as a pseudo-device, so they
                    // print through the same table cells.
                    if (block.Devices.Count > 0)
                    {
                        AddRow(dt, head, KindText, "أدناه الأصناف المُخصصة للضمان:", null);
                        AddRow(dt, head, KindDeviceHead, string.Empty, new WarrantyTermsDevice
                        {
                            ItemName = "الصنف",
                            SerialText = "الرقم التسلسلي",
                            StartText = "من",
                            EndText = "إلى"
                        });
                        // Null entries are skipped; the other devices keep their list order.
                        foreach (WarrantyTermsDevice device in block.Devices)
                        {
                            if (device != null)
                            {
                                AddRow(dt, head, KindDevice, string.Empty, device);
                            }
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Null text and null device fields are stored as empty strings, so the bound columns never
        /// hold DBNull.
        /// </summary>
        private static void AddRow(DataTable dt, string head, string kind, string text, WarrantyTermsDevice device)
        {
            DataRow row = dt.NewRow();
            row[HeadColumn] = head;
            row[LineColumn] = text ?? string.Empty;
            row[KindColumn] = kind;
            row[DeviceItemColumn] = device?.ItemName ?? string.Empty;
            row[DeviceSerialColumn] = device?.SerialText ?? string.Empty;
            row[DeviceStartColumn] = device?.StartText ?? string.Empty;
            row[DeviceEndColumn] = device?.EndText ?? string.Empty;
            dt.Rows.Add(row);
        }

        /// <summary>
        /// Yields each rendered non-empty line; empty lines add no rows.
        /// </summary>
        private static IEnumerable<string> SplitLines(string body)
        {
            // The marker and every carriage return become newlines, so a \r\n pair splits with an
            // empty piece between. For example, "a\r\n b" yields "a" and "b" after trimming and
            // dropping empties.
            string[] parts = (body ?? string.Empty).Replace("%%##BR##%%", "\n").Replace('\r', '\n').Split('\n');
            foreach (string part in parts)
            {
                string line = (part ?? string.Empty).Trim();
                if (line.Length > 0)
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Plain-text conversion is left entirely to WarrantyTermsRenderer.
        /// </summary>
        private static string Resolve(string body, string format)
        {
            return WarrantyTermsRenderer.ToPlainText(body, format);
        }

        /// <summary>
        /// Converts hundredths of an inch to the report unit. Tenths of a millimetre multiply by
        /// 2.54 (100 becomes 254); any other unit returns the value unchanged.
        /// </summary>
        internal static float ScaleForUnit(ReportUnit unit, float hundredths)
        {
            return unit == ReportUnit.TenthsOfAMillimeter ? hundredths * 2.54F : hundredths;
        }
    }
}
