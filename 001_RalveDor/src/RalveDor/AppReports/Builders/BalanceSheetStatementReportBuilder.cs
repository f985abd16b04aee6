/*
 * Turns a balance-sheet DataTable and a print request into a right-to-left A4 DevExpress report,
 * in either a classic analytical layout or an official statement layout chosen by the request's
 * IsOfficial flag. Build creates a builder holding both inputs. Each layout first decides, from
 * the source's columns and extended properties, whether prior-period and opening-summary columns
 * exist. It then copies the source into a new table of preformatted strings, sizes the columns as
 * fractions of the printable width, and adds header, column-header, detail, page-footer and
 * optional note-footer bands. The note text comes from reconciliation figures stored in the source
 * table's ExtendedProperties, and two nested handlers restyle a cell or a whole row at print time
 * from the current record's RowType.
 */
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;
using RalveDor.AppReports.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;

namespace RalveDor.AppReports.Builders
{
    /// <summary>
    /// Instances are created only inside Build; the private constructor and the two readonly fields
    /// mean each report is built from one fixed pair of inputs.
    /// </summary>
    public sealed class BalanceSheetStatementReportBuilder
    {
        /// <summary>
        /// Source rows. This may be null, in which case both layouts bind an empty generated table
        /// and BuildBalanceNoteText returns empty, so no note footer is added.
        /// </summary>
        private readonly DataTable _dataSource;
        /// <summary>
        /// Never null after construction. It supplies the captions, titles, company name, as-of
        /// date and the IsOfficial switch.
        /// </summary>
        private readonly BalanceSheetPrintRequest _request;

