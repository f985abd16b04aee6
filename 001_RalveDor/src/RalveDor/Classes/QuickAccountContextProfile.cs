/*
 * Holds the settings of one quick account-creation rule: rule and category identity, module,
 * account type, parent account and its family, direction, monetary and revaluation flags, and sort
 * order. The module code and the "Asset" account type are filled in by default, and two read-only
 * properties derive values from the stored ones.
 */
namespace RalveDor.Classes
{
    public sealed class QuickAccountContextProfile
    {
        public string RuleKey { get; set; }
        public string CategoryName { get; set; }
        public string RuleName { get; set; }
        public int CategoryId { get; set; }
        public string ModuleCode { get; set; } = Account.ModuleCode;
        public string AccountType { get; set; } = "Asset";
        public int AccountCategoryId { get; set; }
        public string ParentAccountCode { get; set; }
        public int? ParentAccountId { get; set; }
        public string ParentAccountName { get; set; }
        public string ParentUasFamily { get; set; }
        public Account.AccountDirection DMType { get; set; }
        public bool IsMonetary { get; set; }
        public bool AllowRevaluation { get; set; }
        public int SortOrder { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// True only when a parent ID is set and positive. A null, zero or negative ID means no
        /// parent was found.
        /// </summary>
        public bool ParentFound { get { return ParentAccountId.HasValue && ParentAccountId.Value > 0; } }
        /// <summary>
        /// Raw numeric value of the DMType direction, cast to a byte.
        /// </summary>
        public byte DMTypeByte { get { return (byte)DMType; } }
    }
}
