/*
 * Several partial static classes each add string constants whose literal is spelled out to match
 * the constant's identifier. Unlike the nameof-based holders, renaming a constant here leaves its
 * value unchanged unless the literal is edited too. Callers reach the values through the class
 * name, and through the nested Regs class for the last group.
 */
namespace RalveDor.Classes
{
    // Named constants of the project ledger SQL (columns, revenue methods, project statuses), whose values were not shipped: each returns its own name.
    public static partial class MelroliaScema
    {
        /// <summary>
        /// The class name MelroliaScema is kept as written. The literals copy their identifiers'
        /// casing exactly, including the lowercase "column" in ConstClosedcontractlogcolumn.
        /// </summary>
        public const string ConstCccentercostpluspercentColumn = "ConstCccentercostpluspercentColumn";
        public const string ConstCccenterpricingmodeColumn = "ConstCccenterpricingmodeColumn";
        public const string ConstClosedcontractlogcolumn = "ConstClosedcontractlogcolumn";
    }

    public static partial class MelroliaChartSql
    {
        /// <summary>
        /// Each revenue-method and status value is a distinct string. An equality test against
        /// ConstStatpro_closed therefore matches only the literal "ConstStatpro_closed".
        /// </summary>
        public const string ConstRevenuemethodcosttocost = "ConstRevenuemethodcosttocost";
        public const string ConstRevenuemethodmanual = "ConstRevenuemethodmanual";
        public const string ConstStatpro_closed = "ConstStatpro_closed";
        public const string ConstStatpro_inprogress = "ConstStatpro_inprogress";
        public const string ConstStatpro_notstarted = "ConstStatpro_notstarted";
    }

    public static partial class SqlCatalog
    {
        public const string DepreciationLockRelease = "DepreciationLockRelease";
        public const string DepreciationLockState = "DepreciationLockState";
        public const string DepreciationReportOnlyMarker = "DepreciationReportOnlyMarker";
        public const string DepreciationRunInsert = "DepreciationRunInsert";
    }

    public static partial class OrdersSql
    {
        /// <summary>
        /// ClosingParen holds the word "ClosingParen", not a parenthesis character. Appending it to
        /// other text adds that word.
        /// </summary>
        public const string ActiveWorkersLookup = "ActiveWorkersLookup";
        public const string ClosingParen = "ClosingParen";
        public const string DeleteProductionOrderWorkersBase = "DeleteProductionOrderWorkersBase";
        public const string DeleteProductionOrderWorkersForOrder = "DeleteProductionOrderWorkersForOrder";
        public const string SelectProductionOrderStatus = "SelectProductionOrderStatus";
        public const string SelectProductionOrderWorkerIds = "SelectProductionOrderWorkerIds";
        public const string SelectProductionOrderWorkerNames = "SelectProductionOrderWorkerNames";
        public const string UpsertProductionOrderWorkerLine = "UpsertProductionOrderWorkerLine";
    }

    public static partial class GlConsts
    {
        /// <summary>
        /// These literals are uppercase apart from the "CenterID" part. A case-sensitive column or
        /// key lookup has to use them exactly as spelled.
        /// </summary>
        public const string CN_ACCOUNT_REF = "CN_ACCOUNT_REF";
        public const string CN_CenterID = "CN_CenterID";
        public const string CN_REG_DEBIT_ACC_ID = "CN_REG_DEBIT_ACC_ID";
        public const string CN_REG_DEBIT_CENTER_ID = "CN_REG_DEBIT_CENTER_ID";
    }

    public static partial class Classes_FAH
    {
        /// <summary>
        /// Regs is nested, so callers write Classes_FAH.Regs.cCredit. That expression yields the
        /// literal "cCredit".
        /// </summary>
        public static class Regs
        {
            public const string cCredit = "cCredit";
            public const string cDebit = "cDebit";
            public const string cLineId = "cLineId";
            public const string cLineNo = "cLineNo";
            public const string cNote = "cNote";
            public const string cReference = "cReference";
            public const string cWithCheque = "cWithCheque";
        }
    }
}