        /// <summary>
        /// Only reachable through Build.
        /// </summary>
        private BalanceSheetStatementReportBuilder(DataTable dataSource, BalanceSheetPrintRequest request)
        {
            _dataSource = dataSource;
            // Only the request is checked, because every layout dereferences it; a null data
            // source is tolerated by all the helpers downstream.
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        /// <summary>
        /// Each call builds a new report with its own bands, generated data table, handlers and
        /// formatting rules.
        /// </summary>
        public static XtraReport Build(DataTable dataSource, BalanceSheetPrintRequest request)
        {
            BalanceSheetStatementReportBuilder builder = new BalanceSheetStatementReportBuilder(dataSource, request);
            // IsOfficial picks the whole layout; the two paths share only the static helpers and
            // the column-naming conventions.
            return builder._request.IsOfficial ? builder.BuildOfficialFormLayout() : builder.BuildClassicFormLayout();
        }

        /// <summary>
        /// Returns one of four fixed Arabic titles: summaryLayout picks the summary wording and
        /// interimMode picks the interim variant of it.
        /// </summary>
        public static string StatementTitleFor(bool interimMode, bool summaryLayout = false)
        {
            if (summaryLayout)
                return interimMode ? "الميزانية — موجز المركز المالي المرحلي" : "الميزانية — موجز المركز المالي";
            return interimMode ? "الميزانية العمومية المرحلية" : "المركز المالي — الميزانية العمومية";
        }

        /// <summary>
        /// Returns "(−) " for any line, including null or blank, that does not start, after leading
        /// whitespace, with صافي, and an empty prefix for lines that already start with it.
        /// Example: "صافي الأصول" gets no prefix, while "الأصول" gets "(−) ".
        /// </summary>
        public static string NetLinePrefix(string line)
        {
            return !(line ?? string.Empty).TrimStart().StartsWith("صافي", StringComparison.Ordinal)
                   ? "(−) "
                   : string.Empty;
        }

        /// <summary>
        /// Builds the indented label for one row from its type: TOTAL, FINAL, TOTAL_SECTION and NET
        /// lines come back unindented, COMPUTED lines get the indent plus a net marker,
        /// PARENT_ROLLUP lines get the indent plus NetLinePrefix, and all others get only the
        /// indent. The indent length is max(1, level) × perLevel, so levels 0 and 1 indent alike;
        /// with perLevel 4, level 3 gives 12 characters.
        /// </summary>
        public static string BuildDisplayLine(
            string rowType,
            string line,
            int level,
            char indentChar,
            int perLevel)
        {
            // Null inputs become empty strings, so a missing type falls through to the plain
            // indented case.
            rowType = rowType ?? string.Empty;
            line = line ?? string.Empty;

            if (rowType == "TOTAL" || rowType == "FINAL" || rowType == "TOTAL_SECTION" || rowType == "NET")
                return line;

            // Example: level 2 with perLevel 4 gives 8 indent characters, then the marker, then
            // the line.
            if (rowType == "COMPUTED")
                return new string(indentChar, Math.Max(1, level) * perLevel) + "صافٍ — " + line;

            if (rowType == "PARENT_ROLLUP")
                return new string(indentChar, Math.Max(1, level) * perLevel) + NetLinePrefix(line) + line;

            return new string(indentChar, Math.Max(1, level) * perLevel) + line;
        }

        /// <summary>
        /// Adds the RowColorKey and DisplayLine columns if they are missing, then fills both for
        /// every row; a second call rewrites the same values instead of adding columns. The table
        /// must already have RowType, Line and Level columns, which are read without checking.
        /// </summary>
        public static void ApplyDisplayColumns(DataTable dt, char indentChar, int perLevel)
        {
            if (dt == null)
                return;

            if (!dt.Columns.Contains("RowColorKey"))
                dt.Columns.Add("RowColorKey", typeof(string));

            if (!dt.Columns.Contains("DisplayLine"))
                dt.Columns.Add("DisplayLine", typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                // Every row gets the same Normal key; no row type changes it here.
                row["RowColorKey"] = "Normal";
                string rowType = Convert.ToString(row["RowType"]) ?? string.Empty;
                string line = Convert.ToString(row["Line"]) ?? string.Empty;
                // A DBNull level counts as 0, which BuildDisplayLine still indents as level 1.
                int level = row["Level"] == DBNull.Value ? 0 : Convert.ToInt32(row["Level"]);
                row["DisplayLine"] = BuildDisplayLine(rowType, line, level, indentChar, perLevel);
            }
        }

        /// <summary>
        /// Assembles the warning text printed under the statement, one message per line, from flags
        /// and amounts held in ExtendedProperties. It returns empty when every figure is within
        /// tolerance, and both note-footer builders treat that as "add no band".
        /// </summary>
        public static string BuildBalanceNoteText(DataTable dataSource)
        {
            if (dataSource == null)
                return string.Empty;

            var parts = new List<string>();
            // Missing or unparsable properties read as 0 or false, so a table with none of these
            // keys produces no balance or profit warning.
            decimal balanceDiff = GetExtendedDecimal(dataSource, "BalanceSheetSummaryCheckDiffBase");
            decimal netProfit = GetExtendedDecimal(dataSource, "BalanceSheetNetProfitBase");
            // Either of the two plug flags counts as plugged.
            bool balancingPlugged = GetExtendedBool(dataSource, "BalanceSheetSummaryCheckPlugged")
                                    || GetExtendedBool(dataSource, "BalanceSheetBalancingFigurePlugged");
            bool balancingPassValid = GetExtendedBool(dataSource, "BalanceSheetBalancingFigurePassValid");
            string plugTarget = string.Empty;
            if (dataSource.ExtendedProperties.Contains("BalanceSheetEquityPlugTarget"))
                plugTarget = Convert.ToString(dataSource.ExtendedProperties["BalanceSheetEquityPlugTarget"]) ?? string.Empty;
            // Unlike the other flags, this one defaults to true when the key is absent; only a
            // present value that reads as false turns it off.
            bool strictCheckPlugged = !dataSource.ExtendedProperties.ContainsKey("BalanceSheetStrictCheckPlugged") || GetExtendedBool(dataSource, "BalanceSheetStrictCheckPlugged");

            decimal tol = ReconciliationTolerance.Base;
            // A difference between assets and liabilities plus equity outside the base tolerance
            // adds a message. The wording depends on whether a plug was applied and the strict
            // check also reports plugged, and the amount is always shown as an absolute value.
            if (!ReconciliationTolerance.Within(balanceDiff, tol))
            {
                if (balancingPlugged && strictCheckPlugged)
                {
                    parts.Add("غير متوازنة إداريًا — فرق قائم قبل سد المحاسب: "
                              + MelroliaMoneyPrint.FormatBase(Math.Abs(balanceDiff))
                              + " — بعد السد يُغلق المجموع على (ملخص المركز المالي).");
                }
                else
                {
                    parts.Add("غير متوازنة: فرق = " + MelroliaMoneyPrint.FormatBase(Math.Abs(balanceDiff))
                              + " — يُحتمل حسابات نتائج غير مُقفلة أو قيود يدوية. راجع ميزان المراجعة.");
                }
            }

            // Net profit outside tolerance adds a second message. A RetainedEarnings plug target
            // takes precedence over the pass-valid flag, which only chooses between the two
            // remaining wordings.
            if (!ReconciliationTolerance.Within(netProfit, tol))
            {
                if (plugTarget == "RetainedEarnings")
                {
                    parts.Add("صافي الربح: "
                              + MelroliaMoneyPrint.FormatBase(Math.Abs(netProfit))
                              + " — مُستقل عن فرق إجمالي الأصول − (الخصوم + الحقوق) قبل توازن الأرقام.");
                }
                else if (!balancingPassValid)
                {
                    parts.Add("صافي الربح: " + MelroliaMoneyPrint.FormatBase(Math.Abs(netProfit))
                              + " — لا يصعد للمركز (منفصل عن الملخص) ما لم تكن حركة حالية موجودة وتُعرض بدلاً منه؛ "
                              + "الفرق بدل الملخص متزن داخل المركز يُظهر في الأرباح المبقاة.");
                }
                else
                {
                    parts.Add("صافي الربح: " + MelroliaMoneyPrint.FormatBase(Math.Abs(netProfit))
                              + " — منفصل عن الملخص ويبقى الفرق بين الملخص والمركز في الأرباح المبقاة (RetainedEarnings Plug) عند توازن الأرقام.");
                }
            }

            // This applies only to the interim two-period official case: an opening difference,
            // read under a key supplied by UiStrings, is reported with UiStrings text around its
            // absolute amount.
            if (GetExtendedBool(dataSource, "BalanceSheetIsInterimBis2PeriodOfficial"))
            {
                decimal openingDiff = GetExtendedDecimal(dataSource, global::Localization2.UiStrings.DfS());
                if (!ReconciliationTolerance.Within(openingDiff, tol))
                {
                    parts.Add(global::Localization2.UiStrings.Dfs() + MelroliaMoneyPrint.FormatBase(Math.Abs(openingDiff))
                              + global::Localization2.UiStrings.DfT());
                }
            }

            // Messages are joined with Environment.NewLine, and the footer labels are multiline,
            // so each message prints on its own line.
            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Reads a decimal extended property. An absent key, null or DBNull gives 0, and a boxed
        /// decimal is returned as is. Anything else is converted with the invariant culture and
        /// parsed with NumberStyles.Any, falling back to 0. Example: "1,250.75" yields 1250.75,
        /// while "abc" yields 0.
        /// </summary>
        public static decimal GetExtendedDecimal(DataTable dt, string key)
        {
            if (dt == null || !dt.ExtendedProperties.ContainsKey(key))
                return 0m;
            object valueObject = dt.ExtendedProperties[key];
            if (valueObject == null || valueObject == DBNull.Value)
                return 0m;
            // The pattern variable d is reused as the out target of the parse below.
            if (valueObject is decimal d)
                return d;
            return decimal.TryParse(Convert.ToString(valueObject, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        /// <summary>
        /// Reads a boolean extended property: a boxed bool is used directly, then "True"/"false"
        /// text, then any invariant-culture number, where nonzero means true. Example: 1 gives
        /// true, "0.00" gives false and "yes" gives false; an absent key, null or DBNull also gives
        /// false.
        /// </summary>
        public static bool GetExtendedBool(DataTable dt, string key)
        {
            if (dt == null || !dt.ExtendedProperties.ContainsKey(key))
                return false;
            object valueObject = dt.ExtendedProperties[key];
            if (valueObject == null || valueObject == DBNull.Value)
                return false;
            if (valueObject is bool b)
                return b;
            string text = Convert.ToString(valueObject, CultureInfo.InvariantCulture);
            if (bool.TryParse(text, out var parsed))
                return parsed;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) && n != 0m;
        }

        /// <summary>
        /// Classic analytical layout. It decides the column set, may switch to landscape, and binds
        /// the report to a freshly built string table rather than to the source.
        /// </summary>
        private XtraReport BuildClassicFormLayout()
        {
            // hasPriorColumn needs a PriorBalance column. twoPeriodDocument also needs the interim
            // flag and a SummaryCliffBalanceBase column, so it implies hasPriorColumn, and the
            // first branch below wins when both are true.
            bool hasPriorColumn = IsClassicFourColumnSummaryLayout(_dataSource);
            bool twoPeriodDocument = IsTwoPeriodDocumentLayout(_dataSource);
            DataTable dt = BuildClassicSummaryDataTable(_dataSource);
            // && binds tighter than ||. A two-period document is always landscape, a prior-column
            // document is landscape only when some formatted amount exceeds 17 characters, and a
            // single-period one is never landscape.
            bool landscape = twoPeriodDocument || hasPriorColumn && HasLongAmountText(dt);

            // RightToLeft is set on the report for Arabic reading order; landscape also gets
            // slightly wider margins.
            XtraReport report = new XtraReport
            {
                Landscape = landscape,
                PaperKind = DXPaperKind.A4,
                Margins = landscape ? new Margins(36, 36, 65, 65) : new Margins(32, 32, 60, 58),
                RightToLeft = RightToLeft.Yes
            };

            // Printable width in report units; every column width below is a fraction of it.
            float pageWidth = report.PageWidth - report.Margins.Left - report.Margins.Right;
            string[] headers;
            float[] columnWidths;

            if (twoPeriodDocument)
            {
                string openingFormCap = GetOpeningPreviousYearCaption();
                // Eight proposed fractions summing to 1.00, in the order of the keys passed to
                // AllocateColumnWidths, whose result replaces the proposal. The header array must
                // keep the same order and length, because headers[i] takes widths[i].
                columnWidths = new[]
                {
                    pageWidth * 0.07f, pageWidth * 0.27f, pageWidth * 0.13f, pageWidth * 0.08f,
                    pageWidth * 0.13f, pageWidth * 0.13f, pageWidth * 0.11f, pageWidth * 0.08f
                };
                columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                    new[] { "NoteRef", "Line", "CurrentFY", "CurrentPercent", "PriorFY",
                            "SummaryCliffBalance", "SummaryChange", "SummaryChangePercent" },
                    columnWidths, pageWidth);
                headers = new[] { "ملاحظة",
                                  "البيان",
                                  _request.CurrentYearCaption,
                                  "النسبة",
                                  _request.PreviousYearCaption,
                                  openingFormCap,
                                  "التغيّر",
                                  "نسبة التغيّر" };
            }
            else if (hasPriorColumn)
            {
                // Seven fractions summing to 1.00 for the prior-period layout without the
                // opening-summary column.
                columnWidths = new[]
                {
                    pageWidth * 0.08f, pageWidth * 0.32f, pageWidth * 0.14f, pageWidth * 0.09f,
                    pageWidth * 0.14f, pageWidth * 0.13f, pageWidth * 0.1f
                };
                columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                    new[] { "NoteRef", "Line", "CurrentFY", "CurrentPercent", "PriorFY", "SummaryChange",
                        "SummaryChangePercent" },
                    columnWidths, pageWidth);
                headers = new[] { "ملاحظة", "البيان", _request.CurrentYearCaption, "النسبة", _request.PreviousYearCaption,
                    "التغيّر",
                    "نسبة التغيّر" };
            }
            else
            {
                // Four fractions summing to 1.00. This single-period header labels the amount
                // column with the default currency name, unlike the multi-period classic headers.
                columnWidths = new[] { pageWidth * 0.11f, pageWidth * 0.53f, pageWidth * 0.22f, pageWidth * 0.14f };
                columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                    new[] { "NoteRef", "Line", "CurrentFY", "CurrentPercent" },
                    columnWidths, pageWidth);
                headers = new[]
                {
                    "ملاحظة",
                    "البيان",
                    global::App.CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null)),
                    "النسبة"
                };
            }

