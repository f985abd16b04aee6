/*
 * Four static classes hold string constants whose values are exactly their own identifiers.
 * Callers therefore use compile-time names instead of literal strings for keys and type codes. The
 * classes hold no state, and no call order applies.
 */
namespace RalveDor
{
    /// <summary>Column, SQL and code holders that Regs.CashFlowSync.cs names (regs, clsStatic, clsStaticRegTypes, CashFlowDocumentTypes): hidden strings, each member its own name, nothing decoded; the SQL among them cannot run here.</summary>
    internal static class regs
    {
        /// <summary>
        /// Each value is copied into the using code at compile time. Renaming a member does not
        /// change its string, so rename both together to keep each value equal to its name.
        /// </summary>
        internal const string AutoRuleCode = "AutoRuleCode";
        internal const string BaseCurrencyId = "BaseCurrencyId";
        internal const string Category = "Category";
        internal const string CostCenterID = "CostCenterID";
        internal const string Credit = "Credit";
        internal const string CreditFc = "CreditFc";
        internal const string CurrencyId = "CurrencyId";
        internal const string Debit = "Debit";
        internal const string DebitFc = "DebitFc";
        internal const string ExcludeFromCashFlow = "ExcludeFromCashFlow";
        internal const string IsNonCash = "IsNonCash";
        internal const string Notes = "Notes";
        internal const string Rate = "Rate";
        internal const string RegAccID = "RegAccID";
        internal const string RegNo = "RegNo";
        internal const string RegNoPaper = "RegNoPaper";
        internal const string RegType = "RegType";
        internal const string Section = "Section";
        internal const string SourceDocID = "SourceDocID";
        internal const string SourceDocType = "SourceDocType";
        internal const string SourceModule = "SourceModule";
        internal const string SqlDeleteAdditionalCashFlow = "SqlDeleteAdditionalCashFlow";
        internal const string SqlDeleteCashFlowTotal = "SqlDeleteCashFlowTotal";
        internal const string SqlInsertAdditionalCashFlow = "SqlInsertAdditionalCashFlow";
        internal const string SqlInsertAdditionalCashFlowSnapshot = "SqlInsertAdditionalCashFlowSnapshot";
        internal const string SqlSelectAccountByID = "SqlSelectAccountByID";
        internal const string SqlSelectAdditionalCashFlow = "SqlSelectAdditionalCashFlow";
    }

    /// <summary>
    /// Because this is a separate class, a name already in regs can be declared here too without a
    /// clash.
    /// </summary>
    internal static class clsStatic
    {
        internal const string AccTitle = "AccTitle";
        internal const string Acc_Code = "Acc_Code";
    }

    internal static class clsStaticRegTypes
    {
        internal const string Commercial_Sanad = "Commercial_Sanad";
    }

    /// <summary>
    /// This class has a single member, and any new code follows the same pattern.
    /// </summary>
    internal static class CashFlowDocumentTypes
    {
        internal const string GeneralEntry = "GeneralEntry";
    }
}
