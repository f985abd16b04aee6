/*
 * Carries the defaults a contract places under a customer invoice entry: contract identity and
 * status, value in contract and base currency with an exchange rate, retention, advance, advance
 * recovery and maintenance percentages, the next milestone due, and a billing queue. It holds data
 * only.
 */
using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>ما يضعه العقد افتراضياً تحت إدخال فاتورة العميل — قواعد الاحتجاز والدفعة
    /// المقدمة والمستحقّ التالي.</summary>
    public sealed class ProjectBillingDefaults
    {
        public int    CenterID          { get; set; }
        public int    ContractID        { get; set; }   // 0 = المشروع بلا عقد
        /// <summary>
        /// True only for a positive ID, so 0 or any negative value means a project without a
        /// contract.
        /// </summary>
        public bool   HasContract       { get { return ContractID > 0; } }
        public string ContractDisplayNo { get; set; }
        public ContractStatus ContractStatus { get; set; }

        public decimal ContractValue     { get; set; }   // عملة العقد
        public decimal ContractValueBC   { get; set; }   // العملة الأساسية
        /// <summary>
        /// Defaults to 1, so contract and base amounts match unless a rate is set.
        /// </summary>
        public decimal ExchangeRate      { get; set; } = 1m;

        public decimal RetentionPercent          { get; set; }
        public decimal AdvancePercent            { get; set; }
        public decimal AdvanceRecoveryPercent    { get; set; }
        public decimal MaintenanceProvisionPercent { get; set; }

        public int     NextMilestoneId          { get; set; }
        public int     NextMilestoneSeqNo       { get; set; }
        public string  NextMilestoneTitle       { get; set; }
        public decimal NextMilestoneAmount      { get; set; }
        public decimal NextMilestoneAmountBC    { get; set; }

        public List<ContractBillingQueueItem> Queue { get; } = new List<ContractBillingQueueItem>();
    }
}