            // DataMember is the generated table's name, so it must match the name given in
            // BuildClassicSummaryDataTable, including the empty table returned for a null source.
            report.DataSource = dt;
            report.DataMember = dt.TableName;

            // Band order: title header, repeating column header, detail rows, page footer, then
            // the note footer only when there is note text.
            report.Bands.Add(BuildHeader(pageWidth));
            report.Bands.Add(BuildColumnHeader(pageWidth, headers, columnWidths));
            report.Bands.Add(BuildDetailBand(report, pageWidth, columnWidths, hasPriorColumn, twoPeriodDocument));
            report.Bands.Add(BuildFooter(pageWidth));

            var note = BuildNoteFooter(pageWidth, _dataSource);
            if (note != null)
                report.Bands.Add(note);

            // Signatures are applied after all bands exist, using a caption from UiStrings.
            FinancialPackageService.ApplyAnalyticalStandaloneSignaturesIfEnabled(report, global::Localization2.UiStrings.bWA(), null);
            return report;
        }

        /// <summary>
        /// True when the source has a PriorBalance column, except when the equity plug target
        /// property equals "True" ignoring case, which forces the single-period layout. A null
        /// table gives false.
        /// </summary>
        private static bool IsClassicFourColumnSummaryLayout(DataTable dt)
        {
            if (dt == null)
                return false;

            if (dt.ExtendedProperties.ContainsKey("BalanceSheetEquityPlugTarget")
                && string.Equals(Convert.ToString(dt.ExtendedProperties["BalanceSheetEquityPlugTarget"]) ?? string.Empty, "True", StringComparison.OrdinalIgnoreCase))
                return false;

            return dt.Columns.Contains("PriorBalance");
        }

        /// <summary>
        /// All three conditions must hold, and a null table stops at the first check.
        /// </summary>
        private static bool IsTwoPeriodDocumentLayout(DataTable dt)
        {
            return IsClassicFourColumnSummaryLayout(dt)
                   && GetExtendedBool(dt, "BalanceSheetIsInterimBis2PeriodOfficial")
                   && dt.Columns.Contains("SummaryCliffBalanceBase");
        }

