/*
 * Builds a CPA audit working-paper model for one fiscal year. It reads company details and
 * settings, picks the fiscal year, then sums posted journal lines per leaf account into statement
 * totals. Build then runs a fixed chain in which each later step reads totals that earlier steps
 * stored on the model: materiality, structural checks, reconciliation tie-outs, anomalous
 * accounts, companies-law and tax rows, ratios, and finally a summary that counts the verdicts of
 * the rows added before it. The aggregation step also fills instance fields (the leaf list and
 * four running sums) that the structural checks and the anomaly list read later, so concurrent
 * Build calls on one instance would share that state.
 */
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Common
{
    public sealed class CpaAuditWorkingPaperService
    {
        /// <summary>
        /// Single database handle used by every query in this class. It is also handed to
        /// ClosingReadinessService and FinancialStatementsCrossCheckService, so those checks run
        /// against the same connection object.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// Net debit minus credit of every leaf whose code starts with MasterAccounts.Family221.
        /// CPA-06 compares it with _memoLiab29. It is reset to zero at the start of each
        /// aggregation.
        /// </summary>
        private decimal _memoAssets19;
        /// <summary>
        /// Credit-positive sum (credit minus debit) of Root2 leaves that did not already match
        /// Family221. For example, TD 200 and TC 700 give drCr -500, which adds 500 here.
        /// </summary>
        private decimal _memoLiab29;
        /// <summary>
        /// Net debit minus credit of the resolved accumulated-activity posting account and of
        /// Family2651 codes. CPA-04 passes when this is within 1.0 of zero.
        /// </summary>
        private decimal _openingOffset2651;
        /// <summary>
        /// Net debit minus credit of the current-year-activity rule account plus the Family281 and
        /// FamilyLegacyCurrentYearActivity codes. CPA-05 reads it.
        /// </summary>
        private decimal _currentActivity281;

        /// <summary>
        /// One entry per leaf account returned by the aggregation query, including the memo
        /// families. PopulateAnomalousLeafAccounts scans this list after it has been rebuilt.
        /// </summary>
        private List<LeafBalance> _leafBalances = new List<LeafBalance>();

        public CpaAuditWorkingPaperService(DatabaseAccess db = null)
        {
            // A null argument gives the service its own DatabaseAccess, so callers may omit it.
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// A fiscalYearId of zero or less, or an id with no matching row, falls back to the fiscal
        /// year with the latest StartDate. Throws a user-facing InvalidOperationException when no
        /// fiscal year row exists at all.
        /// </summary>
        public CpaAuditWorkingPaperModel Build(int fiscalYearId = 0)
        {
            var model = new CpaAuditWorkingPaperModel();

            var company = new CompanyInfo();
            // Company name and activity come from CompanyInfo.Data_Get. Null values become empty
            // strings before trimming.
            company.Data_Get();
            model.CompanyName = (company.CompanyName ?? string.Empty).Trim();
            model.Activity = (company.Activity ?? string.Empty).Trim();

            // Each setting defaults to empty. The ?. and ?? pair keeps the property non-null even
            // if GetString returns null.
            model.TaxNumber = RalveDor.Models.DaqiqSettingsService.GetString(MelroliaSettingsCatalog.Keys.CPA_COMPANY_TAX_NUMBER, string.Empty)?.Trim() ?? string.Empty;
            model.CommercialRegNo = RalveDor.Models.DaqiqSettingsService.GetString(MelroliaSettingsCatalog.Keys.CPA_COMPANY_COMMERCIAL_REGISTER, string.Empty)?.Trim() ?? string.Empty;
            model.AuditorFirmName = RalveDor.Models.DaqiqSettingsService.GetString(MelroliaSettingsCatalog.Keys.CPA_AUDITOR_FIRM_NAME, string.Empty)?.Trim() ?? string.Empty;
            model.ClientFileCode = RalveDor.Models.DaqiqSettingsService.GetString(MelroliaSettingsCatalog.Keys.CPA_CLIENT_FILE_NO, string.Empty)?.Trim() ?? string.Empty;

            // The currency name and decimal count are stored once here. Later steps append the
            // name to note text, for example in the reserve and tax rows.
            model.BaseCurrencyDisplay = global::App.CurrencyFormatter.ResolveDefaultCurrencyName(null);
            model.CurrencyDecimals = MelroliaDecimalPrecision.BaseCurrencyDecimals;

            // When no row is found, LoadFiscalYear returns without touching the model, so
            // FiscalYearId keeps its initial value.
            LoadFiscalYear(fiscalYearId, model);

            // Stops the build before any ledger query runs when the fiscal year id was not set to
            // a positive value.
            if (model.FiscalYearId <= 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذّر تحديد السنة المالية للفترة المختارة."));
            }

            // The order matters. Aggregation sets TotalRevenue, PerformanceMateriality's inputs,
            // and the instance sums. Materiality must precede the anomaly list (which uses
            // PerformanceMateriality) and the tax row (which uses OverallMateriality). The summary
            // must run last.
            AggregateLeafBalancesFromPostedEntries(model);
            ComputeMaterialityMetrics(model);
            PopulateStructuralChecks(model);
            PopulateReconciliationTieOuts(model);
            PopulateAnomalousLeafAccounts(model);
            PopulateCompaniesLawFramework(model);
            PopulateFinancialRatios(model);
            PopulateOverallSummary(model);

            return model;
        }

        /// <summary>
        /// Loads one fiscalyear row into the model's year fields.
        /// </summary>
        private void LoadFiscalYear(int fiscalYearId, CpaAuditWorkingPaperModel model)
        {
            var dt = new DataTable();
            // The lookup by id runs only for a positive id. Otherwise dt stays empty and the
            // fallback query below runs.
            if (fiscalYearId > 0)
            {
                _db.GetData(
                    @"SELECT FiscalYearId,FiscalYearName,`Status`,StartDate,EndDate FROM `fiscalyear` WHERE FiscalYearId=@Id",
                    new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = fiscalYearId } },
                    dt);
            }

            // Also reached when a positive id matches no row. The newest year by StartDate is then
            // used instead.
            if (dt.Rows.Count == 0)
            {
                _db.GetData(
                    @"SELECT FiscalYearId,FiscalYearName,`Status`,StartDate,EndDate
                      FROM `fiscalyear`
                      ORDER BY StartDate DESC
                      LIMIT 1",
                    null,
                    dt);
            }

            // An empty fiscalyear table leaves the model untouched. Build then rejects it.
            if (dt.Rows.Count == 0) return;

            var r = dt.Rows[0];
            model.FiscalYearId = Convert.ToInt32(r["FiscalYearId"]);
            model.FiscalYearName = Convert.ToString(r["FiscalYearName"]) ?? string.Empty;
            // Start and end are truncated to dates. Later queries use FiscalEnd + 1 day as an
            // exclusive upper bound.
            model.FiscalStart = Convert.ToDateTime(r["StartDate"]).Date;
            model.FiscalEnd = Convert.ToDateTime(r["EndDate"]).Date;
            // Any nonzero Status counts as closed. Convert.ToInt32 throws if the column holds
            // non-numeric text or NULL.
            model.IsClosed = Convert.ToInt32(r["Status"]) != 0;
            // The same Status column read as text, so it can be compared with the model's
            // extended-incorporation constant.
            var statusRaw = Convert.ToString(r["Status"]) ?? string.Empty;
            // IncorporationDocRef is read only when the result table has such a column. Otherwise
            // it is an empty string.
            model.IncorporationDocRef = r.Table.Columns.Contains("IncorporationDocRef") ? (Convert.ToString(r["IncorporationDocRef"]) ?? string.Empty).Trim() : string.Empty;
            // Extended when the status text equals the constant (ignoring case) or the span
            // exceeds 366 days. For example, 1 January to 31 March of the next year spans 455 days
            // and is extended, while a calendar year spans 364 or 365 days and is not.
            model.IsExtendedIncorporation = string.Equals(statusRaw, CpaAuditWorkingPaperModel.IncorporationStatusExtended, StringComparison.OrdinalIgnoreCase)
                                          || (model.FiscalEnd - model.FiscalStart).TotalDays > 366.0;
        }

        /// <summary>
        /// Fills _leafBalances, the four instance sums and every statement total on the model from
        /// one grouped query over posted journal lines.
        /// </summary>
        private void AggregateLeafBalancesFromPostedEntries(CpaAuditWorkingPaperModel model)
        {
            // Both the list and the sums are reset so that a second Build on the same instance
            // does not add onto the previous year's figures.
            _leafBalances = new List<LeafBalance>();
            _memoAssets19 = _memoLiab29 = _openingOffset2651 = _currentActivity281 = 0m;

            // The posted-entry filter is spliced into the SQL as text with alias je. The year id
            // and date are passed as parameters.
            var postedCondition = PostedEntriesSqlFilter.Condition("je");
            var dt = new DataTable();
            // Sums debits and credits per leaf account that is not a group, not deleted, and
            // active (a NULL IsActive counts as active). Only entries in the chosen fiscal year
            // dated before the day after FiscalEnd are included, which covers any time of day on
            // FiscalEnd. Inner joins drop accounts with no lines in the year.
            _db.GetData(
                @"SELECT acc.AccountID, acc.AccountCode, acc.AccountName, acc.AccountType, acc.DetailMain,
                         COALESCE(SUM(l.DebitAmount),0) AS TD,
                         COALESCE(SUM(l.CreditAmount),0) AS TC
                  FROM `accounttree` acc
                  INNER JOIN `journalentryline` l ON l.AccountID=acc.AccountID
                  INNER JOIN `journalentry` je ON je.JournalEntryID=l.JournalEntryID
                      AND " + postedCondition + @"
                      AND je.IsDeleted=0
                  WHERE (acc.IsDeleted=0 OR acc.IsDeleted IS NULL)
                    AND COALESCE(acc.IsGroup,0)=0
                    AND COALESCE(acc.IsActive,1)=1
                    AND je.FiscalYearId=@F
                    AND je.EntryDate < @AsOf
                  GROUP BY acc.AccountID, acc.AccountCode, acc.AccountName, acc.AccountType, acc.DetailMain
                  ORDER BY acc.AccountCode",
                new[]
                {
                    new MySqlParameter("@F", MySqlDbType.Int32) { Value = model.FiscalYearId },
                    new MySqlParameter("@AsOf", MySqlDbType.DateTime) { Value = model.FiscalEnd.AddDays(1) }
                },
                dt);

            // Running totals. Assets, equity and reserves are accumulated debit- or
            // credit-positive as noted below and are only clamped and rounded at the end.
            decimal totalAssetsLeaf = 0m, currentAssetsLeaf = 0m, inventory = 0m, cashBanks = 0m;
            decimal totalLiabLeaf = 0m, currentLiabLeaf = 0m;
            decimal equityLeaf = 0m, paidInCapital = 0m, statutoryReserve = 0m, accumulatedActivity = 0m, grossAccumulatedDeficitAccount = 0m;
            decimal totalRevenue = 0m, totalExpenseBeforeTax = 0m, taxRecorded = 0m;

            // Each rule lookup returns 0 when the rule is unresolved or the lookup throws. The
            // matches below then rely on the code prefixes alone.
            var settings = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
            int accumulatedCfAccountId = ResolvePostingRuleAccountSafe(settings, MelroliaPostingSettingKeys.RuleAccumulatedActivityCreditBalance);
            int currentYearActivityPostingRuleId = ResolvePostingRuleAccountSafe(settings, MelroliaPostingSettingKeys.RuleCurrentYearActivity);
            int legalReservePostingRuleId = ResolvePostingRuleAccountSafe(settings, MelroliaPostingSettingKeys.RuleLegalReserve);
            int accumulatedDeficitPostingRuleId = ResolvePostingRuleAccountSafe(settings, MelroliaPostingSettingKeys.RuleRetainedEarningsDeficit);
            int taxPostingRuleId = ResolvePostingRuleAccountSafe(settings, MelroliaPostingSettingKeys.RuleIncomeTax);

            foreach (DataRow r in dt.Rows)
            {
                int accountId = Convert.ToInt32(r["AccountID"]);
                string code = (Convert.ToString(r["AccountCode"]) ?? string.Empty).Trim();
                string name = (Convert.ToString(r["AccountName"]) ?? string.Empty).Trim();
                string accountType = (Convert.ToString(r["AccountType"]) ?? string.Empty).Trim();
                // A NULL DetailMain would make Convert.ToByte throw and stop the build.
                byte dmType = Convert.ToByte(r["DetailMain"]);
                // drCr is the net debit balance. crDr is only the credit total (TC), not a net
                // figure.
                decimal drCr = Convert.ToDecimal(r["TD"]) - Convert.ToDecimal(r["TC"]);
                decimal crDr = Convert.ToDecimal(r["TC"]);

                // For closed years, Family52 and Root4 leaves store their credit total instead of
                // their net. For example, TD 1,000 and TC 1,000 store 1,000 rather than 0. The
                // anomaly checks then read that stored value.
                _leafBalances.Add(new LeafBalance
                {
                    AccountId = accountId,
                    Code = code,
                    Name = name,
                    AccountType = accountType,
                    DmType = dmType,
                    NetDebitMinusCredit = model.IsClosed && (code.StartsWith(MasterAccounts.Family52, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Root4, StringComparison.Ordinal))
                        ? crDr
                        : drCr
                });

                // The prefix tests form a first-match chain. Family221 is tested before Root2, so
                // a code matching both feeds only _memoAssets19. The continue keeps memo accounts
                // out of every statement total.
                if (code.StartsWith(MasterAccounts.Family221, StringComparison.Ordinal))
                {
                    _memoAssets19 += drCr;
                    continue;
                }

                if (code.StartsWith(MasterAccounts.Root2, StringComparison.Ordinal))
                {
                    _memoLiab29 += -drCr;
                    continue;
                }

                // These two sums do not continue. An account counted here still falls through to
                // the asset, equity, liability, revenue or expense classification below.
                if (accountId == accumulatedCfAccountId || code.StartsWith(MasterAccounts.Family2651, StringComparison.Ordinal))
                    _openingOffset2651 += drCr;

                if (accountId == currentYearActivityPostingRuleId
                    || code.StartsWith(MasterAccounts.Family281, StringComparison.Ordinal)
                    || code.StartsWith(MasterAccounts.FamilyLegacyCurrentYearActivity, StringComparison.Ordinal))
                    _currentActivity281 += drCr;

                // Root1 leaves add their net to total assets. The current-asset, inventory and
                // cash subsets are tested independently, so one code can land in more than one of
                // them.
                if (code.StartsWith(MasterAccounts.Root1, StringComparison.Ordinal))
                {
                    totalAssetsLeaf += drCr;
                    if (code.StartsWith(MasterAccounts.Family12, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.FamilyCore1106, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family2212, StringComparison.Ordinal))
                        currentAssetsLeaf += drCr;
                    if (code.StartsWith(MasterAccounts.Family1103, StringComparison.Ordinal))
                        inventory += drCr;
                    // A positive cash or bank balance adds to cashBanks. A negative one is moved
                    // to total and current liabilities as a positive amount. For example, drCr
                    // -300 lowers total assets by 300 and raises both liability totals by 300.
                    if (code.StartsWith(MasterAccounts.Family11, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family1140, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family1120, StringComparison.Ordinal))
                    {
                        if (drCr > 0) cashBanks += drCr;
                        else
                        {
                            totalLiabLeaf += -drCr;
                            currentLiabLeaf += -drCr;
                        }
                    }

                    continue;
                }

                // This root counts toward total assets only, with no current-asset split.
                if (code.StartsWith(MasterAccounts.RootAssetsSecondary, StringComparison.Ordinal))
                {
                    totalAssetsLeaf += drCr;
                    continue;
                }

                // Equity is credit-positive. TD 100 and TC 900 give eq 800.
                if (code.StartsWith(MasterAccounts.Root3, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.RootEquityNumeric, StringComparison.Ordinal))
                {
                    decimal eq = -drCr;
                    equityLeaf += eq;

                    // The capital and reserve subsets are independent tests on the same eq value,
                    // so a code matching both adds to each.
                    if (code.StartsWith(MasterAccounts.Family31, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family3101, StringComparison.Ordinal))
                        paidInCapital += eq;
                    if (accountId == legalReservePostingRuleId || code.StartsWith(MasterAccounts.Family3103, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family32012, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family21211, StringComparison.Ordinal))
                        statutoryReserve += eq;

                    // For retained-earnings codes, a credit balance is counted as surplus, and
                    // otherwise a debit balance is counted as gross deficit. A zero balance adds
                    // to neither.
                    if (code.StartsWith(EquityAccountCodes.RetainedEarningsProfit, StringComparison.Ordinal) || code.StartsWith(EquityAccountCodes.RetainedEarnings, StringComparison.Ordinal))
                    {
                        if (eq > 0) accumulatedActivity += eq;
                        else if (drCr > 0) grossAccumulatedDeficitAccount += drCr;
                    }
                    else if (accountId == accumulatedDeficitPostingRuleId || code.StartsWith(MasterAccounts.Family3315, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.FamilyLegacy3209, StringComparison.Ordinal))
                    {
                        // For the deficit accounts (rule id, Family3315, FamilyLegacy3209) the
                        // preference is reversed: a debit balance goes to the gross deficit first,
                        // and only a credit balance goes to surplus.
                        if (drCr > 0) grossAccumulatedDeficitAccount += drCr;
                        else if (eq > 0) accumulatedActivity += eq;
                    }

                    continue;
                }

                // Family281 leaves under this root feed only _currentActivity281 above and are
                // kept out of the liability totals.
                if (code.StartsWith(MasterAccounts.RootLiabilities, StringComparison.Ordinal))
                {
                    if (!code.StartsWith(MasterAccounts.Family281, StringComparison.Ordinal))
                    {
                        decimal li = -drCr;
                        totalLiabLeaf += li;
                        if (code.StartsWith(MasterAccounts.Family2112, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.Family21241, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.FamilyLegacy211, StringComparison.Ordinal) || code.StartsWith(MasterAccounts.FamilyLegacyFx2116, StringComparison.Ordinal))
                            currentLiabLeaf += li;
                    }

                    continue;
                }

                // In an open year, revenue is credit-positive net: TD 100 and TC 900 give 800. In
                // a closed year, the credit total is used in place of the net.
                if (code.StartsWith(MasterAccounts.Root4, StringComparison.Ordinal))
                {
                    decimal rev = model.IsClosed ? -crDr : -drCr;
                    totalRevenue += rev;
                    continue;
                }

                // Expenses split into tax (the tax rule account or Family5201) and expenses before
                // tax. In closed years, the credit total replaces the net.
                if (code.StartsWith(MasterAccounts.Family52, StringComparison.Ordinal))
                {
                    decimal ex = model.IsClosed ? crDr : drCr;
                    if (accountId == taxPostingRuleId || code.StartsWith(MasterAccounts.Family5201, StringComparison.Ordinal))
                        taxRecorded += ex;
                    else
                        totalExpenseBeforeTax += ex;
                }
            }

            // The deficit is shown net of surplus and floored at zero. Gross 40,000 with surplus
            // 15,000 gives 25,000, and gross 15,000 with surplus 40,000 gives 0.
            decimal accumulatedDeficitPositive = Math.Max(0m, grossAccumulatedDeficitAccount - accumulatedActivity);

            // Asset, liability, capital, reserve, surplus and deficit figures are clamped at zero
            // before rounding. Equity, revenue, expenses, tax and net profit keep their sign.
            model.TotalAssets = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, totalAssetsLeaf));
            model.CurrentAssets = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, currentAssetsLeaf));
            model.InventoryTotal = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, inventory));
            model.CashAndBanksTotal = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, cashBanks));
            model.TotalLiabilities = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, totalLiabLeaf));
            model.CurrentLiabilities = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, currentLiabLeaf));
            model.TotalEquityBeforeUnclosedResult = MelroliaDecimalPrecision.RoundStatement(equityLeaf);
            model.PaidInCapital = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, paidInCapital));
            model.LegalReserveBalance = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, statutoryReserve));
            model.AccumulatedSurplusBalance = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, accumulatedActivity));
            model.GrossAccumulatedDeficitAccountBalance = MelroliaDecimalPrecision.RoundStatement(Math.Max(0m, grossAccumulatedDeficitAccount));
            model.AccumulatedDeficitBalance = MelroliaDecimalPrecision.RoundStatement(accumulatedDeficitPositive);
            model.TotalRevenue = MelroliaDecimalPrecision.RoundStatement(totalRevenue);
            model.TotalExpensesBeforeTax = MelroliaDecimalPrecision.RoundStatement(totalExpenseBeforeTax);
            model.TaxExpenseRecorded = MelroliaDecimalPrecision.RoundStatement(taxRecorded);
            // Net profit is taken from the unrounded sums, so it can differ by a rounding step
            // from the rounded revenue minus expenses minus tax.
            model.NetProfitOrLoss = MelroliaDecimalPrecision.RoundStatement(totalRevenue - totalExpenseBeforeTax - taxRecorded);
        }

        /// <summary>
        /// يحلّ معرّف حساب من قاعدة <c>postingaccountsettings</c> أو يرجع 0 عند الفشل.
        /// </summary>
        private static int ResolvePostingRuleAccountSafe(RalveDor.AppForms.Settings.PostingAccountSettingsService svc, string settingKey)
        {
            // A failure here only drops the id match for that rule. Build carries on.
            try
            {
                var res = svc.GetRuleResolution(settingKey, 0, null, false);
                return res != null && res.IsResolved ? res.EffectiveAccountID : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Chooses a materiality benchmark and percentage, then derives overall, performance and
        /// trivial thresholds.
        /// </summary>
        private static void ComputeMaterialityMetrics(CpaAuditWorkingPaperModel model)
        {
            // Operating result before tax. Tax is left out so that recorded tax does not shift the
            // benchmark.
            decimal operatingPeriodResult = model.TotalRevenue - model.TotalExpensesBeforeTax;
            decimal benchAmount;
            decimal pct;
            string benchName;

            // The operating result is used when it is positive and either there are no assets or
            // 5% of it is at least 0.5% of assets, i.e. when the result is at least 10% of assets.
            // For example, a result of 200,000 against assets of 1,500,000 gives 10,000 ≥ 7,500,
            // so overall materiality is 10,000.
            if (operatingPeriodResult > 0m && (model.TotalAssets <= 0m || (operatingPeriodResult * 0.05m) >= (model.TotalAssets * 0.005m)))
            {
                benchAmount = operatingPeriodResult;
                pct = 0.05m;
                benchName = MaterialityComputationLabelAr.Core.OperatingResult;
            }
            else if (model.TotalAssets >= model.TotalRevenue && model.TotalAssets > 0m)
            {
                // Otherwise, positive assets that are at least as large as revenue are used at 1%.
                benchAmount = model.TotalAssets;
                pct = 0.010m;
                benchName = MaterialityComputationLabelAr.Core.TotalAssets;
            }
            else if (model.TotalRevenue > 0m)
            {
                // Otherwise, positive revenue is used at 0.5%.
                benchAmount = model.TotalRevenue;
                pct = 0.005m;
                benchName = MaterialityComputationLabelAr.Core.TotalRevenue;
            }
            else
            {
                // With no usable figure, the larger of paid-in capital and 1,000,000 is used at
                // 1%, so overall materiality here is at least 10,000.
                benchAmount = Math.Max(model.PaidInCapital, 1000000m);
                pct = 0.010m;
                benchName = MaterialityComputationLabelAr.Core.MinimalCapitalBaseline;
            }

            model.MaterialityBenchmarkName = benchName;
            model.MaterialityBenchmarkAmount = MelroliaDecimalPrecision.RoundStatement(benchAmount);
            // Each threshold is floored at 1. Performance materiality is 75% and the trivial
            // threshold 5% of the already rounded overall figure. Overall 10,000 gives 7,500 and
            // 500.
            model.OverallMateriality = MelroliaDecimalPrecision.RoundStatement(Math.Max(1m, benchAmount * pct));
            model.PerformanceMateriality = MelroliaDecimalPrecision.RoundStatement(Math.Max(1m, model.OverallMateriality * 0.75m));
            model.TrivialThreshold = MelroliaDecimalPrecision.RoundStatement(Math.Max(1m, model.OverallMateriality * 0.05m));
        }

        /// <summary>
        /// Adds the fixed rows CPA-01 to CPA-06, then up to five closing-readiness rows or a single
        /// pass row.
        /// </summary>
        private void PopulateStructuralChecks(CpaAuditWorkingPaperModel model)
        {
            string postedAll = PostedEntriesSqlFilter.Condition("je");
            // The approvals count uses the not-effective clause instead of the posted condition,
            // so it looks at a different set of entries than CPA-01 and CPA-03.
            string postedNotEffective = PostedEntriesSqlFilter.NotEffectiveClause("je");
            // The ?? 0 covers a null scalar. COUNT itself yields zero when nothing matches.
            int unplannedCount = Convert.ToInt32(_db.ExecuteScalar(
                                      @"SELECT COUNT(1)
                                      FROM `journalentry` je
                                      WHERE je.FiscalYearId=@F AND " + postedAll + @"
                                        AND COALESCE(je.IsUnplanned,0)=1
                                        AND COALESCE(je.IsDeleted,0)=0",
                                      new[] { new MySqlParameter("@F", MySqlDbType.Int32) { Value = model.FiscalYearId } }) ?? 0);

            // Any unplanned posted entry gives a Critical verdict. Zero gives Pass.
            model.StructuralChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-01",
                CheckTitle = "إجراءات استثنائية غير مخطط لها (Unplanned Actions Tag)",
                MeasuredValue = unplannedCount == 0 ? "صفر قيدًا" : string.Format("{0} قيدًا", unplannedCount),
                StandardReference = "IFRS/GAAP — إجراءات طارئة",
                Verdict = unplannedCount == 0 ? AuditCheckVerdict.Pass : AuditCheckVerdict.Critical,
                VerdictText = unplannedCount == 0 ? "✅ نجاح" : "⚠️ تحذير",
                AuditorNote = unplannedCount == 0 ? "لم يرصد تقرير قائمة القيود المرحّلة أي حركة تحمل علامة \"غير مخطط لها\"." : "وجود قيود غير مخطط لها: يجب مراجعة مسارات التنفيذ والوثائق الداعمة."
            });

            // A NULL IsApproved counts as not approved through COALESCE.
            int missingApprovalsCount = Convert.ToInt32(_db.ExecuteScalar(
                                      @"SELECT COUNT(1)
                                      FROM `journalentry` je
                                      WHERE je.FiscalYearId=@F
                                        AND COALESCE(je.IsApproved,0)<>1
                                        AND " + postedNotEffective + @"
                                        AND COALESCE(je.IsDeleted,0)=0",
                                      new[] { new MySqlParameter("@F", MySqlDbType.Int32) { Value = model.FiscalYearId } }) ?? 0);

            // Unapproved entries give a Warning verdict rather than Critical.
            model.StructuralChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-02",
                CheckTitle = "مراجعة المسؤولية أو الحوكمة: القيود غير المعتمدة رسميًا",
                MeasuredValue = missingApprovalsCount == 0 ? "نسبة الاعتماد 100%" : string.Format("{0} قيدًا بدون اعتماد", missingApprovalsCount),
                StandardReference = "حوكمة وضبط داخلي للخزينة",
                Verdict = missingApprovalsCount == 0 ? AuditCheckVerdict.Pass : AuditCheckVerdict.Warning,
                VerdictText = missingApprovalsCount == 0 ? "✅ نجاح" : "❌ فشل",
                AuditorNote = missingApprovalsCount == 0 ? "كافة القيود مدققة وعليها أكواد معتمدة." : "وجود قيود غير معتمدة: يجب استكمال دورة الاعتماد قبل رصد النتائج النهائية."
            });

            // ReferenceNo is trimmed and uppercased before the prefix match, so " rev-12" counts.
            // A NULL reference does not.
            int reversedCount = Convert.ToInt32(_db.ExecuteScalar(
                                      @"SELECT COUNT(1)
                                      FROM `journalentry` je
                                      WHERE je.FiscalYearId=@F
                                        AND UPPER(TRIM(COALESCE(je.ReferenceNo,''))) LIKE 'REV-%'
                                        AND " + postedAll + @"
                                        AND COALESCE(je.IsDeleted,0)=0",
                                      new[] { new MySqlParameter("@F", MySqlDbType.Int32) { Value = model.FiscalYearId } }) ?? 0);

            model.StructuralChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-03",
                CheckTitle = "القيود المعكوسة (Reversed Entries Review)",
                MeasuredValue = reversedCount == 0 ? "0 عكسية" : string.Format("{0} قيدًا عكسيًا", reversedCount),
                StandardReference = "GAAP / IFRS — Provisions & Corrections",
                Verdict = reversedCount == 0 ? AuditCheckVerdict.Pass : AuditCheckVerdict.Critical,
                VerdictText = reversedCount == 0 ? "✅ نجاح" : "⚠️ تحذير",
                AuditorNote = reversedCount == 0 ? "لا توجد قيود مكتوبة بـالصورة العكسية \"Reversed\" في الفترة." : "يوجد قيود معكوسة (Reversed): تأكد من ربطها بقيود أصلية وشروحات محاسبية صحيحة."
            });

            // An absolute tolerance of 1.0 on either side. An offset of -0.80 passes and 1.20
            // fails.
            bool openingBalOk = Math.Abs(_openingOffset2651) <= 1.0m;
            model.StructuralChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-04",
                CheckTitle = "خصم الفترة السابقة المدعومة (شمول طرفي قيود الافتتاح)",
                MeasuredValue = FormattingMoneyForAudit(_openingOffset2651),
                StandardReference = "النقل إلى حساب الفائض المربوط بالفترة المحلية (2651)",
                Verdict = openingBalOk ? AuditCheckVerdict.Pass : AuditCheckVerdict.Critical,
                VerdictText = openingBalOk ? "✅ نجاح" : "❌ فشل",
                AuditorNote = openingBalOk ? "طرفا خصم رصيد السنة السابقة متساويان (الحزمة العليا الدفترية والحساب الفرعي المخصص)." : "وجود فائض أو عجز مسنود للفترة السابقة غير مغلق بشكل صريح يستوجب مراجعة دقيقة قبل الإقفال."
            });

            // If the activity sum is within 1.0, the row passes. Otherwise an open year gets a
            // Warning and a closed year a Critical.
            bool activityBalanced = Math.Abs(_currentActivity281) <= 1.0m;
            bool yearEndCloseOk = !model.IsClosed || activityBalanced;
            model.StructuralChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-05",
                CheckTitle = model.IsClosed ? "نواتج تشغيل العام دائن سند الإقفال بنجاح" : "حساب أرصحة نتائج التشغيل المفتوح",
                MeasuredValue = FormattingMoneyForAudit(_currentActivity281),
                StandardReference = "مرحلة إقفال الإيرادات والمصاريف المباشرة لرصيد العام الحالي",
                Verdict = activityBalanced ? AuditCheckVerdict.Pass : (yearEndCloseOk ? AuditCheckVerdict.Warning : AuditCheckVerdict.Critical),
                VerdictText = activityBalanced ? "✅ نجاح" : (model.IsClosed ? "❌ فشل" : "⚠️ تحذير"),
                AuditorNote = activityBalanced ? "سند الإقفال تحقق من تعادل أرصدة الإيرادات والمصروفات في رصيد حساب 281101-281104." : "سجل التطبيق إغلاق السنة لكن رصيد حسابات النشاط السنوي لا يزال أعمى مدينًا/دائنًا بوضوح: يجب تشغيل سند الإقفال."
            });

            // The difference is rounded to two places, away from zero, before the 1.0 tolerance.
            // For example, 1,000,000.40 against 999,999.70 gives 0.70 and passes. A balanced row
            // shows the asset sum, and an unbalanced one shows the difference.
            decimal memoDiff = Math.Round(_memoAssets19 - _memoLiab29, 2, MidpointRounding.AwayFromZero);
            bool memoBalanced = Math.Abs(memoDiff) <= 1.0m;
            model.StructuralChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-06",
                CheckTitle = "الميزانية العامة: الأصول المتداولة الكلية ≡ مجموع الخصوم وحقوق الملكية العريضة",
                MeasuredValue = memoBalanced ? FormattingMoneyForAudit(_memoAssets19) + " ≡ " : "فرق " + FormattingMoneyForAudit(memoDiff),
                StandardReference = "قياس المعادلة المحاسبية الشاملة",
                Verdict = memoBalanced ? AuditCheckVerdict.Pass : AuditCheckVerdict.Critical,
                VerdictText = memoBalanced ? "✅ سليمنجز" : "❌ خطأ كيلي",
                AuditorNote = memoBalanced ? "الميزانية العمومية متزنة تمامًا في السطور العريضة للدليل المالية." : "خلل في القيود أو في توجيه ترصيد الحسابات يستوجب تدقيقًا فوريًا."
            });

            // Closing-readiness results are copied as rows: at most the first five items. Blocking
            // items become Critical CPA-FC and others Warning CPA-FW, with titles cut to 52
            // characters and details to 95. A null or empty result adds one Pass row, CPA-FO.
            try
            {
                var closingSvc = new RalveDor.Classes.ClosingReadinessService(_db);
                var rr = closingSvc.Build(model.FiscalYearId, model.FiscalStart, model.FiscalEnd);
                if (rr != null && rr.Items.Count > 0)
                {
                    foreach (var it in rr.Items.Take(5))
                    {
                        model.StructuralChecks.Add(new AuditComplianceRow
                        {
                            Code = it.IsBlocking ? "CPA-FC" : "CPA-FW",
                            CheckTitle = Truncate(it.Title, 52),
                            MeasuredValue = it.IsBlocking ? "فشل" : "تحذير",
                            StandardReference = "شاشة تهيئة الإغلاق",
                            Verdict = it.IsBlocking ? AuditCheckVerdict.Critical : AuditCheckVerdict.Warning,
                            VerdictText = it.IsBlocking ? "❌ فشل" : "⚠️ تحذير",
                            AuditorNote = Truncate(it.Detail, 95)
                        });
                    }
                }
                else
                {
                    model.StructuralChecks.Add(new AuditComplianceRow
                    {
                        Code = "CPA-FO",
                        CheckTitle = "جلسة تهيئة الإغلاق سليمة",
                        MeasuredValue = "لا يوجد ملاحظة حرجة",
                        StandardReference = "شاشة تهيئة الإغلاق",
                        Verdict = AuditCheckVerdict.Pass,
                        VerdictText = "✅ نجاح",
                        AuditorNote = "اقتضت فحوص تهيئة الإغلاق عدم حدوث فشل بنفس النطاق الدفتري المحدد."
                    });
                }
            }
            catch (System.Exception readinessEx)
            {
                // A readiness failure is logged at Info level and adds no row. The six rows above
                // remain, and the build continues.
                RalveDor.Models.DaqiqErrorHandling.LogNonCritical(readinessEx, "CpaAudit.ClosingReadiness", RalveDor.Models.DaqiqErrorCategory.Accounting, null, null, RalveDor.Models.DaqiqErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Runs the financial-statement cross-check for the package kind with an empty statement
        /// set and a scope built from the model. The cost center is 0, and closing entries are
        /// included only for closed years. Each non-skipped check becomes one tie-out row.
        /// </summary>
        private void PopulateReconciliationTieOuts(CpaAuditWorkingPaperModel model)
        {
            try
            {
                var cross = new RalveDor.AppReports.Accounts.FinancialStatementsCrossCheckService(_db).ReconcileSet(
                    RalveDor.AppReports.Accounts.FinancialStatementKind.Package,
                    new RalveDor.AppReports.Accounts.FinancialStatementsSet(),
                    new RalveDor.AppReports.Accounts.ReconciliationScope
                    {
                        FiscalYearId = model.FiscalYearId,
                        AsOf = model.FiscalEnd,
                        CostCenterId = 0,
                        CashFlowFrom = model.FiscalStart,
                        CashFlowIndirect = false,
                        IncludeClosingEntries = model.IsClosed
                    },
                    true,
                    CancellationToken.None);

                if (cross != null && cross.Checks != null)
                {
                    // Null checks and skipped checks are dropped, so they add nothing to the
                    // summary counts.
                    foreach (var check in cross.Checks.Where(c => c != null && !c.IsSkipped))
                    {
                        // A failure with Danger severity becomes Critical, any other failure
                        // becomes Warning, and a non-failure becomes Pass.
                        var isFail = check.IsFailure;
                        var classified = isFail
                            ? (check.Severity == RalveDor.AppReports.Accounts.FinancialStatementValidationSeverity.Danger ? AuditCheckVerdict.Critical : AuditCheckVerdict.Warning)
                            : AuditCheckVerdict.Pass;
                        var invarName = FinancialPackageService.ResolveDisclosureCaption(check.Invariant);
                        var blob = ((check.Label ?? string.Empty) + " " + (check.LeftCaption ?? string.Empty) + " " + (check.RightCaption ?? string.Empty));
                        // When the label or either caption contains the cash-flow word and the
                        // resolved caption does not, a cash-flow suffix is appended so these rows
                        // can be told apart.
                        if (blob.IndexOf("تدفق", StringComparison.Ordinal) >= 0 && invarName.IndexOf("تدفق", StringComparison.Ordinal) < 0)
                            invarName += " — تدفّق نقدي";

                        // Missing amounts show a dash. The check's own status text is used when
                        // present, and a fallback text is chosen by verdict.
                        model.TieOutChecks.Add(new AuditTieOutRow
                        {
                            InvariantName = invarName,
                            CheckDescription = check.Label ?? string.Empty,
                            LeftSide = check.LeftCaption ?? string.Empty,
                            LeftAmountText = check.LeftAmount.HasValue ? FormattingMoneyForAudit(check.LeftAmount.Value) : "—",
                            RightSide = check.RightCaption ?? string.Empty,
                            RightAmountText = check.RightAmount.HasValue ? FormattingMoneyForAudit(check.RightAmount.Value) : "—",
                            DiffText = check.Difference.HasValue ? FormattingMoneyForAudit(check.Difference.Value) : "—",
                            Verdict = classified,
                            VerdictText = check.StatusText ?? (classified == AuditCheckVerdict.Pass ? "✅ نجاح" : "مراجعة مقارنة")
                        });
                    }
                }
            }
            catch (System.Exception cex)
            {
                // A failure is logged at Info level and leaves TieOutChecks with whatever rows
                // were added before it.
                RalveDor.Models.DaqiqErrorHandling.LogNonCritical(cex, "CpaAudit.CrossFinancialChecks", RalveDor.Models.DaqiqErrorCategory.Reporting, null, null, RalveDor.Models.DaqiqErrorSeverity.Info);
            }
        }

        /// <summary>
        /// Builds the anomaly list in two passes. First come leaves whose balance sign opposes
        /// their expected nature. Then come the largest material balances not already listed.
        /// </summary>
        private void PopulateAnomalousLeafAccounts(CpaAuditWorkingPaperModel model)
        {
            var anomalies = new List<AuditAnomalyAccountRow>();

            foreach (var leaf in _leafBalances)
            {
                // The first pass skips the memo families and Family281. The second pass below
                // scans the whole list and can still include them.
                if (leaf.Code.StartsWith(MasterAccounts.Family221, StringComparison.Ordinal)
                 || leaf.Code.StartsWith(MasterAccounts.Root2, StringComparison.Ordinal)
                 || leaf.Code.StartsWith(MasterAccounts.Family281, StringComparison.Ordinal))
                    continue;

                // Expected nature comes from the code prefix. A leaf matching neither group is
                // never flagged in this pass.
                bool debitNatured = leaf.Code.StartsWith(MasterAccounts.Root1, StringComparison.Ordinal)
                                  || leaf.Code.StartsWith(MasterAccounts.Family52, StringComparison.Ordinal);
                bool creditNatured = leaf.Code.StartsWith(MasterAccounts.RootLiabilities, StringComparison.Ordinal)
                                  || leaf.Code.StartsWith(MasterAccounts.Root4, StringComparison.Ordinal);

                // There is a 1.0 tolerance. An asset at -0.60 is ignored, and one at -5.00 is
                // flagged.
                bool naturalAnomaly = (debitNatured && leaf.NetDebitMinusCredit < -1.0m) ||
                                      (creditNatured && leaf.NetDebitMinusCredit > 1.0m);

                // These families are left out of the first pass even when their sign is unusual.
                if (
                    leaf.Code.StartsWith(MasterAccounts.FamilyLegacyRevenue5201, StringComparison.Ordinal)
                    || leaf.Code.StartsWith(MasterAccounts.Family5202, StringComparison.Ordinal)
                    || leaf.Code.StartsWith(MasterAccounts.Family522, StringComparison.Ordinal)
                    || leaf.Code.StartsWith(MasterAccounts.Family1120, StringComparison.Ordinal)
                    || leaf.Code.StartsWith(MasterAccounts.Family521, StringComparison.Ordinal))
                    continue;

                if (!naturalAnomaly)
                    continue;

                // The verdict is Critical when the absolute balance reaches performance
                // materiality, otherwise Warning. With a threshold of 7,500, -9,000 is Critical
                // and -2,000 is Warning.
                anomalies.Add(new AuditAnomalyAccountRow
                {
                    AccountCode = leaf.Code,
                    AccountName = leaf.Name,
                    ExpectedNature = debitNatured ? "مدين" : "دائن",
                    SignedBalance = leaf.NetDebitMinusCredit,
                    BalanceText = FormattingMoneyForAudit(Math.Abs(leaf.NetDebitMinusCredit)) + (leaf.NetDebitMinusCredit >= 0 ? " (مدين)" : " (دائن)"),
                    AuditClassification = "طبيعة رصيد شاذة بحسب معيار التحليل",
                    Verdict = Math.Abs(leaf.NetDebitMinusCredit) >= model.PerformanceMateriality ? AuditCheckVerdict.Critical : AuditCheckVerdict.Warning
                });
            }

            // There are residual slots up to 12 in total, but never fewer than 4. Three anomalies
            // leave 9 slots, and ten anomalies still leave 4, so the list can exceed 12 rows.
            const int residualCap = 12;
            int residualSlots = Math.Max(4, residualCap - anomalies.Count);

            // Leaves at or above performance materiality whose code is not already listed are
            // taken, largest absolute balance first.
            foreach (var leaf in _leafBalances
                .Where(l => Math.Abs(l.NetDebitMinusCredit) >= model.PerformanceMateriality && !anomalies.Any(a => a.AccountCode == l.Code))
                .OrderByDescending(l => Math.Abs(l.NetDebitMinusCredit))
                .Take(residualSlots))
            {
                // The expected-nature test here also treats Family3315 and FamilyLegacy3209 as
                // debit-natured, unlike the first pass.
                bool debitNatured = leaf.Code.StartsWith(MasterAccounts.Root1, StringComparison.Ordinal)
                                || leaf.Code.StartsWith(MasterAccounts.Family52, StringComparison.Ordinal)
                                || leaf.Code.StartsWith(MasterAccounts.Family3315, StringComparison.Ordinal)
                                || leaf.Code.StartsWith(MasterAccounts.FamilyLegacy3209, StringComparison.Ordinal);

                // Info rows are shown but left out of the summary counts.
                anomalies.Add(new AuditAnomalyAccountRow
                {
                    AccountCode = leaf.Code,
                    AccountName = leaf.Name,
                    ExpectedNature = debitNatured ? "مدين" : "دائن",
                    SignedBalance = leaf.NetDebitMinusCredit,
                    BalanceText = FormattingMoneyForAudit(Math.Abs(leaf.NetDebitMinusCredit)) + (leaf.NetDebitMinusCredit >= 0 ? " (مدين)" : " (دائن)"),
                    AuditClassification = "نقص أو حدث جوهري في الدليل المالي",
                    Verdict = AuditCheckVerdict.Info
                });
            }

            model.AnomalyAndMaterialAccounts.AddRange(anomalies);
        }

        /// <summary>
        /// Adds three rows: the legal-reserve level, accumulated deficit against capital, and a tax
        /// position at 15% of the operating result.
        /// </summary>
        private void PopulateCompaniesLawFramework(CpaAuditWorkingPaperModel model)
        {
            // The reserve is expressed as a percentage of paid-in capital, rounded to two places,
            // and is 0 without capital. For example, 120,000 on 500,000 gives 24.00.
            decimal reservePercent = model.PaidInCapital > 0m ? Math.Round((model.LegalReserveBalance / model.PaidInCapital) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;

            decimal operatingResult = model.TotalRevenue - model.TotalExpensesBeforeTax;
            // The 5% reserve base is net profit after absorbing the accumulated deficit, floored
            // at zero. A profit of 100,000 with a deficit of 30,000 gives 70,000 and an
            // expectation of 3,500.
            decimal netCandidate = Math.Max(0m, model.NetProfitOrLoss - model.AccumulatedDeficitBalance);
            decimal nominalReserveExpectation = MelroliaDecimalPrecision.RoundStatement(netCandidate * 0.05m);
            // statCap is the room left before the reserve reaches half of paid-in capital. Capital
            // 500,000 with reserve 120,000 leaves 130,000. The expected addition is the smaller of
            // that room and the 5% figure.
            decimal statCap = model.PaidInCapital > 0m
                ? Math.Max(0m, MelroliaDecimalPrecision.RoundStatement((model.PaidInCapital * 0.5m) - model.LegalReserveBalance))
                : nominalReserveExpectation;
            decimal expectedReserveAdd = model.PaidInCapital > 0m
                ? Math.Min(nominalReserveExpectation, statCap)
                : nominalReserveExpectation;
            string expectedReserveSource;
            // The expected-addition text is written only for an open year with a profit and a
            // positive expected addition. Otherwise the note shows capital and reserve.
            if (model.NetProfitOrLoss > 0m && expectedReserveAdd > 0m && !model.IsClosed)
            {
                // With a positive operating result and no tax recorded, the note also shows an
                // after-tax estimate. For example, 200,000 less 15% tax (30,000) and no deficit
                // leaves 170,000, whose 5% is 8,500, capped by statCap.
                if (operatingResult > 0m && model.TaxExpenseRecorded <= 0m)
                {
                    decimal taxNominal = MelroliaDecimalPrecision.RoundStatement(operatingResult * 0.15m);
                    decimal afterTaxOpen = Math.Max(0m, operatingResult - taxNominal - model.AccumulatedDeficitBalance);
                    decimal taxRule = MelroliaDecimalPrecision.RoundStatement(afterTaxOpen * 0.05m);
                    decimal expectedReserveCap = model.PaidInCapital > 0m ? Math.Min(taxRule, statCap) : taxRule;

                    expectedReserveSource = "الإضافة المتوقعة للاحتياطي النظامي (5٪): " + FormattingMoneyForAudit(expectedReserveAdd)
                        + " — وبعد خصم ضريبة 15٪ من النتيجة قبل الضريبة: " + FormattingMoneyForAudit(expectedReserveCap) + " (تقدير قبل قيد الضريبة).";
                }
                else
                    expectedReserveSource = "الإضافة المتوقعة للاحتياطي النظامي (5٪): " + FormattingMoneyForAudit(expectedReserveAdd) + " " + model.BaseCurrencyDisplay + ".";
            }
            else
            {
                expectedReserveSource = "لا تنطبق إضافة للاحتياطي النظامي في هذه الفترة. رأس المال المدفوع: " + FormattingMoneyForAudit(model.PaidInCapital)
                    + " — رصيد الاحتياطي القانوني: " + FormattingMoneyForAudit(model.LegalReserveBalance) + ".";
            }

            // The verdict is always Pass. Only the verdict text changes at 50%.
            model.CompaniesLawAndTaxChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-CL01",
                CheckTitle = "الاحتياطي القانوني المستكمل بنسبة 50% من رأس المال",
                MeasuredValue = string.Format("{0} تشكل نسبة {1}%", FormattingMoneyForAudit(model.LegalReserveBalance), reservePercent),
                StandardReference = "نظام الشركات السعودي، المادة (130) — الاحتياطي الإلزامي لا يقل عن ربع رأس المال المدفوع",
                Verdict = AuditCheckVerdict.Pass,
                VerdictText = reservePercent >= 50m ? "✅ مستوفٍ للنسبة النظامية" : "ℹ️ نسبة قائمة للدليل",
                AuditorNote = expectedReserveSource
            });

            // Surplus net of the gross deficit, floored at zero. It is used to absorb a current
            // open-year loss.
            decimal retainedLabel = Math.Max(0m, model.AccumulatedSurplusBalance - model.GrossAccumulatedDeficitAccountBalance);
            // For an open year with a loss, the part of the loss not covered by retainedLabel
            // counts as extra deficit. A loss of 80,000 with retainedLabel 30,000 adds 50,000.
            // Closed years and profits add nothing.
            decimal persistedAccumulatedDeficit = !model.IsClosed && model.NetProfitOrLoss < 0m
                ? Math.Max(0m, Math.Abs(model.NetProfitOrLoss) - retainedLabel)
                : 0m;
            decimal effectiveAccumulatedDeficit = model.AccumulatedDeficitBalance + persistedAccumulatedDeficit;
            // The combined deficit as a percentage of capital, two places, and 0 without capital.
            decimal accumulatedDeficitPercent = model.PaidInCapital > 0m
                ? Math.Round((effectiveAccumulatedDeficit / model.PaidInCapital) * 100m, 2, MidpointRounding.AwayFromZero)
                : 0m;
            AuditCheckVerdict util135V = AuditCheckVerdict.Pass;
            string util135Txt = "✅ نسبة عجز مرحل صحية";
            string util135Detail = "نسبة التراكم السلبي للمجمع الدائن والافتتاحي تقع في المستوى المالي الآمن.";
            // When there is no effective deficit but both gross deficit and surplus exist, the
            // note shows their breakdown. The percentage is then 0, so the threshold blocks below
            // leave it in place.
            if (effectiveAccumulatedDeficit <= 0m
                && model.GrossAccumulatedDeficitAccountBalance > 0m
                && model.AccumulatedSurplusBalance > 0m)
            {
                util135Detail = "عرض الحساب «23121»: الصافي "
                    + FormattingMoneyForAudit(retainedLabel)
                    + " — " + FormattingMoneyForAudit(model.GrossAccumulatedDeficitAccountBalance)
                    + " (الحسابات الفرعية التاريخية)؛ بعد طرح «نشاط 2026» المقفل أصبحت النتيجة المراكمة موجبة إن تحققت.";
            }

            // Capital is required for these thresholds. At 75% or more the verdict is Critical,
            // and at 50% or more it is Warning. For example, 300,000 on 500,000 is 60%, which
            // gives Warning.
            if (model.PaidInCapital > 0m && accumulatedDeficitPercent >= 75m)
            {
                util135V = AuditCheckVerdict.Critical;
                util135Txt = "❌ خطر تصفية قصوى";
                util135Detail = "نسبة العجز المتراكم الصافي تتجاوز 75٪ — تقترب من تحقق حدود نقاط 1 و 5 الموجودة بالمادة 135 من نظام الشركات.";
            }
            else if (model.PaidInCapital > 0m && accumulatedDeficitPercent >= 50m)
            {
                util135V = AuditCheckVerdict.Warning;
                util135Txt = "⚠️ بنود الاحتجاز الإلزامي في المادة 135";
                util135Detail = "نبه تحليل الدليل إلى ارتفاع نسبة الخسائر المتراكمة الدفعية فوق 50٪ من رأس المال مما يستوجب تقديم تقرير واقتراحات الحالة الطارئة.";
            }

            model.CompaniesLawAndTaxChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-CL02",
                CheckTitle = "تغطية الخسائر والعجز المترحل أمام المادة 135",
                MeasuredValue = model.PaidInCapital > 0m
                    ? string.Format("{0} تمثل {1}% من رأس المال المدفوع", FormattingMoneyForAudit(effectiveAccumulatedDeficit), accumulatedDeficitPercent)
                    : "صافي العجز " + FormattingMoneyForAudit(effectiveAccumulatedDeficit),
                StandardReference = "نظام الشركات، المادة (135) — بشأن موجبات تصفية الشركة قبل الأجل عند خسارة كامل رأسمالها",
                Verdict = util135V,
                VerdictText = util135Txt,
                AuditorNote = util135Detail
            });

            // Assumed tax is 15% of a positive operating result. It is used only in the note text.
            decimal assumedTaxExpected = operatingResult > 0m ? MelroliaDecimalPrecision.RoundStatement(operatingResult * 0.15m) : 0m;
            // The warning applies only to a closed year whose operating result exceeds overall
            // materiality with no tax recorded. Otherwise the verdict is Info, which none of the
            // three summary counters includes.
            bool taxRequiredButMissing = operatingResult > model.OverallMateriality && model.TaxExpenseRecorded <= 0m && model.IsClosed;

            model.CompaniesLawAndTaxChecks.Add(new AuditComplianceRow
            {
                Code = "CPA-TAX01",
                CheckTitle = "اختبار الموقف الضريبي (نسبة 15%)",
                MeasuredValue = "نتيجة التشغيل " + FormattingMoneyForAudit(operatingResult) + " — ضريبة مسجلة " + FormattingMoneyForAudit(model.TaxExpenseRecorded),
                StandardReference = "قانون مصلحة الزكاة والدخل السعودية — الشركات ذات الأرباح غير المقيدة",
                Verdict = taxRequiredButMissing ? AuditCheckVerdict.Warning : AuditCheckVerdict.Info,
                VerdictText = taxRequiredButMissing ? "⚠️ مراجعة احتساب الضريبة" : "✅ سليم ضريبياً",
                AuditorNote = operatingResult > 0m
                    ? "الممارسة: حساب أو قيد ضرائب (مثلا نسبة 15% بأكملها للربح الأساسي) = " + FormattingMoneyForAudit(assumedTaxExpected) + " " + model.BaseCurrencyDisplay + "."
                    : "لا ينعكس ربح فعلي في المعدلات لاستحقاق ضريبة مباشرة للفترة الحالية."
            });
        }

        /// <summary>
        /// Adds five ratio rows as display text. Each division is guarded so that a zero or
        /// negative denominator gives a placeholder instead of an exception.
        /// </summary>
        private static void PopulateFinancialRatios(CpaAuditWorkingPaperModel model)
        {
            // Invariant two-place text, so 300,000 over 200,000 reads 1.50 regardless of the
            // user's culture.
            string curRatioText = model.CurrentLiabilities <= 0m
                ? "لا ينطبق"
                : (model.CurrentAssets / model.CurrentLiabilities).ToString("F2", CultureInfo.InvariantCulture) + " مرة";

            model.FinancialRatios.Add(new AuditRatioRow
            {
                RatioName = "النسبة المتداولة (السيولة العامة)",
                FormulaHint = "إجمالي الأصول المتداولة / إجمالي الخصوم المتداولة",
                CurrentValueText = curRatioText,
                BenchmarkOrReading = "النطاق الآمن المقارن: من 1.5 إلى 2.0 مرة. " + FormattingMoneyForAudit(model.CurrentAssets) + " / " + FormattingMoneyForAudit(model.CurrentLiabilities)
            });

            // Quick assets are floored at zero in case inventory exceeds current assets.
            decimal quickAssets = Math.Max(0m, model.CurrentAssets - model.InventoryTotal);
            string quickRatio = model.CurrentLiabilities <= 0m ? "لا ينطبق" : (quickAssets / model.CurrentLiabilities).ToString("F2", CultureInfo.InvariantCulture) + " مرة";

            model.FinancialRatios.Add(new AuditRatioRow
            {
                RatioName = "النسبة السريعة (الاختبار الحمضي)",
                FormulaHint = "(الأصول المتداولة − حسابات المخزون) / الخصوم المتداولة",
                CurrentValueText = quickRatio,
                BenchmarkOrReading = "المعدل القياسي الممتاز: من 1.0 وفوق. الأصول السريعة " + FormattingMoneyForAudit(quickAssets) + " بعد طرح مخزون " + FormattingMoneyForAudit(model.InventoryTotal) + " من الأصول المتداولة."
            });

            // Not clamped. A negative value selects the shortfall reading.
            decimal netWorkingCapital = model.CurrentAssets - model.CurrentLiabilities;
            model.FinancialRatios.Add(new AuditRatioRow
            {
                RatioName = "صافي رأس المال العامل",
                FormulaHint = "الأصول المتداولة − الخصوم المتداولة",
                CurrentValueText = FormattingMoneyForAudit(netWorkingCapital),
                BenchmarkOrReading = netWorkingCapital >= 0m ? "السيولة النقدية مؤمنة للخصوم قصيرة الأجل." : "عجزاً في رأس المال العامل يستوجب توفير تمويل إضافي."
            });

            // The margin is a percentage rounded to two places. A dash is shown when revenue is
            // zero or negative.
            string netMarginRatioText = model.TotalRevenue <= 0m ? "—" : (Math.Round((model.NetProfitOrLoss / model.TotalRevenue) * 100m, 2, MidpointRounding.AwayFromZero)).ToString("F2", CultureInfo.InvariantCulture) + "%";
            model.FinancialRatios.Add(new AuditRatioRow
            {
                RatioName = "هامش صافي الربح التشغيلي",
                FormulaHint = "صافي الأرباح / إجمالي الإيرادات",
                CurrentValueText = netMarginRatioText,
                BenchmarkOrReading = "قاعدة الإيرادات: " + FormattingMoneyForAudit(model.TotalRevenue) + " بينما صافي الربح: " + FormattingMoneyForAudit(model.NetProfitOrLoss)
            });

            // Return on assets uses the same rounding and dash rule, with total assets as the
            // base.
            string roaRatioText = model.TotalAssets <= 0m ? "—" : (Math.Round((model.NetProfitOrLoss / model.TotalAssets) * 100m, 2, MidpointRounding.AwayFromZero)).ToString("F2", CultureInfo.InvariantCulture) + "%";
            model.FinancialRatios.Add(new AuditRatioRow
            {
                RatioName = "معدل العائد على الأصول (ROA)",
                FormulaHint = "صافي الأرباح / إجمالي الأصول",
                CurrentValueText = roaRatioText,
                BenchmarkOrReading = "هيكل الأصول النشط للشركة: " + FormattingMoneyForAudit(model.TotalAssets)
            });

            // Liabilities over assets as a percentage. Both inputs were clamped at zero during
            // aggregation.
            string liabRatioText = model.TotalAssets <= 0m ? "—" : (Math.Round((model.TotalLiabilities / model.TotalAssets) * 100m, 2, MidpointRounding.AwayFromZero)).ToString("F2", CultureInfo.InvariantCulture) + "%";

            model.FinancialRatios.Add(new AuditRatioRow
            {
                RatioName = "نسبة الاعتماد على التمويل الخارجي (الرافعة المالية)",
                FormulaHint = "إجمالي الخصوم / إجمالي الأصول",
                CurrentValueText = liabRatioText,
                BenchmarkOrReading = "الالتزامات الكلية الدائنة للشركة " + FormattingMoneyForAudit(model.TotalLiabilities) + " بعد احتساب نقد وبنوك قدره " + FormattingMoneyForAudit(model.CashAndBanksTotal)
            });
        }

        /// <summary>
        /// Counts verdicts across all row lists filled earlier. Info anomaly rows are filtered out,
        /// and Info verdicts in other lists are gathered but match none of the three counters.
        /// </summary>
        private static void PopulateOverallSummary(CpaAuditWorkingPaperModel model)
        {
            var allVerdicts = model.StructuralChecks.Select(c => c.Verdict)
                     .Concat(model.TieOutChecks.Select(c => c.Verdict))
                     .Concat(model.CompaniesLawAndTaxChecks.Select(c => c.Verdict))
                     .Concat(model.AnomalyAndMaterialAccounts.Where(a => a.Verdict != AuditCheckVerdict.Info).Select(a => a.Verdict))
                     .ToList();

            model.CriticalCount = allVerdicts.Count(v => v == AuditCheckVerdict.Critical);
            model.WarningCount = allVerdicts.Count(v => v == AuditCheckVerdict.Warning);
            model.PassedCount = allVerdicts.Count(v => v == AuditCheckVerdict.Pass);

            // Any Critical takes precedence and reports both counts. Warnings alone produce the
            // second message, and otherwise the pass count is reported.
            if (model.CriticalCount > 0)
                model.OverallVerdictSummary = "تقرير التدقيق يُظهر " + model.CriticalCount + " صدمة حرجة ( Critical ) وعدد " + model.WarningCount + " ملاحظة تحذير تتطلب استجابة المالك والمدقق الخارجي.";
            else if (model.WarningCount > 0)
                model.OverallVerdictSummary = "تقرير التدقيق نظيف مع وجود ملاحظات أو إشارات تحذيرية إجرائية وتحليلية في " + model.WarningCount + " موضع.";
            else
                model.OverallVerdictSummary = string.Format("الدليل المحاسبي سليم ومطابق للتحليل الدفتري والمالي والجبائي العينة بدرجة تدقيق كاملة ومعتمدة ({0} فحصًا ناجحًا).", model.PassedCount);
        }

        /// <summary>
        /// Every money text in the rows goes through this helper, so changing the arguments changes
        /// the format of all of them.
        /// </summary>
        private static string FormattingMoneyForAudit(decimal value) => ArabicReportLayoutHelper.FormatSmartAmount(value, true, true, -1);

        private static string Truncate(string text, int maxLen)
        {
            // Null becomes empty. CR and LF become spaces before trimming, so multi-line titles
            // fit one row.
            string normalized = (text ?? string.Empty).Replace("\r", " ").Replace('\n', ' ').Trim();
            if (normalized.Length <= maxLen)
                return normalized;

            // The result can be one character longer than maxLen. A 60-character title with maxLen
            // 52 returns 52 characters plus the ellipsis.
            return normalized.Substring(0, maxLen) + "…";
        }

        /// <summary>
        /// Per-leaf snapshot from the aggregation query, kept for the anomaly passes.
        /// </summary>
        private sealed class LeafBalance
        {
            public int AccountId;
            public string Code = string.Empty;
            public string Name = string.Empty;
            public string AccountType = string.Empty;
            public byte DmType;
            /// <summary>
            /// The net balance, except that in closed years Family52 and Root4 leaves hold their
            /// credit total instead.
            /// </summary>
            public decimal NetDebitMinusCredit;
        }
    }
}
