/*
 * Builds an A4, right-to-left DevExpress report for one contract amendment. Build rejects a
 * missing document, header or amendment by returning null, then sets up the page and hands off to
 * BuildBody. BuildBody adds five bands: a page header with the organisation block, a report header
 * with titles and dates, a detail band holding the reason text, a report footer, and a page
 * footer. The report footer places its controls top-down with a running offset. Each table or
 * signature helper takes the current offset and returns the next one, and the footer height is set
 * from the final offset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Contracts
{
    /// <summary>
    /// تقرير ملحق عقد: رأس (شعار/مؤسسة + العقد الأم) + جدول أبواب التغيير
    /// + ثلاث مقارنات + بيان الأسباب + الأثر + التوقيعات.
    /// </summary>
    public sealed class ContractAmendmentReport : XtraReport
    {
        /// <summary>
        /// Usable width, in hundredths of an inch, that every full-width control spans: A4 is about
        /// 827 wide, and side margins of 45 each leave about 737, so 735 fits inside.
        /// </summary>
        private const float PageBody = 735f;

        /// <summary>
        /// Shared grey used for every horizontal rule and for the top border of the signatures
        /// title.
        /// </summary>
        private static readonly Color LineColor = Color.FromArgb(90, 90, 90);

        /// <summary>
        /// Private so that instances are only created through Build, which applies the page setup
        /// before adding bands.
        /// </summary>
        private ContractAmendmentReport()
        {
        }

        /// <summary>
        /// Returns null instead of throwing when the inputs cannot be printed, so callers must
        /// check the result. The schedule and change-line lists may be null or empty; those
        /// sections are then left out. The official flag suppresses the watermark.
        /// </summary>
        public static ContractAmendmentReport Build(
            ContractDocument doc,
            ContractAmendment amendment,
            IList<ContractLine> changeLines,
            IList<ContractMilestone> oldSchedule,
            IList<ContractMilestone> newSchedule,
            string rtfBody,
            bool official,
            string verificationFooter,
            string watermark)
        {
            // The header is checked here because both BuildBody and the display name dereference
            // doc.Header without further checks.
            if (doc == null || doc.Header == null || amendment == null)
            {
                return null;
            }

            // All bounds and heights used below are in hundredths of an inch, matching ReportUnit.
            var report = new ContractAmendmentReport
            {
                ReportUnit   = ReportUnit.HundredthsOfAnInch,
                PaperKind    = DXPaperKind.A4,
                Margins      = new DXMargins(45f, 45f, 40f, 45f),
                RightToLeft  = DevExpress.XtraReports.UI.RightToLeft.Yes,
                RightToLeftLayout = RightToLeftLayout.Yes,
                Font         = new DXFont(UiStrings.DefaultFontFamily(), 10f)
            };
            report.BuildBody(doc, amendment, changeLines, oldSchedule, newSchedule, rtfBody,
                official, verificationFooter, watermark);
            // Only a null code falls back to the amendment number, formatted in invariant culture;
            // for example, a null code and number 3 give "3" between the prefix and the contract
            // number.
            report.DisplayName = UiStrings.AmendmentDisplayPrefix() + (amendment.AmendmentCode ??
                amendment.AmendmentNo.ToString(System.Globalization.CultureInfo.InvariantCulture)) +
                UiStrings.AmendmentDisplayContractSeparator() + doc.Header.DisplayNo;
            return report;
        }

        private void BuildBody(
            ContractDocument doc,
            ContractAmendment amendment,
            IList<ContractLine> changeLines,
            IList<ContractMilestone> oldSchedule,
            IList<ContractMilestone> newSchedule,
            string rtfBody,
            bool official,
            string verificationFooter,
            string watermark)
        {
            var header = doc.Header;

            // Height 86 leaves room for the organisation block, whose lowest element is the rule
            // drawn at 70 with height 4.
            var pageHeader = new PageHeaderBand { HeightF = 86f };
            DrawOrgBlock(pageHeader);
            Bands.Add(pageHeader);

            // صفحة العنوان: عنوان الملحق + بيانات العقد الأم.
            var reportHeader = new ReportHeaderBand { HeightF = 118f };
            // The code suffix is added only when the code has non-whitespace text, so a blank code
            // prints just the numbered title.
            reportHeader.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, 4f, PageBody, 30f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 17f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.AmendmentTitlePrefix() + amendment.AmendmentNo.ToString(System.Globalization.CultureInfo.InvariantCulture) + UiStrings.AmendmentTitleNumberSuffix() +
                    (string.IsNullOrWhiteSpace(amendment.AmendmentCode) ? string.Empty : UiStrings.PayTypeSeparator() + amendment.AmendmentCode)
            });
            // The parent contract title is trimmed and appended only when it is not blank.
            reportHeader.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, 36f, PageBody, 22f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 11.5f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.ParentContractPrefix() + header.DisplayNo +
                    (string.IsNullOrWhiteSpace(header.Title) ? string.Empty : UiStrings.PayTypeSeparator() + header.Title.Trim())
            });
            // A missing effective date prints the empty placeholder instead of being passed to the
            // date formatter. The external reference is trimmed, or replaced by the placeholder.
            reportHeader.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, 60f, PageBody, 20f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10f),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.AmendmentDateLabel() +
                    ContractDisplay.Date(amendment.AmendmentDate) +
                    UiStrings.ExternalRefLabel() +
                    ContractDocumentReport.TrimOrFallback(amendment.ExternalRef, UiStrings.EmptyValuePlaceholder()) +
                    UiStrings.EffectiveDateLabel() +
                    (amendment.EffectiveDate.HasValue
                        ? ContractDisplay.Date(amendment.EffectiveDate) : UiStrings.EmptyValuePlaceholder())
            });
            reportHeader.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, 82f, PageBody, 20f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.AmendmentKindLabel() + ContractDisplay.KindFlagsName(amendment.KindFlags) +
                    UiStrings.IfrsTreatmentLabel() + ContractDisplay.IfrsTreatmentName(amendment.IfrsTreatment)
            });
            // The rule sits at 106 to 110, inside the band height of 118, which closes the title
            // block.
            reportHeader.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0f, 106f, PageBody, 4f),
                ForeColor = LineColor, LineWidth = 1f
            });
            Bands.Add(reportHeader);

            // نطاق التقرير: أسباب التغيير وأثره (نص منسَّق اختياري).
            var detail = new DetailBand { HeightF = 50f };
            // CanGrow and CanShrink let the 42-high box expand for long reasons and collapse for
            // short ones, so the detail band follows the text length.
            var body = new XRRichText
            {
                BoundsF = new RectangleF(0f, 4f, PageBody, 42f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5f),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                CanGrow = true,
                CanShrink = true
            };
            // Rich text is tried first when supplied. If assigning it throws, the error is logged
            // as a printing warning and the plain reason is shown instead, so a malformed body
            // never stops the report.
            if (!string.IsNullOrEmpty(rtfBody))
            {
                try
                {
                    body.Rtf = rtfBody;
                }
                catch (Exception rtfError)
                {
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(
                        rtfError, RalveDor.Models.DaqiqErrorCategory.Printing,
                        UiStrings.AmendmentReportErrorSource(), null, UiStrings.AmendmentRtfErrorOperation(),
                        UiStrings.AmendmentRtfErrorMessage(), null, null, null,
                        RalveDor.Models.DaqiqErrorSeverity.Warning);
                    // The fallback shows the bare reason without the reason label, unlike the
                    // no-RTF branch below.
                    body.Text = ContractDocumentReport.TrimOrFallback(amendment.Reason, UiStrings.EmptyValuePlaceholder());
                }
            }
            else
            {
                // Without RTF, the reason is prefixed with its label, and a blank reason shows the
                // placeholder.
                body.Text = UiStrings.AmendmentReasonLabel() + ContractDocumentReport.TrimOrFallback(amendment.Reason, UiStrings.EmptyValuePlaceholder());
            }
            detail.Controls.Add(body);
            Bands.Add(detail);

            // التذييل: المقارنات (قبل/تغيير/بعد) + أبواب التغيير + التوقيعات.
            var footer = new ReportFooterBand { HeightF = 200f, CanShrink = true };
            // Running vertical offset inside the footer: each section adds 26 after its title,
            // takes the offset returned by the table helper, and then adds a 16 gap. For example,
            // 8 plus 26 puts the first table at 34.
            float fy = 8f;
            footer.Controls.Add(SectionTitle(fy, UiStrings.AmendmentComparisonTitle()));
            fy += 26f;
            // The comparison table is always printed as exactly one row. Missing end dates show
            // the placeholder, and money values go through ContractDisplay.Money.
            fy = ContractDocumentReport.AddGridTable(footer, fy,
                new[] { UiStrings.ValueBeforeHeader(), UiStrings.ValueChangeHeader(), UiStrings.ValueAfterHeader(), UiStrings.EndDateBeforeHeader(), UiStrings.EndDateAfterHeader() },
                new[] { 1.4f, 1.4f, 1.4f, 1.2f, 1.2f },
                new List<string[]>
                {
                    new[]
                    {
                        ContractDisplay.Money(amendment.ValueBefore),
                        ContractDisplay.Money(amendment.ValueChange),
                        ContractDisplay.Money(amendment.ValueAfter),
                        amendment.EndDateBefore.HasValue ? ContractDisplay.Date(amendment.EndDateBefore) : UiStrings.EmptyValuePlaceholder(),
                        amendment.EndDateAfter.HasValue ? ContractDisplay.Date(amendment.EndDateAfter) : UiStrings.EmptyValuePlaceholder()
                    }
                });
            fy += 16f;

            // This section is printed only when there is at least one change line. Rows are
            // numbered from 1, and LineTotal is summed while the rows are built; for example,
            // lines of 100 and 250 produce a final total row of 350.
            if (changeLines != null && changeLines.Count > 0)
            {
                footer.Controls.Add(SectionTitle(fy, UiStrings.ChangeLinesTitle()));
                fy += 26f;
                var lineRows = new List<string[]>();
                decimal lineTotal = 0m;
                int ln = 0;
                foreach (var line in changeLines)
                {
                    ln++;
                    // The sum uses each line's stored LineTotal rather than recomputing quantity
                    // times unit price.
                    lineTotal += line.LineTotal;
                    lineRows.Add(new[]
                    {
                        ln.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ContractDisplay.ChangeTypeName(line.ChangeType),
                        line.Description ?? string.Empty,
                        ContractDocumentReport.TrimOrFallback(line.UnitName, UiStrings.EmptyValuePlaceholder()),
                        line.Quantity.ToString(UiStrings.QuantityFormat(), System.Globalization.CultureInfo.InvariantCulture),
                        ContractDisplay.Money(line.UnitPrice),
                        ContractDisplay.Money(line.LineTotal)
                    });
                }
                // The total row keeps the same seven cells as the data rows, with the label in the
                // description column and the sum in the last column.
                lineRows.Add(new[]
                {
                    string.Empty, string.Empty, UiStrings.ChangeLinesTotalLabel(), string.Empty, string.Empty, string.Empty,
                    ContractDisplay.Money(lineTotal)
                });
                // The seven headers and seven widths line up with the seven cells built for each
                // row above.
                fy = ContractDocumentReport.AddGridTable(footer, fy,
                    new[] { UiStrings.SerialNoHeader(), UiStrings.ChangeTypeHeader(), UiStrings.DescriptionHeader(), UiStrings.UnitHeader(), UiStrings.QuantityHeader(), UiStrings.UnitPriceHeader(), UiStrings.ItemCodeHeader() },
                    new[] { 0.4f, 1f, 3.2f, 0.8f, 0.9f, 1.3f, 1.4f }, lineRows);
                fy += 16f;
            }

            // The old schedule uses the five-column layout, which shows billed amounts instead of
            // carried-in amounts.
            if (oldSchedule != null && oldSchedule.Count > 0)
            {
                footer.Controls.Add(SectionTitle(fy, UiStrings.OldScheduleTitle()));
                fy += 26f;
                fy = ContractDocumentReport.AddGridTable(footer, fy,
                    new[] { UiStrings.SerialNoHeader(), UiStrings.MilestoneTitleHeader(), UiStrings.AmountHeader(), UiStrings.BilledAmountHeader(), UiStrings.StatusHeader() },
                    new[] { 0.4f, 3.4f, 1.4f, 1.4f, 1.1f },
                    MilestoneRows(oldSchedule, false));
                fy += 16f;
            }

            // The new schedule uses the six-column layout with carried-in and to-bill columns,
            // matching MilestoneRows with withCarried set to true.
            if (newSchedule != null && newSchedule.Count > 0)
            {
                footer.Controls.Add(SectionTitle(fy, UiStrings.NewScheduleTitle()));
                fy += 26f;
                fy = ContractDocumentReport.AddGridTable(footer, fy,
                    new[] { UiStrings.SerialNoHeader(), UiStrings.MilestoneTitleHeader(), UiStrings.ScheduledAmountHeader(), UiStrings.CarriedInHeader(), UiStrings.AmountToBillHeader(), UiStrings.StatusHeader() },
                    new[] { 0.4f, 3f, 1.4f, 1.3f, 1.4f, 1.1f },
                    MilestoneRows(newSchedule, true));
                fy += 16f;
            }

            // The signatures intro is placed at the current offset, and the 30 added after it
            // leaves an 8 gap before the signature block.
            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, fy, PageBody, 22f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 10.5f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(6, 6, 0, 0),
                Text = UiStrings.SignaturesIntro()
            });
            fy += 30f;
            // DrawSignatures stacks its own controls and returns the offset just below its last
            // line.
            fy = DrawSignatures(footer, doc, fy);
            // The footer's initial height of 200 is replaced here by the real stacked height plus
            // a 16 bottom gap, so no control is clipped however many optional sections were added.
            footer.HeightF = fy + 16f;
            Bands.Add(footer);

            // The page-number cell (0 to 200) and the contract label (200 to 735) together fill
            // PageBody exactly.
            var pageFooter = new PageFooterBand { HeightF = 40f };
            pageFooter.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0f, 2f, PageBody, 3f),
                ForeColor = LineColor, LineWidth = 1f
            });
            pageFooter.Controls.Add(new XRPageInfo
            {
                BoundsF = new RectangleF(0f, 8f, 200f, 16f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = Color.DimGray,
                PageInfo = PageInfo.NumberOfTotal,
                TextFormatString = UiStrings.PageNumberFormat(),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(6, 0, 0, 0)
            });
            // The verification text is appended only when it is not blank; otherwise only the
            // contract number is shown.
            pageFooter.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(200f, 8f, 535f, 16f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleLeft,
                Text = UiStrings.FooterContractPrefix() + header.DisplayNo +
                    (string.IsNullOrWhiteSpace(verificationFooter) ? string.Empty : UiStrings.VerificationSeparator() + verificationFooter)
            });
            Bands.Add(pageFooter);

            // The watermark is applied only to non-official prints that have watermark text. It is
            // a large vertical red text, drawn in front of the content (ShowBehind is false) with
            // high transparency so the page stays readable.
            if (!official && !string.IsNullOrWhiteSpace(watermark))
            {
                Watermark.Text = watermark;
                Watermark.TextDirection = DirectionMode.Vertical;
                Watermark.Font = new DXFont(UiStrings.DefaultFontFamily(), 64f, DXFontStyle.Bold);
                Watermark.ForeColor = Color.FromArgb(230, 60, 60);
                Watermark.TextTransparency = 205;
                Watermark.ShowBehind = false;
            }
        }

        /// <summary>
        /// Builds one row per milestone plus a final total row. withCarried picks the six-cell
        /// layout (amount, carried-in, to-bill) or the five-cell layout (amount, billed). All three
        /// sums are accumulated, but each layout prints only the ones it has columns for. For
        /// example, amounts of 500 and 300 with to-bill values of 200 and 300 give totals of 800
        /// and 500. Callers pass only non-null, non-empty lists.
        /// </summary>
        private static List<string[]> MilestoneRows(IList<ContractMilestone> rows, bool withCarried)
        {
            var result = new List<string[]>();
            decimal total = 0m;
            decimal billed = 0m;
            decimal rest = 0m;
            foreach (var m in rows)
            {
                total += m.Amount;
                billed += m.BilledAmount;
                rest += m.AmountToBill;
                result.Add(withCarried
                    ? new[]
                    {
                        m.SeqNo.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Title ?? string.Empty,
                        ContractDisplay.Money(m.Amount),
                        m.CarriedIn == 0m ? UiStrings.EmptyValuePlaceholder() : ContractDisplay.Money(m.CarriedIn),
                        ContractDisplay.Money(m.AmountToBill),
                        ContractDisplay.MilestoneStatusName(m.Status)
                    }
                    : new[]
                    {
                        m.SeqNo.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Title ?? string.Empty,
                        ContractDisplay.Money(m.Amount),
                        m.BilledAmount == 0m ? UiStrings.EmptyValuePlaceholder() : ContractDisplay.Money(m.BilledAmount),
                        ContractDisplay.MilestoneStatusName(m.Status)
                    });
            }
            // The total row mirrors the chosen layout's cell count, leaving the serial, carried-in
            // and status cells blank.
            result.Add(withCarried
                ? new[]
                {
                    string.Empty, UiStrings.TotalLabel(), ContractDisplay.Money(total), string.Empty,
                    ContractDisplay.Money(rest), string.Empty
                }
                : new[]
                {
                    string.Empty, UiStrings.TotalLabel(), ContractDisplay.Money(total),
                    ContractDisplay.Money(billed), string.Empty
                });
            return result;
        }

        /// <summary>
        /// Full-width bold heading 22 high at the given offset; callers advance by 26, leaving a 4
        /// gap before the table.
        /// </summary>
        private static XRLabel SectionTitle(float y, string text)
        {
            return new XRLabel
            {
                BoundsF = new RectangleF(0f, y, PageBody, 22f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 11f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Padding = new PaddingInfo(6, 6, 0, 0),
                Text = text
            };
        }

        /// <summary>
        /// Draws the organisation block into the page header so it repeats on every page. The
        /// 105-wide logo occupies the last part of the width, and the text labels span PageBody
        /// minus 115, leaving a 10 gap. Settings are read with null-conditional access, so missing
        /// settings print empty text rather than throwing.
        /// </summary>
        private void DrawOrgBlock(Band band)
        {
            band.Controls.Add(new XRPictureBox
            {
                BoundsF = new RectangleF(PageBody - 105f, 0f, 105f, 62f),
                Sizing = ImageSizeMode.ZoomImage,
                Image = MelroliaCompanyIdentity.Logo()
            });
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, 0f, PageBody - 115f, 28f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 15f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleRight,
                Text = App.AppSettings2.Default?.ComName ?? string.Empty
            });
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, 30f, PageBody - 115f, 18f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleRight,
                Text = ContractDocumentReport.JoinNonEmpty(UiStrings.ArabicWordsSeparator(), new[]
                {
                    App.AppSettings2.Default?.ComActivity, App.AppSettings2.Default?.ComAddress, App.AppSettings2.Default?.ComPhone
                })
            });
            // The rule at 70 separates the organisation block from the page content and stays
            // within the band height of 86.
            band.Controls.Add(new XRLine
            {
                BoundsF = new RectangleF(0f, 70f, PageBody, 4f),
                ForeColor = LineColor, LineWidth = 1f
            });
        }

        /// <summary>
        /// Draws a bordered title and then two side-by-side party boxes, each half wide: 735 / 2 -
        /// 10 = 357.5. The second box starts at 377.5, so together with the 20 gap they fill 735.
        /// For example, an input offset of 100 puts the title at 100, the boxes at 128 and the
        /// print line at 186, and the method returns 208.
        /// </summary>
        private float DrawSignatures(Band band, ContractDocument doc, float y)
        {
            var header = doc.Header;
            float half = PageBody / 2f - 10f;
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, y, PageBody, 22f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 11f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Borders = BorderSide.Top,
                BorderColor = LineColor, BorderWidth = 1f,
                Text = UiStrings.SignaturesTitle()
            });
            y += 28f;
            // The first party is named from the company setting, and its representative comes from
            // the header, with a placeholder when blank.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, y, half, 54f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                Multiline = true,
                WordWrap = true,
                TextAlignment = TextAlignment.TopCenter,
                Text = UiStrings.FirstPartyLabel() + ContractDocumentReport.TrimOrFallback(App.AppSettings2.Default?.ComName, UiStrings.EmptyValuePlaceholder()) + System.Environment.NewLine +
                    UiStrings.RepresentativeLabel() + ContractDocumentReport.TrimOrFallback(header.OurRepresentative, UiStrings.RepresentativePlaceholder()) + System.Environment.NewLine +
                    UiStrings.SignatureLine()
            });
            // The second party box carries only its label and the party representative from the
            // header, with no name line.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(half + 20f, y, half, 54f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 9.5f),
                Multiline = true,
                WordWrap = true,
                TextAlignment = TextAlignment.TopCenter,
                Text = UiStrings.SecondPartyLabel() + System.Environment.NewLine +
                    UiStrings.RepresentativeLabel() + ContractDocumentReport.TrimOrFallback(header.PartyRepresentative, UiStrings.RepresentativePlaceholder()) + System.Environment.NewLine +
                    UiStrings.SignatureLine()
            });
            y += 58f;
            // The print timestamp uses the local DateTime.Now at build time, so each rebuild shows
            // a new time. The user name comes from settings, with the placeholder when missing.
            band.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0f, y, PageBody, 18f),
                Font = new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                ForeColor = Color.DimGray,
                TextAlignment = TextAlignment.MiddleCenter,
                Text = UiStrings.PrintedOnLabel() + MelroliaFormats.FormatDate(DateTime.Now) + UiStrings.PrintedByLabel() +
                    ContractDocumentReport.TrimOrFallback(App.AppSettings2.Default?.CurrUserFullName, UiStrings.EmptyValuePlaceholder())
            });
            // 22 covers the 18-high print line plus a 4 gap, giving the caller the next free
            // offset.
            return y + 22f;
        }
    }
}
