/*
 * Supplies string constants for the home window's navigation keys, navigation texts, permission
 * screen names, group names and context or error labels. Every value comes from nameof, so each
 * constant's text is exactly its own identifier: ContractsNavigationKey holds
 * "ContractsNavigationKey". Because the members are const, callers copy the value at compile time,
 * and callers in other assemblies must be rebuilt to see a change. Renaming a member also changes
 * its value, so any stored or compared text that used the old string stops matching.
 */
namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class GeneratedUiTextCatalog
    {
        /// <summary>
        /// The members ending in Context hold only their own names, like every member here. No two
        /// constants can share a value, because identifiers within a class are unique.
        /// </summary>
        public const string ConnectionChangedContext = nameof(ConnectionChangedContext);
        public const string ContextChangedContext = nameof(ContextChangedContext);
        /// <summary>
        /// Most screens have a Key, a Text and a PermissionScreen member. Their values always
        /// differ, so ContractTemplatesNavigationKey never equals ContractTemplatesNavigationText.
        /// </summary>
        public const string ContractTemplatesNavigationKey = nameof(ContractTemplatesNavigationKey);
        public const string ContractTemplatesNavigationText = nameof(ContractTemplatesNavigationText);
        public const string ContractTemplatesPermissionScreen = nameof(ContractTemplatesPermissionScreen);
        public const string ContractsActivitiesSectorGroup = nameof(ContractsActivitiesSectorGroup);
        public const string ContractsNavigationKey = nameof(ContractsNavigationKey);
        public const string ContractsNavigationText = nameof(ContractsNavigationText);
        public const string ContractsPermissionScreen = nameof(ContractsPermissionScreen);
        public const string ContractsProjectsOpenContext = nameof(ContractsProjectsOpenContext);
        /// <summary>
        /// The Error and Context members come in pairs: ContractsProjectsOpenError goes with
        /// ContractsProjectsOpenContext, and ProjectNavigationBuildError goes with
        /// ProjectNavigationBuildContext. Each value is the identifier itself, not a readable
        /// message.
        /// </summary>
        public const string ContractsProjectsOpenError = nameof(ContractsProjectsOpenError);
        /// <summary>
        /// DatabaseMigrations, the fixed-asset screens, InitialSetup, InvoiceAccountingTestSuite
        /// and SqlConsole have only a Key member here, with no Text or PermissionScreen partner.
        /// </summary>
        public const string DatabaseMigrationsNavigationKey = nameof(DatabaseMigrationsNavigationKey);
        public const string DeveloperSectionUnlocked = nameof(DeveloperSectionUnlocked);
        public const string FixedAssetClassesNavigationKey = nameof(FixedAssetClassesNavigationKey);
        public const string FixedAssetDepreciationForecastNavigationKey = nameof(FixedAssetDepreciationForecastNavigationKey);
        public const string FixedAssetOperationsNavigationKey = nameof(FixedAssetOperationsNavigationKey);
        public const string FixedAssetReconciliationNavigationKey = nameof(FixedAssetReconciliationNavigationKey);
        public const string FixedAssetRegisterNavigationKey = nameof(FixedAssetRegisterNavigationKey);
        public const string FixedAssetsImpairmentNavigationKey = nameof(FixedAssetsImpairmentNavigationKey);
        public const string HomeWelcomeOpenContext = nameof(HomeWelcomeOpenContext);
        public const string InitialSetupNavigationKey = nameof(InitialSetupNavigationKey);
        public const string InvoiceAccountingTestSuiteNavigationKey = nameof(InvoiceAccountingTestSuiteNavigationKey);
        public const string LauncherTitle = nameof(LauncherTitle);
        /// <summary>
        /// LeaseContracts and NewContract have a Key and a Text member but no PermissionScreen
        /// member.
        /// </summary>
        public const string LeaseContractsNavigationKey = nameof(LeaseContractsNavigationKey);
        public const string LeaseContractsNavigationText = nameof(LeaseContractsNavigationText);
        public const string NewContractNavigationKey = nameof(NewContractNavigationKey);
        public const string NewContractNavigationText = nameof(NewContractNavigationText);
        public const string PanelsReloadContext = nameof(PanelsReloadContext);
        /// <summary>
        /// Each project screen from ProjectAdvance to ProjectWages has all three forms: Key, Text
        /// and PermissionScreen.
        /// </summary>
        public const string ProjectAdvanceNavigationKey = nameof(ProjectAdvanceNavigationKey);
        public const string ProjectAdvanceNavigationText = nameof(ProjectAdvanceNavigationText);
        public const string ProjectAdvancePermissionScreen = nameof(ProjectAdvancePermissionScreen);
        public const string ProjectBillingNavigationKey = nameof(ProjectBillingNavigationKey);
        public const string ProjectBillingNavigationText = nameof(ProjectBillingNavigationText);
        public const string ProjectBillingPermissionScreen = nameof(ProjectBillingPermissionScreen);
        public const string ProjectCloseNavigationKey = nameof(ProjectCloseNavigationKey);
        public const string ProjectCloseNavigationText = nameof(ProjectCloseNavigationText);
        public const string ProjectClosePermissionScreen = nameof(ProjectClosePermissionScreen);
        public const string ProjectCollectionNavigationKey = nameof(ProjectCollectionNavigationKey);
        public const string ProjectCollectionNavigationText = nameof(ProjectCollectionNavigationText);
        public const string ProjectCollectionPermissionScreen = nameof(ProjectCollectionPermissionScreen);
        public const string ProjectCompletionNavigationKey = nameof(ProjectCompletionNavigationKey);
        public const string ProjectCompletionNavigationText = nameof(ProjectCompletionNavigationText);
        public const string ProjectCompletionPermissionScreen = nameof(ProjectCompletionPermissionScreen);
        public const string ProjectExpenseNavigationKey = nameof(ProjectExpenseNavigationKey);
        public const string ProjectExpenseNavigationText = nameof(ProjectExpenseNavigationText);
        public const string ProjectExpensePermissionScreen = nameof(ProjectExpensePermissionScreen);
        public const string ProjectFileNavigationKey = nameof(ProjectFileNavigationKey);
        public const string ProjectFileNavigationText = nameof(ProjectFileNavigationText);
        public const string ProjectFilePermissionScreen = nameof(ProjectFilePermissionScreen);
        public const string ProjectNavigationBuildContext = nameof(ProjectNavigationBuildContext);
        public const string ProjectNavigationBuildError = nameof(ProjectNavigationBuildError);
        public const string ProjectSubcontractorNavigationKey = nameof(ProjectSubcontractorNavigationKey);
        public const string ProjectSubcontractorNavigationText = nameof(ProjectSubcontractorNavigationText);
        public const string ProjectSubcontractorPermissionScreen = nameof(ProjectSubcontractorPermissionScreen);
        public const string ProjectWagesNavigationKey = nameof(ProjectWagesNavigationKey);
        public const string ProjectWagesNavigationText = nameof(ProjectWagesNavigationText);
        public const string ProjectWagesPermissionScreen = nameof(ProjectWagesPermissionScreen);
        /// <summary>
        /// The projects-and-contracts group has a Name member and a Text member, and their values
        /// differ.
        /// </summary>
        public const string ProjectsContractsGroupName = nameof(ProjectsContractsGroupName);
        public const string ProjectsContractsGroupText = nameof(ProjectsContractsGroupText);
        public const string SqlConsoleNavigationKey = nameof(SqlConsoleNavigationKey);
        public const string SyncStatusRefreshContext = nameof(SyncStatusRefreshContext);
    }
}
