/*
 * Holds the choices an amendment dialog gathers for one contract: identity, dates, kind flags,
 * IFRS treatment, value and cost changes, revised lines and a replacement milestone schedule. It
 * holds data only and checks nothing.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>ما يصنعه الحوار من خيارات التعديل.</summary>
    public sealed class ContractAmendmentDraft
    {
        public int               AmendmentID   { get; set; }
        public int               ContractID    { get; set; }
        /// <summary>
        /// Set to today's date when the object is created, not when it is saved.
        /// </summary>
        public DateTime          AmendmentDate { get; set; } = DateTime.Today;
        public string            ExternalRef   { get; set; }
        public DateTime?         EffectiveDate { get; set; }
        /// <summary>
        /// Combinable bits: ContractStatusRules.CanAmend tests a kind value with a bitwise AND.
        /// </summary>
        public ContractAmendmentKind KindFlags { get; set; }
        public ContractIfrsTreatment IfrsTreatment { get; set; } = ContractIfrsTreatment.CumulativeCatchUp;
        public bool              PricePending  { get; set; }
        public decimal?          ValueChange   { get; set; }
        public decimal?          EstimatedCostChange { get; set; }
        public DateTime?         EndDateAfter  { get; set; }
        public string            Reason        { get; set; }
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<ContractLine>            Lines       { get; set; } = new List<ContractLine>();
        public List<ContractMilestoneSpec>   NewSchedule { get; set; } = new List<ContractMilestoneSpec>();
    }
}
