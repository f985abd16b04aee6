/*
 * Turns a project's contract data and ledger balances into the journal entry that recognizes its
 * revenue. BuildPreview queries a single cost center's balances as of a date and hands each row to
 * BuildLine. BuildLine asks ResolveProgress for the cumulative revenue due and works out the
 * revenue delta, the WIP cost transfer and the loss-provision adjustment, then picks the first
 * blocking reason or marks the line postable. PostRecognition takes a MySQL named lock, recomputes
 * the preview, refuses if the figures drifted from what was shown, and saves the entry through
 * BuildRecognitionReg together with a project_revenue_runs row. CancelRun reverses a run's entry
 * and flags the run as cancelled; it never deletes the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.Projects;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// يحوّل طرق الاعتراف بإيراد المشاريع إلى أرقام جاهزة للقيد اليومي.
    ///
    /// الإيراد التراكمي المستحق:
    ///   نسبة مسجلة   : contractValue * percent / 100
    ///   وحدات/قياسات : المعتمد حتى تاريخه بحد أقصى قيمة العقد
    ///   تكلفة فعلية  : costIncurred * (1 + margin / 100) بحد أقصى قيمة العقد
    ///   تكلفة منفقة  : contractValue * costIncurred / estimatedTotalCost
    /// </summary>
    public sealed class ProjectRevenueRecognitionService
    {
        public const string SourceDocType = nameof(SourceDocType);
        public const string ItemsOnlyRevenueSourceDocType = nameof(ItemsOnlyRevenueSourceDocType);
        /// <summary>
        /// BuildRecognitionReg appends this prefix, followed by the center id and the as-of date,
        /// to the end of every recognition entry's header notes.
        /// </summary>
        public const string RunMarkerPrefix = "[PRJ_REVENUE_RUN]";

        /// <summary>The manual revenue method code (the project profile's).</summary>
        public const string MethodManual = RalveDor.AppForms.Projects.ProjectProfileService.MethodManual;

        // The source document types the project movements name for recognition entries; their
        // values were not shipped, so each names itself.
        // أصغر مبلغ يُعتد به بعد التقريب إلى ثلاث خانات.
        private const decimal Dust = 0.005m;

        /// <summary>
        /// Shared by BuildPreview, CancelRun and PostRecognitionInTransaction. PostRecognition
        /// instead opens its own DatabaseAccess so that the lock and the transaction share one
        /// connection.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// The parameterless form builds a fresh DatabaseAccess. Tests or callers that already hold
        /// a connection pass one to the other constructor instead.
        /// </summary>
        public ProjectRevenueRecognitionService()
            : this(new DatabaseAccess())
        {
        }

        public ProjectRevenueRecognitionService(DatabaseAccess db)
        {
            // A null database is rejected here, so every later method can use _db without checking
            // it.
            this._db = db ?? throw new ArgumentNullException("db");
        }

        // ============================================================
        //  محرك الحساب
        // ============================================================

        /// <summary>مدخلات حساب نسبة الإنجاز والإيراد التراكمي المستحق.</summary>
        public sealed class ProgressContext
        {
            public string Method { get; set; }
            /// <summary>
            /// Copied into the context by BuildLine. ResolveProgress does not branch on it.
            /// </summary>
            public byte PricingMode { get; set; }
            public decimal ContractValue { get; set; }
            public decimal EstimatedTotalCost { get; set; }
            /// <summary>
            /// Used both by the actual-cost method, where it is marked up, and by the cost-incurred
            /// method, where it is divided by EstimatedTotalCost.
            /// </summary>
            public decimal CostIncurred { get; set; }
            public decimal StoredPercent { get; set; }
            /// <summary>
            /// Under unit-production this is the certified amount. Under measure-of-work it is the
            /// fallback when MeasuredLines is zero.
            /// </summary>
            public decimal CertifiedToDate { get; set; }
            public decimal MeasuredToDate { get; set; }
            /// <summary>
            /// A count above zero makes measure-of-work use MeasuredToDate instead of
            /// CertifiedToDate.
            /// </summary>
            public int MeasuredLines { get; set; }
            /// <summary>
            /// The margin percentage for the actual-cost method. Negative values are treated as
            /// zero.
            /// </summary>
            public decimal CostPlusPercent { get; set; }
            public bool CompletionMode { get; set; }
            /// <summary>
            /// Read only when CompletionMode is true, and only if it is greater than zero.
            /// Otherwise ContractValue is recognized in full.
            /// </summary>
            public decimal? CompletionFinalValue { get; set; }
        }

        /// <summary>نتيجة النسبة مفسرة تفسيراً بشريّاً.</summary>
        public sealed class ProgressResolution
        {
            public string MethodUsed { get; set; }
            /// <summary>
            /// The percent always lies in 0..100 after ClampPercent, except in completion mode,
            /// where it is fixed at 100.
            /// </summary>
            public decimal Percent { get; set; }
            public decimal CumulativeRevenueDue { get; set; }
            public string Source { get; set; }
            /// <summary>
            /// Set only by the cost-incurred branch when no estimated total cost exists. In that
            /// case Percent and CumulativeRevenueDue stay at zero.
            /// </summary>
            public string BlockReason { get; set; }
            /// <summary>
            /// True when incurred cost is above the estimate by more than Dust. The percent is
            /// still clamped to 100.
            /// </summary>
            public bool EstimateExceeded { get; set; }
            /// <summary>
            /// Set when the units or actual-cost amount was cut down to the contract value.
            /// </summary>
            public bool CappedByContract { get; set; }
        }

        /// <summary>
        /// The first matching branch returns: completion mode, then stored percent, unit
        /// production, measure of work, and actual cost. Any other normalized method, including an
        /// unknown one, falls through to the cost-incurred ratio. For example, with contract
        /// 200,000, incurred 60,000 and estimate 150,000, the percent is 40.0000 and the revenue
        /// due is 80,000.
        /// </summary>
        public static ProgressResolution ResolveProgress(ProgressContext c)
        {
            if (c == null) throw new ArgumentNullException("context");
            // The method is normalized once here, so the string comparisons below match the
            // ProjectProfileService constants exactly.
            string method = ProjectProfileService.NormalizeRevenueMethod(c.Method);
            var result = new ProgressResolution { MethodUsed = method };
            decimal contract = c.ContractValue;

            // إنهاء المشروع يعترف بالعقد كاملا، لا بالإنجاز التقديري.
            if (c.CompletionMode)
            {
                // A final value of zero, a negative one or a null one falls back to the stored
                // contract value. For example, a null final value with a contract of 120,000
                // recognizes 120,000.
                decimal completedValue = c.CompletionFinalValue.HasValue
                    && c.CompletionFinalValue.Value > 0m
                    ? c.CompletionFinalValue.Value : contract;
                result.Percent = 100m;
                result.CumulativeRevenueDue = ProjectMoneyRounding.Round(completedValue);
                result.Source = "اعتراف كامل عند إنهاء المشروع";
                return result;
            }

            if (method == ProjectProfileService.METHOD_PERCENT_COMPLETED)
            {
                // The stored percent is clamped first, so a saved value of 130 recognizes the
                // whole contract rather than 130% of it.
                result.Percent = ClampPercent(c.StoredPercent);
                // For example, contract 100,000 at a stored 35% gives 35,000.
                result.CumulativeRevenueDue = ProjectMoneyRounding.Round(contract * result.Percent / 100m);
                result.Source = "نسبة الإنجاز المسجلة";
                return result;
            }

            if (method == ProjectProfileService.METHOD_UNIT_PRODUCTION)
            {
                ApplyUnitsProgress(result, contract, c.CertifiedToDate, "وحدات معتمدة");
                return result;
            }

            if (method == ProjectProfileService.METHOD_MEASURE_OF_WORK)
            {
                // إن وُجدت قياسات رسمية فهي المصدر؛ وإلا يُعتمد الإنجاز المسجل يدوياً.
                if (c.MeasuredLines > 0)
                {
                    // The line count is included in the source label so the preview shows how many
                    // confirmed measurement lines fed the figure.
                    ApplyUnitsProgress(result, contract, c.MeasuredToDate,
                        "قياسات مؤكدة (" + c.MeasuredLines.ToString(CultureInfo.InvariantCulture) + ")");
                }
                else
                {
                    ApplyUnitsProgress(result, contract, c.CertifiedToDate, "إنجاز مسجل يدوياً");
                }
                return result;
            }

            if (method == ProjectProfileService.METHOD_ACTUAL_COST)
            {
                // A negative margin is raised to 0, so revenue is never below cost.
                decimal margin = Math.Max(0m, c.CostPlusPercent);
                // For example, cost 80,000 with a 10% margin gives 88,000. A negative incurred
                // cost counts as zero.
                decimal gross = ProjectMoneyRounding.Round(Math.Max(0m, c.CostIncurred) * (1m + margin / 100m));
                // The cap applies only when a contract exists. Continuing the example, a contract
                // of 85,000 cuts 88,000 down to 85,000 and sets CappedByContract.
                if (contract > 0m && gross > contract)
                {
                    gross = ProjectMoneyRounding.Round(contract);
                    result.CappedByContract = true;
                }
                result.CumulativeRevenueDue = gross;
                // The percent is derived back from the revenue: 85,000 / 85,000 gives 100. With no
                // contract the percent is 0, yet the marked-up cost is still recognized.
                result.Percent = contract > 0m ? ClampPercent(Math.Round(gross / contract * 100m, 4)) : 0m;
                // The label tells three cases apart: capped at the contract, within the contract,
                // and no contract at all.
                result.Source = "تكلفة فعلية + هامش " + margin.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                    + (result.CappedByContract ? " (مقيد بقيمة العقد)"
                       : contract > 0m ? " (محدود بقيمة العقد)" : " (بلا عقد)");
                return result;
            }

            // التكلفة المنفقة: النسبة = التكلفة المنفقة ÷ التكلفة الكلية المقدرة.
            if (c.EstimatedTotalCost <= 0m)
            {
                // The source is filled even when blocked, so the preview can still explain which
                // rule failed.
                result.Source = "التكلفة المنفقة ÷ التكلفة المقدرة";
                result.BlockReason = "لا يمكن احتساب نسبة الإنجاز بدون تكلفة مقدرة للمشروع.";
                return result;
            }
            // The raw ratio is rounded to four places before clamping. Incurred 160,000 against an
            // estimate of 150,000 gives 106.6667.
            result.Percent = Math.Round(c.CostIncurred / c.EstimatedTotalCost * 100m, 4);
            // Compared against the raw cost, not the clamped percent, so an overrun is flagged
            // even though the percent is capped at 100.
            result.EstimateExceeded = c.CostIncurred > c.EstimatedTotalCost + Dust;
            result.Percent = ClampPercent(result.Percent);
            // A clamped 100% recognizes exactly the contract value. A contract of zero yields zero
            // revenue at any percent.
            result.CumulativeRevenueDue = ProjectMoneyRounding.Round(contract * result.Percent / 100m);
            result.Source = "التكلفة المنفقة ÷ التكلفة المقدرة";
            return result;
        }

        /// <summary>يحوّل الإنجاز المادي (وحدات/قياسات) إلى إيراد تراكمي مستحق.</summary>
        private static void ApplyUnitsProgress(ProgressResolution result, decimal contract,
            decimal certifiedToDate, string sourceLabel)
        {
            // Negative progress becomes zero, and the amount is rounded before it is compared with
            // the contract. For example, contract 50,000 with 62,000 certified is capped to 50,000
            // at 100%. With no contract, both revenue and percent are zero whatever was certified.
            decimal certified = ProjectMoneyRounding.Round(Math.Max(0m, certifiedToDate));
            // يمنع إثبات أي إيراد يتجاوز العقد بخطأ في كميات المستخلص.
            if (contract > 0m && certified > contract)
            {
                certified = ProjectMoneyRounding.Round(contract);
                result.CappedByContract = true;
            }
            result.CumulativeRevenueDue = contract > 0m ? certified : 0m;
            result.Percent = contract > 0m ? ClampPercent(Math.Round(certified / contract * 100m, 4)) : 0m;
            // The cap suffix is added only when the cap was hit, so an uncapped source reads as
            // the bare label.
            result.Source = sourceLabel + (result.CappedByContract ? " (مقيد بقيمة العقد)" : string.Empty);
        }

        /// <summary>
        /// Keeps any percent within 0..100. Callers round before clamping.
        /// </summary>
        private static decimal ClampPercent(decimal value)
        {
            if (value > 100m) return 100m;
            if (value < 0m) return 0m;
            return value;
        }

        /// <summary>معاينة الاعتراف: ما هو مستحق الآن وما تكلفة الإنجاز التي ستُحوّل.</summary>
        public sealed class PreviewLine
        {
            public int CenterID { get; set; }
            public string CenterCode { get; set; }
            public string CenterName { get; set; }
            public string Method { get; set; }
            /// <summary>
            /// Defaults to 1. BuildLine always overwrites it with the normalized pricing mode read
            /// from the profile row.
            /// </summary>
            public byte PricingMode { get; set; } = 1;
            public decimal ContractValue { get; set; }
            public decimal EstimatedTotalCost { get; set; }
            /// <summary>
            /// The sum of debits only on WIP accounts, excluding the excluded cost accounts, as of
            /// the date. Credits are not netted against it.
            /// </summary>
            public decimal CostIncurred { get; set; }
            /// <summary>
            /// The net debit-minus-credit balance on WIP accounts for the center. It is loaded for
            /// display and is not used in posting.
            /// </summary>
            public decimal WipBalance { get; set; }
            public decimal PercentUsed { get; set; }
            public decimal CumulativeRevenueDue { get; set; }
            /// <summary>
            /// Revenue already posted to contract revenue accounts, measured as credit minus debit.
            /// </summary>
            public decimal RevenueRecognizedBefore { get; set; }
            /// <summary>
            /// The cumulative revenue due minus what was recognized before. A negative value drives
            /// a reversal in BuildRecognitionReg.
            /// </summary>
            public decimal RevenueDelta { get; set; }
            /// <summary>
            /// The signed sum of WipTransfers. Each transfer is posted separately.
            /// </summary>
            public decimal CostTransfer { get; set; }
            public string Note { get; set; }
            /// <summary>
            /// False unless every check in BuildLine passes. BuildPreview can still clear it
            /// afterwards for the service-period lock.
            /// </summary>
            public bool CanPost { get; set; }
            public string BlockReason { get; set; }
            public int WipAccountID { get; set; }
            public int RevenueAccountID { get; set; }
            public int ContractAssetAccountID { get; set; }
            public int AdvancesAccountID { get; set; }
            public int CustomerAccountID { get; set; }
            public decimal ExpectedLoss { get; set; }
            public decimal LossProvisionBefore { get; set; }
            public decimal LossProvisionDelta { get; set; }
            public decimal ContractAssetBalance { get; set; }
            public decimal BillingBalance { get; set; }
            /// <summary>
            /// False when the asset side fell back to the customer's receivable. In that case
            /// ContractAssetBalance is forced to zero, and reversals cannot draw on it.
            /// </summary>
            public bool ContractAssetIsContractAccount { get; set; }
            /// <summary>
            /// True only for a positive opening amount from the opening-kind accounts. It raises a
            /// warning and never blocks posting.
            /// </summary>
            public bool HasPreSystemBalances { get; set; }
            public int RecognizedCostAccountID { get; set; }
            public int BillingAccountID { get; set; }
            /// <summary>
            /// Receives the part of a revenue reversal that the contract asset balance cannot
            /// absorb. It is chosen as billing, then the project's advances account, then the
            /// general advances-received account.
            /// </summary>
            public int LiabilityAccountID { get; set; }
            public int LossExpenseAccountID { get; set; }
            public int LossProvisionAccountID { get; set; }
            /// <summary>
            /// Falls back to the loss expense account when no separate release account is
            /// configured.
            /// </summary>
            public int LossReleaseAccountID { get; set; }
            public decimal CostPlusPercent { get; set; }
            public decimal CertifiedToDate { get; set; }
            public decimal MeasuredToDate { get; set; }
            public int MeasuredLines { get; set; }
            public string ProgressSource { get; set; }
            /// <summary>
            /// One entry per WIP account whose balance is at least Dust. Each keeps its sign, so
            /// negatives become reverse transfers.
            /// </summary>
            public List<WipTransferLine> WipTransfers { get; } = new List<WipTransferLine>();
            public bool CompletionMode { get; set; }
            public decimal? CompletionFinalValue { get; set; }
            /// <summary>
            /// A project with neither a customer account nor a contract value. BuildLine blocks it
            /// from recognition.
            /// </summary>
            public bool IsInternalProject { get; set; }
        }

        public sealed class WipTransferLine
        {
            public int AccountID { get; set; }
            /// <summary>
            /// Debit minus credit. A positive balance is moved into recognized cost, and a negative
            /// one is moved back out.
            /// </summary>
            public decimal Balance { get; set; }
        }

        public sealed class PreviewResult
        {
            public List<PreviewLine> Lines { get; } = new List<PreviewLine>();
            /// <summary>
            /// Warnings collected across every line of the run, shown apart from each line's own
            /// Note.
            /// </summary>
            public List<string> Warnings { get; } = new List<string>();
        }

        public PreviewResult BuildPreview(int centerId, DateTime asOf)
        {
            // An ordinary periodic preview: no completion mode and no final contract value.
            return BuildPreview(centerId, asOf, false, null);
        }

        public PreviewResult BuildPreview(int centerId, DateTime asOf, bool completion, decimal? finalContractValue)
        {
            var result = new PreviewResult();
            // The ledger account set is resolved once. BuildLine and the query parameters reuse it
            // for every line.
            var accounts = ProjectLedgerAccounts.Resolve(_db);
            string wipCode = CenterResultSql.ResolveWipParentCode(_db);
            // The WIP filter is written against the vh/vd aliases. Each subquery that uses it must
            // alias voucher_header and voucher_details the same way.
            string wipCond = CenterResultSql.WipCondition("vh", "vd", "@WipCode");
            // The life-to-date filter binds the mh alias to @CenterID and @AsOf. Both the opening
            // subquery and the postings query depend on it.
            string ytdCond = CenterResultSql.ProjectLifeToDateCondition("mh", "@CenterID", "@AsOf");
            string postedCond = PostedEntriesSqlFilter.Condition("mh");

            var progress = new DataTable();
            // Returns at most one row, since the outer WHERE fixes the cost center. Each LEFT JOIN
            // subquery reads vouchers dated before @AsOfExclusive, so the whole as-of day counts.
            // COALESCE turns a missing subquery into 0 rather than null. The wip subquery takes
            // MIN(AccountID) as the project's single WIP account even when several WIP accounts
            // carry balances. The bal subquery signs each balance by its normal side: loss
            // provision and billing as credit minus debit, contract asset as debit minus credit.
            _db.GetData($@"
SELECT cc.CostCenterID AS ProjectID, cc.CostCenterCode, cc.CostCenterName,
       pm.Method, pm.PricingMode, pm.ContractValue, pm.EstimatedTotalCost, pm.PercentCompleted,
       pm.CostPlusPercent, pm.CertifiedToDate, pm.ContractAssetAccountID,
       ct.AdvancesAccountID, ct.CustomerAccountID,
       wip.AccountID AS WipAccountID, COALESCE(wip.Balance, 0) AS WipBalance,
       rev.AccountID AS RevenueAccountID,
       COALESCE(cost_act.Amount, 0) AS CostIncurred,
       COALESCE(rev_p.Amount, 0) AS RevenueRecognized,
       COALESCE(bal.LossProvision, 0) AS LossProvisionBalance,
       COALESCE(bal.ContractAsset, 0) AS ContractAssetBalance,
       COALESCE(bal.Billing, 0) AS BillingBalance,
       COALESCE(opening.Amount, 0) AS Opening
FROM cost_centers cc
LEFT JOIN center_result_profiles pm ON pm.ProjectCenterID = cc.CostCenterID
LEFT JOIN center_result_contracts ct ON ct.CostCenterID = cc.CostCenterID
LEFT JOIN (SELECT CostCenterID AS ProjectID, MIN(AccountID) AS AccountID
           FROM center_result_accounts WHERE ProfitLossEffect = 'Revenue' GROUP BY CostCenterID) rev
       ON rev.ProjectID = cc.CostCenterID
LEFT JOIN (
    SELECT vd.CostCenterID AS ProjectID,
           SUM(CASE WHEN vd.AccountID = @LossProvisionAccountID
                    THEN COALESCE(vd.Credit,0) - COALESCE(vd.Debit,0) ELSE 0 END) AS LossProvision,
           SUM(CASE WHEN vd.AccountID = @ContractAssetAccountID
                    THEN COALESCE(vd.Debit,0) - COALESCE(vd.Credit,0) ELSE 0 END) AS ContractAsset,
           SUM(CASE WHEN vd.AccountID = @BillingAccountID
                    THEN COALESCE(vd.Credit,0) - COALESCE(vd.Debit,0) ELSE 0 END) AS Billing
    FROM voucher_details vd
    INNER JOIN voucher_header vh ON vh.VoucherHeadID = vd.VoucherHeadID
    WHERE vd.CostCenterID = @CenterID AND vh.VoucherDate < @AsOfExclusive
    GROUP BY vd.CostCenterID
) bal ON bal.ProjectID = cc.CostCenterID
LEFT JOIN (
    SELECT vd.CostCenterID AS ProjectID, MIN(vd.AccountID) AS AccountID,
           SUM(COALESCE(vd.Debit,0) - COALESCE(vd.Credit,0)) AS Balance
    FROM voucher_details vd
    INNER JOIN voucher_header vh ON vh.VoucherHeadID = vd.VoucherHeadID
    WHERE vd.CostCenterID = @CenterID AND vh.VoucherDate < @AsOfExclusive AND {wipCond}
    GROUP BY vd.CostCenterID
) wip ON wip.ProjectID = cc.CostCenterID
LEFT JOIN (
    SELECT vd.CostCenterID AS ProjectID,
           SUM(COALESCE(vd.Debit,0)) AS Amount
    FROM voucher_details vd
    INNER JOIN voucher_header vh ON vh.VoucherHeadID = vd.VoucherHeadID
    WHERE vd.CostCenterID = @CenterID AND vh.VoucherDate < @AsOfExclusive
      AND vd.AccountID NOT IN ({accounts.ExcludedCostAccountsSqlList})
      AND {wipCond}
    GROUP BY vd.CostCenterID
) cost_act ON cost_act.ProjectID = cc.CostCenterID
LEFT JOIN (
    SELECT vd.CostCenterID AS ProjectID,
           SUM(COALESCE(vd.Credit,0) - COALESCE(vd.Debit,0)) AS Amount
    FROM voucher_details vd
    INNER JOIN voucher_header vh ON vh.VoucherHeadID = vd.VoucherHeadID
    WHERE vd.CostCenterID = @CenterID AND vh.VoucherDate < @AsOfExclusive
      AND {ProjectLedgerAccounts.ContractRevenueAccountCondition("vd")}
    GROUP BY vd.CostCenterID
) rev_p ON rev_p.ProjectID = cc.CostCenterID
LEFT JOIN (
    SELECT mh.CostCenterID AS ProjectID,
           SUM(COALESCE(md.debit,0) - COALESCE(md.credit,0)) AS Amount
    FROM master_financial_data_details md
    INNER JOIN master_financial_data_header mh ON mh.master_financial_data_header_id = md.master_financial_data_header_id
    INNER JOIN acc ON acc.AccId = md.AccountID
    WHERE acc.AccSubTypeID IN ({CenterResultSql.OpeningKindsList})
      AND {ytdCond}
      AND {postedCond}
    GROUP BY mh.CostCenterID
) opening ON opening.ProjectID = cc.CostCenterID
WHERE cc.CostCenterID = @CenterID", CenterParameters(centerId, asOf, wipCode, accounts), progress);

            // أرصدة حسابات التكلفة تحت الإنجاز لكل حساب، وهي ما سيُحوَّل إلى التكلفة المعترف بها.
            var postings = new DataTable();
            // Per-account WIP balances that feed WipTransfers. The center filter comes only
            // through ytdCond, so BuildLine still skips rows whose ProjectID differs from the
            // line. Only vouchers with a matching master_financial_data_header that pass the
            // posted filter are counted.
            _db.GetData($@"
SELECT vd.CostCenterID AS ProjectID, vd.AccountID,
       SUM(COALESCE(vd.Debit,0) - COALESCE(vd.Credit,0)) AS Balance
FROM voucher_details vd
INNER JOIN voucher_header vh ON vh.VoucherHeadID = vd.VoucherHeadID
INNER JOIN master_financial_data_header mh ON mh.master_financial_data_header_id = vh.VoucherHeadID
WHERE {ytdCond}
  AND {postedCond}
  AND {wipCond}
GROUP BY vd.CostCenterID, vd.AccountID", CenterParameters(centerId, asOf, wipCode, accounts), postings);

            // تاريخ فترة الخدمة للمشروع: لا يُرحَّل اعتراف بتاريخ يسبقه.
            var servicePeriodByCenter = new Dictionary<int, DateTime>();
            // The null-coalesce keeps the loop below working when GetData returns nothing.
            var contractDates = _db.GetData(
                "SELECT CostCenterID AS ProjectID, ServicePeriodDate FROM center_result_contracts WHERE CostCenterID = @CenterID AND ServicePeriodDate IS NOT NULL",
                new[] { new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId } }) ?? new DataTable();
            // Rows with a null date are skipped. If several rows exist for a center, the last one
            // read wins.
            foreach (DataRow contract in contractDates.Rows)
                if (contract["ServicePeriodDate"] != DBNull.Value)
                    servicePeriodByCenter[ToInt(contract["ProjectID"])] = Convert.ToDateTime(contract["ServicePeriodDate"]).Date;

            // القياسات المعتمدة تُقرأ فقط لطريقة قياس العمل.
            var measurements = new ProjectMeasurementsReader(_db);
            // One iteration per center row. Measurement totals are fetched only for
            // measure-of-work projects, so other methods pass a null measured value to BuildLine.
            foreach (DataRow row in progress.Rows)
            {
                ProjectMeasurementsReader.MeasuredTotals measured = null;
                if (ProjectProfileService.NormalizeRevenueMethod(Convert.ToString(row["Method"]))
                    == ProjectProfileService.METHOD_MEASURE_OF_WORK)
                {
                    measured = measurements.SumLatest(ToInt(row["ProjectID"]), asOf);
                }
                var line = BuildLine(row, postings, accounts, result.Warnings, completion, finalContractValue, measured);
                DateTime servicePeriodDate;
                // Applied after BuildLine, so this lock overrides any CanPost or BlockReason
                // already set. A service-period date even one day after the as-of date blocks
                // posting. A date equal to the as-of date does not.
                if (servicePeriodByCenter.TryGetValue(line.CenterID, out servicePeriodDate) && servicePeriodDate > asOf.Date)
                {
                    line.CanPost = false;
                    line.BlockReason = string.Format("القفل التراكمي سابق لفترة الخدمة {0:yyyy-MM-dd}.", servicePeriodDate);
                }
                result.Lines.Add(line);
            }
            return result;
        }

        /// <summary>
        /// Turns one query row into a preview line in a fixed order: fill the line, choose fallback
        /// accounts, resolve progress, collect WIP transfers, size the loss provision, and finally
        /// pick a single block reason. Warnings go into the shared list. Per-line notes are joined
        /// into Note.
        /// </summary>
        private static PreviewLine BuildLine(DataRow row, DataTable postings, ProjectLedgerAccounts accounts, List<string> warnings,
            bool completion, decimal? finalContractValue, ProjectMeasurementsReader.MeasuredTotals measured)
        {
            // Money figures read from the ledger are rounded on entry. ContractValue and
            // EstimatedTotalCost are taken exactly as stored.
            var line = new PreviewLine
            {
                CenterID = Convert.ToInt32(row["ProjectID"]),
                CenterCode = Convert.ToString(row["CostCenterCode"]),
                CenterName = Convert.ToString(row["CostCenterName"]),
                Method = ProjectProfileService.NormalizeRevenueMethod(Convert.ToString(row["Method"])),
                PricingMode = RalveDor.AppForms.Projects.ProjectProfileService.NormalizePricingMode((byte)ToInt(row["PricingMode"])),
                CostPlusPercent = ToDecimal(row["CostPlusPercent"]),
                CertifiedToDate = ProjectMoneyRounding.Round(ToDecimal(row["CertifiedToDate"])),
                MeasuredToDate = measured != null ? measured.AmountToDate : 0m,
                MeasuredLines = measured != null ? measured.LineCount : 0,
                CompletionMode = completion,
                CompletionFinalValue = completion ? finalContractValue : null,
                ContractValue = ToDecimal(row["ContractValue"]),
                EstimatedTotalCost = ToDecimal(row["EstimatedTotalCost"]),
                CostIncurred = ProjectMoneyRounding.Round(ToDecimal(row["CostIncurred"])),
                WipBalance = ProjectMoneyRounding.Round(ToDecimal(row["WipBalance"])),
                RevenueRecognizedBefore = ProjectMoneyRounding.Round(ToDecimal(row["RevenueRecognized"])),
                LossProvisionBefore = ProjectMoneyRounding.Round(ToDecimal(row["LossProvisionBalance"])),
                WipAccountID = ToInt(row["WipAccountID"]),
                AdvancesAccountID = ToInt(row["AdvancesAccountID"]),
                CustomerAccountID = ToInt(row["CustomerAccountID"]),
                HasPreSystemBalances = ToDecimal(row["Opening"]) > 0m,
                RecognizedCostAccountID = accounts.RecognizedCost,
                BillingAccountID = accounts.Billing,
                LossExpenseAccountID = accounts.LossExpense,
                LossProvisionAccountID = accounts.LossProvision,
                LossReleaseAccountID = accounts.LossRelease > 0 ? accounts.LossRelease : accounts.LossExpense,
            };
            // Notes become the line's Note, separated by " | ". The progress source is inserted at
            // the front later, whatever was added first.
            var notes = new List<string>();

            // حساب إيراد المشروع أولاً، وإلا حساب إيرادات العقود العام.
            int projectRevenueAccountId = ToInt(row["RevenueAccountID"]);
            // The project's own revenue account, the MIN from center_result_accounts, wins.
            // Otherwise the general contract revenue account is used, and if that is missing too
            // the line is blocked further down.
            line.RevenueAccountID = projectRevenueAccountId > 0 ? projectRevenueAccountId : accounts.DefaultRevenue;
            // The fallback note is added only when a fallback actually exists. A line with no
            // account at all gets a block reason instead.
            if (projectRevenueAccountId <= 0 && accounts.DefaultRevenue > 0)
            {
                notes.Add("لا يوجد حساب إيراد للمشروع: استُخدم حساب إيرادات العقود العام");
            }
            // حساب الموجودات المتعاقد عليها المحفوظ للمشروع أولاً، وإلا الحساب العام.
            line.ContractAssetAccountID = ToInt(row["ContractAssetAccountID"]);
            // The order is the project's saved contract asset account, then the ledger-wide one.
            if (line.ContractAssetAccountID <= 0) line.ContractAssetAccountID = accounts.ContractAsset;
            line.ContractAssetIsContractAccount = line.ContractAssetAccountID > 0;
            // بلا حساب موجودات متعاقد عليها يُستخدم حساب ذمم العميل.
            if (line.ContractAssetAccountID <= 0 && line.CustomerAccountID > 0)
            {
                // The customer receivable stands in as the asset side. The flag is cleared so its
                // balance is not read as a contract asset balance.
                line.ContractAssetAccountID = line.CustomerAccountID;
                line.ContractAssetIsContractAccount = false;
                warnings.Add("مشروع " + line.CenterName + ": لا يوجد حساب موجودات متعاقد عليها في دليل الحسابات: استُخدم حساب ذمم العملاء"
                    + " لهذا الاستحقاق (ولا يكون حساباً لاستحقاق واحد سبق إثباته)");
            }
            // رصيد الموجودات المتعاقد عليها يُعتبر فقط عندما يكون الحساب حساب عقد.
            line.ContractAssetBalance = line.ContractAssetIsContractAccount
                ? ProjectMoneyRounding.Round(ToDecimal(row["ContractAssetBalance"])) : 0m;
            // Without a billing account the billing balance is ignored, so no part of a positive
            // delta is routed to billing.
            line.BillingBalance = accounts.Billing > 0
                ? ProjectMoneyRounding.Round(ToDecimal(row["BillingBalance"])) : 0m;
            // Example: no billing account and no project advances account leads to
            // accounts.AdvancesReceived. If that is also zero, a reversal beyond the contract
            // asset balance is blocked.
            line.LiabilityAccountID = accounts.Billing > 0
                ? accounts.Billing : (line.AdvancesAccountID > 0 ? line.AdvancesAccountID : accounts.AdvancesReceived);
            // Both conditions must hold. A project with a customer but no contract value is not
            // treated as internal.
            line.IsInternalProject = line.CustomerAccountID <= 0 && line.ContractValue <= 0m;

            // نسبة الإنجاز من مصدر واحد هو ResolveProgress.
            bool isPercent = line.Method == ProjectProfileService.METHOD_PERCENT_COMPLETED;
            bool isActualCost = line.Method == ProjectProfileService.METHOD_ACTUAL_COST;
            // Progress comes only from ResolveProgress. The stored percent is read straight from
            // the row and is used only by the percent method.
            var progress = ResolveProgress(new ProgressContext
            {
                Method = line.Method,
                PricingMode = line.PricingMode,
                ContractValue = line.ContractValue,
                EstimatedTotalCost = line.EstimatedTotalCost,
                CostIncurred = line.CostIncurred,
                StoredPercent = ToDecimal(row["PercentCompleted"]),
                CertifiedToDate = line.CertifiedToDate,
                MeasuredToDate = line.MeasuredToDate,
                MeasuredLines = line.MeasuredLines,
                CostPlusPercent = line.CostPlusPercent,
                CompletionMode = completion,
                CompletionFinalValue = completion ? finalContractValue : null
            });
            line.PercentUsed = progress.Percent;
            line.ProgressSource = progress.Source;
            // Inserted at index 0 so the progress source always leads the Note.
            notes.Insert(0, progress.Source);
            if (progress.CappedByContract)
            {
                notes.Add("المتراكم مقيد بقيمة العقد");
            }
            line.CumulativeRevenueDue = progress.CumulativeRevenueDue;
            // Example: cumulative due 80,000 with 65,000 recognized before gives 15,000 to
            // recognize. With 90,000 recognized before, it gives -10,000 to reverse.
            line.RevenueDelta = ProjectMoneyRounding.Round(line.CumulativeRevenueDue - line.RevenueRecognizedBefore);

            // تجاوز التكلفة المقدرة تحذير فقط.
            if (progress.EstimateExceeded)
            {
                warnings.Add(string.Format("مشروع {0}: التكلفة الفعلية ({1:#,##0.000}) تجاوزت المقدرة ({2:#,##0.000}) — أعد تقدير المشروع كي تكون نسبة الإنجاز موثوقة.",
                    line.CenterName, line.CostIncurred, line.EstimatedTotalCost));
            }
            // Warns only outside completion. With a zero margin the actual-cost method recognizes
            // exactly the cost.
            if (isActualCost && line.CostPlusPercent <= 0m && !completion)
            {
                warnings.Add("مشروع " + line.CenterName + ": بطريقة التكلفة الفعلية هامشها 0٪، فإيرادها يساوي تكلفتها ولن يظهر ربح أو توقع لخسارة.");
            }

            // أرصدة التكلفة تحت الإنجاز لهذا المشروع تُحوَّل إلى التكلفة المعترف بها.
            foreach (DataRow posting in postings.Rows)
            {
                // The postings table can hold other centers, so only rows for this line's center
                // are taken.
                if (ToInt(posting["ProjectID"]) != line.CenterID) continue;
                decimal signed = ProjectMoneyRounding.Round(ToDecimal(posting["Balance"]));
                // Balances below Dust after rounding are dropped, so near-zero accounts never
                // produce journal lines.
                if (Math.Abs(signed) < ProjectRevenueRecognitionService.Dust) continue;
                line.WipTransfers.Add(new WipTransferLine
                {
                    AccountID = ToInt(posting["AccountID"]),
                    Balance = signed
                });
            }
            // Signed sum. Positive and negative transfers can offset each other here while still
            // posting as separate lines.
            line.CostTransfer = line.WipTransfers.Sum(item => item.Balance);

            // The expected total cost is the larger of the estimate and the incurred cost when an
            // estimate exists. Without an estimate it is zero for the percent method, which never
            // forecasts a loss, and the incurred cost for the others.
            decimal gross = line.EstimatedTotalCost > 0m
                ? Math.Max(line.EstimatedTotalCost, line.CostIncurred)
                : (isPercent ? 0m : line.CostIncurred);

            // الخسارة المتوقعة = التكلفة الكلية المتوقعة - قيمة العقد؛ والمخصص يغطي ما لم
            // يُحمَّل منها بعد. عند الإنهاء لا يُكوَّن مخصص.
            line.ExpectedLoss = gross > 0m && line.ContractValue > 0m
                ? Math.Max(0m, gross - line.ContractValue) : 0m;
            // Incurred cost not yet matched by cumulative revenue due. Continuing the example,
            // with revenue due of 75,000 this is 15,000.
            decimal remainingCost = Math.Max(0m, line.CostIncurred - line.CumulativeRevenueDue);

            // The provision covers the part of the loss not already sitting in unmatched cost. In
            // the example, 20,000 - 15,000 = 5,000.
            decimal lossProvisionRequired = line.ExpectedLoss > 0m
                ? Math.Max(0m, line.ExpectedLoss - remainingCost) : 0m;

            // At completion no provision is required. Any existing provision is therefore fully
            // released through a negative delta, and ExpectedLoss is recomputed as incurred cost
            // minus the final value.
            if (completion)
            {
                decimal finalValue = line.CompletionFinalValue.HasValue && line.CompletionFinalValue.Value > 0m
                    ? line.CompletionFinalValue.Value : line.ContractValue;
                // Example: incurred 110,000 against a final value of 100,000 gives an expected
                // loss of 10,000, shown for information only.
                line.ExpectedLoss = Math.Max(0m, line.CostIncurred - finalValue);
                lossProvisionRequired = 0m;
            }

            // The required provision minus the provision already on the ledger. A negative result
            // releases provision.
            line.LossProvisionDelta = ProjectMoneyRounding.Round(lossProvisionRequired - line.LossProvisionBefore);
            // If either loss account is missing, a material change is not posted: the delta is
            // zeroed after warning. This also makes fullyPosted easier to reach.
            if (Math.Abs(line.LossProvisionDelta) >= ProjectRevenueRecognitionService.Dust
                && (accounts.LossExpense <= 0 || accounts.LossProvision <= 0))
            {
                warnings.Add(string.Format(
                    "مشروع {0}: الخسارة المتوقعة {1:#,##0.000} تتطلب حساب «مخصص خسائر المقاولات» والحساب المقابل في دليل الحسابات، فلم يُثبت تخفيض مخزون العقود أو الإيراد بدون حساب خسارة مؤكد.",
                    line.CenterName, line.ExpectedLoss));
                line.LossProvisionDelta = 0m;
            }
            else if (line.ExpectedLoss > 0m && Math.Abs(line.LossProvisionDelta) >= ProjectRevenueRecognitionService.Dust)
            {
                warnings.Add(string.Format("مشروع {0}: خسارة متوقعة {1:#,##0.000}؛ قيمة التنفيذ {2:#,##0.000} مقابل عقد {3:#,##0.000}.",
                    line.CenterName, line.ExpectedLoss, gross, line.ContractValue));
            }
            if (line.HasPreSystemBalances)
            {
                warnings.Add("مشروع " + line.CenterName + ": توجد أرصدة افتتاحية/ما قبل النظام في تكلفة العقد ولن تُسجل تلقائياً.");
            }
            // تنبيه عند بلوغ 100٪ بغير طريقة النسبة المسجلة وخارج الإنهاء.
            if (line.PercentUsed >= 100m && !isPercent && !completion)
            {
                notes.Add("بلغت 100٪، أعد ضبط نسبة العمل ليحصل مشروع المبالغ المقطوعة على الإيراد النهائي كاملاً.");
            }

            line.Note = string.Join(" | ", notes);

            // ما يتجاوز رصيد الموجودات المتعاقد عليها من عكس الإيراد يحتاج حساب التزام.
            decimal revenueReversal = line.RevenueDelta < 0m
                ? Math.Max(0m, -line.RevenueDelta
                    - (line.ContractAssetIsContractAccount ? Math.Max(0m, line.ContractAssetBalance) : 0m))
                : 0m;

            // Nothing material to post: revenue, cost transfer and provision are all below Dust.
            bool fullyPosted = Math.Abs(line.RevenueDelta) < ProjectRevenueRecognitionService.Dust
                && Math.Abs(line.CostTransfer) < ProjectRevenueRecognitionService.Dust
                && Math.Abs(line.LossProvisionDelta) < ProjectRevenueRecognitionService.Dust;

            // Checks run in order and only the first failing one sets BlockReason. Missing
            // accounts are reported before the "already up to date" case, and CanPost is set only
            // when nothing fails.
            if (line.WipAccountID <= 0)
            {
                line.BlockReason = "المشروع غير مرتبط بحساب مخزون العقود تحت الإنجاز.";
            }
            else if (line.RevenueAccountID <= 0)
            {
                line.BlockReason = "المشروع غير مرتبط بحساب إيراد عقده.";
            }
            else if (line.IsInternalProject)
            {
                line.BlockReason = "المشروع مرتبط بالفروع الداخلية؛ يُرحَّل توحيدها إلغاءاتٍ متبادلةً، لا اعترافاً بإيرادٍ تعاقدي.";
            }
            else if (line.ContractValue <= 0m && !isActualCost && !completion)
            {
                line.BlockReason = "المشروع غير مرتبط بعقد، ولا يوجد حساب تكلفة فعلية مرحَّل بعد.";
            }
            else if (!string.IsNullOrEmpty(progress.BlockReason))
            {
                line.BlockReason = progress.BlockReason;
            }
            else if (Math.Abs(line.CostTransfer) >= ProjectRevenueRecognitionService.Dust
                && line.RecognizedCostAccountID <= 0)
            {
                line.BlockReason = ProjectSetupMessages.PostingRuleMissing(
                    "ترحيل تكلفة العقد المنفقة إلى تكلفة العقود المعترف بها",
                    "التصنيف «تكلفة عقود مُعترَف بها» في حساب المشروع",
                    "الدليل المحاسبي، الحساب الجزئي «تكلفة العقود المعترف بها»");
            }
            else if (revenueReversal >= ProjectRevenueRecognitionService.Dust && line.LiabilityAccountID <= 0)
            {
                line.BlockReason = "عكس الإيراد المعترف به يحتاج حساب فواتير أو موجودات متعاقد عليها لاستقبال العكس.";
            }
            else if (line.RevenueDelta >= ProjectRevenueRecognitionService.Dust
                && line.ContractAssetAccountID <= 0)
            {
                line.BlockReason = "الاعتراف بإيراد العقد يحتاج حساب الموجودات المتعاقد عليها في بيانات المشروع.";
            }
            else if (fullyPosted)
            {
                line.BlockReason = "القيد اليومي محدَّث مسبقاً حتى هذا التاريخ.";
            }
            else
            {
                line.CanPost = true;
            }

            return line;
        }

        // ============================================================
        //  الترحيل
        // ============================================================

        /// <summary>
        /// قيد الاعتراف حسب اتجاه الفارق:
        ///   موجب: مدين الفواتير/الموجودات المتعاقد عليها، دائن الإيراد.
        ///   سالب: مدين الإيراد، دائن الموجودات المتعاقد عليها ثم حساب الالتزام.
        /// ثم تحويل أرصدة التكلفة تحت الإنجاز وتسوية مخصص الخسائر.
        /// </summary>
        public Regs BuildRecognitionReg(PreviewLine p, DateTime asOf, int fiscalYearId, int userId,
            string sourceDocType = null, long? sourceDocId = null)
        {
            // Only builds the entry in memory. PostRecognition and PostRecognitionInTransaction
            // attach the database and save it. Each amount pair below is added as matching debit
            // and credit lines for the same figure.
            if (p == null) throw new ArgumentNullException("p");
            // Dated to the as-of day and created already approved. The notes state the percent, or
            // completion, any loss adjustment, and end with the run marker.
            var reg = new Regs
            {
                RegHeadType = (int)RegistrationType.DailyRegistration,
                CreatedDate = asOf.Date,
                FiscalYearID = fiscalYearId,
                UserID = userId,
                RegHeadStatus = ((int)BillStatus.Approved).ToString(CultureInfo.InvariantCulture),
                CostCenterID = p.CenterID,
                SourceDocType = sourceDocType,
                SourceDocID = sourceDocId,
                RegHeadNotes = (p.CompletionMode
                    ? string.Format("{0} حتى تاريخ إنهاء المشروع {1:yyyy-MM-dd}", p.CenterName, asOf)
                    : string.Format("{0} حتى إنجاز {1:0.####}٪ حتى تاريخ {2:yyyy-MM-dd}", p.CenterName, p.PercentUsed, asOf))
                    + (Math.Abs(p.LossProvisionDelta) >= ProjectRevenueRecognitionService.Dust
                        ? string.Format(" | خسارة متوقعة {0:#,##0.000}", p.LossProvisionDelta) : string.Empty)
                    + string.Format(" | {0} {1} {2:yyyy-MM-dd}", ProjectRevenueRecognitionService.RunMarkerPrefix, p.CenterID, asOf)
            };
            // Must come before the first AddLine, which writes rows into Dt_Details.
            reg.InitializeDetailsTable();

            // Shared through ref by every AddLine call, so line numbers run 1, 2, 3 across the
            // revenue, cost and loss sections.
            int lineNo = 1;

            // --- إثبات الفارق بين الاستحقاق التراكمي وما أُثبت سابقاً
            decimal delta = p.RevenueDelta;
            // Deltas within Dust of zero post no revenue lines at all.
            if (delta >= ProjectRevenueRecognitionService.Dust)
            {
                // ما فُوتر مسبقاً يُقفل على حساب الفواتير، والباقي موجودات متعاقد عليها.
                decimal billed = p.BillingAccountID > 0 && p.BillingBalance >= ProjectRevenueRecognitionService.Dust
                    ? Math.Min(delta, p.BillingBalance) : 0m;
                decimal unbilled = ProjectMoneyRounding.Balance(delta, billed);
                if (billed >= ProjectRevenueRecognitionService.Dust)
                {
                    AddLine(p.BillingAccountID, billed, 0m, "حساب المشروع مفوتر حتى تاريخ العقد - " + p.CenterName, ref reg, ref lineNo, p);
                }
                if (unbilled >= ProjectRevenueRecognitionService.Dust)
                {
                    AddLine(p.ContractAssetAccountID, unbilled, 0m,
                        string.Format("اعتراف بإيراد العقد - {0} ({1:0.####}٪ من العقد)", p.CenterName, p.PercentUsed), ref reg, ref lineNo, p);
                }
                // Revenue is always credited with the full delta, however the debit side was
                // split.
                AddLine(p.RevenueAccountID, 0m, delta,
                    "إثبات إيراد العقد - " + p.CenterName, ref reg, ref lineNo, p);
            }
            else if (delta <= -ProjectRevenueRecognitionService.Dust)
            {
                // Reversals are posted as positive amounts, with debit and credit swapped.
                decimal reduction = -delta;
                // عكس الموجودات المتعاقد عليها أولاً، والباقي على حساب الالتزام.
                decimal byContractAsset = p.ContractAssetIsContractAccount && p.ContractAssetBalance >= ProjectRevenueRecognitionService.Dust
                    ? Math.Min(reduction, p.ContractAssetBalance) : 0m;
                decimal byBilling = ProjectMoneyRounding.Balance(reduction, byContractAsset);

                AddLine(p.RevenueAccountID, reduction, 0m,
                    "عكس إيراد عقد مثبت سابقاً — " + p.CenterName, ref reg, ref lineNo, p);
                if (byContractAsset >= ProjectRevenueRecognitionService.Dust)
                {
                    AddLine(p.ContractAssetAccountID, 0m, byContractAsset,
                        "عكس موجودات/ذمم العقد المثبتة - " + p.CenterName, ref reg, ref lineNo, p);
                }
                if (byBilling >= ProjectRevenueRecognitionService.Dust)
                {
                    // The remainder goes to the liability account that BuildLine checked before
                    // allowing the post.
                    AddLine(p.LiabilityAccountID, 0m, byBilling,
                        "إعادة الفواتير المثبتة - " + p.CenterName, ref reg, ref lineNo, p);
                }
            }

            // --- تحويل أرصدة التكلفة تحت الإنجاز إلى تكلفة العقود المعترف بها
            foreach (WipTransferLine wip in p.WipTransfers)
            {
                if (wip.Balance >= ProjectRevenueRecognitionService.Dust)
                {
                    AddLine(p.RecognizedCostAccountID, wip.Balance, 0m,
                        "ترحيل تكلفة العقد إلى تكلفة العقود المعترف بها - " + p.CenterName, ref reg, ref lineNo, p);
                    AddLine(wip.AccountID, 0m, wip.Balance,
                        "تحويل رصيد التكلفة المرحّل إلى تكلفة العقود المعترف بها - " + p.CenterName, ref reg, ref lineNo, p);
                }
                else if (wip.Balance <= -ProjectRevenueRecognitionService.Dust)
                {
                    decimal magnitude = -wip.Balance;
                    AddLine(wip.AccountID, magnitude, 0m,
                        "استرجاع/تسوية تكلفة عقد سبق ترحيلها - " + p.CenterName, ref reg, ref lineNo, p);
                    AddLine(p.RecognizedCostAccountID, 0m, magnitude,
                        "استرجاع تكلفة العقود المعترف بها - " + p.CenterName, ref reg, ref lineNo, p);
                }
            }

            // --- الخسارة المتوقعة: تسوية المخصص بالفارق (مصروف الخسارة + مخصص الخسائر)
            if (p.LossProvisionDelta >= ProjectRevenueRecognitionService.Dust)
            {
                AddLine(p.LossExpenseAccountID, p.LossProvisionDelta, 0m,
                    "إثبات خسارة عقد متوقعة - " + p.CenterName, ref reg, ref lineNo, p);
                AddLine(p.LossProvisionAccountID, 0m, p.LossProvisionDelta,
                    "مخصص خسائر عقد - " + p.CenterName, ref reg, ref lineNo, p);
            }
            else if (p.LossProvisionDelta <= -ProjectRevenueRecognitionService.Dust)
            {
                decimal released = -p.LossProvisionDelta;
                AddLine(p.LossProvisionAccountID, released, 0m,
                    "عكس مخصص خسائر عقد - " + p.CenterName, ref reg, ref lineNo, p);
                AddLine(p.LossReleaseAccountID, 0m, released,
                    "عكس خسارة عقد سابقة متوقعة - " + p.CenterName, ref reg, ref lineNo, p);
            }

            // Returned unsaved. Nothing has reached the database yet.
            return reg;
        }

        /// <summary>
        /// يطابق أرقام الاعتراف المعاد حسابها مع المعروضة ضمن هامش التقريب.
        /// </summary>
        public static bool SameFigures(PreviewLine fresh, PreviewLine shown)
        {
            // A null on either side counts as a mismatch. Only revenue delta, cost transfer and
            // provision delta are compared, each within Dust. Percent, accounts and notes may
            // differ.
            if (fresh == null || shown == null) return false;
            return Math.Abs(fresh.RevenueDelta - shown.RevenueDelta) < ProjectRevenueRecognitionService.Dust
                && Math.Abs(fresh.CostTransfer - shown.CostTransfer) < ProjectRevenueRecognitionService.Dust
                && Math.Abs(fresh.LossProvisionDelta - shown.LossProvisionDelta)
                    < ProjectRevenueRecognitionService.Dust;
        }

        public sealed class PostResult
        {
            /// <summary>
            /// False for blocked or rejected posts even when no exception occurred.
            /// AutoRecognizeProgressBilling returns true when there is simply nothing to post.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public string RegHeadCode { get; set; }
        }

        /// <summary>
        /// نتيجة ترحيل الاعتراف داخل معاملة قائمة: القيد وسطر سجل التشغيلات.
        /// </summary>
        public sealed class PostedRecognition
        {
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            /// <summary>معرّف سطر سجل التشغيلات؛ يُسجَّل داخل المعاملة نفسها.</summary>
            public long RunID { get; set; }
        }

        /// <summary>
        /// يحجز المشروع بقفل، ويعيد حساب الاعتراف ويرفض الترحيل إن اختلف عن المعاينة
        /// المعروضة، ثم يحفظ القيد وسطر سجل التشغيلات في معاملة واحدة.
        /// </summary>
        public PostResult PostRecognition(PreviewLine line, DateTime asOf, int userId)
        {
            // The steps run in order: reject non-postable input, lock the project by name,
            // re-check the service-period lock, recompute and compare, then save the entry and run
            // row in one transaction. The audit log is written after the transaction commits.
            // Every early exit leaves Success false and a message for the user.
            var result = new PostResult();
            try
            {
                if (line == null || !line.CanPost)
                {
                    result.Message = line?.BlockReason ?? "لا يوجد اعتراف ممكن بهذا العقد.";
                    return result;
                }

                // A separate DatabaseAccess. Every statement inside InConnection runs on this one
                // connection, which MySQL's session-scoped GET_LOCK and RELEASE_LOCK require.
                var regDb = new DatabaseAccess();
                regDb.InConnection(() =>
                {
                    string guardName = string.Format("prj_revenue_recognition_{0}", line.CenterID);
                    // Waits up to 60 seconds. GET_LOCK returns 1 when acquired, 0 on timeout and
                    // NULL on error, and only 1 proceeds.
                    object guardOk = regDb.ExecuteScalar("SELECT GET_LOCK(@Name, 60)",
                        new[] { new MySqlParameter("@Name", MySqlDbType.VarChar) { Value = guardName } });
                    if (guardOk == null || Convert.ToInt32(guardOk) != 1)
                    {
                        result.Message = "تعذر حجز فترة المشروع للترحيل؛ أعد المحاولة بعد قليل.";
                        // Returns from the lambda only. The outer method then returns the result
                        // with this message.
                        return;
                    }

                    try
                    {
                        // لا يُرحَّل اعتراف إذا كانت فترة المشروع مقفلة بعد هذا التاريخ.
                        object strictPeriod = regDb.ExecuteScalar("SELECT ServicePeriodDate FROM center_result_contracts WHERE CostCenterID = @ProjectID AND ServicePeriodDate IS NOT NULL AND ServicePeriodDate > @AsOf",
                            new[] { new MySqlParameter("@ProjectID", MySqlDbType.Int32) { Value = line.CenterID }, new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = asOf.Date } });
                        if (strictPeriod != null && strictPeriod != DBNull.Value)
                        {
                            result.Message = string.Format("القفل التراكمي: فترة المشروع مقفلة حتى {0:yyyy-MM-dd}", Convert.ToDateTime(strictPeriod)) + ".";
                            return;
                        }

                        // إعادة الحساب داخل القفل ومقارنته بالمعاينة المعروضة.
                        PreviewLine fresh = new ProjectRevenueRecognitionService(regDb)
                                .BuildPreview(line.CenterID, asOf, line.CompletionMode, line.CompletionFinalValue)
                                .Lines.FirstOrDefault(item => item.CenterID == line.CenterID);
                        if (fresh == null) { result.Message = "تعذر إعادة حساب المعالم قبل الترحيل."; return; }
                        if (!fresh.CanPost) { result.Message = fresh.BlockReason; return; }
                        // If the ledger changed since the preview, posting is refused instead of
                        // silently posting different amounts.
                        if (!SameFigures(fresh, line))
                        {
                            result.Message = "اختلفت معالم الاعتراف (الخسارة المتوقعة أو مبالغ الفترة) عن المعاينة المعروضة. أعد مراجعتها ثم ضع الاعتراف.";
                            return;
                        }
                        // From here on the recomputed line is posted, though SameFigures only
                        // guaranteed its three key amounts match.
                        line = fresh;

                        // Ensures a fiscal year is open for the as-of date and returns its id,
                        // which is used for the entry, the run row and the audit.
                        int fyId = new FiscalYear().EnsureOpenYearForDate(asOf.Date);
                        Regs reg = BuildRecognitionReg(line, asOf, fyId, userId);
                        reg.xClsDb = regDb;
                        // القيد وسطر سجل التشغيلات في معاملة واحدة.
                        regDb.InTransaction(() =>
                        {
                            reg.SaveManualReg(false);
                            InsertRun(regDb, line, asOf, fyId, reg.RegHeadID, userId);
                        });

                        result.Success = true;
                        result.RegHeadCode = reg.RegHeadCode;
                        result.Message = "تم إثبات اعتراف " + line.CenterName + "." + Environment.NewLine
                            + string.Format("قيد {0} | نسبة الإنجاز {1:0.####}٪", reg.RegHeadCode, line.PercentUsed) + Environment.NewLine
                            + string.Format("إيراد {0:#,##0.000} | تكلفة منتقلة {1:#,##0.000}",
                                line.RevenueDelta, line.CostTransfer)
                            + (Math.Abs(line.LossProvisionDelta) >= ProjectRevenueRecognitionService.Dust
                                ? string.Format(" | مخصص خسائر {0:#,##0.000}", line.LossProvisionDelta)
                                : string.Empty);

                        // Logged outside the transaction, after commit.
                        new AuditTrailService(regDb).Log(
                            AuditConstants.MODULE_CONTRACTS, AuditConstants.ACTION_POST,
                            Convert.ToString(reg.RegHeadID),
                            string.Format("ترحيل اعتراف عقد {0} ({1}) [{2}%] إيراد {3:#,##0.000} تكلفة {4:#,##0.000} خسارة {5:#,##0.000} - قيد {6}",
                                line.CenterName, line.CenterCode, line.PercentUsed, line.RevenueDelta,
                                line.CostTransfer, line.LossProvisionDelta, reg.RegHeadCode),
                            userId, fyId, line.CenterID);
                    }
                    finally
                    {
                        // Released in finally so a failed post does not hold the project lock.
                        // Release errors are swallowed so they cannot hide the real outcome.
                        try { regDb.ExecuteScalar("SELECT RELEASE_LOCK(@Name)", new[] { new MySqlParameter("@Name", MySqlDbType.VarChar) { Value = guardName } }); }
                        catch (MySqlException) { }
                        catch (InvalidOperationException) { }
                    }
                });
                return result;
            }
            catch (OperationCanceledException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "ProjectRevenueRecognitionService.PostRecognition", null,
                    CommonMessages.MODULE_NAME,
                    "ترحيل إثبات الاعتراف بالإيراد يدوياً", null, null, null, DaqiqErrorSeverity.Error);
                result.Message = "تعذر إثبات الاعتراف المثبت للمشروع.";
                return result;
            }
        }

        /// <summary>
        /// تثبيت قيد الاعتراف داخل معاملة المستند المصدر نفسها.
        /// </summary>
        public PostedRecognition PostRecognitionInTransaction(PreviewLine fresh, DateTime asOf, int fiscalYearId, int userId,
            MySqlConnection con, MySqlTransaction tx, string sourceDocType, long? sourceDocId)
        {
            // Posts inside a caller's transaction without taking a lock or recomputing, so the
            // caller must pass a freshly built line. Failures throw instead of returning messages:
            // errors marked user-facing carry their text, and the caller's transaction decides
            // whether to roll back.
            if (fresh == null) throw new ArgumentNullException("fresh");
            if (tx == null) throw new ArgumentNullException("tx");
            // InsertRun runs through _db, so _db must already be enlisted in the ambient
            // transaction that con and tx belong to.
            if (_db.CurrentAmbientTransaction == null)
            {
                throw new InvalidOperationException(
                    "لا يحسب الاعتراف المثبت خارج معاملة الترحيل؛ استدعِ هذه الدالة داخل InTransaction.");
            }
            if (!fresh.CanPost) throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(fresh.BlockReason));

            // لا يُرحَّل اعتراف إذا كانت فترة المشروع مقفلة بعد هذا التاريخ.
            object dup = _db.ExecuteScalar("SELECT ServicePeriodDate FROM center_result_contracts WHERE CostCenterID = @ProjectID AND ServicePeriodDate IS NOT NULL AND ServicePeriodDate > @AsOf",
                new[] { new MySqlParameter("@ProjectID", MySqlDbType.Int32) { Value = fresh.CenterID }, new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = asOf.Date } });
            if (dup != null && dup != DBNull.Value)
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    string.Format("القفل التراكمي: فترة المشروع مقفلة حتى {0:yyyy-MM-dd}.", Convert.ToDateTime(dup))));
            }

            // The source document type and id are stamped on the entry header, linking it to the
            // document that triggered recognition.
            Regs reg = BuildRecognitionReg(fresh, asOf, fiscalYearId, userId, sourceDocType, sourceDocId);
            reg.xClsDb = _db;
            reg.SaveManualRegInTransaction(false, con, tx);
            long runId = InsertRun(_db, fresh, asOf, fiscalYearId, reg.RegHeadID, userId);

            // Written with the caller's connection and transaction, so the audit row rolls back
            // together with the entry.
            new AuditTrailService(con, tx).Log(
                AuditConstants.MODULE_CONTRACTS, AuditConstants.ACTION_POST,
                Convert.ToString(reg.RegHeadID, CultureInfo.InvariantCulture),
                string.Format("ترحيل اعتراف عقد {0} ({1}) [{2}%] إيراد {3:#,##0.000} تكلفة {4:#,##0.000} خسارة {5:#,##0.000} - قيد {6}",
                    fresh.CenterName, fresh.CenterCode, fresh.PercentUsed, fresh.RevenueDelta, fresh.CostTransfer, fresh.LossProvisionDelta, reg.RegHeadCode)
                    + (fresh.CompletionMode ? " (إنهاء كامل)" : string.Empty),
                userId, fiscalYearId, fresh.CenterID);

            return new PostedRecognition
            {
                RegHeadID = reg.RegHeadID,
                RegHeadCode = reg.RegHeadCode,
                RunID = runId,
            };
        }

        /// <summary>يثبت تشغيل الاعتراف في سجل تشغيلات المشروع؛ يُرجع معرّف السطر.</summary>
        private static long InsertRun(DatabaseAccess db, PreviewLine fresh, DateTime asOf, int fiscalYearId,
            int regHeadId, int userId)
        {
            // IsCompletion and IsCancelled are always inserted as 0. The insert and LAST_INSERT_ID
            // run in one command on the same session, which returns the new RunID.
            object raw = db.ExecuteScalar(
                @"INSERT INTO project_revenue_runs
(ProjectID, AsOfDate, FiscalYearID, RegHeadID, PercentUsed, RevenueDelta, CostTransfer,
 IsCompletion, IsCancelled, CreatedBy, CreatedDate)
VALUES (@ProjectID, @AsOf, @FiscalYearID, @RegHeadID, @Percent, @RevenueDelta, @CostTransfer,
 0, 0, @UserId, NOW());
SELECT LAST_INSERT_ID();",
                new[]
                {
                    new MySqlParameter("@ProjectID", MySqlDbType.Int32) { Value = fresh.CenterID },
                    new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = asOf.Date },
                    new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = regHeadId },
                    new MySqlParameter("@Percent", MySqlDbType.Decimal) { Value = fresh.PercentUsed },
                    new MySqlParameter("@RevenueDelta", MySqlDbType.Decimal) { Value = fresh.RevenueDelta },
                    new MySqlParameter("@CostTransfer", MySqlDbType.Decimal) { Value = fresh.CostTransfer },
                    new MySqlParameter("@UserId", MySqlDbType.Int32) { Value = userId }
                });
            // Overwrites the profile's stored percent with the percent just posted, whatever
            // method produced it. A later stored-percent preview therefore starts from this value.
            db.RunSql(
                "UPDATE center_result_profiles SET PercentCompleted = @Percent WHERE ProjectCenterID = @ProjectID",
                new[]
                {
                    new MySqlParameter("@Percent", MySqlDbType.Decimal) { Value = fresh.PercentUsed },
                    new MySqlParameter("@ProjectID", MySqlDbType.Int32) { Value = fresh.CenterID }
                });
            // Yields 0 when the scalar came back empty.
            return raw != null && raw != DBNull.Value ? Convert.ToInt64(raw, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Runs a plain, non-completion preview and, if it is postable, hands it to
        /// PostRecognition. PostRecognition takes the lock and recomputes again.
        /// </summary>
        public PostResult AutoRecognizeProgressBilling(int centerId, DateTime asOf, int userId)
        {
            try
            {
                PreviewLine line = BuildPreview(centerId, asOf).Lines
                    .FirstOrDefault(item => item.CenterID == centerId);
                if (line == null) return new PostResult { Success = false, Message = "المشروع غير موجود." };
                // Nothing to post counts as success, so automatic callers do not treat an
                // up-to-date project as a failure.
                if (!line.CanPost) return new PostResult { Success = true, Message = line.BlockReason ?? "لا يوجد فرق قابل للاعتراف." };
                return PostRecognition(line, asOf, userId);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result carrying its raw message. Nothing is
                // logged here.
                return new PostResult { Success = false, Message = ex.Message };
            }
        }

        // ============================================================
        //  صيانة ما هو مثبت
        // ============================================================

        public DataTable GetRunsHistory()
        {
            // All runs, newest first. The inner join on reg_head drops runs whose entry row no
            // longer exists. The funding link is optional and shows its entry code when present.
            var dt = new DataTable();
            _db.GetData(
                @"SELECT r.RunID, r.ProjectID, cc.CostCenterCode, cc.CostCenterName,
       r.AsOfDate, r.PercentUsed, r.RevenueDelta, r.CostTransfer,
       r.IsCompletion, r.IsCancelled, r.CancelledDate, r.CancelReason,
       cm.RegHeadCode, r.CreatedDate,
       using_activity.EntryCode AS FundEntryCode
FROM project_revenue_runs r
INNER JOIN cost_centers cc ON cc.CostCenterID = r.ProjectID
INNER JOIN reg_head cm ON cm.RegHeadID = r.RegHeadID
LEFT JOIN accounting_activity_links using_activity ON using_activity.SourceDocType = 'Project'
 AND using_activity.SourceDocID = r.ProjectID
 AND using_activity.PurposeCode = 'FUNDING'
 AND using_activity.UsingCostCenterID = r.ProjectID
ORDER BY r.RunID DESC", null, dt);
            return dt;
        }

        /// <summary>إلغاء تشغيل اعتراف بعكس قيده عند الحاجة (لا حذف صامت).</summary>
        public PostResult CancelRun(long runId, int userId, string reason)
        {
            // Cancels in order: refuse if the entry is tied to funding, refuse if a later live run
            // exists, reverse the entry when it still exists, then flag the run. The run row is
            // kept with IsCancelled = 1.
            var result = new PostResult();
            try
            {
                var dt = new DataTable();
                _db.GetData(
                    @"SELECT r.RunID, r.RegHeadID, r.ProjectID, r.AsOfDate, r.IsCancelled
FROM project_revenue_runs r
WHERE r.RunID = @RunID",
                    new[] { new MySqlParameter("@RunID", MySqlDbType.Int64) { Value = runId } }, dt);
                if (dt.Rows.Count == 0) { result.Message = "التشغيل غير موجود."; return result; }
                // The first row is read as is. A row with a null RegHeadID or AsOfDate would make
                // these conversions throw into the generic catch.
                int regHeadId = Convert.ToInt32(dt.Rows[0]["RegHeadID"]);
                int centerId = Convert.ToInt32(dt.Rows[0]["ProjectID"]);
                DateTime runDate = Convert.ToDateTime(dt.Rows[0]["AsOfDate"]);

                // قيد الاعتراف المرتبط بمصدر أموال لا يُلغى من هنا.
                object fundEntry = _db.ExecuteScalar(
                    @"SELECT link_activity.EntryRegHeadID
FROM accounting_activity_links link_activity
WHERE link_activity.EntryRegHeadID = @RunID
  AND link_activity.PurposeCode = @PurposeCode
LIMIT 1",
                    new[]
                    {
                        new MySqlParameter("@RunID", MySqlDbType.Int32) { Value = regHeadId },
                        new MySqlParameter("@PurposeCode", MySqlDbType.VarChar) { Value = "FUNDING" }
                    });
                if (fundEntry != null && fundEntry != DBNull.Value)
                {
                    result.Message = "لا يمكن إلغاء اعتراف المشروع لأنه مستفيد من مصدر أموال مرتبط؛ راجع سندات القبض والصرف أولاً.";
                    return result;
                }

                // لا يُلغى تشغيل يليه تشغيل اعتراف قائم للمشروع نفسه.
                object later = _db.ExecuteScalar(
                    @"SELECT MIN(AsOfDate) FROM project_revenue_runs
WHERE ProjectID = @ProjectID AND IsCancelled = 0
  AND (AsOfDate > @AsOf OR (AsOfDate = @AsOf AND RunID > @RunID))",
                    new[]
                    {
                        new MySqlParameter("@ProjectID", MySqlDbType.Int32) { Value = centerId },
                        new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = runDate.Date },
                        new MySqlParameter("@RunID", MySqlDbType.Int64) { Value = runId }
                    });
                if (later != null && later != DBNull.Value)
                {
                    result.Message = string.Format("يوجد اعتراف لاحق لهذا المشروع بتاريخ {0:yyyy-MM-dd}", Convert.ToDateTime(later))
                        + "؛ ألغِ التشغيلات اللاحقة أولاً.";
                    return result;
                }

                // يُعكس القيد فقط إن كان ما زال موجوداً.
                object liveEntry = _db.ExecuteScalar(
                    "SELECT RegHeadID FROM reg_head WHERE RegHeadID = @RunID",
                    new[] { new MySqlParameter("@RunID", MySqlDbType.Int32) { Value = regHeadId } });
                string reversalCode = string.Empty;
                if (liveEntry != null && liveEntry != DBNull.Value)
                {
                    ReversalEntryService reversalService = new ReversalEntryService();
                    // An existing reversal is reused instead of posting a second one, so repeating
                    // a cancel does not reverse twice.
                    string existingReversal = reversalService.FindExistingReversalCode(regHeadId);
                    if (!string.IsNullOrWhiteSpace(existingReversal))
                    {
                        result.RegHeadCode = existingReversal;
                    }
                    else
                    {
                        // The reversal is dated today, not the run's as-of date. The reason text
                        // is trimmed, and a null reason becomes empty.
                        ReversalEntryService.ReversalResult reversal = reversalService.PostReversal(regHeadId,
                            DateTime.Today, userId,
                            "عكس تشغيل اعتراف مشروع - " + (reason ?? string.Empty).Trim(), false, false);
                        if (!reversal.Success)
                        {
                            result.Message = reversal.Message;
                            return result;
                        }
                        result.RegHeadCode = reversal.ReversalRegHeadCode;
                        // Keeps the reversal service's message to append to the success text.
                        reversalCode = reversal.Message ?? string.Empty;
                    }
                }

                // Runs after the reversal. A failed reversal returned earlier, leaving the run
                // live.
                _db.RunSql("UPDATE project_revenue_runs SET IsCancelled = 1 WHERE RunID = @RunID",
                    new[] { new MySqlParameter("@RunID", MySqlDbType.Int64) { Value = runId } });

                new AuditTrailService(_db).Log(
                    AuditConstants.ACTION_REVERSE, "project_revenue_runs",
                    Convert.ToString(runId, CultureInfo.InvariantCulture),
                    string.Format("إلغاء تشغيل اعتراف [قيد اعتراف {0}] السبب: {1}", regHeadId, reason)
                    + (string.IsNullOrEmpty(result.RegHeadCode) ? string.Empty : " عكس " + result.RegHeadCode),
                    userId, null, null);

                result.Success = true;
                result.Message = "تم إلغاء تشغيل الاعتراف."
                    + (string.IsNullOrEmpty(result.RegHeadCode) ? string.Empty : Environment.NewLine + "قيد العكس: " + result.RegHeadCode)
                    + (string.IsNullOrWhiteSpace(reversalCode) ? string.Empty : Environment.NewLine + reversalCode);
                return result;
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "ProjectRevenueRecognitionService.CancelRun", null,
                    CommonMessages.MODULE_NAME,
                    "إلغاء تشغيل اعتراف العقد",
                    null, null, null, DaqiqErrorSeverity.Error);
                result.Message = "تعذر إلغاء تشغيل الاعتراف.";
                return result;
            }
        }

        /// <summary>هل هذا القيد يخص تشغيل اعتراف بالإيراد؟ يُستخدم لمنع حذفه/تعديله من الشاشة.</summary>
        public static bool IsRevenueRunEntry(DatabaseAccess db, int regHeadId, out string runId)
        {
            // The out value is cleared first, so every false return leaves runId null. A missing
            // table counts as "not a run entry" rather than an error. When several live runs share
            // the entry, the newest RunID is returned.
            runId = null;
            if (db == null || regHeadId <= 0 || !DaqiqSchemaProbeCache.TableExists(db, "project_revenue_runs")) return false;
            object raw = db.ExecuteScalar("SELECT RunID FROM project_revenue_runs WHERE RegHeadID = @RegHeadID AND IsCancelled = 0 ORDER BY RunID DESC LIMIT 1",
                new[] { new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = regHeadId } });
            if (raw == null || raw == DBNull.Value) return false;
            runId = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return true;
        }

        private static decimal ToDecimal(object value)
        {
            // Null and DBNull read as zero, so missing LEFT JOIN columns become 0 amounts.
            return value != null && value != DBNull.Value ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
        }

        private static int ToInt(object value)
        {
            // Null and DBNull read as 0, which the account checks in BuildLine treat as "no
            // account".
            return value != null && value != DBNull.Value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }

        private static MySqlParameter[] CenterParameters(int centerId, DateTime asOf, string wipCode, ProjectLedgerAccounts accounts)
        {
            return new[]
            {
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@AsOf", MySqlDbType.Date) { Value = asOf.Date },
                new MySqlParameter("@AsOfExclusive", MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySqlParameter("@WipCode", MySqlDbType.VarChar) { Value = wipCode },
                new MySqlParameter("@LossProvisionAccountID", MySqlDbType.Int32) { Value = accounts.LossProvision },
                new MySqlParameter("@ContractAssetAccountID", MySqlDbType.Int32) { Value = accounts.ContractAsset },
                new MySqlParameter("@BillingAccountID", MySqlDbType.Int32) { Value = accounts.Billing }
            };
        }

        private static void AddLine(int accountId, decimal debit, decimal credit, string note, ref Regs reg, ref int lineNo, PreviewLine p)
        {
            // Each line is rounded, numbered, tagged "projectrev" and stamped with the project's
            // cost center. The shared counter is then incremented.
            var row = reg.Dt_Details.NewRow();
            row["AccountID"] = accountId;
            row["Debit"] = ProjectMoneyRounding.Round(debit);
            row["Credit"] = ProjectMoneyRounding.Round(credit);
            row["Notes"] = note;
            row["InvoiceType"] = "projectrev";
            row["RegLineNumber"] = lineNo++;
            row["CostCenterCode"] = p.CenterCode;
            row["CostCenterID"] = p.CenterID;
            reg.Dt_Details.Rows.Add(row);
        }
    }
}
