/*
 * Builds the row lists for a set of schedule disclosures (payables, capex, cash, dividends,
 * salaries, goods and service supplies, other uses, provisions and loans) and picks the extra
 * title text for cash and receivables schedules. Most builders hand a root family, its line
 * families, a row code and a balance basis to BuildSection. Some then take the last row with a
 * non-blank Code as the section total, append adjustment rows, and add a recomputed total,
 * numbering from the highest NoteNo already present. Provisions and loans instead read one
 * BuildLedger report and assemble their rows with AddFamilyRows. One helper queries the database
 * directly and turns any failure into zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Accounting;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Common;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>The balances of the given prefixes summed with the sign of their normal balance under the basis (SumBalances).</summary>
        private static decimal SignedAmountForNormalBalance(Dictionary<string, AccountBalance> balances, IEnumerable<string> prefixes, BalanceBasis basis)
            => SumBalances(balances, prefixes, basis);

        /// <summary>
        /// Adds two kinds of adjustment rows to the payables section and, when either applies, a
        /// new total that subtracts them from BuildSection's total.
        /// </summary>
        private List<DisclosureStandardRow> BuildPayablesRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            decimal supplierDebitCurrent = 0m;
            decimal supplierDebitPrevious = 0m;
            // The callback stores the report's current and previous credit balances, and both
            // return paths pass them to AppendTotalRowIfNonZero.
            var rows = BuildSection(
                UasStatementMap.Disclosures.PayablesRoot, UasStatementMap.Disclosures.PayableLines,
                definition.Code + ".payables_root",
                BalanceBasis.BalanceSheet,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin,
                report =>
                {
                    supplierDebitCurrent = Helpers.DbMoneyHelper.ParseDecimal(report.CurrentCreditBalance);
                    supplierDebitPrevious = Helpers.DbMoneyHelper.ParseDecimal(report.PreviousCreditBalance);
                });
            string customerTitle = UasStatementMap.Disclosures.CustomerAdvances;

            // The current and previous figures come from separate calls, each with its own id,
            // date and flag; any guard in those calls that fails gives zero for that period only.
            decimal customerCurrent = ComputeSupplierDebitAmount(companyId, invariantStartDate, parentAccountId, false);
            decimal customerPrevious = ComputeSupplierDebitAmount(branchId, currentEndDate, parentAccountId, isTamkin);
            decimal staffCurrent = ComputeNettedOffset(companyId, invariantStartDate, parentAccountId);
            // The previous staff figure is computed only when isTamkin is false and both branchId
            // and currentEndDate have values; otherwise it is zero.
            decimal staffPrevious = !isTamkin && branchId.HasValue && currentEndDate.HasValue ? ComputeNettedOffset(branchId.Value, currentEndDate.Value, parentAccountId) : decimal.Zero;

            // With all four adjustments zero, the rows stay exactly as BuildSection produced them,
            // apart from the callback-driven append.
            if (customerCurrent == decimal.Zero && customerPrevious == decimal.Zero && staffCurrent == decimal.Zero && staffPrevious == decimal.Zero)
            {
                return AppendTotalRowIfNonZero(rows, customerTitle, supplierDebitCurrent, supplierDebitPrevious);
            }

            // The last row with a non-blank Code is read as the section total; if there is none,
            // the totals start from zero.
            var existingTotal = rows.LastOrDefault(x => !string.IsNullOrWhiteSpace(x.Code));
            decimal total = existingTotal?.CurrentAmount ?? decimal.Zero;
            decimal totalPrevious = existingTotal?.PreviousAmount ?? decimal.Zero;

            // Numbering continues from the highest NoteNo, so appended rows follow the section
            // even if its rows are not in order; an empty list starts at 1.
            int nextNo = rows.Count == 0 ? 0 : rows.Max(x => x.NoteNo);
            if (customerCurrent != decimal.Zero || customerPrevious != decimal.Zero)
            {
                nextNo += 1;
                // Adjustment rows are shown negated and carry an empty code, so the next
                // LastOrDefault scan does not pick them as a total.
                rows.Add(CreateSectionRow(string.Empty, UasStatementMap.Disclosures.CustomerAdvances, nextNo, -customerCurrent, -customerPrevious));
            }
            if (staffCurrent != decimal.Zero || staffPrevious != decimal.Zero)
            {
                nextNo += 1;
                rows.Add(CreateSectionRow(string.Empty, UasStatementMap.Disclosures.StaffAdvancesNetted, nextNo, -staffCurrent, -staffPrevious));
            }

            nextNo += 1;
            // Example: total 1000, customer 150, staff 50 gives rows -150 and -50 and a new total
            // of 800; the original total row is kept above it.
            rows.Add(CreateTotalRow(definition.IfrsLabel, nextNo, total - customerCurrent - staffCurrent, totalPrevious - customerPrevious - staffPrevious));

            return AppendTotalRowIfNonZero(rows, customerTitle, supplierDebitCurrent, supplierDebitPrevious);
        }

        /// <summary>
        /// Returns the smaller of a positive debit balance on one posting account and a credit
        /// balance on another, rounded, or zero when any guard fails.
        /// </summary>
        private decimal ComputeSupplierDebitAmount(int? companyId, DateTime? endDate, int parentAccountId, bool isTamkin)
        {
            // Any positive parentAccountId, or a missing end date, skips the calculation entirely.
            if (parentAccountId > 0 || !endDate.HasValue)
            {
                return decimal.Zero;
            }
            // A company id is required only when isTamkin is false; with isTamkin true, a null id
            // is passed on to the balance load.
            if (!isTamkin && (!companyId.HasValue || companyId.Value <= 0))
            {
                return decimal.Zero;
            }

            try
            {
                var settings = new PostingAccountSettingsService();
                int debitAccountId = settings.ResolveAccount(Localization2.UiStrings.bkv(), 0, null);
                int creditAccountId = settings.ResolveAccount(Localization2.UiStrings.bkW(), 0, null);
                // Both settings keys must resolve to positive ids that differ, or there is nothing
                // to net.
                if (debitAccountId <= 0 || creditAccountId <= 0 || debitAccountId == creditAccountId)
                {
                    return decimal.Zero;
                }

                var accounts = new DataTable();
                // A single query loads both account rows by id; the loop below maps each id back
                // to its trimmed code.
                database.GetData(Localization2.UiStrings.dFY(), new[]
                {
                    new MySqlParameter(Localization2.UiStrings.cDx(), MySqlDbType.Int32) { Value = debitAccountId },
                    new MySqlParameter(Localization2.UiStrings.cDA(), MySqlDbType.Int32) { Value = creditAccountId }
                }, accounts);

                string debitCode = null;
                string creditCode = null;
                // A row matching neither id is ignored; if either id has no row, its code stays
                // null and the method returns zero below.
                foreach (DataRow row in accounts.Rows)
                {
                    int id = Convert.ToInt32(row[Localization2.UiStrings.ey()]);
                    string code = Convert.ToString(row[Localization2.UiStrings.z()])?.Trim();
                    if (id == debitAccountId)
                    {
                        debitCode = code;
                    }
                    else if (id == creditAccountId)
                    {
                        creditCode = code;
                    }
                }

                if (string.IsNullOrWhiteSpace(debitCode) || string.IsNullOrWhiteSpace(creditCode))
                {
                    return decimal.Zero;
                }
                // Each code must start with its own fixed prefix under ordinal comparison;
                // otherwise the result is zero.
                if (!debitCode.StartsWith(Localization2.UiStrings.BC(), StringComparison.Ordinal) || !creditCode.StartsWith(Localization2.UiStrings.BF(), StringComparison.Ordinal))
                {
                    return decimal.Zero;
                }

                var balances = LoadLedgerBalancesCached(new[] { debitCode, creditCode }, companyId, endDate, 0, false, isTamkin, true);
                // The debit side counts only a positive raw balance, and the credit side only a
                // negative raw balance, flipped to positive.
                decimal debitAmount = balances.TryGetValue(debitCode, out AccountBalance debitBalance) && debitBalance.Raw > decimal.Zero ? debitBalance.Raw : decimal.Zero;
                decimal creditAmount = balances.TryGetValue(creditCode, out AccountBalance creditBalance) && -creditBalance.Raw > decimal.Zero ? -creditBalance.Raw : decimal.Zero;
                // Example: raw balances 300 and -200 give 300 and 200, so the result is 200; a
                // credit raw of +50 makes the credit side 0 and the result 0.
                decimal netted = Math.Min(debitAmount, creditAmount);
                return netted > decimal.Zero ? RoundAmount(netted) : decimal.Zero;
            }
            catch
            {
                // Any exception from settings, the query or the balance load yields zero, so the
                // payables schedule still builds.
                return decimal.Zero;
            }
        }

        /// <summary>
        /// Plain BuildSection call on the capex families on the balance-sheet basis, with no
        /// callback and no extra rows.
        /// </summary>
        private List<DisclosureStandardRow> BuildCapexRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            return BuildSection(UasStatementMap.Disclosures.CapexRoot, UasStatementMap.Disclosures.CapexLines, definition.Code + ".capex_root",
                BalanceBasis.BalanceSheet,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, null);
        }

        /// <summary>
        /// Builds the cash section under a family made from the resolved cash roots and may add a
        /// foreign-exchange loss provision row with a reduced total.
        /// </summary>
        private List<DisclosureStandardRow> BuildCashRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            var cashRoots = ResolveCashRoots();
            var wikalaMetaRoot = new ChartFamily(UasStatementMap.Disclosures.CashParentTitle, cashRoots, cashRoots, true, true);
            // Line families in the letter-of-credit collateral slot are left out of the cash
            // section.
            var lineFamilies = UasStatementMap.Disclosures.CashLines
                .Where(line => line.Slot != UasStatementMap.Disclosures.CashSlotLetterOfCreditCollateral)
                .ToList();
            decimal overdraftCredit = 0m;
            decimal overdraftPrevious = 0m;
            // The callback keeps the report's current and previous debit balances, and each of the
            // three return paths passes them to AppendTotalRowIfNonZero.
            var rows = BuildSection(wikalaMetaRoot, lineFamilies, definition.Code + ".cash_root",
                BalanceBasis.BalanceSheet,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin,
                report =>
                {
                    overdraftCredit = Helpers.DbMoneyHelper.ParseDecimal(report.CurrentDebitBalance);
                    overdraftPrevious = Helpers.DbMoneyHelper.ParseDecimal(report.PreviousDebitBalance);
                });

            // When the FX provision family is not active, no ledger is built for it.
            if (!UasStatementMap.Disclosures.IsActive(UasStatementMap.Disclosures.CashFxLossProvision))
            {
                return AppendTotalRowIfNonZero(rows, UasStatementMap.Disclosures.CashFlowPrimary, overdraftCredit, overdraftPrevious);
            }

            // The FX ledger uses the credit-natural basis, and its sums use that same basis, so
            // both periods share one sign convention.
            var fxReport = BuildLedger(CollectChartPrefixes(UasStatementMap.Disclosures.CashFxLossProvision.Prefixes),
                BalanceBasis.CreditNatural, companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, false);
            decimal fxLoss = SignedAmountForNormalBalance(fxReport.Current, UasStatementMap.Disclosures.CashFxLossProvision.Prefixes, BalanceBasis.CreditNatural);
            decimal fxLossPrevious = SignedAmountForNormalBalance(fxReport.Previous, UasStatementMap.Disclosures.CashFxLossProvision.Prefixes, BalanceBasis.CreditNatural);
            // With both periods zero, the cash rows are returned without the provision row or the
            // new total.
            if (fxLoss == decimal.Zero && fxLossPrevious == decimal.Zero)
            {
                return AppendTotalRowIfNonZero(rows, UasStatementMap.Disclosures.CashFlowPrimary, overdraftCredit, overdraftPrevious);
            }

            var existingTotal = rows.LastOrDefault(x => !string.IsNullOrWhiteSpace(x.Code));
            decimal total = existingTotal?.CurrentAmount ?? decimal.Zero;
            decimal totalPrevious = existingTotal?.PreviousAmount ?? decimal.Zero;
            // The provision row and the total each take the next number through the inline nextNo
            // += 1.
            int nextNo = rows.Count == 0 ? 0 : rows.Max(x => x.NoteNo);
            rows.Add(CreateSectionRow(UasStatementMap.Disclosures.CashFxLossProvision.Join(UasStatementMap.Disclosures.BulletSeparator),
                UasStatementMap.Disclosures.CashFxLossProvision.Title, nextNo += 1, fxLoss, fxLossPrevious));
            // Example: cash total 5000 and FX loss 200 give a provision row of 200 and a new total
            // of 4800.
            rows.Add(CreateTotalRow(Localization2.UiStrings.CUe(), nextNo += 1, total - fxLoss, totalPrevious - fxLossPrevious));

            return AppendTotalRowIfNonZero(rows, UasStatementMap.Disclosures.CashFlowPrimary, overdraftCredit, overdraftPrevious);
        }

        private static string[] ResolveCashRoots()
        {
            return CashFlowRuleRepository.ResolveCashAndEquivalentsRoots(
                UasStatementMap.Disclosures.CashCurrentAssetsRoot,
                UasStatementMap.Disclosures.CashRoot.Title);
        }

        /// <summary>
        /// Returns an empty array when the rejected-cheques family is inactive or already lies
        /// inside the cash roots; otherwise it returns a one-element array.
        /// </summary>
        private static ChartFamily[] GetRejectedChequeFamilies()
        {
            string[] cashRoots = ResolveCashRoots();
            if (!UasStatementMap.Disclosures.IsActive(UasStatementMap.Disclosures.ReceivablesRejectedCheques)
                || CashFlowRuleRepository.IsFamilyWithinCashRoots(UasStatementMap.Disclosures.ReceivablesRejectedCheques, cashRoots))
                return new ChartFamily[0];
            return new[] { UasStatementMap.Disclosures.ReceivablesRejectedCheques };
        }

        /// <summary>
        /// Gives the schedule's extra title text: built text for cash schedules, a fixed note for
        /// receivables under a condition, and null for a null definition or any other kind.
        /// </summary>
        private static string BuildScheduleTitle(DisclosureDefinition definition, DataTable rawData = null)
        {
            if (definition == null)
            {
                return null;
            }

            if (definition.Kind == DisclosureReportKind.CashSchedule)
            {
                string[] cashRoots = ResolveCashRoots();
                // The cash roots are sorted ordinally before joining with ", ", so the title does
                // not depend on the order the repository returns them in.
                string wikalaNote = UasStatementMap.Disclosures.CashFlowPrimary
                    + string.Join(", ", cashRoots.OrderBy(family => family, StringComparer.Ordinal))
                    + UasStatementMap.Disclosures.CashFlowTail;
                bool rejectedChequesWithinCash = CashFlowRuleRepository.IsFamilyWithinCashRoots(
                    UasStatementMap.Disclosures.ReceivablesRejectedCheques, cashRoots);
                // The trailing text changes with whether rejected cheques fall inside the cash
                // roots.
                string wikalaWadi = rejectedChequesWithinCash
                    ? UasStatementMap.Disclosures.CashRejectedChequesSeparateLowerBranch
                    : UasStatementMap.Disclosures.CashRejectedChequesReclassified;

                return wikalaNote + wikalaWadi;
            }

            if (definition.Kind == DisclosureReportKind.ReceivablesSchedule)
            {
                var rejectedChequeFamily = GetRejectedChequeFamilies();
                // The receivables note needs an active rejected-cheques family outside the cash
                // roots and a material balance under the prefix; with rawData left null, the check
                // returns false.
                if (rejectedChequeFamily.Length > 0 && HasMaterialPrefixBalance(rawData, UasStatementMap.Disclosures.RejectedChequeAccountPrefix))
                {
                    return UasStatementMap.Disclosures.RejectedChequeCashNote;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether any row whose trimmed AccountDetailHead starts with the prefix has a
        /// current or previous credit balance above 0.005 in absolute value.
        /// </summary>
        private static bool HasMaterialPrefixBalance(DataTable rawData, string prefix)
        {
            if (rawData == null || string.IsNullOrWhiteSpace(prefix) || !rawData.Columns.Contains("AccountDetailHead"))
            {
                return false;
            }

            // Returns at the first matching row with a material balance; rows whose name lacks the
            // prefix are skipped.
            foreach (DataRow row in rawData.Rows)
            {
                var name = (Convert.ToString(row["AccountDetailHead"]) ?? string.Empty).Trim();
                if (!name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // A missing credit column or a DBNull value counts as 0; debit columns are never
                // looked at.
                decimal current = rawData.Columns.Contains("CurrentCreditBalance")
                    && row["CurrentCreditBalance"] != DBNull.Value
                    ? Convert.ToDecimal(row["CurrentCreditBalance"])
                    : 0m;
                decimal previous = rawData.Columns.Contains("PreviousCreditBalance")
                    && row["PreviousCreditBalance"] != DBNull.Value
                    ? Convert.ToDecimal(row["PreviousCreditBalance"])
                    : 0m;
                // Example: 0.004 is not material, 0.006 is, and -0.01 is too because of the
                // absolute value.
                if (Math.Abs(current) > 0.005m || Math.Abs(previous) > 0.005m)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Plain BuildSection call on the dividend families on the balance-sheet basis, with no
        /// callback.
        /// </summary>
        private List<DisclosureStandardRow> BuildDividendRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            return BuildSection(UasStatementMap.Disclosures.DividendsRoot, UasStatementMap.Disclosures.DividendLines, definition.Code + ".dividends_root",
                BalanceBasis.BalanceSheet,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, null);
        }

        /// <summary>
        /// Builds the salary expense section on the profit-and-loss basis and, when an OCI
        /// remeasurement amount exists, adds it and a recognized total.
        /// </summary>
        private List<DisclosureStandardRow> BuildSalaryRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            var rows = BuildSection(UasStatementMap.Disclosures.SalariesRoot, UasStatementMap.Disclosures.SalaryLines, definition.Code + ".salaries_root",
                BalanceBasis.ProfitLoss,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, null);
            // The last coded row serves as the expense total that the OCI adjustment is subtracted
            // from.
            var existingTotal = rows.LastOrDefault(x => !string.IsNullOrWhiteSpace(x.Code));
            decimal expenseTotalCurrent = existingTotal?.CurrentAmount ?? decimal.Zero;
            decimal expenseTotalPrevious = existingTotal?.PreviousAmount ?? decimal.Zero;
            int nextNo = rows.Count == 0 ? 0 : rows.Max(x => x.NoteNo);
            decimal ociCharge = decimal.Zero;
            decimal ociChargePrevious = decimal.Zero;
            if (UasStatementMap.Disclosures.IsActive(UasStatementMap.Disclosures.SalariesOciRemeasurement))
            {
                var adjustment = BuildLedger(CollectChartPrefixes(UasStatementMap.Disclosures.SalariesOciRemeasurement.Prefixes),
                    BalanceBasis.ProfitLoss, companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, false);
                ociCharge = SignedAmountForNormalBalance(adjustment.Current, UasStatementMap.Disclosures.SalariesOciRemeasurement.Prefixes, BalanceBasis.ProfitLoss);
                ociChargePrevious = SignedAmountForNormalBalance(adjustment.Previous, UasStatementMap.Disclosures.SalariesOciRemeasurement.Prefixes, BalanceBasis.ProfitLoss);
            }

            // With no OCI amount, which includes an inactive OCI family, only the existing total
            // row is relabelled.
            if (ociCharge == decimal.Zero && ociChargePrevious == decimal.Zero)
            {
                if (existingTotal != null)
                {
                    // The label is changed on the row object already in the list; no new row is
                    // added.
                    existingTotal.Description = UasStatementMap.Disclosures.SalariesRecognizedTotal;
                }

                return rows;
            }

            // The OCI row shows the charge negated, and the new total is the expense total minus
            // the charge, e.g. 10000 and 400 give -400 and 9600.
            rows.Add(CreateSectionRow(UasStatementMap.Disclosures.SalariesOciRemeasurement.Join(UasStatementMap.Disclosures.BulletSeparator),
                UasStatementMap.Disclosures.SalariesOciRemeasurement.Title, nextNo += 1,
                -ociCharge, -ociChargePrevious));
            rows.Add(CreateTotalRow(UasStatementMap.Disclosures.SalariesRecognizedTotal, nextNo += 1,
                expenseTotalCurrent - ociCharge, expenseTotalPrevious - ociChargePrevious));
            return rows;
        }

        /// <summary>
        /// Goods and service supplies each run BuildSection on the profit-and-loss basis with a
        /// fixed disclosure code rather than one taken from a definition.
        /// </summary>
        private List<DisclosureStandardRow> BuildGoodsSupplyRows(int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            return BuildSection(UasStatementMap.Disclosures.GoodsSuppliesRoot, UasStatementMap.Disclosures.GoodsSupplyLines, UasStatementMap.Disclosures.GoodsDisclosureCode,
                BalanceBasis.ProfitLoss,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, null);
        }

        private List<DisclosureStandardRow> BuildServiceSupplyRows(int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            return BuildSection(UasStatementMap.Disclosures.ServiceSuppliesRoot, UasStatementMap.Disclosures.ServiceSupplyLines, UasStatementMap.Disclosures.ServiceSuppliesDisclosureCode,
                BalanceBasis.ProfitLoss,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, null);
        }

        /// <summary>
        /// No root family is passed here, so BuildSection receives only the other-use line
        /// families.
        /// </summary>
        private List<DisclosureStandardRow> BuildOtherUseRows(int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            return BuildSection(null, UasStatementMap.Disclosures.OtherUseLines, UasStatementMap.Disclosures.OtherUseDisclosureCode,
                BalanceBasis.ProfitLoss,
                companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, null);
        }

        /// <summary>
        /// Builds the provisions schedule from one credit-natural ledger over the root's prefixes,
        /// then adds a closing total and, when present, an asset-contra row with a net total.
        /// </summary>
        private List<DisclosureStandardRow> BuildProvisionRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            var rows = new List<DisclosureStandardRow>();
            int no = 0;
            var inventoryReport = BuildLedger(CollectChartPrefixes(UasStatementMap.Disclosures.ProvisionsRoot.Prefixes),
                BalanceBasis.CreditNatural, companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, true);
            // AddFamilyRows and AddFamilyWithTotal share the running number through ref no, and
            // each returns a pair read as current (Item1) and previous (Item2).
            var lossRow = AddFamilyRows(rows, ref no, UasStatementMap.Disclosures.ProvisionLines, inventoryReport, true);
            var parentRow = AddFamilyWithTotal(rows, ref no, UasStatementMap.Disclosures.ProvisionsRoot, UasStatementMap.Disclosures.ProvisionLines, inventoryReport);

            // The closing total is the sum of both returned pairs, per period.
            decimal closingCurrent = lossRow.Item1 + parentRow.Item1;
            decimal closingPrevious = lossRow.Item2 + parentRow.Item2;
            rows.Add(CreateTotalRow(UasStatementMap.Disclosures.ProvisionsClosingTitle, no += 1, closingCurrent, closingPrevious));

            // The asset-contra amounts are summed from the same provisions report, and the two
            // rows are added only when either period is nonzero.
            if (UasStatementMap.Disclosures.IsActive(UasStatementMap.Disclosures.ProvisionsPresentedAsAssetContras))
            {
                decimal showed = SignedAmountForNormalBalance(inventoryReport.Current, UasStatementMap.Disclosures.ProvisionsPresentedAsAssetContras.Prefixes, BalanceBasis.CreditNatural);
                decimal showedPrevious = SignedAmountForNormalBalance(inventoryReport.Previous, UasStatementMap.Disclosures.ProvisionsPresentedAsAssetContras.Prefixes, BalanceBasis.CreditNatural);
                if (showed != decimal.Zero || showedPrevious != decimal.Zero)
                {
                    rows.Add(CreateSectionRow(UasStatementMap.Disclosures.ProvisionsPresentedAsAssetContras.Join(UasStatementMap.Disclosures.BulletSeparator),
                        UasStatementMap.Disclosures.ProvisionsPresentedAsAssetContras.Title, no += 1, showed, showedPrevious));
                    // Example: closing 900 and contras 300 give a net disclosure total of 600.
                    rows.Add(CreateTotalRow(UasStatementMap.Disclosures.ProvisionsNetDisclosureTitle, no += 1, closingCurrent - showed, closingPrevious - showedPrevious));
                }
            }

            return rows;
        }

        /// <summary>
        /// Builds the loan schedule from one ledger over all loan line prefixes, with a granted
        /// block shown only when it has a nonzero row, then a received block that is always shown.
        /// </summary>
        private List<DisclosureStandardRow> BuildLoanRows(DisclosureDefinition definition, int companyId, int? branchId, DateTime invariantStartDate, DateTime? currentEndDate, int parentAccountId, bool isTamkin)
        {
            var rows = new List<DisclosureStandardRow>();
            int no = 0;
            var loanReport = BuildLedger(CollectChartPrefixes(UasStatementMap.Disclosures.LoanLines),
                BalanceBasis.BalanceSheet, companyId, branchId, invariantStartDate, currentEndDate, parentAccountId, isTamkin, true);

            // Granted rows go into a separate list with a copy of the counter, so skipping them
            // leaves no gap in the numbering.
            var grantedRows = new List<DisclosureStandardRow>();
            int grantedNo = no;
            var granted = AddFamilyRows(grantedRows, ref grantedNo, UasStatementMap.Disclosures.LoansGrantedLines, loanReport, true);
            // Only when some granted row is nonzero are the rows merged, the counter advanced and
            // the granted total added.
            if (grantedRows.Any(x => x.CurrentAmount != decimal.Zero || x.PreviousAmount != decimal.Zero))
            {
                rows.AddRange(grantedRows);
                no = grantedNo;
                rows.Add(CreateTotalRow(Localization2.UiStrings.Dqj(), no += 1, granted.Item1, granted.Item2));
            }

            // The received rows and their total are added even when every amount is zero.
            var received = AddFamilyRows(rows, ref no, UasStatementMap.Disclosures.LoansReceivedLines, loanReport, true);
            rows.Add(CreateTotalRow(Localization2.UiStrings.DqL(), no += 1, received.Item1, received.Item2));
            return rows;
        }
    }
}
