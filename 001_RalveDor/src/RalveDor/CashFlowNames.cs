namespace RalveDor
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class MaliyaModuleNames
    {
        public const string Advances = "Advances";
        public const string AdvancesMoves = "AdvancesMoves";
        public const string Gyod = "Gyod";
        public const string Journals = "Journals";
    }

    public static partial class MaliyaSourceDocTypes
    {
        public const string AccountsPayableSettlement = "AccountsPayableSettlement";
        public const string AdvanceAdjustment = "AdvanceAdjustment";
        public const string AdvanceClosing = "AdvanceClosing";
        public const string AdvanceLiquidation = "AdvanceLiquidation";
        public const string AdvanceOpening = "AdvanceOpening";
        public const string AdvanceRelease = "AdvanceRelease";
        public const string ComplexInvoice = "ComplexInvoice";
        public const string ExpenseInvoice = "ExpenseInvoice";
        public const string FinanceCharge = "FinanceCharge";
        public const string JournalVoucher = "JournalVoucher";
        public const string PaymentVoucher = "PaymentVoucher";
        public const string ReceiptVoucher = "ReceiptVoucher";
    }

    public static partial class sqlCommandIds
    {
        public const string CashFlow_ClearRebuildScopeBase = "CashFlow_ClearRebuildScopeBase";
        public const string CashFlow_ClearRebuildScopeFiscal = "CashFlow_ClearRebuildScopeFiscal";
        public const string CashFlow_GetRebuildHeads = "CashFlow_GetRebuildHeads";
        public const string CashFlow_GetRegHeadProbe = "CashFlow_GetRegHeadProbe";
        public const string Common_AndCostCenter = "Common_AndCostCenter";
        public const string Common_AndHeadDateGE = "Common_AndHeadDateGE";
        public const string Common_AndHeadDateLT = "Common_AndHeadDateLT";
    }

    /// <summary>SQL catalog named by CashFlowHistoricalRebuilder: the text is not in the repo, so a command is its own id.</summary>
    public static class sqlCommands
    {
        public static string GetSql(string id)
        {
            return id;
        }
    }

    /// <summary>Register head types named by CashFlowHistoricalRebuilder; their stored numbers are not in the repo.</summary>
    public enum RegisterHeadType
    {
        AccountsPayableSettlement,
        AdvanceAdjustment,
        AdvanceClosing,
        AdvanceLiquidation,
        AdvanceOpening,
        AdvanceRelease,
        AdvanceSettlement,
        FinanceCharge
    }
}
namespace RalveDor
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class DbTables
    {
        public const string CashFlowLineMeta = "CashFlowLineMeta";
    }

    public static partial class colReceivedID
    {
        public const string colRegHeadCode = "colRegHeadCode";
        public const string colRegHeadCreatedDate = "colRegHeadCreatedDate";
        public const string colRegHeadID = "colRegHeadID";
        public const string colRegHeadType = "colRegHeadType";
        public const string colRegID = "colRegID";
    }
}
namespace RalveDor
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class DaqiqDocumentRateSources
    {
        public const string Auto = "Auto";
        public const string ManualEntry = "ManualEntry";
        public const string SameCurrency = "SameCurrency";
    }

    public static partial class DaqiqDocumentRateBasis
    {
        public const string Operational = "Operational";
    }
}