        /// <summary>
        /// Caption for the opening-summary column. It uses the request's caption if it is not
        /// blank. Otherwise it uses the BalanceSheetYearRelativeOpen property formatted as a date,
        /// taken either as a DateTime or as a string that DateTime.TryParse accepts in the current
        /// culture. Failing both, it uses a fixed Arabic fallback.
        /// </summary>
        private string GetOpeningPreviousYearCaption()
        {
            if (!string.IsNullOrWhiteSpace(_request.OpeningPreviousYearCaption))
                return _request.OpeningPreviousYearCaption;
            if (_dataSource != null && _dataSource.ExtendedProperties.ContainsKey("BalanceSheetYearRelativeOpen"))
            {
                object v = _dataSource.ExtendedProperties["BalanceSheetYearRelativeOpen"];
                if (v is DateTime dt0)
                    return MelroliaFormats.FormatDate(dt0.Date);
                // Strings are produced with the invariant culture but parsed with the current
                // culture.
                if (DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out DateTime dp))
                    return MelroliaFormats.FormatDate(dp.Date);
            }
            return "سنة الملخص";
        }

        /// <summary>
        /// Scans only those listed columns that exist in the formatted table, and returns true at
        /// the first cell text longer than 17 characters.
        /// </summary>
        private static bool HasLongAmountText(DataTable table)
        {
            if (table == null)
                return false;

            foreach (string column in new[] { "CurrentFY", "PriorFY", "SummaryCliffBalance", "SummaryChange" })
            {
                if (!table.Columns.Contains(column))
                    continue;

                foreach (DataRow row in table.Rows)
                {
                    // Example: a formatted amount of 18 characters anywhere in these columns is
                    // enough to turn the page to landscape.
                    if ((Convert.ToString(row[column]) ?? string.Empty).Length > 17)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Official layout, always portrait with fixed margins. The column sets mirror the classic
        /// ones but have no percent or change columns, and every amount header carries the currency
        /// name.
        /// </summary>
        private XtraReport BuildOfficialFormLayout()
        {
            bool hasPriorColumn = IsClassicFourColumnSummaryLayout(_dataSource);
            bool twoPeriodDocument = IsTwoPeriodDocumentLayout(_dataSource);
            XtraReport report = new XtraReport
            {
                Landscape = false,
                PaperKind = DXPaperKind.A4,
                Margins = new Margins(40, 40, 55, 55),
                RightToLeft = RightToLeft.Yes
            };

            float width = report.PageWidth - report.Margins.Left - report.Margins.Right;
            string currencyName = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
            float[] columnWidths;
            string[] headers;

            // Same decision as the classic path: two-period implies a prior column, so the order
            // of the branches matters.
            if (twoPeriodDocument)
            {
                string openingFormCap = GetOpeningPreviousYearCaption();
                // Six fractions summing to 1.00. The first column key comes from UiStrings and
                // takes the slot where TagText is bound in the detail band.
                columnWidths = new[]
                {
                    width * 0.08f, width * 0.11f, width * 0.36f, width * 0.15f, width * 0.15f, width * 0.15f
                };
                columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                    new[] { global::Localization2.UiStrings.DGc(), "NoteRef", "Line", "CurrentFY", "PriorFY", "SummaryCliffBalance" },
                    columnWidths, width);
                headers = new[]
                {
                    global::Localization2.UiStrings.DGD(),
                    global::Localization2.UiStrings.DGd(),
                    "الرصيد",
                    global::App.CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, currencyName),
                    global::App.CurrencyFormatter.ComposeLabel(_request.PreviousYearCaption, currencyName),
                    global::App.CurrencyFormatter.ComposeLabel(openingFormCap, currencyName)
                };
            }
            else if (hasPriorColumn)
            {
                // Five fractions summing to 1.00.
                columnWidths = new[] { width * 0.125f, width * 0.135f, width * 0.4f, width * 0.17f, width * 0.17f };
                columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                    new[] { global::Localization2.UiStrings.DGc(), "NoteRef", "Line", "CurrentFY", "PriorFY" },
                    columnWidths, width);
                headers = new[]
                {
                    global::Localization2.UiStrings.DGD(),
                    global::Localization2.UiStrings.DGd(),
                    "الرصيد",
                    global::App.CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, currencyName),
                    global::App.CurrencyFormatter.ComposeLabel(_request.PreviousYearCaption, currencyName)
                };
            }
            else
            {
                // Four fractions summing to 1.00.
                columnWidths = new[] { width * 0.13f, width * 0.145f, width * 0.485f, width * 0.24f };
                columnWidths = ArabicReportLayoutHelper.AllocateColumnWidths(
                    new[] { global::Localization2.UiStrings.DGc(), "NoteRef", "Line", "CurrentFY" },
                    columnWidths, width);
                headers = new[]
                {
                    global::Localization2.UiStrings.DGD(),
                    global::Localization2.UiStrings.DGd(),
                    "الرصيد",
                    global::App.CurrencyFormatter.ComposeLabel(_request.CurrentYearCaption, currencyName)
                };
            }

            // Here the data table is built after the headers; the header code does not read it, so
            // this order has no effect.
            DataTable dt = BuildOfficialStatementDataTable(_dataSource);
            report.DataSource = dt;
            report.DataMember = dt.TableName;
            // The official header gets an as-of subtitle from the request date and a rounding
            // subtitle from FinancialPackageService.
            report.Bands.Add(BuildOfficialHeader(pageWidth: width));
            report.Bands.Add(BuildOfficialColumnHeader(width, headers, columnWidths));
            report.Bands.Add(BuildOfficialDetailBand(report, width, columnWidths, hasPriorColumn, twoPeriodDocument));
            report.Bands.Add(BuildOfficialFooter(width));
            var officialNote = BuildOfficialNoteFooter(width, _dataSource);
            if (officialNote != null)
                report.Bands.Add(officialNote);

            // The official chrome is applied last, once every band has been added.
            FinancialPackageService.ApplyOfficialStatementChrome(report, global::Localization2.UiStrings.bWA(), null);
            return report;
        }

        private DevExpress.XtraReports.UI.ReportHeaderBand BuildHeader(
            float pageWidth)
        {
            return MelroliaAnalyticalReportStyle.BuildHeader(
                pageWidth,
                _request.StatementTitle,
                _request.SubTitle,
                _request.CompanyName);
        }

        private DevExpress.XtraReports.UI.ReportHeaderBand BuildOfficialHeader(
            float pageWidth)
        {
            return MelroliaAnalyticalReportStyle.BuildOfficialHeader(
                pageWidth,
                _request.StatementTitle,
                "كما في " + MelroliaFormats.FormatDate(_request.AsOfDate),
                FinancialPackageService.BuildIas151RoundingSubtitle(null, "جميع أرصدة الميزانية"),
                _request.CompanyName);
        }

        /// <summary>
        /// Single-row header table for the classic layout. headers and widths must have equal
        /// length, because each index reads both arrays.
        /// </summary>
        private PageHeaderBand BuildColumnHeader(
            float pageWidth,
            string[] headers,
            float[] widths)
        {
            PageHeaderBand band = new PageHeaderBand { HeightF = 36f };
            XRTable table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, 32f),
                Padding = new PaddingInfo(6, 6, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter
            };

            XRTableRow row = new XRTableRow { HeightF = 32f };

            for (int i = 0; i < headers.Length; i++)
            {
                // Only the exact balance or percent captions are aligned MiddleLeft, and every
                // other caption is centred; among the classic headers only the percent caption
                // matches.
                bool rightAligned = string.Equals(headers[i], "الرصيد", StringComparison.Ordinal)
                                   || string.Equals(headers[i], "النسبة", StringComparison.Ordinal);

                row.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    RightToLeft = RightToLeft.Yes,
                    Padding = new PaddingInfo(6, 6, 3, 3),
                    TextAlignment = rightAligned ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter
                });
            }

            table.Rows.Add(row);
            // Shared header styling is applied while the cells are still in built order, before
            // the reversal helper runs.
            MelroliaAnalyticalReportStyle.ApplyHeaderTable(table, 9.5f);
            // Reversal runs once all cells are in the row, so the helper receives the complete
            // row.
            ReverseTableCellsForArabicReports(table);

            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Official column header: a taller 58-unit row with word wrap lets long currency-labelled
        /// captions break onto more lines, and the table has a bottom border.
        /// </summary>
        private PageHeaderBand BuildOfficialColumnHeader(
            float pageWidth,
            string[] headers,
            float[] widths)
        {
            PageHeaderBand band = new PageHeaderBand { HeightF = 62f };

            XRTable table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, 58f),
                Borders = BorderSide.Bottom,
                BorderWidth = 1f,
                Font = new Font(MelroliaFonts.CaptionFontFamily, 10.5f, FontStyle.Bold),
                Padding = new PaddingInfo(6, 6, 3, 3),
                TextAlignment = TextAlignment.MiddleCenter
            };

            XRTableRow row = new XRTableRow { HeightF = 58f };

            for (int i = 0; i < headers.Length; i++)
            {
                // In the official headers the balance caption matches, so the line-text column
                // header is aligned MiddleLeft.
                bool rightAligned = string.Equals(headers[i], "الرصيد", StringComparison.Ordinal)
                                   || string.Equals(headers[i], "النسبة", StringComparison.Ordinal);

                row.Cells.Add(new XRTableCell
                {
                    Text = headers[i],
                    WidthF = widths[i],
                    RightToLeft = RightToLeft.Yes,
                    Multiline = true,
                    WordWrap = true,
                    TextAlignment = rightAligned ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter,
                    Font = new Font(MelroliaFonts.CaptionFontFamily, 10.5f, FontStyle.Bold),
                    Padding = new PaddingInfo(6, 6, 3, 3)
                });
            }

            table.Rows.Add(row);
            ReverseTableCellsForArabicReports(table);

            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Detail row for the classic layout. Cells are added in the same logical order as the
        /// headers and then reversed like the header table, so the header and data columns stay
        /// aligned. Only the change cell gets a print-time colour handler; the look of each row
        /// comes from formatting rules on RowType.
        /// </summary>
        private DetailBand BuildDetailBand(
            XtraReport report,
            float pageWidth,
            float[] columnWidths,
            bool hasPriorColumn,
            bool twoPeriodDocument = false)
        {
            // The colorizer reads the current data row through this report when the cell prints,
            // so report must be set before any printing.
            CellColorizer colorizer = new CellColorizer();
            colorizer.report = report;
            DetailBand band = new DetailBand { HeightF = 26f, KeepTogether = true };

            XRTable table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, 26f),
                Borders = BorderSide.Bottom | BorderSide.Left | BorderSide.Right,
                BorderColor = Color.LightGray,
                BorderWidth = 0.7f,
                Font = new Font(MelroliaFonts.FontFamily, 9f),
                Padding = new PaddingInfo(6, 6, 2, 2)
            };

            XRTableRow row = new XRTableRow { HeightF = 26f };

            // The line cell is built non-wrapping by the general overload and then switched to
            // wrap and grow, so long labels make the row taller instead of being cut.
            XRTableCell lineCell = BuildCell("DisplayLine", columnWidths[1], TextAlignment.MiddleLeft, canGrow: true);
            lineCell.WordWrap = true;
            lineCell.Multiline = true;
            lineCell.CanGrow = true;
            lineCell.RightToLeft = RightToLeft.Yes;
            lineCell.TextAlignment = TextAlignment.MiddleLeft;
            lineCell.Padding = new PaddingInfo(6, 6, 2, 2);

            // Indices 0 to 3 always exist, because every classic width set has at least four
            // entries.
            row.Cells.Add(BuildCell("NoteRef", columnWidths[0], TextAlignment.MiddleCenter, false));
            row.Cells.Add(lineCell);
            row.Cells.Add(BuildCell("CurrentFY", columnWidths[2], TextAlignment.MiddleRight, false));
            row.Cells.Add(BuildCell("CurrentPercent", columnWidths[3], TextAlignment.MiddleRight, false));

            if (hasPriorColumn)
            {
                // The change columns sit one slot later when the opening-summary column is
                // present: indices 5 and 6 in the seven-column layout, 6 and 7 in the eight-column
                // one.
                int changeIndex = twoPeriodDocument ? 6 : 5;
                int changePercentIndex = twoPeriodDocument ? 7 : 6;
                XRTableCell summaryChange = BuildCell("SummaryChange", columnWidths[changeIndex], TextAlignment.MiddleRight, false);
                summaryChange.BeforePrint += colorizer.ColorCell;
                // PriorFY is added before the change cell, even though the change cell was created
                // first, so the cell order matches the headers.
                row.Cells.Add(BuildCell("PriorFY", columnWidths[4], TextAlignment.MiddleRight, false));
                if (twoPeriodDocument)
                    row.Cells.Add(BuildCell("SummaryCliffBalance", columnWidths[5], TextAlignment.MiddleRight, false));
                row.Cells.Add(summaryChange);
                row.Cells.Add(BuildCell("SummaryChangePercent", columnWidths[changePercentIndex], TextAlignment.MiddleRight, false));
            }

            table.Rows.Add(row);
            ReverseTableCellsForArabicReports(table);

            // Each rule matches one RowType value. FINAL, PARENT_ROLLUP and untyped rows get no
            // rule and keep the table's default font and colours.
            FormattingRule subtotalRule = new FormattingRule
            {
                Condition = "[RowType] = 'SUBTOTAL'",
                Formatting = { BackColor = Color.FromArgb(221, 235, 247), ForeColor = Color.FromArgb(31, 78, 121), Font = new Font(MelroliaFonts.FontFamily, 10f, FontStyle.Bold) }
            };

            FormattingRule totalRule = new FormattingRule
            {
                Condition = "[RowType] = 'TOTAL'",
                Formatting = { BackColor = MelroliaAnalyticalReportStyle.BoldBack, Font = new Font(MelroliaFonts.FontFamily, 10f, FontStyle.Bold) }
            };

            FormattingRule compactTotalRule = new FormattingRule
            {
                Condition = "[RowType] = 'TOTAL_SECTION'",
                Formatting = { BackColor = MelroliaAnalyticalReportStyle.TotalBack, Font = new Font(MelroliaFonts.FontFamily, 10f, FontStyle.Bold) }
            };

            FormattingRule netRule = new FormattingRule
            {
                Condition = "[RowType] = 'NET'",
                Formatting =
                {
                    BackColor = Color.FromArgb(245, 250, 245),
                    Font = new Font(MelroliaFonts.FontFamily, 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(0, 97, 0)
                }
            };

            FormattingRule computedRule = new FormattingRule
            {
                Condition = "[RowType] = 'COMPUTED'",
                Formatting =
                {
                    ForeColor = Color.FromArgb(120, 0, 0)
                }
            };

            // Rules are registered in the report's rule sheet, once each through
            // AddFormattingRule, and then attached to the table.
            AddFormattingRule(colorizer.report, subtotalRule);
            AddFormattingRule(colorizer.report, totalRule);
            AddFormattingRule(colorizer.report, compactTotalRule);
            AddFormattingRule(colorizer.report, netRule);
            AddFormattingRule(colorizer.report, computedRule);

            table.FormattingRules.Add(subtotalRule);
            table.FormattingRules.Add(totalRule);
            table.FormattingRules.Add(compactTotalRule);
            table.FormattingRules.Add(netRule);
            table.FormattingRules.Add(computedRule);

            band.Controls.Add(table);
            return band;
        }

        /// <summary>
        /// Official detail row: no borders by default and one cell per header in the same order,
        /// with styling done per record by RowStyler instead of by formatting rules.
        /// </summary>
        private DetailBand BuildOfficialDetailBand(
            XtraReport report,
            float pageWidth,
            float[] columnWidths,
            bool hasPriorColumn,
            bool twoPeriodDocument = false)
        {
            RowStyler styler = new RowStyler();
            styler.report = report;
            DetailBand band = new DetailBand { HeightF = 28f, KeepTogether = true };

            XRTable table = new XRTable
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, 28f),
                Borders = BorderSide.None,
                Font = new Font(MelroliaFonts.CaptionFontFamily, 10f, FontStyle.Regular),
                Padding = new PaddingInfo(2, 2, 1, 1)
            };

            XRTableRow row = new XRTableRow { HeightF = 28f };
            // Columns 0 to 3 always exist. PriorFY at index 4 and SummaryCliffBalance at index 5
            // are added under the same flags that sized the widths; two-period implies a prior
            // column, so index 5 never comes without index 4.
            row.Cells.Add(BuildCell("TagText", columnWidths[0], TextAlignment.MiddleCenter));
            row.Cells.Add(BuildCell("NoteRef", columnWidths[1], TextAlignment.MiddleCenter));
            // DisplayLine uses the two-argument overload, which wraps and grows.
            row.Cells.Add(BuildCell("DisplayLine", columnWidths[2]));
            row.Cells.Add(BuildCell("CurrentFY", columnWidths[3], TextAlignment.MiddleRight));

            if (hasPriorColumn)
                row.Cells.Add(BuildCell("PriorFY", columnWidths[4], TextAlignment.MiddleRight));
            if (twoPeriodDocument)
                row.Cells.Add(BuildCell("SummaryCliffBalance", columnWidths[5], TextAlignment.MiddleRight));

            // The handler is attached to the row, so it can restyle every cell of a record
            // together.
            row.BeforePrint += styler.StyleRow;
            table.Rows.Add(row);
            ReverseTableCellsForArabicReports(table);

            band.Controls.Add(table);
            return band;
        }

        private PageFooterBand BuildFooter(float pageWidth)
        {
            return MelroliaReportFooter.Build(pageWidth, new MelroliaReportFooter.FooterOptions { IsOfficial = false });
        }

        private PageFooterBand BuildOfficialFooter(float pageWidth)
        {
            return MelroliaReportFooter.Build(pageWidth);
        }

        /// <summary>
        /// Returns null when BuildBalanceNoteText yields only whitespace; the caller adds the band
        /// only when the result is not null.
        /// </summary>
        private ReportFooterBand BuildNoteFooter(
            float pageWidth,
            DataTable dataSource)
        {
            string noteText = BuildBalanceNoteText(dataSource);
            if (string.IsNullOrWhiteSpace(noteText))
                return null;

            // A separator line sits at the top, followed by a wrapping label that can grow beyond
            // 45 units when several messages are joined.
            ReportFooterBand band = new ReportFooterBand { HeightF = 60f, KeepTogether = true };
            band.Controls.Add(new XRLine
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, 1f),
                LineWidth = 1f,
                ForeColor = Color.Gray
            });
            band.Controls.Add(new XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 8),
                SizeF = new SizeF(pageWidth, 45f),
                Font = new Font(MelroliaFonts.FontFamily, 8.5f, FontStyle.Italic),
                TextAlignment = TextAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(160, 80, 0),
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                Text = noteText
            });
            return band;
        }

        /// <summary>
        /// Same as BuildNoteFooter, except that the label uses the caption font family.
        /// </summary>
        private ReportFooterBand BuildOfficialNoteFooter(
            float pageWidth,
            DataTable dataSource)
        {
            string noteText = BuildBalanceNoteText(dataSource);
            if (string.IsNullOrWhiteSpace(noteText))
                return null;

            ReportFooterBand band = new ReportFooterBand { HeightF = 60f, KeepTogether = true };
            band.Controls.Add(new XRLine
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new SizeF(pageWidth, 1f),
                LineWidth = 1f,
                ForeColor = Color.Gray
            });
            band.Controls.Add(new XRLabel
            {
                LocationF = new DevExpress.Utils.PointFloat(0, 8),
                SizeF = new SizeF(pageWidth, 45f),
                Font = new Font(MelroliaFonts.CaptionFontFamily, 8.5f, FontStyle.Italic),
                TextAlignment = TextAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(160, 80, 0),
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                Text = noteText
            });
            return band;
        }

        /// <summary>
        /// Skips the add when the sheet already holds this rule object.
        /// </summary>
        private void AddFormattingRule(XtraReport report, FormattingRule rule)
        {
            if (!report.FormattingRuleSheet.Contains(rule))
                report.FormattingRuleSheet.Add(rule);
        }

        /// <summary>
        /// Classic cell. Alignment goes through NormalizeReportAlignment, text is trimmed with an
        /// ellipsis instead of wrapping, amount fields get the no-wrap amount style, and the text
        /// is bound to the named column at BeforePrint.
        /// </summary>
        private XRTableCell BuildCell(
            string dataField,
            float width,
            TextAlignment alignment,
            bool canGrow)
        {
            XRTableCell cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(dataField, alignment),
                CanGrow = canGrow,
                WordWrap = false,
                TextTrimming = DXStringTrimming.EllipsisCharacter
            };

            if (ArabicReportLayoutHelper.IsAmountField(dataField))
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);

            // The binding expression is the column name in brackets, so dataField must name a
            // column of the report's generated table.
            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + dataField + "]"));

            return cell;
        }

        /// <summary>
        /// Official DisplayLine cell: it wraps and grows, with extra padding on one side.
        /// ApplyReportCellLayout runs after these settings and is given MiddleRight as its
        /// alignment.
        /// </summary>
        private XRTableCell BuildCell(string dataField, float width)
        {
            XRTableCell cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = TextAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                CanGrow = true,
                WordWrap = true,
                Multiline = true,
                Font = new Font(MelroliaFonts.CaptionFontFamily, 10f, FontStyle.Regular),
                Padding = new PaddingInfo(8, 2, 2, 2)
            };

            ArabicReportLayoutHelper.ApplyReportCellLayout(cell, dataField, TextAlignment.MiddleRight);

            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + dataField + "]"));

            return cell;
        }

        /// <summary>
        /// Official cells other than DisplayLine. TagText and NoteRef, compared case-insensitively
        /// and only when the helper does not count them as amounts, wrap and use a 9.2 font; all
        /// other fields stay on one line at 10.
        /// </summary>
        private XRTableCell BuildCell(string dataField, float width, TextAlignment alignment)
        {
            bool isAmount = ArabicReportLayoutHelper.IsAmountField(dataField);
            bool balanceTextColumn = !isAmount
                && (string.Equals(dataField, "TagText", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(dataField, "NoteRef", StringComparison.OrdinalIgnoreCase));
            XRTableCell cell = new XRTableCell
            {
                WidthF = width,
                TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(dataField, alignment),
                RightToLeft = RightToLeft.Yes,
                CanGrow = balanceTextColumn,
                WordWrap = balanceTextColumn,
                Multiline = balanceTextColumn,
                Font = new Font(MelroliaFonts.CaptionFontFamily, balanceTextColumn ? 9.2f : 10f, FontStyle.Regular),
                Padding = new PaddingInfo(2, 2, 1, 1)
            };
            if (isAmount)
                ArabicReportLayoutHelper.ApplyAmountCellNoWrap(cell);

            cell.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint",
                "Text",
                "[" + dataField + "]"));

            return cell;
        }

        private void ReverseTableCellsForArabicReports(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }

        /// <summary>
        /// Null or DBNull becomes the UiStrings empty marker, and every other value goes through
        /// FormatSmartAmount, so every amount column in the generated tables holds text.
        /// </summary>
        private static string FormatAmount(object value)
        {
            if (value == null || value == DBNull.Value)
                return global::Localization2.UiStrings.EmptyMarker();
            return ArabicReportLayoutHelper.FormatSmartAmount(value, true, true, -1);
        }

        /// <summary>
        /// Same empty-marker rule as FormatAmount, with percentages passed to FormatSmartPercent
        /// with 2 as the last argument.
        /// </summary>
        private static string FormatPercent(object value)
        {
            if (value == null || value == DBNull.Value)
                return global::Localization2.UiStrings.EmptyMarker();
            return ArabicReportLayoutHelper.FormatSmartPercent(value, true, 2);
        }

        /// <summary>
        /// Copies the source into a table of display strings for the classic layout. A missing
        /// source column gives an empty string or the empty marker for that field. A null source
        /// yields an empty table with no columns but the same name.
        /// </summary>
        private static DataTable BuildClassicSummaryDataTable(DataTable source)
        {
            if (source == null)
                return new DataTable("BalanceSheetClassicTable");

            DataTable table = new DataTable("BalanceSheetClassicTable");
            table.Columns.Add("NoteRef", typeof(string));
            table.Columns.Add("DisplayLine", typeof(string));
            table.Columns.Add("CurrentFY", typeof(string));
            table.Columns.Add("CurrentPercent", typeof(string));
            table.Columns.Add("PriorFY", typeof(string));
            table.Columns.Add("SummaryCliffBalance", typeof(string));
            table.Columns.Add("SummaryChange", typeof(string));
            table.Columns.Add("SummaryChangePercent", typeof(string));
            table.Columns.Add("RowType", typeof(string));
            table.Columns.Add("Level", typeof(int));

            // The percent base is the CurrentBalance of the first row whose trimmed Line is the
            // literal TotalAssets. If there is no such row, or parsing fails, the base stays 0 and
            // every percent cell shows the empty marker.
            decimal totalSubLedger = 0m;
            if (source.Columns.Contains("CurrentBalance") && source.Columns.Contains("Line"))
            {
                foreach (DataRow r in source.Rows)
                {
                    if ((Convert.ToString(r["Line"]) ?? string.Empty).Trim() == "TotalAssets"
                        && r["CurrentBalance"] != DBNull.Value)
                    {
                        // This TryParse uses the current culture, and on failure it sets
                        // totalSubLedger to 0.
                        decimal.TryParse(Convert.ToString(r["CurrentBalance"]), out totalSubLedger);
                        break;
                    }
                }
            }

            foreach (DataRow sourceRow in source.Rows)
            {
                DataRow row = table.NewRow();
                string rowType = source.Columns.Contains("RowType") && sourceRow["RowType"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["RowType"]) ?? string.Empty)
                    : string.Empty;
                int level = source.Columns.Contains("Level") && sourceRow["Level"] != DBNull.Value
                    ? Convert.ToInt32(sourceRow["Level"])
                    : 0;
                string rawLine = source.Columns.Contains("Line") && sourceRow["Line"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["Line"]) ?? string.Empty)
                    : string.Empty;
                // Same rule as BuildDisplayLine, using no-break spaces at four per level: level 0
                // or 1 gets 4, level 2 gets 8.
                string line;
                if (rowType == "TOTAL" || rowType == "FINAL" || rowType == "TOTAL_SECTION" || rowType == "NET")
                    line = rawLine;
                else if (rowType == "COMPUTED")
                    line = new string('\u00A0', Math.Max(1, level) * 4) + "صافٍ — " + rawLine;
                else if (rowType == "PARENT_ROLLUP")
                    line = new string('\u00A0', Math.Max(1, level) * 4) + NetLinePrefix(rawLine) + rawLine;
                else
                    line = new string('\u00A0', Math.Max(1, level) * 4) + rawLine;
                // NoteRef is copied as text, and a missing column or DBNull gives an empty string.
                row["NoteRef"] = source.Columns.Contains("NoteRef") && sourceRow["NoteRef"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["NoteRef"]) ?? string.Empty)
                    : string.Empty;

                decimal rawCurrentBalance = 0m;
                if (source.Columns.Contains("CurrentBalance") && sourceRow["CurrentBalance"] != DBNull.Value)
                    decimal.TryParse(Convert.ToString(sourceRow["CurrentBalance"]), out rawCurrentBalance);
                // COMPUTED rows count as negative in the percent whatever their sign, while the
                // displayed CurrentFY still comes from the raw source value.
                decimal currentBalance = rowType == "COMPUTED" ? -Math.Abs(rawCurrentBalance) : rawCurrentBalance;

                // Percent = balance / |total assets| × 100, rounded to 2 places. It is skipped for
                // TOTAL and FINAL rows and when the base is within 0.005 of zero. Example: a
                // balance of 2,500 against a total of 10,000 gives 25.00, and a COMPUTED row of
                // 300 against the same total gives -3.00.
                decimal? summaryPercent = Math.Abs(totalSubLedger) > 0.005m
                                           && rowType != "TOTAL" && rowType != "FINAL"
                    ? Math.Round(currentBalance / Math.Abs(totalSubLedger) * 100m, 2)
                    : (decimal?)null;

                row["DisplayLine"] = line;
                // A missing source column passes null to FormatAmount, which prints the empty
                // marker.
                row["CurrentFY"] = FormatAmount(source.Columns.Contains("CurrentBalance") ? sourceRow["CurrentBalance"] : null);
                row["CurrentPercent"] = summaryPercent.HasValue ? FormatPercent(summaryPercent.Value) : global::Localization2.UiStrings.EmptyMarker();
                row["PriorFY"] = FormatAmount(source.Columns.Contains("PriorBalance") ? sourceRow["PriorBalance"] : null);
                // Opening-summary and change amounts come from the source's Base-suffixed columns,
                // while the change percent comes from an unsuffixed column.
                row["SummaryCliffBalance"] = FormatAmount(source.Columns.Contains("SummaryCliffBalanceBase") ? sourceRow["SummaryCliffBalanceBase"] : null);
                row["SummaryChange"] = FormatAmount(source.Columns.Contains("SummaryChangeBase") ? sourceRow["SummaryChangeBase"] : null);
                row["SummaryChangePercent"] = FormatPercent(source.Columns.Contains("SummaryChangePercent") ? sourceRow["SummaryChangePercent"] : null);
                row["RowType"] = rowType;
                row["Level"] = level;
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Copies the source into the official display table. Indentation here is three ordinary
        /// spaces per level with no minimum, so level 0 rows are not indented. Only TOTAL and FINAL
        /// rows skip the indent, so TOTAL_SECTION and NET rows are indented, unlike in the classic
        /// table. A null source yields an empty table with no columns.
        /// </summary>
        private static DataTable BuildOfficialStatementDataTable(DataTable source)
        {
            if (source == null)
                return new DataTable("BalanceSheetOfficialTable");

            DataTable table = new DataTable("BalanceSheetOfficialTable");
            table.Columns.Add("TagText", typeof(string));
            table.Columns.Add("NoteRef", typeof(string));
            table.Columns.Add("DisplayLine", typeof(string));
            table.Columns.Add("CurrentFY", typeof(string));
            table.Columns.Add("PriorFY", typeof(string));
            table.Columns.Add("SummaryCliffBalance", typeof(string));
            table.Columns.Add("RowType", typeof(string));
            table.Columns.Add("Level", typeof(int));

            foreach (DataRow sourceRow in source.Rows)
            {
                string rowType = source.Columns.Contains("RowType") && sourceRow["RowType"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["RowType"]) ?? string.Empty)
                    : string.Empty;
                int level = source.Columns.Contains("Level") && sourceRow["Level"] != DBNull.Value
                    ? Convert.ToInt32(sourceRow["Level"])
                    : 0;

                string rawLine = source.Columns.Contains("Line") && sourceRow["Line"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["Line"]) ?? string.Empty)
                    : string.Empty;
                string line;
                // Example: level 2 gives six spaces before the line text; a negative level would
                // throw here.
                string indent = new string(' ', level * 3);
                if (rowType == "TOTAL" || rowType == "FINAL")
                    line = rawLine;
                else if (rowType == "COMPUTED")
                    line = indent + "صافٍ — " + rawLine;
                else if (rowType == "PARENT_ROLLUP")
                    line = indent + NetLinePrefix(rawLine) + rawLine;
                else
                    line = indent + rawLine;

                DataRow row = table.NewRow();
                // TagText feeds the first official column, and a missing column or DBNull leaves
                // it empty.
                row["TagText"] = source.Columns.Contains("TagText") && sourceRow["TagText"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["TagText"]) ?? string.Empty)
                    : string.Empty;
                row["NoteRef"] = source.Columns.Contains("NoteRef") && sourceRow["NoteRef"] != DBNull.Value
                    ? (Convert.ToString(sourceRow["NoteRef"]) ?? string.Empty)
                    : string.Empty;
                row["DisplayLine"] = line;
                row["CurrentFY"] = FormatAmount(source.Columns.Contains("CurrentBalance") ? sourceRow["CurrentBalance"] : null);
                row["PriorFY"] = FormatAmount(source.Columns.Contains("PriorBalance") ? sourceRow["PriorBalance"] : null);
                row["SummaryCliffBalance"] = FormatAmount(source.Columns.Contains("SummaryCliffBalanceBase") ? sourceRow["SummaryCliffBalanceBase"] : null);
                row["RowType"] = rowType;
                row["Level"] = level;
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Print-time colouring for the classic change cell. There is one instance per detail band,
        /// and it holds the report it reads rows from.
        /// </summary>
        private sealed class CellColorizer
        {
            public XtraReport report;

            /// <summary>
            /// Red marks text that starts with the standard not-available marker, or text longer
            /// than one character that starts or ends with the empty marker, so a lone empty marker
            /// stays uncoloured. Otherwise the colour follows the current row's RowType, with black
            /// as the default so a colour set for one record does not carry over to the next.
            /// </summary>
            internal void ColorCell(object sender, System.ComponentModel.CancelEventArgs e)
            {
                XRTableCell cell = sender as XRTableCell;
                if (cell == null)
                    return;
                string text = (cell.Text ?? string.Empty).Trim();
                string emptyMarker = global::Localization2.UiStrings.EmptyMarker();
                if (text.StartsWith(MelroliaFormats.AccountsTableStandardNa, StringComparison.Ordinal)
                    || (text.Length > 1 && (text.StartsWith(emptyMarker, StringComparison.Ordinal) || text.EndsWith(emptyMarker, StringComparison.Ordinal))))
                {
                    cell.ForeColor = Color.Red;
                    return;
                }

                // GetCurrentRow gives the record being printed. A result that is not a
                // DataRowView, or a table without RowType, falls to the black default.
                DataRowView drv = report.GetCurrentRow() as DataRowView;
                string rowType = drv == null || !drv.Row.Table.Columns.Contains("RowType")
                    ? string.Empty
                    : Convert.ToString(drv["RowType"]) ?? string.Empty;
                if (rowType == "TOTAL")
                    cell.ForeColor = Color.FromArgb(31, 78, 121);
                else if (rowType == "PARENT_ROLLUP")
                    cell.ForeColor = Color.FromArgb(0, 97, 0);
                else if (rowType == "COMPUTED")
                    cell.ForeColor = Color.FromArgb(120, 0, 0);
                else
                    cell.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// Per-record styling for the official detail row: it resets every cell, then applies bold
        /// bottom borders to total-like rows.
        /// </summary>
        private sealed class RowStyler
        {
            public XtraReport report;

            internal void StyleRow(object sender, System.ComponentModel.CancelEventArgs e)
            {
                XRTableRow row = sender as XRTableRow;
                if (row == null)
                    return;
                // Without a current DataRowView the method returns early, and the cells keep
                // whatever style the previous record left.
                DataRowView drv = report.GetCurrentRow() as DataRowView;
                if (drv == null)
                    return;
                // RowType is read without checking that the column exists; the generated official
                // table always has it.
                string rowType = Convert.ToString(drv["RowType"]) ?? string.Empty;

                // The reset comes first, so a bordered bold record does not leave its style on the
                // next plain one.
                foreach (XRTableCell cell in row.Cells)
                {
                    cell.Borders = BorderSide.None;
                    cell.BorderWidth = 0f;
                    cell.Font = new Font(MelroliaFonts.CaptionFontFamily, 10f, FontStyle.Regular);
                }

                // NET rows get a 1.2 bottom border and TOTAL, TOTAL_SECTION and PARENT_ROLLUP rows
                // a 1.0 one, all in bold, while FINAL and other rows stay plain.
                if (rowType == "NET")
                {
                    foreach (XRTableCell cell in row.Cells)
                    {
                        cell.Borders = BorderSide.Bottom;
                        cell.BorderWidth = 1.2f;
                        cell.Font = new Font(MelroliaFonts.CaptionFontFamily, 10f, FontStyle.Bold);
                    }
                }
                else if (rowType == "TOTAL" || rowType == "TOTAL_SECTION" || rowType == "PARENT_ROLLUP")
                {
                    foreach (XRTableCell cell in row.Cells)
                    {
                        cell.Borders = BorderSide.Bottom;
                        cell.BorderWidth = 1f;
                        cell.Font = new Font(MelroliaFonts.CaptionFontFamily, 10f, FontStyle.Bold);
                    }
                }
            }
        }
    }
}
