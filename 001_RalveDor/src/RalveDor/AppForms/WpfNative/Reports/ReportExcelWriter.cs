/*
 * Builds one right-to-left Excel worksheet with ClosedXML from a ReportOutputRequest and saves it
 * to the given path. Write first fixes the column list, then writes a header block (company,
 * title, chips, validation badge, timestamp), an optional group band, the column header row and
 * every row of AllRows. Each extra section is then appended below by WriteSection, which reuses
 * the same WriteCell and ApplyRowShade. A running row counter is passed from block to block, so
 * each block starts on the row the previous one left free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Holds no state: every Write call creates, fills, saves and disposes its own workbook.
    /// </summary>
    public sealed class ReportExcelWriter : IReportExcelWriter
    {
        public void Write(string path, ReportOutputRequest request)
        {
            // A null request throws before any workbook is created. The path is only used by
            // SaveAs, after the whole sheet has been built.
            if (request == null) throw new ArgumentNullException(Localization2.UiStrings.bSK());
            // A request without its own format falls back to two decimals; the two flags are
            // interpreted by FromDecimals.
            ReportAmountFormat fmt = request.AmountFormat ?? ReportAmountFormat.FromDecimals(2, true, true);
            // List order is sheet order: entry i is written to worksheet column i + 1 by every
            // loop below.
            List<ExportColumn> cols = new List<ExportColumn>();
            if (request.ShowCodeColumn) cols.Add(new ExportColumn { Caption = request.CodeCaption, Fixed = Localization2.UiStrings.bvX(), Width = 14 });
            cols.Add(new ExportColumn { Caption = request.CaptionCaption, Fixed = Localization2.UiStrings.cld(), Width = 46 });
            if (request.ShowNoteColumn) cols.Add(new ExportColumn { Caption = request.NoteCaption, Fixed = Localization2.UiStrings.cLy(), Width = 8 });
            // Data column widths follow the kind: Amount 17, Percent 11, Text 30, anything else
            // 13. A blank group caption becomes null so it forms no band, and captions are trimmed
            // so "A " and "A" join the same band.
            foreach (ReportColumnDefinition c in request.Columns.Where(x => x.Visible && x.Exportable))
                cols.Add(new ExportColumn { Caption = c.Caption, Group = string.IsNullOrWhiteSpace(c.GroupCaption) ? null : c.GroupCaption.Trim(), Definition = c, Width = c.Kind == ReportColumnKind.Amount ? 17 : c.Kind == ReportColumnKind.Percent ? 11 : c.Kind == ReportColumnKind.Text ? 30 : 13 });

            using (XLWorkbook wb = new XLWorkbook())
            {
                IXLWorksheet ws = wb.Worksheets.Add(SheetName(request.Title));
                ws.RightToLeft = true;
                ws.Style.Font.FontName = Localization2.UiStrings.wM();
                // r is always the next free 1-based row; each header line advances it by one.
                int r = 1;
                // May load company data from CompanyInfo when the request carries no name; an
                // empty result skips the company line.
                string company = Company(request);
                if (!string.IsNullOrWhiteSpace(company))
                {
                    ws.Cell(r, 1).Value = company; ws.Cell(r, 1).Style.Font.Bold = true; ws.Cell(r, 1).Style.Font.FontSize = 12; r++;
                }
                ws.Cell(r, 1).Value = request.Title ?? string.Empty; ws.Cell(r, 1).Style.Font.Bold = true; ws.Cell(r, 1).Style.Font.FontSize = 14;
                ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bfP()); r++;
                // A null chip list is treated as empty, so no chip rows are written.
                foreach (ReportChip c in request.HeaderChips ?? new List<ReportChip>())
                {
                    ws.Cell(r, 1).Value = c.PlainText; ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bfZ()); r++;
                }
                // The badge line appears only for a non-Ok status; Danger and Warning get their
                // own colours and any other status gets a third.
                if (request.Validation != null && request.Validation.Status != ReportValidationStatus.Ok)
                {
                    ws.Cell(r, 1).Value = Messages.MessageTexts.aLs() + request.Validation.BadgeText;
                    ws.Cell(r, 1).Style.Font.Bold = true;
                    ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(
                        request.Validation.Status == ReportValidationStatus.Danger ? Localization2.UiStrings.bfV()
                        : request.Validation.Status == ReportValidationStatus.Warning ? Localization2.UiStrings.Iek()
                        : Localization2.UiStrings.bfT());
                    r++;
                }
                ws.Cell(r, 1).Value = Localization2.UiStrings.DMc() + MelroliaFormats.FormatDateTime(DateTime.Now);
                ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bGi());
                // Skips two rows, leaving one blank row between the header block and the table.
                r += 2;

                bool hasGroups = cols.Any(x => x.Group != null);
                if (hasGroups)
                {
                    // Neighbouring columns with the same non-null group share one band. For groups
                    // [null, "A", "A", "B"]: i=0 has span 1 and no band, i=1 grows span to 2 and
                    // bands columns 2 to 3, then i=3 bands column 4. The same name on columns that
                    // are not adjacent yields separate bands.
                    for (int i = 0; i < cols.Count;)
                    {
                        string g = cols[i].Group; int span = 1;
                        while (g != null && i + span < cols.Count && cols[i + span].Group == g) span++;
                        if (g != null)
                        {
                            IXLRange band = ws.Range(r, i + 1, r, i + span);
                            // CenterContinuous centres the caption across the range without
                            // merging cells, so each cell stays individually addressable.
                            band.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.CenterContinuous;
                            band.Style.Fill.BackgroundColor = XLColor.FromHtml(Localization2.UiStrings.bfo());
                            band.Style.Font.Bold = true;
                            band.Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bGk());
                            band.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                            ws.Cell(r, i + 1).Value = g;
                        }
                        i += span;
                    }
                    // The band takes a row only when at least one column has a group; otherwise
                    // the header row directly follows the blank row.
                    r++;
                }
                // Remembered for FreezeRows, which freezes rows 1 through headRow so the title
                // block, band and header stay visible when scrolling.
                int headRow = r;
                for (int i = 0; i < cols.Count; i++)
                {
                    IXLCell h = ws.Cell(r, i + 1);
                    h.Value = cols[i].Caption ?? string.Empty; h.Style.Font.Bold = true;
                    h.Style.Fill.BackgroundColor = XLColor.FromHtml(Localization2.UiStrings.bGh());
                    h.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                    h.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    h.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    h.Style.Alignment.WrapText = true;
                    // The main table sets each column width; sections written later can only widen
                    // these columns.
                    ws.Column(i + 1).Width = cols[i].Width;
                }
                r++;
                foreach (StatementRow row in request.AllRows)
                {
                    for (int i = 0; i < cols.Count; i++) WriteCell(ws.Cell(r, i + 1), cols[i], row, fmt);
                    // Shading covers the row's full width, from column 1 to the last exported
                    // column.
                    ApplyRowShade(ws.Range(r, 1, r, cols.Count), row);
                    r++;
                }
                foreach (ReportOutputSection section in request.ExtraSections ?? new List<ReportOutputSection>())
                    r = WriteSection(ws, r + 1, section, fmt);

                ws.SheetView.FreezeRows(headRow);
                ws.PageSetup.PageOrientation = request.PreferLandscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
                // FitToPages(1, 0) scales printing to one page wide with no limit on the number of
                // pages tall.
                ws.PageSetup.FitToPages(1, 0);
                wb.SaveAs(path);
            }
        }

        private static int WriteSection(IXLWorksheet ws, int row, ReportOutputSection section, ReportAmountFormat fmt)
        {
            // A null section writes nothing, but the caller has already added one to the row, so
            // one blank row is still consumed.
            if (section == null) return row;
            // A section's own format overrides the request's format for its rows only.
            ReportAmountFormat f = section.AmountFormat ?? fmt;
            List<ExportColumn> cols = new List<ExportColumn>();
            if (section.ShowCode) cols.Add(new ExportColumn { Caption = section.CodeCaption, Fixed = Localization2.UiStrings.bvX(), Width = 14 });
            cols.Add(new ExportColumn { Caption = section.CaptionCaption, Fixed = Localization2.UiStrings.cld(), Width = 46 });
            // Section columns omit the note column and group bands, and every data column gets
            // width 17 whatever its kind.
            foreach (ReportColumnDefinition c in (section.Columns ?? new List<ReportColumnDefinition>()).Where(x => x.Visible && x.Exportable))
                cols.Add(new ExportColumn { Caption = c.Caption, Definition = c, Width = 17 });

            if (!string.IsNullOrWhiteSpace(section.Title))
            {
                ws.Cell(row, 1).Value = section.Title;
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontSize = 12;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bfP());
                row++;
            }
            // Narrative text is written only when the section has neither Rows nor SummaryRows; in
            // every other case it is ignored and the table path runs.
            if (!string.IsNullOrWhiteSpace(section.NarrativeText) && (section.Rows == null || section.Rows.Count == 0) && (section.SummaryRows == null || section.SummaryRows.Count == 0))
            {
                // After the replacement, lines are split on '\n' with empty entries dropped, so
                // blank lines produce no rows.
                foreach (string para in section.NarrativeText.Replace(Localization2.UiStrings.oM(), Localization2.UiStrings.gc()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = para.Trim();
                    // Wraps into chunks of at most 115 characters, breaking at the last space at
                    // or before index 115. For a 200-character line whose last such space is at
                    // index 110, characters 0 to 109 go to one row and the rest continue. With no
                    // space, or a space only at index 0, the cut is a hard one at 115.
                    while (line.Length > 115)
                    {
                        int cut = line.LastIndexOf(' ', 115);
                        if (cut <= 0) cut = 115;
                        ws.Cell(row, 1).Value = line.Substring(0, cut).Trim(); row++;
                        line = line.Substring(cut).Trim();
                    }
                    if (line.Length > 0) { ws.Cell(row, 1).Value = line; row++; }
                }
                return row;
            }
            for (int i = 0; i < cols.Count; i++)
            {
                IXLCell h = ws.Cell(row, i + 1);
                h.Value = cols[i].Caption ?? string.Empty; h.Style.Font.Bold = true;
                h.Style.Fill.BackgroundColor = XLColor.FromHtml(Localization2.UiStrings.bGh());
                h.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                h.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                h.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                h.Style.Alignment.WrapText = true;
                // Only widens, so a wider column set by the main table or an earlier section is
                // kept.
                if (ws.Column(i + 1).Width < cols[i].Width) ws.Column(i + 1).Width = cols[i].Width;
            }
            row++;
            // Rows come from AllRows, even though the narrative check above looked at Rows and
            // SummaryRows.
            foreach (StatementRow det in section.AllRows)
            {
                for (int i = 0; i < cols.Count; i++) WriteCell(ws.Cell(row, i + 1), cols[i], det, f);
                ApplyRowShade(ws.Range(row, 1, row, cols.Count), det);
                row++;
            }
            if (!string.IsNullOrWhiteSpace(section.FootNote))
            {
                ws.Cell(row, 1).Value = section.FootNote.Trim();
                ws.Cell(row, 1).Style.Font.Italic = true;
                row++;
            }
            return row;
        }

        private static void WriteCell(IXLCell cell, ExportColumn col, StatementRow row, ReportAmountFormat fmt)
        {
            // Fixed columns are matched first and return early, because their Definition is null
            // and the code below reads c.Key.
            if (col.Fixed == Localization2.UiStrings.bvX()) { cell.Value = row.Code ?? string.Empty; cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; return; }
            // Each level adds two indent steps, capped at 15: level 3 gives 6, and level 8 gives
            // 15 rather than 16.
            if (col.Fixed == Localization2.UiStrings.cld()) { cell.Value = row.Caption ?? string.Empty; if (row.Level > 0) cell.Style.Alignment.Indent = Math.Min(15, row.Level * 2); return; }
            if (col.Fixed == Localization2.UiStrings.cLy()) { cell.Value = row.NoteRef ?? string.Empty; cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; return; }
            ReportColumnDefinition c = col.Definition;
            object v = row[c.Key];
            // A missing key value, null or DBNull leaves the cell empty with no style applied.
            if (v == null || v == DBNull.Value) return;
            switch (c.Kind)
            {
                case ReportColumnKind.Amount:
                    decimal? d = ReportAmountFormat.ToDecimal(v);
                    // A non-numeric string is written as centred text; a non-numeric value of any
                    // other type leaves the cell empty.
                    if (!d.HasValue) { string s = v as string; if (!string.IsNullOrWhiteSpace(s)) { cell.Value = s.Trim(); cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; } return; }
                    // لماذا: يُدوَّن الرقم بعد تدويره إلى الوحدة المختارة (لا يُترك تنسيق العرض وحده يخدع من يفرغ الملف).
                    cell.Value = (double)fmt.Round(d.Value); cell.Style.NumberFormat.Format = fmt.ExcelNumberFormat; break;
                case ReportColumnKind.Percent:
                    decimal? p = ReportAmountFormat.ToDecimal(v);
                    if (!p.HasValue) return;
                    // The value is divided by 100, so 12.5 is stored as 0.125; how it appears
                    // depends on the format string set after it.
                    cell.Value = (double)(p.Value / 100m); cell.Style.NumberFormat.Format = Messages.MessageTexts.aLT(); break;
                case ReportColumnKind.Integer:
                    decimal? n = ReportAmountFormat.ToDecimal(v);
                    if (!n.HasValue) return;
                    cell.Value = (double)n.Value; cell.Style.NumberFormat.Format = Localization2.UiStrings.bfq(); break;
                case ReportColumnKind.Date:
                    // Only a real DateTime is written; a Date column holding any other type stays
                    // empty.
                    if (v is DateTime dt) { cell.Value = dt; cell.Style.NumberFormat.Format = Localization2.UiStrings.DOD(); }
                    break;
                // Text and any other kinds are written as invariant-culture strings, so number
                // separators do not depend on the machine's locale.
                default: cell.Value = Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty; break;
            }
        }

        /// <summary>
        /// Styles a whole row by its kind: Section rows get a coloured band, Header and Net rows
        /// are only bolded, Total and Grand rows get fills and top borders, and all other rows get
        /// a thin hairline bottom border.
        /// </summary>
        private static void ApplyRowShade(IXLRange range, StatementRow row)
        {
            switch (row.Kind)
            {
                case StatementRowKind.Section:
                    range.Style.Fill.BackgroundColor = XLColor.FromHtml(Localization2.UiStrings.bfo());
                    range.Style.Font.Bold = true;
                    range.Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bGk());
                    break;
                case StatementRowKind.Header:
                case StatementRowKind.Net: range.Style.Font.Bold = true; break;
                case StatementRowKind.Total:
                    range.Style.Fill.BackgroundColor = XLColor.FromHtml(Localization2.UiStrings.bfy());
                    range.Style.Font.Bold = true;
                    range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                    break;
                case StatementRowKind.Grand:
                    range.Style.Fill.BackgroundColor = XLColor.FromHtml(Localization2.UiStrings.JOO());
                    range.Style.Font.Bold = true;
                    range.Style.Font.FontColor = XLColor.FromHtml(Localization2.UiStrings.bfP());
                    range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                    range.Style.Border.BottomBorder = XLBorderStyleValues.Double;
                    break;
                default:
                    range.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                    range.Style.Border.BottomBorderColor = XLColor.FromHtml(Localization2.UiStrings.bGg());
                    break;
            }
        }

        private static string Company(ReportOutputRequest request)
        {
            // A name on the request wins. Otherwise CompanyInfo is loaded; any exception is logged
            // as a warning and an empty string is returned, so the company line is skipped and the
            // export continues.
            if (!string.IsNullOrWhiteSpace(request.CompanyName)) return request.CompanyName.Trim();
            try { CompanyInfo ci = new CompanyInfo(); ci.Data_Get(); return (ci.CompanyName ?? string.Empty).Trim(); }
            catch (Exception ex) { RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, Messages.MessageTexts.aLt(), null, Messages.MessageTexts.aLU(), Messages.MessageTexts.aLu(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Warning); return string.Empty; }
        }

        /// <summary>لماذا: حد أسماء أوراق إكسل 31 حرفًا ولا يقبل الشارطات المائلة والنقطتين في الاسم.</summary>
        private static string SheetName(string title)
        {
            // A blank title uses the UiStrings fallback. Each listed character becomes a space,
            // then the name is cut to its first 31 characters: "Q1: Sales/Cost" becomes "Q1  Sales
            // Cost".
            string name = string.IsNullOrWhiteSpace(title) ? Localization2.UiStrings.Gpn() : title.Trim();
            foreach (char ch in new[] { ':', '\\', '/', '?', '*', '[', ']' }) name = name.Replace(ch, ' ');
            return name.Length <= 31 ? name : name.Substring(0, 31);
        }

        /// <summary>
        /// Fixed is set only for the code, caption and note columns, and Definition only for data
        /// columns; WriteCell depends on exactly one of them being set. Group is used only by the
        /// main table.
        /// </summary>
        private sealed class ExportColumn { public string Caption; public string Fixed; public string Group; public ReportColumnDefinition Definition; public double Width; }
    }
}
