/*
 * Turns a ledger DataSet and a GeneralLedgerPrintRequest into a landscape A4, right-to-left
 * DevExpress XtraReport, in one of two layouts chosen by request.IsOfficial. Build creates a
 * builder for one use; it flattens the source tables into a new DataTable of display strings,
 * sizes the amount columns from the longest of those strings, and then adds header, detail and
 * footer bands over that table. The preliminary layout binds a fixed ten-cell detail row to one
 * statement row for each LedgerData row. The official layout interleaves account, header and
 * transaction records in LineIndex order and rebuilds the detail band's controls for each record
 * in BeforePrint. Amounts become text once, through FormatAmount and FormatBalance, before any
 * band sees them.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Holds no state beyond one Build call; the private constructor means every report comes from
    /// a fresh instance created by Build.
    /// </summary>
    public sealed class GeneralLedgerStatementReportBuilder
    {
        /// <summary>
        /// Kept whole because the official path needs both the LedgerData and LedgerLines tables
        /// from it; may be null.
        /// </summary>
        private readonly DataSet _reportData;
        /// <summary>
        /// LedgerData table alone, used by the preliminary path; null when the set is null or has
        /// no table of that name.
        /// </summary>
        private readonly DataTable _dataSource;
        /// <summary>
        /// Supplies IsOfficial, the period dates and the company name; the constructor guarantees
        /// it is not null.
        /// </summary>
        private readonly GeneralLedgerPrintRequest _request;

        private GeneralLedgerStatementReportBuilder(DataSet reportData, GeneralLedgerPrintRequest request)
        {
            _reportData = reportData;
            // A null set or a missing LedgerData table leaves _dataSource null rather than
            // throwing, so the preliminary report still builds, just with no rows.
            _dataSource = reportData != null && reportData.Tables.Contains("LedgerData") ? reportData.Tables["LedgerData"] : null;
            // Unlike reportData, a null request is rejected at once with ArgumentNullException,
            // before any layout work.
            _request = request ?? throw new ArgumentNullException("request");
        }

        public static XtraReport Build(DataSet reportData, GeneralLedgerPrintRequest request)
        {
            var builder = new GeneralLedgerStatementReportBuilder(reportData, request);
            // IsOfficial selects the whole pipeline: data table shape, column widths, bands and
            // footer options all differ between the two branches.
            return builder._request.IsOfficial ? builder.BuildOfficialReport() : builder.BuildPreliminaryReport();
        }

        private XtraReport BuildPreliminaryReport()
        {
            // The statement table is built before the report so its formatted text can drive the
            // column widths below.
            var reportTable = BuildAccountStatementTable(_dataSource);
            var report = new XtraReport
            {
                Landscape = true,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new DXMargins(35, 35, 65, 60),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };

            // Printable width is the page width minus the left and right margins; every width
            // array below is fitted to this figure.
            var contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // One width shared by all amount columns, taken from the longest text in any of the
            // four display columns and clamped to the range 90 to 128.
            var lineValueWidth = CalculateTextColumnWidth(reportTable, 90f, 128f, "DebitDisplay", "CreditDisplay", "RunningBalanceAmountDisplay", "RunningBalanceDisplay");
            // The last column, the balance with its side text, is never narrower than 104 even
            // when the amounts are short.
            var symbolWidth = Math.Max(lineValueWidth, 104f);
            // Ten widths in header order; index 5, the Notes column, starts at 0 and takes
            // whatever width the other nine leave over.
            var accountHeaderWidths = new[]
            {
                34f,
                74f,
                86f,
                42f,
                104f,
                0f,
                lineValueWidth,
                lineValueWidth,
                lineValueWidth,
                symbolWidth
            };
            // Notes width is the remainder after summing every other column, so the row always
            // spans exactly contentWidth at this point.
            accountHeaderWidths[5] = contentWidth - accountHeaderWidths.Where((w, index) => index != 5).Sum();
            // When Notes would be narrower than 190, the shortfall is taken back from the other
            // columns: 35% from column 4, 25% from column 2 and 40% spread evenly over the four
            // amount columns, each with a floor.
            if (accountHeaderWidths[5] < 190f)
            {
                var adjustment = 190f - accountHeaderWidths[5];
                accountHeaderWidths[4] = Math.Max(82f, accountHeaderWidths[4] - (adjustment * 0.35f));
                accountHeaderWidths[2] = Math.Max(70f, accountHeaderWidths[2] - (adjustment * 0.25f));
                var valueAdjustment = (adjustment * 0.4f) / 4f;
                // Columns 6, 7 and 8 are all reset from column 6's current width, so they stay
                // equal. Example with contentWidth 1000 and lineValueWidth 128: Notes starts at
                // 148, so the adjustment is 42; column 4 becomes 89.3, column 2 becomes 75.5, each
                // amount column becomes 123.8, and the recomputed Notes width is exactly 190.
                accountHeaderWidths[6] = accountHeaderWidths[7] = accountHeaderWidths[8] = Math.Max(84f, accountHeaderWidths[6] - valueAdjustment);
                accountHeaderWidths[9] = Math.Max(96f, accountHeaderWidths[9] - valueAdjustment);
                // Recomputed after the shrink so the row again sums to contentWidth; if any floor
                // was hit, Notes can still end up below 190.
                accountHeaderWidths[5] = contentWidth - accountHeaderWidths.Where((w, index) => index != 5).Sum();
            }
            // Ten captions, one per width and one per detail cell below; the three arrays must
            // keep the same order and length.
            var transactionHeaders = new[] { "رقم الحركة", "التاريخ", "البيان", "المرجع", "النوع", "الرصيد", "المدين", "الدائن", "الرصيد", "جهة الرصيد" };

            // DataMember must match the table's name for the [Column] expressions in the detail
            // cells to resolve.
            report.DataSource = reportTable;
            report.DataMember = reportTable.TableName;
            // Band order: report header, then a page header carrying the column captions, the
            // bound detail row, and the page footer.
            report.Bands.Add(BuildPreliminaryHeader(contentWidth));
            report.Bands.Add(BuildAccountHeader(contentWidth, transactionHeaders, accountHeaderWidths));
            report.Bands.Add(BuildReportDetail(report, contentWidth, accountHeaderWidths));
            report.Bands.Add(BuildPreliminaryFooter(contentWidth));

            return report;
        }

        private XtraReport BuildOfficialReport()
        {
            // The official table holds three kinds of records (Account, Header and Transaction) in
            // one sequence, which BuildOfficialDetail tells apart by RecordType.
            var reportTable = BuildOfficialAccountStatementTable();
            var report = new XtraReport
            {
                Landscape = true,
                PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4,
                Margins = new DXMargins(35, 35, 55, 55),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };

            var contentWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            // The range 92 to 132 is slightly wider than the preliminary one, and line-level
            // amounts as well as opening amounts count toward the longest text.
            var lineValueWidth = CalculateTextColumnWidth(
                reportTable,
                92f,
                132f,
                "DebitDisplay",
                "CreditDisplay",
                "RunningBalanceAmountDisplay",
                "RunningBalanceSideDisplay",
                "LineDebitDisplay",
                "LineCreditDisplay");
            // Two separate width sets: six columns for each account card and six for the
            // transaction table beneath it.
            var accountWidths = CreateOfficialAccountHeaderWidths(contentWidth, lineValueWidth);
            var lineWidths = CreateOfficialLineWidths(contentWidth, lineValueWidth);

            report.DataSource = reportTable;
            report.DataMember = reportTable.TableName;
            report.Bands.Add(BuildOfficialHeader(contentWidth));
            // No page header band: column captions are printed per account as Header records
            // inside the detail band.
            report.Bands.Add(BuildOfficialDetail(report, contentWidth, accountWidths, lineWidths));
            report.Bands.Add(BuildOfficialFooter(contentWidth));

            return report;
        }

        /// <summary>
        /// Produces one statement row for every ledger row, with every column stored as already
        /// formatted text, so the bound cells only display strings.
        /// </summary>
        private DataTable BuildAccountStatementTable(DataTable ledgerTable)
        {
            var statementTable = new DataTable("GeneralLedgerStatement");
            statementTable.Columns.Add("LineIndex", typeof(string));
            statementTable.Columns.Add("Date", typeof(string));
            statementTable.Columns.Add("Description", typeof(string));
            statementTable.Columns.Add("ReferenceNumber", typeof(string));
            statementTable.Columns.Add("CounterAccountName", typeof(string));
            statementTable.Columns.Add("Notes", typeof(string));
            statementTable.Columns.Add("DebitDisplay", typeof(string));
            statementTable.Columns.Add("CreditDisplay", typeof(string));
            statementTable.Columns.Add("RunningBalanceAmountDisplay", typeof(string));
            statementTable.Columns.Add("RunningBalanceDisplay", typeof(string));
            statementTable.Columns.Add("EntryKindLabel", typeof(string));
            statementTable.Columns.Add("AccountCode", typeof(string));
            statementTable.Columns.Add("AccountName", typeof(string));

            // Returns the empty but fully shaped table, so the binding and width code still find
            // every column they reference.
            if (ledgerTable == null)
            {
                return statementTable;
            }

            // Counts only rows whose EntryKindLabel is Line; other rows get a blank LineIndex, so
            // numbering runs 1, 2, 3 across the real lines only.
            var lineIndex = 0;
            // Reading a column the ledger table lacks throws from the DataRow indexer; only
            // RunningBalanceSide is checked for before use.
            foreach (DataRow transaction in ledgerTable.Rows)
            {
                var entryKind = Convert.ToString(transaction["EntryKindLabel"]) ?? string.Empty;
                var transactionRow = statementTable.NewRow();
                transactionRow["LineIndex"] = entryKind == "Line" ? (++lineIndex).ToString() : string.Empty;
                // Dates are written as yyyy-MM-dd with the invariant culture, so the printed date
                // does not follow the user's locale; a DBNull date becomes blank.
                transactionRow["Date"] = transaction["EntryDate"] == DBNull.Value ? string.Empty : Convert.ToDateTime(transaction["EntryDate"]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                transactionRow["Description"] = Convert.ToString(transaction["Description"]) ?? string.Empty;
                // A DBNull or zero VoucherLedgerLineID shows as a blank reference, so 0 is never
                // printed as a reference number.
                transactionRow["ReferenceNumber"] = transaction["VoucherLedgerLineID"] != DBNull.Value && Convert.ToInt32(transaction["VoucherLedgerLineID"]) != 0
                    ? (Convert.ToString(transaction["VoucherLedgerLineID"]) ?? string.Empty)
                    : string.Empty;
                transactionRow["CounterAccountName"] = global::App.ReportFormatHelper.NormalizeRegType(transaction["CounterAccountName"]);
                transactionRow["Notes"] = Convert.ToString(transaction["Notes"]) ?? string.Empty;
                transactionRow["DebitDisplay"] = FormatAmount(transaction["Debit"]);
                transactionRow["CreditDisplay"] = FormatAmount(transaction["Credit"]);
                // The bare amount and the amount joined with its side are kept in separate
                // columns, which fill the last two cells of the row.
                transactionRow["RunningBalanceAmountDisplay"] = FormatAmount(transaction["RunningBalance"]);
                // The side text is appended only when the source table has a RunningBalanceSide
                // column; otherwise this column equals the bare amount.
                transactionRow["RunningBalanceDisplay"] = FormatBalance(
                    FormatAmount(transaction["RunningBalance"]),
                    transaction.Table.Columns.Contains("RunningBalanceSide") ? Convert.ToString(transaction["RunningBalanceSide"]) : string.Empty);
                transactionRow["EntryKindLabel"] = entryKind;
                transactionRow["AccountCode"] = Convert.ToString(transaction["AccountCode"]) ?? string.Empty;
                transactionRow["AccountName"] = Convert.ToString(transaction["AccountName"]) ?? string.Empty;
                statementTable.Rows.Add(transactionRow);
            }

            return statementTable;
        }

        /// <summary>
        /// Builds a flat sequence for the official layout: for each account, one Account row with
        /// opening figures, then (only if it has lines) one Header row and its Transaction rows.
        /// </summary>
        private DataTable BuildOfficialAccountStatementTable()
        {
            var statementTable = new DataTable("GeneralLedgerOfficialStatement");
            statementTable.Columns.Add("RecordType", typeof(string));
            // AccountId and LineIndex are typed int here, unlike the all-string preliminary table,
            // so the final sort on LineIndex compares numbers rather than text.
            statementTable.Columns.Add("AccountId", typeof(int));
            statementTable.Columns.Add("AccountCode", typeof(string));
            statementTable.Columns.Add("AccountName", typeof(string));
            statementTable.Columns.Add("DebitDisplay", typeof(string));
            statementTable.Columns.Add("CreditDisplay", typeof(string));
            statementTable.Columns.Add("RunningBalanceAmountDisplay", typeof(string));
            statementTable.Columns.Add("RunningBalanceSideDisplay", typeof(string));
            statementTable.Columns.Add("OpeningBalanceSide", typeof(string));
            statementTable.Columns.Add("Date", typeof(string));
            statementTable.Columns.Add("Description", typeof(string));
            statementTable.Columns.Add("CounterAccountName", typeof(string));
            statementTable.Columns.Add("LineDebitDisplay", typeof(string));
            statementTable.Columns.Add("LineCreditDisplay", typeof(string));
            statementTable.Columns.Add("Notes", typeof(string));
            statementTable.Columns.Add("LineIndex", typeof(int));

            // Both source tables are required; if either is missing the shaped but empty table is
            // returned and the report prints no account cards.
            if (_reportData == null || !_reportData.Tables.Contains("LedgerData") || !_reportData.Tables.Contains("LedgerLines"))
            {
                return statementTable;
            }

            var accounts = _reportData.Tables["LedgerData"];
            var lines = _reportData.Tables["LedgerLines"];

            // One counter shared by all three record kinds, so LineIndex is a single increasing
            // sequence in insertion order across the whole table.
            var lineIndex = 0;
            // Accounts are ordered by AccountCode as text, so a code of 10 sorts before a code of
            // 9.
            foreach (var account in accounts.AsEnumerable().OrderBy(row => Convert.ToString(row["AccountCode"])))
            {
                var accountId = Convert.ToInt32(account["AccountId"]);
                var accountRow = statementTable.NewRow();
                accountRow["RecordType"] = "Account";
                accountRow["AccountId"] = accountId;
                accountRow["AccountCode"] = Convert.ToString(account["AccountCode"]) ?? string.Empty;
                accountRow["AccountName"] = Convert.ToString(account["AccountName"]) ?? string.Empty;
                accountRow["DebitDisplay"] = FormatAmount(account["OpeningDebit"]);
                accountRow["CreditDisplay"] = FormatAmount(account["OpeningCredit"]);
                accountRow["RunningBalanceAmountDisplay"] = FormatAmount(account["OpeningRunningBalanceAmount"]);
                // The side display is built from OpeningRunningBalance, while the bare amount
                // above comes from OpeningRunningBalanceAmount.
                accountRow["RunningBalanceSideDisplay"] = FormatBalance(FormatAmount(account["OpeningRunningBalance"]), Convert.ToString(account["OpeningBalanceSide"]));
                accountRow["OpeningBalanceSide"] = Convert.ToString(account["OpeningBalanceSide"]) ?? string.Empty;
                accountRow["LineIndex"] = ++lineIndex;
                statementTable.Rows.Add(accountRow);

                // Lines for the current account are ordered by entry date, then VoucherLineId,
                // then VoucherLedgerLineID, giving a stable order for lines that share a date.
                var accountLines = lines.AsEnumerable()
                    .Where(row => Convert.ToInt32(row["AccountId"]) == accountId)
                    .OrderBy(row => Convert.ToDateTime(row["EntryDate"]))
                    .ThenBy(row => Convert.ToInt32(row["VoucherLineId"]))
                    .ThenBy(row => Convert.ToInt32(row["VoucherLedgerLineID"]))
                    .ToList();
                // An account with no lines gets only its Account row: no empty Header row is added
                // under it.
                if (accountLines.Count == 0)
                {
                    continue;
                }

                // A Header record carries no values; it only tells the detail band to draw the
                // column captions before the transactions.
                var headerRow = statementTable.NewRow();
                headerRow["RecordType"] = "Header";
                headerRow["AccountId"] = accountId;
                headerRow["LineIndex"] = ++lineIndex;
                statementTable.Rows.Add(headerRow);

                foreach (var transaction in accountLines)
                {
                    var transactionRow = statementTable.NewRow();
                    transactionRow["RecordType"] = "Transaction";
                    transactionRow["AccountId"] = accountId;
                    transactionRow["Date"] = transaction["EntryDate"] == DBNull.Value
                        ? string.Empty
                        : Convert.ToDateTime(transaction["EntryDate"]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    transactionRow["Description"] = Convert.ToString(transaction["Description"]) ?? string.Empty;
                    transactionRow["CounterAccountName"] = global::App.ReportFormatHelper.NormalizeRegType(transaction["CounterAccountName"]);
                    transactionRow["LineDebitDisplay"] = FormatAmount(transaction["Debit"]);
                    transactionRow["LineCreditDisplay"] = FormatAmount(transaction["Credit"]);
                    transactionRow["Notes"] = Convert.ToString(transaction["Notes"]) ?? string.Empty;
                    transactionRow["LineIndex"] = ++lineIndex;
                    statementTable.Rows.Add(transactionRow);
                }
            }

            // Because LineIndex rises with each row added, this sort keeps insertion order;
            // ToTable then returns a new table in that order for binding.
            statementTable.DefaultView.Sort = "LineIndex asc";
            return statementTable.DefaultView.ToTable();
        }

        private ReportHeaderBand BuildPreliminaryHeader(float contentWidth)
        {
            // The final true and the null third argument are passed through unchanged to the
            // shared style helper.
            return MelroliaAnalyticalReportStyle.BuildHeader(
                contentWidth,
                "كشف حساب لدفتر الأستاذ",
                "الفترة من " + MelroliaFormats.FormatDate(_request.DateFrom) + " إلى " + MelroliaFormats.FormatDate(_request.DateTo),
                null,
                true);
        }

        private ReportHeaderBand BuildOfficialHeader(float contentWidth)
        {
            // Uses the local three-argument overload below, which draws a company name line above
            // the same title and period text.
            return BuildOfficialHeader(
                contentWidth,
                "كشف حساب لدفتر الأستاذ",
                "الفترة من " + MelroliaFormats.FormatDate(_request.DateFrom) + " إلى " + MelroliaFormats.FormatDate(_request.DateTo));
        }

        private PageHeaderBand BuildAccountHeader(float contentWidth, string[] headers, float[] widths)
        {
            // Being a page header, the caption row repeats at the top of each page above the
            // detail rows; the band is 4 taller than its 34-high table.
            var header = new PageHeaderBand { HeightF = 38f };
            var table = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(contentWidth, 34f),
                BackColor = Color.FromArgb(52, 73, 94),
                ForeColor = Color.White,
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderWidth = 1f,
                Font = new DevExpress.Drawing.DXFont("Tajawal", 8.2f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var headerRow = new XRTableRow { HeightF = 34f };
            // Widths are looked up by the same index as the captions, so widths must have at least
            // as many entries as headers.
            for (var i = 0; i < headers.Length; i++)
            {
                headerRow.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    TextAlignment = i >= 6 ? TextAlignment.MiddleRight : TextAlignment.MiddleCenter,
                    Multiline = i < 6,
                    WordWrap = i < 6,
                    CanGrow = false,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 1, 1)
                });
            }

            table.Rows.Add(headerRow);
            header.Controls.Add(table);
            // Cells are added in logical order and then handed to the shared layout helper, after
            // the table has been placed in the band.
            ReverseTableCells(table);
            return header;
        }

        private DetailBand BuildReportDetail(XtraReport report, float contentWidth, float[] accountHeaderWidths)
        {
            // KeepTogether keeps a row from being split across pages; the 34 height matches the
            // table and row heights below.
            var detail = new DetailBand
            {
                HeightF = 34f,
                KeepTogether = true
            };
            var row = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(contentWidth, 34f),
                Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderColor = Color.LightGray,
                BorderWidth = 0.7f,
                Font = new DevExpress.Drawing.DXFont("Tajawal", 8.2f),
                TextAlignment = TextAlignment.MiddleCenter
            };
            var cells = new XRTableRow { HeightF = 34f };
            // Cell order and width indices match the ten captions in BuildAccountHeader, so a
            // column added in one place must be added in the other.
            cells.Cells.Add(CreateCell("[LineIndex]", accountHeaderWidths[0], TextAlignment.MiddleCenter, false));
            cells.Cells.Add(CreateCell("[Date]", accountHeaderWidths[1], TextAlignment.MiddleCenter, false));
            cells.Cells.Add(CreateCell("[Description]", accountHeaderWidths[2], TextAlignment.MiddleCenter, false));
            cells.Cells.Add(CreateCell("[ReferenceNumber]", accountHeaderWidths[3], TextAlignment.MiddleCenter, false));
            cells.Cells.Add(CreateCell("[CounterAccountName]", accountHeaderWidths[4], TextAlignment.MiddleCenter, false));
            // Only the Notes cell is built with the isRtl flag, which also makes it the one cell
            // that can grow and wrap.
            cells.Cells.Add(CreateCell("[Notes]", accountHeaderWidths[5], TextAlignment.MiddleRight, true));
            cells.Cells.Add(CreateCell("[DebitDisplay]", accountHeaderWidths[6], TextAlignment.MiddleRight, false));
            cells.Cells.Add(CreateCell("[CreditDisplay]", accountHeaderWidths[7], TextAlignment.MiddleRight, false));
            cells.Cells.Add(CreateCell("[RunningBalanceAmountDisplay]", accountHeaderWidths[8], TextAlignment.MiddleRight, false));
            cells.Cells.Add(CreateCell("[RunningBalanceDisplay]", accountHeaderWidths[9], TextAlignment.MiddleRight, false));
            row.Rows.Add(cells);

            // Rules key on a RecordType column; they are registered once on the report's rule
            // sheet and also attached to the row table.
            var accountRule = new FormattingRule { Condition = "[RecordType] = 'Account'" };
            accountRule.Formatting.BackColor = Color.FromArgb(245, 245, 245);
            accountRule.Formatting.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.2f, DXFontStyle.Bold);
            var headerRule = new FormattingRule { Condition = "[RecordType] = 'Header'" };
            headerRule.Formatting.BackColor = Color.FromArgb(221, 235, 247);
            headerRule.Formatting.ForeColor = Color.FromArgb(31, 78, 121);
            headerRule.Formatting.Font = new DevExpress.Drawing.DXFont("Tajawal", 8.2f, DXFontStyle.Bold);
            EnsureFormattingRule(report, accountRule);
            EnsureFormattingRule(report, headerRule);
            row.FormattingRules.Add(accountRule);
            row.FormattingRules.Add(headerRule);
            ReverseTableCells(row);

            detail.Controls.Add(row);
            return detail;
        }

        private PageFooterBand BuildPreliminaryFooter(float contentWidth)
        {
            // The preliminary footer passes IsOfficial false explicitly, while the official footer
            // relies on the helper's default options.
            return MelroliaReportFooter.Build(contentWidth, new MelroliaReportFooter.FooterOptions { IsOfficial = false });
        }

        private ReportHeaderBand BuildOfficialHeader(float contentWidth, string title, string subtitle)
        {
            // The fixed 106 height leaves room for the three labels and the rule drawn at 86 below
            // them.
            var header = new ReportHeaderBand { HeightF = 106f, KeepTogether = true };
            // A blank or whitespace-only company name falls back to MelroliaCompanyIdentity.Name.
            var companyName = (_request.CompanyName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(companyName))
            {
                companyName = Classes.MelroliaCompanyIdentity.Name;
            }

            // Layout from the top down: company name at y 4, title at 28, period subtitle at 58,
            // and a 2-wide black rule at 86.
            header.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0f, 4f),
                SizeF = new SizeF(contentWidth, 20f),
                Font = new DevExpress.Drawing.DXFont("Tajawal", 10.5f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = companyName
            });
            header.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0f, 28f),
                SizeF = new SizeF(contentWidth, 28f),
                Font = new DevExpress.Drawing.DXFont("Tajawal", 14f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = title ?? string.Empty
            });
            header.Controls.Add(new XRLabel
            {
                LocationF = new PointF(0f, 58f),
                SizeF = new SizeF(contentWidth, 18f),
                Font = new DevExpress.Drawing.DXFont("Tajawal", 9f),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = subtitle ?? string.Empty
            });
            header.Controls.Add(new XRLine
            {
                LocationF = new PointF(0f, 86f),
                SizeF = new SizeF(contentWidth, 1f),
                LineWidth = 2f,
                ForeColor = Color.Black
            });
            return header;
        }

        private DetailBand BuildOfficialDetail(XtraReport report, float contentWidth, float[] accountHeaderWidths, float[] lineWidths)
        {
            // The 54 height is only a starting value; the BeforePrint handler resets it for every
            // record it draws.
            var detail = new DetailBand
            {
                HeightF = 54f,
                KeepTogether = true
            };

            // Runs once per data row; the band's controls are cleared and rebuilt from the current
            // row, so its content is plain text rather than bound expressions.
            detail.BeforePrint += (sender, args) =>
            {
                detail.Controls.Clear();
                // GetCurrentRow yields the DataRowView of the bound table's current row; anything
                // else leaves the band cleared for that pass.
                var current = report.GetCurrentRow() as System.Data.DataRowView;
                if (current == null)
                {
                    return;
                }

                var rowType = Convert.ToString(current["RecordType"]) ?? string.Empty;
                // Each record kind sets its own height to match the table it draws: 50 for an
                // account card, 28 for captions and 21 for a transaction line.
                if (rowType == "Account")
                {
                    detail.HeightF = 50f;
                    AddOfficialAccountCard(detail, current, contentWidth, accountHeaderWidths);
                    return;
                }

                if (rowType == "Header")
                {
                    detail.HeightF = 28f;
                    AddOfficialTableHeader(detail, contentWidth, lineWidths);
                    return;
                }

                // A RecordType outside the three known values leaves the band empty but keeps
                // whatever height the previous record set.
                if (rowType == "Transaction")
                {
                    detail.HeightF = 21f;
                    AddOfficialTransactionRow(detail, current, contentWidth, lineWidths);
                }
            };

            return detail;
        }

        /// <summary>
        /// Draws a two-row card: six captions on a gray row, then the account's code, name, opening
        /// debit, credit, balance amount and balance with side.
        /// </summary>
        private void AddOfficialAccountCard(DetailBand band, System.Data.DataRowView row, float contentWidth, float[] widths)
        {
            var headers = new[]
            {
                "رمز الحساب",
                "اسم الحساب",
                "المدين",
                "الدائن",
                "الرصيد",
                "جهة الرصيد"
            };
            var table = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(contentWidth, 50f),
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderColor = Color.Silver,
                BorderWidth = 1f,
                Font = new DevExpress.Drawing.DXFont("Tajawal", 8.8f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var headerRow = new XRTableRow { HeightF = 24f };
            // The card widths come from CreateOfficialAccountHeaderWidths and must hold at least
            // six entries; captions from index 2 on, the amount columns, are right-aligned.
            for (var i = 0; i < headers.Length; i++)
            {
                headerRow.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    BackColor = Color.FromArgb(245, 245, 245),
                    TextAlignment = i >= 2 ? TextAlignment.MiddleRight : TextAlignment.MiddleCenter,
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    WordWrap = false,
                    Multiline = false,
                    CanGrow = false,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 1, 1)
                });
            }

            var valueRow = new XRTableRow { HeightF = 26f };
            // Value cells use the header style (bold, larger padding) because isHeader is true;
            // only the account name cell wraps.
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["AccountCode"]) ?? string.Empty, widths[0], TextAlignment.MiddleCenter, true, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["AccountName"]) ?? string.Empty, widths[1], TextAlignment.MiddleRight, true, true));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["DebitDisplay"]) ?? string.Empty, widths[2], TextAlignment.MiddleRight, true, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["CreditDisplay"]) ?? string.Empty, widths[3], TextAlignment.MiddleRight, true, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["RunningBalanceAmountDisplay"]) ?? string.Empty, widths[4], TextAlignment.MiddleRight, true, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["RunningBalanceSideDisplay"]) ?? string.Empty, widths[5], TextAlignment.MiddleRight, true, false));
            table.Rows.Add(headerRow);
            table.Rows.Add(valueRow);
            ReverseTableCells(table);
            band.Controls.Add(table);
        }

        /// <summary>
        /// Draws the caption row that a Header record stands for, using the same six widths as the
        /// transaction rows that follow it.
        /// </summary>
        private void AddOfficialTableHeader(DetailBand band, float contentWidth, float[] widths)
        {
            var headers = new[]
            {
                "التاريخ",
                "البيان",
                "النوع",
                MelroliaReportTerminology.Debit,
                MelroliaReportTerminology.Credit,
                "الرصيد"
            };
            var table = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(contentWidth, 28f),
                BackColor = Color.FromArgb(245, 245, 245),
                Borders = DevExpress.XtraPrinting.BorderSide.All,
                BorderColor = Color.Black,
                BorderWidth = 0.9f,
                Font = new DevExpress.Drawing.DXFont("Tajawal", 8.8f, DXFontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var headerRow = new XRTableRow { HeightF = 28f };
            for (var i = 0; i < headers.Length; i++)
            {
                headerRow.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    TextAlignment = i == 3 || i == 4 ? TextAlignment.MiddleRight : TextAlignment.MiddleCenter,
                    RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                    WordWrap = false,
                    Multiline = false,
                    CanGrow = false,
                    Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 1, 1)
                });
            }

            table.Rows.Add(headerRow);
            ReverseTableCells(table);
            band.Controls.Add(table);
        }

        /// <summary>
        /// Writes one transaction's fields as literal text, in the order set by
        /// CreateOfficialLineWidths; the Notes cell in the sixth slot is the only one that wraps.
        /// </summary>
        private void AddOfficialTransactionRow(DetailBand band, System.Data.DataRowView row, float contentWidth, float[] widths)
        {
            var table = new XRTable
            {
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(contentWidth, 21f),
                Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom,
                BorderColor = Color.LightGray,
                BorderWidth = 0.65f,
                Font = new DevExpress.Drawing.DXFont("Tajawal", 7.9f),
                TextAlignment = TextAlignment.MiddleCenter
            };

            var valueRow = new XRTableRow { HeightF = 21f };
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["Date"]) ?? string.Empty, widths[0], TextAlignment.MiddleCenter, false, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["Description"]) ?? string.Empty, widths[1], TextAlignment.MiddleCenter, false, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["CounterAccountName"]) ?? string.Empty, widths[2], TextAlignment.MiddleCenter, false, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["LineDebitDisplay"]) ?? string.Empty, widths[3], TextAlignment.MiddleRight, false, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["LineCreditDisplay"]) ?? string.Empty, widths[4], TextAlignment.MiddleRight, false, false));
            valueRow.Cells.Add(CreateOfficialLineCell(Convert.ToString(row["Notes"]) ?? string.Empty, widths[5], TextAlignment.MiddleRight, false, true));
            table.Rows.Add(valueRow);
            ReverseTableCells(table);
            band.Controls.Add(table);
        }

        private PageFooterBand BuildOfficialFooter(float contentWidth)
        {
            return MelroliaReportFooter.Build(contentWidth);
        }

        /// <summary>
        /// Binds Text to a report expression evaluated at BeforePrint, so each printed row shows
        /// the current record's column value.
        /// </summary>
        private XRTableCell CreateCell(string expression, float width, TextAlignment alignment, bool isRtl = false)
        {
            var cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = alignment,
                Font = new DevExpress.Drawing.DXFont("Tajawal", 8.2f),
                RightToLeft = isRtl ? DevExpress.XtraReports.UI.RightToLeft.Yes : DevExpress.XtraReports.UI.RightToLeft.No,
                CanGrow = isRtl,
                Multiline = isRtl,
                WordWrap = isRtl,
                Padding = new DevExpress.XtraPrinting.PaddingInfo(3, 3, 2, 2)
            };
            // Setting this priority flag makes the cell's own alignment take effect over the
            // alignment set on its parent table.
            cell.StylePriority.UseTextAlignment = true;
            cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expression));
            return cell;
        }

        /// <summary>
        /// Static text cell; isHeader raises the font from 8.1 to 8.6, bolds it and widens the
        /// horizontal padding from 2 to 3.
        /// </summary>
        private XRTableCell CreateOfficialLineCell(string text, float width, TextAlignment alignment, bool isHeader, bool isRtl = false)
        {
            return new XRTableCell
            {
                Text = text ?? string.Empty,
                WidthF = width,
                TextAlignment = alignment,
                Font = new DevExpress.Drawing.DXFont("Tajawal", isHeader ? 8.6f : 8.1f, isHeader ? DXFontStyle.Bold : DXFontStyle.Regular),
                RightToLeft = isRtl ? DevExpress.XtraReports.UI.RightToLeft.Yes : DevExpress.XtraReports.UI.RightToLeft.No,
                CanGrow = isRtl,
                Multiline = isRtl,
                WordWrap = isRtl,
                Padding = isHeader ? new DevExpress.XtraPrinting.PaddingInfo(3, 3, 1, 1) : new DevExpress.XtraPrinting.PaddingInfo(2, 2, 1, 1),
                StylePriority = { UseTextAlignment = true }
            };
        }

        /// <summary>
        /// Six card widths: 92 for the code, three amount columns at lineValueWidth, at least 104
        /// for the balance with side, and the remainder for the account name.
        /// </summary>
        private float[] CreateOfficialAccountHeaderWidths(float contentWidth, float lineValueWidth)
        {
            var balanceSideWidth = 92f;
            var widths = new[]
            {
                balanceSideWidth,
                0f,
                lineValueWidth,
                lineValueWidth,
                lineValueWidth,
                lineValueWidth
            };
            widths[5] = Math.Max(lineValueWidth, 104f);
            // The name column gets the remainder but never less than 220. Example: contentWidth
            // 1099 and lineValueWidth 132 give 1099 - 92 - 132*4 = 479; when the remainder is
            // under 220 the widths add up to more than contentWidth.
            widths[1] = Math.Max(220f, contentWidth - widths[0] - widths[2] - widths[3] - widths[4] - widths[5]);
            return widths;
        }

        /// <summary>
        /// Six line widths: 78 for the date, 84 for the description, 126 for the counter account,
        /// two amount columns, and the rest for the last column.
        /// </summary>
        private float[] CreateOfficialLineWidths(float contentWidth, float lineValueWidth)
        {
            var amountWidth = lineValueWidth;
            var widths = new[]
            {
                78f,
                84f,
                126f,
                amountWidth,
                amountWidth,
                0f
            };
            // The last column takes the remainder with a floor of 300. Example: contentWidth 1099
            // and amount width 132 give 1099 - 78 - 84 - 126 - 264 = 547.
            widths[5] = Math.Max(300f, contentWidth - widths[0] - widths[1] - widths[2] - widths[3] - widths[4]);
            return widths;
        }

        /// <summary>
        /// Estimates a width from the longest text found in any of the named columns, at about 6.1
        /// units per character plus 18, then clamps it to the given range.
        /// </summary>
        private float CalculateTextColumnWidth(System.Data.DataTable table, float minimumWidth, float maximumWidth, params string[] columnNames)
        {
            var longestLength = 0;
            if (table != null && columnNames != null)
            {
                foreach (string columnName in columnNames)
                {
                    // Blank names and columns the table lacks are skipped, so a name from the
                    // other layout's column list is harmless.
                    if (string.IsNullOrWhiteSpace(columnName) || !table.Columns.Contains(columnName))
                    {
                        continue;
                    }

                    foreach (System.Data.DataRow row in table.Rows)
                    {
                        var text = Convert.ToString(row[columnName]) ?? string.Empty;
                        if (text.Length > longestLength)
                        {
                            longestLength = text.Length;
                        }
                    }
                }
            }

            // Example: a longest value of 12 characters gives 18 + 73.2 = 91.2, inside 90 to 128;
            // 20 characters gives 140, clamped to 128; an empty table gives 18, raised to the
            // minimum.
            var width = 18f + (longestLength * 6.1f);
            if (width < minimumWidth)
            {
                width = minimumWidth;
            }
            if (width > maximumWidth)
            {
                width = maximumWidth;
            }
            return width;
        }

        /// <summary>
        /// Every table in this builder is passed through here after its cells are added, so all of
        /// them go through the shared helper the same way.
        /// </summary>
        private void ReverseTableCells(XRTable table)
        {
            Classes.ArabicReportLayoutHelper.ReverseTable(table);
        }

        /// <summary>
        /// Adds the rule to the report's rule sheet only when that same instance is not already
        /// there, so repeated calls do not register it twice.
        /// </summary>
        private void EnsureFormattingRule(XtraReport report, FormattingRule rule)
        {
            if (!report.FormattingRuleSheet.Contains(rule))
            {
                report.FormattingRuleSheet.Add(rule);
            }
        }

        /// <summary>
        /// Appends the side text after a space only when both parts are non-blank and the side is
        /// not the literal compared here; otherwise the amount is returned alone, so a balance of
        /// 1,250 with a non-blank side X becomes 1,250 X.
        /// </summary>
        private static string FormatBalance(string amountText, string sideText)
        {
            return !string.IsNullOrWhiteSpace(amountText) && !string.IsNullOrWhiteSpace(sideText) && sideText != "متوازن"
                ? amountText + " " + sideText
                : amountText;
        }

        /// <summary>
        /// Null or DBNull gives a blank cell rather than 0, so an absent amount prints nothing.
        /// </summary>
        private string FormatAmount(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            var numericValue = 0m;
            // A decimal is used as is; any other value is turned into text and parsed with the
            // current culture and NumberStyles.Any, and text that fails to parse prints blank.
            if (value is decimal)
            {
                numericValue = (decimal)value;
            }
            else if (!decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.CurrentCulture, out numericValue))
            {
                return string.Empty;
            }

            // Exact zero prints as a bare 0.
            if (numericValue == 0m)
            {
                return "0";
            }

            // Whole numbers get group separators and no decimals (1234567 becomes 1,234,567);
            // others show at most two rounded decimals (1234.567 becomes 1,234.57, and 0.001
            // becomes 0). Separators follow the current culture, since no format provider is
            // passed.
            return decimal.Truncate(numericValue) == numericValue
                    ? numericValue.ToString("#,0")
                    : numericValue.ToString("#,0.##");
        }
    }
}
