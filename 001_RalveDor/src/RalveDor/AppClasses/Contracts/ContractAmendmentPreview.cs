/*
 * Holds the outcome of a trial amendment before saving: value before, change and after, the
 * revised schedule next to the old one, and error and warning messages.
 */
using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>نتيجة تجربة تعديل العقد قبل حفظه.</summary>
    public sealed class ContractAmendmentPreview
    {
        public decimal ValueBefore { get; set; }
        public decimal ValueChange { get; set; }
        public decimal ValueAfter { get; set; }
        public decimal LinesDelta { get; set; }
        public bool    ValueChangeDerivedFromLines { get; set; }

        public ContractScheduleRevision Revision { get; set; }

        public List<ContractMilestone> OldSchedule { get; } = new List<ContractMilestone>();

        public List<string> Errors   { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Only errors block; warnings never affect validity.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }
}
