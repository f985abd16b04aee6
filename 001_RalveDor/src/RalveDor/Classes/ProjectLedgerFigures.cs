/*
 * Builds a per-project snapshot of contract figures by running one SQL query over the posted
 * general ledger and the cost-centre table, summing each figure up to and including an as-of date.
 * Load resolves the project control accounts and the work-in-progress account list, builds the
 * query, and maps each result row into an immutable ProjectLedgerFigures instance. The computed
 * properties then derive profit, completion, billing and contract-position figures from those
 * stored totals alone, with no further database access. ComputeContractNetting calls Load for
 * every project and offsets contract assets against billings and advances. The nested
 * ContractNetting holds that result, can cap it by account balances, and can total it by
 * account-code prefix.
 */
namespace RalveDor.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// Project figures read from the posted ledger up to a calendar date.
    /// </summary>
    public sealed class ProjectLedgerFigures
    {
        // Project identity --------------------------------------------------------------------------------
        public int CenterId { get; private set; }
        public string CenterCode { get; private set; }
        public string CenterName { get; private set; }
        public string ParentName { get; private set; }
        public string Status { get; private set; }
        public string ContractNo { get; private set; }
        public int? ContractId { get; private set; }
        public decimal ContractValue { get; private set; }
        public decimal EstimatedTotalCost { get; private set; }
        /// <summary>
        /// The completion percentage held on the project profile. CompletionPercent returns it
        /// whenever the percentage is not recomputed from cost.
        /// </summary>
        public decimal StoredCompletionPercent { get; private set; }
        public string RevenueMethod { get; private set; }
        /// <summary>
        /// Normalised pricing mode; a null column is read as 1 before normalisation.
        /// </summary>
        public byte PricingMode { get; private set; }
        public decimal? CostPlusPercent { get; private set; }
        public string ProjectManager { get; private set; }
        public string Location { get; private set; }
        public DateTime? StartDate { get; private set; }
        public DateTime? EndDate { get; private set; }
        public DateTime? ProfileUpdatedAt { get; private set; }
        /// <summary>
        /// Closing date taken from the close-log column. ClosedOn prefers it over any derived date.
        /// </summary>
        public DateTime? LoggedClosedAt { get; private set; }

        // Control accounts --------------------------------------------------------------------------------
        public int? CustomerAccountId { get; private set; }
        public string CustomerName { get; private set; }
        public string WipAccountCode { get; private set; }
        public string WipAccountName { get; private set; }
        /// <summary>
        /// Contract-asset account read from the project row; 0 when the column is null.
        /// ComputeContractNetting skips projects left at 0.
        /// </summary>
        public int ContractAssetAccountId { get; private set; }
        public int AdvancesAccountId { get; private set; }
        /// <summary>
        /// Copied from the resolved billing account, so every project loaded in one call carries
        /// the same id.
        /// </summary>
        public int BillingAccountId { get; private set; }
        /// <summary>
        /// Set after mapping: true only when the project's customer account id is present, the
        /// asset account id is positive, and the two are equal.
        /// </summary>
        public bool ContractAssetOnCustomerAccount { get; private set; }

        // Contract costs ----------------------------------------------------------------------------------
        /// <summary>Construction cost recognised in the project's work-in-progress account group.</summary>
        public decimal CostIncurred { get; private set; }
        /// <summary>
        /// Credit-minus-debit total of the contract revenue lines, plus the recognition transfer
        /// and release legs.
        /// </summary>
        public decimal ContractRevenue { get; private set; }
        /// <summary>
        /// Debit-minus-credit total of the loss and maintenance expense accounts. It includes lines
        /// found in cost vouchers and in recognition legs.
        /// </summary>
        public decimal ProvisionExpense { get; private set; }
        /// <summary>
        /// Credit-minus-debit total of the loss and maintenance release accounts, gathered from the
        /// same four kinds of lines as ProvisionExpense.
        /// </summary>
        public decimal ProvisionRelease { get; private set; }

        /// <summary>Incidental income posted for the project — not contract revenue.</summary>
        public decimal IncidentalRevenue { get; private set; }
        /// <summary>
        /// Debit-minus-credit total of every account in the work-in-progress scope list.
        /// </summary>
        public decimal WipBalance { get; private set; }
        /// <summary>
        /// Net debit balance on the project's own ledger account (the GL_ID column of the project
        /// row).
        /// </summary>
        public decimal CustomerBalance { get; private set; }

        /// <summary>Gross invoicing to date — debits on the project customer account.</summary>
        public decimal CustomerDebits { get; private set; }

        /// <summary>Gross collections to date — credits on the project customer account.</summary>
        public decimal CollectionsToDate { get; private set; }
        /// <summary>
        /// Credit-minus-debit balance of the resolved advances account, so advances received show
        /// as positive.
        /// </summary>
        public decimal AdvancesBalance { get; private set; }
        /// <summary>
        /// Debit-minus-credit balance of the resolved contract-asset account.
        /// </summary>
        public decimal ContractAssetBalance { get; private set; }
        /// <summary>
        /// Credit-minus-debit balance of the resolved billing account.
        /// </summary>
        public decimal BillingBalance { get; private set; }
        /// <summary>
        /// Gross debits on lines matching the billing-table condition. It is 0 when that table is
        /// absent, because the condition is then always false.
        /// </summary>
        public decimal CertifiedToDate { get; private set; }

        // Cost analysis ----------------------------------------------------------------------------------
        public decimal CostWages { get; private set; }
        /// <summary>
        /// Material share of work-in-progress cost, net of credits.
        /// </summary>
        public decimal CostMaterials { get; private set; }
        /// <summary>
        /// Subcontract share; type-4 voucher lines always reduce it.
        /// </summary>
        public decimal CostSubcontractors { get; private set; }
        /// <summary>
        /// Work-in-progress lines that match none of the wage, material or subcontract conditions.
        /// </summary>
        public decimal CostOther { get; private set; }

        // Provisions and retention ------------------------------------------------------------------------
        public decimal LossProvisionBalance { get; private set; }
        /// <summary>
        /// Credit-minus-debit balance of the maintenance provision account, including lines in cost
        /// vouchers.
        /// </summary>
        public decimal MaintenanceProvisionBalance { get; private set; }
        /// <summary>
        /// Debit-minus-credit balance of the retention receivable account.
        /// </summary>
        public decimal RetentionReceivableBalance { get; private set; }

        /// <summary>Revenue actually booked by the ledger's recognition entries.</summary>
        public decimal RevenueRecognized { get; private set; }

        // Activity window ---------------------------------------------------------------------------------
        public DateTime? FirstActivityDate { get; private set; }
        /// <summary>
        /// Latest work-in-progress voucher date. ClosedOn falls back on it when the project has no
        /// logged closing date.
        /// </summary>
        public DateTime? LastActivityDate { get; private set; }

        // Derived figures ---------------------------------------------------------------------------------
        public bool IsManualMethod => string.Equals(RevenueMethod, MelroliaChartSql.ConstRevenuemethodmanual, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike IsManualMethod, the stored method passes through NormalizeRevenueMethod before
        /// the comparison.
        /// </summary>
        public bool IsCostToCostMethod => RalveDor.AppForms.Projects.ProjectProfileService.NormalizeRevenueMethod(RevenueMethod) == MelroliaChartSql.ConstRevenuemethodcosttocost;
        /// <summary>
        /// Case-insensitive match of the status text against the closed status constant.
        /// </summary>
        public bool IsClosed => string.Equals(Status, MelroliaChartSql.ConstStatpro_closed, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Revenue less cost. For example, revenue 1,000 and cost 850 give 150.
        /// </summary>
        public decimal GrossProfitToDate => ContractRevenue - CostIncurred;
        /// <summary>
        /// Net charge for provisions: expense minus release. A positive value lowers ProfitToDate.
        /// </summary>
        public decimal ProvisionsNet => ProvisionExpense - ProvisionRelease;

        /// <summary>The profit the contract carries after provisions, including incidental income.</summary>
        public decimal ProfitToDate => GrossProfitToDate - ProvisionsNet + IncidentalRevenue;
        /// <summary>
        /// Zero revenue yields 0 rather than a division error. Otherwise profit over revenue is
        /// rounded to two places, away from zero. For example, profit 125 over revenue 800 gives
        /// 15.625, which rounds to 15.63.
        /// </summary>
        public decimal MarginPercent => ContractRevenue == 0 ? 0m : Math.Round(ProfitToDate / ContractRevenue * 100m, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Completion, recomputed from the ledger under the cost-to-cost method. The stored figure is the
        /// fallback when no estimate exists.
        /// </summary>
        public decimal CompletionPercent
        {
            // Cost-to-cost with an estimate divides cost by estimate and caps at 100. For example,
            // 450 / 600 gives 75.00, while 700 / 600 gives 116.67, which is capped to 100.
            get
            {
                // Both conditions must hold. A zero or negative estimate falls through to the
                // stored figure, which also avoids division by zero.
                if (IsCostToCostMethod && EstimatedTotalCost > 0m)
                {
                    // Rounded to two places before the cap is applied.
                    return Math.Min(100m, Math.Round(CostIncurred / EstimatedTotalCost * 100m, 2, MidpointRounding.AwayFromZero));
                }
                // Returned for any other method, and for cost-to-cost with no positive estimate.
                return StoredCompletionPercent;
            }
        }

        /// <summary>Whole-contract profit expected once the revised estimate is reached.</summary>
        public decimal ExpectedProfit => EstimatedTotalCost > 0m ? ContractValue - Math.Max(EstimatedTotalCost, CostIncurred) : 0m;

        /// <summary>The estimated cost still to be incurred.</summary>
        public decimal EstimatedCostToComplete => EstimatedTotalCost > 0m ? Math.Max(0m, EstimatedTotalCost - CostIncurred) : 0m;

        /// <summary>The contract's remaining performance obligation — the revenue still to be recognised.</summary>
        public decimal RemainingPerformanceObligation => Math.Max(0m, ContractValue - ContractRevenue);

        /// <summary>
        /// Invoicing to date — contract revenue less the contract asset plus the billing liability, or the
        /// customer account's debits when the contract asset shares that account.
        /// </summary>
        public decimal BilledToDate
        {
            // The two branches measure invoicing differently. They depend on
            // ContractAssetOnCustomerAccount, which Load sets after the row is mapped.
            get
            {
                if (ContractAssetOnCustomerAccount)
                {
                    // With a shared account, the asset balance and the customer balance cannot be
                    // told apart, so gross customer debits stand in for invoicing.
                    return CustomerDebits;
                }

                // For example, revenue 1,000, asset 300 and billing 50 give 750 invoiced.
                return ContractRevenue - ContractAssetBalance + BillingBalance;
            }
        }

        /// <summary>
        /// The net contract position — a debit asset for revenue recognised ahead of invoicing, a credit
        /// liability for invoicing ahead of revenue and for advances still to be recognised.
        /// </summary>
        public decimal NetContractPosition => (ContractAssetOnCustomerAccount ? 0m : ContractAssetBalance) - BillingBalance - AdvancesBalance;
        /// <summary>
        /// Positive part of the net position; 0 when the position is a liability.
        /// </summary>
        public decimal ContractAssetNet => Math.Max(0m, NetContractPosition);
        /// <summary>
        /// Magnitude of a negative net position. For example, −80 gives 80, and any positive
        /// position gives 0.
        /// </summary>
        public decimal ContractLiabilityNet => Math.Max(0m, -NetContractPosition);

        /// <summary>The cash position of the contract — collections plus advances received, less the cost incurred.</summary>
        public decimal NetFundingPosition => CollectionsToDate + AdvancesBalance - CostIncurred;
        /// <summary>
        /// Zero contract value gives 0. The ratio is rounded to four places, not two like
        /// MarginPercent.
        /// </summary>
        public decimal CostToContractPercent => ContractValue == 0 ? 0m : Math.Round(CostIncurred / ContractValue * 100m, 4, MidpointRounding.AwayFromZero);

        /// <summary>When the project closed — the logged closing date where recorded, otherwise the later of the last ledger movement and the last profile edit.</summary>
        public DateTime? ClosedOn
        {
            // Returns null for any project whose status is not closed, whatever dates are
            // recorded.
            get
            {
                if (!IsClosed)
                {
                    return null;
                }
                if (LoggedClosedAt.HasValue)
                {
                    // Time of day is dropped, so comparisons against other dates work on whole
                    // days.
                    return LoggedClosedAt.Value.Date;
                }
                // The profile edit timestamp, reduced to its date.
                DateTime? recorded = ProfileUpdatedAt.HasValue ? ProfileUpdatedAt.Value.Date : (DateTime?)null;
                if (!recorded.HasValue)
                {
                    // With no profile date, the last ledger movement is used; this is still null
                    // when there was no ledger activity.
                    return LastActivityDate;
                }
                // The later of the two dates wins. For example, a profile edit on 10 May and a
                // last movement on 20 May give 20 May.
                return LastActivityDate.HasValue && recorded.Value < LastActivityDate.Value ? LastActivityDate : recorded;
            }
        }

        /// <summary>True when the project is open on the given date — started, not yet closed.</summary>
        public bool InProgressAt(DateTime date)
        {
            // Any time part of the argument is dropped.
            DateTime d = date.Date;
            // Either the first work-in-progress movement or the profile start date on or before
            // the day counts as started.
            bool started = (FirstActivityDate.HasValue && FirstActivityDate.Value <= d) || (StartDate.HasValue && StartDate.Value.Date <= d);
            if (!started)
            {
                return false;
            }

            DateTime? closed = ClosedOn;
            // The comparison is strict, so on its closing day a project no longer counts as in
            // progress.
            return !closed.HasValue || closed.Value > d;
        }

        // The names the disclosure schedules use for InProgressAt and the retention balance.
        public bool IsInProgress(DateTime date) => InProgressAt(date);
        public decimal RetentionReceivable => RetentionReceivableBalance;

        /// <summary>
        /// For example, code "P12" and name "Bridge" give "P12 — Bridge". A blank code gives the
        /// name alone, or an empty string when the name is null.
        /// </summary>
        public string Caption => !string.IsNullOrWhiteSpace(CenterCode) ? CenterCode + " — " + CenterName : CenterName ?? string.Empty;
        /// <summary>
        /// Reflects work-in-progress lines only. Revenue or billing postings alone leave this
        /// false.
        /// </summary>
        public bool HasLedgerActivity => FirstActivityDate.HasValue;

        /// <summary>
        /// Private, so instances are created only by Load, which sets every property.
        /// </summary>
        private ProjectLedgerFigures()
        {
        }

        /// <summary>
        /// Loads one figures record per project, accumulated from the posted journal up to
        /// <paramref name="asOfDate"/> (inclusive). Pass <c>0</c> for every project, or a centre id for one.
        /// </summary>
        public static List<ProjectLedgerFigures> Load(DatabaseAccess db, DateTime asOfDate, int centerId = 0)
        {
            // A null database handle fails at once, before any query is built.
            if (db == null)
            {
                throw new ArgumentNullException("db");
            }

            // The requested centre id passes through Enforce first, and its result alone decides
            // whether a single-centre filter is added below.
            centerId = MelroliaCostCenterScope.Enforce(centerId, null);

            var list = new List<ProjectLedgerFigures>();
            // Without this table the query is not run and an empty list is returned.
            if (!MelroliaSchemaProbeCache.TableExists(db, CenterResultSql.ConstProjectcontractbalancesTable))
            {
                return list;
            }

            // Resolves the control accounts once; their ids feed both the SQL fragments and the
            // parameters below.
            ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(db);
            // Bound as @wipParent to find the work-in-progress account heading whose code prefixes
            // each project code.
            string wipParentCode = CenterResultSql.ResolveWipParentCode(db);
            // Comma list of work-in-progress account ids, spliced directly into every IN (...)
            // clause; CodeListOf guarantees that list is never empty.
            string wipScopeCodes = CodeListUnder(db);

            // Everything up to the end of the date.
            string condition = CenterResultSql.ProjectLifeToDateCondition(PostedEntriesSqlFilter.ConstPosteddocbook, CenterResultSql.ConstGldetailsTable, CenterResultSql.ConstGlmasterTable)
                + PostedEntriesSqlFilter.Clause(PostedEntriesSqlFilter.ConstPosteddocbook);

            // Accounts removed from the cost-voucher test below.
            string excludedCostAccounts = accounts.ExcludedCostAccountsSqlList;
            // Revenue-account predicate used by ContractRevenue and RevenueRecognized.
            string revenueCondition = ProjectLedgerAccounts.ContractRevenueAccountCondition(CenterResultSql.ConstGldetailsTable);

            // Loss and maintenance expense ids as one list. Unset ids are dropped, and if both are
            // unset the list becomes the zero constant.
            string provisionExpenseCodes = CodeListOf(accounts.LossExpense, accounts.MaintenanceExpense);
            // Release account ids, built the same way.
            string provisionReleaseCodes = CodeListOf(accounts.LossRelease, accounts.MaintenanceRelease);

            // Predicate for recognition transfer legs. It is ORed into the revenue, provision and
            // RevenueRecognized sums.
            string recognitionLegCondition = ProjectLedgerAccounts.RecognitionTransferLegCondition(
                CenterResultSql.ConstGldetailsTable, wipScopeCodes, "@recognizedCost", accounts.RecognizedCost, CenterResultSql.ConstGldetailsTable);
            // The release-leg predicate applies only when a recognised-cost account is configured;
            // otherwise an always-false condition keeps the OR branches harmless.
            string recognitionReleaseCondition = accounts.RecognizedCost > 0
                ? ProjectLedgerAccounts.RecognitionReleaseLegCondition(CenterResultSql.ConstGldetailsTable, wipScopeCodes, CenterResultSql.ConstGldetailsTable, accounts.RecognizedCost)
                : CenterResultSql.ConstFalseSqlCondition;

            // Selects lines whose voucher also touches a work-in-progress account outside the
            // excluded list. It is used to pick up provision entries posted inside cost vouchers.
            string costVouchers = "d.VOUCHERID IN (SELECT VOUCHERID FROM `" + CenterResultSql.ConstGldetailsTable + "` mm WHERE mm.ACCODE IN (" + wipScopeCodes + ") AND mm.ACCODE NOT IN (" + excludedCostAccounts + "))";

            // CertifiedToDate reads the billing-table condition only when that table exists;
            // otherwise it sums to 0.
            string billingAccountSql = MelroliaSchemaProbeCache.TableExists(db, CenterResultSql.ConstStabillingTable)
                ? CenterResultSql.BillingTableContractAssetCondition(CenterResultSql.ConstGldetailsTable)
                : CenterResultSql.ConstFalseSqlCondition;

            // One row per project, with every figure a correlated subquery. Each is COALESCEd to
            // 0, apart from the two activity dates, which stay null when there are no lines. Every
            // subquery limits voucher dates to before @asOf. Only active detail centres (Iscode =
            // 1, GL_Act = 1) with one of three statuses are returned, ordered by code.
            string sql =
                "SELECT pb.Cc_Centerid, pb.Cc_Centercode, pb.Cc_Centername, parent.Cc_Centername AS ParentName, pb.Cc_Centerstatus, " +
                "       pb.Cc_Centercontractor, pb.GlvsCenterRef, pb.Cc_Centercontractamount, pb.Cc_Centerestimatedamount, " +
                "       pb.Cc_Centerpercent, pb.Cc_Centerworktype, pb." + MelroliaScema.ConstCccenterpricingmodeColumn + ", pb." + MelroliaScema.ConstCccentercostpluspercentColumn + ", pb.Cc_Pmcenter, pb.Cc_Location, " +
                "       pb.Cc_Startdate, pb.Cc_Enddate, pb.upT_timstamp, pb." + MelroliaScema.ConstClosedcontractlogcolumn + ", " +
                "       cust.ID_Gltyp, cust.GL_Name AS CustomerName, " +
                "       code.Code AS WipAccountCode, code.Name AS WipAccountName, " +
                "       pb." + accounts.ContractAssetColumn + ", pb." + accounts.AdvancesColumn + ", " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `postedvouchdetails` d INNER JOIN `postedvouchmaster` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + "), 0) AS CostIncurred, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE (m.VOUCHERDATE < @asOf AND " + condition + " AND (" + revenueCondition + ")) OR (" + recognitionLegCondition + ") OR (" + recognitionReleaseCondition + ")), 0) AS ContractRevenue, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE (m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE IN (" + provisionExpenseCodes + ")) OR (" + recognitionLegCondition + " AND d.ACCODE IN (" + provisionExpenseCodes + ")) OR (" + recognitionReleaseCondition + " AND d.ACCODE IN (" + provisionExpenseCodes + ")) OR (" + costVouchers + " AND d.ACCODE IN (" + provisionExpenseCodes + "))), 0) AS ProvisionExpense, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE (m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE IN (" + provisionReleaseCodes + ")) OR (" + recognitionLegCondition + " AND d.ACCODE IN (" + provisionReleaseCodes + ")) OR (" + recognitionReleaseCondition + " AND d.ACCODE IN (" + provisionReleaseCodes + ")) OR (" + costVouchers + " AND d.ACCODE IN (" + provisionReleaseCodes + "))), 0) AS ProvisionRelease, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE IN (" + wipScopeCodes + ")), 0) AS WipBalance, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = pb.GL_ID), 0) AS CustomerBalance, " +
                "       COALESCE((SELECT SUM(d.AMOUNT) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = pb.GL_ID AND d.DEBITORCREDIT = 'D'), 0) AS CustomerDebits, " +
                "       COALESCE((SELECT SUM(d.AMOUNT) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = pb.GL_ID AND d.DEBITORCREDIT = 'C'), 0) AS CollectionsCustomer, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = @advances), 0) AS AdvancesBalance, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = @asset), 0) AS ContractAssetBalance, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = @billing), 0) AS BillingBalance, " +
                "       COALESCE((SELECT SUM(d.AMOUNT) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND (" + billingAccountSql + ") AND d.DEBITORCREDIT = 'D'), 0) AS CertifiedToDate, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `postedvouchdetails` d INNER JOIN `postedvouchmaster` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + " AND " + CenterResultSql.ConstWageCasUCondition + "), 0) AS CostWages, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `postedvouchdetails` d INNER JOIN `postedvouchmaster` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + " AND " + CenterResultSql.ConstMaterialCasUCondition + "), 0) AS CostMaterials, " +
                "       COALESCE((SELECT SUM(IF(mv.VOUCHERTYPE = 4, 0-d.AMOUNT, IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT))) FROM `postedvouchdetails` d INNER JOIN `postedvouchmaster` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + " AND " + CenterResultSql.ConstSubcontractCasUCondition + "), 0) AS CostSubcontractors, " +
                "       COALESCE((SELECT SUM(IF(mv.VOUCHERTYPE = 4, 0-d.AMOUNT, IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT))) FROM `postedvouchdetails` d INNER JOIN `postedvouchmaster` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + " AND NOT (" + CenterResultSql.ConstWageCasUCondition + ") AND NOT (" + CenterResultSql.ConstMaterialCasUCondition + ") AND NOT (" + CenterResultSql.ConstSubcontractCasUCondition + ")), 0) AS CostOther, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND (d.ACCODE = @lossProvision OR (" + costVouchers + " AND d.ACCODE = @lossProvision))), 0) AS LossProvisionBalance, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND (d.ACCODE = @maintProvision OR (" + costVouchers + " AND d.ACCODE = @maintProvision))), 0) AS MaintenanceProvisionBalance, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'D', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE m.VOUCHERDATE < @asOf AND " + condition + " AND d.ACCODE = @retention), 0) AS RetentionReceivableBalance, " +
                "       COALESCE((SELECT SUM(IF(d.DEBITORCREDIT = 'C', d.AMOUNT, 0-d.AMOUNT)) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` m ON m.VOUCHERID = d.VOUCHERID WHERE ((m.VOUCHERDATE < @asOf AND " + condition + " AND ((" + revenueCondition + ") OR d.ACCODE IN (" + provisionExpenseCodes + ", " + provisionReleaseCodes + "))) OR (" + recognitionLegCondition + ") OR (" + recognitionReleaseCondition + "))), 0) AS RevenueRecognized, " +
                "       (SELECT MIN(mv.VOUCHERDATE) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + ") AS FirstActivity, " +
                "       (SELECT MAX(mv.VOUCHERDATE) FROM `" + CenterResultSql.ConstGldetailsTable + "` d INNER JOIN `" + CenterResultSql.ConstGlmasterTable + "` mv ON mv.VOUCHERID = d.VOUCHERID WHERE d.ACCODE IN (" + wipScopeCodes + ") AND mv.VOUCHERDATE < @asOf AND " + condition + ") AS LastActivity " +
                "  FROM `" + CenterResultSql.ConstCostCentersTable + "` pb " +
                "  LEFT JOIN `" + CenterResultSql.ConstCostCentersTable + "` parent ON parent.Cc_Centerid = pb.Cc_parentid " +
                "  LEFT JOIN `" + MelroliaVouchSql.BindDefaultOrder + "` cust ON cust.ID_GlID = pb.GL_ID " +
                "  LEFT JOIN `" + CenterResultSql.ConstDetailCodeTable + "` code ON code.Iscode = 0 AND code.AccountType = @wipParent AND pb.Cc_Centercode LIKE CONCAT(code.Code, '%') " +
                " WHERE pb.Iscode = 1 AND pb.GL_Act = 1 " +
                (centerId > 0 ? "    AND pb.Cc_Centerid = @centerId" : string.Empty) +
                "   AND (pb.Cc_Centerstatus = '" + MelroliaChartSql.ConstStatpro_notstarted + "' OR pb.Cc_Centerstatus = '" + MelroliaChartSql.ConstStatpro_inprogress + "' OR pb.Cc_Centerstatus = '" + MelroliaChartSql.ConstStatpro_closed + "') " +
                " ORDER BY pb.Cc_Centercode";

            // @centerId is always bound, but it is referenced only when the filter was added.
            DataTable table = db.GetData(sql, new[]
            {
                new MySqlParameter("@centerId", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@asOf", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter("@wipParent", MySqlDbType.VarChar) { Value = wipParentCode },
                new MySqlParameter("@advances", MySqlDbType.Int32) { Value = accounts.AdvancesReceived },
                new MySqlParameter("@defaultRevenue", MySqlDbType.Int32) { Value = accounts.DefaultRevenue },
                new MySqlParameter("@asset", MySqlDbType.Int32) { Value = accounts.ContractAsset },
                new MySqlParameter("@billing", MySqlDbType.Int32) { Value = accounts.Billing },
                new MySqlParameter("@lossProvision", MySqlDbType.Int32) { Value = accounts.LossProvision },
                new MySqlParameter("@maintProvision", MySqlDbType.Int32) { Value = accounts.MaintenanceProvision },
                new MySqlParameter("@retention", MySqlDbType.Int32) { Value = accounts.RetentionReceivable },
                new MySqlParameter("@recognizedCost", MySqlDbType.Int32) { Value = accounts.RecognizedCost }
            });

            // Each result row becomes one instance. The DB-null-tolerant helpers turn missing
            // values into empty, zero or null.
            foreach (DataRow row in table.Rows)
            {
                // Column names here must match the aliases in the SELECT text above.
                var f = new ProjectLedgerFigures
                {
                    CenterId = Convert.ToInt32(row["Cc_Centerid"], CultureInfo.InvariantCulture),
                    CenterCode = Text(row["Cc_Centercode"]),
                    CenterName = Text(row["Cc_Centername"]),
                    ParentName = Text(row["ParentName"]),
                    Status = Text(row["Cc_Centerstatus"]),
                    ContractNo = Text(row["Cc_Centercontractor"]),
                    ContractId = NullableInt(row["GlvsCenterRef"]),
                    ContractValue = Decimal(row["Cc_Centercontractamount"]),
                    EstimatedTotalCost = Decimal(row["Cc_Centerestimatedamount"]),
                    StoredCompletionPercent = Decimal(row["Cc_Centerpercent"]),
                    RevenueMethod = Text(row["Cc_Centerworktype"]),
                    PricingMode = RalveDor.AppForms.Projects.ProjectProfileService.NormalizePricingMode((byte)(NullableInt(row[MelroliaScema.ConstCccenterpricingmodeColumn]) ?? 1)),
                    // Null when unset, so a cost-plus contract whose fee was never agreed is detected rather than
                    // priced at zero.
                    CostPlusPercent = row[MelroliaScema.ConstCccentercostpluspercentColumn] != DBNull.Value ? Decimal(row[MelroliaScema.ConstCccentercostpluspercentColumn]) : (decimal?)null,
                    ProjectManager = Text(row["Cc_Pmcenter"]),
                    Location = Text(row["Cc_Location"]),
                    StartDate = NullableDate(row["Cc_Startdate"]),
                    EndDate = NullableDate(row["Cc_Enddate"]),
                    ProfileUpdatedAt = NullableDate(row["upT_timstamp"]),
                    LoggedClosedAt = NullableDate(row[MelroliaScema.ConstClosedcontractlogcolumn]),
                    CustomerAccountId = NullableInt(row["ID_Gltyp"]),
                    CustomerName = Text(row["CustomerName"]),
                    WipAccountCode = Text(row["WipAccountCode"]),
                    WipAccountName = Text(row["WipAccountName"]),
                    ContractAssetAccountId = NullableInt(row[accounts.ContractAssetColumn]) ?? 0,
                    AdvancesAccountId = NullableInt(row[accounts.AdvancesColumn]) ?? 0,
                    BillingAccountId = accounts.Billing,
                    CostIncurred = Decimal(row["CostIncurred"]),
                    ContractRevenue = Decimal(row["ContractRevenue"]),
                    ProvisionExpense = Decimal(row["ProvisionExpense"]),
                    ProvisionRelease = Decimal(row["ProvisionRelease"]),
                    WipBalance = Decimal(row["WipBalance"]),
                    CustomerBalance = Decimal(row["CustomerBalance"]),
                    CustomerDebits = Decimal(row["CustomerDebits"]),
                    CollectionsToDate = Decimal(row["CollectionsCustomer"]),
                    AdvancesBalance = Decimal(row["AdvancesBalance"]),
                    ContractAssetBalance = Decimal(row["ContractAssetBalance"]),
                    BillingBalance = Decimal(row["BillingBalance"]),
                    CertifiedToDate = Decimal(row["CertifiedToDate"]),
                    CostWages = Decimal(row["CostWages"]),
                    CostMaterials = Decimal(row["CostMaterials"]),
                    CostSubcontractors = Decimal(row["CostSubcontractors"]),
                    CostOther = Decimal(row["CostOther"]),
                    LossProvisionBalance = Decimal(row["LossProvisionBalance"]),
                    MaintenanceProvisionBalance = Decimal(row["MaintenanceProvisionBalance"]),
                    RetentionReceivableBalance = Decimal(row["RetentionReceivableBalance"]),
                    RevenueRecognized = Decimal(row["RevenueRecognized"]),
                    FirstActivityDate = NullableDate(row["FirstActivity"]),
                    LastActivityDate = NullableDate(row["LastActivity"])
                };
                // Computed after the initializer because it reads two properties set inside it.
                f.ContractAssetOnCustomerAccount = f.CustomerAccountId.HasValue && f.ContractAssetAccountId > 0 && f.CustomerAccountId.Value == f.ContractAssetAccountId;
                f.IncidentalRevenue = Decimal(row["ContractRevenue"]) - f.ContractRevenue - f.ProvisionRelease;
                // Rows keep the query's centre-code order.
                list.Add(f);
            }
            return list;
        }

        /// <summary>
        /// Netting of the project contract assets against the billings and advances of the same projects.
        /// </summary>
        public sealed class ContractNetting
        {
            /// <summary>Reduction of the contract-asset and the contract-liability accounts taken together.</summary>
            public decimal Offset { get; internal set; }

            /// <summary>Projects the offset relates to.</summary>
            public int ProjectsNetted { get; internal set; }

            /// <summary>Reduction per contract-asset account, which may carry more than one project.</summary>
            public Dictionary<int, decimal> AssetReductions { get; } = new Dictionary<int, decimal>();

            /// <summary>Reduction per billings-or-advances account.</summary>
            public Dictionary<int, decimal> LiabilityReductions { get; } = new Dictionary<int, decimal>();

            public Dictionary<int, string> AccountCodes { get; } = new Dictionary<int, string>();

            /// <summary>
            /// Returns a new empty instance on every call, so a caller's changes never leak into
            /// another caller's copy.
            /// </summary>
            public static ContractNetting None => new ContractNetting();

            /// <summary>
            /// Narrows each account's reduction to what the account's natural balance allows, and the offset
            /// to the smaller of the capped asset and liability totals.
            /// </summary>
            public ContractNetting CapBy(Func<int, decimal> naturalBalanceOf)
            {
                // A missing balance function, or an offset of zero or less, returns the same
                // instance unchanged.
                if (naturalBalanceOf == null || Offset <= 0m)
                {
                    return this;
                }
                // Each reduction is clamped between 0 and that account's natural balance.
                var asset = AssetReductions.ToDictionary(k => k.Key, k => Math.Max(0m, Math.Min(k.Value, naturalBalanceOf(k.Key))));
                var liab = LiabilityReductions.ToDictionary(k => k.Key, k => Math.Max(0m, Math.Min(k.Value, naturalBalanceOf(k.Key))));
                // The offset is the smaller total, so assets and liabilities are reduced by the
                // same amount. For example, capped assets of 140 against capped liabilities of 120
                // give 120.
                decimal offset = Math.Min(asset.Values.Sum(), liab.Values.Sum());
                // The project count is kept only when some offset survives the caps.
                var result = new ContractNetting { Offset = RoundMoney(offset), ProjectsNetted = offset > 0m ? ProjectsNetted : 0 };
                // Account labels are copied across so ReductionUnder works on the new result.
                foreach (KeyValuePair<int, string> code in AccountCodes)
                {
                    result.AccountCodes[code.Key] = code.Value;
                }
                // Distributes the common offset back over the accounts. For example, assets {5:
                // 80, 9: 60} with an offset of 120 become {5: 80, 9: 40}.
                Carry(asset, offset, result.AssetReductions);
                Carry(liab, offset, result.LiabilityReductions);
                return result;
            }

            /// <summary>
            /// Fills accounts greedily in ascending id order until the offset is used up. Accounts
            /// with nothing to give are not written.
            /// </summary>
            private static void Carry(Dictionary<int, decimal> source, decimal offset, Dictionary<int, decimal> target)
            {
                decimal left = offset;
                foreach (KeyValuePair<int, decimal> entry in source.OrderBy(k => k.Key))
                {
                    // Stops once the offset is used up, so higher ids may receive nothing.
                    if (left <= 0m)
                    {
                        break;
                    }
                    // Each account gives at most its own amount. The running remainder stays
                    // unrounded, but each stored share is rounded to cents.
                    decimal take = Math.Min(left, entry.Value);
                    if (take > 0m)
                    {
                        target[entry.Key] = RoundMoney(take);
                        left -= take;
                    }
                }
            }

            /// <summary>Reduction over the contract-asset or contract-liability accounts whose code lies under any of the prefixes.</summary>
            public decimal ReductionUnder(IEnumerable<string> prefixes, bool liabilities)
            {
                // The flag picks the liability map; otherwise the asset map is read.
                Dictionary<int, decimal> source = liabilities ? LiabilityReductions : AssetReductions;
                // Null or blank prefixes are dropped. If none remain, every labelled account
                // matches.
                List<string> match = (prefixes ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                decimal total = 0m;
                foreach (KeyValuePair<int, decimal> entry in source)
                {
                    string code;
                    // An account with no stored label never counts. Matching is a case-sensitive
                    // prefix test on the stored text.
                    if (AccountCodes.TryGetValue(entry.Key, out code) && code != null && (match.Count == 0 || match.Any(p => code.StartsWith(p, StringComparison.Ordinal))))
                    {
                        total += entry.Value;
                    }
                }
                // The total is rounded to cents after summing.
                return RoundMoney(total);
            }
        }

        /// <summary>Nets each project's contract asset against its billings and advances.</summary>
        public static ContractNetting ComputeContractNetting(DatabaseAccess db, DateTime asOfDate)
        {
            // Accumulates across every project; Load is called without a centre id.
            var result = new ContractNetting();
            foreach (ProjectLedgerFigures figures in Load(db, asOfDate))
            {
                // Projects whose asset shares the customer account, or that have no asset account,
                // are left out.
                if (figures.ContractAssetOnCustomerAccount || figures.ContractAssetAccountId <= 0)
                {
                    continue;
                }
                // Negative balances are treated as 0, so only a debit asset can be offset.
                decimal asset = Math.Max(0m, figures.ContractAssetBalance);
                // Billings count only when a billing account is configured.
                decimal billings = figures.BillingAccountId > 0 ? Math.Max(0m, figures.BillingBalance) : 0m;
                decimal advances = figures.AdvancesAccountId > 0 ? Math.Max(0m, figures.AdvancesBalance) : 0m;
                // For example, asset 500, billings 200 and advances 400 give an offset of 500.
                decimal offset = Math.Min(asset, billings + advances);
                // Offsets under half a cent are skipped, since they round to zero money.
                if (offset < 0.005m)
                {
                    continue;
                }
                result.ProjectsNetted++;
                result.Offset += offset;
                Add(result.AssetReductions, figures.ContractAssetAccountId, offset);
                // Billings are consumed first. In the example above, billing takes 200 and
                // advances take the remaining 300.
                decimal fromBillings = Math.Min(offset, billings);
                if (fromBillings > 0m)
                {
                    Add(result.LiabilityReductions, figures.BillingAccountId, fromBillings);
                }
                if (offset - fromBillings > 0m)
                {
                    Add(result.LiabilityReductions, figures.AdvancesAccountId, offset - fromBillings);
                }
            }
            // The running total is rounded once, after all projects are added.
            result.Offset = RoundMoney(result.Offset);
            // Every account touched on either side, each listed once.
            List<int> ids = result.AssetReductions.Keys.Concat(result.LiabilityReductions.Keys).Distinct().ToList();
            if (ids.Count > 0)
            {
                // The ids go into the query as invariant integers joined by commas, between two
                // constants.
                DataTable names = db.GetData(CenterResultSql.ConstGldetailsTable + string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture))) + CenterResultSql.ConstSqlBracket);
                foreach (DataRow row in names.Rows)
                {
                    // Stores each row's GL_Name text keyed by ID_GlID. ReductionUnder matches its
                    // prefixes against this text.
                    result.AccountCodes[Convert.ToInt32(row["ID_GlID"], CultureInfo.InvariantCulture)] = Text(row["GL_Name"]);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds to an existing entry; a missing key starts from 0 because TryGetValue leaves the
        /// default.
        /// </summary>
        private static void Add(Dictionary<int, decimal> map, int id, decimal value)
        {
            decimal existing;
            map.TryGetValue(id, out existing);
            map[id] = existing + value;
        }

        /// <summary>
        /// Reads the work-in-progress account ids; null first-column values are skipped.
        /// </summary>
        private static string CodeListUnder(DatabaseAccess db)
        {
            DataTable ids = db.GetData(CenterResultSql.ConstWipTypeidsSql);
            var values = new List<int>();
            foreach (DataRow row in ids.Rows)
            {
                if (row[0] != DBNull.Value)
                {
                    values.Add(Convert.ToInt32(row[0], CultureInfo.InvariantCulture));
                }
            }
            // Ids of zero or less and duplicates are removed downstream.
            return CodeListOf(values.ToArray());
        }

        /// <summary>Comma-separated account ids, rendered with invariant punctuation regardless of the regional decimal symbol.</summary>
        private static string CodeListOf(params int[] ids)
        {
            // For example, (7, 0, 7, 12) gives "7,12": zero and negative ids are dropped and
            // duplicates are collapsed.
            List<string> values = ids.Where(i => i > 0).Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
            // An empty result becomes the zero constant, so a SQL IN (...) list built from it is
            // never empty.
            return values.Count == 0 ? CenterResultSql.ConstZeroValue : string.Join(",", values);
        }

        /// <summary>
        /// Two places, away from zero. For example, 2.345 gives 2.35 and −2.345 gives −2.35.
        /// </summary>
        private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Null and DBNull both become an empty string; other values are converted with invariant
        /// culture.
        /// </summary>
        private static string Text(object value) => value != null && value != DBNull.Value ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        /// <summary>
        /// Null and DBNull read as 0, so missing sums never throw.
        /// </summary>
        private static decimal Decimal(object value) => value != null && value != DBNull.Value ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
        /// <summary>
        /// Null and DBNull give null; callers choose the fallback with ?? where one is needed.
        /// </summary>
        private static int? NullableInt(object value) => value != null && value != DBNull.Value ? (int?)Convert.ToInt32(value, CultureInfo.InvariantCulture) : null;
        /// <summary>
        /// Null and DBNull give null, which ClosedOn and InProgressAt treat as "no date".
        /// </summary>
        private static DateTime? NullableDate(object value) => value != null && value != DBNull.Value ? (DateTime?)Convert.ToDateTime(value, CultureInfo.InvariantCulture) : null;
    }
}
