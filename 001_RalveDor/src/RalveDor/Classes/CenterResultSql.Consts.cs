namespace RalveDor.Classes
{
    // The named constants of the project ledger SQL (table names, fixed conditions), whose values were not shipped: each returns its own name.
    public static partial class CenterResultSql
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public static string BillingTableContractAssetCondition(string detailsTable) => nameof(BillingTableContractAssetCondition);
        public const string ConstCostCentersTable = "ConstCostCentersTable";
        public const string ConstDetailCodeTable = "ConstDetailCodeTable";
        public const string ConstFalseSqlCondition = "ConstFalseSqlCondition";
        public const string ConstGldetailsTable = "ConstGldetailsTable";
        public const string ConstGlmasterTable = "ConstGlmasterTable";
        public const string ConstMaterialCasUCondition = "ConstMaterialCasUCondition";
        public const string ConstProjectcontractbalancesTable = "ConstProjectcontractbalancesTable";
        public const string ConstSqlBracket = "ConstSqlBracket";
        public const string ConstStabillingTable = "ConstStabillingTable";
        public const string ConstSubcontractCasUCondition = "ConstSubcontractCasUCondition";
        public const string ConstWageCasUCondition = "ConstWageCasUCondition";
        public const string ConstWipTypeidsSql = "ConstWipTypeidsSql";
        public const string ConstZeroValue = "ConstZeroValue";
    }
}
