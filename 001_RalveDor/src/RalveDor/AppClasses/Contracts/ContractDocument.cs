using System;
using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Everything one contract screen needs, loaded in one go.
    /// </summary>
    public sealed class ContractDocument
    {
        public ContractHeader Header { get; set; } = new ContractHeader();

        /// <summary>The party account's name, or null when there is none.</summary>
        public string PartyName { get; set; }

        /// <summary>The current scope lines.</summary>
        public List<ContractLine> Lines { get; set; } = new List<ContractLine>();

        /// <summary>All milestones; <see cref="MilestonesTotal"/> counts ACTIVE rows only.</summary>
        public List<ContractMilestone> Milestones { get; set; } = new List<ContractMilestone>();

        public List<ContractAmendment> Amendments { get; set; } = new List<ContractAmendment>();

        /// <summary>Line rows of approved amendments.</summary>
        public List<ContractLine> ApprovedAmendmentLines { get; set; } = new List<ContractLine>();

        /// <summary>The resolved template.</summary>
        public ContractTemplate Template { get; set; }

        /// <summary>The current text version, or null when there is none.</summary>
        public ContractTextVersion CurrentText { get; set; }

        /// <summary>The contract's custom-field values by key.</summary>
        public Dictionary<string, string> CustomFieldValues { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Sum of the amounts of the active milestones.</summary>
        public decimal MilestonesTotal
        {
            get
            {
                // Inactive rows are left out, and an empty list gives 0.
                decimal t = 0m;
                foreach (var m in Milestones) if (m.IsActive) t += m.Amount;
                return t;
            }
        }

        /// <summary>
        /// Like MilestonesTotal, only active milestones count, and an empty list gives 0.
        /// </summary>
        public decimal BilledToDate
        {
            get
            {
                decimal t = 0m;
                foreach (var m in Milestones) if (m.IsActive) t += m.BilledAmount;
                return t;
            }
        }
    }
}
