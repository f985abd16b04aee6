/*
 * Groups string constants into nested static classes, one per concern, and nearly every constant
 * is set through nameof to the spelling of its own identifier. Because they are const, the
 * compiler copies each value into every place that uses it. That lets the values appear in switch
 * labels and attribute arguments, and it means a rename changes the text at every use at once.
 * Nothing here holds state or runs at start-up.
 */
namespace RalveDor.AppForms.Items
{
    /// <summary>Column names, sources and texts of the quick journal lookups, named by their callers;
    /// no table of them was shipped, so each returns its own name (the empty text is empty).</summary>
    internal static class DaqiqGridLookupEditConst
    {
        /// <summary>
        /// This is the only member not built from nameof, so renaming it leaves its value as it is.
        /// </summary>
        public const string NullText = "";

        /// <summary>
        /// Code and Name here hold the same text as CostCenters.Code and CostCenters.Name, and
        /// AccId the same as Regs.AccId, because nameof yields only the simple identifier. Code
        /// that receives one of these values cannot tell which group it came from.
        /// </summary>
        internal static class Accounts
        {
            public const string AccId = nameof(AccId);
            public const string Code = nameof(Code);
            public const string Name = nameof(Name);
            public const string RecordType = nameof(RecordType);
            public const string SearchName = nameof(SearchName);
        }

        internal static class AppDefaults
        {
            public const string DefaultExpenseTypeCode = nameof(DefaultExpenseTypeCode);
        }

        internal static class CostCenters
        {
            public const string Code = nameof(Code);
            public const string DisplayName = nameof(DisplayName);
            public const string Id = nameof(Id);
            public const string IsActive = nameof(IsActive);
            public const string Name = nameof(Name);
            public const string PrimaryColCode = nameof(PrimaryColCode);
            public const string PrimaryColSector = nameof(PrimaryColSector);
            public const string PrimaryColSectorGroup = nameof(PrimaryColSectorGroup);
        }

        internal static class DefaultTexts
        {
            public const string DescriptionPrefix = nameof(DescriptionPrefix);
        }

        internal static class LocationTag
        {
            public const string ApplyCostCenterRepo = nameof(ApplyCostCenterRepo);
            public const string CostCenterBestFit = nameof(CostCenterBestFit);
            public const string GetAccountsLookup = nameof(GetAccountsLookup);
            public const string LoadAccountsToGridView = nameof(LoadAccountsToGridView);
            public const string LoadCostCenters = nameof(LoadCostCenters);
        }

        internal static class MsgCommon
        {
            public const string BulletPrefix = nameof(BulletPrefix);
            public const string LoadAccountsError = nameof(LoadAccountsError);
            public const string LoadAccountsViewError = nameof(LoadAccountsViewError);
            public const string LoadCostCentersError = nameof(LoadCostCentersError);
            public const string PrepareSelectorError = nameof(PrepareSelectorError);
        }

        /// <summary>
        /// LoadAccountsError and LoadCostCentersError equal the members of the same name in
        /// MsgCommon, so choosing this group over that one does not change the text.
        /// </summary>
        internal static class MsgError
        {
            public const string ConnectionError = nameof(ConnectionError);
            public const string CostCentersLoadError = nameof(CostCentersLoadError);
            public const string LoadAccountsError = nameof(LoadAccountsError);
            public const string LoadCostCentersError = nameof(LoadCostCentersError);
        }

        internal static class MsgRegistration
        {
            public const string AccountsInvalid = nameof(AccountsInvalid);
            public const string AccountsMatchDebCre = nameof(AccountsMatchDebCre);
            public const string CreditOnly = nameof(CreditOnly);
            public const string DebitOnly = nameof(DebitOnly);
            public const string NatureRowDetail = nameof(NatureRowDetail);
            public const string NatureValidationFooterStrict = nameof(NatureValidationFooterStrict);
            public const string NatureValidationHeader = nameof(NatureValidationHeader);
            public const string NatureValidationMore = nameof(NatureValidationMore);
        }

        internal static class MsgView
        {
            public const string WarningHeader = nameof(WarningHeader);
        }

        /// <summary>
        /// Each text keeps the identifier's exact casing, so AccountDebid yields "AccountDebid"
        /// with a lower-case i. Any lookup that compares it case-sensitively must match that
        /// spelling.
        /// </summary>
        internal static class Regs
        {
            public const string AccId = nameof(AccId);
            public const string AccountCredId = nameof(AccountCredId);
            public const string AccountDebid = nameof(AccountDebid);
            public const string Amount = nameof(Amount);
            public const string CostCenterId = nameof(CostCenterId);
            public const string Credit = nameof(Credit);
            public const string Debit = nameof(Debit);
            public const string ExpenseType = nameof(ExpenseType);
            public const string LineNo = nameof(LineNo);
            public const string RegNotes = nameof(RegNotes);
        }

        internal static class Separators
        {
            public const string CostCenterCodeName = nameof(CostCenterCodeName);
        }

        internal static class Sources
        {
            /// <summary>
            /// Sources holds a single constant, so adding a source here means adding a member whose
            /// name is the text it will carry.
            /// </summary>
            public const string FrmRegsAddQuick = nameof(FrmRegsAddQuick);
        }
    }
}
