/*
 * Holds the name keys used for the opening-balance sheet. Each is an internal constant whose value
 * is the same text as its identifier, so they are visible only inside this assembly.
 */
namespace RalveDor.Classes
{
    /// <summary>Column, header and note names of the opening-balance sheet (OpeningBalanceExcelService); each member is its own name.</summary>
    internal static class OpeningBalanceExportData
    {
        /// <summary>
        /// The CellAccountScope pair gives Leaf and Main two distinct keys for the account-scope
        /// cell.
        /// </summary>
        internal const string CellAccountScopeLeaf = "CellAccountScopeLeaf";
        internal const string CellAccountScopeMain = "CellAccountScopeMain";
        /// <summary>
        /// The Column keys name the sheet's data columns, each under its own distinct string.
        /// </summary>
        internal const string ColumnAccountNo = "ColumnAccountNo";
        internal const string ColumnBalance = "ColumnBalance";
        internal const string ColumnCredit = "ColumnCredit";
        internal const string ColumnDebit = "ColumnDebit";
        internal const string ColumnDisplayName = "ColumnDisplayName";
        internal const string ColumnName = "ColumnName";
        internal const string ColumnNature = "ColumnNature";
        internal const string ColumnOrder = "ColumnOrder";
        /// <summary>
        /// Several keys come with an Ar-suffixed twin. The two members of a pair always differ,
        /// because each value is its own identifier.
        /// </summary>
        internal const string ExcelEmptyBalanceCell = "ExcelEmptyBalanceCell";
        internal const string ExcelEmptyBalanceCellAr = "ExcelEmptyBalanceCellAr";
        internal const string ExcelNoteGroupTotalConverted = "ExcelNoteGroupTotalConverted";
        internal const string ExcelNoteGroupTotalConvertedAr = "ExcelNoteGroupTotalConvertedAr";
        internal const string ExcelNoteGroupTotalMismatch = "ExcelNoteGroupTotalMismatch";
        internal const string ExcelNoteGroupTotalMismatchAr = "ExcelNoteGroupTotalMismatchAr";
        /// <summary>
        /// FilterPrefix and its Ar twin are separate keys, so one can change without touching the
        /// other.
        /// </summary>
        internal const string FilterPrefix = "FilterPrefix";
        internal const string FilterPrefixAr = "FilterPrefixAr";
        /// <summary>
        /// The Header keys are separate from the Column keys: HeaderBalance, HeaderBalanceLong and
        /// HeaderBalanceShort are three distinct strings.
        /// </summary>
        internal const string HeaderAccountCode = "HeaderAccountCode";
        internal const string HeaderAccountName = "HeaderAccountName";
        internal const string HeaderBalance = "HeaderBalance";
        internal const string HeaderBalanceLong = "HeaderBalanceLong";
        internal const string HeaderBalanceShort = "HeaderBalanceShort";
        internal const string HeaderCostCenter = "HeaderCostCenter";
        internal const string HeaderCredit = "HeaderCredit";
        internal const string HeaderDebit = "HeaderDebit";
        internal const string HeaderLevel = "HeaderLevel";
        internal const string HeaderOrderNo = "HeaderOrderNo";
        /// <summary>
        /// The MetaPart and Package keys also come in plain and Ar pairs.
        /// </summary>
        internal const string MetaPartCompany = "MetaPartCompany";
        internal const string MetaPartCompanyAr = "MetaPartCompanyAr";
        internal const string PackagePrefix = "PackagePrefix";
        internal const string PackagePrefixAr = "PackagePrefixAr";
    }
}
