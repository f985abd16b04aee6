/*
 * Groups message keys into three nested static classes. Each constant's value is only its bare
 * identifier, through nameof, without the class path. For example, Currencies.ConfirmDelete holds
 * "ConfirmDelete".
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class MessageCatalog
    {
        /// <summary>
        /// Values carry no "Currencies" prefix. A member of the same name added to another nested
        /// class would get an identical value.
        /// </summary>
        internal static class Currencies
        {
            internal const string ConfirmDelete = nameof(ConfirmDelete);
            internal const string CurrencyCode = nameof(CurrencyCode);
            internal const string CurrencyName = nameof(CurrencyName);
            internal const string DeleteError = nameof(DeleteError);
            internal const string Duplicate = nameof(Duplicate);
            internal const string LoadError = nameof(LoadError);
            internal const string RecordNotFound = nameof(RecordNotFound);
            internal const string SaveError = nameof(SaveError);
            internal const string SelectRecord = nameof(SelectRecord);
            internal const string StatusInactive = nameof(StatusInactive);
            internal const string TableUnavailable = nameof(TableUnavailable);
        }
        /// <summary>
        /// Labels.Status holds "Status", and Currencies.StatusInactive holds "StatusInactive", so
        /// the two stay distinct.
        /// </summary>
        internal static class Labels
        {
            internal const string Status = nameof(Status);
        }
        /// <summary>
        /// Messages members hold their own identifiers too. For example, WarningTitle holds
        /// "WarningTitle".
        /// </summary>
        internal static class Messages
        {
            internal const string ConfirmDeleteTitle = nameof(ConfirmDeleteTitle);
            internal const string ConnectionError = nameof(ConnectionError);
            internal const string InsertSuccessful = nameof(InsertSuccessful);
            internal const string UnexpectedError = nameof(UnexpectedError);
            internal const string UpdateSuccessful = nameof(UpdateSuccessful);
            internal const string WarningTitle = nameof(WarningTitle);
        }
    }
}
