/*
 * Internal string constants grouped into nested static classes such as AppMessages, Char and
 * Columns. Each is set with nameof, so its value is its own identifier; for example,
 * Consts.Columns.FhTotal equals "FhTotal". Being internal, they are visible only inside this
 * assembly, and being const, they are compiled into every use. The nested class names decide the
 * qualified path callers write, but the grouping changes no value.
 */
namespace RalveDor.AppReborts.Foater
{
    /// <summary>Hidden-string holder named by FatoraReportA4List.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class Consts
    {
        /// <summary>
        /// Inside Consts, the simple name AppMessages resolves to this nested class, not to the
        /// RalveDor.AppMessages namespace or class, so code here needs a qualified name to reach
        /// those.
        /// </summary>
        internal static class AppMessages
        {
            internal const string ColumnNumberPrefix = nameof(ColumnNumberPrefix);
            internal const string ColumnNumberSuffix = nameof(ColumnNumberSuffix);
            internal const string ColumnUnavailablePrefix = nameof(ColumnUnavailablePrefix);
            internal const string ColumnUnavailableSuffix = nameof(ColumnUnavailableSuffix);
            internal const string Export = nameof(Export);
            internal const string ModuleName = nameof(ModuleName);
        }
        /// <summary>
        /// This nested Char hides System.Char for simple-name lookup inside Consts, while the char
        /// keyword is unaffected. Its four values are their names; for example, Char.SingleQuote is
        /// the text "SingleQuote".
        /// </summary>
        internal static class Char
        {
            internal const string DoubleSingleQuote = nameof(DoubleSingleQuote);
            internal const string EqualFilter = nameof(EqualFilter);
            internal const string Filter = nameof(Filter);
            internal const string SingleQuote = nameof(SingleQuote);
        }
        /// <summary>
        /// Every column key equals its identifier, so FhTotal, FhTotal2, FhTotalAfterTax and
        /// FhTotalAfterMotabaqa are four distinct strings, and an ordinal prefix test on "FhTotal"
        /// matches all of them.
        /// </summary>
        internal static class Columns
        {
            internal const string AthAccName = nameof(AthAccName);
            internal const string AthAddress1 = nameof(AthAddress1);
            internal const string AthPhone = nameof(AthPhone);
            internal const string FhAccName = nameof(FhAccName);
            internal const string FhAdd = nameof(FhAdd);
            /// <summary>
            /// FhAmountWord and FhAmountWord2 are separate keys; the trailing digit is part of the
            /// value.
            /// </summary>
            internal const string FhAmountWord = nameof(FhAmountWord);
            internal const string FhAmountWord2 = nameof(FhAmountWord2);
            internal const string FhCode = nameof(FhCode);
            internal const string FhDaf = nameof(FhDaf);
            internal const string FhDate = nameof(FhDate);
            internal const string FhDesc = nameof(FhDesc);
            internal const string FhDetlNotes = nameof(FhDetlNotes);
            internal const string FhDis1 = nameof(FhDis1);
            internal const string FhDiscount = nameof(FhDiscount);
            internal const string FhExp = nameof(FhExp);
            internal const string FhExp2 = nameof(FhExp2);
            internal const string FhExpensec = nameof(FhExpensec);
            internal const string FhExtraValue = nameof(FhExtraValue);
            internal const string FhFullCode = nameof(FhFullCode);
            internal const string FhId = nameof(FhId);
            internal const string FhInvId = nameof(FhInvId);
            internal const string FhMotabah = nameof(FhMotabah);
            internal const string FhMotabaqa = nameof(FhMotabaqa);
            internal const string FhMotabaqaAmountWord = nameof(FhMotabaqaAmountWord);
            internal const string FhMutabqa2 = nameof(FhMutabqa2);
            internal const string FhMutabqaAmountWords2 = nameof(FhMutabqaAmountWords2);
            internal const string FhNote = nameof(FhNote);
            internal const string FhPaid = nameof(FhPaid);
            internal const string FhPhone = nameof(FhPhone);
            internal const string FhTax1 = nameof(FhTax1);
            internal const string FhTaxTotal = nameof(FhTaxTotal);
            internal const string FhTotal = nameof(FhTotal);
            internal const string FhTotal2 = nameof(FhTotal2);
            internal const string FhTotalAfterMotabaqa = nameof(FhTotalAfterMotabaqa);
            internal const string FhTotalAfterTax = nameof(FhTotalAfterTax);
            internal const string FhTotalQty = nameof(FhTotalQty);
            internal const string FhTotalQty2 = nameof(FhTotalQty2);
            internal const string FhType = nameof(FhType);
            internal const string FhTypeName = nameof(FhTypeName);
            /// <summary>
            /// The Th, Ath and Fh groups differ only by prefix, and that prefix is carried into
            /// each value.
            /// </summary>
            internal const string ThAddress1 = nameof(ThAddress1);
            internal const string ThFullName = nameof(ThFullName);
            internal const string ThName = nameof(ThName);
            internal const string ThPhone = nameof(ThPhone);
        }
        internal static class ControlNames1
        {
            internal const string GroupHeader1 = nameof(GroupHeader1);
        }
        internal static class FormatStrings
        {
            internal const string Date2Lines = nameof(Date2Lines);
        }
        internal static class Internal
        {
            /// <summary>
            /// Internal.Text holds "Text". The nested class name Internal is an ordinary identifier
            /// and is unrelated to the internal access modifier.
            /// </summary>
            internal const string Text = nameof(Text);
        }
        internal static class Numbers
        {
            /// <summary>
            /// P0 and P1 are the two-character texts "P0" and "P1", taken straight from the
            /// identifiers.
            /// </summary>
            internal const string P0 = nameof(P0);
            internal const string P1 = nameof(P1);
        }
        internal static class Operators
        {
            /// <summary>
            /// And and IsNullValue hold "And" and "IsNullValue"; no operator text is built from
            /// them here.
            /// </summary>
            internal const string And = nameof(And);
            internal const string IsNullValue = nameof(IsNullValue);
        }
        internal static class ReportDisplayNames
        {
            internal const string ReportTableName = nameof(ReportTableName);
        }
        internal static class Tab
        {
            internal const string Tab026 = nameof(Tab026);
        }
        internal static class Titles
        {
            internal const string CompanyInfo = nameof(CompanyInfo);
            internal const string Invoice = nameof(Invoice);
        }
    }
}
