/*
 * Builds the DevExpress report header bands shared by the financial analysis reports and styles
 * header tables with a common palette; the global alias also makes the class usable as
 * DaqiqAnalyticalReportStyle. Company data is loaded once into a cached CompanyInfo guarded by a
 * lock, and the static constructor registers a callback that clears that cache. BuildHeaderLines
 * merges company identity, app settings and template settings into styled text lines. BuildHeader,
 * BuildOfficialHeader and AddSectionHeader stack those lines from the top and then place a title,
 * optional subtitle rows and a rule beneath them. AddSectionHeader pushes an existing band's
 * controls down and inserts the same block above them.
 */
global using DaqiqAnalyticalReportStyle = RalveDor.AppReports.Common.MelroliaAnalyticalReportStyle;
using System;
using System.Collections.Generic;
using System.Drawing;
using RalveDor.Classes;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// أنماط موحّدة لتقارير التحليلات المالية — مزامن مع منطق الشريط الرسمي (MelroliaUnifiedOfficialHeader).
    /// </summary>
    public static class MelroliaAnalyticalReportStyle
    {
        /// <summary>Hidden deleted-row marker and formatting-rule conditions named by ProjectReportsPrintExportService.cs: each returns its own name.</summary>
        public const string EmptyDeletedMarker = nameof(EmptyDeletedMarker);
        public const string SubtotalRuleExpression = nameof(SubtotalRuleExpression);
        public const string DeletedRuleExpression = nameof(DeletedRuleExpression);

        /// <summary>
        /// Registers a callback under the Dsc() key. When MelroliaDatabaseContext invokes it, the
        /// cached company is dropped under the same lock that Company uses, so the next read loads
        /// the data again.
        /// </summary>
        static MelroliaAnalyticalReportStyle()
        {
            RalveDor.Classes.MelroliaDatabaseContext.Register(Localization2.UiStrings.Dsc(), delegate
            {
                lock (_companyLock)
                {
                    _company = null;
                }
            });
        }

        /// <summary>اسم العنصر المستخدم لتحديد الشريط الرسمي الموحد.</summary>
        public const string UnifiedOfficialHeaderName = "MelroliaUnifiedOfficialHeader";
        /// <summary>
        /// Primary and HeaderBack are the same colour, so header tables match the on-screen company
        /// name and title colour.
        /// </summary>
        public static readonly Color Primary   = Color.FromArgb(44, 62, 80);
        public static readonly Color HeaderBack = Color.FromArgb(44, 62, 80);
        public static readonly Color HeaderFore = Color.White;
        public static readonly Color HeaderBorder = Color.FromArgb(72, 94, 118);
        public static readonly Color TotalBack  = Color.FromArgb(228, 236, 246);
        public static readonly Color TotalBorder = Color.FromArgb(165, 182, 204);
        public static readonly Color BoldBack   = Color.FromArgb(244, 247, 251);
        public static readonly Color RowLine    = Color.FromArgb(218, 224, 232);
        public static readonly Color Muted      = Color.FromArgb(95, 107, 124);
        public const string FontName = "Cairo";
        private static readonly object _companyLock = new object();
        private static CompanyInfo _company;
        /// <summary>
        /// Uses double-checked lazy loading. The unlocked check returns the cached object quickly,
        /// and the second check inside the lock stops two threads from both loading. If Data_Get
        /// throws, the empty or partly filled CompanyInfo is still cached, so no reload happens
        /// until the callback clears the cache.
        /// </summary>
        private static CompanyInfo Company
        {
            get
            {
                if (_company != null)
                    return _company;
                lock (_companyLock)
                {
                    if (_company != null)
                        return _company;
                    CompanyInfo info = new CompanyInfo();
                    try
                    {
                        info.Data_Get();
                    }
                    catch (Exception)
                    {
                        // Keep the report usable even if settings could not be read.
                    }
                    _company = info;
                    return _company;
                }
            }
        }

        /// <summary>
        /// Layout for one centred company text line: its text, weight, font size, row height and
        /// colour.
        /// </summary>
        private sealed class HeaderLine
        {
            public string Text;
            public bool Bold;
            public float FontSize;
            public float Height;
            public Color Color;
        }

        /// <summary>معاينة/تصدير: حسب `FinancialPackageTemplateSettings` ثم `CompanyInfo` ثم النص المخصص.</summary>
        private static List<HeaderLine> BuildHeaderLines(string companyNameOverride, bool forExport)
        {
            List<HeaderLine> lines = new List<HeaderLine>();
            // A null override becomes empty, so the fallbacks below take over.
            string name = (companyNameOverride ?? string.Empty).Trim();
            string activity = string.Empty, address = string.Empty, phone = string.Empty;
            // The name falls back in this order: override, MelroliaCompanyIdentity.NameOrEmpty,
            // AppSettings2 ComName, then CompanyInfo. Activity, address and phone come only from
            // CompanyInfo. An exception here leaves any value not yet read blank.
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                    name = (RalveDor.Classes.MelroliaCompanyIdentity.NameOrEmpty ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                    name = (global::App.AppSettings2.Default.ComName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                    name = (Company.CompanyName ?? string.Empty).Trim();
                activity = (Company.Activity ?? string.Empty).Trim();
                address = (Company.Address ?? string.Empty).Trim();
                phone = (Company.Phone ?? string.Empty).Trim();
            }
            catch (Exception)
            {
                // Keep report generation resilient even if company settings are unavailable.
            }

            // Every line is shown by default. The template's per-line switches apply only when
            // HeaderEnabled is true, but HeaderExtraText is read either way. A null template or a
            // failed load keeps these defaults and adds no extra text.
            bool showName = true, showActivity = true, showAddress = true, showPhone = true;
            string extra = string.Empty;
            try
            {
                // Template settings are loaded again on every call.
                FinancialPackageTemplateSettings tpl = FinancialPackageTemplateSettings.Load();
                if (tpl != null)
                {
                    if (tpl.HeaderEnabled)
                    {
                        showName = tpl.HeaderShowCompanyName;
                        showActivity = tpl.HeaderShowActivity;
                        showAddress = tpl.HeaderShowAddress;
                        showPhone = tpl.HeaderShowPhone;
                    }
                    extra = (tpl.HeaderExtraText ?? string.Empty).Trim();
                }
            }
            catch (Exception) { }

            // Export output uses black and dark grey instead of the palette colours, and slightly
            // larger fonts. Only the exported name gets the DsD() prefix.
            Color clrName = forExport ? Color.Black : Primary;
            Color clrLine = forExport ? Color.FromArgb(45, 45, 45) : Muted;
            // Lines are added in a fixed order: name, activity, address, phone, then extra text.
            // Each blank value is skipped, so the list can be empty.
            if (showName && !string.IsNullOrWhiteSpace(name))
                lines.Add(new HeaderLine { Text = forExport ? (Localization2.UiStrings.DsD() + name) : name, Bold = true, FontSize = forExport ? 10.2f : 10f, Height = 20f, Color = clrName });
            if (showActivity && !string.IsNullOrWhiteSpace(activity))
                lines.Add(new HeaderLine { Text = Localization2.UiStrings.Dlu() + activity, Bold = false, FontSize = forExport ? 8.8f : 8.6f, Height = 16.5f, Color = clrLine });
            if (showAddress && !string.IsNullOrWhiteSpace(address))
                lines.Add(new HeaderLine { Text = Localization2.UiStrings.DmW() + address, Bold = false, FontSize = forExport ? 8.6f : 8.4f, Height = 16f, Color = clrLine });
            if (showPhone && !string.IsNullOrWhiteSpace(phone))
                lines.Add(new HeaderLine { Text = Localization2.UiStrings.PhonePrefix() + phone, Bold = false, FontSize = forExport ? 8.6f : 8.4f, Height = 16f, Color = clrLine });
            // The extra text has no prefix and keeps the same size and height in both modes.
            if (!string.IsNullOrWhiteSpace(extra))
                lines.Add(new HeaderLine { Text = extra, Bold = false, FontSize = 8.4f, Height = 16f, Color = clrLine });
            return lines;
        }

        /// <summary>
        /// Places an 84 by 52 logo at the top right for right-to-left reports, with x clamped at 0,
        /// or at the left otherwise, and reports whether it was added. With contentWidth 700 the
        /// right-to-left logo starts at x 616. An exception of the four caught types yields false;
        /// any other exception propagates.
        /// </summary>
        private static bool AddCompanyLogo(ReportHeaderBand header, float contentWidth, bool reportRightToLeft)
        {
            try
            {
                Image logo = MelroliaCompanyIdentity.Logo();
                if (logo != null)
                {
                    float logoX = reportRightToLeft ? Math.Max(0f, contentWidth - 84f) : 0f;
                    header.Controls.Add(new XRPictureBox
                    {
                        LocationF = new DevExpress.Utils.PointFloat(logoX, 2),
                        SizeF = new SizeF(84, 52),
                        Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                        Image = logo
                    });
                    return true;
                }
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (OutOfMemoryException) { }
            return false;
        }

        /// <summary>شريط بيانات الشركة داخل تقارير التحليلات (شاشة) — يراعي نصوص قالب الطباعة.</summary>
        public static ReportHeaderBand BuildHeader(
            float contentWidth,
            string title,
            string subtitle,
            string companyNameOverride = null,
            bool reportRightToLeft = true)
        {
            ReportHeaderBand header = new ReportHeaderBand { KeepTogether = true };
            bool logoAdded = AddCompanyLogo(header, contentWidth, reportRightToLeft);

            List<HeaderLine> lines = BuildHeaderLines(companyNameOverride, false);

            // The 94 reserve covers the 84-wide logo plus a 10 gap. It is taken from both sides so
            // the text stays centred. With contentWidth 700 and a logo, textWidth is 512 and textX
            // is 94. With a width of 300, the 180 minimum applies and textX becomes 60.
            float sideReserve = logoAdded ? 94f : 0f;
            float textWidth = Math.Max(180f, contentWidth - (2f * sideReserve));
            float textX = Math.Max(0f, (contentWidth - textWidth) / 2f);

            float y = 2;
            foreach (HeaderLine line in lines)
            {
                header.Controls.Add(new XRLabel
                {
                    LocationF = new DevExpress.Utils.PointFloat(textX, y),
                    SizeF = new SizeF(textWidth, line.Height),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), line.FontSize, line.Bold ? FontStyle.Bold : FontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = line.Color,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0),
                    WordWrap = true,
                    Multiline = false,
                    Text = line.Text
                });
                // Each line takes its own height plus 1 unit of spacing.
                y += line.Height + 1f;
            }

            float textBottom = y + 4;
            // With a logo, the title starts no higher than 56, which clears the logo's bottom edge
            // at 54. For example, a name line and an activity line give y = 2 + 21 + 17.5 = 40.5
            // and textBottom 44.5, so titleY becomes 56.
            float titleY = Math.Max(textBottom, logoAdded ? 56f : textBottom);

            header.Controls.Add(new XRLabel
            {
                Name = Localization2.UiStrings.Dsd(),
                LocationF = new DevExpress.Utils.PointFloat(0, titleY),
                SizeF = new SizeF(contentWidth, 25),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 12.5f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                ForeColor = Primary,
                Text = title ?? string.Empty
            });
            // The title label is 25 high and the next row starts 26 below it. The label is added
            // even when the title is null or blank.
            titleY += 26;

            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                header.Controls.Add(new XRLabel
                {
                    Name = Localization2.UiStrings.DsE(),
                    LocationF = new DevExpress.Utils.PointFloat(0, titleY),
                    SizeF = new SizeF(contentWidth, 18),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f, FontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = Muted,
                    Text = subtitle
                });
                titleY += 20;
            }

            header.Controls.Add(new XRLine
            {
                LocationF = new DevExpress.Utils.PointFloat(0, titleY + 3),
                SizeF = new SizeF(contentWidth, 2),
                LineWidth = 1.6f,
                ForeColor = Primary
            });

            // The band height covers the rule, drawn 3 below the last row, plus a small margin.
            header.HeightF = titleY + 10;
            return header;
        }

        /// <summary>
        /// رأس الشريط الرسمي (شاشة/PDF/PRE): بيانات الشركة ثم العنوان والفترة وسطر اختياري أسفل العنوان.
        /// </summary>
        public static ReportHeaderBand BuildOfficialHeader(
            float contentWidth,
            string title,
            string periodCaption,
            string roundingSubtitle,
            string companyNameOverride = null,
            bool includeBottomRule = false,
            bool reportRightToLeft = true)
        {
            // Unlike BuildHeader, this places no logo, and the lines use export styling across the
            // full width.
            ReportHeaderBand header = new ReportHeaderBand { Name = Localization2.UiStrings.DHy(), KeepTogether = true };
            List<HeaderLine> lines = BuildHeaderLines(companyNameOverride, true);

            float y = 2;
            foreach (HeaderLine line in lines)
            {
                header.Controls.Add(new XRLabel
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, y),
                    SizeF = new SizeF(contentWidth, line.Height),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), line.FontSize, line.Bold ? FontStyle.Bold : FontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = line.Color,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0),
                    WordWrap = true,
                    Multiline = false,
                    Text = line.Text
                });
                y += line.Height + 1f;
            }

            // For example, with no company lines y stays 2, so the title sits at 6. A period
            // caption then moves the next row to 31 and then 53. With no rounding line and no
            // rule, the band height is 57.
            float officialY = y + 4;
            header.Controls.Add(new XRLabel
            {
                Name = Localization2.UiStrings.Dsd(),
                LocationF = new DevExpress.Utils.PointFloat(0, officialY),
                SizeF = new SizeF(contentWidth, 24),
                Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 12.8f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                ForeColor = Color.Black,
                Text = title ?? string.Empty
            });
            officialY += 25;

            if (!string.IsNullOrWhiteSpace(periodCaption))
            {
                header.Controls.Add(new XRLabel
                {
                    Name = Localization2.UiStrings.DsE(),
                    LocationF = new DevExpress.Utils.PointFloat(0, officialY),
                    SizeF = new SizeF(contentWidth, 20),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10.4f, FontStyle.Bold),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = Color.Black,
                    Text = periodCaption
                });
                officialY += 22;
            }

            if (!string.IsNullOrWhiteSpace(roundingSubtitle))
            {
                header.Controls.Add(new XRLabel
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, officialY),
                    SizeF = new SizeF(contentWidth, 19),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.2f, FontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = Color.FromArgb(35, 35, 35),
                    Text = roundingSubtitle
                });
                officialY += 21;
            }

            // The optional rule sits 3 below the last row and the band grows by 8 to hold it;
            // without the rule only 4 is added.
            if (includeBottomRule)
            {
                header.Controls.Add(new XRLine
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, officialY + 3),
                    SizeF = new SizeF(contentWidth, 1.4f),
                    LineWidth = 1f,
                    ForeColor = Color.Black
                });
                officialY += 8;
            }
            else
            {
                officialY += 4;
            }

            header.HeightF = officialY;
            return header;
        }

        /// <summary>
        /// يدمج نفس هيكل الشريط الموحّد (الشركة + العنوان + السطر) مع أي شريط شعار/عنوان من التقرير.
        /// يُزيح تحكمات الشريط الموجودة إلى الأسفل ثم يضيف رأس الشركة أعلاها.
        /// </summary>
        internal static float AddSectionHeader(
            SubBand header,
            float contentWidth,
            string title,
            string subtitle,
            bool forExport,
            bool reportRightToLeft = true,
            float headerLogoGapMm = 26f)
        {
            // A null band is left alone and reports a shift of 0.
            if (header == null)
                return 0f;

            // New controls are collected in prefix and added only after the existing controls have
            // moved. This way the shifting loop moves only the band's original contents.
            List<XRControl> prefix = new List<XRControl>();
            bool logoAdded = false;
            // The logo is used only for on-screen output, so export headers reserve no side space.
            if (!forExport)
            {
                try
                {
                    Image logo = MelroliaCompanyIdentity.Logo();
                    if (logo != null)
                    {
                        float logoX = reportRightToLeft ? Math.Max(0f, contentWidth - 84f) : 0f;
                        prefix.Add(new XRPictureBox
                        {
                            LocationF = new DevExpress.Utils.PointFloat(logoX, 2),
                            SizeF = new SizeF(84, 52),
                            Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                            Image = logo
                        });
                        logoAdded = true;
                    }
                }
                catch (System.IO.IOException) { }
                catch (System.UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (OutOfMemoryException) { }
            }

            // No override is passed, so the company name comes from the normal fallback chain.
            List<HeaderLine> lines = BuildHeaderLines(null, forExport);
            float sideReserve = logoAdded ? 94f : 0f;
            float textWidth = Math.Max(180f, contentWidth - (2f * sideReserve));
            float textX = Math.Max(0f, (contentWidth - textWidth) / 2f);
            float y = 2;
            foreach (HeaderLine line in lines)
            {
                prefix.Add(new XRLabel
                {
                    LocationF = new DevExpress.Utils.PointFloat(textX, y),
                    SizeF = new SizeF(textWidth, line.Height),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), line.FontSize, line.Bold ? FontStyle.Bold : FontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = line.Color,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0),
                    WordWrap = true,
                    Multiline = false,
                    Text = line.Text
                });
                y += line.Height + 1f;
            }
            // Same rule as BuildHeader: with a logo, the title starts no higher than 56.
            float titleY = Math.Max(y + 4, logoAdded ? 56f : y + 4);

            // Unlike BuildHeader, the title label is skipped when the title is blank.
            if (!string.IsNullOrWhiteSpace(title))
            {
                prefix.Add(new XRLabel
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, titleY),
                    SizeF = new SizeF(contentWidth, 24),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 12.2f, FontStyle.Bold),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = forExport ? Color.Black : Primary,
                    Text = title
                });
                titleY += 25;
            }

            // Export subtitles are bold and black; on-screen subtitles are regular and Muted.
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                prefix.Add(new XRLabel
                {
                    LocationF = new DevExpress.Utils.PointFloat(0, titleY),
                    SizeF = new SizeF(contentWidth, 19),
                    Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9.6f, forExport ? FontStyle.Bold : FontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    ForeColor = forExport ? Color.Black : Muted,
                    Text = subtitle
                });
                titleY += 21;
            }

            // The rule sits 2 below the last row. The offset below leaves 8 plus the gap under it
            // before the original controls begin.
            prefix.Add(new XRLine
            {
                LocationF = new DevExpress.Utils.PointFloat(0, titleY + 2),
                SizeF = new SizeF(contentWidth, 1.4f),
                LineWidth = forExport ? 1.1f : 1.1f,
                ForeColor = forExport ? Color.Black : Primary
            });

            // The gap is at least 12 and is added in the same units as the other positions. For
            // example, with no company lines or logo, a title and a subtitle give titleY = 6 + 25
            // + 21 = 52. With the default gap, the offset is 52 + 8 + 26 = 86.
            float gapMm = Math.Max(12f, headerLogoGapMm);
            float offset = titleY + 8 + gapMm;

            // Every existing control moves down by the offset, leaving the top of the band for the
            // new block.
            foreach (XRControl control in header.Controls)
            {
                if (control != null)
                    control.TopF += offset;
            }

            foreach (XRControl ctrl in prefix)
                header.Controls.Add(ctrl);

            // The band grows by the same offset, and that offset is returned to the caller.
            header.HeightF += offset;
            return offset;
        }

        /// <summary>جدول رأس التقرير: خلفية داكنة تزامن لون شريط الشركة مع نص أبيض.</summary>
        public static void ApplyHeaderTable(XRTable table, float fontSize = 9.2f)
        {
            // A null table is ignored. The table-level style is set first and then repeated on
            // every cell.
            if (table == null) return;
            table.Borders = DevExpress.XtraPrinting.BorderSide.All;
            table.BorderWidth = 0.8f;
            table.BorderColor = HeaderBorder;
            table.BackColor = HeaderBack;
            table.ForeColor = HeaderFore;
            table.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), fontSize, FontStyle.Bold);
            table.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            // Each cell receives the same borders, colours and a new bold Font, overwriting any
            // settings the cell already had. A table with no rows gets only the table-level style.
            foreach (XRTableRow row in table.Rows)
            foreach (XRTableCell cell in row.Cells)
            {
                XRControl c = cell;
                c.Borders = DevExpress.XtraPrinting.BorderSide.All;
                c.BorderWidth = 0.8f;
                c.BorderColor = HeaderBorder;
                c.BackColor = HeaderBack;
                c.ForeColor = HeaderFore;
                c.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), fontSize, FontStyle.Bold);
            }
        }
    }
}
