/*
 * Declares the column names of the root comparison table as nested constants of the partial
 * helper, each equal to its own identifier. Code on both sides of the table must use the same
 * members for columns to match.
 */
namespace RalveDor.AppReports.Accounts
{
    public partial class RootDisclosureComparisonHelper
    {
        /// <summary>Hidden-string holder of the comparison table's column names, named by RootDisclosureReport.cs: each member returns its own name; nothing is decoded.</summary>
        internal static class Columns
        {
            internal const string AccountCode = nameof(AccountCode);
            internal const string AccountName = nameof(AccountName);
            internal const string AccountNameDoc = nameof(AccountNameDoc);
            internal const string CVChange = nameof(CVChange);
            internal const string CVCurrent = nameof(CVCurrent);
            internal const string CVPrevious = nameof(CVPrevious);
            internal const string Change = nameof(Change);
            internal const string ChangePercent = nameof(ChangePercent);
            internal const string Current = nameof(Current);
            /// <summary>
            /// CVChange, CVCurrent and CVPrevious are distinct values from Change, Current and
            /// Previous. A single table can carry both sets of columns without a name clash.
            /// </summary>
            internal const string IsRootRow = nameof(IsRootRow);
            internal const string ParentAccountID = nameof(ParentAccountID);
            internal const string Previous = nameof(Previous);
        }
    }
}
