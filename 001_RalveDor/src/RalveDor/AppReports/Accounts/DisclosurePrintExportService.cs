/*
 * Builds DevExpress reports for accounting disclosure tables in an analytical or an official
 * layout, and drives print preview, PDF export and compact pages that stack several small
 * disclosures. CreateReport picks a schedule matrix bound straight to the source when the
 * definition is an asset schedule in expanded view. Otherwise BuildPrintColumns and
 * BuildPrintTable turn source rows into pre-formatted string cells under PrintColN names for a
 * data-bound layout, and supplementary blocks are appended in a group footer. Compact pages place
 * every item as absolutely positioned tables inside one report header band.
 * EstimateItemBlockHeight predicts each block's height so CreateCompactPageReports can group
 * items, then renders each group to confirm it fits one page.
 */
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using RightToLeft = DevExpress.XtraReports.UI.RightToLeft;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Holds no fields. Every method works only from its arguments and from the static helpers it
    /// calls, so one instance can build any number of reports in turn.
    /// </summary>
    public sealed class DisclosurePrintExportService
    {
        /// <summary>
        /// Chooses the layout on every build path. The named values start at 1, so
        /// default(DisclosurePdfTemplate) is 0, matches no member, and the UI entry points treat it
        /// as "no template chosen".
        /// </summary>
        public enum DisclosurePdfTemplate
        {
            Analytical = 1,
            Official = 2,
            /// <summary>
            /// Default is an alias of Analytical with value 1. It is not the zero default value of
            /// the enum type.
            /// </summary>
            Default = Analytical
        }

        /// <summary>
        /// Describes one disclosure to be stacked with others on a compact page. The compact
        /// methods drop or skip items that lack a Definition, a Source or any source row.
        /// </summary>
        public sealed class CompactDisclosureItem
        {
            public DisclosureDefinition Definition { get; set; }

            public DataTable Source { get; set; }

            public DateTime CurrentAsOfDate { get; set; }

            /// <summary>
            /// Whether this has a value is passed to BuildPrintColumns as hasComparison. A null can
            /// therefore remove the previous-year amount columns for sources that do not force the
            /// comparison through their own flags.
            /// </summary>
            public DateTime? PreviousAsOfDate { get; set; }

            /// <summary>
            /// Passed to the column builders, which then drop numeric columns whose every value is
            /// within ±0.005 of zero (see HasOnlyZeroValues).
            /// </summary>
            public bool HideZeroColumns { get; set; }
        }

        /// <summary>
        /// Links a disclosure column definition to the string column that carries its formatted
        /// text in the print table built by BuildPrintTable.
        /// </summary>
        private sealed class PrintColumn
        {
            public DisclosureColumnDefinition Definition { get; set; }

            /// <summary>
            /// Has the form "PrintCol" plus the column's position after the first VisibleIndex
            /// sort. The print table column, the detail-cell binding and the compact row cells all
            /// look values up by this name.
            /// </summary>
            public string PrintFieldName { get; set; }
        }

        /// <summary>
        /// Describes one column of a schedule matrix layout. It has a caption row, a code row and a
        /// relative width weight.
        /// </summary>
        private sealed class SummaryColumn
        {
            public string FieldName { get; set; }

            public string Title { get; set; }

            /// <summary>
            /// Holds the caption text after its first newline, shown in the second header row. It
            /// is empty when the caption has no newline.
            /// </summary>
            public string Code { get; set; }

            /// <summary>
            /// A relative width. A cell gets tableWidth × WidthWeight / sum of all weights. For
            /// example, weights 3.2, 1.2 and 1.2 on a 747-wide table give about 427, 160 and 160.
            /// </summary>
            public float WidthWeight { get; set; }
        }

        /// <summary>
        /// Builds a complete, not yet rendered report for one disclosure. The caller owns the
        /// returned report and must dispose it; the UI paths do so with using blocks.
        /// </summary>
        public XtraReport CreateReport(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, DisclosurePdfTemplate template, bool hideZeroColumns = false)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (source == null)
            {
                // With no data, a design table for the definition's kind is created. It has the
                // expected columns but no rows, so the layout can still be built.
                source = CreateDesignTable(definition);
            }

            XtraReport report;
            // The schedule matrix path is used only for the three asset schedule kinds when the
            // source is flagged IsExpandedView. All other disclosures use the data-bound
            // print-table layouts.
            if (IsScheduleOperationalTable(definition, source))
            {
                report = template == DisclosurePdfTemplate.Official
                    ? BuildOfficialScheduleOperationalReport(definition, source, currentAsOfDate, hideZeroColumns)
                    : BuildScheduleOperationalReport(definition, source, currentAsOfDate, hideZeroColumns);
            }
            else
            {
                report = template == DisclosurePdfTemplate.Official
                    ? BuildOfficialReport(definition, source, currentAsOfDate, previousAsOfDate, hideZeroColumns)
                    : BuildAnalyticalReport(definition, source, currentAsOfDate, previousAsOfDate, hideZeroColumns);
            }

            // Supplementary blocks are appended after the main bands for both templates. Official
            // reports then get ApplyOfficialStatementChrome as the last step, after every band is
            // in place.
            AppendDefinitionFootNotesAndSupplementaries(report, source, template == DisclosurePdfTemplate.Official);
            if (template == DisclosurePdfTemplate.Official)
            {
                FinancialPackageService.ApplyOfficialStatementChrome(report, CompanyInfo.AppTitle, null);
            }

            return report;
        }

        /// <summary>
        /// Decides whether one disclosure is small enough to share a compact page. The answer is
        /// false for no definition, no source or zero rows, for too many columns or rows, for
        /// layouts that would want landscape, and for an estimated block above 740 units.
        /// </summary>
        public bool CanCompactSmallDisclosure(DisclosureDefinition definition, DataTable source, DisclosurePdfTemplate template, bool hideZeroColumns = false)
        {
            if (definition == null || source == null || source.Rows.Count == 0)
            {
                return false;
            }

            var official = template == DisclosurePdfTemplate.Official;

            // 827 is the A4 portrait width in the report's hundredths of an inch. Subtracting 80
            // or 70 removes the left and right margins used for compact pages (40+40 official,
            // 35+35 analytical), matching the width BuildCompactBundleReport computes for a
            // portrait page.
            float pageContentWidth = 827f - (official ? 80f : 70f);
            if (IsScheduleOperationalTable(definition, source))
            {
                var scheduleColumns = BuildScheduleMonthColumns(definition, source, hideZeroColumns);
                // A schedule needs the description column plus one to four value columns, and at
                // most 13 rows.
                if (scheduleColumns.Count <= 1 || scheduleColumns.Count > 5 || source.Rows.Count > 13)
                {
                    return false;
                }
            }
            else
            {
                var columns = BuildPrintColumns(definition, source, hideZeroColumns, official);
                // A regular disclosure may have one to seven print columns and at most 15 rows.
                // The column list is built here without a comparison hint, so previous-year
                // columns count unless the source's own flags remove them.
                if (columns.Count == 0 || columns.Count > 7 || source.Rows.Count > 15)
                {
                    return false;
                }

                if (PrefersLandscape(columns, source))
                {
                    return false;
                }
            }

            // The sample only feeds the height estimate. Setting PreviousAsOfDate makes the
            // estimate include the previous-year columns, and the dates themselves do not change
            // the caption line count.
            var sample = new CompactDisclosureItem
            {
                Definition = definition,
                Source = source,
                CurrentAsOfDate = DateTime.Today,
                PreviousAsOfDate = DateTime.Today.AddYears(-1),
                HideZeroColumns = hideZeroColumns
            };

            float height = EstimateItemBlockHeight(sample, official, pageContentWidth);
            // A zero estimate means nothing printable was found, so it is rejected like an
            // oversized block.
            return height > 0f && height <= 740f;
        }

        /// <summary>
        /// Splits the items into single-page compact reports, in input order. postConfigurePage
        /// lets the caller add its own page parts before the fit check. The reserved heights shrink
        /// the space assumed to be free for disclosure blocks.
        /// </summary>
        public List<XtraReport> CreateCompactPageReports(IList<CompactDisclosureItem> items, DisclosurePdfTemplate template, Action<XtraReport> postConfigurePage = null, float reservedBottomHeight = 0f, float reservedTopHeaderHeight = 0f)
        {
            var result = new List<XtraReport>();
            if (items == null || items.Count == 0)
            {
                return result;
            }

            // Keeps only items with a definition, a source and at least one row, so every estimate
            // and build below sees data. The result is empty if nothing remains.
            var itemsList = items.Where(item => item != null && item.Definition != null && item.Source != null && item.Source.Rows.Count > 0).ToList();
            if (itemsList.Count == 0)
            {
                return result;
            }

            var official = template == DisclosurePdfTemplate.Official;
            float pageHeaderHeight = official ? 105f : 115f;
            float pageFooterHeight = official ? 46f : 62f;
            float pageContentWidth = 827f - (official ? 80f : 70f);
            // Estimates the vertical space for blocks on a portrait A4 page (1169 tall) after
            // header, footer, reserved areas and 20 units of slack. With no reservations, official
            // gives 1169−105−46−20 = 998 and analytical gives 1169−115−62−20 = 972.
            float pageContentHeight = 1169f - pageHeaderHeight - pageFooterHeight - Math.Max(0f, reservedTopHeaderHeight) - Math.Max(0f, reservedBottomHeight) - 20f;
            // Large reservations could leave too little room, so the budget never drops below 360.
            if (pageContentHeight < 360f)
            {
                pageContentHeight = 360f;
            }

            int index = 0;
            while (index < itemsList.Count)
            {
                var chunk = new List<CompactDisclosureItem> { itemsList[index] };
                // The first item of a chunk is always taken, even when it alone exceeds the
                // budget. Official pages add 22 for the rounding subtitle that
                // BuildCompactBundleReport places above the first block.
                float currentHeight = (official ? 22f : 0f) + EstimateItemBlockHeight(itemsList[index], official, pageContentWidth);
                index++;

                while (index < itemsList.Count)
                {
                    float nextHeight = EstimateItemBlockHeight(itemsList[index], official, pageContentWidth);
                    // Each further item costs its estimate plus 16 for the dashed separator and
                    // spacing. Greedy packing stops at the first item that would overflow, so
                    // later smaller items are not pulled forward.
                    if (currentHeight + 16f + nextHeight > pageContentHeight)
                    {
                        break;
                    }

                    chunk.Add(itemsList[index]);
                    currentHeight += 16f + nextHeight;
                    index++;
                }

                // The estimate only sets the first guess. Each multi-item chunk is rendered for
                // real, prepared exactly as the caller will use it, and accepted only with at most
                // one page. Otherwise the last item is removed and the check repeats.
                while (chunk.Count > 1)
                {
                    var candidatePage = BuildCompactBundleReport(chunk, template, false);
                    postConfigurePage?.Invoke(candidatePage);
                    // The cleaner and the caller's callback run before counting pages, so the page
                    // count reflects the page as it will be delivered.
                    SignatureOverflowPageCleaner.PrepareIfNeeded(candidatePage);
                    // Renders only when nothing has been rendered yet. If an earlier step already
                    // produced pages, those are counted as they stand.
                    if (candidatePage.Pages.Count == 0)
                    {
                        candidatePage.CreateDocument();
                    }

                    if (candidatePage.Pages.Count <= 1)
                    {
                        result.Add(candidatePage);
                        chunk.Clear();
                        break;
                    }

                    candidatePage.Dispose();
                    // The index steps back together with RemoveAt, so the dropped item becomes the
                    // first item of the next chunk. The loop still advances because a chunk's
                    // first item is never removed.
                    index--;
                    chunk.RemoveAt(chunk.Count - 1);
                }

                // Reached when a chunk began as, or was cut down to, one item. That page is built
                // without the page-count check or the cleaner, so one tall disclosure may still
                // run over several pages. Accepted chunks were cleared above and skip this.
                if (chunk.Count > 0)
                {
                    var fallbackPage = BuildCompactBundleReport(chunk, template, false);
                    postConfigurePage?.Invoke(fallbackPage);
                    result.Add(fallbackPage);
                }
            }

            return result;
        }

        /// <summary>
        /// Public bundle path: every item goes into one report, and XRPageBreak controls are
        /// allowed between items once a page fills. It returns null for a null or empty list.
        /// </summary>
        public XtraReport CreateCompactBundleReport(IList<CompactDisclosureItem> items, DisclosurePdfTemplate template)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }

            return BuildCompactBundleReport(items, template, true);
        }

        /// <summary>
        /// Lays out all items top to bottom inside a single ReportHeaderBand. currentY is the
        /// running y position, and each table gets an absolute LocationF at it. blockHeight
        /// measures only the content since the last page break, which is what the break test
        /// compares.
        /// </summary>
        private XtraReport BuildCompactBundleReport(IList<CompactDisclosureItem> items, DisclosurePdfTemplate template, bool allowPageBreak = false)
        {
            if (items == null || items.Count == 0)
            {
                return null;
            }

            var official = template == DisclosurePdfTemplate.Official;
            bool showNotes = ResolveDisclosureNotesVisibility(official);
            // The whole bundle turns landscape if any single item wants it: more than six schedule
            // columns, or the smart-landscape rule for regular columns.
            bool landscape = items.Any(item =>
            {
                if (item == null || item.Definition == null || item.Source == null)
                {
                    return false;
                }

                if (IsScheduleOperationalTable(item.Definition, item.Source))
                {
                    return BuildScheduleMonthColumns(item.Definition, item.Source, item.HideZeroColumns).Count > 6;
                }

                return PrefersLandscape(BuildPrintColumns(item.Definition, item.Source, item.HideZeroColumns, official, item.PreviousAsOfDate.HasValue), item.Source);
            });
            var report = new XtraReport
            {
                Landscape = landscape,
                PaperKind = DXPaperKind.A4,
                Margins = official
                    ? new DXMargins(40, 40, 55, 50)
                    : new DXMargins(35, 35, 60, 55),
                RightToLeft = RightToLeft.Yes,
                Tag = CompanyInfo.AppTitle
            };
            // The printable width follows the chosen orientation. A landscape bundle therefore
            // lays tables out wider than the portrait width that the page-grouping estimate
            // assumed.
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // The margins plus a fixed 118 (official) or 108 (analytical) are taken from the page
            // height, leaving the space that decides when a page break is inserted.
            float usableHeight = report.PageHeight - report.Margins.Top - report.Margins.Bottom - (official ? 118f : 108f);

            var header = new ReportHeaderBand();
            float currentY = 0f;
            float blockHeight = 0f;
            if (official)
            {
                header.Controls.Add(new XRLabel
                {
                    LocationF = new PointF(0f, 0f),
                    SizeF = new SizeF(pageWidth, 18f),
                    Font = new DXFont(UiStrings.DefaultFontFamily(), 8.6f, DXFontStyle.Regular),
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Text = FinancialPackageService.BuildIas151RoundingSubtitle(null, FinancialDisplayScope.CurrentDisclosureReport),
                    ForeColor = Color.Black
                });
                // The 18-high subtitle plus 2 of spacing counts toward the first page's block
                // height.
                currentY += 20f;
                blockHeight += 20f;
            }

            // Counts items placed since the last break. The first item of a block never triggers a
            // break or a separator.
            int blockItem = 0;
            foreach (var item in items)
            {
                if (item == null || item.Definition == null || item.Source == null)
                {
                    continue;
                }

                float itemHeight = EstimateItemBlockHeight(item, official, pageWidth);
                if (itemHeight <= 0f)
                {
                    continue;
                }

                // With breaks allowed, an item that would push the current block past usableHeight
                // starts after a page break. A single oversized item is still placed, because the
                // first item of a block is exempt.
                if (allowPageBreak && blockItem > 0 && (blockHeight + 16f + itemHeight) > usableHeight)
                {
                    header.Controls.Add(new XRPageBreak
                    {
                        LocationF = new PointF(0f, currentY + 2f)
                    });
                    // Adds 20 of room for the break control. blockHeight and blockItem restart
                    // because the next item begins a new page.
                    currentY += 20f;
                    blockHeight = 0f;
                    blockItem = 0;
                }
                else if (blockItem > 0)
                {
                    header.Controls.Add(new XRLine
                    {
                        LocationF = new PointF(0f, currentY + 4f),
                        SizeF = new SizeF(pageWidth, 1f),
                        LineWidth = 0.8f,
                        LineStyle = DXDashStyle.Dash,
                        ForeColor = official ? Color.FromArgb(150, 150, 150) : DaqiqAnalyticalReportStyle.RowLine
                    });
                    currentY += 14f;
                    blockHeight += 14f;
                }

                bool isScheduleMatrix = IsScheduleOperationalTable(item.Definition, item.Source);
                // Schedule items get no previous date, so their subtitle shows only the "as of"
                // form. The title falls back from DisplayName to Name to a fixed Arabic caption.
                FillReportHeader(header, item.Definition.DisplayName ?? item.Definition.Name ?? "الإفصاحات المحاسبية", item.CurrentAsOfDate, isScheduleMatrix ? (DateTime?)null : item.PreviousAsOfDate, pageWidth, currentY, official);
                // 45 covers what FillReportHeader draws: an 18-high title, a date label at +20 of
                // height 17, and a rule at +42.
                currentY += 45f;
                blockHeight += 45f;

                if (isScheduleMatrix)
                {
                    var scheduleColumns = BuildScheduleMonthColumns(item.Definition, item.Source, item.HideZeroColumns);
                    // Schedule blocks use the same column set as the full schedule report: the
                    // header rows, then one row per source row, each placed at the running y.
                    var scheduleHeader = CreateCompactScheduleHeaderTable(pageWidth, scheduleColumns, official);
                    scheduleHeader.LocationF = new PointF(0f, currentY);
                    header.Controls.Add(scheduleHeader);
                    currentY += scheduleHeader.HeightF;
                    blockHeight += scheduleHeader.HeightF;

                    var scheduleRows = CreateCompactScheduleRowsTable(pageWidth, scheduleColumns, item.Source, official);
                    scheduleRows.LocationF = new PointF(0f, currentY);
                    header.Controls.Add(scheduleRows);
                    currentY += scheduleRows.HeightF;
                    blockHeight += scheduleRows.HeightF;
                }
                else
                {
                    var columns = BuildPrintColumns(item.Definition, item.Source, item.HideZeroColumns, official, item.PreviousAsOfDate.HasValue);
                    // Without printable columns or rows, the rest of this item is skipped, with
                    // nothing added after the title already placed.
                    if (columns.Count == 0)
                    {
                        continue;
                    }

                    var printTable = BuildPrintTable(item.Definition, item.Source, columns, official);
                    if (printTable.Rows.Count == 0)
                    {
                        continue;
                    }

                    // The IsFirstYear flag on the source changes the previous-year caption to the
                    // "not available" text.
                    bool compactFirstYear = item.Source.ExtendedProperties.Contains("IsFirstYear") && Convert.ToBoolean(item.Source.ExtendedProperties["IsFirstYear"]);
                    string[] headerCaptions = columns.Select(column => GetColumnCaption(column, item.CurrentAsOfDate, item.PreviousAsOfDate, official, compactFirstYear, item.Source)).ToArray();
                    float[] columnWidths = CalculatePrintColumnWidths(columns, pageWidth, official, item.Source);
                    bool compactTwoLineHeader = headerCaptions.Any(caption => !string.IsNullOrEmpty(caption) && caption.IndexOf('\n') >= 0);
                    // A newline in any caption, as in analytical CurrentYearAmount captions, makes
                    // the header taller: 36 or 34 instead of 27 or 26.
                    float compactHeaderHeight = compactTwoLineHeader ? (official ? 36f : 34f) : (official ? 27f : 26f);
                    float compactRowHeight = official ? 23f : 22.5f;

                    var compactHeaderTable = CreateCompactHeaderTable(pageWidth, columns, headerCaptions, columnWidths, official, compactHeaderHeight);
                    compactHeaderTable.LocationF = new PointF(0f, currentY);
                    header.Controls.Add(compactHeaderTable);
                    currentY += compactHeaderHeight;
                    blockHeight += compactHeaderHeight;

                    // printTable, not the raw source, feeds the rows. Cells show the already
                    // formatted strings, and IsTotal/IsBold come from the print table's flags.
                    var compactRows = CreateCompactRowsTable(pageWidth, columns, columnWidths, printTable, official, compactRowHeight);
                    compactRows.LocationF = new PointF(0f, currentY);
                    header.Controls.Add(compactRows);
                    currentY += compactRows.HeightF;
                    blockHeight += compactRows.HeightF;
                }

                // In compact form only table blocks keep their titles. The table sits 5 below the
                // rows, and 7 is added so the next block clears it.
                var compactSupplementary = BuildSupplementaryTable(item.Source, pageWidth, official, showNotes, true);
                if (compactSupplementary != null)
                {
                    compactSupplementary.LocationF = new PointF(0f, currentY + 5f);
                    header.Controls.Add(compactSupplementary);
                    currentY += compactSupplementary.HeightF + 7f;
                    blockHeight += compactSupplementary.HeightF + 7f;
                }

                // Each item ends with 6 of spacing before the next separator or break.
                currentY += 6f;
                blockHeight += 6f;
                blockItem++;
            }

            // The band is sized to the laid-out content plus 4, and never below 1 even when no
            // item produced anything.
            header.HeightF = Math.Max(currentY + 4f, 1f);
            report.Bands.Add(header);
            // Compact bundles get the same page footer as the full reports of the chosen template.
            report.Bands.Add(official ? BuildOfficialFooterBand(pageWidth) : BuildFooterBand(pageWidth));
            if (official)
            {
                FinancialPackageService.ApplyOfficialStatementChrome(report, CompanyInfo.AppTitle, null);
            }

            return report;
        }

        /// <summary>
        /// Predicts a compact block's height from the same column, caption and supplementary
        /// builders the layout uses. It returns 0 for items with nothing to print; callers use 0 to
        /// mean "skip". The 45 start is the title block from FillReportHeader.
        /// </summary>
        private float EstimateItemBlockHeight(CompactDisclosureItem item, bool official, float pageContentWidth)
        {
            if (item == null || item.Definition == null || item.Source == null || item.Source.Rows.Count == 0)
            {
                return 0f;
            }

            bool showNotes = ResolveDisclosureNotesVisibility(official);
            float blockHeight = 45f;

            if (IsScheduleOperationalTable(item.Definition, item.Source))
            {
                var scheduleColumns = BuildScheduleMonthColumns(item.Definition, item.Source, item.HideZeroColumns);
                if (scheduleColumns.Count == 0)
                {
                    return 0f;
                }

                // These equal the header table heights CreateCompactScheduleHeaderTable builds:
                // official 20+16+16 = 52, analytical 22+20+0 = 42.
                float scheduleHeaderHeight = official ? 52f : 42f;
                float scheduleDescriptionWidth = scheduleColumns[0].WidthWeight;
                float scheduleWeightTotal = Math.Max(1f, scheduleColumns.Sum(column => column.WidthWeight));
                // The description column's share of the width, used to guess line wrapping.
                // Example: weights 3.2, 1.2 and 1.2 on 747 give 747 × 3.2 / 5.6 ≈ 427.
                float scheduleDescriptionPixelWidth = pageContentWidth * (scheduleDescriptionWidth / scheduleWeightTotal);
                float scheduleDescriptionLineHeight = official ? 23f : 22.5f;
                float scheduleRowsHeight = 0f;

                foreach (DataRow row in item.Source.Rows)
                {
                    // The description is read from the UiStrings.DOB() column, else from Region,
                    // else the empty value text. CreateCompactScheduleRowsTable uses the same
                    // order for its row heights.
                    string description = item.Source.Columns.Contains(UiStrings.DOB())
                        ? Convert.ToString(row[UiStrings.DOB()]) ?? UiStrings.EmptyValueText()
                        : item.Source.Columns.Contains("Region")
                            ? Convert.ToString(row["Region"]) ?? UiStrings.EmptyValueText()
                            : UiStrings.EmptyValueText();
                    // Each row is at least one line high and at most 2.8 lines, computed the same
                    // way as the real rows so estimate and layout agree.
                    scheduleRowsHeight += Math.Min(scheduleDescriptionLineHeight * 2.8f, Math.Max(scheduleDescriptionLineHeight, EstimateWrappedTextHeight(description, scheduleDescriptionPixelWidth, official, scheduleDescriptionLineHeight)));
                }

                blockHeight += scheduleHeaderHeight + scheduleRowsHeight;
            }
            else
            {
                var columns = BuildPrintColumns(item.Definition, item.Source, item.HideZeroColumns, official, item.PreviousAsOfDate.HasValue);
                if (columns.Count == 0)
                {
                    return 0f;
                }

                var printTable = BuildPrintTable(item.Definition, item.Source, columns, official);
                if (printTable.Rows.Count == 0)
                {
                    return 0f;
                }

                bool compactFirstYear = item.Source.ExtendedProperties.Contains("IsFirstYear") && Convert.ToBoolean(item.Source.ExtendedProperties["IsFirstYear"]);
                string[] headerCaptions = columns.Select(column => GetColumnCaption(column, item.CurrentAsOfDate, item.PreviousAsOfDate, official, compactFirstYear, item.Source)).ToArray();
                bool compactTwoLineHeader = headerCaptions.Any(caption => !string.IsNullOrEmpty(caption) && caption.IndexOf('\n') >= 0);
                float compactHeaderHeight = compactTwoLineHeader ? (official ? 36f : 34f) : (official ? 27f : 26f);
                float compactRowHeight = official ? 23f : 22.5f;
                float[] columnWidths = CalculatePrintColumnWidths(columns, pageContentWidth, official, item.Source);
                // The row heights come from the same CalculateCompactRowHeights routine
                // CreateCompactRowsTable uses, so the estimate matches the rows actually built.
                float compactRowsHeight = CalculateCompactRowsTableHeight(columns, columnWidths, printTable, official, compactRowHeight);
                blockHeight += compactHeaderHeight + compactRowsHeight;
            }

            var supplementary = BuildSupplementaryTable(item.Source, pageContentWidth, official, showNotes, true);
            if (supplementary != null)
            {
                // 10 accounts for the offset around the supplementary table. The final +10 below
                // is per-block slack.
                blockHeight += supplementary.HeightF + 10f;
            }

            return blockHeight + 10f;
        }

        /// <summary>
        /// Builds the column header of a compact schedule: a caption row, a code row and, for
        /// official only, a unit row with the default currency name over every value column.
        /// </summary>
        private XRTable CreateCompactScheduleHeaderTable(float tableWidth, List<SummaryColumn> columns, bool official)
        {
            float headerHeight = official ? 20f : 22f;
            float captionHeight = official ? 16f : 20f;
            float subHeaderHeight = official ? 16f : 0f;

            var table = new XRTable
            {
                SizeF = new SizeF(tableWidth, headerHeight + captionHeight + subHeaderHeight),
                Borders = official ? BorderSide.Bottom : BorderSide.All,
                BorderWidth = official ? 1f : 0.8f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderBorder,
                Font = official ? new DXFont(AccountingReportFontCatalog.NaskhPrimaryPrintFamily, 8.6f, DXFontStyle.Bold) : new DXFont(UiStrings.DefaultFontFamily(), 8.6f, DXFontStyle.Bold),
                BackColor = official ? Color.White : DaqiqAnalyticalReportStyle.HeaderBack,
                ForeColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderFore,
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = RightToLeft.No
            };
            // The floor of 1 keeps the width ratio finite if every weight were zero.
            float totalWidth = Math.Max(1f, columns.Sum(column => column.WidthWeight));

            var captionRow = new XRTableRow { HeightF = headerHeight };
            var codeRow = new XRTableRow { HeightF = captionHeight };
            var subHeaderRow = official ? new XRTableRow { HeightF = subHeaderHeight } : null;
            foreach (var column in columns)
            {
                float cellWidth = tableWidth * (column.WidthWeight / totalWidth);
                // Only the UiStrings.DOB() column is treated as the description and aligned left.
                // Every other header is centred.
                bool isDescription = string.Equals(column.FieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase);
                TextAlignment alignment = isDescription ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter;
                captionRow.Cells.Add(new XRTableCell
                {
                    WidthF = cellWidth,
                    Text = column.Title ?? string.Empty,
                    Multiline = true,
                    WordWrap = true,
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = alignment,
                    Padding = new PaddingInfo(4, 4, 1, 1)
                });
                codeRow.Cells.Add(new XRTableCell
                {
                    WidthF = cellWidth,
                    Text = column.Code ?? string.Empty,
                    Multiline = false,
                    RightToLeft = RightToLeft.No,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Padding = new PaddingInfo(4, 4, 1, 1)
                });
                if (official && subHeaderRow != null)
                {
                    subHeaderRow.Cells.Add(new XRTableCell
                    {
                        WidthF = cellWidth,
                        Text = isDescription ? string.Empty : CurrencyFormatter.ResolveDefaultCurrencyName(null),
                        Multiline = false,
                        RightToLeft = RightToLeft.Yes,
                        TextAlignment = TextAlignment.MiddleCenter,
                        Padding = new PaddingInfo(4, 4, 1, 1)
                    });
                }
            }

            table.Rows.Add(captionRow);
            table.Rows.Add(codeRow);
            if (official && subHeaderRow != null)
            {
                table.Rows.Add(subHeaderRow);
            }

            // Analytical styling is applied after the cells exist, with the 8.6 header font size,
            // so it can act on the finished table.
            if (!official)
            {
                DaqiqAnalyticalReportStyle.ApplyHeaderTable(table, 8.6f);
            }

            // Cells are added in logical column order, and the finished table is then passed to
            // ArabicReportLayoutHelper.ReverseTable, like every table in this class.
            ReverseTable(table);
            return table;
        }

        /// <summary>
        /// Builds the body of a compact schedule with one printed row per source row, reading
        /// values straight from the source rather than from a print table.
        /// </summary>
        private XRTable CreateCompactScheduleRowsTable(float tableWidth, List<SummaryColumn> columns, DataTable source, bool official)
        {
            float rowHeight = official ? 23f : 22.5f;
            float totalWidth = Math.Max(1f, columns.Sum(column => column.WidthWeight));
            float descriptionPixelWidth = tableWidth * (columns[0].WidthWeight / totalWidth);
            // Heights are computed first so the table can be sized to their exact sum before rows
            // are added. The second loop consumes them in the same order.
            var rowHeights = new List<float>(source.Rows.Count);
            foreach (DataRow sourceRow in source.Rows)
            {
                string description = source.Columns.Contains(UiStrings.DOB())
                    ? Convert.ToString(sourceRow[UiStrings.DOB()]) ?? UiStrings.EmptyValueText()
                    : source.Columns.Contains("Region")
                        ? Convert.ToString(sourceRow["Region"]) ?? UiStrings.EmptyValueText()
                        : UiStrings.EmptyValueText();

                rowHeights.Add(Math.Min(rowHeight * 2.8f, Math.Max(rowHeight, EstimateWrappedTextHeight(description, descriptionPixelWidth, official, rowHeight))));
            }

            var rowsTable = new XRTable
            {
                SizeF = new SizeF(tableWidth, rowHeights.Sum()),
                Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderWidth = official ? 0.6f : 0.7f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.RowLine,
                Font = official ? new DXFont(AccountingReportFontCatalog.NaskhPrimaryPrintFamily, 8.5f) : new DXFont(UiStrings.DefaultFontFamily(), 8.5f),
                RightToLeft = RightToLeft.No
            };

            int heightIndex = 0;
            foreach (DataRow sourceRow in source.Rows)
            {
                string nature = source.Columns.Contains("Nature")
                    ? Convert.ToString(sourceRow["Nature"]) ?? UiStrings.EmptyValueText()
                    : UiStrings.EmptyValueText();
                // A row is a total when its IsTotal flag is true or its Nature text is the Arabic
                // total value. Total rows are also bold, and the Arabic "current" nature also
                // bolds a row.
                bool isTotal = (source.Columns.Contains("IsTotal") && sourceRow["IsTotal"] != DBNull.Value && Convert.ToBoolean(sourceRow["IsTotal"])) || nature == "إجمالي";
                bool isBold = (source.Columns.Contains("IsBold") && sourceRow["IsBold"] != DBNull.Value && Convert.ToBoolean(sourceRow["IsBold"])) || nature == "حالية";
                isBold = isBold || isTotal;
                // Official rows stay white with black rules. Analytical rows get the style's total
                // or bold background.
                Color rowBack = official ? Color.White : isTotal ? DaqiqAnalyticalReportStyle.TotalBack : isBold ? DaqiqAnalyticalReportStyle.BoldBack : Color.White;
                Color rowBorder = official ? Color.Black : isTotal ? DaqiqAnalyticalReportStyle.TotalBorder : DaqiqAnalyticalReportStyle.RowLine;

                var row = new XRTableRow { HeightF = rowHeights[heightIndex++] };
                foreach (var column in columns)
                {
                    float cellWidth = tableWidth * (column.WidthWeight / totalWidth);
                    bool isDescription = string.Equals(column.FieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase);
                    string cellValue;
                    if (isDescription)
                    {
                        cellValue = source.Columns.Contains(UiStrings.DOB())
                            ? Convert.ToString(sourceRow[UiStrings.DOB()]) ?? UiStrings.EmptyValueText()
                            : source.Columns.Contains("Region")
                                ? Convert.ToString(sourceRow["Region"]) ?? UiStrings.EmptyValueText()
                                : UiStrings.EmptyValueText();
                    }
                    else if (!source.Columns.Contains(column.FieldName) || sourceRow[column.FieldName] == DBNull.Value || sourceRow[column.FieldName] == null)
                    {
                        // A column missing from the source, or a null or DBNull value, prints the
                        // empty marker rather than a blank.
                        cellValue = UiStrings.EmptyMarker();
                    }
                    else if (decimal.TryParse(Convert.ToString(sourceRow[column.FieldName]), out decimal decimalValue))
                    {
                        // Values that parse as decimal in the current culture are reformatted as
                        // smart amounts. Other text prints unchanged.
                        cellValue = ArabicReportLayoutHelper.FormatSmartAmount(decimalValue, true, true, -1);
                    }
                    else
                    {
                        cellValue = Convert.ToString(sourceRow[column.FieldName]) ?? UiStrings.EmptyMarker();
                    }

                    var cell = new XRTableCell
                    {
                        WidthF = cellWidth,
                        Text = cellValue,
                        BackColor = rowBack,
                        ForeColor = Color.Black,
                        Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                        BorderWidth = official ? (isTotal ? 1.15f : 0.6f) : (isTotal ? 1f : 0.7f),
                        BorderColor = rowBorder,
                        Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? (isDescription ? 8.6f : 8.2f) : 8.4f, isBold ? DXFontStyle.Bold : DXFontStyle.Regular)
                    };
                    // The description wraps and may grow in right-to-left text. Amount cells go
                    // through ApplyAmountCellNoWrap and are right aligned.
                    if (isDescription)
                    {
                        cell.Multiline = true;
                        cell.WordWrap = true;
                        cell.CanGrow = true;
                        cell.RightToLeft = RightToLeft.Yes;
                        cell.TextAlignment = TextAlignment.MiddleLeft;
                        cell.Padding = new PaddingInfo(5, 5, 2, 2);
                    }
                    else
                    {
                        ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                        cell.TextAlignment = TextAlignment.MiddleRight;
                        cell.Padding = new PaddingInfo(4, 4, 1, 1);
                    }

                    row.Cells.Add(cell);
                }

                rowsTable.Rows.Add(row);
            }

            ReverseTable(rowsTable);
            return rowsTable;
        }

        /// <summary>
        /// Interactive preview. A missing definition or an empty source shows a warning box instead
        /// of a report, and the template dialog runs only after both checks pass.
        /// </summary>
        public void ShowPrintPreview(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, IWin32Window owner = null)
        {
            if (definition == null)
            {
                MessageBox.Show("تعذر تحديد الافصاح المحاسبي المطلوب.", "الإفصاحات المحاسبية", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (source == null || source.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لعرضها.", "الإفصاحات المحاسبية", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            var template = ResolvePdfTemplate(owner, definition);
            // A zero template, which no named member uses, means the dialog produced no choice, so
            // nothing is shown.
            if (template == default(DisclosurePdfTemplate))
            {
                return;
            }

            // The report is disposed when the using block ends, so Preview must have finished with
            // it by the time it returns.
            using (var report = CreateReport(definition, source, currentAsOfDate, previousAsOfDate, template, false))
            {
                DaqiqReportLaunch.Preview(report, UiStrings.BlL());
            }
        }

        /// <summary>
        /// Non-interactive export: no validation or dialogs, and any build or write error
        /// propagates to the caller. Output guards are applied to the finished report just before
        /// writing.
        /// </summary>
        public void ExportToPdf(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, string filePath, DisclosurePdfTemplate template)
        {
            using (var report = CreateReport(definition, source, currentAsOfDate, previousAsOfDate, template, false))
            {
                DaqiqPrintCenterService.ApplyOutputGuards(report, UiStrings.BlL());
                report.ExportToPdf(filePath);
            }
        }

        /// <summary>
        /// Validates, asks for the template, then hands over to the overload below. It returns a
        /// completed false task when validation fails or no template is chosen.
        /// </summary>
        public Task<bool> ExportToPdfAsync(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, IWin32Window owner = null)
        {
            if (definition == null)
            {
                MessageBox.Show("تعذر تحديد الافصاح المحاسبي المطلوب.", "الإفصاحات المحاسبية", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return Task.FromResult(false);
            }

            if (source == null || source.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لعرضها.", "الإفصاحات المحاسبية", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return Task.FromResult(false);
            }

            var template = ResolvePdfTemplate(owner, definition);
            if (template == default(DisclosurePdfTemplate))
            {
                return Task.FromResult(false);
            }

            return ExportToPdfAsync(definition, source, currentAsOfDate, previousAsOfDate, owner, template);
        }

        /// <summary>
        /// Asks for the target path on the calling thread, builds and writes the PDF on a worker
        /// thread, and returns whether the file was written. The inputs are checked again because
        /// this overload can be called directly.
        /// </summary>
        public async Task<bool> ExportToPdfAsync(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, IWin32Window owner, DisclosurePdfTemplate template)
        {
            if (definition == null)
            {
                MessageBox.Show("تعذر تحديد الافصاح المحاسبي المطلوب.", "الإفصاحات المحاسبية", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            if (source == null || source.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لعرضها.", "الإفصاحات المحاسبية", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            if (template == default(DisclosurePdfTemplate))
            {
                return false;
            }

            string path;
            using (var saveDialog = new SaveFileDialog())
            {
                saveDialog.Filter = "PDF Files|*.pdf";
                saveDialog.Title = "تصدير الإفصاح إلى PDF";

                bool official = template == DisclosurePdfTemplate.Official;
                // The suggested file name marks notes only when notes are visible for the template
                // and at least one non-table supplementary block has text.
                bool includeNotes = ResolveDisclosureNotesVisibility(official)
                    && DisclosureSupplementaryBlocks.For(source, true).Any(b => !b.IsTable && !string.IsNullOrWhiteSpace(b.Text));
                // The file name stem prefers DisplayName, then Code, then the fixed Arabic title.
                string defStem = !string.IsNullOrWhiteSpace(definition.DisplayName)
                    ? definition.DisplayName
                    : definition.Code ?? "الإفصاحات المحاسبية";
                saveDialog.FileName = FinancialExportFileNameBuilder.BuildStandaloneReportStem(defStem, definition.Code, null, 0, null, includeNotes, official ? FinancialExportFileNameBuilder.OfficialInternalTypeTag : FinancialExportFileNameBuilder.AnalyticalInternalTypeTag, null, currentAsOfDate, null) + ".pdf";

                if (saveDialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }

                path = saveDialog.FileName;
            }

            // Building and exporting run on the thread pool so the UI stays responsive. Any
            // exception is logged and turned into false. ConfigureAwait(true) resumes on the
            // captured context, so the error box below opens on the UI thread.
            bool ok = await Task.Run(() =>
            {
                try
                {
                    ExportToPdf(definition, source, currentAsOfDate, previousAsOfDate, path, template);
                    return true;
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Reporting, nameof(DisclosurePrintExportService) + "." + nameof(ExportToPdfAsync), null, UiStrings.lnZ(), UiStrings.lnz(), null, null, null, DaqiqErrorSeverity.Error);
                    return false;
                }
            }).ConfigureAwait(true);

            if (!ok)
            {
                ShowPdfExportBlockedByOpenDocument(owner);
            }

            return ok;
        }

        /// <summary>
        /// Shows the fixed export-failure message owned by owner. When owner is a Control on
        /// another thread it is marshalled with BeginInvoke, and nothing is shown if that control
        /// has no handle or is disposed.
        /// </summary>
        private static void ShowPdfExportBlockedByOpenDocument(IWin32Window owner)
        {
            var c = owner as Control;
            if (c != null && c.InvokeRequired)
            {
                if (c.IsHandleCreated && !c.IsDisposed)
                {
                    c.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(
                            c,
                            "تعذر تصدير ملف PDF.\nالاسباب الرئيسية:\n1) الملف المحدد مفتوح حاليا في برنامج آخر.\n2) ليس لديك صلاحيات كافية في هذا المسار.\nاختر اسم ملف او مجلد اخر ثم اعادة المحاولة.",
                            "الإفصاحات المحاسبية",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }));
                }

                return;
            }

            MessageBox.Show(
                owner,
                "تعذر تصدير ملف PDF.\nالاسباب الرئيسية:\n1) الملف المحدد مفتوح حاليا في برنامج آخر.\n2) ليس لديك صلاحيات كافية في هذا المسار.\nاختر اسم ملف او مجلد اخر ثم اعادة المحاولة.",
                "الإفصاحات المحاسبية",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private void FillReportHeader(ReportHeaderBand header, string title, DateTime currentAsOfDate, DateTime? previousAsOfDate, float pageWidth, float startY, bool official)
        {
            header.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0f, startY),
                SizeF = new SizeF(pageWidth, 18f),
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 10.8f : 10.5f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = title,
                ForeColor = Color.Black
            });

            // With a previous date the line uses the "for the period from … to …" form. Without
            // one it uses the "as of" form. A null formatted date becomes the empty value text.
            string dateText = previousAsOfDate.HasValue
                ? "عن الفترة من " + DaqiqFormats.FormatDate(currentAsOfDate) + " إلى " + DaqiqFormats.FormatDate(previousAsOfDate, UiStrings.EmptyValueText())
                : "لغاية " + DaqiqFormats.FormatDate(currentAsOfDate);

            header.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0f, startY + 20f),
                SizeF = new SizeF(pageWidth, 17f),
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8.8f : 8.5f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = dateText,
                ForeColor = official ? Color.Black : Color.FromArgb(93, 107, 128)
            });

            header.Controls.Add(new XRLine
            {
                LocationF = new PointF(0f, startY + 42f),
                SizeF = new SizeF(pageWidth, 1f),
                LineWidth = 1f,
                ForeColor = official ? Color.Black : DaqiqAnalyticalReportStyle.RowLine
            });
        }

        /// <summary>
        /// Builds the single-row header of a compact regular disclosure. headers and columnWidths
        /// must have one entry per column, in the same order as columns.
        /// </summary>
        private XRTable CreateCompactHeaderTable(float tableWidth, List<PrintColumn> columns, string[] headers, float[] columnWidths, bool official, float headerHeight)
        {
            var table = new XRTable
            {
                SizeF = new SizeF(tableWidth, headerHeight),
                Borders = official ? BorderSide.Bottom : BorderSide.All,
                BorderWidth = official ? 1f : 0.8f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderBorder,
                BackColor = official ? Color.White : DaqiqAnalyticalReportStyle.HeaderBack,
                ForeColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderFore,
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8.7f : 8.8f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = RightToLeft.No
            };

            var row = new XRTableRow { HeightF = headerHeight };
            for (int i = 0; i < columns.Count; i++)
            {
                DisclosureColumnDefinition def = columns[i].Definition;
                // A header is left aligned only for a non-numeric column whose "FieldName +
                // separator + Caption" key IsTextField accepts. Numeric columns and null
                // definitions stay centred.
                bool textField = !(def != null && (def.DataType == DisclosureColumnDataType.Amount || def.DataType == DisclosureColumnDataType.Percentage || def.DataType == DisclosureColumnDataType.Integer))
                    && def != null
                    && ArabicReportLayoutHelper.IsTextField(def.FieldName + UiStrings.FieldSeparator() + def.Caption);
                row.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = columnWidths[i],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(6, 6, 4, 4),
                    TextAlignment = textField ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter,
                    Multiline = true,
                    WordWrap = true,
                    Borders = official ? BorderSide.Bottom : BorderSide.All,
                    BorderWidth = official ? 1f : 0.8f,
                    BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderBorder
                });
            }

            table.Rows.Add(row);
            ReverseTable(table);
            return table;
        }

        /// <summary>
        /// Builds the body rows of a compact regular disclosure from the print table. Every cell
        /// shows the pre-formatted text already stored under its PrintColN name.
        /// </summary>
        private XRTable CreateCompactRowsTable(float tableWidth, List<PrintColumn> columns, float[] columnWidths, DataTable source, bool official, float rowHeight)
        {
            float[] rowHeights = CalculateCompactRowHeights(columns, columnWidths, source, official, rowHeight);
            float totalHeight = rowHeights.Sum();
            var table = new XRTable
            {
                SizeF = new SizeF(tableWidth, totalHeight),
                Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderWidth = official ? 0.6f : 0.7f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.RowLine,
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8.5f : 8.6f),
                RightToLeft = RightToLeft.No
            };

            int heightIndex = 0;
            foreach (DataRow sourceRow in source.Rows)
            {
                var row = new XRTableRow { HeightF = rowHeights[heightIndex++] };
                // IsTotal and IsBold come from the print table, where BuildPrintTable has already
                // made some Nature values bold.
                bool isTotal = sourceRow.Table.Columns.Contains("IsTotal") && sourceRow["IsTotal"] != DBNull.Value && Convert.ToBoolean(sourceRow["IsTotal"]);
                bool isBold = sourceRow.Table.Columns.Contains("IsBold") && sourceRow["IsBold"] != DBNull.Value && Convert.ToBoolean(sourceRow["IsBold"]);

                for (int i = 0; i < columns.Count; i++)
                {
                    string fieldName = columns[i].PrintFieldName;
                    // Every column is classified from the same "FieldName + separator + Caption"
                    // key. A column is text only if it is neither an amount nor a description
                    // column.
                    string logicalField = columns[i].Definition.FieldName + UiStrings.FieldSeparator() + columns[i].Definition.Caption;
                    bool amountField = ArabicReportLayoutHelper.IsAmountField(logicalField);
                    // Text columns alone wrap and grow, matching CalculateCompactRowHeights, which
                    // sizes rows only from the first text column.
                    bool descriptionField = IsDescriptionColumn(columns[i].Definition);
                    bool textField = !amountField && !descriptionField && IsTextColumn(columns[i].Definition);
                    Color cellBack = official ? Color.White : (isTotal ? DaqiqAnalyticalReportStyle.TotalBack : (isBold ? DaqiqAnalyticalReportStyle.BoldBack : Color.White));

                    var cell = new XRTableCell
                    {
                        Text = Convert.ToString(sourceRow[fieldName]) ?? UiStrings.EmptyValueText(),
                        WidthF = columnWidths[i],
                        TextAlignment = ResolveCellAlignment(logicalField, ResolveAlignment(columns[i].Definition.Align)),
                        Padding = new PaddingInfo(4, 4, 2, 2),
                        Multiline = textField,
                        WordWrap = textField,
                        CanGrow = textField,
                        BackColor = cellBack,
                        ForeColor = Color.Black,
                        Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                        BorderWidth = official ? (isTotal ? 1.1f : 0.6f) : (isTotal ? 1f : 0.7f),
                        BorderColor = official ? Color.Black : (isTotal ? DaqiqAnalyticalReportStyle.TotalBorder : DaqiqAnalyticalReportStyle.RowLine)
                    };

                    // Amount cells use a slightly smaller font than other cells. Both become bold
                    // for total or bold rows.
                    if (amountField)
                    {
                        ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                        cell.Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8f : 8.2f, (isTotal || isBold) ? DXFontStyle.Bold : DXFontStyle.Regular);
                    }
                    else
                    {
                        cell.Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8.5f : 8.6f, (isTotal || isBold) ? DXFontStyle.Bold : DXFontStyle.Regular);
                        if (textField)
                        {
                            cell.RightToLeft = RightToLeft.Yes;
                            cell.TextAlignment = TextAlignment.MiddleLeft;
                            cell.Padding = new PaddingInfo(5, 5, 2, 2);
                        }
                    }

                    row.Cells.Add(cell);
                }

                table.Rows.Add(row);
            }

            ReverseTable(table);
            return table;
        }

        /// <summary>
        /// Total height of the compact rows, taken from the same per-row calculation the table
        /// builder uses, so estimate and layout stay equal.
        /// </summary>
        private static float CalculateCompactRowsTableHeight(List<PrintColumn> columns, float[] columnWidths, DataTable source, bool official, float rowHeight)
        {
            return CalculateCompactRowHeights(columns, columnWidths, source, official, rowHeight).Sum();
        }

        /// <summary>
        /// Returns one height per source row. With no source or no rows it returns a single default
        /// height, so a table height is never zero.
        /// </summary>
        private static float[] CalculateCompactRowHeights(List<PrintColumn> columns, float[] columnWidths, DataTable source, bool official, float rowHeight)
        {
            if (source == null || source.Rows.Count == 0)
            {
                return new[] { rowHeight };
            }

            var rowHeights = new float[source.Rows.Count];
            // Only the first column IsTextColumn accepts drives wrapping. If there is none, every
            // row keeps the plain rowHeight.
            int textColumnIndex = -1;
            for (int i = 0; i < columns.Count; i++)
            {
                if (IsTextColumn(columns[i]?.Definition))
                {
                    textColumnIndex = i;
                    break;
                }
            }

            for (int rowIndex = 0; rowIndex < source.Rows.Count; rowIndex++)
            {
                float minimumHeight = rowHeight;
                // The text column's width and its print field must both exist before its text is
                // measured. Otherwise the row keeps the default height.
                if (textColumnIndex >= 0
                    && textColumnIndex < columnWidths.Length
                    && source.Columns.Contains(columns[textColumnIndex].PrintFieldName))
                {
                    string text = Convert.ToString(source.Rows[rowIndex][columns[textColumnIndex].PrintFieldName]) ?? UiStrings.EmptyValueText();
                    minimumHeight = Math.Max(minimumHeight, EstimateWrappedTextHeight(text, columnWidths[textColumnIndex], official, rowHeight));
                }

                // Rows are capped at 3.2 × rowHeight. Example: analytical 22.5, a 300-wide text
                // column and a 150-character value give 300/4.3 ≈ 69.8 characters per line, 3
                // lines, 22.5+2×12.5 = 47.5.
                rowHeights[rowIndex] = Math.Min(minimumHeight, rowHeight * 3.2f);
            }

            return rowHeights;
        }

        /// <summary>
        /// Estimates wrapped text height from character counts rather than font metrics. Blank text
        /// or a width of 1 or less returns one line height.
        /// </summary>
        private static float EstimateWrappedTextHeight(string text, float columnWidth, bool official, float lineHeight)
        {
            text = (text ?? UiStrings.EmptyValueText()).Trim();
            if (text.Length == 0 || columnWidth <= 1f)
            {
                return lineHeight;
            }

            float fontSize = official ? 8.5f : 8.2f;
            // For both font sizes, 8.5×0.48 and 8.2×0.48 fall below 4.3, so the 4.3 divisor
            // applies. No line holds fewer than 8 characters.
            float charsPerLine = Math.Max(8f, columnWidth / Math.Max(4.3f, fontSize * 0.48f));
            int lines = (int)Math.Ceiling(text.Length / charsPerLine);
            // The result is clamped to 1–3 lines, so the estimate never exceeds lineHeight + 2
            // extra lines. Example: official, width 200, 100 characters: 200/4.3 ≈ 46.5 per line,
            // 3 lines, 23+26 = 49.
            lines = Math.Max(1, Math.Min(lines, 3));
            return lineHeight + ((lines - 1) * (official ? 13f : 12.5f));
        }

        private DisclosurePdfTemplate ResolvePdfTemplate(IWin32Window owner, DisclosureDefinition definition)
        {
            // Official is passed as the preselected choice, along with the report code and
            // definition Name. definition must not be null; both callers return early on null
            // before reaching this.
            return DaqiqPrintChoiceDialog.AskTemplate<DisclosurePdfTemplate>(owner, DisclosurePdfTemplate.Official, GetDefinitionReportCode(definition), definition.Name);
        }

        internal static string GetDefinitionReportCode(DisclosureDefinition definition)
        {
            // Returns null for a null definition, otherwise "ACC-SC-" plus Code. For example, Code
            // "12" gives "ACC-SC-12".
            return definition == null ? null : "ACC-SC-" + definition.Code;
        }

        /// <summary>
        /// Data-bound analytical layout: the print table is the report's DataSource, the page
        /// header repeats the captions on every page, and the detail band prints once per
        /// print-table row.
        /// </summary>
        private XtraReport BuildAnalyticalReport(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, bool hideZeroColumns)
        {
            var mappings = BuildPrintColumns(definition, source, hideZeroColumns, false, previousAsOfDate.HasValue);
            var printTable = BuildPrintTable(definition, source, mappings, false);
            // Reads the first-year flag from the source, not the print table, since the print
            // table carries no extended properties.
            bool isCurrentYearFirstYear = source != null && source.ExtendedProperties.Contains("IsFirstYear") && Convert.ToBoolean(source.ExtendedProperties["IsFirstYear"]);
            var report = new XtraReport
            {
                Landscape = PrefersLandscape(mappings, source),
                PaperKind = DXPaperKind.A4,
                Margins = new DXMargins(35, 35, 60, 55),
                RightToLeft = RightToLeft.Yes,
                DataSource = printTable,
                DataMember = printTable.TableName
            };
            // Widths are measured after orientation is set, so a landscape report spreads the
            // columns over the wider page.
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            var tableColumnWidths = CalculatePrintColumnWidths(mappings, pageWidth, false, source);
            string[] tableHeaders = mappings.Select(m => GetColumnCaption(m, currentAsOfDate, previousAsOfDate, false, isCurrentYearFirstYear, source)).ToArray();

            report.Bands.Add(BuildHeader(definition, pageWidth, currentAsOfDate, previousAsOfDate));
            report.Bands.Add(BuildPageHeader(pageWidth, mappings, tableHeaders, tableColumnWidths, false));
            report.Bands.Add(BuildDetailBand(report, pageWidth, mappings, tableColumnWidths, false));
            report.Bands.Add(BuildFooterBand(pageWidth));

            return report;
        }

        /// <summary>
        /// Same band structure as the analytical layout, but with official captions, margins and
        /// header. It also omits previous-year debit and credit columns through BuildPrintColumns.
        /// </summary>
        private XtraReport BuildOfficialReport(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, DateTime? previousAsOfDate, bool hideZeroColumns)
        {
            var mappings = BuildPrintColumns(definition, source, hideZeroColumns, true, previousAsOfDate.HasValue);
            var printTable = BuildPrintTable(definition, source, mappings, true);
            bool isCurrentYearFirstYear = source != null && source.ExtendedProperties.Contains("IsFirstYear") && Convert.ToBoolean(source.ExtendedProperties["IsFirstYear"]);
            bool landscape = PrefersLandscape(mappings, source);
            var report = new XtraReport
            {
                Landscape = landscape,
                PaperKind = DXPaperKind.A4,
                Margins = new DXMargins(40, 40, 55, 50),
                RightToLeft = RightToLeft.Yes,
                DataSource = printTable,
                DataMember = printTable.TableName
            };
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            var tableColumnWidths = CalculatePrintColumnWidths(mappings, pageWidth, true, source);
            string[] tableHeaders = mappings.Select(m => GetColumnCaption(m, currentAsOfDate, previousAsOfDate, true, isCurrentYearFirstYear, source)).ToArray();

            report.Bands.Add(BuildOfficialHeader(definition, pageWidth, currentAsOfDate, previousAsOfDate));
            report.Bands.Add(BuildPageHeader(pageWidth, mappings, tableHeaders, tableColumnWidths, true));
            report.Bands.Add(BuildDetailBand(report, pageWidth, mappings, tableColumnWidths, true));
            report.Bands.Add(BuildOfficialFooterBand(pageWidth));

            return report;
        }

        /// <summary>
        /// If the shared setting cannot be read, notes stay visible on analytical output and hidden
        /// on official output.
        /// </summary>
        private static bool ResolveDisclosureNotesVisibility(bool official)
        {
            try
            {
                return FinancialPackageService.ResolveDisclosureNotesVisibility(official);
            }
            catch (Exception)
            {
                return !official;
            }
        }

        /// <summary>
        /// Adds the source's supplementary blocks below the data as a group footer. Nothing is
        /// added when the report is null or no block produces a row.
        /// </summary>
        private void AppendDefinitionFootNotesAndSupplementaries(XtraReport report, DataTable source, bool official)
        {
            if (report == null)
            {
                return;
            }

            bool showNotes = ResolveDisclosureNotesVisibility(official);
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;

            var supplementary = BuildSupplementaryTable(source, pageWidth, official, showNotes, false);
            if (supplementary == null)
            {
                return;
            }

            supplementary.LocationF = new PointF(0f, 14f);

            // KeepTogether keeps the supplementary table from being split across pages. The band
            // is 20 taller than the table, which starts at y 14.
            var groupFooter = new GroupFooterBand
            {
                HeightF = supplementary.HeightF + 20f,
                KeepTogether = true,
                PrintAtBottom = false
            };

            groupFooter.Controls.Add(supplementary);
            report.Bands.Add(groupFooter);
        }

        /// <summary>
        /// Puts every supplementary block into one XRTable, as rows of differing cell counts: gaps,
        /// titles, matrices and text boxes. It returns null when there are no blocks or none
        /// produced a row.
        /// </summary>
        private XRTable BuildSupplementaryTable(DataTable source, float pageWidth, bool official, bool showNotes, bool compact)
        {
            var blocks = DisclosureSupplementaryBlocks.For(source, showNotes);
            if (blocks.Count == 0)
            {
                return null;
            }

            // A source flagged IsPreviousYear prints its text blocks even when notes are hidden.
            bool previousYear = source != null && source.ExtendedProperties.ContainsKey("IsPreviousYear") && Convert.ToBoolean(source.ExtendedProperties["IsPreviousYear"]);
            float rowHeight = compact ? (official ? 21f : 21.5f) : (official ? 24f : 25f);

            var table = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), compact ? (official ? 8.2f : 8.2f) : (official ? 8.5f : 8.6f)),
                Borders = BorderSide.None,
                RightToLeft = RightToLeft.No
            };

            float supplementaryBodyHeight = 0f;
            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                if (i > 0)
                {
                    // Each block after the first is preceded by an empty gap row: 7 in compact
                    // mode, 12 otherwise.
                    supplementaryBodyHeight += AddSupplementaryGap(table, pageWidth, compact ? 7f : 12f);
                }

                // Compact mode keeps titles only for table blocks. Full mode gives every block its
                // title row when the title is not blank.
                if (!compact || block.IsTable)
                {
                    supplementaryBodyHeight += AddSupplementaryTitle(table, pageWidth, block.Title, official, rowHeight);
                }

                if (block.IsTable)
                {
                    supplementaryBodyHeight += AddSupplementaryMatrix(table, block, pageWidth, official, rowHeight);
                    if (showNotes && !string.IsNullOrWhiteSpace(block.FootNote))
                    {
                        supplementaryBodyHeight += AddSupplementaryText(table, block.FootNote, pageWidth, official, true, compact);
                    }
                }
                else if ((showNotes | previousYear) && !string.IsNullOrWhiteSpace(block.Text))
                {
                    // In compact mode, a text block whose title does not already appear in its
                    // text gets UiStrings.dOQ() prefixed to it.
                    string supplementaryText = compact && !string.IsNullOrWhiteSpace(block.Title) && block.Text.IndexOf(block.Title, StringComparison.Ordinal) < 0
                        ? UiStrings.dOQ() + block.Text
                        : block.Text;
                    supplementaryBodyHeight += AddSupplementaryText(table, supplementaryText, pageWidth, official, false, compact);
                }
            }

            // When every block was skipped, for example text blocks with notes hidden and no
            // previous-year flag, no table is returned.
            if (table.Rows.Count == 0)
            {
                return null;
            }

            // Rows have no single shared height, so the table is sized to the sum the helpers
            // returned.
            table.SizeF = new SizeF(pageWidth, supplementaryBodyHeight);
            ReverseTable(table);
            return table;
        }

        /// <summary>
        /// Adds an empty, borderless full-width row of the given height and returns that height for
        /// the running total.
        /// </summary>
        private static float AddSupplementaryGap(XRTable table, float pageWidth, float height)
        {
            var row = new XRTableRow { HeightF = height };
            row.Cells.Add(new XRTableCell
            {
                WidthF = pageWidth,
                Text = string.Empty,
                Borders = BorderSide.None
            });
            table.Rows.Add(row);
            return height;
        }

        /// <summary>
        /// Adds a bold underlined title row 4 taller than the base height. A blank title adds
        /// nothing and returns 0.
        /// </summary>
        private static float AddSupplementaryTitle(XRTable table, float pageWidth, string text, bool official, float height)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0f;
            }

            var row = new XRTableRow { HeightF = height + 4f };
            row.Cells.Add(new XRTableCell
            {
                WidthF = pageWidth,
                Text = text,
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 10.2f : 10f, DXFontStyle.Bold),
                ForeColor = official ? Color.Black : DaqiqAnalyticalReportStyle.Primary,
                TextAlignment = TextAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                Borders = BorderSide.Bottom,
                BorderWidth = official ? 1f : 1.3f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.Primary,
                Padding = new PaddingInfo(5, 5, 2, 2)
            });

            table.Rows.Add(row);
            return row.HeightF;
        }

        /// <summary>
        /// Adds one wrapped text row and returns its estimated height. Notes use a small italic
        /// font with no border; body text sits in a tinted, bordered box.
        /// </summary>
        private static float AddSupplementaryText(XRTable table, string text, float pageWidth, bool official, bool isNote, bool compact = false)
        {
            float fontSize = isNote ? (official ? 8f : 7.8f) : compact ? (official ? 8.3f : 8.2f) : (official ? 8.9f : 8.7f);
            // 20 is kept back for padding when counting lines. Example: official full text at 8.9
            // on a 747 page, 727 wide, fits about 120 characters per line; 300 characters take 3
            // lines, giving 3×14.1+14 = 56.3.
            int lineCount = EstimateWrappedLineCount(text, pageWidth - 20f, fontSize);
            float lineHeight = compact ? fontSize + 4.3f : fontSize + 5.2f;
            float rowHeight = lineCount * lineHeight + (isNote ? 6f : compact ? 10f : 14f);
            var row = new XRTableRow { HeightF = rowHeight };
            var cell = new XRTableCell
            {
                WidthF = pageWidth,
                Text = text,
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), fontSize, isNote ? DXFontStyle.Italic : DXFontStyle.Regular),
                ForeColor = isNote ? Color.FromArgb(85, 85, 85) : Color.FromArgb(22, 28, 36),
                BackColor = isNote ? Color.White : (official ? Color.FromArgb(251, 252, 253) : Color.FromArgb(248, 250, 252)),
                TextAlignment = TextAlignment.TopLeft,
                RightToLeft = RightToLeft.Yes,
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                Borders = isNote ? BorderSide.None : BorderSide.All,
                BorderWidth = isNote ? 0f : 0.7f,
                BorderColor = official ? Color.FromArgb(145, 152, 161) : DaqiqAnalyticalReportStyle.RowLine,
                Padding = isNote ? new PaddingInfo(6, 6, 2, 2) : compact ? new PaddingInfo(8, 8, 4, 4) : new PaddingInfo(10, 10, 6, 6)
            };
            row.Cells.Add(cell);
            table.Rows.Add(row);
            return rowHeight;
        }

        /// <summary>
        /// Adds a supplementary matrix: a header row, then one row per block row with an optional
        /// guide number, an indented caption and the formatted amounts. It returns the summed
        /// heights.
        /// </summary>
        private float AddSupplementaryMatrix(XRTable table, DisclosureSupplementaryBlock block, float pageWidth, bool official, float minRowHeight)
        {
            string family = official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily();
            bool withGuide = block.Rows.Any(row => !string.IsNullOrWhiteSpace(row.GuideNo));
            int solutionColumns = block.Columns.Count;
            float guideWidth = withGuide ? pageWidth * 0.1f : 0f;
            // Amount columns get at most 16% of the width each while the caption keeps at least
            // 26%. Example, 747 wide and no guide: 3 columns get 119.5 each; 6 columns get
            // (747−194.2)/6 ≈ 92.1, leaving the caption 194.2.
            float amountColumnWidth = Math.Min(pageWidth * 0.16f, (pageWidth - guideWidth - pageWidth * 0.26f) / solutionColumns);
            // With no amount columns, the infinite ratio loses to the 16% cap in Math.Min, zero
            // columns use none of it, and the caption spans the full width.
            float labelWidth = pageWidth - guideWidth - (amountColumnWidth * solutionColumns);
            float bodyHeight = 0f;

            int headerLines = 1;
            foreach (DisclosureSupplementaryColumn col in block.Columns)
            {
                headerLines = Math.Max(headerLines, EstimateWrappedLineCount(col.Caption, amountColumnWidth - 6f, official ? 8.6f : 8.4f));
            }
            // The header is as tall as the most-wrapped caption, at 13.5 per line plus 10, and
            // never below minRowHeight. Two lines give 37.
            float headerHeight = Math.Max(minRowHeight, headerLines * 13.5f + 10f);

            var headerRow = new XRTableRow { HeightF = headerHeight };
            if (withGuide)
            {
                headerRow.Cells.Add(BuildSupplementaryMatrixCell(block.GuideCaption, guideWidth, official, true, TextAlignment.MiddleCenter, true));
            }
            headerRow.Cells.Add(BuildSupplementaryMatrixCell(block.DescriptionCaption, labelWidth, official, true, TextAlignment.MiddleLeft, true));
            foreach (DisclosureSupplementaryColumn col in block.Columns)
            {
                headerRow.Cells.Add(BuildSupplementaryMatrixCell(col.Caption, amountColumnWidth, official, true, TextAlignment.MiddleCenter, true));
            }

            table.Rows.Add(headerRow);
            bodyHeight += headerHeight;

            foreach (DisclosureSupplementaryRow row in block.Rows)
            {
                bool bold = row.IsTotal || row.IsBold;

                string caption = DisclosureSupplementaryBlocks.RowCaption(row);
                // Height is estimated from the caption before indentation is added, using the same
                // three-line-capped estimator as the compact tables.
                float estimatedLabelHeight = Math.Max(minRowHeight, EstimateWrappedTextHeight(caption, labelWidth, official, minRowHeight));
                if (row.Level > 0)
                {
                    // Nested rows are indented with two non-breaking spaces per level, capped at
                    // level 3, so six spaces at most.
                    caption = new string('\u00A0', Math.Min(row.Level, 3) * 2) + caption;
                }
                var printedRow = new XRTableRow { HeightF = estimatedLabelHeight };
                if (withGuide)
                {
                    printedRow.Cells.Add(BuildSupplementaryMatrixCell(row.GuideNo, guideWidth, official, bold, row.IsTotal, TextAlignment.MiddleCenter, false));
                }
                printedRow.Cells.Add(BuildSupplementaryMatrixCell(caption, labelWidth, official, bold, row.IsTotal, TextAlignment.MiddleLeft, true));
                for (int col = 0; col < solutionColumns; col++)
                {
                    var amountCell = BuildSupplementaryMatrixCell(
                        DisclosureSupplementaryBlocks.CellText(row, col, v => ArabicReportLayoutHelper.FormatSmartAmount(v, true, true, -1)),
                        amountColumnWidth, official, bold, row.IsTotal, TextAlignment.MiddleRight, false);
                    ArabicReportLayoutHelper.ApplyAmountCellNoWrap(amountCell);
                    amountCell.Font = new DXFont(family, official ? 8.4f : 8.2f, bold ? DXFontStyle.Bold : DXFontStyle.Regular);
                    printedRow.Cells.Add(amountCell);
                }

                table.Rows.Add(printedRow);
                bodyHeight += estimatedLabelHeight;
            }

            return bodyHeight;
        }

        /// <summary>
        /// Header-cell overload. It always uses a bold font whatever bold is passed, and takes
        /// official or analytical header colours and borders.
        /// </summary>
        private static XRTableCell BuildSupplementaryMatrixCell(string text, float width, bool official, bool bold, TextAlignment alignment, bool rightToLeft)
        {
            var cell = new XRTableCell
            {
                WidthF = width,
                Text = text ?? string.Empty,
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8.6f : 8.4f, DXFontStyle.Bold),
                TextAlignment = alignment,
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No,
                Padding = new PaddingInfo(3, 3, 2, 2)
            };
            if (official)
            {
                cell.BackColor = Color.White;
                cell.ForeColor = Color.Black;
                cell.Borders = BorderSide.Bottom;
                cell.BorderWidth = 1f;
                cell.BorderColor = Color.Black;
            }
            else
            {
                cell.BackColor = DaqiqAnalyticalReportStyle.HeaderBack;
                cell.ForeColor = DaqiqAnalyticalReportStyle.HeaderFore;
                cell.Borders = BorderSide.All;
                cell.BorderWidth = 0.8f;
                cell.BorderColor = DaqiqAnalyticalReportStyle.HeaderBorder;
            }
            return cell;
        }

        /// <summary>
        /// Body-cell overload. wrap switches multi-line growth and right-to-left text together, and
        /// total rows get heavier rules.
        /// </summary>
        private static XRTableCell BuildSupplementaryMatrixCell(string text, float width, bool official, bool bold, bool isTotal, TextAlignment alignment, bool wrap)
        {
            Color rowBack = isTotal ? DaqiqAnalyticalReportStyle.TotalBack : bold ? DaqiqAnalyticalReportStyle.BoldBack : Color.White;
            var cell = new XRTableCell
            {
                WidthF = width,
                Text = text ?? string.Empty,
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 8.5f : 8.6f, bold ? DXFontStyle.Bold : DXFontStyle.Regular),
                TextAlignment = alignment,
                Multiline = wrap,
                WordWrap = wrap,
                CanGrow = wrap,
                RightToLeft = wrap ? RightToLeft.Yes : RightToLeft.No,
                Padding = new PaddingInfo(4, 4, 2, 2),
                ForeColor = Color.Black,
                BackColor = official ? Color.White : rowBack
            };
            if (official)
            {
                cell.Borders = BorderSide.Bottom;
                cell.BorderWidth = isTotal ? 1.2f : 0.6f;
                cell.BorderColor = Color.Black;
            }
            else
            {
                cell.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
                cell.BorderWidth = isTotal ? 1f : 0.7f;
                cell.BorderColor = isTotal ? DaqiqAnalyticalReportStyle.TotalBorder : DaqiqAnalyticalReportStyle.RowLine;
            }
            return cell;
        }

        /// <summary>
        /// Estimates wrapped line count from characters at 0.68 × font size each, with at least 6
        /// characters per line. The result is clamped to 1–14 lines; blank text or width ≤ 1
        /// returns 1.
        /// </summary>
        private static int EstimateWrappedLineCount(string text, float width, float fontSize)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0 || width <= 1f)
            {
                return 1;
            }

            float charsPerLine = Math.Max(6f, width / (fontSize * 0.68f));
            int lines = (int)Math.Ceiling(text.Length / charsPerLine);
            return Math.Max(1, Math.Min(lines, 14));
        }

        /// <summary>
        /// Decides which definition columns print and in what order. Each kept column gets a
        /// PrintColN name, and a fixed four-column set is returned when nothing qualifies.
        /// </summary>
        private List<PrintColumn> BuildPrintColumns(DisclosureDefinition definition, DataTable source, bool hideZeroColumns, bool officialTemplate = false, bool? hasComparison = null)
        {
            // A null hint means the comparison is assumed. Example: hint null and IsFirstYear true
            // gives no comparison. Hint true with IsFirstYear keeps it, unless PreviousPeriodStyle
            // is "Unavailable".
            bool dynamicHasComparison = hasComparison ?? true;
            if (source != null)
            {
                if (source.ExtendedProperties.ContainsKey("PreviousPeriodStyle") && string.Equals(Convert.ToString(source.ExtendedProperties["PreviousPeriodStyle"]), "Unavailable", StringComparison.OrdinalIgnoreCase))
                {
                    dynamicHasComparison = false;
                }
                else if (source.ExtendedProperties.ContainsKey("IsFirstYear") && Convert.ToBoolean(source.ExtendedProperties["IsFirstYear"]))
                {
                    if (!hasComparison.HasValue || !hasComparison.Value)
                    {
                        dynamicHasComparison = false;
                    }
                }
            }

            var columns = (definition?.GetEffectiveColumns() ?? new List<DisclosureColumnDefinition>())
                .Where(column =>
                {
                    // Button columns, columns hidden from print, columns without a field name, and
                    // fields the source marks with a HideColumn_ property never print.
                    if (column == null || column.IsButtonColumn || !column.VisibleInPrint || string.IsNullOrWhiteSpace(column.FieldName))
                    {
                        return false;
                    }

                    if (source != null && source.ExtendedProperties.ContainsKey("HideColumn_" + column.FieldName))
                    {
                        return false;
                    }

                    string f = column.FieldName.Trim();
                    // Without a comparison, the previous-year amount, debit and credit columns are
                    // all removed.
                    if (!dynamicHasComparison)
                    {
                        if (string.Equals(f, "PreviousYearAmount", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(f, "PreviousYearDebit", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(f, "PreviousYearCredit", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    // The official template never shows previous-year debit and credit, even with
                    // a comparison.
                    if (officialTemplate)
                    {
                        if (string.Equals(f, "PreviousYearDebit", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(f, "PreviousYearCredit", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    return true;
                })
                .OrderBy(column => column.VisibleIndex)
                .Select((column, index) => new PrintColumn
                {
                    Definition = column,
                    PrintFieldName = string.Format("PrintCol{0}", index)
                })
                .ToList();
            // PrintColN names were assigned before this step, so hiding all-zero columns can leave
            // gaps such as PrintCol0, PrintCol2. Trailing columns are then moved to the end,
            // keeping VisibleIndex order within each group.
            columns = columns
                .Where(column => !hideZeroColumns || !HasOnlyZeroValues(column.Definition, source))
                .OrderBy(column => IsPrintTrailingColumn(column.Definition) ? 1 : 0)
                .ThenBy(column => column.Definition.VisibleIndex)
                .ToList();
            if (columns.Count > 0)
            {
                return columns;
            }

            // Fallback when no column survives: activity, region, current and previous amount,
            // named PrintCol0–3.
            return new List<PrintColumn>
            {
                new PrintColumn
                {
                    Definition = new DisclosureColumnDefinition { FieldName = "ActivityName", Caption = "النشاط", DataType = DisclosureColumnDataType.Text, Align = DisclosureColumnAlign.Center, VisibleIndex = 0, Width = 100 },
                    PrintFieldName = "PrintCol0"
                },
                new PrintColumn
                {
                    Definition = new DisclosureColumnDefinition { FieldName = "Region", Caption = "المنطقة", DataType = DisclosureColumnDataType.Text, Align = DisclosureColumnAlign.Near, VisibleIndex = 1, Width = 350 },
                    PrintFieldName = "PrintCol1"
                },
                new PrintColumn
                {
                    Definition = new DisclosureColumnDefinition { FieldName = "CurrentYearAmount", Caption = "القيمة الحالية", DataType = DisclosureColumnDataType.Amount, Align = DisclosureColumnAlign.Far, VisibleIndex = 2, Width = 140, FormatString = "N2" },
                    PrintFieldName = "PrintCol2"
                },
                new PrintColumn
                {
                    Definition = new DisclosureColumnDefinition { FieldName = "PreviousYearAmount", Caption = "القيمة السابقة", DataType = DisclosureColumnDataType.Amount, Align = DisclosureColumnAlign.Far, VisibleIndex = 3, Width = 140, FormatString = "N2" },
                    PrintFieldName = "PrintCol3"
                }
            };
        }

        /// <summary>
        /// Creates a string-only copy of the source. Every cell is pre-formatted by
        /// GetDisplayValue, and Nature, IsTotal and IsBold columns are added for row styling.
        /// </summary>
        private DataTable BuildPrintTable(DisclosureDefinition definition, DataTable source, List<PrintColumn> columns, bool officialTemplate)
        {
            var printTable = new DataTable(officialTemplate ? "DisclosurePrintOfficial" : "DisclosurePrint");
            foreach (var mapping in columns)
            {
                printTable.Columns.Add(mapping.PrintFieldName, typeof(string));
            }

            printTable.Columns.Add("Nature", typeof(string));
            printTable.Columns.Add("IsTotal", typeof(bool));
            printTable.Columns.Add("IsBold", typeof(bool));

            if (source == null)
            {
                return printTable;
            }

            foreach (DataRow row in source.Rows)
            {
                var printRow = printTable.NewRow();
                string nature = source.Columns.Contains("Nature")
                    ? Convert.ToString(row["Nature"]) ?? UiStrings.EmptyValueText()
                    : UiStrings.EmptyValueText();
                bool isTotal = source.Columns.Contains("IsTotal") && row["IsTotal"] != DBNull.Value && Convert.ToBoolean(row["IsTotal"]);
                bool isBold = source.Columns.Contains("IsBold") && row["IsBold"] != DBNull.Value && Convert.ToBoolean(row["IsBold"]);
                // Rows not already flagged bold become bold when their Nature is one of several
                // fixed values or UiStrings.DfG(). IsTotal is taken only from the source flag.
                if (!isBold)
                {
                    isBold = nature == "سابقة" ||
                             nature == "نهاية الفترة" ||
                             nature == "إجمالي" ||
                             nature == UiStrings.DfG();
                }

                foreach (var mapping in columns)
                {
                    printRow[mapping.PrintFieldName] = GetDisplayValue(row, mapping.Definition);
                }

                printRow["Nature"] = nature;
                printRow["IsTotal"] = isTotal;
                printRow["IsBold"] = isBold;

                printTable.Rows.Add(printRow);
            }

            return printTable;
        }

        /// <summary>
        /// Formats one cell as display text according to the column's data type. Missing
        /// definitions, field names, columns or values all give the empty value text.
        /// </summary>
        private string GetDisplayValue(DataRow row, DisclosureColumnDefinition definition)
        {
            if (row == null || definition == null)
            {
                return UiStrings.EmptyValueText();
            }

            string displayFieldName = definition.FieldName ?? UiStrings.EmptyValueText();
            if (string.IsNullOrWhiteSpace(displayFieldName))
            {
                return UiStrings.EmptyValueText();
            }

            // Region and the UiStrings.DOB() field stand in for each other, so a definition naming
            // either still finds data stored under the other.
            if (!row.Table.Columns.Contains(displayFieldName))
            {
                if (string.Equals(displayFieldName, "Region", StringComparison.OrdinalIgnoreCase) && row.Table.Columns.Contains(UiStrings.DOB()))
                {
                    displayFieldName = UiStrings.DOB();
                }
                else if (string.Equals(displayFieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase) && row.Table.Columns.Contains("Region"))
                {
                    displayFieldName = "Region";
                }
                else
                {
                    return UiStrings.EmptyValueText();
                }
            }

            object value = row[displayFieldName];
            if (value == DBNull.Value || value == null)
            {
                return UiStrings.EmptyValueText();
            }

            // Types other than amount, percentage, integer and date are printed with
            // Convert.ToString.
            switch (definition.DataType)
            {
                case DisclosureColumnDataType.Amount:
                    return FormatAmount(value, definition.FormatString);
                case DisclosureColumnDataType.Percentage:
                    return FormatPercent(value, definition.FormatString);
                case DisclosureColumnDataType.Integer:
                    return FormatInteger(value);
                case DisclosureColumnDataType.Date:
                    return FormatDateValue(value);
                default:
                    return Convert.ToString(value) ?? UiStrings.EmptyValueText();
            }
        }

        /// <summary>
        /// Returns true only for a numeric column whose every row is zero or unparseable. Null
        /// inputs, empty sources, non-numeric types and columns missing from the source are never
        /// hidden.
        /// </summary>
        private static bool HasOnlyZeroValues(DisclosureColumnDefinition definition, DataTable source)
        {
            if (definition == null || source == null || source.Rows.Count == 0)
            {
                return false;
            }

            if (definition.DataType != DisclosureColumnDataType.Amount &&
                definition.DataType != DisclosureColumnDataType.Percentage &&
                definition.DataType != DisclosureColumnDataType.Integer)
            {
                return false;
            }

            string fieldName = definition.FieldName ?? UiStrings.EmptyValueText();
            if (string.IsNullOrWhiteSpace(fieldName) || !source.Columns.Contains(fieldName))
            {
                return false;
            }

            // The three main amount columns are never hidden, even when all their values are zero.
            if (string.Equals(fieldName, "CurrentYearAmount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fieldName, "BilateralAmount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fieldName, "PreviousYearAmount", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A five-character field starting with "FY" is checked against the column named by its
            // first two characters plus "Amount", when that column exists.
            if (fieldName.Length == 5 && fieldName.StartsWith("FY", StringComparison.OrdinalIgnoreCase))
            {
                string amountFieldName = fieldName.Substring(0, 2) + "Amount";
                if (source.Columns.Contains(amountFieldName))
                {
                    fieldName = amountFieldName;
                }
            }

            foreach (DataRow row in source.Rows)
            {
                decimal value;
                // A value counts as non-zero only if it parses as a decimal with magnitude above
                // 0.005. For example, 0.004 still allows hiding, and 0.01 prevents it.
                if (row[fieldName] != DBNull.Value &&
                    row[fieldName] != null &&
                    decimal.TryParse(Convert.ToString(row[fieldName]), out value) &&
                    Math.Abs(value) > 0.005m)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts numeric columns and measures the longest source text, then leaves the landscape
        /// decision to ShouldUseSmartLandscape.
        /// </summary>
        private static bool PrefersLandscape(List<PrintColumn> columns, DataTable source = null)
        {
            if (columns == null)
            {
                return false;
            }

            int numericColumnsCount = columns.Count(column => column?.Definition != null
                && (column.Definition.DataType == DisclosureColumnDataType.Amount
                    || column.Definition.DataType == DisclosureColumnDataType.Percentage
                    || column.Definition.DataType == DisclosureColumnDataType.Integer));
            int maxTextLength = GetMaxTextLength(source);
            return ArabicReportLayoutHelper.ShouldUseSmartLandscape(columns.Count, numericColumnsCount, maxTextLength);
        }

        /// <summary>
        /// Returns the longest trimmed text across all source columns except the flag and button
        /// columns, capped at 80; the scan stops as soon as 80 is reached.
        /// </summary>
        private static int GetMaxTextLength(DataTable source)
        {
            if (source == null || source.Rows.Count == 0)
            {
                return 0;
            }

            int maxLength = 0;
            foreach (DataColumn column in source.Columns)
            {
                if (column == null)
                {
                    continue;
                }

                string columnName = column.ColumnName ?? UiStrings.EmptyValueText();
                if (string.Equals(columnName, "IsBold", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(columnName, "IsTotal", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(columnName, "Nature", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(columnName, "ButtonText", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (DataRow row in source.Rows)
                {
                    // Line breaks are replaced by the field separator, so multi-line values count
                    // as one line.
                    string val = (Convert.ToString(row[column]) ?? UiStrings.EmptyValueText()).Replace("\r\n", UiStrings.FieldSeparator()).Replace("\n", UiStrings.FieldSeparator()).Trim();
                    if (val.Length > maxLength)
                    {
                        maxLength = val.Length;
                    }

                    if (maxLength >= 80)
                    {
                        return 80;
                    }
                }
            }
            return maxLength;
        }

        /// <summary>
        /// All three numeric formatters parse the value's text with the current culture and return
        /// the empty value text when parsing fails.
        /// </summary>
        private string FormatAmount(object value, string formatString)
        {
            decimal decimalValue;
            if (!decimal.TryParse(Convert.ToString(value), out decimalValue))
            {
                return UiStrings.EmptyValueText();
            }

            return ArabicReportLayoutHelper.FormatSmartAmount(decimalValue, true, true, -1);
        }

        private string FormatPercent(object value, string formatString)
        {
            decimal decimalValue;
            if (!decimal.TryParse(Convert.ToString(value), out decimalValue))
            {
                return UiStrings.EmptyValueText();
            }

            return ArabicReportLayoutHelper.FormatSmartPercent(decimalValue, true, 2);
        }

        private string FormatInteger(object value)
        {
            decimal decimalValue;
            if (!decimal.TryParse(Convert.ToString(value), out decimalValue))
            {
                return UiStrings.EmptyValueText();
            }

            return ArabicReportLayoutHelper.FormatSmartAmount(decimalValue, true, true, 0);
        }

        /// <summary>
        /// Dates are printed as dd-MM-yyyy with the invariant culture, whatever the current
        /// culture.
        /// </summary>
        private string FormatDateValue(object value)
        {
            DateTime dateValue;
            if (!DateTime.TryParse(Convert.ToString(value), out dateValue))
            {
                return UiStrings.EmptyValueText();
            }

            return dateValue.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Computes one width per column, summing to pageWidth. Content-based weights are passed to
        /// AllocateColumnWidths, and width caps and final scaling follow.
        /// </summary>
        private float[] CalculatePrintColumnWidths(List<PrintColumn> columns, float pageWidth, bool officialTemplate, DataTable source = null)
        {
            if (columns == null || columns.Count == 0)
            {
                return Array.Empty<float>();
            }

            var legacyWeights = new List<float>();
            int numericColumnsCount = columns.Count(column => IsNumericColumn(column?.Definition));
            foreach (var column in columns)
            {
                string fieldName = column.Definition.FieldName ?? UiStrings.EmptyValueText();
                string caption = (column.Definition.FieldName + UiStrings.FieldSeparator() + column.Definition.Caption).Trim();
                float weight;
                // Activity columns get a fixed weight; region and UiStrings.DOB() columns are
                // weighted by content length.
                if (string.Equals(fieldName, "ActivityName", StringComparison.OrdinalIgnoreCase))
                {
                    weight = officialTemplate ? 0.68f : 0.64f;
                }
                else if (string.Equals(fieldName, "Region", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(fieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase))
                {
                    weight = GetContentColumnWeight(column, source, officialTemplate, columns.Count);
                }
                else
                {
                    switch (column.Definition.DataType)
                    {
                        case DisclosureColumnDataType.Amount:
                        case DisclosureColumnDataType.Integer:
                            weight = GetNumericColumnWeight(column, source, officialTemplate, numericColumnsCount);
                            break;
                        case DisclosureColumnDataType.Percentage:
                            weight = GetPercentageColumnWeight(column, source, officialTemplate);
                            break;
                        default:
                            // Other non-numeric columns use 72% of the content weight, kept within
                            // 0.85–1.35.
                            weight = Math.Max(0.85f, Math.Min(1.35f, GetContentColumnWeight(column, source, officialTemplate, columns.Count) * 0.72f));
                            break;
                    }
                }

                // A design Width acts as a minimum weight for non-text columns. Width 140 means at
                // least 1.4.
                if (column.Definition.Width > 0 && !ArabicReportLayoutHelper.IsTextField(caption))
                {
                    float weightedDesignWidth = column.Definition.Width / 100f;
                    weight = Math.Max(weight, weightedDesignWidth);
                }

                legacyWeights.Add(weight);
            }

            var weightedWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                columns.Select(x => (x.Definition.FieldName + UiStrings.FieldSeparator() + x.Definition.Caption).Trim()).ToArray(),
                legacyWeights.ToArray(),
                pageWidth);

            return EnforceWidthLimits(columns, weightedWidths, pageWidth);
        }

        /// <summary>
        /// Caps description columns at 78 and indicator columns at 62, and gives the excess evenly
        /// to text columns, or else to uncapped columns. Example: [100 description, 200 text, 150
        /// amount] becomes [78, 222, 150].
        /// </summary>
        private static float[] EnforceWidthLimits(List<PrintColumn> columns, float[] widths, float pageWidth)
        {
            // If the lists do not line up or are empty, the widths are returned unchanged and
            // unscaled.
            if (columns == null || widths == null || columns.Count != widths.Length || widths.Length == 0)
            {
                return widths ?? new float[0];
            }

            float deficit = 0f;
            for (int i = 0; i < columns.Count; i++)
            {
                var def = columns[i]?.Definition;
                float columnMax = 0f;
                if (IsDescriptionColumn(def))
                {
                    columnMax = 78f;
                }
                else if (IsIndicatorColumn(def))
                {
                    columnMax = 62f;
                }

                if (columnMax > 0f && widths[i] > columnMax)
                {
                    deficit += widths[i] - columnMax;
                    widths[i] = columnMax;
                }
            }

            if (deficit <= 0f)
            {
                return NormalizeColumnWidths(widths, pageWidth);
            }

            var eligibleIndices = Enumerable.Range(0, columns.Count)
                .Where(i => IsTextColumn(columns[i]?.Definition))
                .ToList();

            if (eligibleIndices.Count == 0)
            {
                eligibleIndices = Enumerable.Range(0, columns.Count)
                    .Where(i => !IsDescriptionColumn(columns[i]?.Definition) && !IsIndicatorColumn(columns[i]?.Definition))
                    .ToList();
            }

            if (eligibleIndices.Count == 0)
            {
                return NormalizeColumnWidths(widths, pageWidth);
            }

            float give = deficit / eligibleIndices.Count;
            foreach (int idx in eligibleIndices)
            {
                widths[idx] += give;
            }

            return NormalizeColumnWidths(widths, pageWidth);
        }

        /// <summary>
        /// Scales all widths by the same factor so they sum to pageWidth. Empty, zero-total or
        /// non-positive page inputs are returned as they are.
        /// </summary>
        private static float[] NormalizeColumnWidths(float[] widths, float pageWidth)
        {
            float total = widths != null ? widths.Sum() : 0f;
            if (widths == null || widths.Length == 0 || total <= 0f || pageWidth <= 0f)
            {
                return widths ?? new float[0];
            }

            float scale = pageWidth / total;
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] *= scale;
            }

            return widths;
        }

        /// <summary>
        /// A column is a description when its field is ActivityName or its caption contains the
        /// Arabic activity word.
        /// </summary>
        private static bool IsDescriptionColumn(DisclosureColumnDefinition definition)
        {
            string fieldName = definition?.FieldName ?? UiStrings.EmptyValueText();
            string caption = definition?.Caption ?? UiStrings.EmptyValueText();
            return string.Equals(fieldName, "ActivityName", StringComparison.OrdinalIgnoreCase) ||
                   caption.Contains("النشاط");
        }

        /// <summary>
        /// A column is text when its field is Region or UiStrings.DOB(), or its caption contains
        /// the Arabic region word or UiStrings.dOr().
        /// </summary>
        private static bool IsTextColumn(DisclosureColumnDefinition definition)
        {
            string fieldName = definition?.FieldName ?? UiStrings.EmptyValueText();
            string caption = definition?.Caption ?? UiStrings.EmptyValueText();
            return string.Equals(fieldName, "Region", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase) ||
                   caption.Contains("المنطقة") ||
                   caption.Contains(UiStrings.dOr());
        }

        /// <summary>
        /// Percentages, captions with the Arabic words for ratio or coefficient, and field names
        /// containing "Ratio" count as indicator columns.
        /// </summary>
        private static bool IsIndicatorColumn(DisclosureColumnDefinition definition)
        {
            string caption = definition?.Caption ?? UiStrings.EmptyValueText();
            string fieldName = definition?.FieldName ?? UiStrings.EmptyValueText();
            return definition?.DataType == DisclosureColumnDataType.Percentage ||
                   caption.Contains("النسبة") ||
                   caption.Contains("معامل") ||
                   fieldName.IndexOf("Ratio", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsNumericColumn(DisclosureColumnDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            return definition.DataType == DisclosureColumnDataType.Amount ||
                   definition.DataType == DisclosureColumnDataType.Percentage ||
                   definition.DataType == DisclosureColumnDataType.Integer ||
                   ArabicReportLayoutHelper.IsAmountField(definition.FieldName + UiStrings.FieldSeparator() + definition.Caption);
        }

        /// <summary>
        /// Maps content length, capped at 90, to a weight band: ≤10, ≤22, ≤38, ≤58, then the widest
        /// band.
        /// </summary>
        private float GetContentColumnWeight(PrintColumn mapping, DataTable source, bool officialTemplate, int columnsCount)
        {
            int contentLength = GetColumnContentLength(mapping, source, 90);
            if (contentLength <= 10)
            {
                return officialTemplate ? 0.72f : 0.68f;
            }
            if (contentLength <= 22)
            {
                return officialTemplate ? 0.95f : 0.88f;
            }
            if (contentLength <= 38)
            {
                return officialTemplate ? 1.25f : 1.12f;
            }
            if (contentLength <= 58)
            {
                return officialTemplate ? 1.55f : 1.38f;
            }

            // The widest band is limited both by column count and by template. Official with 5
            // columns gives min(2.25, 2.15) = 2.15; analytical with 8 gives min(1.9, 1.95) = 1.9.
            return Math.Min(columnsCount > 6 ? 1.9f : 2.25f, officialTemplate ? 2.15f : 1.95f);
        }

        /// <summary>
        /// Starts at 1.18 (official) or 1.08 and adds steps for long values, plus 0.12 when there
        /// are seven or more numeric columns. Example: official, length 19, 4 numeric gives
        /// 1.18+0.15+0.18 = 1.51.
        /// </summary>
        private float GetNumericColumnWeight(PrintColumn mapping, DataTable source, bool officialTemplate, int numericColumnsCount)
        {
            int contentLength = GetColumnContentLength(mapping, source, 24);
            float weight = officialTemplate ? 1.18f : 1.08f;
            if (contentLength >= 15)
            {
                weight += 0.15f;
            }
            if (contentLength >= 18)
            {
                weight += 0.18f;
            }
            if (contentLength >= 21)
            {
                weight += 0.20f;
            }
            if (numericColumnsCount >= 7)
            {
                weight += 0.12f;
            }
            if (mapping?.Definition?.DataType == DisclosureColumnDataType.Percentage)
            {
                weight = Math.Max(0.82f, weight - 0.2f);
            }

            return Math.Min(weight, officialTemplate ? 1.75f : 1.6f);
        }

        /// <summary>
        /// Percentages start narrow at 0.58 or 0.54 and grow by 0.08 at lengths 8 and 12, within
        /// the template cap.
        /// </summary>
        private float GetPercentageColumnWeight(PrintColumn mapping, DataTable source, bool officialTemplate)
        {
            int contentLength = GetColumnContentLength(mapping, source, 16);
            float weight = officialTemplate ? 0.58f : 0.54f;
            if (contentLength >= 8)
            {
                weight += 0.08f;
            }
            if (contentLength >= 12)
            {
                weight += 0.08f;
            }

            return Math.Min(weight, officialTemplate ? 0.82f : 0.76f);
        }

        /// <summary>
        /// Returns the longest of the caption and all formatted values, after joining line breaks,
        /// stopping as soon as maxLength is reached.
        /// </summary>
        private int GetColumnContentLength(PrintColumn mapping, DataTable source, int maxLength)
        {
            if (mapping?.Definition == null)
            {
                return 0;
            }

            int bestLength = (mapping.Definition.Caption ?? mapping.Definition.FieldName ?? UiStrings.EmptyValueText()).Replace("\r\n", UiStrings.FieldSeparator()).Replace("\n", UiStrings.FieldSeparator()).Trim().Length;
            if (source == null)
            {
                return Math.Min(bestLength, maxLength);
            }

            foreach (DataRow row in source.Rows)
            {
                string value = GetDisplayValue(row, mapping.Definition) ?? UiStrings.EmptyValueText();
                value = value.Replace("\r\n", UiStrings.FieldSeparator()).Replace("\n", UiStrings.FieldSeparator()).Trim();
                if (value.Length > bestLength)
                {
                    bestLength = value.Length;
                }

                if (bestLength >= maxLength)
                {
                    return maxLength;
                }
            }

            return Math.Min(bestLength, maxLength);
        }

        /// <summary>
        /// Picks the printed header for a column. The two amount columns get date captions; other
        /// fields use any HeaderCaption_ override from the source, else their own caption.
        /// </summary>
        private string GetColumnCaption(PrintColumn mapping, DateTime currentAsOfDate, DateTime? previousAsOfDate, bool officialTemplate, bool isCurrentYearFirstYear, DataTable source)
        {
            string field = mapping.Definition.FieldName ?? UiStrings.EmptyValueText();
            string caption = mapping.Definition.Caption ?? field;

            if (string.Equals(field, "CurrentYearAmount", StringComparison.OrdinalIgnoreCase))
            {
                // Official puts the date and the currency name together through ComposeLabel.
                // Analytical adds the date on a second line, which makes compact headers two lines
                // high.
                return officialTemplate
                    ? CurrencyFormatter.ComposeLabel(DaqiqFormats.FormatDate(currentAsOfDate) ?? UiStrings.EmptyValueText(), CurrencyFormatter.ResolveDefaultCurrencyName(null))
                    : caption + "\n" + DaqiqFormats.FormatDate(currentAsOfDate);
            }

            if (string.Equals(field, "PreviousYearAmount", StringComparison.OrdinalIgnoreCase))
            {
                // In a first-year source the previous column is labelled as not available,
                // whatever date was passed.
                if (isCurrentYearFirstYear)
                {
                    return officialTemplate
                        ? CurrencyFormatter.ComposeLabel("غير متاح", CurrencyFormatter.ResolveDefaultCurrencyName(null))
                        : "غير متاح";
                }

                // The previous date is formatted as dd-MM-yyyy directly rather than through
                // DaqiqFormats; a missing date shows the not-available text.
                string columnDate = previousAsOfDate.HasValue ? previousAsOfDate.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : "غير متاح";
                return officialTemplate
                    ? CurrencyFormatter.ComposeLabel(columnDate, CurrencyFormatter.ResolveDefaultCurrencyName(null))
                    : caption + "\n" + columnDate;
            }

            if (source != null && source.ExtendedProperties.Contains("HeaderCaption_" + field))
            {
                return Convert.ToString(source.ExtendedProperties["HeaderCaption_" + field]) ?? caption;
            }

            return caption;
        }

        /// <summary>
        /// Analytical title band. Without a previous date, the subtitle keeps the "for the period
        /// from" wording followed by only the current date.
        /// </summary>
        private ReportHeaderBand BuildHeader(DisclosureDefinition definition, float pageWidth, DateTime currentAsOfDate, DateTime? previousAsOfDate)
        {
            return DaqiqAnalyticalReportStyle.BuildHeader(
                pageWidth,
                definition?.DisplayName ?? "الإفصاحات المحاسبية",
                previousAsOfDate.HasValue
                    ? "عن الفترة من " + DaqiqFormats.FormatDate(currentAsOfDate) + " إلى " + DaqiqFormats.FormatDate(previousAsOfDate, UiStrings.EmptyValueText())
                    : "عن الفترة من " + DaqiqFormats.FormatDate(currentAsOfDate),
                null,
                true);
        }

        /// <summary>
        /// Official title band with the same date wording as the compact title and the rounding
        /// subtitle.
        /// </summary>
        private ReportHeaderBand BuildOfficialHeader(DisclosureDefinition definition, float pageWidth, DateTime currentAsOfDate, DateTime? previousAsOfDate)
        {
            string dateText = previousAsOfDate.HasValue
                ? "عن الفترة من " + DaqiqFormats.FormatDate(currentAsOfDate) + " إلى " + DaqiqFormats.FormatDate(previousAsOfDate, UiStrings.EmptyValueText())
                : "لغاية " + DaqiqFormats.FormatDate(currentAsOfDate);

            return DaqiqAnalyticalReportStyle.BuildOfficialHeader(
                pageWidth,
                definition?.DisplayName ?? "الإفصاحات المحاسبية",
                dateText,
                FinancialPackageService.BuildIas151RoundingSubtitle(null, FinancialDisplayScope.CurrentDisclosureReport),
                null,
                true,
                true);
        }

        /// <summary>
        /// Repeating column header: one row whose cells match the detail cells in width and order,
        /// styled after all cells exist.
        /// </summary>
        private PageHeaderBand BuildPageHeader(float pageWidth, List<PrintColumn> columns, string[] headers, float[] columnWidths, bool official)
        {
            var band = new PageHeaderBand
            {
                HeightF = official ? 58 : 38
            };

            var headerTable = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(pageWidth, official ? 52 : 34),
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 10f : 9.2f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = RightToLeft.No
            };

            var headerRow = new XRTableRow { HeightF = official ? 52 : 34 };
            for (int index = 0; index < columns.Count; index++)
            {
                DisclosureColumnDefinition def = columns[index].Definition;
                bool textField = !(def != null && (def.DataType == DisclosureColumnDataType.Amount || def.DataType == DisclosureColumnDataType.Percentage || def.DataType == DisclosureColumnDataType.Integer))
                    && def != null
                    && ArabicReportLayoutHelper.IsTextField(def.FieldName + UiStrings.FieldSeparator() + def.Caption);
                headerRow.Cells.Add(new XRTableCell
                {
                    Text = headers[index],
                    WidthF = columnWidths[index],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(6, 6, 4, 4),
                    TextAlignment = textField ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter,
                    Multiline = true,
                    WordWrap = true
                });
            }

            headerTable.Rows.Add(headerRow);
            if (official)
            {
                headerTable.Borders = BorderSide.Bottom;
                headerTable.BorderWidth = 1f;
                headerTable.BorderColor = Color.Black;
                headerTable.BackColor = Color.White;
                headerTable.ForeColor = Color.Black;
            }
            else
            {
                DaqiqAnalyticalReportStyle.ApplyHeaderTable(headerTable, 9.2f);
            }

            ReverseTable(headerTable);
            band.Controls.Add(headerTable);
            return band;
        }

        /// <summary>
        /// Builds a single template row bound to the PrintColN fields. The report repeats it for
        /// each print-table row, and its BeforePrint handler restyles the cells for that row.
        /// </summary>
        private DetailBand BuildDetailBand(XtraReport report, float pageWidth, List<PrintColumn> columns, float[] columnWidths, bool official)
        {
            var detail = new DetailBand { HeightF = official ? 28 : 28 };
            var detailTable = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(pageWidth, official ? 28 : 28),
                Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? 10f : 8.8f),
                RightToLeft = RightToLeft.No
            };

            if (official)
            {
                detailTable.Borders = BorderSide.Bottom;
                detailTable.BorderWidth = 0.6f;
                detailTable.BorderColor = Color.Black;
            }
            else
            {
                detailTable.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
                detailTable.BorderWidth = 0.7f;
                detailTable.BorderColor = DaqiqAnalyticalReportStyle.RowLine;
            }

            var row = new XRTableRow { HeightF = official ? 28 : 28 };
            for (int index = 0; index < columns.Count; index++)
            {
                row.Cells.Add(BuildGridCell(
                    columns[index].PrintFieldName,
                    columns[index].Definition.FieldName + UiStrings.FieldSeparator() + columns[index].Definition.Caption,
                    columnWidths[index],
                    ResolveAlignment(columns[index].Definition.Align),
                    official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(),
                    official,
                    columns.Count,
                    columns[index].Definition.DataType));
            }

            // Runs before each printed row. It reads the current data row's IsTotal and IsBold,
            // then resets the borders, fonts and colours of every cell, so no style carries over
            // from the previous row.
            row.BeforePrint += (sender, e) =>
            {
                var currentRow = sender as XRTableRow;
                if (currentRow == null)
                {
                    return;
                }

                var currentRowView = report.GetCurrentRow() as DataRowView;
                if (currentRowView == null)
                {
                    return;
                }

                bool isTotal = currentRowView.Row.Table.Columns.Contains("IsTotal") && currentRowView["IsTotal"] != DBNull.Value && Convert.ToBoolean(currentRowView["IsTotal"]);
                bool isBold = currentRowView.Row.Table.Columns.Contains("IsBold") && currentRowView["IsBold"] != DBNull.Value && Convert.ToBoolean(currentRowView["IsBold"]);

                if (official)
                {
                    foreach (XRTableCell cell in currentRow.Cells)
                    {
                        // A cell counts as an amount when both wrap flags are off. BuildGridCell
                        // turns them off for name-column cells and sends amount cells through
                        // ApplyAmountCellNoWrap.
                        bool amountCell = !cell.WordWrap && !cell.Multiline;
                        cell.Borders = BorderSide.Bottom;
                        cell.BorderWidth = isTotal ? 1.2f : (isBold ? 1f : 0.6f);
                        cell.BorderColor = Color.Black;
                        cell.Font = new DXFont(AccountingReportFontCatalog.NaskhPrimaryPrintFamily, GetOfficialTableBodyFontSize(cell.WidthF, amountCell, true, columns.Count), (isTotal || isBold) ? DXFontStyle.Bold : DXFontStyle.Regular);
                        cell.BackColor = Color.White;
                        cell.ForeColor = Color.Black;
                    }
                }
                else
                {
                    Color rowBack = isTotal ? DaqiqAnalyticalReportStyle.TotalBack : (isBold ? DaqiqAnalyticalReportStyle.BoldBack : Color.White);
                    Color rowBorder = isTotal ? DaqiqAnalyticalReportStyle.TotalBorder : DaqiqAnalyticalReportStyle.RowLine;

                    foreach (XRTableCell cell in currentRow.Cells)
                    {
                        bool amountCell = !cell.WordWrap && !cell.Multiline;
                        cell.Borders = BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
                        cell.BorderWidth = isTotal ? 1f : 0.7f;
                        cell.BorderColor = rowBorder;
                        cell.Font = new DXFont(UiStrings.DefaultFontFamily(), GetOfficialTableBodyFontSize(cell.WidthF, amountCell, false, columns.Count), (isTotal || isBold) ? DXFontStyle.Bold : DXFontStyle.Regular);
                        cell.BackColor = rowBack;
                        cell.ForeColor = Color.Black;
                    }
                }
            };

            detailTable.Rows.Add(row);
            ReverseTable(detailTable);
            detail.Controls.Add(detailTable);
            return detail;
        }

        /// <summary>
        /// Analytical footer, built with IsOfficial set to false.
        /// </summary>
        private PageFooterBand BuildFooterBand(float pageWidth)
        {
            return DaqiqReportFooter.Build(pageWidth, new DaqiqReportFooter.FooterOptions { IsOfficial = false });
        }

        /// <summary>
        /// Official footer built with the default options.
        /// </summary>
        private PageFooterBand BuildOfficialFooterBand(float pageWidth)
        {
            return DaqiqReportFooter.Build(pageWidth);
        }

        /// <summary>
        /// Creates a detail cell bound to one PrintColN field. The declared type overrides the
        /// name-based checks, so a numeric column is never treated as text.
        /// </summary>
        private XRTableCell BuildGridCell(string fieldName, string logicalField, float width, TextAlignment alignment, string appFontFamily, bool official, int columnsCount = 0, DisclosureColumnDataType? dataType = null)
        {
            bool declaredNumeric = dataType.GetValueOrDefault() == DisclosureColumnDataType.Amount
                || dataType.GetValueOrDefault() == DisclosureColumnDataType.Percentage
                || dataType.GetValueOrDefault() == DisclosureColumnDataType.Integer;
            bool textField = !declaredNumeric && ArabicReportLayoutHelper.IsTextField(logicalField);
            bool amountField = !textField && (declaredNumeric || ArabicReportLayoutHelper.IsAmountField(logicalField));
            float fontSize = GetOfficialTableBodyFontSize(width, amountField, official, columnsCount);
            var cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = ResolveCellAlignment(logicalField, alignment),
                Font = new DXFont(appFontFamily, fontSize, DXFontStyle.Regular),
                CanGrow = true,
                Multiline = true,
                WordWrap = true,
                Padding = official ? new PaddingInfo(5, 5, 2, 2) : new PaddingInfo(6, 6, 2, 2),
                RightToLeft = RightToLeft.No
            };
            // Activity name cells are forced to a single line without growth and with smaller
            // padding.
            bool nameField = logicalField.IndexOf("ActivityName", StringComparison.OrdinalIgnoreCase) >= 0
                || logicalField.Contains("النشاط");
            if (amountField)
            {
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
            }
            else if (nameField)
            {
                cell.WordWrap = false;
                cell.Multiline = false;
                cell.CanGrow = false;
                cell.Padding = new PaddingInfo(3, 3, 2, 2);
            }
            else if (textField)
            {
                cell.RightToLeft = RightToLeft.Yes;
                cell.TextAlignment = TextAlignment.MiddleLeft;
            }

            // The expression binding shows the pre-formatted print-table string named fieldName,
            // wrapped in brackets.
            cell.ExpressionBindings.Add(new ExpressionBinding(
                UiStrings.BindingEventName(),
                UiStrings.BindingPropertyName(),
                "[" + fieldName + "]"));

            return cell;
        }

        /// <summary>
        /// Non-amount cells use a fixed 10 or 9.5. Amounts shrink with column count and narrow
        /// widths, down to 7.2. Example: official, 8 columns, width 90 gives 9.2−0.45−0.45−0.35 =
        /// 7.95.
        /// </summary>
        private static float GetOfficialTableBodyFontSize(float width, bool amountField, bool official, int columnsCount)
        {
            if (!amountField)
            {
                return official ? 10f : 9.5f;
            }

            float baseSize = official ? 9.2f : 8.8f;
            if (columnsCount >= 10)
                baseSize -= 0.8f;
            else if (columnsCount >= 7)
                baseSize -= 0.45f;

            if (width < 106f)
            {
                baseSize -= 0.45f;
            }

            if (width < 96f)
            {
                baseSize -= 0.35f;
            }

            return Math.Max(7.2f, baseSize);
        }

        /// <summary>
        /// Text and amount fields are right aligned, and center fields are centred. Any other left
        /// preference is turned into centre.
        /// </summary>
        private static TextAlignment ResolveCellAlignment(string logicalField, TextAlignment preferred)
        {
            if (ArabicReportLayoutHelper.IsTextField(logicalField))
            {
                return TextAlignment.MiddleRight;
            }
            if (ArabicReportLayoutHelper.IsAmountField(logicalField))
            {
                return TextAlignment.MiddleRight;
            }
            if (ArabicReportLayoutHelper.IsCenterField(logicalField))
            {
                return TextAlignment.MiddleCenter;
            }

            // Example: a Far column maps to MiddleLeft in ResolveAlignment, and unless the key
            // matches a rule above, it ends up centred here.
            return preferred == TextAlignment.MiddleLeft ? TextAlignment.MiddleCenter : preferred;
        }

        /// <summary>
        /// Near maps to right and Far to left, the reverse of a left-to-right mapping.
        /// </summary>
        private TextAlignment ResolveAlignment(DisclosureColumnAlign align)
        {
            switch (align)
            {
                case DisclosureColumnAlign.Near:
                    return TextAlignment.MiddleRight;
                case DisclosureColumnAlign.Center:
                    return TextAlignment.MiddleCenter;
                case DisclosureColumnAlign.Far:
                    return TextAlignment.MiddleLeft;
                default:
                    return TextAlignment.MiddleCenter;
            }
        }

        private void ReverseTable(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }

        /// <summary>
        /// True only for the three asset schedule kinds with a source whose IsExpandedView flag is
        /// true. A null definition or source gives false.
        /// </summary>
        private bool IsScheduleOperationalTable(DisclosureDefinition definition, DataTable source)
        {
            if (definition == null)
            {
                return false;
            }
            if (!(definition.Kind == DisclosureReportKind.FixedAssetSchedule || definition.Kind == DisclosureReportKind.InvestmentPropertySchedule || definition.Kind == DisclosureReportKind.LeasedAssetsSchedule))
            {
                return false;
            }
            return source != null && source.ExtendedProperties.Contains("IsExpandedView") && Convert.ToBoolean(source.ExtendedProperties["IsExpandedView"]);
        }

        /// <summary>
        /// Picks an empty table with the right columns when CreateReport has no source. Asset
        /// schedules use the asset factory, the listed schedule numbers get a matrix table, and
        /// everything else gets the default shape.
        /// </summary>
        private DataTable CreateDesignTable(DisclosureDefinition definition)
        {
            if (definition != null)
            {
                if (definition.Kind == DisclosureReportKind.FixedAssetSchedule || definition.Kind == DisclosureReportKind.InvestmentPropertySchedule || definition.Kind == DisclosureReportKind.LeasedAssetsSchedule)
                {
                    return AssetDisclosureDataTableFactory.CreateTable("AssetDesign");
                }
            }

            if (definition != null)
            {
                // The matrix table gets every non-button field except the activity, region and
                // UiStrings.DOB() columns.
                if (definition.ScheduleNumber == 21 || definition.ScheduleNumber == 22 || definition.ScheduleNumber == 24 ||
                    definition.ScheduleNumber == 25 || definition.ScheduleNumber == 26 || definition.ScheduleNumber == 27 || definition.ScheduleNumber == 28)
                {
                    var matColumns = definition.GetEffectiveColumns()
                        .Where(c => c != null && !c.IsButtonColumn && !string.IsNullOrWhiteSpace(c.FieldName))
                        .Select(c => c.FieldName)
                        .Where(fn => !string.Equals(fn, "ActivityName", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(fn, "Region", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(fn, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    return MatrixDisclosureDataTableFactory.CreateTable(matColumns, "MatrixDesign");
                }
            }

            return CreateDefaultDesignTable();
        }

        private XtraReport BuildOfficialScheduleOperationalReport(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, bool hideZeroColumns = false)
        {
            return BuildScheduleReport(definition, source, currentAsOfDate, true, hideZeroColumns);
        }

        private XtraReport BuildScheduleOperationalReport(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, bool hideZeroColumns = false)
        {
            return BuildScheduleReport(definition, source, currentAsOfDate, false, hideZeroColumns);
        }

        /// <summary>
        /// Schedule matrix report bound directly to the source. Value cells format themselves at
        /// print time instead of using a print table.
        /// </summary>
        private XtraReport BuildScheduleReport(DisclosureDefinition definition, DataTable source, DateTime currentAsOfDate, bool official, bool hideZeroColumns)
        {
            var columns = BuildScheduleMonthColumns(definition, source, hideZeroColumns);
            // The description column counts too, so six value columns give seven columns and a
            // landscape page.
            bool useLandscape = columns.Count > 6;

            var report = new XtraReport
            {
                Landscape = useLandscape,
                PaperKind = DXPaperKind.A4,
                Margins = official
                    ? new DXMargins(40, 40, 55, 50)
                    : new DXMargins(30, 30, 60, 55),
                RightToLeft = RightToLeft.Yes,
                DataSource = source,
                DataMember = source?.TableName
            };

            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            report.Bands.Add(official ? BuildOfficialScheduleHeader(definition, pageWidth, currentAsOfDate) : BuildScheduleHeader(definition, pageWidth, currentAsOfDate));
            report.Bands.Add(BuildSchedulePageHeader(pageWidth, columns, official));
            report.Bands.Add(BuildScheduleDetailBand(report, pageWidth, columns, official));
            report.Bands.Add(official ? BuildOfficialFooterBand(pageWidth) : BuildFooterBand(pageWidth));
            return report;
        }

        /// <summary>
        /// Builds the schedule matrix columns: a fixed first description column on UiStrings.DOB()
        /// with weight 3.2, then the definition's other columns, with all-zero columns optionally
        /// removed and trailing columns moved last.
        /// </summary>
        private List<SummaryColumn> BuildScheduleMonthColumns(DisclosureDefinition definition, DataTable source, bool hideZeroColumns)
        {
            var columns = new List<SummaryColumn>
            {
                new SummaryColumn
                {
                    FieldName = UiStrings.DOB(),
                    Title = "المنطقة",
                    Code = UiStrings.EmptyValueText(),
                    WidthWeight = 3.2f
                }
            };

            var definitions = (definition?.GetEffectiveColumns() ?? new List<DisclosureColumnDefinition>())
                .Where(column => !string.Equals(column.FieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase))
                .Where(column => !hideZeroColumns || !HasOnlyZeroValues(column, source))
                .OrderBy(column => IsSummaryTrailingColumn(column) ? 1 : 0)
                .ThenBy(column => column.VisibleIndex)
                .ToList();

            foreach (var column in definitions)
            {
                // A caption splits at its first newline. For example, "Cost\nA1" gives title
                // "Cost" and code "A1".
                string[] parts = (column.Caption ?? column.FieldName ?? UiStrings.EmptyValueText()).Split(new[] { '\n' }, 2);
                // A design Width of 120 gives weight 1.2; weights never fall below 0.9.
                columns.Add(new SummaryColumn
                {
                    FieldName = column.FieldName,
                    Title = parts[0],
                    Code = parts.Length > 1 ? parts[1] : UiStrings.EmptyValueText(),
                    WidthWeight = Math.Max(0.9f, column.Width / 100f)
                });
            }

            return columns;
        }

        /// <summary>
        /// Marks schedule columns that go to the end. The key is FieldName plus the separator plus
        /// Caption, matched without regard to case.
        /// </summary>
        private static bool IsSummaryTrailingColumn(DisclosureColumnDefinition definition)
        {
            string key = (definition?.FieldName + UiStrings.FieldSeparator() + definition?.Caption).Trim();
            return key.IndexOf(UiStrings.ddc(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.bfi(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Marks print columns that go after the others, by matching several UiStrings keys inside
        /// FieldName plus separator plus Caption. A blank key is never trailing.
        /// </summary>
        private static bool IsPrintTrailingColumn(DisclosureColumnDefinition definition)
        {
            string key = (definition?.FieldName + UiStrings.FieldSeparator() + definition?.Caption).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            return key.IndexOf(UiStrings.ddc(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.eN(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.NY(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.DTM(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.bfi(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.ItemCodeHeader(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.IndexOf(UiStrings.dOS(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   key.Trim().Equals(UiStrings.bfi(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Official schedule title band. Schedules show only the "as of" date and the rounding
        /// subtitle.
        /// </summary>
        private ReportHeaderBand BuildOfficialScheduleHeader(DisclosureDefinition definition, float pageWidth, DateTime currentAsOfDate)
        {
            return DaqiqAnalyticalReportStyle.BuildOfficialHeader(
                pageWidth,
                definition?.DisplayName ?? "الإفصاحات المحاسبية",
                "لغاية " + DaqiqFormats.FormatDate(currentAsOfDate),
                FinancialPackageService.BuildIas151RoundingSubtitle(null, FinancialDisplayScope.CurrentDisclosureReport),
                null,
                true,
                true);
        }

        /// <summary>
        /// Analytical schedule title band, with UiStrings.DGE() placed before the formatted date.
        /// </summary>
        private ReportHeaderBand BuildScheduleHeader(DisclosureDefinition definition, float pageWidth, DateTime currentAsOfDate)
        {
            return DaqiqAnalyticalReportStyle.BuildHeader(
                pageWidth,
                definition?.DisplayName ?? "الإفصاحات المحاسبية",
                UiStrings.DGE() + DaqiqFormats.FormatDate(currentAsOfDate),
                null,
                true);
        }

        /// <summary>
        /// Repeating schedule header: caption and code rows, plus a currency unit row for official.
        /// Cell widths follow the same weight ratio as the detail cells.
        /// </summary>
        private PageHeaderBand BuildSchedulePageHeader(float pageWidth, List<SummaryColumn> columns, bool official)
        {
            var band = new PageHeaderBand { HeightF = official ? 74 : 58 };
            var table = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(pageWidth, official ? 70 : 54),
                Borders = official ? BorderSide.Bottom : BorderSide.All,
                BorderWidth = official ? 1f : 0.8f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderBorder,
                Font = official ? new DXFont(AccountingReportFontCatalog.NaskhPrimaryPrintFamily, 9.2f, DXFontStyle.Bold) : new DXFont(UiStrings.DefaultFontFamily(), 9f, DXFontStyle.Bold),
                BackColor = official ? Color.White : DaqiqAnalyticalReportStyle.HeaderBack,
                ForeColor = official ? Color.Black : DaqiqAnalyticalReportStyle.HeaderFore,
                TextAlignment = TextAlignment.MiddleCenter
            };

            float totalWidth = columns.Sum(column => column.WidthWeight);
            var captionRow = new XRTableRow { HeightF = official ? 26 : 30 };
            var codeRow = new XRTableRow { HeightF = official ? 22 : 24 };
            var unitRow = official ? new XRTableRow { HeightF = 20f } : null;
            foreach (var column in columns)
            {
                float cellWidth = pageWidth * (column.WidthWeight / totalWidth);
                bool isDescription = string.Equals(column.FieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase);
                TextAlignment alignment = isDescription ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter;
                captionRow.Cells.Add(new XRTableCell
                {
                    WidthF = cellWidth,
                    Text = column.Title ?? string.Empty,
                    Multiline = true,
                    WordWrap = true,
                    RightToLeft = RightToLeft.Yes,
                    TextAlignment = alignment,
                    Padding = new PaddingInfo(4, 4, 1, 1)
                });
                codeRow.Cells.Add(new XRTableCell
                {
                    WidthF = cellWidth,
                    Text = column.Code ?? string.Empty,
                    Multiline = true,
                    RightToLeft = RightToLeft.No,
                    TextAlignment = TextAlignment.MiddleCenter,
                    Padding = new PaddingInfo(4, 4, 1, 1)
                });
                if (official && unitRow != null)
                {
                    unitRow.Cells.Add(new XRTableCell
                    {
                        WidthF = cellWidth,
                        Text = isDescription ? string.Empty : CurrencyFormatter.ResolveDefaultCurrencyName(null),
                        Multiline = true,
                        RightToLeft = RightToLeft.Yes,
                        TextAlignment = TextAlignment.MiddleCenter,
                        Padding = new PaddingInfo(4, 4, 1, 1)
                    });
                }
            }

            table.Rows.Add(captionRow);
            table.Rows.Add(codeRow);
            if (official && unitRow != null)
            {
                table.Rows.Add(unitRow);
            }

            if (!official)
            {
                DaqiqAnalyticalReportStyle.ApplyHeaderTable(table, 9f);
            }

            ReverseTable(table);
            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Builds one bound template row for the schedule. KeepTogether stops a row from splitting
        /// across pages.
        /// </summary>
        private DetailBand BuildScheduleDetailBand(XtraReport report, float pageWidth, List<SummaryColumn> columns, bool official)
        {
            var detail = new DetailBand { HeightF = official ? 28 : 26, KeepTogether = true };
            var mainTable = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(pageWidth, official ? 28 : 26),
                Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom,
                BorderWidth = official ? 0.6f : 0.7f,
                BorderColor = official ? Color.Black : DaqiqAnalyticalReportStyle.RowLine,
                Font = official ? new DXFont(AccountingReportFontCatalog.NaskhPrimaryPrintFamily, 9f) : new DXFont(UiStrings.DefaultFontFamily(), 8.8f),
                Padding = new PaddingInfo(3, 3, 1, 1)
            };

            float totalWidth = columns.Sum(column => column.WidthWeight);
            var row = new XRTableRow { HeightF = official ? 28 : 26 };
            foreach (var column in columns)
            {
                float cellWidth = pageWidth * (column.WidthWeight / totalWidth);
                TextAlignment alignment = TextAlignment.MiddleRight;
                row.Cells.Add(BuildScheduleGridCell(column.FieldName, cellWidth, alignment, string.Equals(column.FieldName, UiStrings.DOB(), StringComparison.OrdinalIgnoreCase)));
            }

            mainTable.Rows.Add(row);
            ReverseTable(mainTable);

            // Before each row prints, the table's cells are restyled from the current row's flags
            // and Nature text. Official totals get a heavier rule and a 9.4 font.
            mainTable.BeforePrint += (sender, e) =>
            {
                var tbl = sender as XRTable;
                var rowView = (tbl != null ? tbl.Report?.GetCurrentRow() : null) as DataRowView;
                if (rowView == null || tbl == null || tbl.Rows.Count == 0)
                    return;

                string nature = Convert.ToString(rowView["Nature"]) ?? UiStrings.EmptyValueText();
                bool isTotal = (rowView.Row.Table.Columns.Contains("IsTotal") && rowView["IsTotal"] != DBNull.Value && Convert.ToBoolean(rowView["IsTotal"])) || nature == "إجمالي";
                bool isBold = (rowView.Row.Table.Columns.Contains("IsBold") && rowView["IsBold"] != DBNull.Value && Convert.ToBoolean(rowView["IsBold"])) || nature == "حالية";
                Color rowBack = isTotal ? DaqiqAnalyticalReportStyle.TotalBack : isBold ? DaqiqAnalyticalReportStyle.BoldBack : Color.White;
                Color rowBorder = isTotal ? DaqiqAnalyticalReportStyle.TotalBorder : DaqiqAnalyticalReportStyle.RowLine;

                foreach (XRTableCell cell in tbl.Rows[0].Cells)
                {
                    cell.Borders = official ? BorderSide.Bottom : BorderSide.Left | BorderSide.Right | BorderSide.Bottom;
                    cell.BorderWidth = official ? (isTotal ? 1.2f : 0.6f) : (isTotal ? 1f : 0.7f);
                    cell.BorderColor = official ? Color.Black : rowBorder;
                    cell.Font = new DXFont(official ? AccountingReportFontCatalog.NaskhPrimaryPrintFamily : UiStrings.DefaultFontFamily(), official ? (isTotal ? 9.4f : (isBold ? 9.2f : 9f)) : 8.8f, (isTotal || isBold) ? DXFontStyle.Bold : DXFontStyle.Regular);
                    cell.BackColor = official ? Color.White : rowBack;
                    cell.ForeColor = Color.Black;
                }
            };

            detail.Controls.Add(mainTable);
            return detail;
        }

        /// <summary>
        /// The description cell is bound by expression and wraps. Value cells are not bound; they
        /// set their own text at print time.
        /// </summary>
        private XRTableCell BuildScheduleGridCell(string fieldName, float width, TextAlignment alignment, bool isDescription)
        {
            var cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = ResolveCellAlignment(fieldName, alignment),
                Multiline = isDescription,
                WordWrap = isDescription,
                CanGrow = isDescription,
                Padding = isDescription ? new PaddingInfo(6, 6, 2, 2) : new PaddingInfo(5, 4, 1, 1)
            };

            if (isDescription)
            {
                cell.RightToLeft = RightToLeft.Yes;
                cell.TextAlignment = TextAlignment.MiddleLeft;
                cell.ExpressionBindings.Add(new ExpressionBinding(
                    UiStrings.BindingEventName(),
                    UiStrings.BindingPropertyName(),
                    "[" + fieldName + "]"));
            }
            else
            {
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);
                cell.TextAlignment = TextAlignment.MiddleRight;
                cell.Padding = new PaddingInfo(5, 4, 1, 1);
                // Reads the current row's value by field name. Null or DBNull prints the empty
                // marker, decimals print as smart amounts, and any other value prints as text.
                cell.BeforePrint += (sender, e) =>
                {
                    var currentCell = sender as XRTableCell;
                    if (currentCell == null)
                    {
                        return;
                    }

                    object value = currentCell.Report?.GetCurrentColumnValue(fieldName);
                    if (value == null || value == DBNull.Value)
                    {
                        currentCell.Text = UiStrings.EmptyMarker();
                        return;
                    }

                    decimal amount;
                    if (decimal.TryParse(Convert.ToString(value), out amount))
                    {
                        currentCell.Text = ArabicReportLayoutHelper.FormatSmartAmount(amount, true, true, -1);
                        return;
                    }

                    currentCell.Text = Convert.ToString(value) ?? UiStrings.EmptyMarker();
                };
            }

            return cell;
        }

        /// <summary>
        /// Default design table with the standard disclosure columns and the Nature, IsTotal and
        /// IsBold flags, but no rows.
        /// </summary>
        private DataTable CreateDefaultDesignTable()
        {
            var table = new DataTable(UiStrings.dOs());
            table.Columns.Add("ActivityName", typeof(string));
            table.Columns.Add("Region", typeof(string));
            table.Columns.Add("CurrentYearAmount", typeof(decimal));
            table.Columns.Add("PreviousYearAmount", typeof(decimal));
            table.Columns.Add("PreviousYearDebit", typeof(decimal));
            table.Columns.Add("PreviousYearCredit", typeof(decimal));
            table.Columns.Add(UiStrings.Dfi(), typeof(int));
            table.Columns.Add("ButtonText", typeof(int));
            table.Columns.Add("Nature", typeof(string));
            table.Columns.Add("IsTotal", typeof(bool));
            table.Columns.Add("IsBold", typeof(bool));
            return table;
        }
    }
}
