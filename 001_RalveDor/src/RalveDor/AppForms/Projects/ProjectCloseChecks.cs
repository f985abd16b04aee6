/*
 * Plain data holders that carry the results of the project financial-close workflow to screens and
 * reports. ProjectCloseChecks gathers the check items for one cost center and derives from them
 * whether closing may proceed. ProjectFinalSummary carries the settlement figures, ProjectCostKind
 * breakdown rows and the status log. ProjectCloseResult reports the outcome of a close, a reopen
 * or a retention transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// نتيجة تشغيل بنود الحوكمة المالية.
    /// </summary>
    public sealed class ProjectCloseChecks
    {
        /// <summary>
        /// يمكن الإقفال إن لم يكن المشروع مُقفلاً ولم يفشل أي بند حرج.
        /// </summary>
        public bool CanClose => !IsClosed && Items.All(f => f.Passed || !f.Blocking);
        public int CenterId { get; set; }
        public string CenterName { get; set; }
        /// <summary>
        /// Items are appended in check order. CanClose and BlockingFailures are recomputed from
        /// this list on every read, so an item that passes, or one marked non-blocking, never stops
        /// closing.
        /// </summary>
        public List<ProjectCompletionCheck> Items { get; } = new List<ProjectCompletionCheck>();
        /// <summary>
        /// Left null when no ledger row matched the center; Close treats a null here as an unknown
        /// center.
        /// </summary>
        public ProjectLedgerFigures Figures { get; set; }

        /// <summary>
        /// فشل حرج واحد على الأقل يمنع الإقفال.
        /// </summary>
        public IEnumerable<ProjectCompletionCheck> BlockingFailures => Items.Where(f => !f.Passed && f.Blocking);
        /// <summary>
        /// An already closed project makes CanClose false even when every item passes.
        /// </summary>
        public bool IsClosed { get; set; }
        public bool IsCompleted { get; set; }
    }

    /// <summary>
    /// بند في التفكيك حسب الطبيعة.
    /// </summary>
    public sealed class ProjectCostKind
    {
        public string Kind { get; set; }
        public decimal Amount { get; set; }
        public decimal Percent { get; set; }
        /// <summary>
        /// Asks FormatMoney for zero decimal places.
        /// </summary>
        public string AmountText => RalveDor.AppForms.WpfNative.DaqiqFormats.FormatMoney(Amount, 0);
        /// <summary>
        /// Invariant culture keeps a dot separator whatever the UI culture. For example, a Percent
        /// of 33.33 gives "33.3" followed by the Arabic percent sign.
        /// </summary>
        public string PercentText => Percent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "٪";
    }
    /// <summary>
    /// الخلاصة النهائية للمشروع — تُعرض في شاشة التسوية وتُدمج في التقارير.
    /// </summary>
    public sealed class ProjectFinalSummary
    {
        public int CenterId { get; set; }
        public string CenterCode { get; set; }
        public string CenterName { get; set; }
        public string CustomerName { get; set; }
        public string ContractNo { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Recomputed through ProjectProfileService on each read, so it follows any later change to
        /// Status.
        /// </summary>
        public string StatusArabic => ProjectProfileService.ProjectStatusToArabic(Status);
        public bool IsClosed { get; set; }
        public bool IsCompleted { get; set; }
        /// <summary>
        /// Summary fills CompletedOn and ClosedOn only when the status-log table exists.
        /// </summary>
        public DateTime? CompletedOn { get; set; }
        public DateTime? ClosedOn { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? FirstActivityDate { get; set; }
        public DateTime? LastActivityDate { get; set; }
        public decimal ContractValue { get; set; }
        public decimal EstimatedTotalCost { get; set; }
        public decimal FinalCost { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
        public decimal MarginPercent { get; set; }
        public decimal CompletionPercent { get; set; }
        public decimal Billed { get; set; }
        public decimal Collected { get; set; }
        public decimal CustomerBalance { get; set; }
        public decimal Retention { get; set; }
        public decimal Advances { get; set; }
        public List<ProjectCostKind> CostByKind { get; } = new List<ProjectCostKind>();
        public decimal MaintenanceProvision { get; set; }
        public decimal LossProvision { get; set; }
        public decimal ProvisionsNet { get; set; }
        public decimal IncidentalRevenue { get; set; }
        public decimal ResultInLedger { get; set; }
        public decimal WipBalance { get; set; }
        public decimal ContractAssetBalance { get; set; }
        public decimal BillingBalance { get; set; }
        public ProjectLedgerFigures Figures { get; set; }
        /// <summary>سجل الحالات كما وثّقه النظام.</summary>
        public List<ProjectStatusLogEntry> StatusLog { get; } = new List<ProjectStatusLogEntry>();
    }

    /// <summary>
    /// نتيجة عملية الإقفال أو إعادة الفتح أو تحويل المحتجزات.
    /// </summary>
    public sealed class ProjectCloseResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// LogID comes from the status-log insert of a close or a reopen. RegHeadCode is set only
        /// by the retention transfer.
        /// </summary>
        public int LogID { get; set; }
        public string RegHeadCode { get; set; }
    }
}
