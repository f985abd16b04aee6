/*
 * Builds the printable DevExpress reports of the financial statement package: trial balance,
 * general ledger, journal book, balance sheet, income statement, equity changes and cash flow.
 * Each public Create method takes dates at midnight, pulls a DataTable or DataSet from a statement
 * service, and returns null when nothing usable comes back. It then composes caption or footer
 * text from fiscal year and cost center lookups and passes the data and a print request to a
 * statement-specific builder. The official flag picks the print template and, for several
 * statements, whether an official period caption or analytical scope and settings text is built.
 * Optional FinancialStatementsSet arguments receive the raw statement tables, and fiscal year
 * details come from direct MySQL scalar queries or from the private FiscalYearCache snapshot.
 */
using System;
using System.Data;
using System.Linq;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Builders
{
    public static class FinancialStatementPackageReports
    {
        /// <summary>
        /// Maps the official flag to a print template: true gives Official and false gives
        /// Analytical. Every Create method routes its flag through here.
        /// </summary>
        private static StatementPrintTemplate Template(bool official)
        {
            return official ? StatementPrintTemplate.Official : StatementPrintTemplate.Analytical;
        }

        /// <summary>
        /// Ids of zero or below return an empty name without querying. A missing row or a NULL name
        /// also yields empty text, which callers test with IsNullOrWhiteSpace to drop the fiscal
        /// year fragment.
        /// </summary>
        private static string ResolveFiscalYearName(int fiscalYearId)
        {
            if (fiscalYearId <= 0) return "";
            using (var db = new DatabaseAccess())
            {
                var o = db.ExecuteScalar(
                    "SELECT FISCAL_YEAR_NAME FROM fiscal_years WHERE FISCAL_YEAR_ID = @I LIMIT 1",
                    new MySqlParameter("@I", MySqlDbType.Int32) { Value = fiscalYearId });
                return o == null || o == DBNull.Value ? "" : Convert.ToString(o) ?? "";
            }
        }

        /// <summary>
        /// Finds the fiscal year whose start/end range contains the date. BETWEEN is inclusive, so
        /// a date equal to the year end still matches. If ranges overlap, the highest
        /// FISCAL_YEAR_ID wins, and empty text is returned when no year covers the date.
        /// </summary>
        private static string ResolveFiscalYearNameForDate(DateTime date)
        {
            using (var db = new DatabaseAccess())
            {
                var o = db.ExecuteScalar(
                    "SELECT FISCAL_YEAR_NAME FROM fiscal_years WHERE @D1 BETWEEN FISCAL_YEAR_START AND FISCAL_YEAR_END ORDER BY FISCAL_YEAR_ID DESC LIMIT 1",
                    new MySqlParameter("@D1", MySqlDbType.Date) { Value = date.Date });
                return o == null || o == DBNull.Value ? "" : Convert.ToString(o) ?? "";
            }
        }

        /// <summary>
        /// A cost center id of zero or below returns Ar.Text.كل without a query. A known id with a
        /// missing or blank CNAME returns Ar.Text.لك, so callers still get a cost center fragment
        /// for their captions.
        /// </summary>
        private static string ResolveCostCenterName(int costCenterId)
        {
            if (costCenterId <= 0) return Ar.Text.كل;
            using (var db = new DatabaseAccess())
            {
                var o = db.ExecuteScalar(
                    "SELECT CNAME FROM COST_CENTER WHERE CCENTERID = @I",
                    new MySqlParameter("@I", MySqlDbType.Int32) { Value = costCenterId });
                var t = o == null || o == DBNull.Value ? "" : (Convert.ToString(o) ?? "");
                return string.IsNullOrWhiteSpace(t) ? Ar.Text.لك : t;
            }
        }

        /// <summary>
        /// Pass-through to TrialBalanceStatementData, so callers can get the same table that the
        /// trial balance report prints.
        /// </summary>
        public static DataTable BuildTrialBalanceTable(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId, bool postClosing)
        {
            return TrialBalanceStatementData.BuildPackageTable(fiscalYearId, fromDate, toDate, costCenterId, postClosing);
        }

        public static XtraReport CreateTrialBalanceReport(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId, bool postClosing, bool official)
        {
            var dt = BuildTrialBalanceTable(fiscalYearId, fromDate, toDate, costCenterId, postClosing);
            // A null or empty table gives no report at all rather than a blank one. Only date
            // parts are handed to the print request.
            if (dt == null || dt.Rows.Count == 0) return null;
            return TrialBalanceStatementReportBuilder.Build(dt, new TrialBalancePrintRequest(
                Template(official), ResolveFiscalYearName(fiscalYearId), postClosing, ResolveCostCenterName(costCenterId), fromDate.Date, toDate.Date, StatementPrintRequest.CurrentCompanyName));
        }

        public static XtraReport CreateGeneralLedgerReport(DateTime fromDate, DateTime toDate, int costCenterId, bool official, bool includeClosingEntries, int fiscalYearId = 0)
        {
            var from = fromDate.Date;
            var to = toDate.Date;
            // Fiscal year and cost center reach KashfHisab through properties, while the dates and
            // flags go to the call as positional arguments.
            var kh = new KashfHisab { CurrentFiscalYearID = fiscalYearId, CurrentCostCenterID = costCenterId };
            var ds = kh.GetGeneralLedgerReportData(from, to, null, true, null, true, includeClosingEntries, 7, null, null, false);
            // The dataset must contain the table named Ar.Text.ReportGeneralLedger with at least
            // one row. The whole dataset, not just that table, goes to the builder.
            if (ds == null || !ds.Tables.Contains(Ar.Text.ReportGeneralLedger)) return null;
            var table = ds.Tables[Ar.Text.ReportGeneralLedger];
            if (table == null || table.Rows.Count == 0) return null;
            return GeneralLedgerStatementReportBuilder.Build(ds, new GeneralLedgerPrintRequest(Template(official), from, to, StatementPrintRequest.CurrentCompanyName));
        }

        public static XtraReport CreateJournalReport(DateTime fromDate, DateTime toDate, int costCenterId, bool official, bool includeClosingEntries, int fiscalYearId = 0)
        {
            var from = fromDate.Date;
            var to = toDate.Date;
            // The filter is set both as properties and, for dates and cost center, again as call
            // arguments. ExcludeClosingJournals is the inverse of includeClosingEntries.
            var kh = new KashfHisab
            {
                AccountIDFilter = 0,
                IncludeChildren = false,
                DateFrom = from,
                DateTo = to,
                CurrentCostCenterID = costCenterId,
                CurrentFiscalYearID = fiscalYearId,
                ExcludeClosingJournals = !includeClosingEntries,
            };
            // A cost center id of zero or below is passed as null.
            var ds = kh.GetJournalHeadsWithDetailsReportData(from, to, null, null, null, costCenterId > 0 ? costCenterId : (int?)null);
            // Both the heads and the details tables must exist, even though the heads table
            // resolved next may come from another name.
            if (ds == null || !ds.Tables.Contains(Ar.Text.ReportJournalHeadsRows) || !ds.Tables.Contains(Ar.Text.ReportJournalDetailsRows))
                return null;
            var heads = ResolveJournalBookHeadsTable(ds);
            if (heads == null || heads.Rows.Count == 0) return null;
            // The footer is built from the period, the fiscal year name when there is one, the
            // cost center, and a text for the closing-entries choice, joined with Ar.Text.GX9. For
            // example, fiscalYearId 0 gives an empty name, so the footer has three parts instead
            // of four.
            var fyl = new System.Collections.Generic.List<string> { Ar.Text.الفترة + DaqiqFormats.FormatDate(from) + Ar.Text.من + DaqiqFormats.FormatDate(to) };
            var fyName = ResolveFiscalYearName(fiscalYearId);
            if (!string.IsNullOrWhiteSpace(fyName)) fyl.Add(fyName);
            fyl.Add(Ar.Text.مرجع_التكلفة + ResolveCostCenterName(costCenterId));
            fyl.Add(includeClosingEntries ? Ar.Text.Fd1 : Ar.Text.Be7);
            var foot = string.Join(Ar.Text.GX9, fyl);
            return JournalBookStatementReportBuilder.Build(ds, new JournalBookPrintRequest(Template(official), foot, StatementPrintRequest.CurrentCompanyName));
        }

        /// <summary>
        /// Tries the names in a fixed order and returns the first table that exists and has rows. A
        /// non-empty general ledger table is therefore preferred over the journal heads table.
        /// Returns null when none qualifies.
        /// </summary>
        private static DataTable ResolveJournalBookHeadsTable(DataSet ds)
        {
            if (ds == null) return null;
            foreach (var name in new[] { Ar.Text.ReportGeneralLedger, Ar.Text.ReportJournalHeadsRows, Ar.Text.ReportJournalDetailsRows })
            {
                if (!ds.Tables.Contains(name)) continue;
                var t = ds.Tables[name];
                if (t != null && t.Rows.Count > 0) return t;
            }
            return null;
        }

        public static XtraReport CreateBalanceSheetReport(int fiscalYearId, DateTime asOfDate, int costCenterId, bool official, bool interimProfitLine = false, bool includeClosingEntries = true, bool? interimTitle = null, FinancialStatementsSet collect = null, System.Collections.Generic.ISet<int> activeScheduleNumbers = null, bool comprehensiveMode = true, DisclosureNumberingMap numberingMap = null)
        {
            var date = asOfDate.Date;
            var comp = new BalanceSheetComparisonService(new DatabaseAccess(), 7);
            var t = comp.GetFinancialPositionTemplateComparison(
                fiscalYearId,
                0,
                date,
                null,
                costCenterId,
                true,
                includeClosingEntries,
                true,
                BalanceSheetThirdColumnMode.Auto,
                comprehensiveMode);
            // The empty check comes before the interim adjustment and before collect is set, so
            // collect.BalanceSheet is left untouched when there is no data.
            if (t == null || t.Rows.Count == 0) return null;
            // Adjusts t in place, so the table handed to collect already carries the interim
            // profit line.
            if (interimProfitLine) DaqiqInterimBalanceSheet.ApplyWithIncomeStatementProfit(t, fiscalYearId, date, costCenterId);
            if (collect != null) collect.BalanceSheet = t;
            // numberingMap takes precedence over activeScheduleNumbers. When both are null,
            // displayTable is the same object as t, so the display columns and sort applied below
            // also change the collected table.
            var displayTable = numberingMap != null ? numberingMap.WithSyncedStatementReferences(t) : (activeScheduleNumbers != null ? FinancialPackageService.WithSyncedScheduleReferences(t, activeScheduleNumbers) : t);
            BalanceSheetStatementReportBuilder.ApplyDisplayColumns(displayTable, ' ', 4);
            displayTable.DefaultView.Sort = Localization2.UiStrings.Crq();
            DateTime? tableComparativeDate = null;
            // The comparative date is read from the property keyed by
            // Localization2.UiStrings.DGu(). It may be stored as a DateTime or as a string that
            // DateTime.TryParse accepts; any other value leaves the date null.
            var compObj = t.ExtendedProperties.ContainsKey(Localization2.UiStrings.DGu()) ? t.ExtendedProperties[Localization2.UiStrings.DGu()] : null;
            if (compObj is DateTime compDt) tableComparativeDate = compDt.Date;
            else if (compObj != null && DateTime.TryParse(Convert.ToString(compObj), out var parsed)) tableComparativeDate = parsed.Date;
            // The fiscal year snapshot is reloaded on every call and reused for the fallback year
            // end and the currency text.
            var fys = FiscalYearCache.Load();
            DateTime? fallbackPriorEnd = null;
            // The fallback prior year is the one ending the day before this year starts. Its end
            // date comes from the snapshot, which gives null when the id is not in it.
            var fallbackPriorFy = ResolvePreviousFiscalYearId(fiscalYearId);
            if (fallbackPriorFy.HasValue)
                fallbackPriorEnd = fys.GetYearEndDate(fallbackPriorFy.Value);
            var reportingBasis = DaqiqFormats.FormatDate(date);
            // The table is treated as comparative unless its Ar.Text.j7t property equals
            // Ar.Text.j7u, ignoring case.
            var comparativeCaption = !string.Equals(Convert.ToString(t.ExtendedProperties[Ar.Text.j7t]), Ar.Text.j7u, StringComparison.OrdinalIgnoreCase);
            string headerRightText;
            if (!comparativeCaption)
            {
                headerRightText = Ar.Text.Gfx;
            }
            else
            {
                // Precedence: the table's comparative date, then the prior fiscal year end, then
                // the as-of date one year earlier (AddYears turns 29 February into 28 February).
                var end = (tableComparativeDate ?? fallbackPriorEnd ?? date.AddYears(-1));
                headerRightText = DaqiqFormats.FormatDate(end);
            }
            string headerLeftSubText = null;
            // The left sub-caption is set only for comparative tables whose Ar.Text.j7w flag is
            // true. It takes the anchor date under Ar.Text.j7x, read as a DateTime or a parseable
            // string; otherwise it stays null.
            if (comparativeCaption && BalanceSheetStatementReportBuilder.GetExtendedBool(t, Ar.Text.j7w))
            {
                var anchorObj = t.ExtendedProperties.ContainsKey(Ar.Text.j7x) ? t.ExtendedProperties[Ar.Text.j7x] : null;
                if (anchorObj is DateTime anchorDt)
                    headerLeftSubText = DaqiqFormats.FormatDate(anchorDt.Date);
                else if (anchorObj != null && DateTime.TryParse(Convert.ToString(anchorObj), out var parsedAnchor))
                    headerLeftSubText = DaqiqFormats.FormatDate(parsedAnchor.Date);
            }
            var currencyDisplay = ResolveCurrencyDisplay(displayTable, fiscalYearId, date, costCenterId, fys, fallbackPriorEnd);
            // A null interimTitle falls back to interimProfitLine. The last argument is the
            // inverse of comprehensiveMode.
            return BalanceSheetStatementReportBuilder.Build(displayTable, new BalanceSheetPrintRequest(
                Template(official), interimTitle ?? interimProfitLine, date, currencyDisplay,
                reportingBasis, headerRightText, StatementPrintRequest.CurrentCompanyName, headerLeftSubText, !comprehensiveMode));
        }

        /// <summary>
        /// Builds the text from DGE() plus the date, then appends the fiscal year label after
        /// Ar.Text.momo when the label is not blank. Next comes the cost center part, or
        /// Ar.Text.aBs when the id is zero or below, and finally a comparative end date wrapped in
        /// Ar.Text.j7y and Ar.Text.j7z.
        /// </summary>
        private static string ResolveCurrencyDisplay(DataTable t, int fiscalYearId, DateTime date, int costCenterId, FiscalYearCache fys, DateTime? prevEnd)
        {
            var txt = Localization2.UiStrings.DGE() + DaqiqFormats.FormatDate(date);
            var fyName = fys.GetYearLabel(fiscalYearId);
            if (!string.IsNullOrWhiteSpace(fyName)) txt += Ar.Text.momo + fyName;
            if (costCenterId > 0) txt += Ar.Text.aA6 + ResolveCostCenterName(costCenterId);
            else txt += Ar.Text.aBs;
            var endObj = t != null && t.ExtendedProperties.Contains(Localization2.UiStrings.DGu()) ? t.ExtendedProperties[Localization2.UiStrings.DGu()] : null;
            DateTime parsed;
            // The table's own comparative date wins, whether stored as a DateTime or as a
            // non-DBNull parseable value. Only when neither is found does prevEnd get used.
            if (endObj is DateTime endDt) txt += Ar.Text.j7y + DaqiqFormats.FormatDate(endDt) + Ar.Text.j7z;
            else if (endObj != null && endObj != DBNull.Value && DateTime.TryParse(Convert.ToString(endObj), out parsed)) txt += Ar.Text.j7y + DaqiqFormats.FormatDate(parsed) + Ar.Text.j7z;
            else if (prevEnd.HasValue)
            {
                // prevEnd is appended only when the table is not marked with Ar.Text.j7t equal to
                // Ar.Text.j7u, the same test the balance sheet uses for its comparative caption.
                if (!string.Equals(Convert.ToString(t?.ExtendedProperties[Ar.Text.j7t]), Ar.Text.j7u, StringComparison.OrdinalIgnoreCase))
                    txt += Ar.Text.j7y + DaqiqFormats.FormatDate(prevEnd.Value) + Ar.Text.j7z;
            }
            return txt;
        }

        public static XtraReport CreateIncomeStatementReport(int fiscalYearId, DateTime asOfDate, int costCenterId, bool official, bool comprehensiveMode = true, FinancialStatementsSet collect = null, System.Collections.Generic.ISet<int> activeScheduleNumbers = null, DisclosureNumberingMap numberingMap = null)
        {
            var date = asOfDate.Date;
            var comp = new IncomeStatementComparisonService(new DatabaseAccess(), 7);
            var t = comp.GetIncomeStatementComparison(fiscalYearId, null, date, null, costCenterId, true, comprehensiveMode);
            // Unlike the balance sheet, collect receives the table before the empty check, so it
            // can end up holding a null or empty table.
            if (collect != null) collect.IncomeStatement = t;
            if (t == null || t.Rows.Count == 0) return null;
            var showOpData = t.ExtendedProperties[Ar.Text.j8a];
            // Only an explicit boolean false under Ar.Text.j8a suppresses the report. A missing or
            // non-boolean value lets it through.
            if (showOpData is bool showOp && !showOp) return null;
            var displayTable = numberingMap != null ? numberingMap.WithSyncedStatementReferences(t) : (activeScheduleNumbers != null ? FinancialPackageService.WithSyncedScheduleReferences(t, activeScheduleNumbers) : t);
            // Format Ar.Text.RF2 is applied with the invariant culture, so the output does not
            // depend on the machine's locale.
            var asOfText = date.ToString(Ar.Text.RF2, System.Globalization.CultureInfo.InvariantCulture);
            var previousText = Ar.Text.Gfx;
            if (t.ExtendedProperties.Contains(Localization2.UiStrings.DGu()))
            {
                // previousText keeps Ar.Text.Gfx unless the comparative property converts to a
                // date. Cast and format failures are swallowed so the default stays in place.
                try { previousText = Convert.ToDateTime(t.ExtendedProperties[Localization2.UiStrings.DGu()]).ToString(Ar.Text.RF2, System.Globalization.CultureInfo.InvariantCulture); } catch (InvalidCastException) { } catch (FormatException) { }
            }
            string scope = null, header = null;
            // The official layout gets a period caption built from the fiscal year bounds and the
            // as-of date, with scope left null. The analytical layout gets a scope string instead,
            // with header left null.
            if (official)
            {
                header = IncomeStatementReportBuilder.BuildOfficialPeriodCaption(comp.GetFiscalYearStartDate(fiscalYearId), comp.GetFiscalYearEndDate(fiscalYearId), date);
            }
            else
            {
                var fyName = FiscalYearCache.Load().GetYearName(fiscalYearId);
                var fyStart = comp.GetFiscalYearStartDate(fiscalYearId);
                string comparativeLabel = "";
                // The comparative label is added only when the property yields a date. Its year
                // name is found by date range rather than by id.
                DateTime? compDate = global::App.DataValueReader.GetExtendedDate(t, Localization2.UiStrings.DGu());
                if (compDate.HasValue)
                {
                    var compYearName = ResolveFiscalYearNameForDate(compDate.Value);
                    comparativeLabel = Ar.Text.yO + DaqiqFormats.FormatDate(compDate.Value) + (string.IsNullOrWhiteSpace(compYearName) ? "" : Ar.Text.momo + compYearName);
                }
                scope = Ar.Text.aTk + DaqiqFormats.FormatDate(fyStart) + Ar.Text.من + DaqiqFormats.FormatDate(date) + Ar.Text.momo + fyName + comparativeLabel + Ar.Text.YY + ResolveCostCenterName(costCenterId);
            }
            return IncomeStatementReportBuilder.Build(displayTable, new IncomeStatementPrintRequest(Template(official), comprehensiveMode, scope, header, asOfText, previousText, StatementPrintRequest.CurrentCompanyName));
        }

        public static XtraReport CreateEquityChangesReport(int fiscalYearId, DateTime asOfDate, int costCenterId, bool official, EquityChangesComparisonService.EquityChangesLayoutMode layout = EquityChangesComparisonService.EquityChangesLayoutMode.Detailed, FinancialStatementsSet collect = null)
        {
            var date = asOfDate.Date;
            var comp = new EquityChangesComparisonService(new DatabaseAccess(), 7);
            var t = comp.GetEquityChangesStatementWithComparative(fiscalYearId, date, costCenterId, true, layout, true);
            // As with the income statement, collect is filled before the empty check.
            if (collect != null) collect.EquityChanges = t;
            if (t == null || t.Rows.Count == 0) return null;
            string scope = null, hint = null, header = null;
            if (official)
            {
                header = EquityChangesReportBuilder.BuildOfficialPeriodCaption(comp.GetFiscalYearStartDate(fiscalYearId), comp.GetFiscalYearEndDate(fiscalYearId), date);
            }
            else
            {
                // For the analytical layout, the scope is the layout title. The hint is the period
                // and cost center settings, followed after Ar.Text.GX9 by the inline validation
                // status when that status is not blank.
                scope = EquityChangesReportBuilder.TitleFor(layout);
                var fyStart = comp.GetFiscalYearStartDate(fiscalYearId);
                var settings = Ar.Text.aTk + DaqiqFormats.FormatDate(fyStart) + Ar.Text.من + DaqiqFormats.FormatDate(date) + Ar.Text.YY + ResolveCostCenterName(costCenterId);
                var inline = AccountingValidationUiHelper.BuildInlineStatus(t);
                hint = string.IsNullOrWhiteSpace(inline) ? settings : settings + Ar.Text.GX9 + inline;
            }
            return EquityChangesReportBuilder.Build(t, new EquityChangesPrintRequest(Template(official), layout, scope, hint, header, StatementPrintRequest.CurrentCompanyName));
        }

        public static XtraReport CreateCashFlowReport(int fiscalYearId, DateTime fromDate, DateTime toDate, int costCenterId, bool official, bool indirectMethod, FinancialStatementsSet collect = null)
        {
            var from = fromDate.Date;
            var to = toDate.Date;
            // The previous year id may be null, for example when no year ends the day before this
            // one starts. It is still passed to the comparison query.
            var previousFiscalYearId = ResolvePreviousFiscalYearId(fiscalYearId);
            // The indirect flag selects IndirectOperating; otherwise DirectApproxOperating is
            // used.
            var method = indirectMethod
                ? CashFlowStatementService.CashFlowMethod.IndirectOperating
                : CashFlowStatementService.CashFlowMethod.DirectApproxOperating;
            // The official flag also switches the data layout here, between OfficialIfrs and
            // DetailedValidated, not just the print template.
            var layout = official
                ? CashFlowStatementService.CashFlowLayoutMode.OfficialIfrs
                : CashFlowStatementService.CashFlowLayoutMode.DetailedValidated;
            var comp = new CashFlowStatementService(new DatabaseAccess(), 7);
            // t is the comparison table. It feeds collect and the comparative column, while the
            // printed body comes from the separate call below.
            var t = comp.GetCashFlowStatementComparison(fiscalYearId, previousFiscalYearId, from, to, method, costCenterId, true, layout);
            if (collect != null) collect.CashFlow = t;
            if (t == null || t.Rows.Count == 0) return null;

            var comparativeCaption = !string.Equals(Convert.ToString(t.ExtendedProperties[Ar.Text.j7t]), Ar.Text.j7u, StringComparison.OrdinalIgnoreCase);
            // The body table is fetched with the negated comparative flag, so a table marked with
            // Ar.Text.j7t equal to Ar.Text.j7u leads to true being passed here.
            var table = comp.GetCashFlowStatement(fiscalYearId, from, to, method, costCenterId, !comparativeCaption, layout);
            string scope = null, header = null, settings = null;
            if (official)
            {
                header = CashFlowStatementReportBuilder.BuildOfficialPeriodCaption(comp.GetFiscalYearStartDate(fiscalYearId), comp.GetFiscalYearEndDate(fiscalYearId), from, to, method);
            }
            else
            {
                scope = CashFlowStatementReportBuilder.TitleFor(method);
                var settingsParts = new System.Collections.Generic.List<string> { Ar.Text.الفترة + DaqiqFormats.FormatDate(from) + Ar.Text.من + DaqiqFormats.FormatDate(to) };
                var fyName = ResolveFiscalYearName(fiscalYearId);
                if (!string.IsNullOrWhiteSpace(fyName)) settingsParts.Add(fyName);
                settingsParts.Add(Ar.Text.مرجع_التكلفة + ResolveCostCenterName(costCenterId));
                if (previousFiscalYearId.HasValue)
                {
                    // Despite its name, prevEnd holds the previous fiscal year's name from
                    // ResolveFiscalYearName. It is added after Ar.Text.j7h.
                    var prevEnd = ResolveFiscalYearName(previousFiscalYearId.Value);
                    if (!string.IsNullOrWhiteSpace(prevEnd)) settingsParts.Add(Ar.Text.j7h + prevEnd);
                }
                settings = string.Join(Ar.Text.GX9, settingsParts);
            }
            // The previous year name is resolved again for the comparison caption, which falls
            // back to Ar.Text.Gfx when the name is blank.
            var prevEndText = previousFiscalYearId.HasValue ? ResolveFiscalYearName(previousFiscalYearId.Value) : "";
            var cashFlowRequest = new CashFlowPrintRequest(
                Template(official),
                method,
                scope,
                settings,
                header,
                StatementPrintRequest.CurrentCompanyName);
            // HideZeroRows is set before WithComparison, whose returned request replaces
            // cashFlowRequest.
            cashFlowRequest.HideZeroRows = true;
            cashFlowRequest = cashFlowRequest.WithComparison(t, string.IsNullOrWhiteSpace(prevEndText) ? Ar.Text.Gfx : prevEndText);
            return CashFlowStatementReportBuilder.Build(table, cashFlowRequest);
        }

        /// <summary>
        /// The previous year is the one whose FISCAL_YEAR_END is exactly one day before the current
        /// FISCAL_YEAR_START. A gap or overlap between years gives null, and LIMIT 1 picks a single
        /// row if several match.
        /// </summary>
        public static int? ResolvePreviousFiscalYearId(int currentFiscalYearId)
        {
            using (var db = new DatabaseAccess())
            {
                var o = db.ExecuteScalar(
                    "SELECT p.FISCAL_YEAR_ID FROM fiscal_years c JOIN fiscal_years p ON p.FISCAL_YEAR_END = (c.FISCAL_YEAR_START - INTERVAL 1 DAY) WHERE c.FISCAL_YEAR_ID = @I LIMIT 1",
                    new MySqlParameter("@I", MySqlDbType.Int32) { Value = currentFiscalYearId });
                if (o == null || o == DBNull.Value) return null;
                return Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// An in-memory snapshot of FiscalYear().GetAll() reduced to id, name and end date. Its
        /// lookups scan this table instead of querying again.
        /// </summary>
        private sealed class FiscalYearCache
        {
            private DataTable _table;

            /// <summary>
            /// Set by Load to the year that ends latest before the active year's end, or null when
            /// there is none.
            /// </summary>
            public int? DefaultPreviousYearId { get; private set; }

            public static FiscalYearCache Load()
            {
                var cache = new FiscalYearCache();
                var source = new FiscalYear().GetAll();
                var table = new DataTable();
                table.Columns.Add(Localization2.UiStrings.gC(), typeof(int));
                table.Columns.Add(Localization2.UiStrings.gN(), typeof(string));
                table.Columns.Add(Localization2.UiStrings.gY(), typeof(DateTime));
                if (source != null)
                {
                    foreach (DataRow row in source.Rows)
                    {
                        var id = Convert.ToInt32(row[Localization2.UiStrings.gC()]);
                        var name = Convert.ToString(row[Localization2.UiStrings.gN()]) ?? "";
                        // A NULL end date is stored as DateTime.MinValue, so such rows sort
                        // earliest and always count as ending before the active year.
                        var end = row[Localization2.UiStrings.gY()] != DBNull.Value ? Convert.ToDateTime(row[Localization2.UiStrings.gY()]).Date : DateTime.MinValue;
                        table.Rows.Add(id, name, end);
                    }
                }
                cache._table = table;
                if (table.Rows.Count > 0)
                {
                    int activeId;
                    try
                    {
                        // A configuration error is treated like an unset setting and leads to the
                        // first row's id.
                        activeId = global::App.AppSettings2.Default.ActiveFiscalYearID;
                    }
                    catch (System.Configuration.ConfigurationErrorsException)
                    {
                        activeId = 0;
                    }
                    if (activeId <= 0)
                        activeId = Convert.ToInt32(table.Rows[0][Localization2.UiStrings.gC()]);
                    // If the active id is not in the snapshot, today's date is used as the
                    // cut-off. For example, with years A, B and C ending in that order and C
                    // active, B is chosen because it has the latest end strictly before C's end.
                    var currentEnd = cache.GetYearEndDate(activeId) ?? DateTime.Today;
                    var previous = table.AsEnumerable()
                        .Where(r => Convert.ToDateTime(r[Localization2.UiStrings.gY()]).Date < currentEnd.Date)
                        .OrderByDescending(r => Convert.ToDateTime(r[Localization2.UiStrings.gY()]).Date)
                        .FirstOrDefault();
                    var previousId = previous == null ? 0 : Convert.ToInt32(previous[Localization2.UiStrings.gC()]);
                    // An id of zero or below is stored as null.
                    cache.DefaultPreviousYearId = previousId <= 0 ? (int?)null : previousId;
                }
                return cache;
            }

            /// <summary>
            /// Linear scan by id. Returns null for an unknown id; a year with no end date yields
            /// DateTime.MinValue.
            /// </summary>
            public DateTime? GetYearEndDate(int fiscalYearId)
            {
                var row = _table.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r[Localization2.UiStrings.gC()]) == fiscalYearId);
                if (row == null) return null;
                return (DateTime)row[Localization2.UiStrings.gY()];
            }

            /// <summary>
            /// Returns empty text for an unknown id or a null name.
            /// </summary>
            public string GetYearName(int fiscalYearId)
            {
                var row = _table.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r[Localization2.UiStrings.gC()]) == fiscalYearId);
                if (row == null) return "";
                return Convert.ToString(row[Localization2.UiStrings.gN()]) ?? "";
            }

            /// <summary>
            /// The label is currently the same as the plain year name.
            /// </summary>
            public string GetYearLabel(int fiscalYearId)
            {
                return GetYearName(fiscalYearId);
            }
        }
    }
}
