using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// What the create screen pre-populates itself with. The user edits every value afterwards.
    /// </summary>
    public sealed class ContractNewSeed
    {
        /// <summary>The pre-filled header.</summary>
        public ContractHeader Header { get; set; } = new ContractHeader();

        /// <summary>The default milestone structure.</summary>
        public List<ContractMilestoneSpec> Milestones { get; set; } = new List<ContractMilestoneSpec>();

        /// <summary>The template's custom-field schema.</summary>
        public List<ContractCustomFieldSpec> CustomFields { get; set; } = new List<ContractCustomFieldSpec>();

        /// <summary>Human-readable notes for the screen.</summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>The resolved template — carried so the screen does not resolve twice.</summary>
        public ContractTemplate Template { get; set; }
    }
}
