/*
 * Groups string keys in nested classes: Common, CurrencyForm and Ui. Callers reach them by path,
 * e.g. CommonCatalog.Ui.IdColumn, but nameof gives only the last identifier, so that value is
 * "IdColumn" without the class path. Equal member names in two nested classes would yield equal
 * values, though none repeat here.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class CommonCatalog
    {
        internal static class Common
        {
            /// <summary>
            /// The value is just "No"; the enclosing Common class is not part of it.
            /// </summary>
            internal const string No = nameof(No);
        }
        internal static class CurrencyForm
        {
            internal const string BaseCurrency = nameof(BaseCurrency);
            internal const string DisplayOrder = nameof(DisplayOrder);
            internal const string MinorUnitName = nameof(MinorUnitName);
            internal const string OperationColumn = nameof(OperationColumn);
            internal const string OperationOff = nameof(OperationOff);
            internal const string Rate = nameof(Rate);
            internal const string SymbolColumn = nameof(SymbolColumn);
        }
        /// <summary>
        /// Keys shared by grid screens: column headers, an error dialog title, and messages for a
        /// finished delete and for editing with no row selected.
        /// </summary>
        internal static class Ui
        {
            internal const string DeleteCompleted = nameof(DeleteCompleted);
            internal const string EditColumn = nameof(EditColumn);
            internal const string ErrorDialogTitle = nameof(ErrorDialogTitle);
            internal const string IdColumn = nameof(IdColumn);
            internal const string SelectRowToEdit = nameof(SelectRowToEdit);
        }
    }
}
