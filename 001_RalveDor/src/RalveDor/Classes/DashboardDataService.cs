/*
 * Builds the numbers behind a store-accounting dashboard: a store lookup list, summary cards with
 * period-over-period change, overview charts, and a full financial-statements object. Ledger
 * figures come from two helpers that sum journal lines for a list of account codes up to a date:
 * SumPrefixMovement returns debit minus credit, and SumPrefixBalance returns credit minus debit.
 * LoadFinancialStatements finds the fiscal year for the filter and then fills one DTO through a
 * fixed chain of Apply steps, where later steps read figures written by earlier ones. Problems are
 * recorded in a failure set on the result instead of being thrown, so a partial dashboard can
 * still be shown; only cancellation and uncaught query errors escape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using RalveDor.AppClasses.Accounts.Chart;
using App;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        private const string ServiceName = "DashboardDataService";
        /// <summary>
        /// Static, so it is shared by every instance. It is set on the first balance-sheet template
        /// failure so that only the first failure in a run of failures is logged, and it is cleared
        /// after the next successful template load.
        /// </summary>
        private static bool _officialBsTotalsFailed;
        private MelroliaInvoiceKinds.GiftSellingPricePair _giftPair;
        private const int OpeningRegHeadType = 1;
        public const string CostFlagColumn = "__IsCost";
        public const string ProfitFlagColumn = "__IsProfit";

        private static string[] BalanceSheetCashPrefixes()
        {
            // A null from the repository becomes an empty array, so callers never need a null
            // check and SumPrefixMovement returns 0 for it without querying.
            return CashFlowRuleRepository.GetBalanceSheetCashPrefixes() ?? new string[0];
        }

        private static string JoinedCashPrefixes()
        {
            // Sorting with ordinal comparison keeps the note text identical no matter what order
            // the repository returns the codes in.
            return string.Join(" و ", BalanceSheetCashPrefixes().OrderBy(code => code, StringComparer.Ordinal));
        }

        public List<DashboardLookupDto> LoadStores(CancellationToken token)
        {
            // Cancellation is checked only once, before the query; a running query is not
            // interrupted by the token.
            token.ThrowIfCancellationRequested();
            List<DashboardLookupDto> list = new List<DashboardLookupDto>();
            using (DatabaseAccess db = new DatabaseAccess())
            {
                DataTable dt = db.GetData(DatabaseAccess.qry_TheStores_View);
                foreach (DataRow row in dt.Rows)
                {
                    // One lookup entry is added per row of the stores view, in the view's row
                    // order, with no filtering or de-duplication.
                    list.Add(new DashboardLookupDto
                    {
                        Id = ToInt32(row[DatabaseAccess.f_Store_Id]),
                        Name = Convert.ToString(row[DatabaseAccess.f_Store_Title])
                    });
                }
            }
            return list;
        }

        public DashboardSummaryDto LoadSummary(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // In this method only BuildPositionTotals writes to this set, and only when no valid
            // fiscal year is found.
            MelroliaCardFailureSet failures = new MelroliaCardFailureSet();
            decimal sales = GetNetSalesTotal(filter);
            decimal expenses = GetCostOfSalesTotal(filter);
            decimal costOfGoodsSold = GetNonGiftSalesTotal(filter);
            // Gross profit subtracts the GetNonGiftSalesTotal figure, and net profit then
            // subtracts the GetCostOfSalesTotal figure held in expenses. For example, sales 1000,
            // a non-gift total of 600 and a cost-of-sales total of 150 give a gross of 400 and a
            // net of 250.
            decimal grossProfit = sales - costOfGoodsSold;
            decimal netProfit = grossProfit - expenses;

            // The same three totals are recomputed for the period returned by
            // GetPreviousPeriodFilter, so each card can show a change percent against it.
            var prev = GetPreviousPeriodFilter(filter);
            decimal prevSales = GetNetSalesTotal(prev);
            decimal prevExpenses = GetCostOfSalesTotal(prev);
            decimal prevGrossProfit = prevSales - GetNonGiftSalesTotal(prev);
            decimal prevNetProfit = prevGrossProfit - prevExpenses;

            DashboardDataService.FiscalYearInfo fiscalYear = FindFiscalYear(filter);
            // When the fiscal year id is not positive, these totals stay at their defaults and a
            // failure is added instead.
            DashboardDataService.BalancePositionTotals assets = BuildPositionTotals(filter, fiscalYear, failures);

            return new DashboardSummaryDto
            {
                Failures = failures,
                FiscalYearId = fiscalYear.FiscalYearId,
                FiscalYearName = fiscalYear.FiscalYearName,
                AsOfDate = filter.DateTo.Date,
                Sales = sales,
                Expenses = expenses,
                GrossProfit = grossProfit,
                NetProfit = netProfit,
                SalesChangePercent = CalculateChangePercent(sales, prevSales),
                ExpensesChangePercent = CalculateChangePercent(expenses, prevExpenses),
                GrossProfitChangePercent = CalculateChangePercent(grossProfit, prevGrossProfit),
                NetProfitChangePercent = CalculateChangePercent(netProfit, prevNetProfit),
                CashAndEquivalents = assets.CashAndEquivalents,
                Receivables = assets.Receivables,
                Payables = assets.Payables,
                InventoryValue = assets.InventoryValue
            };
        }

        public DashboardOverviewDto LoadOverview(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Each chart comes from its own helper, with the number passed as its size limit. The
            // token is not checked again between charts.
            return new DashboardOverviewDto
            {
                CashFlow = GetItemSalesChart(filter, 12),
                RevenueExpenseProfit = GetPostedEntriesChart(filter, 14),
                SalesByCategory = GetSalesMoneyChart(filter, 8),
                DailyTrend = GetNetSalesChart(filter, 12),
                SlowItems = GetSalesQuantityChart(filter, false, 7),
                InventoryDetails = GetInventoryChart(filter, 8),
                UsersActivity = GetPeriodPoints(filter, 7),
                ProfitAnalysis = GetSummaryPoints(filter),
                InventoryMix = GetStockBalancePoints(filter, 8)
            };
        }

        public DashboardFinancialDto LoadFinancialStatements(DashboardFilterDto filter, CancellationToken token)
        {
            // The token is checked between the two stages only, so a stage that has already
            // started runs to completion.
            token.ThrowIfCancellationRequested();
            FiscalYearInfo fiscalYear = FindFiscalYear(filter);
            token.ThrowIfCancellationRequested();
            DashboardFinancialDto result = BuildFinancialDto(filter, fiscalYear);
            token.ThrowIfCancellationRequested();
            return result;
        }

        private DashboardFinancialDto BuildFinancialDto(DashboardFilterDto filter, FiscalYearInfo fiscalYear)
        {
            // Both dates are truncated to midnight, and the as-of date is the end of the filter
            // range.
            DashboardFinancialDto dto = new DashboardFinancialDto
            {
                CompanyName = GetCurrencyCode(),
                CurrencyName = GetCurrencyName(),
                FiscalYearId = fiscalYear.FiscalYearId,
                FiscalYearName = fiscalYear.FiscalYearName,
                DateFrom = filter.DateFrom.Date,
                DateTo = filter.DateTo.Date,
                AsOfDate = filter.DateTo.Date,
                ReportBasis = "مالی"
            };

            // Without a valid fiscal year, no ledger query is run. The DTO gets one failure and
            // one zero-amount placeholder row, and it is returned early.
            if (fiscalYear.FiscalYearId <= 0)
            {
                dto.Failures.Add("Dashboard.FinancialStatements", "سال مالی فعال صحیح انتخاب نشده است", "لطفا سال مالی صحیح را معرفی کنید");
                dto.Rows.Add(new DashboardFinancialRowDto
                {
                    Statement = "وضعیت مالی",
                    ItemName = "ارزش دفاتر",
                    Amount = 0M,
                    SourceNote = "استخراج شده از نسبت‌های مالی تاریخ متن"
                });
                return dto;
            }

            // The order matters. ApplyBalanceSheet computes the equity ratio from its own totals,
            // and ApplyChartsAndRows reads revenue, profit, margin, asset, liability and inventory
            // figures written by the three steps before it.
            this.ApplyIncomeSnapshot(dto, filter, fiscalYear);
            this.ApplyBalanceSheet(dto, filter, fiscalYear);
            this.ApplyInventory(dto, filter, fiscalYear);
            this.ApplyChartsAndRows(dto, filter, fiscalYear);

            return dto;
        }

        private DashboardDataService.BalancePositionTotals BuildPositionTotals(DashboardFilterDto filter, FiscalYearInfo fiscalYear, MelroliaCardFailureSet failures)
        {
            DashboardDataService.BalancePositionTotals result = new DashboardDataService.BalancePositionTotals();
            // This matches the guard in BuildFinancialDto. A null failure set is allowed here, in
            // which case the missing fiscal year is reported only through the zero totals.
            if (fiscalYear.FiscalYearId <= 0)
            {
                if (failures != null)
                    failures.Add("Dashboard.HomeCard", "سال مالی فعال صحیح انتخاب نشده است", $"سال مالی فعال صحیح انتخاب نشده است، تاریخ {filter.DateTo.Date.ToString("yyyy/MM/dd")} با اطمینان کامل در هیچ سال مالی دفترداری نمی‌شود");
                return result;
            }

            // Cash, receivables and payables are all debit-minus-credit sums up to DateTo.
            // Payables, being credit-side accounts, will normally come out negative here.
            result.CashAndEquivalents = SumPrefixMovement(fiscalYear.FiscalYearId, filter.DateTo.Date, null, BalanceSheetCashPrefixes());
            result.Receivables = SumPrefixMovement(fiscalYear.FiscalYearId, filter.DateTo.Date, null, UasChartMap.Position.Receivables.Prefixes);
            result.Payables = SumPrefixMovement(fiscalYear.FiscalYearId, filter.DateTo.Date, null, UasChartMap.Position.Payables.Prefixes);
            // Inventory uses the ledger first and falls back to an invoice-based estimate when the
            // ledger sum is zero.
            result.InventoryValue = GetInventoryValue(filter, fiscalYear);

            return result;
        }

        private void ApplyIncomeSnapshot(DashboardFinancialDto dto, DashboardFilterDto filter, FiscalYearInfo fiscalYear)
        {
            // The snapshot is built from the fiscal year id and DateTo only; DateFrom of the
            // filter is not passed.
            DashboardFinancialSnapshot snapshot = new DashboardFinancialConsistencyService(7).BuildIncomeSnapshot(fiscalYear.FiscalYearId, filter.DateTo.Date, MelroliaCostCenterScope.Enforce(0, null));
            dto.Revenue = snapshot.Revenue;
            dto.CostOfGoodsSold = snapshot.CostOfSales;
            dto.OperatingExpenses = snapshot.OperatingExpense;
            dto.OtherExpenses = snapshot.OtherExpense;
            dto.IncomeTax = snapshot.IncomeTax;
            dto.NetProfitBeforeTax = snapshot.NetProfitBeforeTax;
            dto.NetProfit = snapshot.NetProfitAfterTax;
            // Gross profit is recomputed here rather than taken from the snapshot. NetProfitMargin
            // is nullable, and ApplyChartsAndRows later checks whether it has a value.
            dto.GrossProfit = ToRoundedDecimal(dto.Revenue - dto.CostOfGoodsSold);
            dto.NetProfitMargin = AnalyticsRatio.Percent(dto.NetProfit, dto.Revenue);
        }

        /// <summary>
        /// Looks up a key in a key/value table whose columns are named either "Key"/"Value" or
        /// "___key"/"___val". It returns 0 when the table is null or empty, when either column is
        /// missing, or when the key is not found.
        /// </summary>
        private static decimal LookupRowAmount(DataTable dt, string key)
        {
            if (dt == null || dt.Rows.Count == 0)
                return 0M;

            string keyCol = dt.Columns.Contains("Key") ? "Key" : dt.Columns.Contains("___key") ? "___key" : null;
            string valCol = dt.Columns.Contains("Value") ? "Value" : dt.Columns.Contains("___val") ? "___val" : null;
            if (keyCol == null || valCol == null)
                return 0M;

            foreach (DataRow row in dt.Rows)
            {
                // Keys are compared as text, ignoring case, and the first matching row wins.
                if (!string.Equals(Convert.ToString(row[keyCol]), key, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A DBNull value gives 0. Other values are rounded to 2 places away from zero, so
                // 12.345 becomes 12.35 and -12.345 becomes -12.35.
                return row[valCol] == DBNull.Value
                    ? 0M
                    : Math.Round(Convert.ToDecimal(row[valCol]), 2, MidpointRounding.AwayFromZero);
            }

            return 0M;
        }

        private void ApplyBalanceSheet(DashboardFinancialDto dto, DashboardFilterDto filter, FiscalYearInfo fiscalYear)
        {
            DateTime dateTo = filter.DateTo.Date;
            bool hasOfficialSnapshot = false;
            // The holder is passed by reference to the extended-value readers below, so they all
            // read the same template table.
            BalanceSheetHolder template = new BalanceSheetHolder();
            try
            {
                template.Table = new RalveDor.AppReports.Accounts.BalanceSheetComparisonService(new DatabaseAccess(), 7).GetFinancialPositionTemplateComparison(fiscalYear.FiscalYearId, MelroliaCostCenterScope.Enforce(0, null), dateTo, null, 0, false, true, true, RalveDor.AppReports.Accounts.BalanceSheetThirdColumnMode.Auto, true);
                // The interim profit adjustment is applied only when the template actually
                // returned rows.
                if (template.Table != null && template.Table.Rows.Count > 0)
                {
                    string profitNote;
                    decimal? currentYearNetProfit = RalveDor.AppReports.Common.MelroliaInterimBalanceSheet.GetIncomeStatementProfit(fiscalYear.FiscalYearId, dateTo, 0, out profitNote);
                    RalveDor.AppReports.Common.MelroliaInterimBalanceSheet.ApplyCurrentPeriod(template.Table, currentYearNetProfit, profitNote);

                    // The warning is added only when the table carries this extended property, the
                    // property is a bool, and its value is true.
                    if (template.Table.ExtendedProperties.ContainsKey("MelroliaHasInterimBalance") && template.Table.ExtendedProperties["MelroliaHasInterimBalance"] is bool flag && flag)
                        dto.Failures.Add("Dashboard.FinancialStatements", "این ترازنامه موقتی است", "حساب‌های سررسید سال مالی پس از تاریخ دوشنبه 05/03/1405 وجود ندارند. برای ایجاد حسابداری سال مالی جدید توجه داشته باشید. " + (string.IsNullOrWhiteSpace(profitNote) ? "مانده سود (زیان) از حساب علمکرد تخمین زده شد" : "مانده سود (زیان) از حساب علمکرد " + profitNote + " تخمین زده شد"));
                }

                // All four totals are taken from the template first. If the snapshot turns out to
                // be incomplete, the fallback block further down overwrites them.
                dto.TotalAssets = GetExtendedDecimal("ARD", ref template);
                dto.Liabilities = GetExtendedDecimal("BED", ref template);
                dto.Equity = GetExtendedDecimal("CRA", ref template);
                dto.CashAndEquivalents = GetExtendedDecimal("CASH", ref template);

                // The official snapshot counts only when all three of assets, liabilities and
                // equity are present. Cash alone does not qualify it.
                hasOfficialSnapshot = HasExtendedValue("ARD", ref template) && HasExtendedValue("BED", ref template) && HasExtendedValue("CRA", ref template);
                if (!hasOfficialSnapshot)
                    dto.Failures.Add("Dashboard.FinancialStatements", "مجموع ترازنامه قابل کنترل نیست", "نماینده تایید مجموع دارایی‌ها و بدهی و حقوق صاحبان سهام در قالب ترازنامه در دسترس نیست");

                // A success re-arms logging, so the next failure after this one is logged again.
                _officialBsTotalsFailed = false;
            }
            catch (Exception ex)
            {
                // Only the first failure of a consecutive run is logged, but every failing call
                // still adds a failure entry to the DTO.
                if (!_officialBsTotalsFailed)
                {
                    _officialBsTotalsFailed = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "DashboardDataService.A(DashboardFinancialDto, DashboardFilterDto, FiscalYearContext)", null, "تاریخ مقصد", "اطلاعاتی که باید برای تایید جمع دارایی و بدهی با ارزش حقوق صاحبان به ترازنامه ثبت شده از سمت سطح برنامه ارائه نشده است، لطفا مجددا تلاش نمایید", null, null, null, MelroliaErrorSeverity.Error);
                }
                dto.Failures.Add("Dashboard.FinancialStatements", "مجموع ترازنامه قابل کنترل نیست", MelroliaErrorHandling.ToUserFriendlyMessage(ex, "امکان تایید مجموع دارایی‌ها و بدهی و حقوق صاحبان سهام در قالب ترازنامه وجود ندارد", MelroliaErrorCategory.Reporting));
            }

            // These five figures always come from ledger prefix sums, whether or not the official
            // snapshot succeeded.
            dto.NonCurrentAssets = SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, UasChartMap.Position.DashboardNonCurrentAssets.Prefixes);
            dto.CurrentAssets = SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, UasChartMap.Position.CurrentAssets.Prefixes);
            dto.OtherLiabilities = SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, UasChartMap.Position.DashboardOtherLiabilities.Prefixes);
            dto.Receivables = SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, UasChartMap.Position.Receivables.Prefixes);
            dto.Payables = SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, UasChartMap.Position.Payables.Prefixes);

            // The fallback keeps every figure ledger-based. Total assets are the two asset groups
            // added together, liabilities and equity are credit-minus-debit balances of the "2"
            // and "3" code roots, and cash uses the cash prefixes.
            if (!hasOfficialSnapshot)
            {
                dto.TotalAssets = ToRoundedDecimal(dto.NonCurrentAssets + dto.CurrentAssets);
                dto.Liabilities = SumPrefixBalance(fiscalYear.FiscalYearId, dateTo, null, new[] { "2" });
                // Only off-balance codes beginning with "201" are taken out of liabilities. If
                // there are none, no extra query runs.
                string[] offBalanceStoreRegisterCodes = UasChartMap.Position.OffBalanceRoots2026.Prefixes.Where(code => code.StartsWith("201")).ToArray();
                // Their debit-minus-credit movement is subtracted. For example, liabilities of
                // 5000 and a movement of -300 give 5000 - (-300) = 5300.
                if (offBalanceStoreRegisterCodes.Length > 0)
                    dto.Liabilities = ToRoundedDecimal(dto.Liabilities - SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, offBalanceStoreRegisterCodes));
                dto.Equity = SumPrefixBalance(fiscalYear.FiscalYearId, dateTo, null, new[] { "3" });
                dto.CashAndEquivalents = SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, BalanceSheetCashPrefixes());
            }

            decimal? cashbookCash;
            // The connection is opened only for the cashbook lookup and is disposed right after
            // it.
            using (DatabaseAccess db = new DatabaseAccess())
                cashbookCash = CashCrossCheckHelper.GetLedgerCashSafe(db, fiscalYear.FiscalYearId, dateTo, 0);
            // A non-null cashbook figure replaces cash from either source, whether that was the
            // template or the fallback.
            if (cashbookCash.HasValue)
                dto.CashAndEquivalents = ToRoundedDecimal(cashbookCash.Value);

            // This comes last because Equity and TotalAssets are final only at this point.
            dto.EquityToAssetsRatio = AnalyticsRatio.Percent(dto.Equity, dto.TotalAssets);
        }

        private void ApplyInventory(DashboardFinancialDto dto, DashboardFilterDto filter, FiscalYearInfo fiscalYear)
        {
            // Inventory value, quantity balance and item count are read independently of the
            // balance-sheet figures.
            dto.InventoryValue = GetInventoryValue(filter, fiscalYear);
            dto.TotalQuantities = GetInventoryBalance(filter);
            dto.ItemsCount = GetRecordCount();
        }

        private void ApplyChartsAndRows(DashboardFinancialDto dto, DashboardFilterDto filter, FiscalYearInfo fiscalYear)
        {
            // Chart values use absolute amounts so that bars are never negative. The signs are
            // kept in the Rows list, and the net profit label switches on the sign instead.
            dto.IncomeBreakdown = new List<DashboardChartPointDto>
            {
                new DashboardChartPointDto { Label = "درآمد", Value = Math.Abs(dto.Revenue) },
                new DashboardChartPointDto { Label = "بهای‌تمام‌شده", Value = Math.Abs(dto.CostOfGoodsSold), IsCostFigure = true },
                new DashboardChartPointDto { Label = "مخارج", Value = Math.Abs(dto.OperatingExpenses) },
                new DashboardChartPointDto { Label = "سایر هزینه‌ها", Value = Math.Abs(dto.OtherExpenses) },
                new DashboardChartPointDto { Label = dto.NetProfit >= 0M ? "سود خالص" : "زیان خالص", Value = Math.Abs(dto.NetProfit), IsProfitFigure = true }
            };
            dto.FinancialPositionBreakdown = new List<DashboardChartPointDto>
            {
                new DashboardChartPointDto { Label = "دارایی‌های غیرجاری", Value = Math.Abs(dto.NonCurrentAssets) },
                new DashboardChartPointDto { Label = "دارایی‌های جاری", Value = Math.Abs(dto.CurrentAssets) },
                new DashboardChartPointDto { Label = "بدهی‌ها", Value = Math.Abs(dto.Liabilities) },
                new DashboardChartPointDto { Label = "حقوق صاحبان سهام", Value = Math.Abs(dto.Equity) }
            };
            // The trend covers up to 12 months, counting back from the newest month that has
            // invoices.
            dto.Trend = BuildTrendPoints(filter, fiscalYear, 12);
            // Nullable ratios pass through AnalyticsRatio.ChartValue. The cash ratio is cash over
            // total assets, both after the cashbook override.
            dto.Ratios = new List<DashboardChartPointDto>
            {
                new DashboardChartPointDto { Label = "حاشیه سود خالص", Value = AnalyticsRatio.ChartValue(dto.NetProfitMargin), IsProfitFigure = true },
                new DashboardChartPointDto { Label = "نسبت حقوق صاحبان سهام", Value = AnalyticsRatio.ChartValue(dto.EquityToAssetsRatio) },
                new DashboardChartPointDto { Label = "نسبت وجه نقد", Value = AnalyticsRatio.ChartValue(AnalyticsRatio.Percent(dto.CashAndEquivalents, dto.TotalAssets)) }
            };
            // This replaces any earlier Rows list, including the placeholder row. The item names
            // of the two total rows are matched by text in AddRegulatoryDeferralRows, so changing
            // them stops the deferral rows from being inserted.
            dto.Rows = new List<DashboardFinancialRowDto>
            {
                new DashboardFinancialRowDto { Statement = "صورت سود و زیان", ItemName = "خالص فروش", Amount = dto.Revenue, SourceNote = "استخراج شده از نسبت‌های مالی" },
                new DashboardFinancialRowDto { Statement = "صورت سود و زیان", ItemName = "بهای‌تمام‌شده", Amount = dto.CostOfGoodsSold, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.CostOfSalesNote.Join(" و "), IsCostFigure = true },
                new DashboardFinancialRowDto { Statement = "صورت سود و زیان", ItemName = "سود ناخالص", Amount = dto.GrossProfit, SourceNote = "محاسبه خودکار خالص فروش منهای بهای‌تمام‌شده", IsProfitFigure = true },
                new DashboardFinancialRowDto { Statement = "صورت سود و زیان", ItemName = "مخارج عملیاتی", Amount = dto.OperatingExpenses, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.CostOfSalesNote.First + " و " + UasChartMap.Position.OtherExpensesNote.First },
                new DashboardFinancialRowDto { Statement = "صورت سود و زیان", ItemName = "سایر هزینه‌ها", Amount = dto.OtherExpenses, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.OtherExpensesNote.Join(" و ") },
                new DashboardFinancialRowDto { Statement = "صورت سود و زیان", ItemName = dto.NetProfit >= 0M ? "سود خالص" : "زیان خالص", Amount = dto.NetProfit, SourceNote = "محاسبه خودکار سود ناخالص منهای مخارج عملیاتی و سایر هزینه‌ها", IsProfitFigure = true },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "وجه نقد", Amount = dto.CashAndEquivalents, SourceNote = "استخراج موجودی واقعی حسابهای " + JoinedCashPrefixes() + " از نسبت‌های مالی" },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "دریافتنی‌های تجاری", Amount = dto.Receivables, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.Receivables.Join(" و ") },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "پرداختنی‌های تجاری", Amount = dto.Payables, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.Payables.Join(" و ") },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "دارایی‌های غیرجاری", Amount = dto.NonCurrentAssets, SourceNote = UasChartMap.Position.HomeNonCurrentAssets.Join(" و ") },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "دارایی‌های جاری", Amount = dto.CurrentAssets, SourceNote = UasChartMap.Position.CurrentAssets.Join(" و ") },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "جمع دارایی‌ها", Amount = dto.TotalAssets, SourceNote = "محاسبه خودکار دارایی‌زا و دارایی دارای بیعازه از نسبت‌های مالی" },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "جمع بدهی‌ها", Amount = dto.Liabilities, SourceNote = "استخراج شده از نسبت و جمع بدهی و بدهی‌های بیعازه از نسبت‌های مالی" },
                new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "حقوق صاحبان سهام", Amount = dto.Equity, SourceNote = "استخراج شده از نسبت‌های مالی سرمایه و اندوخته و سود/زیان انباشته" },
                new DashboardFinancialRowDto { Statement = "ارزش دفاتر", ItemName = "ارزش موجودی کالا", Amount = dto.InventoryValue, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.Inventory.Join(" و ") },
                new DashboardFinancialRowDto { Statement = "ارزش دفاتر", ItemName = "تعداد", Amount = dto.TotalQuantities, SourceNote = "استخراج شده از ورود و خروج ثبت شده در فاکتورها" },
                new DashboardFinancialRowDto { Statement = "ارزش دفاتر", ItemName = "تعداد اقلام", Amount = dto.ItemsCount, SourceNote = "تعداد مجزای کالاهایی که عملکرد استفاده داشته‌اند" },
                new DashboardFinancialRowDto { Statement = "نسبت‌های مالی", ItemName = "حاشیه سود خالص", Amount = AnalyticsRatio.ChartValue(dto.NetProfitMargin), SourceNote = dto.NetProfitMargin.HasValue ? "محاسبه خودکار سود (زیان) خالص سال جاری تقسیم بر خالص فروش" : "فروش خالص موجود نیست" },
                new DashboardFinancialRowDto { Statement = "نسبت‌های مالی", ItemName = "حقوق صاحبان سهام", Amount = AnalyticsRatio.ChartValue(dto.EquityToAssetsRatio), SourceNote = dto.EquityToAssetsRatio.HasValue ? "محاسبه خودکار سرمایه و اندوخته و سود/زیان انباشته تقسیم بر جمع دارایی" : "جمع دارایی تعیین نشده است" }
            };

            // This must run after Rows is assigned, because it inserts rows relative to the total
            // rows.
            this.AddRegulatoryDeferralRows(dto, filter, fiscalYear);
        }

        private void AddRegulatoryDeferralRows(DashboardFinancialDto dto, DashboardFilterDto filter, FiscalYearInfo fiscalYear)
        {
            try
            {
                string[] debitDeferralCodes = UasChartMap.Position.RegulatoryDeferralDebit.Prefixes;
                string[] creditDeferralCodes = UasChartMap.Position.RegulatoryDeferralCredit.Prefixes;
                // It returns without a query when there is no row list or when both code lists are
                // empty.
                if (dto.Rows == null || (debitDeferralCodes.Length == 0 && creditDeferralCodes.Length == 0))
                    return;

                DateTime dateTo = filter.DateTo.Date;
                // An empty code list gives 0 directly. A zero amount adds no row.
                decimal debitDeferralAmount = debitDeferralCodes.Length == 0 ? 0M : SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, debitDeferralCodes);
                decimal creditDeferralAmount = creditDeferralCodes.Length == 0 ? 0M : SumPrefixMovement(fiscalYear.FiscalYearId, dateTo, null, creditDeferralCodes);
                int totalAssetIndex = dto.Rows.FindIndex(r => string.Equals(r.ItemName, "جمع دارایی‌ها", StringComparison.OrdinalIgnoreCase));
                int totalLiabilityIndex = dto.Rows.FindIndex(r => string.Equals(r.ItemName, "جمع بدهی‌ها", StringComparison.OrdinalIgnoreCase));

                // The liability-side row is inserted first. The assets-total row sits earlier in
                // the list, so inserting after the liabilities total leaves totalAssetIndex still
                // valid for the second insert.
                if (creditDeferralAmount != 0M && totalLiabilityIndex >= 0)
                    dto.Rows.Insert(totalLiabilityIndex + 1, new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = UasChartMap.Position.RegulatoryDeferralCredit.Title, Amount = creditDeferralAmount, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.RegulatoryDeferralCredit.Join(" و ") + " - نمایش جدا و خارج از جمع بدهی‌ها" });
                // When a total row is missing, FindIndex returns -1 and that side's deferral row
                // is skipped.
                if (debitDeferralAmount != 0M && totalAssetIndex >= 0)
                    dto.Rows.Insert(totalAssetIndex + 1, new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = UasChartMap.Position.RegulatoryDeferralDebit.Title, Amount = debitDeferralAmount, SourceNote = "استخراج شده از نسبت‌های مالی " + UasChartMap.Position.RegulatoryDeferralDebit.Join(" و ") + " - نمایش جدا و خارج از جمع دارایی‌ها" });
            }
            catch (Exception ex)
            {
                // Unlike the balance-sheet path, this logs on every failure. It also adds a
                // failure and appends a zero placeholder row at the end of Rows.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "DashboardDataService.C(DashboardFinancialDto, DashboardFilterDto, FiscalYearContext)", null, "تاریخ مقصد", "نمایده اطلاعات نسبت‌های مالی در دسترس نیست، لطفا مجددا تلاش نمایید", null, null, null, MelroliaErrorSeverity.Error);
                dto.Failures.Add("Dashboard.FinancialStatementSummaries", "خلاصه نسبت‌های مالی خالص مشتقه تولید نشد", MelroliaErrorHandling.ToUserFriendlyMessage(ex, "خلاصه نسبت‌های مالی قابل محاسبه نیست", MelroliaErrorCategory.Reporting));
                if (dto.Rows != null)
                    dto.Rows.Add(new DashboardFinancialRowDto { Statement = "صورت وضعیت مالی", ItemName = "آرم کانبان خالص مشتقه", Amount = 0M, SourceNote = "خلاصه‌سازی از تاریخ تاریخ" });
            }
        }

        private List<DashboardChartPointDto> BuildTrendPoints(DashboardFilterDto filter, DashboardDataService.FiscalYearInfo fiscalYear, int monthsCount)
        {
            // Parameters come from BuildFiscalYearParameters; @Param2 in the query is expected
            // among them as the exclusive upper date bound.
            List<MySqlParameter> parameters = this.BuildFiscalYearParameters(filter, fiscalYear).ToList();
            string invoiceDateExpression = this.BuildPeriodSelect(filter, "INV");
            string invoiceDateCast = this.BuildPeriodJoin(filter, "INV");
            // Invoice lines are grouped by the first day of their invoice month. Sales add line
            // totals whose head type passes the condition built from "2,4" plus a ledger header
            // clause, and expenses add line totals with head types 3 or 5. Months that have no
            // invoice lines do not appear at all.
            string sql =
                "SELECT DATE_FORMAT(DATE(" + invoiceDateExpression + "), '%Y-%m-01') AS `TheDate`, " +
                "SUM(CASE WHEN TITR.HeadType=" + MelroliaInvoiceKinds.ExcludeGiftSellingPricePair("2,4", GiftPair) + LedgerBalanceSql.HeaderClause("TITR.HId", LedgerBalanceSql.LedgerScope.Activity) +
                " THEN ITLR.Total ELSE 0 END) AS `Sales`, " +
                "SUM(CASE WHEN TITR.HeadType IN (3,5) THEN ITLR.Total ELSE 0 END) AS `Expenses` " +
                "FROM `invoicehead` AS INV " +
                "INNER JOIN `invoiceditems` AS ITLR ON ITLR.HId=INV.IHID " +
                "INNER JOIN `titr` AS TITR ON TITR.HID=INV.Irt " +
                "WHERE " + invoiceDateCast + " IS NOT NULL AND " + invoiceDateCast + " < @Param2 " +
                "GROUP BY `TheDate` " +
                "ORDER BY `TheDate` DESC " +
                "LIMIT " + this.ClampPageSize(monthsCount).ToString();

            // ReverseRows turns the newest-first result into chronological order for the chart.
            // Column 1 (Sales) becomes Value and column 2 (Expenses) becomes Value2.
            return ReverseRows(this.QueryTable(sql, parameters)).AsEnumerable().Select(row => new DashboardChartPointDto
            {
                Label = GetShortDateTimePersian(Convert.ToString(row[0])),
                Value = ToRoundedDecimal(row[1]),
                Value2 = ToRoundedDecimal(row[2])
            }).ToList();
        }

        /// <summary>
        /// Sums debit minus credit over journal lines whose account code matches the given list,
        /// bounded by the cost-center/date parameters, an account-balance lower-bound clause and a
        /// position-ledger header clause. For example, debits of 1200 and credits of 450 give 750.
        /// </summary>
        private decimal SumPrefixMovement(int fiscalYearId, DateTime dateTo, int? finalizedHeaderId, string[] prefixes)
        {
            // Null or empty code lists give 0 without touching the database.
            if (prefixes == null || prefixes.Length == 0)
                return 0M;

            List<MySqlParameter> baseParameters = BuildCostCenterParameters(fiscalYearId, dateTo, finalizedHeaderId).ToList();
            string whereClause = BuildNamedInClause("ATRL1.ATCode", prefixes, baseParameters, "AccCode");
            // COALESCE makes a query with no matching lines return 0 instead of NULL. The LEFT
            // JOIN keeps lines whose header row is missing.
            string sql =
                "SELECT COALESCE(SUM(ATRL1.BedRD- ATRL1.BesRD),0) FROM `atrl1` AS ATRL1 LEFT JOIN `atrl` AS ATRL ON ATRL.Id=ATRL1.HId " +
                "WHERE (" + whereClause + ")" + AccountBalanceAnchorSql.LowerBoundClause("ATRL.ArDate", "ATRL1.HId") + LedgerBalanceSql.HeaderClause("ATRL.Irt", LedgerBalanceSql.LedgerScope.Position);
            return ToRoundedDecimal(QueryScalarDecimal(sql, baseParameters));
        }

        /// <summary>
        /// Builds the same query as SumPrefixMovement but with the sign reversed (credit minus
        /// debit), so credit-side roots such as liabilities and equity come out positive. For
        /// example, debits of 450 and credits of 1200 give 750.
        /// </summary>
        private decimal SumPrefixBalance(int fiscalYearId, DateTime dateTo, int? finalizedHeaderId, string[] prefixes)
        {
            if (prefixes == null || prefixes.Length == 0)
                return 0M;

            List<MySqlParameter> baseParameters = BuildCostCenterParameters(fiscalYearId, dateTo, finalizedHeaderId).ToList();
            // The code condition here is built by BuildIndexedParameterList as VarChar parameters,
            // rather than by the named IN clause used in SumPrefixMovement.
            string whereClause = BuildIndexedParameterList("ATRL1.ATCode", prefixes, MySqlDbType.VarChar, baseParameters);
            string sql =
                "SELECT COALESCE(SUM(ATRL1.BesRD- ATRL1.BedRD),0) FROM `atrl1` AS ATRL1 LEFT JOIN `atrl` AS ATRL ON ATRL.Id=ATRL1.HId " +
                "WHERE (" + whereClause + ")" + AccountBalanceAnchorSql.LowerBoundClause("ATRL.ArDate", "ATRL1.HId") + LedgerBalanceSql.HeaderClause("ATRL.Irt", LedgerBalanceSql.LedgerScope.Position);
            return ToRoundedDecimal(QueryScalarDecimal(sql, baseParameters));
        }

        private decimal GetInventoryValue(DashboardFilterDto filter, DashboardDataService.FiscalYearInfo fiscalYear)
        {
            decimal value = SumPrefixMovement(fiscalYear.FiscalYearId, filter.DateTo.Date, null, UasChartMap.Position.Inventory.Prefixes);
            // A ledger inventory sum of exactly zero is treated the same as having no ledger data,
            // and the invoice-based estimate is used instead.
            if (value != 0M)
                return value;

            List<MySqlParameter> parameters = new List<MySqlParameter>();
            // Adding one day and comparing with "<" includes every invoice dated on DateTo itself.
            parameters.Add(new MySqlParameter("Param2", filter.DateTo.Date.AddDays(1)));
            // A null store parameter makes the "@Store IS NULL" branch true, so invoices from all
            // stores are counted.
            parameters.Add(new MySqlParameter("Store", filter.StoreId.HasValue ? (object)filter.StoreId.Value : DBNull.Value));

            // Only lines with positive quantity that affect stock are counted. Each line
            // contributes its quantity times Total/IQty, so 4 units with a total of 200 contribute
            // 4 × 50 = 200.
            string sql =
                "SELECT COALESCE(SUM(ITLR.IQty * CASE WHEN ITLR.IQty>0 THEN ITLR.Total/ITLR.IQty ELSE ITLR.BuyPrice END),0) " +
                "FROM `invoicehead` AS INV INNER JOIN `invoiceditems` AS ITLR ON INV.IHID=ITLR.HId INNER JOIN titr AS TITR ON TITR.HID=INV.Irt WHERE INV.IDate < @Param2 AND (@Store IS NULL OR INV.StorageID=@Store) AND ITLR.IQty>0 AND " + InventoryBalanceSql.AffectsStockClause(null);

            return ToRoundedDecimal(QueryScalarDecimal(sql, parameters));
        }
    }
}
