namespace RalveDor.AppClasses.Contracts
{
    /// <summary>ما يحمله حوار الاعتماد: الرقم اليدوي والتكلفة التقديرية.</summary>
    public sealed class ContractApprovalRequest
    {
        public string   ManualNumber  { get; set; }
        /// <summary>
        /// Null means no estimated cost was entered, which is not the same as zero.
        /// </summary>
        public decimal? EstimatedCost { get; set; }
    }
}
