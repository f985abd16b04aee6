/*
 * Detects when the trailing signature and closure sub-bands of a DevExpress report print on a page
 * after the last page of data, and tries to pull them back. PrepareIfNeeded renders the report
 * with PrintOnPage handlers to record which pages data controls and trailing controls reach. It
 * then shrinks margins, band heights, table rows and fonts up to three times, re-rendering after
 * each pass. If the trailing content still spills, that content becomes a titled section on its
 * own page, and a small counter object hooked to BeforePrint events suppresses the page header
 * beyond the last data page. The outcome is written to the trailing sub-band's Tag so later calls
 * return without rendering again; a single call can render the report up to five times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace RalveDor.AppReports.Common
{
    public static class SignatureOverflowPageCleaner
    {
        /// <summary>
        /// Tag values written on the trailing sub-band. One marks a report reworked into the merged
        /// layout, the other a report that was measured and needs nothing more; either one makes
        /// PrepareIfNeeded return at once.
        /// </summary>
        private const string PreparedStateTag = "OverflowPrepared";
        private const string CheckedNoOverflowStateTag = "OverflowCheckedNoOverflow";

        /// <summary>
        /// Returns true only when it changed the layout through a successful fit attempt or the
        /// merge fallback.
        /// </summary>
        public static bool PrepareIfNeeded(XtraReport report)
        {
            if (report == null)
                return false;

            // Names are matched ordinally among sub-bands of top-level bands. The page footer
            // sub-band is preferred as the holder of the state Tag, and the closure band is used
            // when the footer is absent.
            var footerBand = FindSubBand(report, "PageFooterBand");
            var ownershipClosureBand = FindSubBand(report, "OwnershipClosureBand");
            var existing = footerBand ?? ownershipClosureBand;
            if (existing == null)
                return false;

            var currentState = existing.Tag as string;
            if (string.Equals(currentState, PreparedStateTag, StringComparison.Ordinal) ||
                string.Equals(currentState, CheckedNoOverflowStateTag, StringComparison.Ordinal))
                return false;

            PageHeaderBand pageHeaderBand = null;
            DetailBand detailBand = null;
            GroupFooterBand groupFooterBand = null;
            ReportHeaderBand reportHeaderBand = null;
            ReportFooterBand reportFooterBand = null;

            // Only the first band of each kind at the top level is kept; bands inside detail
            // reports are handled by the helpers.
            foreach (Band band in report.Bands)
            {
                if (band is PageHeaderBand headerBand && pageHeaderBand == null)
                    pageHeaderBand = headerBand;
                else if (band is DetailBand currentDetailBand && detailBand == null)
                    detailBand = currentDetailBand;
                else if (band is GroupFooterBand currentGroupFooterBand && groupFooterBand == null)
                    groupFooterBand = currentGroupFooterBand;
                else if (band is ReportHeaderBand currentReportHeaderBand && reportHeaderBand == null)
                    reportHeaderBand = currentReportHeaderBand;
                else if (band is ReportFooterBand currentReportFooterBand && reportFooterBand == null)
                    reportFooterBand = currentReportFooterBand;
            }

            // Without a detail band there is nothing to measure the trailing bands against, so the
            // report is marked as checked.
            if (detailBand == null)
            {
                existing.Tag = CheckedNoOverflowStateTag;
                return false;
            }

            MeasurePageCoverage(report, detailBand, groupFooterBand, reportFooterBand,
                footerBand, ownershipClosureBand,
                out var initialLastDataPage, out var initialMinTrailing, out var initialMaxTrailing);

            // There is no overflow when no data control printed, no trailing control printed, or
            // every trailing page index is at or before the last data page. Example: data ends on
            // index 2 and the footer prints on index 3, so 3 > 2 and fitting starts.
            if (initialLastDataPage < 0 || initialMinTrailing == int.MaxValue || (initialMinTrailing <= initialLastDataPage && initialMaxTrailing <= initialLastDataPage))
            {
                existing.Tag = CheckedNoOverflowStateTag;
                return false;
            }

            int lastDataPageIndex = -1;
            int minTrailingPageIndex = int.MaxValue;
            int maxTrailingPageIndex = -1;
            // Each pass shrinks the already shrunk layout again, so the passes compound; the
            // report is re-rendered after each one to test the fit.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                ApplyFit(report, reportHeaderBand, pageHeaderBand, detailBand, groupFooterBand, reportFooterBand, footerBand, ownershipClosureBand, attempt);
                MeasurePageCoverage(report, detailBand, groupFooterBand, reportFooterBand, footerBand, ownershipClosureBand,
                    out lastDataPageIndex, out minTrailingPageIndex, out maxTrailingPageIndex);
                if (lastDataPageIndex < 0 || minTrailingPageIndex == int.MaxValue || (minTrailingPageIndex <= lastDataPageIndex && maxTrailingPageIndex <= lastDataPageIndex))
                {
                    existing.Tag = CheckedNoOverflowStateTag;
                    // Returns true because margins and sizes were changed even though no merge was
                    // needed.
                    return true;
                }
            }

            // The merge needs both a page footer sub-band and a page header band. Without them the
            // fitted layout stays in place and false is returned.
            if (footerBand != null && pageHeaderBand != null)
            {
                var mergeState = new PageHeaderCounterState();

                // The closure band becomes the merged section only when trailing content starts
                // after the data; otherwise the footer sub-band takes the header and the break.
                // The indices come from the third attempt's measurement.
                var mergedBand = ownershipClosureBand != null && minTrailingPageIndex > lastDataPageIndex ? ownershipClosureBand : footerBand;
                GetCompanyTitleAndSubtitle(report, reportHeaderBand, out var companyTitle, out var subtitle, out var includeLetterhead);
                // Content width between the side margins, never below 200, used as the section
                // header width.
                var pageContentWidth = (float)Math.Max(200, report.PageWidth - report.Margins.Left - report.Margins.Right);
                bool rtl = report.RightToLeft == RightToLeft.Yes;
                DaqiqAnalyticalReportStyle.AddSectionHeader(
                    mergedBand,
                    pageContentWidth,
                    companyTitle,
                    subtitle,
                    includeLetterhead,
                    rtl,
                    20f);

                // The break starts the merged band on a new page; the footer's own break is
                // cleared when another band carries it.
                mergedBand.PageBreak = PageBreak.BeforeBand;
                if (!ReferenceEquals(mergedBand, footerBand))
                    footerBand.PageBreak = PageBreak.None;

                // The last data page is captured from the final measurement; the counter restarts
                // at each report BeforePrint.
                mergeState.capturedLastDataPage = lastDataPageIndex;
                mergeState.currentPageHeaderCounter = 0;

                report.BeforePrint += mergeState.ResetPageCounter;
                // Each page-header BeforePrint post-increments the counter and cancels printing
                // once the count passes the captured index. Example: with a captured index of 2,
                // the first three headers print and the fourth and later are cancelled. These
                // handlers stay attached to the report.
                pageHeaderBand.BeforePrint += mergeState.CancelAfterLastDataPage;

                existing.Tag = PreparedStateTag;
                // The Tag is set first so later calls skip the work; this render builds the pages
                // with the merged layout.
                report.CreateDocument();
                return true;
            }

            existing.Tag = CheckedNoOverflowStateTag;
            return false;
        }

        /// <summary>
        /// Renders once and returns the highest page index reached by data controls and the lowest
        /// and highest reached by trailing controls. A side that never printed comes back as -1 or
        /// int.MaxValue.
        /// </summary>
        private static void MeasurePageCoverage(
            XtraReport report,
            DetailBand detailBand,
            GroupFooterBand groupFooterBand,
            ReportFooterBand reportFooterBand,
            SubBand footerBand,
            SubBand ownershipClosureBand,
            out int lastDataPageIndex,
            out int minTrailingPageIndex,
            out int maxTrailingPageIndex)
        {
            int localMaxData = -1;
            int localMinTrailing = int.MaxValue;
            int localMaxTrailing = -1;

            // The lambdas write to captured locals that are copied to the out parameters after
            // rendering. The same delegate instances are reused so they can be unsubscribed.
            PrintOnPageEventHandler handler = (_, e) =>
            {
                if (e == null)
                    return;

                if (e.PageIndex > localMaxData)
                    localMaxData = e.PageIndex;
            };

            PrintOnPageEventHandler trailingHandler = (_, e) =>
            {
                if (e == null)
                    return;

                if (e.PageIndex < localMinTrailing)
                    localMinTrailing = e.PageIndex;
                if (e.PageIndex > localMaxTrailing)
                    localMaxTrailing = e.PageIndex;
            };

            // Data covers detail controls, nested detail reports at any depth, the group footer
            // and the report footer with its other sub-bands. The two trailing bands are excluded
            // here and counted only by trailingHandler.
            SubscribeBandControls(detailBand.Controls, handler, true);
            SubscribeNestedDetailControls(report, handler, true);

            if (groupFooterBand != null)
                SubscribeBandControls(groupFooterBand.Controls, handler, true);

            if (reportFooterBand != null)
            {
                SubscribeBandControls(reportFooterBand.Controls, handler, true);
                foreach (SubBand sub in reportFooterBand.SubBands)
                {
                    if (sub == null || ReferenceEquals(sub, footerBand) || ReferenceEquals(sub, ownershipClosureBand))
                        continue;

                    SubscribeBandControls(sub.Controls, handler, true);
                }
            }

            if (ownershipClosureBand != null)
                SubscribeBandControls(ownershipClosureBand.Controls, trailingHandler, true);

            if (footerBand != null)
                SubscribeBandControls(footerBand.Controls, trailingHandler, true);

            try
            {
                report.CreateDocument();
            }
            finally
            {
                // Unsubscribing in finally stops handlers piling up across repeated measurements,
                // even when rendering throws.
                SubscribeBandControls(detailBand.Controls, handler, false);
                SubscribeNestedDetailControls(report, handler, false);

                if (groupFooterBand != null)
                    SubscribeBandControls(groupFooterBand.Controls, handler, false);

                if (reportFooterBand != null)
                {
                    SubscribeBandControls(reportFooterBand.Controls, handler, false);
                    foreach (SubBand sub in reportFooterBand.SubBands)
                    {
                        if (sub == null || ReferenceEquals(sub, footerBand) || ReferenceEquals(sub, ownershipClosureBand))
                            continue;

                        SubscribeBandControls(sub.Controls, handler, false);
                    }
                }

                if (ownershipClosureBand != null)
                    SubscribeBandControls(ownershipClosureBand.Controls, trailingHandler, false);

                if (footerBand != null)
                    SubscribeBandControls(footerBand.Controls, trailingHandler, false);
            }

            lastDataPageIndex = localMaxData;
            minTrailingPageIndex = localMinTrailing;
            maxTrailingPageIndex = localMaxTrailing;
        }

        private static void ApplyFit(
            XtraReport report,
            ReportHeaderBand reportHeaderBand,
            PageHeaderBand pageHeaderBand,
            DetailBand detailBand,
            GroupFooterBand groupFooterBand,
            ReportFooterBand reportFooterBand,
            SubBand footerBand,
            SubBand ownershipClosureBand,
            int attempt)
        {
            var margins = report.Margins;
            // Top and bottom margins lose 14 on the first attempt and 10 after that, but not below
            // a floor of 30, 22, then 18. Example: a top margin of 50 gives 36, 26, then 18. A
            // margin already under the floor is raised to it; left and right margins are only
            // rounded.
            int marginFloor = attempt switch
            {
                1 => 30,
                2 => 22,
                _ => 18
            };
            int marginTrim = attempt == 1 ? 14 : 10;

            report.Margins = new Margins(
                (int)Math.Round(margins.Left),
                (int)Math.Round(margins.Right),
                Math.Max(marginFloor, (int)Math.Round(margins.Top) - marginTrim),
                Math.Max(marginFloor, (int)Math.Round(margins.Bottom) - marginTrim));

            // Data bands scale by 0.9 and then 0.88. Because each pass scales the previous result,
            // three passes scale positions by about 0.697.
            float detailFactor = attempt switch
            {
                1 => 0.9f,
                2 => 0.88f,
                _ => 0.88f
            };
            float detailMinHeight = attempt switch
            {
                1 => 21.5f,
                2 => 19f,
                _ => 17.2f
            };

            // Per attempt, closure controls move up 2 (not above 1) and lose 1 of height (down to
            // 15); the band loses 3 (down to 17).
            if (ownershipClosureBand != null)
            {
                foreach (XRControl control in ownershipClosureBand.Controls)
                {
                    if (control == null)
                        continue;

                    control.LocationF = new DevExpress.Utils.PointFloat(control.LocationF.X,
                        Math.Max(1f, control.LocationF.Y - 2f));
                    control.HeightF = Math.Max(15f, control.HeightF - 1f);
                }

                ownershipClosureBand.HeightF = Math.Max(17f, ownershipClosureBand.HeightF - 3f);
            }

            if (footerBand != null)
            {
                // Only lines and tables in the footer are moved and counted. The footer height
                // becomes the lowest counted bottom plus 4 and is left alone when none are found.
                float trailingBottom = 0f;
                foreach (XRControl control in footerBand.Controls)
                {
                    switch (control)
                    {
                        case XRLine line:
                            line.LocationF = new DevExpress.Utils.PointFloat(line.LocationF.X,
                                Math.Max(2f, line.LocationF.Y - 2f));
                            trailingBottom = Math.Max(trailingBottom, line.BottomF);
                            break;
                        case XRTable table:
                            table.LocationF = new DevExpress.Utils.PointFloat(table.LocationF.X,
                                Math.Max(6f, table.LocationF.Y - 4f));
                            // Footer table rows scale by 0.84 on the first attempt and 0.9
                            // afterwards, with a row floor of 16; text shrinks from attempt 2 on.
                            ApplyRelaxedFooterTable(table, attempt == 1 ? 0.84f : 0.9f, 16f, attempt >= 2);
                            trailingBottom = Math.Max(trailingBottom, table.BottomF);
                            break;
                    }
                }

                if (trailingBottom > 0)
                    footerBand.HeightF = trailingBottom + 4f;
            }

            // Three-argument calls resolve to the overload that never shrinks fonts.
            if (reportHeaderBand != null)
                ApplyBandHeightFlow(reportHeaderBand, attempt == 1 ? 0.92f : 0.9f, 15f);

            if (pageHeaderBand != null)
                ApplyBandHeightFlow(pageHeaderBand, attempt == 1 ? 0.92f : 0.9f, 22f);

            if (detailBand != null)
                ApplyBandHeightFlow(detailBand, detailFactor, detailMinHeight, adaptiveSmallText: attempt >= 3);

            // Only detail reports directly under the report are fitted here, one level deep, while
            // measurement hooks them at every depth.
            foreach (Band band in report.Bands)
            {
                if (band is not DetailReportBand detailReportBand)
                    continue;

                foreach (Band nestedBand in detailReportBand.Bands)
                {
                    if (nestedBand is GroupHeaderBand groupHeaderBand)
                        ApplyBandHeightFlow(groupHeaderBand, attempt == 1 ? 0.94f : 0.92f, 18f);
                    else if (nestedBand is DetailBand nestedDetailBand)
                        ApplyBandHeightFlow(nestedDetailBand, detailFactor, 18.5f, adaptiveSmallText: attempt >= 3);
                }
            }

            if (groupFooterBand != null)
                ApplyBandHeightFlow(groupFooterBand, detailFactor, 16.5f, adaptiveSmallText: attempt >= 2);

            if (reportFooterBand != null)
            {
                ApplyBandHeightFlow(reportFooterBand, detailFactor, 16.5f, adaptiveSmallText: attempt >= 2);
                foreach (SubBand sub in reportFooterBand.SubBands)
                {
                    if (sub == null || ReferenceEquals(sub, footerBand) || ReferenceEquals(sub, ownershipClosureBand))
                        continue;
                    ApplyBandHeightFlow(sub, detailFactor, 16.5f, adaptiveSmallText: attempt >= 2);
                }
            }
        }

        /// <summary>
        /// Scales control tops and heights by factor, with lines keeping their height and tables
        /// handled row by row. The band shrinks but stays at least 2 taller than its lowest
        /// control. Example: a band of 100 at factor 0.9 with lowest bottom 80 gives max(82, 90) =
        /// 90.
        /// </summary>
        private static void ApplyBandHeightFlow(Band band, float factor, float minHeight)
        {
            if (band == null)
                return;

            float maxBottom = 0f;
            foreach (XRControl control in band.Controls)
            {
                if (control == null)
                    continue;

                float newY = control.LocationF.Y * factor;
                control.LocationF = new DevExpress.Utils.PointFloat(control.LocationF.X, newY);

                if (control is XRTable table)
                    ApplyRelaxedFooterTable(table, factor, minHeight, false);
                else if (control is not XRLine)
                    control.HeightF = Math.Max(minHeight, control.HeightF * factor);

                if (control.BottomF > maxBottom)
                    maxBottom = control.BottomF;
            }

            band.HeightF = Math.Max(maxBottom + 2f, band.HeightF * factor);
        }

        /// <summary>
        /// Leaves a band with no controls untouched and lets the band end exactly at its lowest
        /// control. With adaptiveSmallText set, fonts above 8 drop by 0.4 but not below 7.8.
        /// Example: 9 becomes 8.6, and 8.1 becomes 7.8.
        /// </summary>
        private static void ApplyBandHeightFlow(Band band, float factor, float minHeight, bool adaptiveSmallText)
        {
            if (band == null || band.Controls.Count == 0)
                return;

            float maxBottom = 0f;
            foreach (XRControl control in band.Controls)
            {
                if (control == null)
                    continue;

                control.LocationF = new DevExpress.Utils.PointFloat(control.LocationF.X, control.LocationF.Y * factor);

                if (control is XRTable table)
                {
                    ApplyRelaxedFooterTable(table, factor, minHeight, adaptiveSmallText);
                }
                else if (control is not XRLine)
                {
                    control.HeightF = Math.Max(minHeight, control.HeightF * factor);

                    if (adaptiveSmallText && control.Font != null && control.Font.Size > 8f)
                        control.Font = new DXFont(control.Font.Name, Math.Max(7.8f, control.Font.Size - 0.4f), control.Font.Style);
                }

                if (control.BottomF > maxBottom)
                    maxBottom = control.BottomF;
            }

            band.HeightF = Math.Max(maxBottom, band.HeightF * factor);
        }

        /// <summary>
        /// Scales each row by factor with a floor of minRowHeight and trims cell padding. It can
        /// also lower fonts above 8 by 0.35, down to 7.8. The table height becomes the sum of its
        /// rows. Example: two rows of 20 at 0.84 give 16.8 each and a table of 33.6.
        /// </summary>
        private static void ApplyRelaxedFooterTable(XRTable table, float factor, float minRowHeight, bool adaptiveSmallText)
        {
            if (table == null || table.Rows.Count == 0)
                return;

            // EndInit runs in finally, so the table leaves init mode even if an update throws.
            table.BeginInit();
            try
            {
                float totalHeight = 0f;
                foreach (XRTableRow row in table.Rows)
                {
                    float fittedHeight = Math.Max(minRowHeight, row.HeightF * factor);
                    row.HeightF = fittedHeight;
                    totalHeight += fittedHeight;

                    foreach (XRTableCell cell in row.Cells)
                    {
                        if (cell == null)
                            continue;

                        var padding = cell.Padding;
                        // When either side is above 1, both become at least 1, so a side at 0 is
                        // raised to 1.
                        if (padding.Top > 1 || padding.Bottom > 1)
                            cell.Padding = new PaddingInfo(padding.Left, padding.Right, Math.Max(1, padding.Top - 1), Math.Max(1, padding.Bottom - 1));

                        if (adaptiveSmallText && cell.Font != null && cell.Font.Size > 8f)
                            cell.Font = new DXFont(cell.Font.Name, Math.Max(7.8f, cell.Font.Size - 0.35f), cell.Font.Style);
                    }
                }

                table.HeightF = totalHeight;
            }
            finally
            {
                table.EndInit();
            }
        }

        /// <summary>
        /// Returns the first case-sensitive match in band order, or null.
        /// </summary>
        private static SubBand FindSubBand(XtraReport report, string name)
        {
            foreach (Band band in report.Bands)
            {
                if (band == null)
                    continue;
                foreach (SubBand sub in band.SubBands)
                {
                    if (sub != null && string.Equals(sub.Name, name, StringComparison.Ordinal))
                        return sub;
                }
            }

            return null;
        }

        /// <summary>
        /// Recurses into detail reports nested inside detail reports; the XtraReportBase parameter
        /// lets each DetailReportBand be passed back in.
        /// </summary>
        private static void SubscribeNestedDetailControls(XtraReportBase report, PrintOnPageEventHandler handler, bool subscribe)
        {
            if (report == null || handler == null)
                return;

            foreach (Band band in report.Bands)
            {
                if (band is not DetailReportBand dr)
                    continue;

                foreach (Band nested in dr.Bands)
                {
                    if (nested != null)
                        SubscribeBandControls(nested.Controls, handler, subscribe);
                }

                SubscribeNestedDetailControls(dr, handler, subscribe);
            }
        }

        /// <summary>
        /// Adds or removes the same delegate only on controls directly in the collection, without
        /// descending into their children.
        /// </summary>
        private static void SubscribeBandControls(XRControlCollection controls, PrintOnPageEventHandler handler, bool subscribe)
        {
            if (controls == null || handler == null)
                return;

            foreach (XRControl control in controls)
            {
                if (control == null)
                    continue;

                if (subscribe)
                    control.PrintOnPage += handler;
                else
                    control.PrintOnPage -= handler;
            }
        }

        /// <summary>
        /// Defaults to the trimmed DisplayName, no subtitle and the letterhead on; the report
        /// header can override these.
        /// </summary>
        private static void GetCompanyTitleAndSubtitle(XtraReport report, ReportHeaderBand reportHeaderBand, out string companyTitle, out string subtitle, out bool includeLetterhead)
        {
            companyTitle = (report.DisplayName ?? string.Empty).Trim();
            subtitle = string.Empty;
            includeLetterhead = true;

            if (reportHeaderBand == null)
                return;

            // Outside the named big rounded header, any control with a visible background that is
            // neither White nor Transparent turns the letterhead off.
            if (!string.Equals(reportHeaderBand.Name, DaqiqAnalyticalReportLayout.FinancialHeaderBigRoundedName, StringComparison.Ordinal))
            {
                foreach (XRControl control in reportHeaderBand.Controls)
                {
                    if (control == null)
                        continue;

                    var color = control.BackColor;
                    if (color.A > 0 && control.BackColor != Color.White && control.BackColor != Color.Transparent)
                    {
                        includeLetterhead = false;
                        break;
                    }
                }
            }

            var labels = new List<(float Top, float FontSize, string Text)>();
            foreach (XRControl control in reportHeaderBand.Controls)
            {
                if (control is XRLabel label && !string.IsNullOrWhiteSpace(label.Text))
                {
                    // Only centered labels spanning at least 55% of the content width count.
                    // Example: with 700 of content width, a label needs a width of 385 or more.
                    if (label.WidthF < (report.PageWidth - report.Margins.Left - report.Margins.Right) * 0.55f)
                        continue;

                    if (label.TextAlignment != TextAlignment.MiddleCenter)
                        continue;

                    labels.Add((label.TopF, label.Font?.Size ?? 10f, label.Text.Trim()));
                }
            }

            // After sorting by top, the highest label becomes the title and the next one the
            // subtitle.
            labels.Sort((a, b) => a.Top.CompareTo(b.Top));

            if (labels.Count > 0)
                companyTitle = labels[0].Text;

            if (labels.Count > 1)
                subtitle = labels[1].Text;
        }

        /// <summary>
        /// Mutable state shared by the two handlers subscribed in the merge path.
        /// </summary>
        private sealed class PageHeaderCounterState
        {
            public int currentPageHeaderCounter;
            public int capturedLastDataPage;

            public void ResetPageCounter(object _, CancelEventArgs __)
            {
                currentPageHeaderCounter = 0;
            }

            public void CancelAfterLastDataPage(object sender, CancelEventArgs e)
            {
                int counter = currentPageHeaderCounter++;
                if (counter > capturedLastDataPage)
                    e.Cancel = true;
            }
        }
    }
}
