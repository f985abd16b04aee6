/*
 * Turns ledger balances and asset-service results into row sets and DataTables for disclosure
 * notes, and never writes anything back. BuildStandardRows picks a row builder by schedule kind.
 * The account-based builders read balances per account code for the current and previous period
 * and add a total row at the end. The asset-schedule helpers turn the statement map into an
 * AssetScheduleSpec, whose columns and labels drive the movement schedules built elsewhere in the
 * class. The class's shared database object runs every query, and RoundAmount sets the two-decimal
 * rounding used for stored amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Assets;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Runtime calculations for individual note disclosure schedules. These schedules are read only and
    /// do not change any posted ledger amounts; the matrix is an additional presentation layer.
    /// </summary>
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Builds one detail row per property from the investment-property service report, plus a
        /// bold total row. The factory-created amount columns are joined by string columns for
        /// valuation date, approach, hierarchy level, guide number and plain description text. The
        /// def parameter is not read; only fYId and asOfDate reach the service.
        /// </summary>
        private DataTable BuildInvestmentPropertyTable(DisclosureDefinition def, int fYId, DateTime asOfDate)
        {
            DataTable t = MatrixDisclosureDataTableFactory.CreateTable(new[]
            {
                MatrixDisclosureDataTableFactory.CurrentAmountFieldName,
                MatrixDisclosureDataTableFactory.AccumulatedDepreciationFieldName,
                MatrixDisclosureDataTableFactory.CarryingAmountFieldName,
                MatrixDisclosureDataTableFactory.LastFairValueFieldName,
                MatrixDisclosureDataTableFactory.FairValueSurplusDeficitFieldName
            }, MatrixDisclosureDataTableFactory.DescriptionColumnName);
            // These extra columns are added as strings because the row loop fills them with
            // formatted text or empty strings, not numbers.
            t.Columns.Add(MatrixDisclosureDataTableFactory.LastValuationDateFieldName, typeof(string));
            t.Columns.Add(MatrixDisclosureDataTableFactory.LastValuationApproachFieldName, typeof(string));
            t.Columns.Add(MatrixDisclosureDataTableFactory.LastHierarchyLevelFieldName, typeof(string));
            t.Columns.Add(MatrixDisclosureDataTableFactory.GuideNoFieldName, typeof(string));
            t.Columns.Add("DescriptionText", typeof(string));
            var svc = new InvestmentPropertyService(null);
            // The report's Properties list fixes the row order, and its Total* fields feed the
            // total row further down.
            var report = svc.GenerateDisclosureReport(fYId, asOfDate, null);
            int sortIdx = 0;
            foreach (var p in report.Properties)
            {
                var r = t.NewRow();
                // A null code or name becomes an empty string, so the description and guide-number
                // cells are never DBNull for detail rows.
                var code = p.AssetCode ?? "";
                var name = p.AssetName ?? "";
                r[MatrixDisclosureDataTableFactory.OriginalDescriptionFieldName] = code;
                r[MatrixDisclosureDataTableFactory.DescriptionColumnName] = name;
                r["DisplayDescriptionColumnName"] = name;
                r[MatrixDisclosureDataTableFactory.GuideNoFieldName] = code;
                r["DescriptionText"] = name;
                // Sort order starts at 1 with the first property. The pre-increment leaves sortIdx
                // equal to the last detail row's number, so the total row takes the next number.
                r[MatrixDisclosureDataTableFactory.SortOrderFieldName] = ++sortIdx;
                r[MatrixDisclosureDataTableFactory.RowTypeFieldName] = MatrixDisclosureDataTableFactory.DetailRowType;
                r[MatrixDisclosureDataTableFactory.IsBoldFieldName] = false;
                r[MatrixDisclosureDataTableFactory.IsTotalFieldName] = false;
                r[MatrixDisclosureDataTableFactory.CurrentAmountFieldName] = p.Cost;
                // The accumulated column shows depreciation and impairment together. For example,
                // depreciation 800 plus impairment 200 shows as 1000 against the carrying amount.
                r[MatrixDisclosureDataTableFactory.AccumulatedDepreciationFieldName] = p.AccumulatedDepreciation + p.Impairment;
                r[MatrixDisclosureDataTableFactory.CarryingAmountFieldName] = p.CarryingAmount;
                // The date uses the invariant culture with slashes, so the text is the same on
                // every machine locale. A missing valuation date gives an empty cell.
                r[MatrixDisclosureDataTableFactory.LastValuationDateFieldName] = p.LastValuationDate?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "";
                r[MatrixDisclosureDataTableFactory.LastFairValueFieldName] = p.LastFairValue;
                r[MatrixDisclosureDataTableFactory.LastValuationApproachFieldName] = ValuationApproaches.GetArabicName(p.LastValuationApproach);
                // The hierarchy level is shown as "Level " plus its integer value. For example, a
                // level whose underlying value is 2 prints "Level 2", and a null level prints
                // nothing.
                r[MatrixDisclosureDataTableFactory.LastHierarchyLevelFieldName] = p.LastHierarchyLevel.HasValue ? "Level " + ((int)p.LastHierarchyLevel.Value) : "";
                r[MatrixDisclosureDataTableFactory.FairValueSurplusDeficitFieldName] = p.FairValueSurplusDeficit;
                t.Rows.Add(r);
            }
            // With no properties, no total row is added and the table comes back with its columns
            // but no rows.
            if (report.Properties.Count > 0)
            {
                var tot = t.NewRow();
                tot[MatrixDisclosureDataTableFactory.OriginalDescriptionFieldName] = "";
                tot[MatrixDisclosureDataTableFactory.DescriptionColumnName] = "الإجمالي";
                tot["DisplayDescriptionColumnName"] = "الإجمالي";
                tot[MatrixDisclosureDataTableFactory.GuideNoFieldName] = "";
                tot["DescriptionText"] = "الإجمالي";
                tot[MatrixDisclosureDataTableFactory.SortOrderFieldName] = ++sortIdx;
                tot[MatrixDisclosureDataTableFactory.RowTypeFieldName] = MatrixDisclosureDataTableFactory.TotalRowType;
                tot[MatrixDisclosureDataTableFactory.IsBoldFieldName] = true;
                tot[MatrixDisclosureDataTableFactory.IsTotalFieldName] = true;
                tot[MatrixDisclosureDataTableFactory.CurrentAmountFieldName] = report.TotalCost;
                // The total row combines the two report totals in the same way the detail rows
                // combine depreciation and impairment.
                tot[MatrixDisclosureDataTableFactory.AccumulatedDepreciationFieldName] = report.TotalAccumulatedDepreciation + report.TotalImpairment;
                tot[MatrixDisclosureDataTableFactory.CarryingAmountFieldName] = report.TotalCarryingAmount;
                tot[MatrixDisclosureDataTableFactory.LastValuationDateFieldName] = "";
                tot[MatrixDisclosureDataTableFactory.LastFairValueFieldName] = report.TotalFairValue;
                tot[MatrixDisclosureDataTableFactory.LastValuationApproachFieldName] = "";
                tot[MatrixDisclosureDataTableFactory.LastHierarchyLevelFieldName] = "";
                // The surplus/deficit total is summed from the property rows here, while every
                // other total column is taken from the report's own totals.
                tot[MatrixDisclosureDataTableFactory.FairValueSurplusDeficitFieldName] = report.Properties.Sum(x => x.FairValueSurplusDeficit);
                t.Rows.Add(tot);
            }
            return t;
        }

        /// <summary>
        /// Loads the account heads with their level, parent, nature and the opening and transaction
        /// debit/credit totals, ordered by id. A costCenterId of zero or less loads every account
        /// with no filter.
        /// </summary>
        private DataTable LoadCostCenterData(int costCenterId)
        {
            DataTable accountsTable = new DataTable();
            string sql = @"
                SELECT AccHead_ID, AccHead_Name, AccHead_Level, AccHead_Parent, AccHead_Nature,
                       AccHead_TrsDebitTotal, AccHead_TrsCreditTotal,
                       AccHead_OpenDebitTotal, AccHead_OpenCreditTotal
                FROM qu_accheads";

            // No parameters are ever added, so the list is passed empty. The cost-center condition
            // is built into the SQL text itself.
            var parameters = new List<MySqlParameter>();

            // Cost-Center View scopes account tree and roll-ups to the selected node plus all descendants.
            if (costCenterId > 0)
            {
                sql += @" WHERE " + CostCenterHierarchyService.SubtreeCondition("AccHead_CostCenter", costCenterId);
            }

            sql += " ORDER BY AccHead_ID";
            database.GetData(sql, parameters.ToArray(), accountsTable);
            return accountsTable;
        }

        /// <summary>
        /// Builds the benefit-usage matrix: one row per active benefit family, with five guide
        /// columns and a row total, then a grand total row. The def parameter is not read.
        /// </summary>
        private DataTable BuildMatrixDisclosureTable(DisclosureDefinition def, int currentYearId, DateTime currentAsOfDate, int costCenterId)
        {
            string[] fields = { MatrixDisclosureDataTableFactory.Guide10401FieldName, MatrixDisclosureDataTableFactory.Guide10402FieldName, MatrixDisclosureDataTableFactory.Guide10403FieldName, MatrixDisclosureDataTableFactory.Guide10404FieldName, MatrixDisclosureDataTableFactory.Guide10405FieldName, MatrixDisclosureDataTableFactory.Guide104TotalFieldName };
            var rows = new List<MatrixDisclosureRow>();
            int sort = 0;

            // One inner dictionary is created per family, keyed by the family's first code. Keys
            // are compared case-insensitively, so codes that differ only in case share a slot.
            var benefitFamilies = UasStatementMap.Disclosures.Active(UasStatementMap.Disclosures.BenefitUsageRows).ToList();
            var guide10401Values = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.OrdinalIgnoreCase);
            foreach (var family in benefitFamilies)
            {
                guide10401Values[family.First] = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            }

            // Only the services family receives ledger amounts. Every other family row is all
            // zeros unless its first code equals this one.
            string serviceHead = FamilyFirstCode(UasStatementMap.Disclosures.BenefitUsageServices);

            // The transport balance goes to the first guide column and the medical balance to the
            // fourth. Columns two, three and five are set to zero, so they always exist for this
            // family.
            AddAmount(guide10401Values, serviceHead, MatrixDisclosureDataTableFactory.Guide10401FieldName,
                ResolveBalance(FamilyFirstCode(UasStatementMap.Disclosures.BenefitTransport), currentYearId, currentAsOfDate, costCenterId, false));
            AddAmount(guide10401Values, serviceHead, MatrixDisclosureDataTableFactory.Guide10402FieldName, 0m);
            AddAmount(guide10401Values, serviceHead, MatrixDisclosureDataTableFactory.Guide10403FieldName, 0m);
            AddAmount(guide10401Values, serviceHead, MatrixDisclosureDataTableFactory.Guide10404FieldName,
                ResolveBalance(FamilyFirstCode(UasStatementMap.Disclosures.BenefitMedical), currentYearId, currentAsOfDate, costCenterId, false));
            AddAmount(guide10401Values, serviceHead, MatrixDisclosureDataTableFactory.Guide10405FieldName, 0m);

            foreach (var f in benefitFamilies)
            {
                var rowFamily = new MatrixDisclosureRow { GuideNo = "", Description = f.Title, SortOrder = ++sort, RowType = MatrixDisclosureDataTableFactory.DetailRowType };
                // Each family row fills the five guide columns from its dictionary, using zero
                // where a field is missing, and skips the total column. The total column is then
                // computed from the five rounded cells.
                foreach (var field in fields.Where(c => c != MatrixDisclosureDataTableFactory.Guide104TotalFieldName))
                {
                    var amountsByField = guide10401Values[f.First];
                    rowFamily.Values[field] = RoundAmount(amountsByField.ContainsKey(field) ? amountsByField[field] : 0m);
                }
                // Worked example: transport 1000 and medical 250 give the services row 1000 in
                // column 01 and 250 in column 04, so its total is 1250.
                rowFamily.Values[MatrixDisclosureDataTableFactory.Guide104TotalFieldName] = RoundAmount(
                    rowFamily.Values[MatrixDisclosureDataTableFactory.Guide10401FieldName].GetValueOrDefault() +
                    rowFamily.Values[MatrixDisclosureDataTableFactory.Guide10402FieldName].GetValueOrDefault() +
                    rowFamily.Values[MatrixDisclosureDataTableFactory.Guide10403FieldName].GetValueOrDefault() +
                    rowFamily.Values[MatrixDisclosureDataTableFactory.Guide10404FieldName].GetValueOrDefault() +
                    rowFamily.Values[MatrixDisclosureDataTableFactory.Guide10405FieldName].GetValueOrDefault());
                rows.Add(rowFamily);
            }
            var total = new MatrixDisclosureRow { GuideNo = "", Description = "الإجمالي", SortOrder = ++sort, RowType = MatrixDisclosureDataTableFactory.TotalRowType, IsBold = true, IsTotal = true };
            foreach (var field in fields)
            {
                // The grand total sums every field, the total column included, over the family
                // rows only. The total row is added after this loop, so it is never counted into
                // itself.
                total.Values[field] = RoundAmount(rows.Sum(r => r.Values[field].GetValueOrDefault()));
            }
            rows.Add(total);
            var table = MatrixDisclosureDataTableFactory.ToDataTable(rows, fields, MatrixDisclosureDataTableFactory.DescriptionColumnName);
            table.ExtendedProperties[""] = "";
            return table;
        }

        /// <summary>
        /// Adds an amount into a nested dictionary, creating the inner dictionary and a zero entry
        /// on first use. Repeated calls for the same code and field therefore accumulate rather
        /// than overwrite.
        /// </summary>
        private void AddAmount(Dictionary<string, Dictionary<string, decimal>> values, string firstCode, string field, decimal amount)
        {
            if (!values.ContainsKey(firstCode)) values[firstCode] = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            if (!values[firstCode].ContainsKey(field)) values[firstCode][field] = 0m;
            values[firstCode][field] += amount;
        }

        /// <summary>
        /// Builds one matrix row with a debit and a credit cell per fiscal year, for at most five
        /// years. Cell keys are YearPrefix + position (1 to 5) + the debit or credit suffix.
        /// </summary>
        private MatrixDisclosureRow BuildMatrixRow(string description, string type, int sort, List<int> years, string[] fields, Func<int, DateTime, decimal> debit, Func<int, DateTime, decimal> credit)
        {
            // Header and total rows are always bold, and only total rows are flagged as totals.
            var row = new MatrixDisclosureRow { Description = description, SortOrder = sort, RowType = type, IsBold = type == MatrixDisclosureDataTableFactory.HeaderRowType || type == MatrixDisclosureDataTableFactory.TotalRowType, IsTotal = type == MatrixDisclosureDataTableFactory.TotalRowType };
            for (int i = 0; i < years.Count && i < 5; i++)
            {
                int n = i + 1;
                // Each year passed in must have a closing date, because .Value is read without a
                // check. That date is passed to both callbacks as the as-of date.
                var date = FindFiscalYearClosingDate(years[i]).Value.Date;
                row.Values[MatrixDisclosureDataTableFactory.YearPrefix + n + MatrixDisclosureDataTableFactory.DebitSuffix] = RoundAmount(debit(years[i], date));
                row.Values[MatrixDisclosureDataTableFactory.YearPrefix + n + MatrixDisclosureDataTableFactory.CreditSuffix] = RoundAmount(credit(years[i], date));
            }
            return row;
        }

        /// <summary>
        /// Picks a column label for a fiscal year. It uses the trimmed stored name if there is one,
        /// otherwise the calendar year of the closing date, otherwise the numeric id.
        /// </summary>
        private string ResolveYearLabel(int fYId)
        {
            var name = GetFiscalYearName(fYId);
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            var f = FindFiscalYearClosingDate(fYId);
            return f.HasValue ? f.Value.Year.ToString() : fYId.ToString();
        }

        /// <summary>
        /// Returns value as a percentage of total, rounded to two decimals, and returns zero when
        /// total is zero so there is no division by zero. Example: 1 of 3 gives 33.33.
        /// </summary>
        private decimal Percentage(decimal value, decimal total)
        {
            if (total == 0m) return 0m;
            // This rounding uses Math.Round's default midpoint-to-even rule, not the
            // away-from-zero rule in RoundAmount.
            return Math.Round(value / total * 100m, 2);
        }

        /// <summary>
        /// Sends a definition to the row builder for its kind, passing both periods and the
        /// manual-previous flag. A null definition gives an empty list, and any kind without its
        /// own case goes to BuildRows.
        /// </summary>
        private List<DisclosureStandardRow> BuildStandardRows(DisclosureDefinition definition, int currentFYId, int? previousFYId, DateTime currentAsOfDate, DateTime? previousAsOfDate, int costCenterId, bool useManualPrevious)
        {
            if (definition == null) return new List<DisclosureStandardRow>();
            switch (definition.Kind)
            {
                case DisclosureReportKind.InventorySchedule:
                    return BuildInventoryRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.ReceivablesSchedule:
                    return BuildReceivablesRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.ReceivablesTotalSchedule:
                    // The receivables and payables total schedules list the child accounts under
                    // the chart's position head. The fixed Arabic total title is used only when
                    // the definition has no name.
                    return BuildAccountRows(UasChartMap.Position.Receivables.First, definition?.Name ?? "إجمالي الذمم المدينة", currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.AgingReceivables:
                    // The aging schedules take only the current period, so previousFYId,
                    // previousAsOfDate and useManualPrevious are not used for them.
                    return BuildAgingRows(false, currentFYId, currentAsOfDate, costCenterId);
                case DisclosureReportKind.PayablesSchedule:
                    return BuildPayablesRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.PayablesTotalSchedule:
                    return BuildAccountRows(UasChartMap.Position.Payables.First, definition?.Name ?? "إجمالي الذمم الدائنة", currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.AgingPayables:
                    return BuildAgingRows(true, currentFYId, currentAsOfDate, costCenterId);
                case DisclosureReportKind.CashSchedule:
                    return BuildCashRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.ProvisionsSchedule:
                    return BuildProvisionRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.DividendsSchedule:
                    return BuildDividendRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.InvestmentsSchedule:
                    return BuildInvestmentRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.LoansSchedule:
                    return BuildLoanRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.SalariesSchedule:
                    return BuildSalaryRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.GoodsSuppliesSchedule:
                    return BuildGoodsSupplyRows(currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.ServicesSchedule:
                    return BuildServiceSupplyRows(currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.SubcontractSchedule:
                    return BuildOtherUseRows(currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.RevenueSchedule:
                    return BuildActivityRevenueRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.OtherRevenueSchedule:
                    return BuildOtherRevenueRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.FixedAssetSchedule:
                // These four asset kinds use plain grouped balance rows here. IntangibleSchedule
                // has no case and falls through to the default builder.
                case DisclosureReportKind.InvestmentPropertySchedule:
                case DisclosureReportKind.LeasedAssetsSchedule:
                case DisclosureReportKind.BiologicalAssetsSchedule:
                    return BuildGroupedRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.CapexSchedule:
                    return BuildCapexRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case DisclosureReportKind.ContraSchedule:
                    return BuildContraRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                default:
                    return BuildRows(definition, currentFYId, previousFYId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
            }
        }

        /// <summary>
        /// Read through the resolver on every access, so it reflects whichever chart standard is
        /// current at call time.
        /// </summary>
        private static bool IsUas2026Chart => ChartStandardResolver.Current == ChartStandard.Uas2026;

        /// <summary>
        /// Returns null for a null family, which lets callers pass optional map entries without
        /// their own checks.
        /// </summary>
        private static string FamilyFirstCode(ChartFamily family)
        {
            return family == null ? null : family.First;
        }

        /// <summary>
        /// Lists each account under headCode with a non-zero balance in either period, then adds a
        /// total row. The total row is always added, even when no account qualifies, in which case
        /// it shows two zeros.
        /// </summary>
        private List<DisclosureStandardRow> BuildAccountRows(string headCode, string title, int currentFYId, int? previousFYId, DateTime currentAsOfDate, DateTime? previousAsOfDate, int costCenterId, bool useManualPrevious)
        {
            var rows = new List<DisclosureStandardRow>();
            int sort = 0;
            decimal currentTotal = 0m, previousTotal = 0m;
            foreach (var line in LoadAccountLines(headCode))
            {
                decimal currentAmount = GetBalanceSheetAmount(line.Code, currentFYId, currentAsOfDate, costCenterId, true, false);
                // Only the previous-period lookup passes useManualPrevious; the current period
                // always passes false there.
                decimal previousAmount = GetBalanceSheetAmount(line.Code, previousFYId, previousAsOfDate, costCenterId, true, useManualPrevious);
                if (currentAmount != 0m || previousAmount != 0m)
                {
                    currentTotal += currentAmount;
                    previousTotal += previousAmount;
                    rows.Add(CreateSectionRow(line.Code, line.Name, ++sort, currentAmount, previousAmount));
                }
            }
            rows.Add(CreateTotalRow(title, ++sort, currentTotal, previousTotal));
            return rows;
        }

        /// <summary>
        /// Returns code and name for accounts whose parent code starts with parentCode, ordered by
        /// code. Because the match is a prefix match, accounts whose parent code only begins with
        /// parentCode are returned as well.
        /// </summary>
        private List<AccountLine> LoadAccountLines(string parentCode)
        {
            var result = new List<AccountLine>();
            string sql = "SELECT AccHead_Code, AccHead_Name FROM qu_accheads WHERE AccHead_Parent LIKE @P5 ORDER BY AccHead_Code";
            var dt = new DataTable();
            // A null parentCode concatenates to just "%", so the pattern then matches every row
            // with a non-null parent code.
            database.GetData(sql, new MySqlParameter[] { new MySqlParameter("@P5", MySqlDbType.VarChar) { Value = parentCode + "%" } }, dt);
            foreach (DataRow row in dt.Rows)
            {
                result.Add(new AccountLine
                {
                    Code = Convert.ToString(row["AccHead_Code"]) ?? "",
                    Name = Convert.ToString(row["AccHead_Name"]) ?? ""
                });
            }
            return result;
        }

        /// <summary>
        /// Reports whether a definition is one of the five asset movement kinds, including
        /// intangibles. Null gives false.
        /// </summary>
        private bool IsAssetSchedule(DisclosureDefinition definition)
        {
            if (definition == null) return false;
            return definition.Kind == DisclosureReportKind.FixedAssetSchedule ||
                   definition.Kind == DisclosureReportKind.InvestmentPropertySchedule ||
                   definition.Kind == DisclosureReportKind.LeasedAssetsSchedule ||
                   definition.Kind == DisclosureReportKind.BiologicalAssetsSchedule ||
                   definition.Kind == DisclosureReportKind.IntangibleSchedule;
        }

        /// <summary>
        /// Builds the movement-schedule spec for a definition, matched by its trimmed upper-case
        /// note code or by its kind. The branches are tested in order and the first match wins, so
        /// a definition whose kind matches an earlier branch gets that spec whatever its code. It
        /// returns null for null or for any other definition.
        /// </summary>
        private AssetScheduleSpec ResolveAssetScheduleSpec(DisclosureDefinition definition)
        {
            if (definition == null) return null;
            string code = (definition.Code ?? "").Trim().ToUpperInvariant();
            if (code == ChartStandardResolver.AssetNoteCodes.FixedAssets || definition.Kind == DisclosureReportKind.FixedAssetSchedule)
            {
                var spec = CreateAssetScheduleSpec(
                    UasStatementMap.Disclosures.PropertyPlantEquipment,
                    ChartStandardResolver.AssetNoteCodes.FixedAssets,
                    "حركة حساب الممتلكات والآلات والمعدات");
                // Only the property, plant and equipment spec adds a row for accumulated
                // depreciation removed on disposals.
                spec.IncludeAccumulatedDecreaseRow = true;
                spec.AccumulatedDecreaseLabel = "مجمع الاستهلاك المتعلق بالاستبعادات";
                spec.AccumulatedOpenLabel = "مجمع الاستهلاك أول الفترة";
                spec.PeriodExpenseLabel = "مصروف الاستهلاك خلال الفترة";
                spec.AccumulatedCloseLabel = "مجمع الاستهلاك آخر الفترة";
                spec.IncludeImpairmentRows = true;
                spec.ImpairmentOpenLabel = "انخفاض القيمة أول الفترة";
                spec.ImpairmentCloseLabel = "انخفاض القيمة آخر الفترة";
                return spec;
            }
            if (code == ChartStandardResolver.AssetNoteCodes.InvestmentProperties || definition.Kind == DisclosureReportKind.InvestmentPropertySchedule)
            {
                var spec = CreateAssetScheduleSpec(
                    UasStatementMap.Disclosures.InvestmentProperty,
                    ChartStandardResolver.AssetNoteCodes.InvestmentProperties,
                    "حركة حساب الاستثمارات العقارية");
                spec.IncludeAccumulatedDecreaseRow = false;
                spec.AccumulatedOpenLabel = "مجمع الاستهلاك أول الفترة";
                spec.PeriodExpenseLabel = "مصروف الاستهلاك خلال الفترة";
                spec.AccumulatedCloseLabel = "مجمع الاستهلاك آخر الفترة";
                spec.IncludeImpairmentRows = true;
                spec.ImpairmentOpenLabel = "الخسائر المتراكمة أول الفترة";
                spec.ImpairmentCloseLabel = "الخسائر المتراكمة آخر الفترة";
                return spec;
            }
            if (code == ChartStandardResolver.AssetNoteCodes.RightOfUseAssets || definition.Kind == DisclosureReportKind.LeasedAssetsSchedule)
            {
                var spec = CreateAssetScheduleSpec(
                    UasStatementMap.Disclosures.LeasedAssets,
                    ChartStandardResolver.AssetNoteCodes.RightOfUseAssets,
                    "حركة حساب الأصول المؤجرة (حق الاستخدام)");
                spec.IncludeAccumulatedDecreaseRow = false;
                spec.AccumulatedOpenLabel = "مجمع الاستهلاك أول الفترة";
                spec.PeriodExpenseLabel = "مصروف الاستهلاك خلال الفترة";
                spec.AccumulatedCloseLabel = "مجمع الاستهلاك آخر الفترة";
                spec.IncludeImpairmentRows = true;
                // For leased assets the opening and closing impairment rows carry the same label.
                spec.ImpairmentOpenLabel = "الخسائر المتراكمة في القيمة";
                spec.ImpairmentCloseLabel = "الخسائر المتراكمة في القيمة";
                return spec;
            }
            if (code == ChartStandardResolver.AssetNoteCodes.BiologicalAssets || definition.Kind == DisclosureReportKind.BiologicalAssetsSchedule)
            {
                var spec = CreateAssetScheduleSpec(
                    UasStatementMap.Disclosures.BiologicalAssets,
                    ChartStandardResolver.AssetNoteCodes.BiologicalAssets,
                    "حركة حساب الموجودات البيولوجية");
                spec.IncludeAccumulatedDecreaseRow = false;
                spec.AccumulatedOpenLabel = "تكاليف الإنتاج أول الفترة";
                spec.PeriodExpenseLabel = "تكاليف الإنتاج خلال الفترة";
                spec.AccumulatedCloseLabel = "تكاليف الإنتاج آخر الفترة";
                spec.IncludeImpairmentRows = true;
                // Biological assets are the only spec that turns on
                // UseCumulativeExpenseAsAccumulated. Its accumulated labels refer to production
                // costs, and its impairment labels carry the accumulated depreciation wording
                // instead.
                spec.UseCumulativeExpenseAsAccumulated = true;
                spec.ImpairmentOpenLabel = "الاستهلاك المجمع أول الفترة";
                spec.ImpairmentCloseLabel = "الاستهلاك المجمع آخر الفترة";
                return spec;
            }
            if (code == ChartStandardResolver.AssetNoteCodes.IntangibleAssets || definition.Kind == DisclosureReportKind.IntangibleSchedule)
            {
                var spec = CreateAssetScheduleSpec(
                    UasStatementMap.Disclosures.IntangibleAssets,
                    ChartStandardResolver.AssetNoteCodes.IntangibleAssets,
                    "حركة حساب الموجودات غير الملموسة");
                spec.IncludeAccumulatedDecreaseRow = false;
                spec.AccumulatedOpenLabel = "الإطفاء المجمع أول الفترة";
                spec.PeriodExpenseLabel = "مصروف الإطفاء خلال الفترة";
                spec.AccumulatedCloseLabel = "الإطفاء المجمع آخر الفترة";
                // Intangible assets get amortisation wording and no impairment rows.
                spec.IncludeImpairmentRows = false;
                spec.UseCumulativeExpenseAsAccumulated = false;
                return spec;
            }
            return null;
        }

        /// <summary>
        /// Copies one statement-map asset schedule into a spec: the total header, the root
        /// accumulated, impairment and depreciation codes, and one AllocationField per active
        /// column.
        /// </summary>
        private static AssetScheduleSpec CreateAssetScheduleSpec(UasStatementMap.Disclosures.AssetSchedule schedule, string code, string reportTitle)
        {
            var spec = new AssetScheduleSpec
            {
                Code = code,
                ReportTitle = reportTitle,
                TotalFieldName = schedule.TotalFieldName,
                TotalHeaderCode = schedule.TotalCode,
                TotalHeaderName = schedule.Total.Title,
                RootAccumulatedCode = FamilyFirstCode(schedule.RootAccumulated),
                RootImpairmentCode = FamilyFirstCode(schedule.RootImpairment),
                RootDepExpenseCode = FamilyFirstCode(schedule.RootDepreciation)
            };
            foreach (var column in schedule.ActiveColumns)
            {
                spec.Columns.Add(new AllocationField
                {
                    FieldName = column.FieldName,
                    HeaderCode = column.Code,
                    HeaderName = column.HeaderName,
                    // Aggregate rows are totals from already-calculated columns, never a second ledger.
                    GrossCode = column.IsAggregate ? null : column.Code,
                    AccumulatedCode = FamilyFirstCode(column.Accumulated),
                    DepExpenseCode = FamilyFirstCode(column.Depreciation),
                    ChildFieldNames = column.Children.Where(c => c.IsActive).Select(c => c.FieldName).ToList(),
                    NonDepreciable = column.NonDepreciable,
                    AllowResidualAccumulated = column.ResidualAccumulated,
                    AllowResidualDepreciation = column.ResidualDepreciation,
                    AllowImpairmentAllocation = column.AllowImpairmentAllocation
                });
            }
            return spec;
        }

        /// <summary>
        /// Creates an asset movement row. Header, total and subtotal rows are always bold, and a
        /// total row type always sets IsTotal. When totalField is given, that cell and
        /// CurrentAmount are set to forcedTotal, or else to the sum of the values.
        /// </summary>
        private AssetDisclosureRow CreateAssetRow(int sortOrder, string type, string description, int level, bool bold, Dictionary<string, decimal> values = null, string totalField = null, decimal? forcedTotal = null, bool isTotal = false)
        {
            var row = new AssetDisclosureRow
            {
                GuideNo = "",
                Description = description ?? "",
                DisplayDescription = description ?? "",
                Level = level,
                SortOrder = sortOrder,
                RowType = type ?? MatrixDisclosureDataTableFactory.DetailRowType,
                IsBold = bold || type == MatrixDisclosureDataTableFactory.HeaderRowType || type == MatrixDisclosureDataTableFactory.TotalRowType || type == MatrixDisclosureDataTableFactory.SubtotalRowType,
                IsTotal = isTotal || type == MatrixDisclosureDataTableFactory.TotalRowType
            };
            if (values != null)
            {
                // The individual amounts are copied as they are; only the total cell is rounded.
                foreach (var kv in values) row.Amounts[kv.Key] = kv.Value;
            }
            if (!string.IsNullOrWhiteSpace(totalField))
            {
                // Example: values of 10.005 and 5 with no forced total give 15.005, which is
                // rounded to 15.01 in both the total cell and CurrentAmount.
                decimal val = forcedTotal.HasValue ? forcedTotal.Value : (values == null ? 0m : values.Values.Sum());
                row.Amounts[totalField] = RoundAmount(val);
                row.CurrentAmount = RoundAmount(val);
            }
            return row;
        }

        /// <summary>
        /// Sums the entries for the given keys, skipping blank or missing keys, and rounds the
        /// result. Null inputs give zero.
        /// </summary>
        private decimal SumAccountCodes(Dictionary<string, decimal> values, IEnumerable<string> codes)
        {
            if (values == null || codes == null) return 0m;
            decimal sum = 0m;
            foreach (var c in codes)
            {
                if (!string.IsNullOrWhiteSpace(c) && values.ContainsKey(c)) sum += values[c];
            }
            return RoundAmount(sum);
        }

        /// <summary>
        /// Sums the values under each column's field name, skipping aggregate columns so that their
        /// already-summed amounts are not counted a second time.
        /// </summary>
        private decimal SumAccountCodes(Dictionary<string, decimal> values, IEnumerable<AllocationField> columns)
        {
            if (values == null || columns == null) return 0m;
            decimal sum = 0m;
            foreach (var c in columns)
            {
                if (c != null && !c.IsAggregate && values.ContainsKey(c.FieldName))
                    sum += values[c.FieldName];
            }
            return RoundAmount(sum);
        }

        /// <summary>
        /// Returns the net debit-minus-credit of posted entries for every account whose code starts
        /// with accountCode, up to the end of asOfDate. Closing-register entries are excluded, and
        /// a blank code returns zero without a query.
        /// </summary>
        private decimal QueryAccountBalance(string accountCode, DateTime asOfDate, int costCenterId = 0)
        {
            if (string.IsNullOrWhiteSpace(accountCode)) return 0m;
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@P3", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter("@P4", MySqlDbType.Int32) { Value = _closingRegHeadType },
                new MySqlParameter("@P5", MySqlDbType.VarChar) { Value = accountCode + "%" }
            };
            // The cost-center filter may add its own parameters to this list before the list is
            // turned into an array, so it must run before the query executes.
            string costCenterFilter = BuildCostCenterFilter(costCenterId, parameters, "qu_entrytrans");
            string sql = "SELECT COALESCE(SUM(ET_TrsDebit - ET_TrsCredit), 0) FROM qu_entrytrans LEFT JOIN qu_accheads ON AccHead_ID = ET_AccHeadID WHERE COALESCE(AccHead_Code, '') LIKE @P5 AND ET_TrsDate < @P3 AND ET_RegHeadType <> @P4" + costCenterFilter + PostedEntriesSqlFilter.Clause("qu_entrytrans");
            object result = database.ExecuteScalar(sql, parameters.ToArray());
            // COALESCE already turns an empty sum into zero; the null and DBNull check covers a
            // scalar call that returns nothing.
            if (result != null && result != DBNull.Value) return Convert.ToDecimal(result);
            return 0m;
        }

        /// <summary>
        /// Rounds to two decimals with midpoints going away from zero: 2.345 becomes 2.35 and
        /// -2.345 becomes -2.35.
        /// </summary>
        private decimal RoundAmount(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Adds one row per column group, with the summed balance of its accounts in each period,
        /// and then a total row. Unlike BuildAccountRows, zero groups still get a row, and the row
        /// key is the group's account codes joined with "|".
        /// </summary>
        private List<DisclosureStandardRow> BuildGroupedRows(DisclosureDefinition definition, int currentFYId, int? previousFYId, DateTime currentAsOfDate, DateTime? previousAsOfDate, int costCenterId, bool useManualPrevious)
        {
            int sortOrder = 0;
            var rows = new List<DisclosureStandardRow>();
            decimal currentTotal = 0m, previousTotal = 0m;
            // A null ColumnGroups list is treated as empty, which gives just a zero total row.
            foreach (var group in definition.ColumnGroups ?? new List<ScheduleColumnGroup>())
            {
                decimal currentAmount = SumAccountAmounts(group.AccountCodes, code => GetBalanceSheetAmount(code, currentFYId, currentAsOfDate, costCenterId, true, false));
                decimal previousAmount = SumAccountAmounts(group.AccountCodes, code => GetBalanceSheetAmount(code, previousFYId, previousAsOfDate, costCenterId, true, useManualPrevious));
                currentTotal += currentAmount;
                previousTotal += previousAmount;
                rows.Add(CreateSectionRow(string.Join("|", (group.AccountCodes ?? new List<string>()).ToArray()), group.GroupName, ++sortOrder, currentAmount, previousAmount));
            }
            // The total row uses the definition's name, or the Arabic total label when the name is
            // null.
            rows.Add(CreateTotalRow(definition.Name ?? "الإجمالي", ++sortOrder, currentTotal, previousTotal));
            return rows;
        }
    }
}
