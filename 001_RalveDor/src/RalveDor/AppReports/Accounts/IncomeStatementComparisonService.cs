/*
 * Builds a two-period income statement comparison as a DataTable. Current amounts come from ledger
 * rows filtered by PostedEntriesSqlFilter. Previous amounts come from another fiscal year's ledger
 * or from a manual balance snapshot, whichever FinancialComparisonSourceService picks. Each
 * account row is put into a bucket of IncomeStatementTotals, rounded, and mapped to a dictionary
 * keyed by line key; the entry point joins that dictionary with a fixed list of line definitions
 * to produce rows with variance, percentage, drill-down and visibility flags. After sorting, the
 * result gets validation, an equity-changes warning and a period-comparison disclosure through
 * ExtendedProperties and issue lists. Public helpers expose the same captions, drill-down roots,
 * fiscal-year dates and a blank layout, so callers can render and navigate these lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// مصدر قائمة الدخل المقارنة بنسختيها الشاملة والمختصرة.
    /// </summary>
    public sealed class IncomeStatementComparisonService
    {
        /// <summary>
        /// Data access used by every query in the class; the constructor rejects null, so later
        /// methods use it without checking.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Journal header type that the ledger query compares with reg_head_type when it is told to
        /// leave such entries out; defaults to DaqiqRegHeadKinds.Closing.
        /// </summary>
        private readonly int _closingRegHeadType;
        private readonly FiscalYear _fiscalYear = new FiscalYear();
        /// <summary>
        /// Keeps the data access and the header type used by the optional closing-entry filter; a
        /// null db throws ArgumentNullException before anything else is set.
        /// </summary>
        public IncomeStatementComparisonService(DatabaseAccess db, int closingRegHeadType = DaqiqRegHeadKinds.Closing)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _closingRegHeadType = closingRegHeadType;
        }
        /// <summary>
        /// Entry point. A costCenterId of zero or less means no cost-center filter. hideZeroRows
        /// drops lines whose current and previous amounts are both exactly zero. comprehensiveMode
        /// chooses the full layout with OCI detail or the short layout. The return value is a new
        /// table sorted by SortOrder and then GuideNo, with flags such as HasData,
        /// PreviousSourceCode and PreviousAsOfDate in ExtendedProperties.
        /// </summary>
        public DataTable GetIncomeStatementComparison(int currentFiscalYearId, int? previousFiscalYearId, DateTime currentAsOfDate, DateTime? previousAsOfDate, int costCenterId = 0, bool hideZeroRows = false, bool comprehensiveMode = true)
        {
            DataTable result = BuildComparisonTemplate();
            // Read before any amounts are loaded, so the flag is reported on both the empty result
            // and the filled result.
            bool provisionalFiscalYear = IsProvisionalFiscalYear(currentFiscalYearId);
            // Current amounts always come from the ledger, from the fiscal-year start through
            // currentAsOfDate inclusive, and never from manual balances.
            Dictionary<string, LineAmount> current = BuildIncomeAmounts(currentFiscalYearId, currentAsOfDate, costCenterId,
                includeProvisionalOpening: true, comprehensiveMode: comprehensiveMode);
            Dictionary<string, LineAmount> previous = new Dictionary<string, LineAmount>();
            // The source service decides where previous figures come from (manual snapshot,
            // another fiscal year, or none) and can mark its choice as rejected. Its date is the
            // default previous as-of date reported on the table.
            FinancialComparisonSourceResult source = new FinancialComparisonSourceService(_db)
                .ResolvePreviousSource(currentFiscalYearId, previousFiscalYearId, previousAsOfDate, costCenterId);
            DateTime? resolvedPreviousAsOfDate = source.PreviousAsOfDate;
            if (source.Source == FinancialComparisonPreviousSource.Manual)
            {
                DateTime? manualSnapshotDate;
                // Manual balances fall back to the current fiscal year when the source names no
                // year for them.
                int manualFiscalYearId = source.ManualBalancesFiscalYearId ?? currentFiscalYearId;
                // Manual path: the date actually used is the latest stored balance date on or
                // before the requested one. It is handed back through manualSnapshotDate.
                previous = BuildIncomeAmounts(manualFiscalYearId, source.ManualSnapshotDate, costCenterId,
                    comprehensiveMode, out manualSnapshotDate);
                // The reported previous date switches to the snapshot date only when the snapshot
                // produced some nonzero amount. With an empty or all-zero snapshot, the source's
                // own date stays.
                if (HasPreviousAmounts(previous))
                    resolvedPreviousAsOfDate = manualSnapshotDate;
            }
            else if (source.Source == FinancialComparisonPreviousSource.FiscalYear && source.PreviousFiscalYearId.HasValue && source.PreviousAsOfDate.HasValue)
            {
                // The fiscal-year path runs only when both a previous year id and a previous date
                // were resolved. Otherwise previous stays empty, and every previous amount reads
                // as zero below.
                previous = BuildIncomeAmounts(source.PreviousFiscalYearId.Value, source.PreviousAsOfDate.Value, costCenterId,
                    includeProvisionalOpening: true, comprehensiveMode: comprehensiveMode);
                resolvedPreviousAsOfDate = source.PreviousAsOfDate.Value.Date;
            }
            // With no nonzero amount in either period, an empty table is returned at once. It
            // still carries the source and provisional flags and still passes through validation,
            // so callers get the same properties and issue list as a filled report.
            if (!HasData(current, previous))
            {
                result.ExtendedProperties["IsProvisionalFiscalYear"] = provisionalFiscalYear;
                result.ExtendedProperties["PreviousSourceCode"] = source.SourceCode;
                result.ExtendedProperties["PreviousSourceCaption"] = source.SourceCaption;
                result.ExtendedProperties["HasData"] = false;
                if (resolvedPreviousAsOfDate.HasValue)
                    result.ExtendedProperties["PreviousAsOfDate"] = resolvedPreviousAsOfDate.Value.Date;
                new FinancialStatementValidationService().ApplyIncomeStatementValidation(result);
                return result;
            }

            // Each definition list must use the same keys that BuildVisibleIncomeAmounts fills for
            // the same mode. A key missing from an amounts dictionary simply shows as zero.
            List<ReportLine> definitions = comprehensiveMode ? BuildLineDefinitions() : BuildSimpleLineDefinitions();
            // First pass: decide which OCI leaf lines are visible. The group headers and subtotals
            // in the second pass are shown only when at least one of their leaves is.
            HashSet<string> visibleOciLines = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReportLine definition in definitions)
            {
                // Only keys of OciLeafFamilies are leaves; headers, subtotals and all non-OCI
                // lines are skipped in this pass.
                if (!OciLeafFamilies.ContainsKey(definition.Line))
                    continue;
                decimal currentAmount = current.ContainsKey(definition.Line) ? current[definition.Line].Amount : 0m;
                decimal previousAmount = previous.ContainsKey(definition.Line) ? previous[definition.Line].Amount : 0m;
                // A leaf dropped here as all-zero never enters visibleOciLines, so its group
                // header and subtotal can disappear along with it.
                if (hideZeroRows && currentAmount == 0m && previousAmount == 0m)
                    continue;
                if (IsOciLeafVisible(definition.Line, currentAmount, previousAmount))
                    visibleOciLines.Add(definition.Line);
            }
            // Without a usable previous source, variance and percentage are forced to zero even
            // when previous amounts were loaded.
            bool comparableSource = source.Source != FinancialComparisonPreviousSource.None && !source.IsRejected;
            decimal currentDeferredTax = current.ContainsKey("IncomeTaxDeferred") ? current["IncomeTaxDeferred"].Amount : 0m;
            decimal previousDeferredTax = previous.ContainsKey("IncomeTaxDeferred") ? previous["IncomeTaxDeferred"].Amount : 0m;
            // The current-tax line appears only when a deferred part exists. A deferred amount
            // above 0.005 in either period shows it; otherwise the IncomeTax line alone carries
            // the tax.
            bool showCurrentTaxLine = Math.Abs(currentDeferredTax) > 0.005m || Math.Abs(previousDeferredTax) > 0.005m;
            // Second pass: one row per definition that survives the checks below, in definition
            // order; the final ordering is applied after the loop.
            foreach (ReportLine definition in definitions)
            {
                decimal currentAmount = current.ContainsKey(definition.Line) ? current[definition.Line].Amount : 0m;
                decimal previousAmount = previous.ContainsKey(definition.Line) ? previous[definition.Line].Amount : 0m;
                bool isHiddenCurrentTaxLine = string.Equals(definition.Line, "IncomeTaxCurrent", StringComparison.Ordinal)
                    && !showCurrentTaxLine;
                if (isHiddenCurrentTaxLine)
                    continue;
                if (hideZeroRows && currentAmount == 0m && previousAmount == 0m)
                    continue;
                // OCI leaves appear only if the first pass marked them visible; lines that are not
                // leaves skip this test.
                if (OciLeafFamilies.ContainsKey(definition.Line) && !visibleOciLines.Contains(definition.Line))
                    continue;
                // Headers and subtotals of the two OCI groups follow their leaves; every other
                // line passes this test.
                if (!IsLineVisible(definition.Line, visibleOciLines))
                    continue;
                decimal variance = comparableSource ? currentAmount - previousAmount : 0m;
                // The percentage divides by the absolute previous amount, so its sign follows the
                // variance. Current 120 and previous -100 give variance 220 and percentage 220.00.
                // A previous amount of zero gives 0 instead of a division.
                decimal percentage = comparableSource && previousAmount != 0m ? Math.Round(variance / Math.Abs(previousAmount) * 100m, 2) : 0m;
                DataRow row = result.NewRow();
                // DrillDown marks rows that ResolveDrillDownTarget maps to at least one account
                // root; other rows get an empty string.
                row["RowType"] = CanOpenLine(definition.Line, definition.GuideNo, definition.RowType) ? "DrillDown" : "";
                // The statement precision also decides what counts as zero for the disclosure test
                // below.
                int decimals = MelroliaDecimalPrecision.StatementDecimals;
                // The disclosure reference is blanked when both amounts round to zero at the
                // statement precision. For example, 0.004 and -0.003 at two decimals both round to
                // 0.00.
                bool hideDisclosure = Math.Round(currentAmount, decimals, MidpointRounding.AwayFromZero) == 0m
                    && Math.Round(previousAmount, decimals, MidpointRounding.AwayFromZero) == 0m;
                row["DisclosureNo"] = hideDisclosure ? "" : (definition.DisclosureNo ?? "");
                row["GuideNo"] = definition.GuideNo ?? "";
                row["Line"] = definition.Line ?? "";
                // The caption depends on the mode, because the short statement renames four lines
                // whose sums differ there.
                row["LineText"] = GetVisibleLineText(definition.Line, comprehensiveMode);
                row["CurrentAmount"] = currentAmount;
                row["PreviousAmount"] = previousAmount;
                row["Variance"] = variance;
                row["Percentage"] = percentage;
                row["SortOrder"] = definition.SortOrder;
                row["IsBold"] = definition.IsBold;
                row["IsTotal"] = definition.IsTotal;
                row["RowStyleType"] = definition.RowType ?? "Normal";
                result.Rows.Add(row);
            }
            result.ExtendedProperties["IsProvisionalFiscalYear"] = provisionalFiscalYear;
            result.ExtendedProperties["PreviousSourceCode"] = source.SourceCode;
            result.ExtendedProperties["PreviousSourceCaption"] = source.SourceCaption;
            // Computed from the loaded amounts of both periods, not from the rows that survived
            // the visibility checks.
            result.ExtendedProperties["HasData"] = HasPreviousAmounts(current) || HasPreviousAmounts(previous);
            result.ExtendedProperties["StatementMode"] = comprehensiveMode ? "Comprehensive" : "Simple";
            if (resolvedPreviousAsOfDate.HasValue)
                result.ExtendedProperties["PreviousAsOfDate"] = resolvedPreviousAsOfDate.Value.Date;
            // Rows are ordered by SortOrder, with GuideNo as tie-breaker. ToTable returns a
            // separate table, so the loop below carries the ExtendedProperties set above over to
            // it.
            DataView view = result.DefaultView;
            view.Sort = "SortOrder ASC, GuideNo ASC";
            DataTable sorted = view.ToTable();
            foreach (System.Collections.DictionaryEntry entry in result.ExtendedProperties)
                sorted.ExtendedProperties[entry.Key] = entry.Value;
            // Validation and the two extra checks act on the sorted copy, which is the table
            // returned. Both extra checks catch and log their own errors, so they cannot stop the
            // report.
            new FinancialStatementValidationService().ApplyIncomeStatementValidation(sorted);
            ApplyAccounting24Warning(sorted, currentFiscalYearId, currentAsOfDate, costCenterId);
            ApplyCrossStatementChecks(sorted, currentFiscalYearId, source.PreviousFiscalYearId);
            return sorted;
        }

        /// <summary>
        /// Adds a period-comparison disclosure built by DaqiqFiscalYearPolicyService from the
        /// metadata of both years. Nothing is added for a null report, a non-positive current year,
        /// or blank disclosure text.
        /// </summary>
        private void ApplyCrossStatementChecks(DataTable report, int currentFiscalYearId, int? previousFiscalYearId)
        {
            if (report == null || currentFiscalYearId <= 0)
                return;
            // Any failure while reading metadata or appending the issue is logged as non-critical,
            // and the report is returned without the disclosure.
            try
            {
                var current = RalveDor.AppClasses.FiscalYears.DaqiqFiscalYearPolicyService.ReadMetadata(_db, currentFiscalYearId);
                // A missing or non-positive previous year id passes null metadata, and the
                // disclosure builder receives the current year alone.
                var previous = previousFiscalYearId.HasValue && previousFiscalYearId.Value > 0
                    ? RalveDor.AppClasses.FiscalYears.DaqiqFiscalYearPolicyService.ReadMetadata(_db, previousFiscalYearId.Value)
                    : null;
                string ias136 = RalveDor.AppClasses.FiscalYears.DaqiqFiscalYearPolicyService.BuildIas136PeriodComparisonDisclosure(current, previous);
                if (string.IsNullOrWhiteSpace(ias136))
                    return;
                // The same text is stored as a report property and appended as an Info-level
                // issue.
                report.ExtendedProperties["FinancialDisclosureIas136"] = ias136;
                FinancialStatementsCrossCheckService.AppendIssues(report, new[]
                {
                    new FinancialStatementValidationIssue
                    {
                        Code = "IAS136_PERIOD_COMPARISON",
                        Message = ias136,
                        Severity = FinancialStatementValidationSeverity.Info
                    }
                });
            }
            catch (Exception ex) { RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, "IncomeStatement.ApplyCrossStatementChecks", RalveDor.Models.DaqiqErrorCategory.Reporting, null, "قائمة الدخل المقارنة", RalveDor.Models.DaqiqErrorSeverity.Info); }
        }

        /// <summary>
        /// ينبّه حين تظهر حركات مرحّلة على بند قائمة التغير في حقوق الملكية المعني حتى تاريخ القائمة.
        /// </summary>
        private void ApplyAccounting24Warning(DataTable report, int currentFiscalYearId, DateTime currentAsOfDate, int costCenterId)
        {
            // A null report or a non-positive fiscal year id skips the check entirely.
            if (report == null || currentFiscalYearId <= 0)
                return;
            try
            {
                // Looks up the Accounting24 leaf of the equity-changes map. Without that leaf or
                // without prefixes, no query is run.
                UasStatementMap.EquityChanges.LeafDef leaf = UasStatementMap.EquityChanges.Leaves.FirstOrDefault(x => x.Key == "Accounting24");
                if (leaf == null || leaf.Prefixes.Length == 0)
                    return;

                // The sum covers the current fiscal year up to and including currentAsOfDate,
                // through an exclusive bound one day later. No separate start date is applied.
                List<MySqlParameter> parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("@fy", MySqlDbType.Int32) { Value = currentFiscalYearId },
                    new MySqlParameter("@endExclusive", MySqlDbType.DateTime) { Value = currentAsOfDate.Date.AddDays(1) }
                };
                // Appends @costCenterId to parameters when a center is chosen, so it has to run
                // before the array is built for the query.
                string centerCondition = BuildCostCenterCondition(costCenterId, parameters, "l");
                // Sums ledger movement for the leaf's account prefixes, restricted to the fiscal
                // year, the date bound, the chosen cost center and the PostedEntriesSqlFilter
                // clause.
                object raw = _db.ExecuteScalar(@"SELECT COALESCE(SUM(l.debited_credit_status_linker), 0) FROM hissabatbank.vwdr_ledger l WHERE l.fisc_year_id = @fy AND l.reg_date < @endExclusive AND "
                    + UasChartMap.SqlPrefixCondition("l.series_account_number", leaf.Prefixes) + " " + centerCondition + PostedEntriesSqlFilter.Clause("l") + ";", parameters.ToArray());
                // A null or DBNull scalar counts as zero.
                decimal total = raw == null || raw == DBNull.Value ? 0m : Convert.ToDecimal(raw);
                // Totals within 0.005 of zero are treated as nothing posted, so tiny rounding
                // residue raises no warning.
                if (Math.Abs(total) <= 0.005m)
                    return;

                string message = "يُحسب ضمن المصاريف المبالغ المسحوبة من أرصدة موظفين «إسناد = محاسن» وهي من بند هوية وليست من بند دخل تشغيلي.";
                // The total is stored rounded to two places next to the fixed message, and the
                // same message is appended as an Info issue.
                report.ExtendedProperties["Accounting24_GrantTotal"] = Math.Round(total, 2);
                report.ExtendedProperties["Accounting24_Message"] = message;
                FinancialStatementsCrossCheckService.AppendIssues(report, new[]
                {
                    new FinancialStatementValidationIssue
                    {
                        Code = "ACCOUNTING24_GRANTS",
                        Message = message,
                        Severity = FinancialStatementValidationSeverity.Info
                    }
                });
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, "IncomeStatementComparisonService.ApplyAccounting24Warning", RalveDor.Models.DaqiqErrorCategory.Reporting, null, "قائمة الدخل المقارنة", RalveDor.Models.DaqiqErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Maps the current as-of date onto the previous fiscal year in two ways. First it finds
        /// the fiscal year containing the date and lets FinancialComparisonSourceService map within
        /// it. When no year contains the date, or that mapping returns null, it takes the same
        /// month and day in the calendar year in which the previous fiscal year ends.
        /// </summary>
        public DateTime? ResolveComparablePreviousAsOfDate(int previousFiscalYearId, DateTime currentAsOfDate)
        {
            // Both bounds are inclusive, and LIMIT 1 keeps a single row if ranges overlap.
            object rawFiscalYearId = _db.ExecuteScalar(@"SELECT fiscal_year_id FROM hissabatbank.fiscal_years WHERE valid_from_date <= @asOf AND valid_to_date >= @asOf LIMIT 1;", new MySqlParameter("@asOf", MySqlDbType.Date) { Value = currentAsOfDate.Date });
            if (rawFiscalYearId != null && rawFiscalYearId != DBNull.Value)
            {
                FinancialComparisonSourceService src = new FinancialComparisonSourceService(_db);
                DateTime? mapped = src.MapToPreviousFiscalPeriod(currentAsOfDate.Date, Convert.ToInt32(rawFiscalYearId), previousFiscalYearId);
                if (mapped.HasValue)
                    return mapped.Value.Date;
            }

            // The fallback needs the previous year's end date; without it there is no comparable
            // date, and null is returned.
            DateTime? previousEnd = GetFiscalYearEndDate(previousFiscalYearId);
            if (!previousEnd.HasValue)
                return null;

            // The day is clamped to the target month's length. Day 31 in a 30-day month becomes
            // day 30, and day 29 of month 2 in a year where that month has 28 days becomes day 28.
            int candidateYear = previousEnd.Value.Year;
            int candidateMonth = currentAsOfDate.Month;
            int daysInMonth = DateTime.DaysInMonth(candidateYear, candidateMonth);
            int day = Math.Min(currentAsOfDate.Day, daysInMonth);
            // If the previous year ends in month 6 and the current as-of date is in month 9, the
            // mapped month-9 date lies after that end and is pulled back to it below.
            DateTime mappedDate = new DateTime(candidateYear, candidateMonth, day);

            // لعرض قائمة الدخل المقارنة فلا يجوز أن يتجاوز تاريخ الرصيد السابق/السنة السابقة.
            if (mappedDate > previousEnd.Value.Date)
                mappedDate = previousEnd.Value.Date;

            return mappedDate.Date;
        }

        /// <summary>
        /// Ids of zero or less give January 1 of the current calendar year from DateTime.Now. A
        /// positive id with no row or a null start throws, which aborts building the statement.
        /// </summary>
        public DateTime GetFiscalYearStartDate(int fiscalYearId)
        {
            if (fiscalYearId <= 0)
                return new DateTime(DateTime.Now.Year, 1, 1);

            object value = _db.ExecuteScalar(@"SELECT valid_from_date FROM hissabatbank.fiscal_years WHERE fiscal_year_id = @fid LIMIT 1;", new MySqlParameter("@fid", MySqlDbType.Int32) { Value = fiscalYearId });
            if (value == null || value == DBNull.Value)
                throw new InvalidOperationException("لا يمكن تحديد بداية السنة المالية وفق التقويم الميلادي للسنة #" + fiscalYearId.ToString() + ". فشل بدء قائمة الدخل.");
            return Convert.ToDateTime(value);
        }

        /// <summary>
        /// Returns null both for non-positive ids and for ids whose row is missing or has a null
        /// end date.
        /// </summary>
        public DateTime? GetFiscalYearEndDate(int fiscalYearId)
        {
            if (fiscalYearId <= 0) return null;
            object value = _db.ExecuteScalar(@"SELECT valid_to_date FROM hissabatbank.fiscal_years WHERE fiscal_year_id = @fid LIMIT 1;", new MySqlParameter("@fid", MySqlDbType.Int32) { Value = fiscalYearId });
            return value != null && value != DBNull.Value ? Convert.ToDateTime(value) : (DateTime?)null;
        }

        /// <summary>
        /// In short mode four keys get their own captions, because those lines hold different sums
        /// there (see BuildVisibleIncomeAmounts). Every other key, and every key in full mode,
        /// falls through to the shared captions.
        /// </summary>
        public string GetVisibleLineText(string lineKey, bool comprehensiveMode)
        {
            if (!comprehensiveMode)
            {
                switch (lineKey)
                {
                    case "DirectCogs": return "1,2 - إجمالي تكاليف النشاط";
                    case "GrossProfit": return "3,1 - الربح (الخسارة) التجميعي للنشاط";
                    case "TransferAndOtherExpenses": return "2,2 - إجمالي تكاليف التمويل والإستثمار وتمويل للنشاط";
                    case "IncomeTax": return "6,2 - ضريبة النشاط";
                }
            }
            return GetVisibleLineText(lineKey);
        }

        /// <summary>
        /// Captions for every line key in both layouts. An unknown key is returned unchanged, so a
        /// new line still shows its key as text.
        /// </summary>
        public string GetVisibleLineText(string lineKey)
        {
            switch (lineKey)
            {
                case "RevenueCore": return "إيرادات النشاط";
                case "SelfConstructedAssets": return "إنتاج مشروعات جاري التنفيذ للأصول الخاصة بالمنشأة حتمًا ولو تباعًا خلال عدة مدد مالية";
                case "TransferToInventory": return "إنتاج تم تحويله من المشروعات الجارية إلى الأصول المختزنة";
                case "ActivityRevenue": return "1,1 - إجمالي إيرادات النشاط";
                case "DirectCogs": return "إجمالي تكاليف النشاط (تكلفة المبيعات وما في حكمها)";
                case "ScrapSales": return "مبيعات خردة ومتحصلات أخرى - ينسب القيمة إلى تكاليف النشاط - محاسبيًا";
                case "CostOfActivity": return "2,2 - إجمالي تكاليف النشاط";
                case "GrossProfit": return "3,1 - الربح (الخسارة) التجميعي للنشاط";
                case "ReversalOfDamageProvision": return "1,2 - إجمالي تكاليف النشاط";
                case "Salaries": return "الأجور والمرتبات";
                case "GoodsSupplies": return "المستلزمات السلعية";
                case "ServiceSupplies": return "المستلزمات الخدمية";
                case "Contracts": return "أعمال المقاولات";
                case "Depreciation": return "الإهلاكات";
                case "ProductionFees": return "رسوم الإنتاج";
                case "PurchasesAndDiscounts": return "المشتريات (بعد الخصم والمردودات)";
                case "ProductionExpensesByNature": return "2,1 - إجمالي المصروفات عن النشاط";
                case "OperatingResult": return "نتيجة النشاط";
                case "OtherRevenue": return "4,1 - إجمالي الإيرادات الأخرى التجميعي";
                case "TransferAndOtherExpenses": return "4,2 - إجمالي تكاليف التمويل والإستثمار وتمويل للنشاط";
                case "FinanceCosts": return "4,3 - إجمالي مصاريف الفوائد وما في حكمها - محملة على الأرباح";
                case "ProfitBeforeTax": return "6,1 - الربح (الخسارة) قبل الضريبة";
                case "IncomeTaxCurrent": return "ضريبة النشاط - الجاري";
                case "IncomeTaxDeferred": return "ضريبة النشاط - المؤجل";
                case "IncomeTax": return "6,2 - ضريبة النشاط";
                case "ProfitAfterTax": return "7,1 - صافي الربح المحاسبي (الخسارة) بعد الضرائب";
                case "OciHeader": return "الدخل الشامل الآخر";
                case "OciNotReclassifiedHeader": return "بنود لن يعاد تبويبها إلى الأرباح أو الخسائر";
                case "OCI2641": return "فائض إعادة التقييم";
                case "OCI26431": return "أدوات حقوق الملكية بالقيمة العادلة من خلال الدخل الشامل الآخر";
                case "OCI2645": return "ترحيل الخسائر الضريبية";
                case "OCI3185": return "إعادة قياس خطط المنافع المحددة";
                case "TotalOciNotReclassified": return "9,1 - إجمالي بنود الدخل الشامل الآخر الغير مندرجة ضمن الأرباح المتراكمة";
                case "OciMayBeReclassifiedHeader": return "بنود قد يعاد تبويبها لاحقاً إلى الأرباح أو الخسائر";
                case "OCI2642": return "الحصة في الدخل الشامل الآخر للشركات الشقيقة";
                case "OCI2643": return "أرباح وخسائر القيمة العادلة";
                case "OCI2644": return "فروق ترجمة العملات الأجنبية";
                case "OCIOther": return "بنود أخرى للدخل الشامل الآخر";
                case "TotalOciMayBeReclassified": return "10,1 - إجمالي بنود الدخل الشامل الآخر التي سوف يتم ترحيلها إلى قائمة الدخل";
                case "TotalOCI": return "11,1 - إجمالي بنود الدخل الشامل الآخر";
                case "TotalComprehensiveIncome": return "12,1 - إجمالي الدخل الشامل";
            }
            return lineKey;
        }

        /// <summary>
        /// A line can be opened only when its target has at least one account root. A key with no
        /// fixed mapping and no parsable guide number cannot be opened.
        /// </summary>
        public bool CanOpenLine(string lineKey, string guideNo, string rowType)
        {
            DrillDownTarget target = ResolveDrillDownTarget(lineKey, guideNo, rowType);
            return target != null && target.RootCodes.Count > 0;
        }

        /// <summary>
        /// Turns a guide string into distinct account roots from comma-separated parts, each a
        /// whole number or an inclusive range. "31-33, 36" gives 31, 32, 33 and 36. A reversed
        /// range such as 5-3, or a non-integer part such as 23.1, adds nothing. Numbers are printed
        /// again, so 031 becomes 31. Blank input returns an empty list.
        /// </summary>
        public List<string> ParseGuideRoots(string guideNo)
        {
            HashSet<string> roots = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(guideNo))
                return roots.ToList();
            foreach (string rawPart in guideNo.Split(new char[] { ',' }))
            {
                string part = rawPart.Trim();
                if (string.IsNullOrWhiteSpace(part))
                    continue;
                if (part.Contains("-"))
                {
                    string[] range = part.Split(new char[] { '-' });
                    int start;
                    int end;
                    // Only two-part ranges whose start is not above their end are expanded.
                    // Anything else falls through to the single-number parse below, which fails
                    // for a text containing an inner hyphen.
                    if (range.Length == 2 && int.TryParse(range[0].Trim(), out start) && int.TryParse(range[1].Trim(), out end) && end >= start)
                    {
                        for (int value = start; value <= end; value++)
                            roots.Add(value.ToString());
                        continue;
                    }
                }
                int single;
                if (int.TryParse(part, out single))
                    roots.Add(single.ToString());
            }
            return roots.ToList();
        }

        /// <summary>
        /// Fixed line keys map to titled chart families, and totals combine the families that feed
        /// them; the three tax keys share one target. Any other key falls back to the roots parsed
        /// from guideNo under a generic title, and to null when there are none.
        /// </summary>
        public DrillDownTarget ResolveDrillDownTarget(string lineKey, string guideNo, string rowType)
        {
            switch (lineKey)
            {
                case "RevenueCore": return BuildTarget("إيرادات النشاط - الحصر المتخصص للنشاط", FamilyPrefixes(UasStatementMapB3.IncomeStatement.ActivityRevenueCore));
                case "SelfConstructedAssets": return BuildTarget("إنتاج مشروعات جاري التنفيذ", FamilyPrefixes(UasStatementMapB3.IncomeStatement.SelfConstructedWorks));
                case "TransferToInventory": return BuildTarget("إنتاج تم تحويله من المشروعات الجارية إلى الأصول المختزنة", FamilyPrefixes(UasStatementMapB3.IncomeStatement.ProductionTransferredToStores));
                case "ActivityRevenue": return BuildTarget("إيرادات النشاط - الحصر التجميعي الكامل", FamilyPrefixes(UasStatementMap.IncomeStatement.ActivityRevenue));
                case "ProductionFees": return BuildTarget("رسوم الإنتاج", FamilyPrefixes(UasStatementMapB3.IncomeStatement.ProductionFees));
                case "PurchasesAndDiscounts": return BuildTarget("المشتريات (بعد الخصم والمردودات)", FamilyPrefixes(UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts));
                case "ScrapSales": return BuildTarget("مبيعات خردة ومتحصلات أخرى - ينسب القيمة إلى تكاليف النشاط - محاسبيًا", FamilyPrefixes(UasStatementMapB3.IncomeStatement.ScrapSales));
                // Cost of activity opens the five expense-by-nature families plus cost of sales,
                // production fees, purchases and scrap sales. These are the families whose buckets
                // make up IncomeStatementTotals.CostOfActivity, apart from unclassified expense.
                case "CostOfActivity": return BuildTarget("تكاليف النشاط - الحصر التجميعي الكامل", FamilyPrefixes(ExpenseByNatureFamilies().Concat(new ChartFamily[] { UasStatementMap.IncomeStatement.CostOfSales, UasStatementMapB3.IncomeStatement.ProductionFees, UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts, UasStatementMapB3.IncomeStatement.ScrapSales }).ToArray()));
                case "FinanceCosts": return BuildTarget("مصاريف الفوائد وما في حكمها", FamilyPrefixes(UasStatementMapB3.IncomeStatement.FinanceCosts));
                case "IncomeTaxCurrent":
                case "IncomeTaxDeferred":
                case "IncomeTax":
                    // Current, deferred and total tax all open the whole IncomeTax family, since
                    // the split is computed and not stored in separate accounts.
                    return BuildTarget("الضريبة - الحساب الجاري + المؤجل", FamilyPrefixes(UasStatementMap.IncomeStatement.IncomeTax));
                case "DirectCogs": return BuildTarget("إجمالي تكاليف النشاط (تكلفة المبيعات وما في حكمها)", FamilyPrefixes(UasStatementMap.IncomeStatement.CostOfSales));
                case "GrossProfit": return BuildTarget("الربح (الخسارة) التجميعي للنشاط", FamilyPrefixes(UasStatementMap.IncomeStatement.ActivityRevenue, UasStatementMap.IncomeStatement.CostOfSales));
                case "ProductionExpensesByNature":
                case "ReversalOfDamageProvision":
                    // ReversalOfDamageProvision shares the expense-by-nature target with the
                    // subtotal line directly below it in the layout.
                    return BuildTarget("المصروفات عن النشاط حسب طبيعتها", FamilyPrefixes(ExpenseByNatureFamilies()));
                case "Salaries": return BuildTarget("الأجور والمرتبات", FamilyPrefixes(UasStatementMap.IncomeStatement.Salaries));
                case "GoodsSupplies": return BuildTarget("المستلزمات السلعية", FamilyPrefixes(UasStatementMap.IncomeStatement.GoodsSupplies));
                case "ServiceSupplies": return BuildTarget("المستلزمات الخدمية", FamilyPrefixes(UasStatementMap.IncomeStatement.ServiceSupplies));
                case "Contracts": return BuildTarget("أعمال المقاولات", FamilyPrefixes(UasStatementMap.IncomeStatement.Contracts));
                case "Depreciation": return BuildTarget("الإهلاكات", FamilyPrefixes(UasStatementMap.IncomeStatement.Depreciation));
                case "OtherRevenue": return BuildTarget("الإيرادات المحاسبية الأخرى", FamilyPrefixes(UasStatementMap.IncomeStatement.OtherRevenue));
                case "TransferAndOtherExpenses": return BuildTarget("تكاليف التمويل والإستثمار - الحصر التجميعي الكامل", FamilyPrefixes(UasStatementMap.IncomeStatement.TransferAndOtherExpenses));
                case "OperatingResult": return BuildTarget("نتيجة النشاط - الحصر التجميعي الكامل", FamilyPrefixes(ActivityFamilies()));
                case "ProfitBeforeTax": return BuildTarget("الربح (الخسارة) قبل الضريبة - الحصر التجميعي الكامل", FamilyPrefixes(ActivityFamilies().Concat(new ChartFamily[] { UasStatementMap.IncomeStatement.OtherRevenue, UasStatementMap.IncomeStatement.TransferAndOtherExpenses }).ToArray()));
                case "ProfitAfterTax": return BuildTarget("صافي الربح (الخسارة) بعد الضرائب - الحصر التجميعي الكامل", FamilyPrefixes(ActivityFamilies().Concat(new ChartFamily[] { UasStatementMap.IncomeStatement.OtherRevenue, UasStatementMap.IncomeStatement.TransferAndOtherExpenses, UasStatementMap.IncomeStatement.IncomeTax }).ToArray()));
                case "OciHeader":
                case "TotalOCI":
                    // Total OCI combines the OCI root family with the OCI accounts held among
                    // result accounts. AddToProfile books those result accounts into OCI3185.
                    return BuildTarget("إجمالي الدخل الشامل الآخر - الحصر التجميعي الكامل", FamilyPrefixes(UasStatementMap.IncomeStatement.OciRoot).Concat(FamilyPrefixes(UasStatementMap.IncomeStatement.OciInResultAccounts)).ToArray());
                case "OciNotReclassifiedHeader":
                case "TotalOciNotReclassified":
                    return BuildTarget("الدخل الشامل الآخر - بنود لن يعاد تبويبها", FamilyPrefixes(UasStatementMap.IncomeStatement.OciNotReclassified));
                case "TotalOciMayBeReclassified":
                case "OciMayBeReclassifiedHeader":
                    return BuildTarget("الدخل الشامل الآخر - بنود قد يعاد تبويبها", FamilyPrefixes(UasStatementMap.IncomeStatement.OciMayBeReclassified));
                case "OCI2641": return BuildTarget("فائض إعادة التقييم", FamilyPrefixes(UasStatementMap.IncomeStatement.OciRevaluationSurplus));
                case "OCI26431": return BuildTarget("أدوات حقوق الملكية بالقيمة العادلة من خلال الدخل الشامل الآخر", FamilyPrefixes(UasStatementMap.IncomeStatement.OciEquityInstrumentsFvoci));
                case "OCI3185": return BuildTarget("إعادة قياس خطط المنافع المحددة", FamilyPrefixes(UasStatementMap.IncomeStatement.OciDefinedBenefitRemeasurement));
                case "OCI2642": return BuildTarget("الحصة في الدخل الشامل الآخر للشركات الشقيقة", FamilyPrefixes(UasStatementMap.IncomeStatement.OciAssociatesShare));
                case "OCI2643": return BuildTarget("أرباح وخسائر القيمة العادلة", FamilyPrefixes(UasStatementMap.IncomeStatement.OciFairValue));
                case "OCI2644": return BuildTarget("فروق ترجمة العملات الأجنبية", FamilyPrefixes(UasStatementMap.IncomeStatement.OciFxTranslation));
                case "OCI2645": return BuildTarget("ترحيل الخسائر الضريبية", FamilyPrefixes(UasStatementMap.IncomeStatement.OciTaxLossRollover));
                // OCIOther opens the whole OCI root, because its bucket collects OCI accounts that
                // matched none of the specific OCI families.
                case "OCIOther": return BuildTarget("بنود أخرى للدخل الشامل الآخر", FamilyPrefixes(UasStatementMap.IncomeStatement.OciRoot));
                case "TotalComprehensiveIncome": return BuildTarget("إجمالي الدخل الشامل - الحصر التجميعي الكامل", FamilyPrefixes(ActivityFamilies().Concat(new ChartFamily[] { UasStatementMap.IncomeStatement.OtherRevenue, UasStatementMap.IncomeStatement.TransferAndOtherExpenses, UasStatementMap.IncomeStatement.IncomeTax, UasStatementMap.IncomeStatement.OciRoot }).Concat(UasStatementMap.IncomeStatement.OciInResultAccounts).ToArray()));
            }
            // Fallback for keys without a fixed mapping; the title includes that key's caption.
            List<string> roots = ParseGuideRoots(guideNo);
            return roots.Count <= 0 ? null : BuildTarget("البند التجميعي التفصيلي — " + GetVisibleLineText(lineKey), roots.ToArray());
        }

        /// <summary>
        /// Ledger path. It sums movement per account from the fiscal-year start through asOfDate
        /// for account numbers beginning with 23., sorts each row into a bucket, then separates
        /// deferred tax. When includeProvisionalOpening is false, entries whose header type equals
        /// _closingRegHeadType are excluded, with a null type read as 0.
        /// </summary>
        private Dictionary<string, LineAmount> BuildIncomeAmounts(int fiscalYearId, DateTime asOfDate, int costCenterId, bool includeProvisionalOpening, bool comprehensiveMode)
        {
            DateTime fiscalStart = GetFiscalYearStartDate(fiscalYearId);
            // If the as-of date falls before the recorded start, the period restarts on January 1
            // of the as-of year instead of giving an empty range.
            if (fiscalStart > asOfDate)
                fiscalStart = new DateTime(asOfDate.Year, 1, 1);

            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@fy", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("@start", MySqlDbType.DateTime) { Value = fiscalStart.Date },
                new MySqlParameter("@endExclusive", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter("@closingRegHeadType", MySqlDbType.Int32) { Value = _closingRegHeadType }
            };
            // Must run before parameters.ToArray() below, because it may append @costCenterId.
            string centerCondition = BuildCostCenterCondition(costCenterId, parameters, "l");
            string closingFilter = includeProvisionalOpening ? "" : " AND COALESCE(l.reg_head_type,0) <> @closingRegHeadType";
            // One row per account, level and price type. The level feeds the unclassified revenue
            // and expense fallback in AddToProfile.
            string sql = @"SELECT l.series_account_number AS account_no, l.account_level AS account_level, l.series_item_price_type AS series_item_price_type, COALESCE(SUM(l.debited_credit_status_linker), 0) AS net_amount
    FROM hissabatbank.vwdr_ledger l
    WHERE l.series_account_number LIKE '23.%' AND " + AccountBalanceAnchorSql.LedgerOpeningCondition("l")
                + " AND l.reg_date >= @start AND l.reg_date < @endExclusive" + closingFilter + " " + centerCondition + PostedEntriesSqlFilter.Clause("l")
                + "\r\n    GROUP BY l.series_account_number, l.account_level, l.series_item_price_type;";
            DataTable dt = new DataTable();
            _db.GetData(sql, parameters.ToArray(), dt);
            IncomeStatementTotals profile = new IncomeStatementTotals();
            foreach (DataRow row in dt.Rows)
            {
                string accountNo = SafeText(row["account_no"]);
                string accountLevel = SafeText(row["account_level"]);
                string priceType = SafeText(row["series_item_price_type"]);
                decimal net = SafeDecimal(row["net_amount"]);
                AddToProfile(profile, accountNo, accountLevel, priceType, net);
            }
            // تظهر قيود الضريبة المؤجلة ضمن حسابات الضريبة نفسها، فيُفصل ما نُسب إليها من رصيد مصروف الضريبة الجاري.
            if (profile.IncomeTax != 0m)
            {
                // Deferred tax is looked up only when the tax bucket is nonzero. IncomeTaxCurrent
                // is then IncomeTax minus this value; with no tax, both stay zero.
                profile.IncomeTaxDeferred = LoadDeferredTaxExpense(fiscalYearId, fiscalStart.Date, asOfDate.Date, costCenterId, includeProvisionalOpening);
            }
            return BuildVisibleIncomeAmounts(profile, comprehensiveMode);
        }

        /// <summary>
        /// Manual snapshot path. It reads stored balances up to the resolved snapshot date and
        /// reports that date through snapshotDate. With no snapshot at all, it returns an empty
        /// dictionary and a null date, and no tax split is made.
        /// </summary>
        private Dictionary<string, LineAmount> BuildIncomeAmounts(int fiscalYearId, DateTime? requestedAsOfDate, int costCenterId, bool comprehensiveMode, out DateTime? snapshotDate)
        {
            snapshotDate = ResolveManualBalanceSnapshotDate(fiscalYearId, requestedAsOfDate, costCenterId);
            Dictionary<string, LineAmount> values = new Dictionary<string, LineAmount>();
            if (!snapshotDate.HasValue)
                return values;

            // This path builds its own cost-center clause and adds @costCenterId itself, because
            // it does not go through BuildCostCenterCondition.
            string centerCondition = costCenterId > 0
                ? " AND (" + CostCenterHierarchyService.Condition("l.cctr_id", costCenterId, "@costCenterId") + ")"
                : "";
            // Every stored row of the year dated on or before the snapshot is read. Rows for the
            // same account add up in their bucket.
            string sql = @"SELECT l.account_no, l.account_level, l.series_item_price_type, (l.dr_cr_w1 - l.dr_cr_w2) AS balance
FROM hissabatbank.manual_account_balances l
WHERE l.fisc_year_id = @fiscalYearId AND l.account_no LIKE '23.%' AND l.regdate <= @snapshotDate" + centerCondition + ";";
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@fiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("@snapshotDate", MySqlDbType.Date) { Value = snapshotDate.Value.Date }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter("@costCenterId", MySqlDbType.Int32) { Value = costCenterId });

            DataTable dt = new DataTable();
            _db.GetData(sql, parameters.ToArray(), dt);
            IncomeStatementTotals profile = new IncomeStatementTotals();
            foreach (DataRow row in dt.Rows)
            {
                string accountNo = SafeText(row["account_no"]);
                string accountLevel = SafeText(row["account_level"]);
                string priceType = SafeText(row["series_item_price_type"]);
                decimal balance = SafeDecimal(row["balance"]);
                decimal debit;
                decimal credit;
                // Each stored balance is split into debit and credit according to the account
                // level. Debit minus credit then enters AddToProfile under the same sign rule as
                // the ledger net.
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(accountLevel, balance, out debit, out credit);
                AddToProfile(profile, accountNo, accountLevel, priceType, debit - credit);
            }

            return BuildVisibleIncomeAmounts(profile, comprehensiveMode);
        }

        /// <summary>
        /// Collects enums_id of every chart account in the IncomeTax family and asks
        /// IncomeTaxClosingService for the tax split over the same period and cost center,
        /// returning only its deferred part. No such accounts gives 0. The fifth argument passed is
        /// the negation of includeProvisionalOpening, and a cost center of zero or less becomes
        /// null.
        /// </summary>
        private decimal LoadDeferredTaxExpense(int fiscalYearId, DateTime startDate, DateTime endDateInclusive,
            int costCenterId, bool includeProvisionalOpening)
        {
            var taxLevels = new System.Collections.Generic.List<int>();
            var levelTable = new System.Data.DataTable();
            // The tax levels depend only on the chart, so this lookup does not use the period or
            // cost center.
            _db.GetData("SELECT enums_id FROM hissabatbank.chart_of_accounts WHERE " + UasChartMap.SqlPrefixCondition("account_no", UasStatementMap.IncomeStatement.IncomeTax) + ";", null, levelTable);
            foreach (System.Data.DataRow levelRow in levelTable.Rows) taxLevels.Add(System.Convert.ToInt32(levelRow["enums_id"]));
            if (taxLevels.Count == 0) return 0m;

            var tax = new IncomeTaxClosingService(_db);
            return tax.LoadTaxExpenseSplit(
                taxLevels,
                fiscalYearId,
                startDate,
                endDateInclusive,
                !includeProvisionalOpening,
                costCenterId <= 0 ? (int?)null : costCenterId,
                null).Deferred;
        }

        /// <summary>
        /// Routes one account's net amount into exactly one bucket. The first matching family wins,
        /// so the order of the checks settles accounts that match more than one family.
        /// </summary>
        private void AddToProfile(IncomeStatementTotals profile, string accountNo, string accountLevel, string priceType, decimal amount)
        {
            // A zero net would change no bucket, so it is skipped before any matching.
            if (amount == 0m)
                return;
            decimal contribution = -amount; // عرض الإيرادات والأرباح موجبًا وتكاليف ومصروفات الصنوف المعروضة سالبًا
            // OCI accounts held among result accounts are tested first, so no result family below
            // can claim them; they land in OCI3185.
            if (UasStatementMap.IncomeStatement.IsOciInResultAccount(accountNo)) { profile.OCI3185 += contribution; return; }
            // Tax, then the production-fee and finance-cost families of the B3 map, are tested
            // before the broader cost families.
            if (UasStatementMap.IncomeStatement.IncomeTax.Matches(accountNo)) { profile.IncomeTax += amount; return; }
            if (UasStatementMapB3.IncomeStatement.ProductionFees.Matches(accountNo)) { profile.ProductionFees3842 += amount; return; }
            if (UasStatementMapB3.IncomeStatement.FinanceCosts.Matches(accountNo)) { profile.FinanceCosts337 += amount; return; }

            // Cost buckets keep the raw net, and revenue buckets take contribution. A net of 300
            // on a salaries account adds 300 to Salaries31, and a net of -500 on a core revenue
            // account adds 500 to RevenueCore41To44.
            if (UasStatementMap.IncomeStatement.CostOfSales.Matches(accountNo)) { profile.DirectCogs36 += amount; return; }
            if (UasStatementMap.IncomeStatement.Salaries.Matches(accountNo)) { profile.Salaries31 += amount; return; }
            if (UasStatementMap.IncomeStatement.GoodsSupplies.Matches(accountNo)) { profile.Supplies32 += amount; return; }
            if (UasStatementMap.IncomeStatement.ServiceSupplies.Matches(accountNo)) { profile.Services33 += amount; return; }
            if (UasStatementMap.IncomeStatement.Contracts.Matches(accountNo)) { profile.Contracts34 += amount; return; }
            if (UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts.Matches(accountNo)) { profile.Purchases35 += amount; return; }
            if (UasStatementMap.IncomeStatement.Depreciation.Matches(accountNo)) { profile.Depreciation37 += amount; return; }
            if (UasStatementMap.IncomeStatement.TransferAndOtherExpenses.Matches(accountNo)) { profile.TransferAndOtherExpense38_39 += amount; return; }
            if (UasStatementMapB3.IncomeStatement.ScrapSales.Matches(accountNo)) { profile.ScrapSales417 += contribution; return; }
            if (UasStatementMapB3.IncomeStatement.SelfConstructedWorks.Matches(accountNo)) { profile.SelfConstructed45 += contribution; return; }
            if (UasStatementMapB3.IncomeStatement.ProductionTransferredToStores.Matches(accountNo)) { profile.TransferToStores46 += contribution; return; }
            if (UasStatementMapB3.IncomeStatement.OtherRevenue.Matches(accountNo)) { profile.OtherRevenue48_49 += contribution; return; }
            if (UasStatementMapB3.IncomeStatement.ActivityRevenueCore.Matches(accountNo)) { profile.RevenueCore41To44 += contribution; return; }

            if (UasStatementMap.IncomeStatement.OciRevaluationSurplus.Matches(accountNo)) { profile.OCI2641 += contribution; return; }
            if (UasStatementMap.IncomeStatement.OciAssociatesShare.Matches(accountNo)) { profile.OCI2642 += contribution; return; }
            if (UasStatementMap.IncomeStatement.OciEquityInstrumentsFvoci.Matches(accountNo)) { profile.OCI26431 += contribution; return; }
            if (UasStatementMap.IncomeStatement.OciFairValue.Matches(accountNo)) { profile.OCI2643 += contribution; return; }
            if (UasStatementMap.IncomeStatement.OciFxTranslation.Matches(accountNo)) { profile.OCI2644 += contribution; return; }
            if (UasStatementMap.IncomeStatement.OciTaxLossRollover.Matches(accountNo)) { profile.OCI2645 += contribution; return; }
            if (UasStatementMap.IncomeStatement.OciRoot.Matches(accountNo)) { profile.OCIOther += contribution; return; }

            // Accounts matching no family fall back on their level code: D goes to unclassified
            // revenue and M to unclassified expense. Any other level is dropped from the
            // statement.
            if (IsUnclassifiedRevenue(accountLevel)) { profile.UnclassifiedRevenue += contribution; return; }
            if (IsUnclassifiedExpense(accountLevel)) { profile.UnclassifiedExpense += amount; return; }
        }

        /// <summary>
        /// Wraps a bare amount. This service reads only Amount, so the other fields are left empty
        /// or false.
        /// </summary>
        private static LineAmount AmountOnly(decimal amount)
        {
            return new LineAmount(amount, "", "", 0, false, false, "Normal");
        }

        /// <summary>
        /// Rounds every bucket to the statement precision, half away from zero, with a negative
        /// precision treated as 0, so that the displayed lines add up. It then moves any small gap
        /// between the rounded raw profit before tax and the profit rebuilt from rounded buckets
        /// onto one activity bucket. A null source yields all zeros.
        /// </summary>
        private static IncomeStatementTotals NormalizeForStatement(IncomeStatementTotals source)
        {
            if (source == null)
                return new IncomeStatementTotals();
            int decimals = MelroliaDecimalPrecision.StatementDecimals;
            if (decimals < 0)
                decimals = 0;

            // Local helper: at two decimals, 2.345 becomes 2.35 and -2.345 becomes -2.35.
            decimal RoundStatement(decimal value) => Math.Round(value, decimals, MidpointRounding.AwayFromZero);

            // Only stored fields are copied. The derived totals are recomputed from these rounded
            // fields, which is why profit before tax can drift from the rounded raw figure.
            IncomeStatementTotals normalized = new IncomeStatementTotals
            {
                RevenueCore41To44 = RoundStatement(source.RevenueCore41To44),
                SelfConstructed45 = RoundStatement(source.SelfConstructed45),
                TransferToStores46 = RoundStatement(source.TransferToStores46),
                ScrapSales417 = RoundStatement(source.ScrapSales417),
                OtherRevenue48_49 = RoundStatement(source.OtherRevenue48_49),
                Salaries31 = RoundStatement(source.Salaries31),
                Supplies32 = RoundStatement(source.Supplies32),
                Services33 = RoundStatement(source.Services33),
                Contracts34 = RoundStatement(source.Contracts34),
                Purchases35 = RoundStatement(source.Purchases35),
                DirectCogs36 = RoundStatement(source.DirectCogs36),
                Depreciation37 = RoundStatement(source.Depreciation37),
                ProductionFees3842 = RoundStatement(source.ProductionFees3842),
                FinanceCosts337 = RoundStatement(source.FinanceCosts337),
                TransferAndOtherExpense38_39 = RoundStatement(source.TransferAndOtherExpense38_39),
                IncomeTax = RoundStatement(source.IncomeTax),
                IncomeTaxDeferred = RoundStatement(source.IncomeTaxDeferred),
                OCI2641 = RoundStatement(source.OCI2641),
                OCI2642 = RoundStatement(source.OCI2642),
                OCI2643 = RoundStatement(source.OCI2643),
                OCI26431 = RoundStatement(source.OCI26431),
                OCI2644 = RoundStatement(source.OCI2644),
                OCI2645 = RoundStatement(source.OCI2645),
                OCI3185 = RoundStatement(source.OCI3185),
                OCIOther = RoundStatement(source.OCIOther),
                UnclassifiedRevenue = RoundStatement(source.UnclassifiedRevenue),
                UnclassifiedExpense = RoundStatement(source.UnclassifiedExpense)
            };

            // فرق التقريب الصغير في ربح ما قبل الضريبة يُحمّل على أكبر بنود النشاط قيمة.
            decimal activityPresentationDifference = RoundStatement(source.ProfitBeforeTax) - normalized.ProfitBeforeTax;
            // The allowed gap is 0.15 (15 at scale 2) when precision is one or more decimals, and
            // 15 when it is zero. Larger gaps are left in place.
            decimal allowedResidual = decimals <= 0 ? new decimal(15) : new decimal(15, 0, 0, false, 2);
            if (activityPresentationDifference != 0m && Math.Abs(activityPresentationDifference) <= allowedResidual)
            {
                // Worked case at two decimals: revenue 100.00, salaries 10.005 and supplies 20.005
                // give a raw profit of 69.99. The rounded buckets give 100.00 - 10.01 - 20.01 =
                // 69.98, a gap of 0.01. Revenue has the largest magnitude and becomes 100.01,
                // which restores 69.99. Depreciation, fees, finance costs, tax, scrap and
                // unclassified buckets are never candidates.
                var activityAbs = new (string Target, decimal Abs)[]
                {
                    ("revenue", Math.Abs(normalized.RevenueCore41To44)), ("directCost", Math.Abs(normalized.DirectCogs36)),
                    ("salaries", Math.Abs(normalized.Salaries31)), ("supplies", Math.Abs(normalized.Supplies32)),
                    ("services", Math.Abs(normalized.Services33)), ("contracts", Math.Abs(normalized.Contracts34)),
                    ("purchases", Math.Abs(normalized.Purchases35)), ("otherRevenue", Math.Abs(normalized.OtherRevenue48_49)),
                    ("transfer", Math.Abs(normalized.TransferAndOtherExpense38_39))
                }.OrderByDescending(x => x.Abs).FirstOrDefault();
                // On a tie the earlier entry in the list wins, because OrderByDescending keeps the
                // order of equal keys. If every candidate is zero, nothing is adjusted.
                if (activityAbs.Abs > 0m)
                {
                    // Revenue buckets add the gap and cost buckets subtract it, because profit
                    // before tax adds the former and subtracts the latter. Either way, profit
                    // before tax moves by exactly the gap.
                    switch (activityAbs.Target)
                    {
                        case "revenue":
                            normalized.RevenueCore41To44 += activityPresentationDifference;
                            break;
                        case "otherRevenue":
                            normalized.OtherRevenue48_49 += activityPresentationDifference;
                            break;
                        case "directCost":
                            normalized.DirectCogs36 -= activityPresentationDifference;
                            break;
                        case "salaries":
                            normalized.Salaries31 -= activityPresentationDifference;
                            break;
                        case "supplies":
                            normalized.Supplies32 -= activityPresentationDifference;
                            break;
                        case "services":
                            normalized.Services33 -= activityPresentationDifference;
                            break;
                        case "contracts":
                            normalized.Contracts34 -= activityPresentationDifference;
                            break;
                        case "purchases":
                            normalized.Purchases35 -= activityPresentationDifference;
                            break;
                        case "transfer":
                            normalized.TransferAndOtherExpense38_39 -= activityPresentationDifference;
                            break;
                    }
                }
            }

            return normalized;
        }

        /// <summary>
        /// Maps the rounded buckets and their derived totals to line keys for one mode. Header
        /// lines get 0 so that they show only their labels. The keys here must match the
        /// definitions for the same mode.
        /// </summary>
        private Dictionary<string, LineAmount> BuildVisibleIncomeAmounts(IncomeStatementTotals profile, bool comprehensiveMode)
        {
            IncomeStatementTotals rounded = NormalizeForStatement(profile);
            Dictionary<string, LineAmount> values = new Dictionary<string, LineAmount>();
            if (comprehensiveMode)
            {
                values["RevenueCore"] = AmountOnly(rounded.RevenueCore41To44);
                values["SelfConstructedAssets"] = AmountOnly(rounded.SelfConstructed45);
                values["TransferToInventory"] = AmountOnly(rounded.TransferToStores46);
                values["ActivityRevenue"] = AmountOnly(rounded.TotalActivityRevenue);
                // This line has no bucket and always reads 0.
                values["ReversalOfDamageProvision"] = AmountOnly(0m);
                values["Salaries"] = AmountOnly(rounded.Salaries31);
                values["GoodsSupplies"] = AmountOnly(rounded.Supplies32);
                values["ServiceSupplies"] = AmountOnly(rounded.Services33);
                values["Contracts"] = AmountOnly(rounded.Contracts34);
                values["Depreciation"] = AmountOnly(rounded.Depreciation37);
                values["ProductionFees"] = AmountOnly(rounded.ProductionFees3842);
                // Unclassified expense is shown inside purchases, so it still appears on a visible
                // line and in the by-nature subtotal.
                values["PurchasesAndDiscounts"] = AmountOnly(rounded.Purchases35 + rounded.UnclassifiedExpense);
                values["ProductionExpensesByNature"] = AmountOnly(rounded.TotalExpensesByNature);
                values["DirectCogs"] = AmountOnly(rounded.DirectCogs36);
                // Scrap is held as a positive value in its bucket and subtracted inside
                // CostOfActivity, so it is shown negated within the cost section.
                values["ScrapSales"] = AmountOnly(-rounded.ScrapSales417);
                values["CostOfActivity"] = AmountOnly(rounded.CostOfActivity);
                values["GrossProfit"] = AmountOnly(rounded.GrossProfit);
                // OperatingResult carries the gross profit figure.
                values["OperatingResult"] = AmountOnly(rounded.GrossProfit);
                values["OtherRevenue"] = AmountOnly(rounded.TotalOtherRevenue);
                values["TransferAndOtherExpenses"] = AmountOnly(rounded.TransferAndOtherExpense38_39);
                values["FinanceCosts"] = AmountOnly(rounded.FinanceCosts337);
                values["ProfitBeforeTax"] = AmountOnly(rounded.ProfitBeforeTax);
                values["IncomeTaxCurrent"] = AmountOnly(rounded.IncomeTaxCurrent);
                values["IncomeTaxDeferred"] = AmountOnly(rounded.IncomeTaxDeferred);
                values["IncomeTax"] = AmountOnly(rounded.IncomeTax);
                values["ProfitAfterTax"] = AmountOnly(rounded.ProfitAfterTax);
                values["OciHeader"] = AmountOnly(0m);
                values["OciNotReclassifiedHeader"] = AmountOnly(0m);
                values["OCI2641"] = AmountOnly(rounded.OCI2641);
                values["OCI26431"] = AmountOnly(rounded.OCI26431);
                values["OCI2645"] = AmountOnly(rounded.OCI2645);
                values["OCI3185"] = AmountOnly(rounded.OCI3185);
                values["TotalOciNotReclassified"] = AmountOnly(rounded.TotalOciNotReclassified);
                values["OciMayBeReclassifiedHeader"] = AmountOnly(0m);
                values["OCI2642"] = AmountOnly(rounded.OCI2642);
                values["OCI2643"] = AmountOnly(rounded.OCI2643);
                values["OCI2644"] = AmountOnly(rounded.OCI2644);
                values["OCIOther"] = AmountOnly(rounded.OCIOther);
                values["TotalOciMayBeReclassified"] = AmountOnly(rounded.TotalOciMayBeReclassified);
                values["TotalOCI"] = AmountOnly(rounded.TotalOCI);
                values["TotalComprehensiveIncome"] = AmountOnly(rounded.TotalComprehensiveIncome);
            }
            else
            {
                // Short mode moves production fees out of cost of activity and into the
                // transfer-and-other-expenses line, leaving profit before tax unchanged. Revenue
                // 1000 and cost of activity 700, including fees of 50, give DirectCogs 650,
                // GrossProfit 350, and 50 added to TransferAndOtherExpenses.
                decimal materialsAndProduction = rounded.CostOfActivity - rounded.ProductionFees3842;
                values["RevenueCore"] = AmountOnly(rounded.TotalActivityRevenue);
                values["DirectCogs"] = AmountOnly(materialsAndProduction);
                values["GrossProfit"] = AmountOnly(rounded.TotalActivityRevenue - materialsAndProduction);
                values["OtherRevenue"] = AmountOnly(rounded.TotalOtherRevenue);
                values["TransferAndOtherExpenses"] = AmountOnly(rounded.TransferAndOtherExpense38_39 + rounded.ProductionFees3842);
                values["FinanceCosts"] = AmountOnly(rounded.FinanceCosts337);
                values["ProfitBeforeTax"] = AmountOnly(rounded.ProfitBeforeTax);
                values["IncomeTax"] = AmountOnly(rounded.IncomeTax);
                values["ProfitAfterTax"] = AmountOnly(rounded.ProfitAfterTax);
                values["TotalOCI"] = AmountOnly(rounded.TotalOCI);
                values["TotalComprehensiveIncome"] = AmountOnly(rounded.TotalComprehensiveIncome);
            }
            return values;
        }

        /// <summary>
        /// Case-insensitive level test used by AddToProfile's expense fallback.
        /// </summary>
        private static bool IsUnclassifiedExpense(string level)
        {
            return string.Equals(level, "M", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive level test used by AddToProfile's revenue fallback.
        /// </summary>
        private static bool IsUnclassifiedRevenue(string level)
        {
            return string.Equals(level, "D", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null and DBNull both become an empty string, so family matching and level tests always
        /// receive text.
        /// </summary>
        private static string SafeText(object value)
        {
            return value == null || value == DBNull.Value ? "" : (Convert.ToString(value) ?? "");
        }

        /// <summary>
        /// Null and DBNull read as zero; other values go through Convert.ToDecimal, which throws on
        /// values that are not numeric.
        /// </summary>
        private static decimal SafeDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        }

        /// <summary>
        /// Column schema shared by the comparison result and the blank layout. The row-filling code
        /// and the final sort depend on these column names.
        /// </summary>
        private DataTable BuildComparisonTemplate()
        {
            DataTable result = new DataTable("IncomeStatementComparison");
            result.Columns.Add("RowType", typeof(string));
            result.Columns.Add("DisclosureNo", typeof(string));
            result.Columns.Add("GuideNo", typeof(string));
            result.Columns.Add("Line", typeof(string));
            result.Columns.Add("LineText", typeof(string));
            result.Columns.Add("CurrentAmount", typeof(decimal));
            result.Columns.Add("PreviousAmount", typeof(decimal));
            result.Columns.Add("Variance", typeof(decimal));
            result.Columns.Add("Percentage", typeof(decimal));
            result.Columns.Add("SortOrder", typeof(int));
            result.Columns.Add("IsBold", typeof(bool));
            result.Columns.Add("IsTotal", typeof(bool));
            result.Columns.Add("RowStyleType", typeof(string));
            return result;
        }

        private string BuildCostCenterCondition(int costCenterId, List<MySqlParameter> parameters, string levelColumn = "v")
        {
            if (costCenterId <= 0)
                return string.Empty;
            parameters.Add(new MySqlParameter("@costCenterId", MySqlDbType.Int32) { Value = costCenterId });
            return " AND (" + CostCenterHierarchyService.Condition(levelColumn + ".cctr_id", costCenterId, "@costCenterId") + ")";
        }

        /// <summary>
        /// True when the year row has status 1 and starts and ends on the same date. The COUNT is
        /// converted to bool, so any matching row gives true.
        /// </summary>
        private bool IsProvisionalFiscalYear(int fiscalYearId)
        {
            if (fiscalYearId <= 0)
                return false;
            object value = _db.ExecuteScalar(@"SELECT COUNT(*) FROM hissabatbank.fiscal_years WHERE fiscal_year_id = @fid AND fiscal_year_status = 1 AND valid_to_date = valid_from_date;", new MySqlParameter("@fid", MySqlDbType.Int32) { Value = fiscalYearId });
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        /// <summary>
        /// With a requested date, returns the latest stored snapshot date on or before it, within
        /// the year and cost center. Without one, returns the latest snapshot of the year. Null
        /// when no row qualifies, which leaves the manual path with no amounts.
        /// </summary>
        private DateTime? ResolveManualBalanceSnapshotDate(int fiscalYearId, DateTime? requestedAsOfDate, int costCenterId)
        {
            string centerCondition = costCenterId > 0
                ? " AND (" + CostCenterHierarchyService.Condition("cctr_id", costCenterId, "@costCenterId") + ")"
                : "";
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@fiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter("@costCenterId", MySqlDbType.Int32) { Value = costCenterId });

            if (requestedAsOfDate.HasValue)
            {
                // Copies the shared parameters, so the date parameter belongs only to this query.
                List<MySqlParameter> exactParams = new List<MySqlParameter>(parameters)
                {
                    new MySqlParameter("@snapshotDate", MySqlDbType.Date) { Value = requestedAsOfDate.Value.Date }
                };
                object last = _db.ExecuteScalar(@"SELECT MAX(regdate) FROM hissabatbank.manual_account_balances WHERE fisc_year_id = @fiscalYearId AND regdate <= @snapshotDate" + centerCondition + @";", exactParams.ToArray());
                return last != null && last != DBNull.Value ? Convert.ToDateTime(last).Date : (DateTime?)null;
            }

            object lastBalance = _db.ExecuteScalar(@"SELECT MAX(regdate) FROM hissabatbank.manual_account_balances WHERE fisc_year_id = @fiscalYearId" + centerCondition + @";", parameters.ToArray());
            return lastBalance != null && lastBalance != DBNull.Value ? Convert.ToDateTime(lastBalance).Date : (DateTime?)null;
        }

        /// <summary>
        /// True when any line holds a nonzero amount; used for either period's dictionary.
        /// </summary>
        private bool HasPreviousAmounts(Dictionary<string, LineAmount> previous)
        {
            return previous != null && previous.Values.Any(x => x.Amount != 0m);
        }

        /// <summary>
        /// Full layout. Sort orders leave gaps and the OCI block starts at 170, so the final sort
        /// keeps the sections in this order. DisclosureNumber is asked with true for this layout,
        /// and guide numbers come from the chart families.
        /// </summary>
        private List<ReportLine> BuildLineDefinitions()
        {
            return new List<ReportLine>
            {
                new ReportLine("RevenueCore", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.ActivityRevenueCore), UasStatementMap.IncomeStatement.DisclosureNumber("RevenueCore", true), 10, false, false, "Normal"),
                new ReportLine("SelfConstructedAssets", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.SelfConstructedWorks), UasStatementMap.IncomeStatement.DisclosureNumber("SelfConstructedAssets", true), 12, false, false, "Normal"),
                new ReportLine("TransferToInventory", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.ProductionTransferredToStores), UasStatementMap.IncomeStatement.DisclosureNumber("TransferToInventory", true), 14, false, false, "Normal"),
                new ReportLine("ActivityRevenue", UasStatementMap.IncomeStatement.ActivityRevenueGuide, "", 16, true, true, "HeaderEmphasis"),
                new ReportLine("ReversalOfDamageProvision", "", "", 18, true, false, "Summary"),
                new ReportLine("Salaries", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.Salaries), UasStatementMap.IncomeStatement.DisclosureNumber("Salaries", true), 20, false, false, "Normal"),
                new ReportLine("GoodsSupplies", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.GoodsSupplies), UasStatementMap.IncomeStatement.DisclosureNumber("GoodsSupplies", true), 22, false, false, "Normal"),
                new ReportLine("ServiceSupplies", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.ServiceSupplies), UasStatementMap.IncomeStatement.DisclosureNumber("ServiceSupplies", true), 24, false, false, "Normal"),
                new ReportLine("Contracts", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.Contracts), UasStatementMap.IncomeStatement.DisclosureNumber("Contracts", true), 26, false, false, "Normal"),
                new ReportLine("Depreciation", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.Depreciation), UasStatementMap.IncomeStatement.DisclosureNumber("Depreciation", true), 28, false, false, "Normal"),
                new ReportLine("ProductionFees", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.ProductionFees), UasStatementMap.IncomeStatement.DisclosureNumber("ProductionFees", true), 30, false, false, "Normal"),
                new ReportLine("PurchasesAndDiscounts", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts), UasStatementMap.IncomeStatement.DisclosureNumber("PurchasesAndDiscounts", true), 32, false, false, "Normal"),
                new ReportLine("ProductionExpensesByNature", "", "", 34, true, true, "HeaderEmphasis"),
                new ReportLine("DirectCogs", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.CostOfSales), UasStatementMap.IncomeStatement.DisclosureNumber("DirectCogs", true), 36, false, false, "Normal"),
                new ReportLine("ScrapSales", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.ScrapSales), "", 38, false, false, "Normal"),
                new ReportLine("CostOfActivity", "", "", 40, true, true, "HeaderEmphasis"),
                new ReportLine("GrossProfit", "", "", 50, true, true, "HeaderEmphasis"),
                new ReportLine("OtherRevenue", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.OtherRevenue), UasStatementMap.IncomeStatement.DisclosureNumber("OtherRevenue", true), 60, false, false, "Normal"),
                new ReportLine("TransferAndOtherExpenses", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.TransferAndOtherExpenses), UasStatementMap.IncomeStatement.DisclosureNumber("TransferAndOtherExpenses", true), 62, false, false, "Normal"),
                new ReportLine("FinanceCosts", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.FinanceCosts), UasStatementMap.IncomeStatement.DisclosureNumber("FinanceCosts", true), 64, false, false, "Normal"),
                new ReportLine("ProfitBeforeTax", "", "", 70, true, true, "HeaderEmphasis"),
                new ReportLine("IncomeTaxCurrent", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.IncomeTax), UasStatementMap.IncomeStatement.DisclosureNumber("IncomeTaxCurrent", true), 72, false, false, "Normal"),
                new ReportLine("IncomeTaxDeferred", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.IncomeTax), "", 74, false, false, "Normal"),
                new ReportLine("IncomeTax", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.IncomeTax), UasStatementMap.IncomeStatement.DisclosureNumber("IncomeTax", true), 76, true, true, "HeaderEmphasis"),
                new ReportLine("ProfitAfterTax", "", "", 80, true, true, "HeaderEmphasis"),
                new ReportLine("OciHeader", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciRoot), "", 170, true, false, "Summary"),
                new ReportLine("OciNotReclassifiedHeader", "", "", 172, true, false, "Summary"),
                new ReportLine("OCI2641", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciRevaluationSurplus), "", 174, false, false, "Normal"),
                new ReportLine("OCI26431", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciEquityInstrumentsFvoci), "", 176, false, false, "Normal"),
                new ReportLine("OCI2645", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciTaxLossRollover), "", 178, false, false, "Normal"),
                new ReportLine("OCI3185", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciDefinedBenefitRemeasurement), "", 180, false, false, "Normal"),
                new ReportLine("TotalOciNotReclassified", "", "", 182, true, true, "HeaderEmphasis"),
                new ReportLine("OciMayBeReclassifiedHeader", "", "", 190, true, false, "Summary"),
                new ReportLine("OCI2642", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciAssociatesShare), "", 192, false, false, "Normal"),
                new ReportLine("OCI2643", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciFairValue), "", 194, false, false, "Normal"),
                new ReportLine("OCI2644", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciFxTranslation), "", 196, false, false, "Normal"),
                new ReportLine("OCIOther", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciRoot), "", 198, false, false, "Normal"),
                new ReportLine("TotalOciMayBeReclassified", "", "", 200, true, true, "HeaderEmphasis"),
                new ReportLine("TotalOCI", "", "", 230, true, true, "HeaderEmphasis"),
                new ReportLine("TotalComprehensiveIncome", "", "", 240, true, true, "StrongNote")
            };
        }

        /// <summary>
        /// Decides whether an OCI leaf is shown. A key outside OciLeafFamilies counts as visible,
        /// and a nonzero amount in either period shows the leaf.
        /// </summary>
        private static bool IsOciLeafVisible(string line, decimal currentAmount, decimal previousAmount)
        {
            ChartFamily definition;
            if (!OciLeafFamilies.TryGetValue(line, out definition))
                return true;
            // رصيد الفترة أو رصيد الفترة السابقة يُظهر الصف ولو لم يظهر الحساب في المخطط الحالي.
            if (currentAmount != 0m || previousAmount != 0m)
                return true;
            // With both amounts zero, OCIOther (mapped to null) is hidden. A specific leaf then
            // shows only if the balance-sheet map reports some prefix of its family as visible.
            if (definition == null || definition.Prefixes.Length == 0)
                return false;
            return definition.Prefixes.Any(prefix => UasStatementMap.BalanceSheet.IsFamilyVisible(prefix));
        }

        /// <summary>
        /// Headers and subtotals of the two OCI groups appear only when a leaf of their group was
        /// marked visible. Every other line passes, including OciHeader and TotalOCI.
        /// </summary>
        private static bool IsLineVisible(string line, ISet<string> visibleOciLines)
        {
            if (line == "OciNotReclassifiedHeader" || line == "TotalOciNotReclassified")
                return OciNotReclassifiedLeaves.Any(visibleOciLines.Contains);
            if (line == "OciMayBeReclassifiedHeader" || line == "TotalOciMayBeReclassified")
                return OciMayBeReclassifiedLeaves.Any(visibleOciLines.Contains);
            return true;
        }

        /// <summary>
        /// Flattens the prefixes of the given families into one array of drill-down roots, skipping
        /// null families.
        /// </summary>
        private static string[] FamilyPrefixes(params ChartFamily[] families)
        {
            return families.Where(family => family != null).SelectMany(family => family.Prefixes).ToArray();
        }

        /// <summary>
        /// The five expense-by-nature families used by drill-down targets; purchases and production
        /// fees are added separately where a target needs them.
        /// </summary>
        private static ChartFamily[] ExpenseByNatureFamilies()
        {
            return new ChartFamily[]
            {
                UasStatementMap.IncomeStatement.Salaries,
                UasStatementMap.IncomeStatement.GoodsSupplies,
                UasStatementMap.IncomeStatement.ServiceSupplies,
                UasStatementMap.IncomeStatement.Contracts,
                UasStatementMap.IncomeStatement.Depreciation
            };
        }

        /// <summary>
        /// Activity revenue, cost of sales and the five expense-by-nature families: the base set
        /// for the result-level drill-downs.
        /// </summary>
        private static ChartFamily[] ActivityFamilies()
        {
            return new ChartFamily[]
            {
                UasStatementMap.IncomeStatement.ActivityRevenue,
                UasStatementMap.IncomeStatement.CostOfSales,
                UasStatementMap.IncomeStatement.Salaries,
                UasStatementMap.IncomeStatement.GoodsSupplies,
                UasStatementMap.IncomeStatement.ServiceSupplies,
                UasStatementMap.IncomeStatement.Contracts,
                UasStatementMap.IncomeStatement.Depreciation
            };
        }

        /// <summary>
        /// نسخة المقارنة المختصرة.
        /// </summary>
        private List<ReportLine> BuildSimpleLineDefinitions()
        {
            // Short layout of eleven lines. Each key is filled by the short branch of
            // BuildVisibleIncomeAmounts, and DisclosureNumber is asked with false here.
            return new List<ReportLine>
            {
                new ReportLine("RevenueCore", UasStatementMap.IncomeStatement.ActivityRevenueGuide, UasStatementMap.IncomeStatement.DisclosureNumber("RevenueCore", false), 10, false, false, "Normal"),
                new ReportLine("DirectCogs", "", UasStatementMap.IncomeStatement.DisclosureNumber("DirectCogs", false), 20, false, false, "Normal"),
                new ReportLine("GrossProfit", "", "", 30, true, true, "HeaderEmphasis"),
                new ReportLine("OtherRevenue", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.OtherRevenue), UasStatementMap.IncomeStatement.DisclosureNumber("OtherRevenue", false), 40, false, false, "Normal"),
                new ReportLine("TransferAndOtherExpenses", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.TransferAndOtherExpenses), UasStatementMap.IncomeStatement.DisclosureNumber("TransferAndOtherExpenses", false), 50, false, false, "Normal"),
                new ReportLine("FinanceCosts", UasStatementMap.IncomeStatement.Guide(UasStatementMapB3.IncomeStatement.FinanceCosts), UasStatementMap.IncomeStatement.DisclosureNumber("FinanceCosts", false), 55, false, false, "Normal"),
                new ReportLine("ProfitBeforeTax", "", "", 60, true, true, "HeaderEmphasis"),
                new ReportLine("IncomeTax", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.IncomeTax), UasStatementMap.IncomeStatement.DisclosureNumber("IncomeTax", false), 70, false, false, "Normal"),
                new ReportLine("ProfitAfterTax", "", "", 80, true, true, "HeaderEmphasis"),
                new ReportLine("TotalOCI", UasStatementMap.IncomeStatement.Guide(UasStatementMap.IncomeStatement.OciRoot), "", 100, false, false, "Normal"),
                new ReportLine("TotalComprehensiveIncome", "", "", 110, true, true, "StrongNote")
            };
        }

        /// <summary>قالب فارغ بصفوف القائمة دون أرصدة.</summary>
        public DataTable BuildBlankTemplateTable(bool comprehensiveMode = true)
        {
            // Rows carry zero amounts and no DrillDown flag. Disclosure numbers are kept even
            // though the amounts are zero, unlike in comparison rows.
            DataTable targetTemplate = BuildComparisonTemplate();
            List<ReportLine> definitions = comprehensiveMode ? BuildLineDefinitions() : BuildSimpleLineDefinitions();
            foreach (ReportLine definition in definitions)
            {
                // OCIOther is left out of the blank layout.
                if (string.Equals(definition.Line, "OCIOther", StringComparison.Ordinal)) continue;
                DataRow targetRow = targetTemplate.NewRow();
                targetRow["RowType"] = "";
                targetRow["DisclosureNo"] = definition.DisclosureNo ?? "";
                targetRow["GuideNo"] = definition.GuideNo ?? "";
                targetRow["Line"] = definition.Line ?? "";
                targetRow["LineText"] = GetVisibleLineText(definition.Line, comprehensiveMode);
                targetRow["CurrentAmount"] = 0m;
                targetRow["PreviousAmount"] = 0m;
                targetRow["Variance"] = 0m;
                targetRow["Percentage"] = 0m;
                targetRow["SortOrder"] = definition.SortOrder;
                targetRow["IsBold"] = definition.IsBold;
                targetRow["IsTotal"] = definition.IsTotal;
                targetRow["RowStyleType"] = definition.RowType ?? "Normal";
                targetTemplate.Rows.Add(targetRow);
            }
            return targetTemplate;
        }

        /// <summary>
        /// Trims the roots, drops blank ones and removes duplicates by ordinal comparison before
        /// storing them.
        /// </summary>
        private DrillDownTarget BuildTarget(string title, params string[] roots)
        {
            return new DrillDownTarget { Title = title, RootCodes = roots.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.Ordinal).ToList() };
        }

        /// <summary>
        /// True when either period has a nonzero amount; null dictionaries and null entries count
        /// as empty.
        /// </summary>
        private bool HasData(Dictionary<string, LineAmount> current, Dictionary<string, LineAmount> previous)
        {
            bool hasCurrent = current != null && current.Values.Any(x => x != null && x.Amount != 0m);
            bool hasPrevious = previous != null && previous.Values.Any(x => x != null && x.Amount != 0m);
            return hasCurrent | hasPrevious;
        }

        /// <summary>
        /// Maps each OCI leaf key to its chart family for the visibility test. OCIOther maps to
        /// null, so it shows only with a nonzero amount.
        /// </summary>
        private static readonly Dictionary<string, ChartFamily> OciLeafFamilies = new Dictionary<string, ChartFamily>(StringComparer.Ordinal)
        {
            { "OCI2641", UasStatementMap.IncomeStatement.OciRevaluationSurplus },
            { "OCI26431", UasStatementMap.IncomeStatement.OciEquityInstrumentsFvoci },
            { "OCI2645", UasStatementMap.IncomeStatement.OciTaxLossRollover },
            { "OCI3185", UasStatementMap.IncomeStatement.OciDefinedBenefitRemeasurement },
            { "OCI2642", UasStatementMap.IncomeStatement.OciAssociatesShare },
            { "OCI2643", UasStatementMap.IncomeStatement.OciFairValue },
            { "OCI2644", UasStatementMap.IncomeStatement.OciFxTranslation },
            { "OCIOther", null }
        };

        /// <summary>
        /// Leaves whose visibility controls the not-reclassified header and subtotal; the same four
        /// buckets make up TotalOciNotReclassified.
        /// </summary>
        private static readonly string[] OciNotReclassifiedLeaves = { "OCI2641", "OCI26431", "OCI2645", "OCI3185" };

        /// <summary>
        /// Leaves for the may-be-reclassified header and subtotal; the same four buckets make up
        /// TotalOciMayBeReclassified.
        /// </summary>
        private static readonly string[] OciMayBeReclassifiedLeaves = { "OCI2642", "OCI2643", "OCI2644", "OCIOther" };

        /// <summary>
        /// Drill-down result: a title and the distinct account roots to open. IsIncomeStatement
        /// starts true and RootCodes starts empty.
        /// </summary>
        public sealed class DrillDownTarget
        {
            public string Title { get; set; }
            public bool IsIncomeStatement { get; set; } = true;
            public List<string> RootCodes { get; set; } = new List<string>();
        }

        /// <summary>
        /// Mutable buckets filled by AddToProfile. Revenue-type fields hold credit balances as
        /// positive values, and cost-type fields hold debit balances as positive values. The
        /// read-only properties derive every subtotal from these fields when read, so they always
        /// reflect the current field values.
        /// </summary>
        private sealed class IncomeStatementTotals
        {
            public decimal RevenueCore41To44;
            public decimal SelfConstructed45;
            public decimal TransferToStores46;
            public decimal ScrapSales417;
            public decimal OtherRevenue48_49;
            public decimal Salaries31;
            public decimal Supplies32;
            public decimal Services33;
            public decimal Contracts34;
            public decimal Purchases35;
            public decimal DirectCogs36;
            public decimal Depreciation37;
            public decimal ProductionFees3842;
            public decimal FinanceCosts337;
            public decimal TransferAndOtherExpense38_39;
            public decimal IncomeTax;
            public decimal IncomeTaxDeferred;
            public decimal OCI2641;
            public decimal OCI2642;
            public decimal OCI2643;
            public decimal OCI26431;
            public decimal OCI2644;
            public decimal OCI2645;
            public decimal OCI3185;
            public decimal OCIOther;
            public decimal UnclassifiedRevenue;
            public decimal UnclassifiedExpense;

            /// <summary>
            /// Worked chain: activity revenue 1000, expenses by nature 400, direct costs 200 and
            /// scrap 20 give CostOfActivity 580 and GrossProfit 420. Other revenue 30, transfer
            /// expense 50 and finance costs 10 then give ProfitBeforeTax 390. Tax 90 gives
            /// ProfitAfterTax 300, and OCI 15 gives TotalComprehensiveIncome 315.
            /// </summary>
            public decimal IncomeTaxCurrent { get { return IncomeTax - IncomeTaxDeferred; } }
            public decimal TotalOciNotReclassified { get { return OCI2641 + OCI26431 + OCI2645 + OCI3185; } }
            public decimal TotalOciMayBeReclassified { get { return OCI2642 + OCI2643 + OCI2644 + OCIOther; } }
            public decimal TotalActivityRevenue { get { return RevenueCore41To44 + SelfConstructed45 + TransferToStores46; } }
            public decimal TotalExpensesByNature { get { return Salaries31 + Supplies32 + Services33 + Contracts34 + Purchases35 + Depreciation37 + ProductionFees3842 + UnclassifiedExpense; } }
            public decimal CostOfActivity { get { return TotalExpensesByNature + DirectCogs36 - ScrapSales417; } }
            public decimal GrossProfit { get { return TotalActivityRevenue - CostOfActivity; } }
            public decimal TotalOtherRevenue { get { return OtherRevenue48_49 + UnclassifiedRevenue; } }
            /// <summary>
            /// Finance costs sit outside CostOfActivity and reduce profit only at this step.
            /// </summary>
            public decimal ProfitBeforeTax { get { return GrossProfit + TotalOtherRevenue - TransferAndOtherExpense38_39 - FinanceCosts337; } }
            public decimal ProfitAfterTax { get { return ProfitBeforeTax - IncomeTax; } }
            public decimal TotalOCI { get { return TotalOciNotReclassified + TotalOciMayBeReclassified; } }
            public decimal TotalComprehensiveIncome { get { return ProfitAfterTax + TotalOCI; } }
        }

        /// <summary>
        /// Immutable layout entry: line key, guide and disclosure references, sort position and
        /// styling flags, all copied into each result row.
        /// </summary>
        private sealed class ReportLine
        {
            public string Line { get; }
            public string GuideNo { get; }
            public string DisclosureNo { get; }
            public int SortOrder { get; }
            public bool IsBold { get; }
            public bool IsTotal { get; }
            public string RowType { get; }
            public ReportLine(string line, string guideNo, string disclosureNo, int sortOrder, bool isBold, bool isTotal, string rowType)
            {
                Line = line;
                GuideNo = guideNo;
                DisclosureNo = disclosureNo;
                SortOrder = sortOrder;
                IsBold = isBold;
                IsTotal = isTotal;
                RowType = rowType;
            }
        }

        /// <summary>
        /// Amount holder per line key. Its other fields mirror ReportLine but are left blank by
        /// AmountOnly.
        /// </summary>
        private sealed class LineAmount
        {
            public decimal Amount { get; }
            public string GuideNo { get; }
            public string DisclosureNo { get; }
            public int SortOrder { get; }
            public bool IsBold { get; }
            public bool IsTotal { get; }
            public string RowType { get; }
            public LineAmount(decimal amount, string guideNo, string disclosureNo, int sortOrder, bool isBold, bool isTotal, string rowType)
            {
                Amount = amount;
                GuideNo = guideNo;
                DisclosureNo = disclosureNo;
                SortOrder = sortOrder;
                IsBold = isBold;
                IsTotal = isTotal;
                RowType = rowType;
            }
        }
    }
}
