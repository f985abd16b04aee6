/*
 * Builds a printable A4 right-to-left warranty certificate from a WarrantyCertificateData. Build
 * flattens the data's lines into a string-only DataTable. It then lays out the bands: a company
 * and customer header, a repeating column-caption row, one detail row per line, a signature block,
 * an optional terms subreport and a page counter. The perLine flag selects the layout: either one
 * certificate per certificate number, each on its own page with its own signature, or a single
 * certificate covering every line. The header grid, the detail grid and the DataTable all take
 * their column names from the same UiStrings field methods, so those sets must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using Localization2;

namespace RalveDor.AppReports.Warranty
{
    public sealed class WarrantyCertificateReport : XtraReport
    {
        /// <summary>
        /// Printable width in hundredths of an inch. A4 is 827 wide, and the 45 + 45 margins leave
        /// 737, so 735 fits with a small spare.
        /// </summary>
        private const float PageBody = 735f;

        private static readonly System.Drawing.Color LineColor = System.Drawing.Color.FromArgb(90, 90, 90);
        private static readonly System.Drawing.Color HeadBack = System.Drawing.Color.FromArgb(240, 242, 246);

        /// <summary>
        /// Private so that instances only come from Build, which sets the data source and bands
        /// together.
        /// </summary>
        private WarrantyCertificateReport()
        {
        }

        /// <summary>
        /// Returns null rather than an empty report when the data is null, has no lines, or has
        /// only null lines, so callers must check the result before previewing or printing.
        /// </summary>
        public static WarrantyCertificateReport Build(WarrantyCertificateData data, bool perLine)
        {
            if (data == null || data.Lines.Count == 0)
            {
                return null;
            }

            // The table is built before the report so that a list holding only null entries is
            // caught here. BuildTable skips nulls, which can leave zero rows even though
            // Lines.Count is above zero.
            DataTable dt = BuildTable(data);
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            var report = new WarrantyCertificateReport
            {
                ReportUnit = ReportUnit.HundredthsOfAnInch,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new DevExpress.Drawing.DXMargins(45f, 45f, 40f, 45f),
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = RightToLeftLayout.Yes,
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10f),
                DataSource = dt
            };

            report.BuildBands(data, perLine);
            // The title is the prefix plus the invoice code, followed by the separator and trimmed
            // customer name only when a name is present. A missing code adds nothing rather than a
            // marker.
            report.DisplayName = UiStrings.WarrantyCertificateReportPrefix() + (data.InvoiceCode ?? string.Empty) + (string.IsNullOrWhiteSpace(data.CustomerName) ? string.Empty : UiStrings.PayTypeSeparator() + data.CustomerName.Trim());
            return report;
        }

        private void BuildBands(WarrantyCertificateData data, bool perLine)
        {
            Band header;
            // In per-line mode the header becomes a group header keyed on the certificate number,
            // so each distinct number gets its own header.
            if (perLine)
            {
                GroupHeaderBand groupHeader = new GroupHeaderBand
                {
                    HeightF = 300f,
                    RepeatEveryPage = false
                };
                // With sort order None the rows are not reordered, so a group breaks whenever the
                // certificate number changes between consecutive rows. A number that reappears
                // later starts a second group, and all consecutive blank numbers share one group
                // under the empty marker.
                groupHeader.GroupFields.Add(new GroupField(UiStrings.FieldCertNo(), XRColumnSortOrder.None));
                // Every certificate after the first starts on a new page, while the first shares
                // the page with nothing before it.
                groupHeader.PageBreak = PageBreak.BeforeBandExceptFirstEntry;
                header = groupHeader;
            }
            else
            {
                // The 300 height here and in the group header is a starting value that AddHeader
                // overwrites.
                header = new ReportHeaderBand
                {
                    HeightF = 300f
                };
            }

            this.AddHeader(header, data, perLine);
            this.Bands.Add(header);

            PageHeaderBand pageHeader = new PageHeaderBand
            {
                HeightF = 32f
            };
            XRTable grid = new XRTable
            {
                BoundsF = new System.Drawing.RectangleF(0f, 2f, PageBody, 28f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f, DXFontStyle.Bold),
                Borders = BorderSide.All,
                BorderColor = LineColor,
                BorderWidth = 1f,
                BackColor = HeadBack
            };
            XRTableRow hr = new XRTableRow();
            // The caption row and the detail row both walk GetColumns, so cell order and weights
            // match. Each cell gets weight over the 11.6 total of the width; for example the item
            // column gets 735 × 2.8 / 11.6 ≈ 177.
            foreach (ColumnSpec spec in GetColumns())
            {
                hr.Cells.Add(HeadCell(spec.Caption, spec.Weight));
            }
            grid.Rows.Add(hr);
            pageHeader.Controls.Add(grid);
            this.Bands.Add(pageHeader);

            // The band is 2 units taller than its table. CanGrow on the table, the row and the
            // cells lets rows with multi-line parts/labor or state text grow.
            DetailBand detail = new DetailBand
            {
                HeightF = 34f
            };
            XRTable dt = new XRTable
            {
                BoundsF = new System.Drawing.RectangleF(0f, 0f, PageBody, 32f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9f),
                Borders = BorderSide.All,
                BorderColor = LineColor,
                BorderWidth = 1f,
                CanGrow = true
            };
            XRTableRow dr = new XRTableRow
            {
                CanGrow = true
            };
            foreach (ColumnSpec spec in GetColumns())
            {
                dr.Cells.Add(DataCell(spec));
            }
            dt.Rows.Add(dr);
            detail.Controls.Add(dt);
            this.Bands.Add(detail);

            // In per-line mode the signature sits in the group footer, so every certificate group
            // ends with its own signature.
            if (perLine)
            {
                GroupFooterBand group = new GroupFooterBand
                {
                    HeightF = 96f
                };
                AddCertificateSignature(group);
                this.Bands.Add(group);
            }

            // The report footer shrinks to 4 in per-line mode because it holds no signature then.
            // In single mode its 96 units are taken up by the signature.
            ReportFooterBand rf = new ReportFooterBand
            {
                HeightF = perLine ? 4f : 96f,
                CanShrink = true
            };
            if (!perLine)
            {
                AddCertificateSignature(rf);
            }
            // The offset passed in matches the footer height chosen above, so the terms start
            // below the signature when one is present.
            this.AddTerms(rf, data, perLine ? 4f : 96f);
            this.Bands.Add(rf);

            PageFooterBand pf = new PageFooterBand
            {
                HeightF = 26f
            };
            // Prints the page number and total count using the format string from UiStrings.
            pf.Controls.Add(new XRPageInfo
            {
                BoundsF = new System.Drawing.RectangleF(0f, 4f, PageBody, 18f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = System.Drawing.Color.DimGray,
                PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal,
                TextFormatString = UiStrings.PageNumberFormat(),
                TextAlignment = TextAlignment.MiddleCenter
            });
            this.Bands.Add(pf);
        }

        private void AddHeader(Band band, WarrantyCertificateData data, bool perLine)
        {
            // Width of the right-hand strip that holds the logo and, lower down, the QR code. The
            // text to its left is limited to 735 − 110 − 10 = 615.
            float rw = 110f;
            XRPictureBox logo = new XRPictureBox
            {
                BoundsF = new System.Drawing.RectangleF(PageBody - rw, 0f, rw, 70f),
                Sizing = ImageSizeMode.ZoomImage,
                Image = MelroliaCompanyIdentity.Logo()
            };
            band.Controls.Add(logo);

            band.Controls.Add(new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, 0f, PageBody - rw - 10f, 30f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 16f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Text = global::App.AppSettings2.Default?.ComName ?? string.Empty
            });
            // Uses the separator overload of Text, so missing or blank activity, address or phone
            // values are dropped rather than leaving doubled separators.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, 32f, PageBody - rw - 10f, 20f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                ForeColor = System.Drawing.Color.DimGray,
                TextAlignment = TextAlignment.MiddleRight,
                Text = Text(UiStrings.ArabicWordsSeparator(), global::App.AppSettings2.Default?.ComActivity, global::App.AppSettings2.Default?.ComAddress, global::App.AppSettings2.Default?.ComPhone)
            });

            band.Controls.Add(new XRLine
            {
                BoundsF = new System.Drawing.RectangleF(0f, 74f, PageBody, 4f),
                ForeColor = LineColor,
                LineWidth = 1f
            });

            band.Controls.Add(new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, 86f, PageBody, 34f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 19f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.WarrantyPrintTitle()
            });

            // The 110 × 110 QR box sits at x 625 to 735, in the same strip as the logo. It lines
            // up with the 615-wide text cells beside it, leaving a 10-unit gap.
            XRBarCode barcode = new XRBarCode
            {
                BoundsF = new System.Drawing.RectangleF(PageBody - 110f, 128f, 110f, 110f),
                Symbology = new QRCodeGenerator(),
                Module = 2f,
                ShowText = false,
                Alignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.None
            };
            // Per-line mode binds the QR content through an expression so it changes with each
            // group. Single mode fixes the text once from the first line only, and that is empty
            // if the first entry is null.
            if (perLine)
            {
                barcode.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.WarrantyQrExpression()));
            }
            else
            {
                barcode.Text = QrToken(data.Lines.Count > 0 ? data.Lines[0] : null);
            }
            band.Controls.Add(barcode);

            // The x value serves as the width of the info cells, not as their left edge. The y
            // value walks downward as rows are added.
            float x = 615f;
            float y = 130f;
            if (perLine)
            {
                // The certificate-number heading exists only in per-line mode, where it is bound
                // per group, and it pushes the later rows down by 30.
                XRLabel certNo = new XRLabel
                {
                    BoundsF = new System.Drawing.RectangleF(0f, y, x, 26f),
                    Font = new DXFont(UiStrings.DefaultFontFamily(), 13f, DXFontStyle.Bold),
                    TextAlignment = TextAlignment.MiddleRight,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0)
                };
                certNo.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.NoFieldPattern()));
                band.Controls.Add(certNo);
                y += 30f;
            }

            // These calls resolve to the two-argument Text overload, so each blank value shows the
            // empty marker. The invoice date uses the marker when it has no value.
            band.Controls.Add(Cell(x, y, UiStrings.LabelInvoiceNo() + Text(data.InvoiceCode, UiStrings.EmptyMarker()) + UiStrings.InvoiceDateSep() + (data.InvoiceDate.HasValue ? MelroliaFormats.FormatDate(data.InvoiceDate.Value) : UiStrings.EmptyMarker())));
            y += 26f;
            band.Controls.Add(Cell(x, y, UiStrings.LabelCustomer() + Text(data.CustomerName, UiStrings.EmptyMarker())));
            y += 26f;
            band.Controls.Add(Cell(x, y, UiStrings.PhonePrefix() + Text(data.CustomerPhone, UiStrings.EmptyMarker())));
            y += 30f;

            // The note's top is at least 246. Tracing y gives 242 in per-line mode and 212
            // otherwise, so in both cases the note sits at 246.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, System.Math.Max(y, 246f), PageBody, 34f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9f),
                ForeColor = System.Drawing.Color.DimGray,
                Multiline = true,
                WordWrap = true,
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0),
                Text = UiStrings.WarrantyGuaranteeNote()
            });
            ((XRControl)band).HeightF = System.Math.Max(y + 40f, 292f);
        }

        /// <summary>
        /// The label spans from 0 to x, so callers pass the available width as x. Null text becomes
        /// empty.
        /// </summary>
        private static XRLabel Cell(float x, float y, string t)
        {
            return new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, y, x, 22f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5f),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(6, 6, 0, 0),
                Text = t ?? string.Empty
            };
        }

        /// <summary>
        /// The signer name comes from the current user setting. The issue date is taken from the
        /// clock when the report is built, not from the invoice.
        /// </summary>
        private static void AddCertificateSignature(Band band)
        {
            band.Controls.Add(new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, 10f, PageBody, 26f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10f),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.Top,
                BorderColor = LineColor,
                BorderWidth = 1f,
                Text = UiStrings.WarrantySignLine()
            });
            band.Controls.Add(new XRLabel
            {
                BoundsF = new System.Drawing.RectangleF(0f, 44f, PageBody, 20f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = System.Drawing.Color.DimGray,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.WarrantySignedByPrefix() + (global::App.AppSettings2.Default?.CurrUserFullName ?? string.Empty) + UiStrings.WarrantyIssueDatePrefix() + MelroliaFormats.FormatDate(System.DateTime.Now)
            });
        }

        /// <summary>
        /// The terms section is optional: when Build returns null the footer keeps the height its
        /// caller set.
        /// </summary>
        private void AddTerms(ReportFooterBand band, WarrantyCertificateData data, float y)
        {
            InvoiceTermsSectionReport sec = InvoiceTermsSectionReport.Build(data.Terms, UiStrings.FieldTerm(), PageBody, ReportUnit.HundredthsOfAnInch, false);
            if (sec == null)
            {
                return;
            }

            // The subreport starts 14 below the given offset and is 40 tall, so the band needs y +
            // 58: 14 + 40 plus 4 of spare. In single mode that comes to 154.
            XRSubreport sub = new XRSubreport
            {
                BoundsF = new System.Drawing.RectangleF(0f, y + 14f, PageBody, 40f),
                GenerateOwnPages = false,
                CanShrink = true,
                ReportSource = sec
            };
            band.Controls.Add(sub);
            ((XRControl)band).HeightF = y + 58f;
        }

        /// <summary>
        /// Lists the eight visible grid columns in display order. Captions and weights feed the
        /// header, while fields and alignment feed the detail cells. The provider column of
        /// BuildTable is not among them, so it is never shown in the grid.
        /// </summary>
        private static IEnumerable<ColumnSpec> GetColumns()
        {
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColCertNo(),
                Field = UiStrings.FieldCertNo(),
                Weight = 1.5f,
                Align = TextAlignment.MiddleCenter
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColItem(),
                Field = UiStrings.ItemCodeField(),
                Weight = 2.8f,
                Align = TextAlignment.MiddleRight
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColSerial(),
                Field = UiStrings.FieldSerialQty(),
                Weight = 1.6f,
                Align = TextAlignment.MiddleCenter
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColMonths(),
                Field = UiStrings.FieldMonths(),
                Weight = 0.8f,
                Align = TextAlignment.MiddleCenter
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColStart(),
                Field = UiStrings.FieldStart(),
                Weight = 1.1f,
                Align = TextAlignment.MiddleCenter
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColEnd(),
                Field = UiStrings.FieldEnd(),
                Weight = 1.1f,
                Align = TextAlignment.MiddleCenter
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColPartsLabor(),
                Field = UiStrings.FieldParts(),
                Weight = 1.5f,
                Align = TextAlignment.MiddleCenter
            };
            yield return new ColumnSpec
            {
                Caption = UiStrings.ColState(),
                Field = UiStrings.FieldState(),
                Weight = 1.2f,
                Align = TextAlignment.MiddleCenter
            };
        }

        private static XRTableCell HeadCell(string caption, float weight)
        {
            return new XRTableCell
            {
                Text = caption,
                Weight = weight,
                TextAlignment = TextAlignment.MiddleCenter,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2),
                WordWrap = true,
                Multiline = true
            };
        }

        /// <summary>
        /// The binding expression wraps the column's field name in the bracket strings from
        /// UiStrings. A field missing from BuildTable's columns would therefore fail to bind.
        /// </summary>
        private static XRTableCell DataCell(ColumnSpec spec)
        {
            XRTableCell cell = new XRTableCell
            {
                Weight = spec.Weight,
                TextAlignment = spec.Align,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2),
                WordWrap = true,
                Multiline = true,
                CanGrow = true
            };
            cell.ExpressionBindings.Add(new ExpressionBinding(UiStrings.BindingEventName(), UiStrings.BindingPropertyName(), UiStrings.FieldBracketOpen() + spec.Field + UiStrings.FieldBracketClose()));
            return cell;
        }

        /// <summary>
        /// Every column is stored as a preformatted string, so dates, months and quantities need no
        /// formatting in the layout. Null lines are skipped.
        /// </summary>
        private static DataTable BuildTable(WarrantyCertificateData data)
        {
            DataTable dt = new DataTable(UiStrings.DtWarrantyCert());
            dt.Columns.Add(UiStrings.FieldCertNo(), typeof(string));
            dt.Columns.Add(UiStrings.ItemCodeField(), typeof(string));
            dt.Columns.Add(UiStrings.FieldSerialQty(), typeof(string));
            dt.Columns.Add(UiStrings.FieldMonths(), typeof(string));
            dt.Columns.Add(UiStrings.FieldStart(), typeof(string));
            dt.Columns.Add(UiStrings.FieldEnd(), typeof(string));
            dt.Columns.Add(UiStrings.FieldParts(), typeof(string));
            dt.Columns.Add(UiStrings.FieldState(), typeof(string));
            dt.Columns.Add(UiStrings.FieldProvider(), typeof(string));

            foreach (WarrantyRegistrationRow r in data.Lines)
            {
                if (r == null)
                {
                    continue;
                }

                DataRow row = dt.NewRow();
                row[UiStrings.FieldCertNo()] = Text(r.CertificateNo, UiStrings.EmptyMarker());
                row[UiStrings.ItemCodeField()] = Text(r.ItemName, UiStrings.EmptyMarker());
                // Falls back to the quantity, formatted with the invariant culture and the Qty
                // format string, only when the serial is blank. A non-blank serial is trimmed and
                // shown on its own.
                row[UiStrings.FieldSerialQty()] = string.IsNullOrWhiteSpace(r.SerialNo) ? UiStrings.QtyPrefix() + r.Quantity.ToString(UiStrings.Qty(), CultureInfo.InvariantCulture) : r.SerialNo.Trim();
                row[UiStrings.FieldMonths()] = r.Months.ToString(CultureInfo.InvariantCulture);
                row[UiStrings.FieldStart()] = r.StartDate.HasValue ? MelroliaFormats.FormatDate(r.StartDate.Value) : UiStrings.StateActive();
                // A missing end date shows the empty marker.
                row[UiStrings.FieldEnd()] = r.EndDate.HasValue ? MelroliaFormats.FormatDate(r.EndDate.Value) : UiStrings.EmptyMarker();
                row[UiStrings.FieldParts()] = ParsMonthsText(r);
                row[UiStrings.FieldState()] = StateText(r);
                // The provider column is filled with the QR token rather than the provider kind.
                row[UiStrings.FieldProvider()] = QrToken(r);

                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// The token is the prefix, certificate number, serial and end date, joined by the Semi
        /// separator. The date uses the invariant ISO-style format so it reads the same on any
        /// culture. Blank parts stay empty but keep their separators, so the field positions do not
        /// shift.
        /// </summary>
        private static string QrToken(WarrantyRegistrationRow r)
        {
            if (r == null)
            {
                return string.Empty;
            }

            return UiStrings.QrTokenPrefix() + Text(r.CertificateNo, string.Empty) + UiStrings.Semi() + Text(r.SerialNo, string.Empty) + UiStrings.Semi() + (r.EndDate.HasValue ? r.EndDate.Value.ToString(UiStrings.IsoDate(), CultureInfo.InvariantCulture) : string.Empty);
        }

        /// <summary>
        /// Builds up to two lines, parts first and then labor. Each is added only when its month
        /// count is set and positive. Each shows its end date when known, or else the month count
        /// followed by the month word. For example, 12 parts months with no end date and 0 labor
        /// months gives one parts entry ending in 12 and the month word. No entries gives the empty
        /// marker.
        /// </summary>
        private static string ParsMonthsText(WarrantyRegistrationRow r)
        {
            System.Collections.Generic.List<string> a = new System.Collections.Generic.List<string>();

            if (r.PartsMonths.HasValue)
            {
                if (r.PartsMonths.Value > 0)
                {
                    a.Add(UiStrings.PartsBracketPrefix() + (r.PartsEndDate.HasValue ? MelroliaFormats.FormatDate(r.PartsEndDate.Value) : r.PartsMonths.Value.ToString(CultureInfo.InvariantCulture) + UiStrings.MonthWord()));
                }
            }
            if (r.LaborMonths.HasValue)
            {
                if (r.LaborMonths.Value > 0)
                {
                    a.Add(UiStrings.LaborBracketPrefix() + (r.LaborEndDate.HasValue ? MelroliaFormats.FormatDate(r.LaborEndDate.Value) : r.LaborMonths.Value.ToString(CultureInfo.InvariantCulture) + UiStrings.MonthWord()));
                }
            }

            if (a.Count == 0)
            {
                return UiStrings.EmptyMarker();
            }

            return string.Join(System.Environment.NewLine, a);
        }

        /// <summary>
        /// A non-blank WarrantyState wins and is trimmed. Otherwise only Active status maps to the
        /// active text, and every other status maps to inactive. Manufacturer-provided warranties
        /// get an extra line, which the growable detail cell makes room for.
        /// </summary>
        private static string StateText(WarrantyRegistrationRow r)
        {
            string s = string.IsNullOrWhiteSpace(r.WarrantyState)
                ? r.Status == WarrantyRegistrationStatus.Active ? UiStrings.StateActive() : UiStrings.StateInactive()
                : r.WarrantyState.Trim();

            if (r.Provider != WarrantyProviderKind.Manufacturer)
            {
                return s;
            }

            return s + System.Environment.NewLine + UiStrings.StateFromManufacturer();
        }

        /// <summary>
        /// Returns the trimmed text, or fallback when the text is null or whitespace.
        /// </summary>
        private static string Text(string t, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(t))
            {
                return t.Trim();
            }

            return fallback;
        }

        /// <summary>
        /// This overload is chosen when three or more arguments follow the separator. It skips null
        /// or blank values, trims the rest and joins them. A null array or all-blank values gives
        /// an empty string.
        /// </summary>
        private static string Text(string sep, params string[] values)
        {
            System.Collections.Generic.List<string> p = new System.Collections.Generic.List<string>();
            foreach (string s in values ?? System.Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    p.Add(s.Trim());
                }
            }

            return string.Join(sep, p);
        }

        /// <summary>
        /// A value type with public fields. GetColumns yields a new copy on each enumeration, so
        /// changing one spec never affects another pass.
        /// </summary>
        private struct ColumnSpec
        {
            public string Caption;
            public string Field;
            public float Weight;
            public TextAlignment Align;
        }
    }
}
