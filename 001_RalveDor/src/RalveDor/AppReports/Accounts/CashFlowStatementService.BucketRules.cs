/*
 * Assigns cash-flow statement buckets to ledger accounts and builds the operating section of a
 * direct-method cash-flow statement. A static constructor fills the bucket-name sets and registers
 * a reset hook for the role-seeding flag. ResolveBucket turns a stored or aliased bucket key into
 * a canonical bucket name, and falls back to ResolveBucketForAccount, which classifies an account
 * code by chart ranges and cash direction. FindBucket, AnyRuleMatches and IsRuleMatch test
 * configurable CashFlowRule entries, where the first matching rule wins. BuildStatementLines
 * rounds the operating buckets, balances them to the operating total with
 * DistributeRoundingDifference, and then appends header, amount and total rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class CashFlowStatementService
    {
        /// <summary>
        /// Runs once before the type is first used, so every set below is ready before any bucket
        /// resolution or statement build reads it.
        /// </summary>
        static CashFlowStatementService()
        {
            // Compares ignoring case, so a tail key matches whatever casing the caller passes in.
            CashTailKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                UiStrings.CashTailKey1(),
                UiStrings.CashTailKey2(),
                UiStrings.CashTailKey3(),
                UiStrings.CashTailKey4(),
                UiStrings.CashTailKey5()
            };

            // These four arrays split the non-operating buckets into investing and financing
            // groups by cash direction. The nine investing-in, five investing-out, three
            // financing-in and five financing-out names, plus the eight operating buckets, are
            // exactly the thirty keys CreateBucketTotals creates.
            InvestingInKeys = new[]
            {
                UiStrings.InvestmentPropertyPurchases(),
                UiStrings.InvestmentPropertyReceipts(),
                UiStrings.BiologicalAssetTransactions(),
                UiStrings.LoanReceipts(),
                UiStrings.InvestmentTransactions(),
                UiStrings.InvestmentReturnReceipts(),
                UiStrings.DisposalGains(),
                UiStrings.DisposalOfAssets(),
                UiStrings.SaleOfAssetReceipts()
            };

            InvestingOutKeys = new[]
            {
                UiStrings.AcquisitionOfAssets(),
                UiStrings.LongTermPayables(),
                UiStrings.LoanDisbursements(),
                UiStrings.InvestmentDisbursements(),
                UiStrings.DisposalLosses()
            };

            FinancingInKeys = new[]
            {
                UiStrings.Grants(),
                UiStrings.EquityIssuance(),
                UiStrings.LoanProceeds()
            };

            FinancingOutKeys = new[]
            {
                UiStrings.CashSweeps(),
                UiStrings.CentralUnitContribution(),
                UiStrings.EquityDividendsPaid(),
                UiStrings.DebtRepayment(),
                UiStrings.DividendsPayable()
            };

            // Built from the totals template, so any bucket that has a total slot is also accepted
            // verbatim by ResolveBucket; adding a bucket to CreateBucketTotals is enough to make
            // it a valid direct key.
            DirectBucketKeys = new HashSet<string>(
                CreateBucketTotals().Keys,
                StringComparer.OrdinalIgnoreCase);

            // The callback clears the static seeding flag, so the next EnsureStatementRoles call
            // runs the schema and seed steps again; when the callback fires is decided by
            // MelroliaDatabaseContext.
            MelroliaDatabaseContext.Register(UiStrings.StatementRoleSeedsKey(), () => _statementRoleSeedsEnsured = false);
        }

        /// <summary>
        /// Order of checks: an explicit no-activity key, then a blank key resolved from the account
        /// code, then alias groups mapped to canonical names, then any known bucket name, and
        /// finally classification by account code. The result is never blank, because every path
        /// ends in a bucket name or NoActivity. isInflow only matters on the two code-based paths.
        /// </summary>
        private static string ResolveBucket(string bucketKey, string accountCode, bool isInflow)
        {
            // The key is trimmed and upper-cased, and every comparison below uses ordinal ==, so
            // only inputs that equal a UiStrings value after upper-casing will match. A null key
            // or code is replaced with EmptyValueText first, so the method never throws on null.
            string key = (bucketKey ?? UiStrings.EmptyValueText()).Trim().ToUpperInvariant();
            string code = (accountCode ?? UiStrings.EmptyValueText()).Trim();

            if (key == UiStrings.NoActivity())
            {
                return UiStrings.NoActivity();
            }

            // A blank key means no bucket was stored, so the account code alone decides the
            // bucket.
            if (string.IsNullOrWhiteSpace(key))
            {
                string codeBucket = ResolveBucketForAccount(code, isInflow);
                return !string.IsNullOrWhiteSpace(codeBucket)
                    ? codeBucket
                    : UiStrings.NoActivity();
            }

            // Several legacy spellings all collapse to the single NoActivity bucket.
            if (key == UiStrings.NoActivityAlias1() || key == UiStrings.NoActivityAlias2()
                || key == UiStrings.NoActivityAlias3() || key == UiStrings.NoActivityAlias4()
                || key == UiStrings.NoActivityAlias5() || key == UiStrings.NoActivityAlias6()
                || key == UiStrings.NoActivityAlias7())
                return UiStrings.NoActivity();
            if (key == UiStrings.CashTailKey1()) return UiStrings.CashTailKey1();
            if (key == UiStrings.ActivityRevenue() || key == UiStrings.ActivityRevenueAlias1() || key == UiStrings.ActivityRevenueAlias2())
                return UiStrings.ActivityRevenue();
            if (key == UiStrings.TransferRevenue() || key == UiStrings.TransferRevenueAlias())
                return UiStrings.TransferRevenue();
            if (key == UiStrings.ReceivablesAndAdvances() || key == UiStrings.ReceivablesAndAdvancesAlias())
                return UiStrings.ReceivablesAndAdvances();
            if (key == UiStrings.OperatingDisbursements() || key == UiStrings.OperatingDisbursementsAlias1() || key == UiStrings.OperatingDisbursementsAlias2())
                return UiStrings.OperatingDisbursements();
            if (key == UiStrings.GrantPayments()) return UiStrings.GrantPayments();
            if (key == UiStrings.InventoryMovements() || key == UiStrings.InventoryMovementsAlias())
                return UiStrings.InventoryMovements();
            if (key == UiStrings.TaxPayments() || key == UiStrings.TaxPaymentsAlias())
                return UiStrings.TaxPayments();
            if (key == UiStrings.TradePayables() || key == UiStrings.TradePayablesAlias())
                return UiStrings.TradePayables();

            // This alias covers several investing buckets, so the account code chooses among them
            // by prefix, checked in this order. A code matching none of the three prefixes is
            // filed as a disposal of assets.
            if (key == UiStrings.InvestingAssetsAlias())
            {
                if (code.StartsWith(UiStrings.InvestmentPropertyPurchasesPrefix(), StringComparison.Ordinal))
                    return UiStrings.InvestmentPropertyPurchases();
                if (code.StartsWith(UiStrings.InvestmentPropertyReceiptsPrefix(), StringComparison.Ordinal))
                    return UiStrings.InvestmentPropertyReceipts();
                if (code.StartsWith(UiStrings.BiologicalAssetsPrefix(), StringComparison.Ordinal))
                    return UiStrings.BiologicalAssetTransactions();
                return UiStrings.DisposalOfAssets();
            }

            if (key == UiStrings.AcquisitionOfAssetsAlias()) return UiStrings.AcquisitionOfAssets();
            if (key == UiStrings.LoanReceiptsAlias1() || key == UiStrings.LoanReceiptsAlias2())
                return UiStrings.LoanReceipts();
            if (key == UiStrings.LoanDisbursementsAlias1() || key == UiStrings.LoanDisbursementsAlias2())
                return UiStrings.LoanDisbursements();
            if (key == UiStrings.InvestmentTransactionsAlias1() || key == UiStrings.InvestmentTransactionsAlias2())
                return UiStrings.InvestmentTransactions();
            if (key == UiStrings.InvestmentDisbursementsAlias1() || key == UiStrings.InvestmentDisbursementsAlias2())
                return UiStrings.InvestmentDisbursements();
            if (key == UiStrings.DisposalGainsAlias()) return UiStrings.DisposalGains();
            if (key == UiStrings.DisposalLossesAlias()) return UiStrings.DisposalLosses();
            if (key == UiStrings.SaleOfAssetReceiptsAlias1() || key == UiStrings.SaleOfAssetReceiptsAlias2())
                return UiStrings.SaleOfAssetReceipts();
            if (key == UiStrings.LongTermPayablesAlias1() || key == UiStrings.LongTermPayablesAlias2())
                return UiStrings.LongTermPayables();
            if (key == UiStrings.InvestmentReturnReceiptsAlias1() || key == UiStrings.InvestmentReturnReceiptsAlias2())
                return UiStrings.InvestmentReturnReceipts();
            if (key == UiStrings.Grants()) return UiStrings.Grants();
            if (key == UiStrings.EquityIssuance()) return UiStrings.EquityIssuance();
            if (key == UiStrings.LoanProceeds()) return UiStrings.LoanProceeds();
            if (key == UiStrings.CentralUnitContribution()) return UiStrings.CentralUnitContribution();
            if (key == UiStrings.DividendsPayable() || key == UiStrings.DividendsPayableAlias())
                return UiStrings.DividendsPayable();
            // One stored key can stand for two buckets. Codes starting with the cash-sweeps prefix
            // go to CashSweeps, and all others stay in EquityDividendsPaid.
            // ResolveBucketForAccount makes the same split for outflows.
            if (key == UiStrings.EquityDividendsPaid())
                return code.StartsWith(UiStrings.CashSweepsPrefix(), StringComparison.Ordinal)
                    ? UiStrings.CashSweeps()
                    : UiStrings.EquityDividendsPaid();
            if (key == UiStrings.CashSweeps()) return UiStrings.CashSweeps();
            if (key == UiStrings.DebtRepayment()) return UiStrings.DebtRepayment();

            // Reached only when no alias matched. The set ignores case, so the normalized key is
            // returned as is, and any lookup into a CreateBucketTotals dictionary still finds its
            // slot because that dictionary also ignores case.
            if (DirectBucketKeys.Contains(key))
            {
                return key;
            }

            // An unknown key is treated like a missing one, and the bucket is derived from the
            // account code and direction.
            string fallbackBucket = ResolveBucketForAccount(code, isInflow);
            return !string.IsNullOrWhiteSpace(fallbackBucket)
                ? fallbackBucket
                : UiStrings.NoActivity();
        }

        /// <summary>
        /// Classifies an account code by testing chart ranges in a fixed order, and the first match
        /// wins, so moving a line changes the bucket of any code that falls in two ranges. Codes
        /// that match nothing, and blank codes, go to NoActivity.
        /// </summary>
        private static string ResolveBucketForAccount(string accountCode, bool isInflow)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                return UiStrings.NoActivity();
            }

            // Internal current accounts are checked before direction, so they are never counted as
            // cash activity in either direction.
            if (UasChartMap.CashFlow.InternalCurrentAccounts.Matches(accountCode))
            {
                return UiStrings.NoActivity();
            }

            if (isInflow)
            {
                if (UasChartMap.CashFlow.Grants.Matches(accountCode)) return UiStrings.Grants();
                if (UasChartMap.CashFlow.EquityInstruments.Matches(accountCode)) return UiStrings.EquityIssuance();
                if (UasChartMap.CashFlow.LoansAndLeases.Matches(accountCode)) return UiStrings.LoanProceeds();
                // This prefix test comes before the InvestmentProperty range. An inflow code with
                // this prefix therefore lands in InvestmentPropertyPurchases even when it also
                // matches the investment-property range.
                if (accountCode.StartsWith(UiStrings.InvestmentPropertyPurchasesPrefix(), StringComparison.Ordinal)) return UiStrings.InvestmentPropertyPurchases();
                if (UasChartMap.CashFlow.InvestmentProperty.Matches(accountCode)) return UiStrings.InvestmentPropertyReceipts();
                if (UasChartMap.CashFlow.BiologicalAssets.Matches(accountCode)) return UiStrings.BiologicalAssetTransactions();
                if (UasChartMap.CashFlow.LoansGranted.Matches(accountCode)) return UiStrings.LoanReceipts();
                if (UasChartMap.CashFlow.Investments.Matches(accountCode)) return UiStrings.InvestmentTransactions();
                if (UasChartMap.CashFlow.InvestmentReturns.Matches(accountCode)) return UiStrings.InvestmentReturnReceipts();
                if (UasChartMap.CashFlow.CapitalGains.Matches(accountCode)) return UiStrings.DisposalGains();
                if (UasChartMap.CashFlow.CapitalExpenditureIn.Matches(accountCode)) return UiStrings.DisposalOfAssets();
                if (UasChartMap.CashFlow.NonCurrentDebtors.Matches(accountCode)) return UiStrings.SaleOfAssetReceipts();
                if (UasChartMap.CashFlow.ActivityRevenue.Matches(accountCode)) return UiStrings.ActivityRevenue();
                // Transfer revenue is the root range minus its exclusions. An excluded code falls
                // through to the operating-debtor, inventory and trade-creditor checks below.
                if (UasChartMap.CashFlow.TransferRevenueRoot.Matches(accountCode) && !UasChartMap.CashFlow.TransferRevenueExclusions.Matches(accountCode)) return UiStrings.TransferRevenue();
                if (UasChartMap.CashFlow.OperatingDebtors.Matches(accountCode)) return UiStrings.ReceivablesAndAdvances();
                // Letters of credit are carved out of inventory, here and in the outflow branch.
                if (UasChartMap.CashFlow.Inventory.Matches(accountCode) && !UasChartMap.CashFlow.LettersOfCredit.Matches(accountCode)) return UiStrings.InventoryMovements();
                if (UasChartMap.CashFlow.TradeCreditors.Matches(accountCode)) return UiStrings.TradePayables();
            }
            else
            {
                // Outflow order puts financing ranges first, then investing ranges, then operating
                // uses. Ranges shared with the inflow branch, such as LoansAndLeases and
                // Investments, map to their outflow counterparts here.
                if (UasChartMap.CashFlow.CentralUnitContribution.Matches(accountCode)) return UiStrings.CentralUnitContribution();
                // Equity outflows split on the cash-sweeps prefix, the same way ResolveBucket
                // splits the EquityDividendsPaid key.
                if (UasChartMap.CashFlow.EquityInstruments.Matches(accountCode))
                    return accountCode.StartsWith(UiStrings.CashSweepsPrefix(), StringComparison.Ordinal)
                        ? UiStrings.CashSweeps()
                        : UiStrings.EquityDividendsPaid();
                if (UasChartMap.CashFlow.LoansAndLeases.Matches(accountCode)) return UiStrings.DebtRepayment();
                if (UasChartMap.CashFlow.DividendsPayable.Matches(accountCode)) return UiStrings.DividendsPayable();
                if (UasChartMap.CashFlow.NonCurrentCreditors.Matches(accountCode)) return UiStrings.LongTermPayables();
                if (UasChartMap.CashFlow.LoansGranted.Matches(accountCode)) return UiStrings.LoanDisbursements();
                if (UasChartMap.CashFlow.Investments.Matches(accountCode)) return UiStrings.InvestmentDisbursements();
                if (UasChartMap.CashFlow.CapitalExpenditureOut.Matches(accountCode)) return UiStrings.AcquisitionOfAssets();
                if (UasChartMap.CashFlow.CapitalLosses.Matches(accountCode)) return UiStrings.DisposalLosses();
                if (UasChartMap.CashFlow.Inventory.Matches(accountCode) && !UasChartMap.CashFlow.LettersOfCredit.Matches(accountCode)) return UiStrings.InventoryMovements();
                if (UasChartMap.CashFlow.OperatingUses.Matches(accountCode)) return UiStrings.OperatingDisbursements();
                if (UasChartMap.CashFlow.TransferExpenses.Matches(accountCode)) return UiStrings.GrantPayments();
                if (UasChartMap.CashFlow.TaxesPaid.Matches(accountCode)) return UiStrings.TaxPayments();
                if (UasChartMap.CashFlow.TradeCreditors.Matches(accountCode)) return UiStrings.TradePayables();
                if (UasChartMap.CashFlow.OperatingDebtors.Matches(accountCode)) return UiStrings.ReceivablesAndAdvances();
                if (UasChartMap.CashFlow.ActivityRevenue.Matches(accountCode)) return UiStrings.ActivityRevenue();
            }

            return UiStrings.NoActivity();
        }

        /// <summary>
        /// Returns a new zero-filled dictionary on each call, so callers can add to it freely. Its
        /// keys ignore case and also define DirectBucketKeys in the static constructor.
        /// </summary>
        private static Dictionary<string, decimal> CreateBucketTotals()
        {
            return new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
            {
                [UiStrings.ActivityRevenue()] = 0m,
                [UiStrings.TransferRevenue()] = 0m,
                [UiStrings.ReceivablesAndAdvances()] = 0m,
                [UiStrings.OperatingDisbursements()] = 0m,
                [UiStrings.GrantPayments()] = 0m,
                [UiStrings.InventoryMovements()] = 0m,
                [UiStrings.TaxPayments()] = 0m,
                [UiStrings.TradePayables()] = 0m,
                [UiStrings.InvestmentPropertyPurchases()] = 0m,
                [UiStrings.InvestmentPropertyReceipts()] = 0m,
                [UiStrings.BiologicalAssetTransactions()] = 0m,
                [UiStrings.LoanReceipts()] = 0m,
                [UiStrings.InvestmentTransactions()] = 0m,
                [UiStrings.InvestmentReturnReceipts()] = 0m,
                [UiStrings.DisposalGains()] = 0m,
                [UiStrings.DisposalOfAssets()] = 0m,
                [UiStrings.SaleOfAssetReceipts()] = 0m,
                [UiStrings.AcquisitionOfAssets()] = 0m,
                [UiStrings.LongTermPayables()] = 0m,
                [UiStrings.LoanDisbursements()] = 0m,
                [UiStrings.InvestmentDisbursements()] = 0m,
                [UiStrings.DisposalLosses()] = 0m,
                [UiStrings.Grants()] = 0m,
                [UiStrings.EquityIssuance()] = 0m,
                [UiStrings.LoanProceeds()] = 0m,
                [UiStrings.CashSweeps()] = 0m,
                [UiStrings.CentralUnitContribution()] = 0m,
                [UiStrings.EquityDividendsPaid()] = 0m,
                [UiStrings.DebtRepayment()] = 0m,
                [UiStrings.DividendsPayable()] = 0m
            };
        }

        /// <summary>
        /// Seeds the statement-role defaults at most once until the reset hook registered in the
        /// static constructor clears the flag.
        /// </summary>
        private void EnsureStatementRoles()
        {
            if (_statementRoleSeedsEnsured)
            {
                return;
            }

            try
            {
                var repository = new CashFlowRuleRepository();
                // The schema step runs before seeding, so the defaults have tables to go into.
                // Both calls pass null for their argument.
                repository.EnsureSchema(null);
                repository.SeedStatementRoleDefaults(null);
                // The flag is set only after both steps succeed, so a failed attempt is retried on
                // the next call.
                _statementRoleSeedsEnsured = true;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as InvalidOperationException with the original as the
                // inner exception, and the flag stays false.
                throw new InvalidOperationException("معرفات أسطر بيان التدفقات النقدية على قاعدة البيانات الحالية.", ex);
            }
        }

        /// <summary>
        /// Returns the bucket of the first rule in list order that matches the account, so rule
        /// order is the priority. Returns null for a null or empty list or when no rule matches,
        /// leaving the caller to decide the fallback.
        /// </summary>
        private static string FindBucket(
            string accountCode,
            string accountName,
            List<CashFlowRule> rules)
        {
            if (rules == null || rules.Count == 0)
            {
                return null;
            }

            foreach (var rule in rules)
            {
                if (IsRuleMatch(rule, accountCode, accountName))
                {
                    return rule.CashFlowBucket;
                }
            }

            return null;
        }

        /// <summary>
        /// Same matching as FindBucket, but answers only whether any rule matches. A null list
        /// gives false, and so does an empty one, because the loop never runs.
        /// </summary>
        private static bool AnyRuleMatches(
            string accountCode,
            string accountName,
            List<CashFlowRule> rules)
        {
            if (rules == null)
            {
                return false;
            }

            foreach (var rule in rules)
            {
                if (IsRuleMatch(rule, accountCode, accountName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Dispatches on the rule's match mode. A rule with a blank code or pattern never matches,
        /// which keeps an empty prefix from matching every account.
        /// </summary>
        private static bool IsRuleMatch(CashFlowRule rule, string accountCode, string accountName)
        {
            // A null code becomes empty, so a code rule can never match it, while a NameContains
            // rule still can.
            accountCode = accountCode ?? string.Empty;

            switch (rule.MatchMode)
            {
                // The rule's code is trimmed but the account code is not, and the comparison is
                // case-sensitive. For example, rule "1101 " matches account "1101" but not "
                // 1101".
                case CashFlowMatchMode.ExactCode:
                    return !string.IsNullOrWhiteSpace(rule.AccountCode)
                        && string.Equals(accountCode, rule.AccountCode.Trim(), StringComparison.Ordinal);

                // Ordinal prefix test: rule "11" matches account codes "1101" and "11", but not
                // "21".
                case CashFlowMatchMode.Prefix:
                    return !string.IsNullOrWhiteSpace(rule.AccountCode)
                        && accountCode.StartsWith(rule.AccountCode.Trim(), StringComparison.Ordinal);

                // Name matching ignores case, and a null or blank account name never matches.
                case CashFlowMatchMode.NameContains:
                    return !string.IsNullOrWhiteSpace(rule.AccountNamePattern)
                        && !string.IsNullOrWhiteSpace(accountName)
                        && accountName.IndexOf(rule.AccountNamePattern.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

                // Any match mode not handled above never matches.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Makes a small rounding residual disappear by moving it onto one line, so the lines'
        /// signed sum equals the rounded target total. A residual above tolerance is left alone,
        /// since it is more than rounding.
        /// </summary>
        private static void DistributeRoundingDifference(
            List<(string label, decimal amount, bool isInflow, bool isOperatingDirect)> items,
            decimal targetTotal)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            decimal signedSum = 0m;
            for (int i = 0; i < items.Count; i++)
            {
                // Inflows count positive and outflows negative, so the sum is the net cash of the
                // lines.
                signedSum += items[i].isInflow ? items[i].amount : -items[i].amount;
            }

            decimal residual = targetTotal - signedSum;
            // The tolerance is 15 when statements show no decimal places and 0.15 otherwise.
            decimal statementTolerance = MelroliaDecimalPrecision.StatementDecimals <= 0 ? 15m : 0.15m;

            // No change when the lines already balance, or when the gap is too large to be
            // rounding. For example, a residual of 0.20 with two decimals is left in place.
            if (residual == 0m || Math.Abs(residual) > statementTolerance)
            {
                return;
            }

            int anchorIndex = -1;
            decimal anchorMagnitude = 0m;
            // The anchor is the operating-direct line with the largest absolute amount. Because
            // the test is strictly greater, the earliest of equal lines wins. If every candidate
            // is zero, no anchor is chosen and nothing changes.
            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].isOperatingDirect)
                {
                    continue;
                }

                decimal magnitude = Math.Abs(items[i].amount);
                if (magnitude > anchorMagnitude)
                {
                    anchorMagnitude = magnitude;
                    anchorIndex = i;
                }
            }

            if (anchorIndex >= 0 && anchorMagnitude > 0m)
            {
                var anchor = items[anchorIndex];
                // The sign depends on direction. With inflow 100.00, outflow 40.00 and target
                // 60.05, the residual is 0.05; an inflow anchor becomes 100.05, and an outflow
                // anchor would become 39.95, giving 60.05 either way.
                decimal delta = anchor.isInflow ? residual : -residual;
                // List elements are value tuples, so the adjusted line must be written back as a
                // new tuple; changing a copy would leave the list as it was.
                items[anchorIndex] = (anchor.label, anchor.amount + delta, anchor.isInflow, anchor.isOperatingDirect);
            }
        }

        /// <summary>
        /// Appends the operating section to rows: a section header, the receipts lines with their
        /// total, the payments lines with their total, and net operating cash. The numeric argument
        /// rises by ten with each row, in the order the rows are added.
        /// </summary>
        private static void BuildStatementLines(
            List<StatementLine> rows,
            CashFlowReport context)
        {
            var b = context.Buckets;
            // The target is the report's operating-direct total, passed through the same
            // RoundForStatement call as each line, so both sides of the balance use statement
            // precision.
            decimal operatingDirectTotal = RoundForStatement(context.OperatingDirect);

            // Three receipt buckets are flagged as inflows and five payment buckets as outflows.
            // All eight are marked operating-direct, so any of them can absorb the rounding
            // residual.
            var operatingLines = new List<(string label, decimal amount, bool isInflow, bool isOperatingDirect)>
            {
                (UiStrings.ActivityRevenue(), RoundForStatement(GetAmountOrZero(b, UiStrings.ActivityRevenue())), true, true),
                (UiStrings.TransferRevenue(), RoundForStatement(GetAmountOrZero(b, UiStrings.TransferRevenue())), true, true),
                (UiStrings.ReceivablesAndAdvances(), RoundForStatement(GetAmountOrZero(b, UiStrings.ReceivablesAndAdvances())), true, true),
                (UiStrings.OperatingDisbursements(), RoundForStatement(GetAmountOrZero(b, UiStrings.OperatingDisbursements())), false, true),
                (UiStrings.GrantPayments(), RoundForStatement(GetAmountOrZero(b, UiStrings.GrantPayments())), false, true),
                (UiStrings.InventoryMovements(), RoundForStatement(GetAmountOrZero(b, UiStrings.InventoryMovements())), false, true),
                (UiStrings.TaxPayments(), RoundForStatement(GetAmountOrZero(b, UiStrings.TaxPayments())), false, true),
                (UiStrings.TradePayables(), RoundForStatement(GetAmountOrZero(b, UiStrings.TradePayables())), false, true)
            };

            // Must run before any amount is read, so that the printed lines and their totals use
            // the adjusted figures.
            DistributeRoundingDifference(operatingLines, operatingDirectTotal);

            // Looks up a line by its exact label. The labels in operatingLines are distinct, and a
            // missing label would yield the default tuple's zero amount.
            decimal GetLineItemAmount(string key) => operatingLines.FirstOrDefault(item => item.label == key).amount;

            decimal opInflow = GetLineItemAmount(UiStrings.ActivityRevenue());
            opInflow += GetLineItemAmount(UiStrings.TransferRevenue());
            opInflow += GetLineItemAmount(UiStrings.ReceivablesAndAdvances());

            decimal opOutflow = GetLineItemAmount(UiStrings.OperatingDisbursements());
            opOutflow += GetLineItemAmount(UiStrings.GrantPayments());
            opOutflow += GetLineItemAmount(UiStrings.InventoryMovements());
            opOutflow += GetLineItemAmount(UiStrings.TaxPayments());
            opOutflow += GetLineItemAmount(UiStrings.TradePayables());

            // Receipts minus payments equals the signed sum that DistributeRoundingDifference
            // balanced, so after a residual within tolerance has been absorbed, net operating cash
            // equals the rounded operating-direct total.
            decimal operatingNet = opInflow - opOutflow;

            // Header rows carry EmptyValueText instead of an amount and a guide.
            rows.Add(CreateHeaderRow(UiStrings.OperatingSectionKey(), UiStrings.OperatingSectionCaption(), UiStrings.EmptyValueText(), 10));
            rows.Add(CreateHeaderRow(UiStrings.OperatingReceiptsHeaderKey(), UiStrings.OperatingReceiptsHeaderCaption(), UiStrings.EmptyValueText(), 20));

            rows.Add(CreateAmountRow(
                UiStrings.ActivityRevenue(),
                UiStrings.ActivityRevenueCaption(),
                UasStatementMap.CashFlow.Guide(UiStrings.ActivityRevenue()),
                30,
                GetLineItemAmount(UiStrings.ActivityRevenue()),
                false));

            rows.Add(CreateAmountRow(
                UiStrings.TransferRevenue(),
                UiStrings.TransferRevenueCaption(),
                UasStatementMap.CashFlow.Guide(UiStrings.TransferRevenue()),
                40,
                GetLineItemAmount(UiStrings.TransferRevenue()),
                false));

            // The receivables and trade-payables rows take their guide text from UiStrings, while
            // the other amount rows look it up through UasStatementMap.CashFlow.Guide.
            rows.Add(CreateAmountRow(
                UiStrings.ReceivablesAndAdvances(),
                UiStrings.ReceivablesAndAdvancesCaption(),
                UiStrings.ReceivablesAndAdvancesGuide(),
                50,
                GetLineItemAmount(UiStrings.ReceivablesAndAdvances()),
                false));

            rows.Add(CreateTotalRow(
                UiStrings.OperatingReceiptsTotalKey(),
                UiStrings.OperatingReceiptsTotalCaption(),
                UiStrings.EmptyValueText(),
                60,
                opInflow));

            rows.Add(CreateHeaderRow(UiStrings.OperatingPaymentsHeaderKey(), UiStrings.OperatingPaymentsHeaderCaption(), UiStrings.EmptyValueText(), 70));

            rows.Add(CreateAmountRow(
                UiStrings.OperatingDisbursements(),
                UiStrings.OperatingDisbursementsCaption(),
                UasStatementMap.CashFlow.Guide(UiStrings.OperatingDisbursements()),
                80,
                GetLineItemAmount(UiStrings.OperatingDisbursements()),
                false));

            rows.Add(CreateAmountRow(
                UiStrings.GrantPayments(),
                UiStrings.GrantPaymentsCaption(),
                UasStatementMap.CashFlow.Guide(UiStrings.GrantPayments()),
                90,
                GetLineItemAmount(UiStrings.GrantPayments()),
                false));

            rows.Add(CreateAmountRow(
                UiStrings.InventoryMovements(),
                UiStrings.InventoryMovementsCaption(),
                UasStatementMap.CashFlow.Guide(UiStrings.InventoryMovements()),
                100,
                GetLineItemAmount(UiStrings.InventoryMovements()),
                false));

            rows.Add(CreateAmountRow(
                UiStrings.TaxPayments(),
                UiStrings.TaxPaymentsCaption(),
                UasStatementMap.CashFlow.Guide(UiStrings.TaxPayments()),
                110,
                GetLineItemAmount(UiStrings.TaxPayments()),
                false));

            rows.Add(CreateAmountRow(
                UiStrings.TradePayables(),
                UiStrings.TradePayablesCaption(),
                UiStrings.TradePayablesGuide(),
                120,
                GetLineItemAmount(UiStrings.TradePayables()),
                false));

            rows.Add(CreateTotalRow(
                UiStrings.OperatingPaymentsTotalKey(),
                UiStrings.OperatingPaymentsTotalCaption(),
                UiStrings.EmptyValueText(),
                130,
                opOutflow));

            // Net operating cash is the last row of the section. No investing or financing rows
            // are added by this method.
            rows.Add(CreateTotalRow(
                UiStrings.OperatingNetCashKey(),
                UiStrings.OperatingNetCashCaption(),
                UiStrings.EmptyValueText(),
                140,
                operatingNet));
        }
    }
}
