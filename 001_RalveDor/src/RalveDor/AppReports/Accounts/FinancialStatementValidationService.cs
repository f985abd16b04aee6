/*
 * Checks the prepared tables of four financial statements (financial position, income statement,
 * equity changes and cash flow) and records the outcome on each table. Each public Apply method
 * takes its figures from two places. Some come from keyed flags, counts and amounts in the table's
 * ExtendedProperties. Others come from rows found by code, row kind or balance type. It tests
 * differences through ReconciliationTolerance and collects coded issues at Ok, Info, Warning or
 * Danger severity, in the order the checks run. ApplyIssues then writes the highest severity, a
 * success flag, the joined messages and the joined codes back into ExtendedProperties under keys
 * shared by all four methods, so a later Apply call on the same table overwrites an earlier
 * result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;
namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Has no instance fields and every helper is static, so one instance can validate any number
    /// of tables in turn.
    /// </summary>
    public sealed class FinancialStatementValidationService
    {
        /// <summary>
        /// Reads ReconciliationTolerance.Base on every access, so each check uses the value current
        /// at the time it runs.
        /// </summary>
        private static decimal Tolerance => ReconciliationTolerance.Base;
        /// <summary>
        /// Every amount check in this class goes through this test, so changing it changes them
        /// all.
        /// </summary>
        private static bool NotEqual(decimal left) => !ReconciliationTolerance.Within(left, Tolerance);

        /// <summary>
        /// Most inputs here are ExtendedProperties entries read through Sum, Count and HasNonZero.
        /// These return 0 or false for absent keys, so missing metadata shows up as a zero amount
        /// or an unset flag rather than an exception.
        /// </summary>
        public void ApplyFinancialPositionValidation(DataTable table)
        {
            var issues = new List<FinancialStatementValidationIssue>();
            // A null table returns before ApplyIssues, so nothing is written anywhere.
            if (table == null)
            {
                return;
            }

            // TA and TLE are single stored values read under the row-kind keys, not totals over
            // rows. The two-argument Sum only converts one ExtendedProperties entry.
            decimal TA = Sum(table, SecondaryArabicFinancialReport.RowKinds.Assets);
            decimal TLE = Sum(table, SecondaryArabicFinancialReport.RowKinds.Equity);
            if (NotEqual(TA))
            {
                // Example: WorkingFinancing absent, PreferredShares true and DepreciationExpenses
                // absent gives !false && (false || true), which is true, so the working-financing
                // message is chosen.
                bool workingIgnored = !HasNonZero(table, "WorkingFinancing") && (!HasNonZero(table, "PreferredShares") || !HasNonZero(table, "DepreciationExpenses"));
                issues.Add(Issue("BALANCE_SHEET", workingIgnored
                    ? string.Format(AppMessages.FinValidationBalanceWorkingNotAdded, TA)
                    : string.Format(AppMessages.FinValidationBalanceMismatch, TA)));
            }

            // The same amount is shown in either case. Only the closing text depends on whether
            // the ProfitLoss entry is set.
            if (NotEqual(TLE))
            {
                issues.Add(Issue("BALANCE_SHEET_DIFF",
                    HasNonZero(table, SecondaryArabicFinancialReport.RowKinds.ProfitLoss)
                        ? AppMessages.FinValidationDiffInclProfitNew + MelroliaMoneyPrint.FormatBase(TLE) + AppMessages.FinValidationSecondaryReadMapping
                        : AppMessages.FinValidationDiffInclProfitNew + MelroliaMoneyPrint.FormatBase(TLE) + AppMessages.FinValidationDiffPrimaryNote));
            }

            // The ProfitLoss entry serves as both flag and amount. HasNonZero uses
            // Convert.ToBoolean, which is true for any nonzero number, and Sum then reads the same
            // entry as a decimal.
            if (HasNonZero(table, SecondaryArabicFinancialReport.RowKinds.ProfitLoss))
            {
                decimal sdiff = Sum(table, SecondaryArabicFinancialReport.RowKinds.ProfitLoss);
                if (NotEqual(sdiff))
                {
                    issues.Add(Issue("SECONDARY_PL_DIFF", AppMessages.FinValidationSecondaryReadMapping + MelroliaMoneyPrint.FormatBase(sdiff) + AppMessages.FinValidationSecondaryImproveMapping));
                }
            }

            // A missing, malformed or out-of-range count reads as 0 and skips the warning. The
            // code list is fetched only when the count is positive.
            int dsu = Count(table, "DierySarfatUnmappedCount");
            if (dsu > 0)
            {
                string warn = Convert.ToString(table.ExtendedProperties["DierySarfatUnmappedCodes"]) ?? "";
                issues.Add(Warn("DIERY_SARFAT_UNMAPPED", string.Format(AppMessages.FinValidationDierySarfatUnmapped, dsu, warn)));
            }

            int pccMissing = Count(table, "PccBindingsMissingCount");
            if (pccMissing > 0)
            {
                string miss = Convert.ToString(table.ExtendedProperties["PccBindingsMissingCodes"]) ?? "";
                issues.Add(Warn("PCC_BINDINGS_MISSING", string.Format(AppMessages.FinValidationPccBindingsMissing, pccMissing, miss) + AppMessages.FinValidationAddPccManual));
            }

            // One Info entry covers all four amounts. Sales and returns are always printed, while
            // purchases and costs are printed only when nonzero and are otherwise replaced by
            // FinValidationEmpty.
            decimal procurementAssetsSales = Sum(table, "ProcurementAssetsSalesSum");
            decimal procurementAssetsPurchases = Sum(table, "ProcurementAssetsPurchasesSum");
            decimal procurementAssetsReturns = Sum(table, "ProcurementAssetsReturnsSum");
            decimal procurementAssetsCosts = Sum(table, "ProcurementAssetsCostsSum");
            if (procurementAssetsSales != 0 || procurementAssetsPurchases != 0 || procurementAssetsReturns != 0 || procurementAssetsCosts != 0)
            {
                issues.Add(Info("PROCUREMENT_ASSETS_IMBALANCE",
                    AppMessages.FinValidationProcurementImbalance + procurementAssetsSales.ToString(AppMessages.FinCurrencyFormat)
                    + (procurementAssetsPurchases != 0 ? AppMessages.FinSalesPrefix + procurementAssetsPurchases.ToString(AppMessages.FinCurrencyFormat) + AppMessages.FinValidationSecondaryReadMapping : AppMessages.FinValidationEmpty)
                    + AppMessages.FinPurchPreSuffix + procurementAssetsReturns.ToString(AppMessages.FinCurrencyFormat)
                    + (procurementAssetsCosts != 0 ? AppMessages.FinSalesPrefix + procurementAssetsCosts.ToString(AppMessages.FinCurrencyFormat) + AppMessages.FinValidationSecondaryReadMapping : AppMessages.FinValidationEmpty)
                    + AppMessages.FinValidationProcurementClose2));
            }

            // The message embeds the UnclassifiedMovements entry as text, and its ending depends
            // on the ProfitLoss flag.
            if (HasNonZero(table, "MarketingLiabilityExcluded"))
            {
                issues.Add(Info("MARKETING_LIABILITY_EXCLUDED", AppMessages.FinValidationMarketingLiabilityExcluded + Convert.ToString(table.ExtendedProperties["UnclassifiedMovements"]) + AppMessages.FinValidationMarketingLiabilityAmount + MelroliaMoneyPrint.FormatBase(Sum(table, "MarketingLiabilityExcludedAmount")) + (HasNonZero(table, SecondaryArabicFinancialReport.RowKinds.ProfitLoss) ? AppMessages.FinValidationNot441Ok : AppMessages.FinValidationNon441Gets)));
            }

            // The blocking flag and the plain UnclassifiedMovements flag are tested independently.
            // With both set, the list gets a Danger entry and an Info entry quoting the same
            // movement text.
            if (HasNonZero(table, "UnclassifiedMovementsBlocking"))
            {
                issues.Add(Issue("MOVEMENTS_UNCLASSIFIED", AppMessages.FinValidationMovementsUnclassified + Convert.ToString(table.ExtendedProperties["UnclassifiedMovements"]) + AppMessages.FinValidationMovementsUnclassifiedFix));
            }

            if (HasNonZero(table, "UnclassifiedMovements"))
            {
                issues.Add(Info("REVENUES_OR_EXPENSES_UNCLASSIFIED", AppMessages.FinValidationRevOrExpenseUnclassified + Convert.ToString(table.ExtendedProperties["UnclassifiedMovements"]) + AppMessages.FinValidationRevOrExpenseAddParam));
            }

            // Unclassified accounts only warn, whereas unmapped accounts below are Danger and make
            // the result unsuccessful.
            int unclassifiedAccounts = Count(table, "UnclassifiedAccountsCount");
            if (unclassifiedAccounts > 0)
            {
                string unclassifiedCodes = Convert.ToString(table.ExtendedProperties["UnclassifiedAccountsCodes"]) ?? "";
                issues.Add(Warn("ACCOUNTS_UNCLASSIFIED", string.Format(AppMessages.FinValidationAccountsUnclassified, unclassifiedAccounts, unclassifiedCodes)));
            }

            int unmappedAccounts = Count(table, "UnmappedAccountsCount");
            if (unmappedAccounts > 0)
            {
                string unmappedCodes = Convert.ToString(table.ExtendedProperties["UnmappedAccountsCodes"]) ?? "";
                // The code list and its wrapping text are appended only when the stored codes are
                // not blank.
                issues.Add(Issue("ACCOUNTS_UNMAPPED", string.Format(AppMessages.FinValidationAccountsUnmapped, unmappedAccounts)
                    + (string.IsNullOrWhiteSpace(unmappedCodes) ? "" : AppMessages.FinValidationAccountsUnmappedCodes + unmappedCodes + AppMessages.FinValidationSecondaryReadMapping)));
            }

            // The standard is read at call time, so this check runs only while the Uas2026 chart
            // standard is current.
            if (ChartStandardResolver.Current == ChartStandard.Uas2026)
            {
                decimal asc = Sum(table, "ExpenseAccruedUnbalancedAmount");
                if (NotEqual(asc))
                {
                    issues.Add(Issue("EXPENSE_ACCRUED_UNBALANCED", string.Format(AppMessages.FinValidationExpenseAccruedUnbalanced, asc)));
                }
            }

            decimal allocationDiscount = Sum(table, "AllocationSalesDiscountAmount");
            if (NotEqual(allocationDiscount))
            {
                issues.Add(Warn("ALLOCATION_DISC_CONFLICT", string.Format(AppMessages.FinValidationAllocationDiscountConflict, allocationDiscount)));
            }

            // Added whenever the ProfitLoss flag is set, so such a table never receives the Ok
            // entry, even when no other check fired.
            if (HasNonZero(table, SecondaryArabicFinancialReport.RowKinds.ProfitLoss))
            {
                issues.Add(Info("PL_REVENUES_ASSIGNED", AppMessages.FinValidationPlRevenuesAssigned));
            }

            // The count goes through HasNonZero, so an integer 3 reads as true. A string "3" makes
            // Convert.ToBoolean throw and is treated as false.
            if (HasNonZero(table, "FixedAssetAccountingMappingMissingCount"))
            {
                string faCodes = Convert.ToString(table.ExtendedProperties["FixedAssetAccountingMappingMissingCodes"]) ?? "";
                issues.Add(Issue("FA_ACCOUNTING_MAPPING_MISSING", AppMessages.FinValidationFaAccMappingMissing
                    + (string.IsNullOrWhiteSpace(faCodes) ? AppMessages.FinValidationSecondaryReadMapping : AppMessages.FinValidationFaAccMappingJournal + faCodes + AppMessages.FinValidationCodesClose)));
            }

            // The Ok entry is added only when no check produced anything, which keeps the success
            // entry out of lists that already carry findings.
            if (issues.Count == 0)
            {
                issues.Add(Ok(AppMessages.FinValidationOkCode, AppMessages.FinValidationOkMsg));
            }

            ApplyIssues(table, AppCustomSettings.FinancialStatementValidationSummaryColumn, issues);
        }

        /// <summary>
        /// Lines are found by matching the code column (ActivityCode, else Code) against a line
        /// key. The amount is read from the ActivityName column.
        /// </summary>
        public void ApplyIncomeStatementValidation(DataTable table)
        {
            var issues = new List<FinancialStatementValidationIssue>();
            if (table == null)
            {
                return;
            }

            const string Key = "ActivityName";
            bool foundRev = TryGetLineValue(table, "RevenueNetSales", Key, out var revenue);
            bool foundExp = TryGetLineValue(table, "ExpenseSalesSalaryTotal", Key, out var expense);
            bool foundPl = TryGetLineValue(table, "NetIncomeBeforeReservesTax", Key, out var operatingProfit);
            // All three lines must exist; otherwise only an Info entry is added and the statement
            // can still succeed. Example: revenue 1000 and expense -600 give 400, which is
            // compared with the NetIncomeBeforeReservesTax value.
            if (foundRev && foundExp && foundPl)
            {
                decimal diff = ReconciliationTolerance.Difference(operatingProfit, revenue + expense);
                if (NotEqual(diff))
                {
                    issues.Add(Issue("PL_OP_PROFIT", string.Format(AppMessages.FinValidationOpProfitMismatch, diff)));
                }
            }
            else
            {
                issues.Add(Info("PL_LINES_MISSING", AppMessages.FinValidationPlLinesMissing));
            }

            // Tests against Base directly instead of NotEqual. Example: an
            // ExpenseAdminIncomeNetTotal of 500 with ExpenseSalesSalaryTotal of 0 warns whenever
            // 500 exceeds Base.
            if (TryGetLineValue(table, "ExpenseAdminIncomeNetTotal", Key, out var expCalc)
                && TryGetLineValue(table, "ExpenseSalesSalaryTotal", Key, out var expenseSalesCalc)
                && expenseSalesCalc <= 0m && expCalc > ReconciliationTolerance.Base)
            {
                issues.Add(Warn("PL_EXP_NET_DISPLAY", AppMessages.FinValidationExpNetDisplay));
            }

            if (issues.Count == 0)
            {
                issues.Add(Ok("PL_OK", AppMessages.FinValidationPlOkMsg));
            }

            ApplyIssues(table, AppCustomSettings.IncomeStatementValidationSummaryColumn, issues);
        }

        /// <summary>
        /// Picks one of four layouts by which columns exist, and the first match wins. The
        /// adjustment check that follows runs after whichever branch was taken.
        /// </summary>
        public void ApplyEquityChangesValidation(DataTable table)
        {
            var issues = new List<FinancialStatementValidationIssue>();
            if (table == null)
            {
                return;
            }

            // RowKind must be present here because the three-argument Sum reads r["RowKind"], and
            // the DataRow indexer throws for an unknown column.
            if (HasColumns(table, new[] { "BalanceType", "SumBalance", "RowKind" }))
            {
                // These match RowKind against each name exactly, ignoring case, unlike
                // SumGrouped's substring match in the next branch.
                decimal opening = Sum(table, "OpeningTransactionsBalance", "SumBalance");
                decimal currentTransactions = Sum(table, "CurrentPeriodTransactionsSum", "SumBalance");
                decimal visibleFigures = Sum(table, "ClosingBalanceTransactionsColumnTotal", "SumBalance");
                decimal diff = ReconciliationTolerance.Difference(Sum(table, SecondaryArabicFinancialReport.RowKinds.Equity, "SumBalance"),
                    opening + currentTransactions + visibleFigures);
                if (NotEqual(diff))
                {
                    issues.Add(Issue("EQ_PERIOD_ROW", string.Format("فرق مساهمات فترة كشف التغير: {0:N2}", diff)));
                }
            }
            else if (HasColumns(table, new[] { "BalanceType", "SumBalance" }))
            {
                // Without RowKind, rows are grouped by a substring of BalanceType. Flows are every
                // row matching neither label, including rows with an empty BalanceType. Example:
                // opening 1000, flows 200 and -50, and closing 1150 compare 1150 with 1150.
                decimal opening = SumGrouped(table, "OpeningTransactionsBalance", "SumBalance");
                decimal closingBalance = SumGrouped(table, "ClosingBalanceTransactionsColumnTotal", "SumBalance");
                decimal openingFlows = table.AsEnumerable()
                    .Where(r => !Contains(r, "BalanceType", "OpeningTransactionsBalance") && !Contains(r, "BalanceType", "ClosingBalanceTransactionsColumnTotal"))
                    .Sum(r => ToDecimal(r["SumBalance"]));
                decimal diff = ReconciliationTolerance.Difference(closingBalance, opening + openingFlows);
                if (NotEqual(diff))
                {
                    issues.Add(Issue("EQ_PERIOD_ROW", string.Format("فرق مساهمات فترة كشف التغير: {0:N2}", diff)));
                }
            }
            else if (HasColumns(table, new[] { "CurrentBalance", "OpeningBalance" }))
            {
                // Accumulates per row the opening balance minus the current balance and its
                // movement columns, over all rows.
                decimal derivedDifference = 0m;
                foreach (DataRow row in table.Rows)
                {
                    // The optional movement columns go through ToDecimal(row, column), so an
                    // absent column adds 0. The two guaranteed columns are read directly.
                    decimal sumFlows = ToDecimal(row["CurrentBalance"]) + ToDecimal(row, "ContributionCurrent") +
                                       ToDecimal(row, "DrawingsCurrent") + ToDecimal(row, "DividendDistributionCurrent") +
                                       ToDecimal(row, "StatutoryReservesTransferCurrent") + ToDecimal(row, "VoluntaryReservesTransferCurrent") +
                                       ToDecimal(row, "PersonalIncomeTaxCurrent") + ToDecimal(row, "CorrespondingAdjustments");
                    derivedDifference += ToDecimal(row["OpeningBalance"]) - sumFlows;
                }

                // Rounds to cents away from zero before the tolerance test. For example, 0.125
                // becomes 0.13, where the default banker's rounding would give 0.12.
                derivedDifference = Math.Round(derivedDifference, 2, MidpointRounding.AwayFromZero);
                if (NotEqual(derivedDifference))
                {
                    issues.Add(Issue("EQ_MOVEMENTS", string.Format("فرقات مدرجة في معدلات تغيير رأس المال بنسبة {0:N2}", derivedDifference)));
                }
            }
            else
            {
                issues.Add(Info("EQ_LEGACY", AppMessages.FinValidationEqLegacy));
            }

            // Runs only when both the CorrespondingAdjustments and AdjustmentsCurrent entries
            // exist. PersonalIncomeTaxCurrent may be absent, in which case it counts as 0.
            if (table.ExtendedProperties.ContainsKey("CorrespondingAdjustments") && table.ExtendedProperties.ContainsKey("AdjustmentsCurrent"))
            {
                decimal left = Sum(table, "CorrespondingAdjustments");
                decimal right = Sum(table, "PersonalIncomeTaxCurrent");
                decimal middle = Sum(table, "AdjustmentsCurrent");
                decimal diff = ReconciliationTolerance.Difference(middle, left + right);
                if (NotEqual(diff))
                {
                    // The format receives the middle, left and right amounts plus the difference,
                    // in that order.
                    issues.Add(Issue("EQ_ADJ_SUM", string.Format(AppMessages.FinValidationEqAdjSum, middle, left, right, diff)));
                }
            }

            if (issues.Count == 0)
            {
                issues.Add(Ok("EQ_OK", AppMessages.FinValidationEqOkMsg));
            }

            ApplyIssues(table, AppCustomSettings.EquityChangesValidationSummaryColumn, issues);
        }

        /// <summary>
        /// Validates up to three line columns, then the untied cash-flow metadata.
        /// </summary>
        public void ApplyCashFlowValidation(DataTable table)
        {
            var issues = new List<FinancialStatementValidationIssue>();
            if (table == null)
            {
                return;
            }

            if (table.Columns.Contains("Text"))
            {
                ValidateLine(table, "Text", AppMessages.FinLineOperatingActivities, issues);
            }

            // ValidateLine itself returns when the column is missing, so this call needs no outer
            // check.
            ValidateLine(table, "ActivityName", AppMessages.FinLineAssets, issues);
            if (table.Columns.Contains("Label"))
            {
                ValidateLine(table, "Label", AppMessages.FinLineEndPeriodCash, issues);
            }

            bool untiedIn = HasNonZero(table, "CashflowUntiedIncreaseCount");
            decimal untiedInAmt = Sum(table, "CashflowUntiedIncreaseAmount");
            // Either the count flag or an amount outside tolerance triggers the entry. An untied
            // increase only warns, while an untied decrease below is Danger.
            if (untiedIn || NotEqual(untiedInAmt))
            {
                issues.Add(Warn("CF_UNTIED_PLUS", string.Format(AppMessages.FinValidationCfUntiedPlus, untiedInAmt)));
            }

            bool untiedOut = HasNonZero(table, "CashflowUntiedDecreaseCount");
            decimal untiedOutAmt = Sum(table, "CashflowUntiedDecreaseAmount");
            if (untiedOut || NotEqual(untiedOutAmt))
            {
                issues.Add(Issue("CF_UNTIED_MINUS", string.Format(AppMessages.FinValidationCfUntiedMinus, untiedOutAmt)));
            }

            if (issues.Count == 0)
            {
                issues.Add(Ok("CF_OK", AppMessages.FinValidationCfOkMsg));
            }

            ApplyIssues(table, AppCustomSettings.CashFlowValidationSummaryColumn, issues);
        }

        /// <summary>
        /// Reads the rows coded Text, Goal, Current and Accumulated from the column named by
        /// rowKind. If any of them is missing, it adds a Danger entry with the prefix code and
        /// stops. Otherwise it compares Accumulated with the other three, so Text 100, Goal 50 and
        /// Current 25 pass 175 as the sum.
        /// </summary>
        private static void ValidateLine(DataTable table, string rowKind, string label, List<FinancialStatementValidationIssue> issues)
        {
            if (table == null || !table.Columns.Contains(rowKind))
            {
                return;
            }

            bool foundT = TryGetLineValue(table, "Text", rowKind, out var text);
            bool foundG = TryGetLineValue(table, "Goal", rowKind, out var goal);
            bool foundC = TryGetLineValue(table, "Current", rowKind, out var current);
            bool foundA = TryGetLineValue(table, "Accumulated", rowKind, out var accumulated);
            if (!foundT || !foundG || !foundC || !foundA)
            {
                issues.Add(Issue(AppMessages.FinValidationCodePrefix + label, AppMessages.FinValidationColMissingPre + label + AppMessages.FinValidationColMissingPost));
                return;
            }

            decimal diff = ReconciliationTolerance.Difference(accumulated, text + goal + current);
            if (NotEqual(diff))
            {
                // A mismatch uses a "LINE_" code, distinct from the FinValidationCodePrefix code
                // used for missing rows.
                issues.Add(Issue("LINE_" + label, string.Format(AppMessages.FinValidationLineColumnsMismatchFmt, label, diff)));
            }
        }

        /// <summary>
        /// Sets value to 0 whenever it returns false. ActivityCode is preferred over Code, and the
        /// first row whose code matches lineKey case-insensitively is used; later duplicates are
        /// ignored. A found row with an empty or unconvertible cell still returns true with 0.
        /// </summary>
        private static bool TryGetLineValue(DataTable table, string lineKey, string column, out decimal value)
        {
            value = 0m;
            if (table == null || !table.Columns.Contains(column))
            {
                return false;
            }

            string codeCol = table.Columns.Contains("ActivityCode") ? "ActivityCode" : table.Columns.Contains("Code") ? "Code" : string.Empty;
            if (string.IsNullOrEmpty(codeCol))
            {
                return false;
            }

            var row = table.AsEnumerable().FirstOrDefault(r => string.Equals(Convert.ToString(r[codeCol]), lineKey, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                return false;
            }

            value = ToDecimal(row[column]);
            return true;
        }

        /// <summary>
        /// True only when the table is not null and every named column exists.
        /// </summary>
        private static bool HasColumns(DataTable table, params string[] columns) => table != null && columns.All(c => table.Columns.Contains(c));

        /// <summary>
        /// Requires both the RowKind and amount columns, since the row indexer throws for a missing
        /// column.
        /// </summary>
        private static decimal Sum(DataTable table, string rowKind, string amountColumn) => table.AsEnumerable()
            .Where(r => string.Equals(Convert.ToString(r["RowKind"]), rowKind, StringComparison.OrdinalIgnoreCase))
            .Sum(r => ToDecimal(r[amountColumn]));
        /// <summary>
        /// Matches rows whose BalanceType contains the text, so "OpeningTransactionsBalanceAdj"
        /// would also count as an opening row.
        /// </summary>
        private static decimal SumGrouped(DataTable table, string text, string amountColumn) => table.AsEnumerable()
            .Where(r => Contains(r, "BalanceType", text))
            .Sum(r => ToDecimal(r[amountColumn]));

        /// <summary>
        /// Case-insensitive substring test. A missing column gives false, and a null cell is
        /// treated as an empty string. An empty value matches every row that has the column,
        /// because IndexOf of "" is 0.
        /// </summary>
        private static bool Contains(DataRow row, string column, string value)
        {
            if (row == null || !row.Table.Columns.Contains(column))
            {
                return false;
            }

            string s = Convert.ToString(row[column]) ?? "";
            return s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lets optional columns count as 0 instead of throwing on a missing column.
        /// </summary>
        private static decimal ToDecimal(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column))
            {
                return 0m;
            }

            return ToDecimal(row[column]);
        }

        /// <summary>
        /// Null and DBNull become 0, and any conversion failure is swallowed as 0, so "abc"
        /// contributes nothing. Strings are parsed with the current culture.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            try { return Convert.ToDecimal(value); } catch { return 0m; }
        }
        /// <summary>
        /// Reads one ExtendedProperties entry as a decimal, with 0 when the key is absent or not
        /// convertible.
        /// </summary>
        private static decimal Sum(DataTable table, string key)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
            {
                return 0m;
            }
            return ToDecimal(table.ExtendedProperties[key]);
        }
        /// <summary>
        /// Convert.ToInt32 rounds to even, so 2.5 becomes 2. Values beyond the int range or
        /// non-numeric strings throw and are read as 0.
        /// </summary>
        private static int Count(DataTable table, string key)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
            {
                return 0;
            }
            try { return Convert.ToInt32(table.ExtendedProperties[key]); } catch { return 0; }
        }
        /// <summary>
        /// Convert.ToBoolean treats any nonzero number as true and parses "True" or "False"
        /// strings. Other strings throw and are read as false.
        /// </summary>
        private static bool HasNonZero(DataTable table, string key)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
            {
                return false;
            }

            try { return Convert.ToBoolean(table.ExtendedProperties[key]); }
            catch { return false; }
        }
        /// <summary>
        /// The two-argument Issue maps to Danger, the only severity that makes ApplyIssues report
        /// failure.
        /// </summary>
        private static FinancialStatementValidationIssue Ok(string code, string message) => Issue(code, message, FinancialStatementValidationSeverity.Ok);
        private static FinancialStatementValidationIssue Info(string code, string message) => Issue(code, message, FinancialStatementValidationSeverity.Info);
        private static FinancialStatementValidationIssue Warn(string code, string message) => Issue(code, message, FinancialStatementValidationSeverity.Warning);
        private static FinancialStatementValidationIssue Issue(string code, string message) => Issue(code, message, FinancialStatementValidationSeverity.Danger);

        private static FinancialStatementValidationIssue Issue(string code, string message, FinancialStatementValidationSeverity severity) => new FinancialStatementValidationIssue
        {
            Code = code,
            Message = message,
            Severity = severity
        };

        /// <summary>
        /// Writes five entries under shared keys, replacing any earlier result on the table.
        /// Messages are joined by newlines and codes by " | ", so two findings give codes like
        /// "BALANCE_SHEET | ACCOUNTS_UNCLASSIFIED".
        /// </summary>
        private static void ApplyIssues(DataTable table, string metadataPrefix, List<FinancialStatementValidationIssue> issues)
        {
            // Max compares the enum's underlying values, so severity rank follows the declaration
            // order of FinancialStatementValidationSeverity.
            FinancialStatementValidationSeverity max = issues.Count == 0 ? FinancialStatementValidationSeverity.Ok : issues.Max(i => i.Severity);
            table.ExtendedProperties[AppCustomSettings.FinancialStatementValidationResultKey] = metadataPrefix;
            table.ExtendedProperties[AppCustomSettings.FinancialStatementValidationSeverityKey] = max.ToString();
            // Success means no Danger entry, so a table with only Info and Warning entries still
            // counts as successful.
            table.ExtendedProperties[AppCustomSettings.FinancialStatementValidationIsSuccessKey] = max < FinancialStatementValidationSeverity.Danger;
            table.ExtendedProperties[AppCustomSettings.FinancialStatementValidationMessagesKey] = string.Join(Environment.NewLine, issues.Select(i => i.Message));
            table.ExtendedProperties[AppCustomSettings.FinancialStatementValidationResultSetKey] = string.Join(" | ", issues.Select(i => i.Code));
        }
    }
}
