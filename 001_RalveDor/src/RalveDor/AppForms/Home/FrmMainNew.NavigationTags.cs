/*
 * Gives each accordion item in the main window a string Tag that names what the item opens, and
 * shows or hides some items based on settings, licence and configuration checks. Most tags are the
 * simple class name of a form or report, taken from typeof(...).Name. The rest are key constants
 * published by the target form class. Several items share one tag, so the tag alone cannot tell
 * them apart. ApplyNavigationTags runs three extra menu builders partway through and ends with
 * LogClassicMenuDriftWarning, after every tag and visibility flag in this method has been set.
 */
using System.Data.OleDb;
using System.Data.Odbc;
using System.Windows.Forms;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.Commands;
using DevExpress.XtraRichEdit.Export;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraTreeList;
using System.Resources;
using RalveDor.Models;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Warranty;
namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : XtraForm, IDaqiqMainWindow, ItemEditor.IMainNavigationHost
    {
        #region Tag assignment (Accordion)
        /// <summary>
        /// Assigns Tag and Visible values outright instead of adding to them, so a second call
        /// reapplies the current settings. Items this method does not name are left as they were.
        /// </summary>
        private void ApplyNavigationTags()
        {
            // ═══════════ قائمة الملفات (Main Files) ═══════════
            navBarItemCompanyInfo.Tag = typeof(FrmComInFo).Name;
            // typeof(...).Name returns only the simple type name, with no namespace, so
            // Partner.FrmStore becomes the tag "FrmStore". Two forms with the same class name in
            // different namespaces would therefore produce equal tags.
            navBarItemStores.Tag = typeof(Partner.FrmStore).Name;
            navBarItemUnits.Tag = typeof(Partner.FrmUnits).Name;
            navBarItemItemCategories.Tag = typeof(Partner.FrmItemCat).Name;
            navBarItemCostCenters.Tag = typeof(FrmCostCenter).Name;
            navBarItemCurrencies.Tag = typeof(Settings.FrmCurrencies).Name;
            navBarItemExchangeRates.Tag = typeof(Settings.FrmExchangeRates).Name;
            navBarItemCurrencyRevaluation.Tag = typeof(Settings.FrmCurrencyRevaluation).Name;
            navBarItemPostingAccountRules.Tag = typeof(Settings.FrmPostingAccountRules).Name;
            navBarItemRoles.Tag = typeof(Security.FrmRoles).Name;
            navBarItemUsers.Tag = typeof(Partner.FrmUsers).Name;
            // Role permissions and user permissions both lead to FrmUserPermissions. They use two
            // separate key constants, and those keys are the only thing here that tells the two
            // entries apart.
            navBarItemRolePermissions.Tag = FrmUserPermissions.FormKey_RolePermissions;
            navBarItemUserPermissions.Tag = FrmUserPermissions.FormKey_UserPermissions;
            // This entry uses an access key constant instead of a type name. typeof(...).Name
            // follows a class rename automatically, but a constant keeps its value, so anything
            // matched against it must be updated by hand.
            navBarItemItems.Tag = FrmItemsAccess.FormKeyItemsTreeAccess;
            navBarItemAddItem.Tag = typeof(Items.FrmItemsAdd).Name;
            navBarItemAddItemQuick.Tag = FrmItemsAccess.FormKeyItemAddQuickAccess;
            navBarItemBarcode.Tag = typeof(Items.FrmPrintBarcodeLabels).Name;
            navBarItemScaleProfiles.Tag = typeof(Items.FrmScaleSyncCenter).Name;
            navBarItemTransfer.Tag = typeof(Items.FrmStoreTransfer).Name;
            navBarItemPriceLabelBlue.Tag = typeof(Items.FrmPriceLabelBlue).Name;
            navBarItemsMoveCategory.Tag = typeof(Items.FrmItemsMoveCategory).Name;
            navBarItemSearch.Tag = typeof(Items.FrmItemSearch).Name;
            navBarItemTransferReview.Tag = typeof(Items.FrmStoreTransferReview).Name;
            navBarItemAccountCategories.Tag = typeof(Partner.FrmAccountCategory).Name;
            navBarItemAccounts.Tag = typeof(Accounts.FrmAccountAddEdit).Name;
            navBarItemPartyAccountsReview.Tag = FrmAccountsAccess.FormKeyPartyAccountsReview;
            navBarItemWhatsAppHub.Tag = FrmWhatsAppHub.FormKeyWhatsAppHubAccess;
            // Gets the same tag as navBarItemAccounts, so "add account" and "accounts" carry
            // identical routing values.
            navBarItemAddAccount.Tag = typeof(Accounts.FrmAccountAddEdit).Name;
            navBarItemAddSupplier.Tag = FrmAccountsAccess.FormKeySupplierAddQuickAccess;
            navBarItemAddCustomer.Tag = FrmAccountsAccess.FormKeyCustomerAddQuickAccess;
            navBarItemAddEmployee.Tag = FrmAccountsAccess.FormKeyEmployeeAddQuickAccess;
            navBarItemAddCashBox.Tag = FrmAccountsAccess.FormKeyCashBoxAddQuickAccess;
            navBarItemAccountsQuickHub.Tag = typeof(Accounts.FrmAccountsQuickHub).Name;
            navBarItemAddProjectQuick.Tag = FrmAccountsAccess.FormKeyProjectAddQuickAccess;
            navBarItemPaymentCardTypes.Tag = typeof(Invoice.FrmPaymentCardTypes).Name;
            navBarItemManualBalances.Tag = typeof(Accounts.FrmManualOpeningBalances).Name;
            navBarItemAssetCards.Tag = typeof(Assets.FrmAssetCards).Name;
            navBarItemInvestmentProperty.Tag = typeof(Assets.FrmInvestmentProperty).Name;
            navBarItemDepreciationRun.Tag = typeof(Assets.FrmDepreciationRun).Name;
            navBarItemInstallmentInterestAmortization.Tag = typeof(Invoice.FrmInstallmentInterestAmortization).Name;
            navBarItemAssetDisposal.Tag = Assets.FrmAssetCards.FormKeyAssetDisposalAccess;
            navBarItemProvisionsWizard.Tag = typeof(Accounts.FrmProvisionsWizard).Name;
            navBarItemPayroll.Tag = typeof(Payroll.FrmPayroll).Name;
            navBarItemLettersOfCredit.Tag = typeof(LettersOfCredit.FrmLettersOfCredit).Name;
            navBarItemAccountReconciliation.Tag = typeof(Accounts.FrmAccountReconciliation).Name;
            navBarItemDeferredTax.Tag = typeof(Accounts.FrmDeferredTax).Name;
            navBarItemProductionOrder.Tag = typeof(Items.FrmProductionOrder).Name;
            navBarItemProductionBoard.Tag = typeof(Items.FrmProductionBoard).Name;
            navBarItemWorkshopWorkers.Tag = typeof(Items.FrmWorkshopWorkers).Name;
            navBarItemWorkshopReport.Tag = typeof(Items.FrmWorkshopReport).Name;
            // If the setting is missing, the default is true, so manufacturing stays visible
            // unless it has been switched off. The group and its four items all get the same flag,
            // and their tags are set above whether or not they end up visible.
            bool manufacturingAreaEnabled = DaqiqSettingsService.GetBool(SettingKeys.ManufacturingAreaEnabled, true);
            navGroupManufacturing.Visible = manufacturingAreaEnabled;
            navBarItemProductionOrder.Visible = manufacturingAreaEnabled;
            navBarItemProductionBoard.Visible = manufacturingAreaEnabled;
            navBarItemWorkshopWorkers.Visible = manufacturingAreaEnabled;
            navBarItemWorkshopReport.Visible = manufacturingAreaEnabled;
            navBarItemStockCount.Tag = typeof(Items.FrmStockCount).Name;
            navBarItemBulkPriceUpdate.Tag = typeof(Items.FrmBulkPriceUpdate).Name;
            navBarItemInstallmentProfit.Tag = typeof(Invoice.FrmInstallmentProfitReport).Name;
            navBarItemReplenishment.Tag = FrmItemReplenishmentSuggestion.FormKeyReplenishmentSuggestionAccess;
            navBarItemImportTracking.Tag = FrmImportTracking.FormKeyImportTrackingAccess;
            navBarItemReplProfiles.Tag = FrmReplenishmentProfiles.FormKeyReplenishmentProfilesAccess;
            navBarItemItemSerials.Tag = FrmItemSerialNumbers.FormKeyItemSerialNumbersAccess;
            navBarItemWarrantyTracking.Tag = FrmWarrantyTracking.FormKeyWarrantyTrackingAccess;
            navBarItemWarrantyPolicies.Tag = FrmWarrantyPolicy.FormKeyWarrantyPolicyAccess;
            // تفعيل اختياري من الإعدادات؛ خانة «تتبع الأرقام التسلسلية والدُفعات» هي الخانة المعتمدة.
            bool enableSerialTracking = DaqiqSettingsService.GetBool(SettingKeys.EnableSerialNumbersModule, false);
            // The serial numbers setting defaults to false, so this item stays hidden unless the
            // setting is stored as true.
            navBarItemItemSerials.Visible = enableSerialTracking;
            // Warranty items appear if either condition holds. For example, with serial tracking
            // off and WarrantyPolicyService.IsEnabled() returning true, warranty tracking and
            // policies are visible while the serials item stays hidden. If both are false, all
            // three are hidden.
            bool warrantyShellRouting = enableSerialTracking || WarrantyPolicyService.IsEnabled();
            navBarItemWarrantyTracking.Visible = warrantyShellRouting;
            navBarItemWarrantyPolicies.Visible = warrantyShellRouting;
            // The three menu builders run at this point, after the manufacturing and
            // serial/warranty visibility has been applied and before the projects, finance,
            // invoice, voucher, report and settings tags below. This method does not read back
            // anything they produce.
            AddSectorGroupMenu();
            AddAssetMenuGroup();
            BuildProjectNavigation();
            // Replenishment reports takes a constant named PermissionKey from the report form, not
            // a FormKey constant or a type name.
            navBarItemReplReports.Tag = Replenishment.FrmReplenishmentReports.PermissionKey;
            // ═══════════ مجموعة المشاريع ═══════════
            navBarItemProjectRevenue.Tag = typeof(Projects.FrmProjectRevenue).Name;
            // ═══════════ مجموعة النظام المالي ═══════════
            navBarItemFinancialPackage.Tag = typeof(Accounts.FrmFinancialPackage).Name;
            // The same FrmFiscalYears name is assigned again to navBarItemFiscalYears in the
            // settings block, so both items carry one tag.
            navBarItemFiscalYearsClosing.Tag = typeof(FrmFiscalYears).Name;
            // ═══════════ مجموعة الفواتير ═══════════
            navBarItemInvoiceReview.Tag = FrmInvoiceReview.FormKeyInvoicesMenuAccess;
            // Invoice review, invoice payment and, further down, installments all share
            // FormKeyInvoicesMenuAccess.
            navBarItemInvoicePayment.Tag = FrmInvoiceReview.FormKeyInvoicesMenuAccess;
            // Eight invoice entries (purchase order, inventory out, opening inventory, purchase
            // invoice and return, sale offer, sale invoice and return) all get "FrmInvoicePro".
            // Any difference between them cannot come from the tag.
            navBarItemPurchaseOrder.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemInventoryOut.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemOpeningInventory.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemPurchaseInvoice.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemPurchaseReturn.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemSaleOffer.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemSaleInvoice.Tag = typeof(Invoice.FrmInvoicePro).Name;
            navBarItemSaleReturn.Tag = typeof(Invoice.FrmInvoicePro).Name;
            // POS, its shift center and its terminals each get their own form name, unlike the
            // shared FrmInvoicePro tags above.
            navBarItemPOS.Tag = typeof(Invoice.FrmInvoicePos).Name;
            navBarItemPosShiftCenter.Tag = typeof(Invoice.FrmPosShiftCenter).Name;
            navBarItemPosTerminals.Tag = typeof(Invoice.FrmPosTerminals).Name;
            navBarItemPrepOrders.Tag = FrmOrdersPrepWorkboard.FormKeyOrderPrepWorkboardAccess;
            // ═══════════ مجموعة سندات النظام ═══════════
            navBarItemVouchers.Tag = FrmVouchersNavHost.FormKeyVouchersHostAccess;
            // The receipt and payment vouchers both take their tag from the same UiStrings call,
            // made once per assignment, instead of from a type name or key constant.
            navBarItemReceiptVoucher.Tag = Localization2.UiStrings.agz();
            navBarItemPaymentVoucher.Tag = Localization2.UiStrings.agz();
            navBarItemExpenseEntry.Tag = FrmRegsTransAccess.FormKeyExpenseOnlyQuickCreate;
            navBarItemRevenueEntry.Tag = FrmRegsTransAccess.FormKeyRevenueOnlyQuickCreate;
            navBarItemMultiVoucher.Tag = FrmRegsTransAccess.FormKeyMultiJournalCreateAccess;
            navBarItemJournals.Tag = FrmRegsTransAccess.FormKeyRegsTransMenuAccess;
            // The fully qualified type only selects which class is meant. .Name still yields the
            // bare class name, so the tag has the same form as the shorter references above.
            navBarItemPendingJournalApproval.Tag = typeof(RalveDor.AppForms._Regs.FrmPendingJournalApproval).Name;
            navBarItemAddJournal.Tag = typeof(RalveDor.AppForms.Items.FrmRegsAddQuick).Name;
            navBarItemTreeJournal.Tag = FrmTreeReg.FormKeyOpenTreeRegistry;
            navBarItemOpeningBalancesJournal.Tag = typeof(RalveDor.AppForms.Accounts.FrmManualOpeningBalances).Name;
            // ═══════════ مجموعة التقارير ═══════════
            navBarItemDashboard.Tag = typeof(DashBorad.FrmDashboardPlus).Name;
            navBarItemKPIs.Tag = typeof(RalveDor.AppReports.Accounts.RptKPIsDashboard).Name;
            // Account statement and account balances take their tags from UiStrings calls, so
            // their values are not tied to a report class name the way the neighbouring entries
            // are.
            navBarItemAccountStatement.Tag = Localization2.UiStrings.aHS();
            navBarItemCostCenterStatement.Tag = typeof(RalveDor.AppReports.Accounts.RptCostCenterStatement).Name;
            navBarItemProjectStatement.Tag = typeof(RalveDor.AppReports.Projects.RptProjectStatement).Name;
            navBarItemProjectPosition.Tag = typeof(RalveDor.AppReports.Projects.RptProjectPosition).Name;
            navBarItemProjectWipBalances.Tag = typeof(RalveDor.AppReports.Projects.RptProjectWipBalances).Name;
            navBarItemAccountBalances.Tag = Localization2.UiStrings.aHM();
            navBarItemCashStatement.Tag = typeof(RalveDor.AppReports.Accounts.RptKashefHisabNaqdyq).Name;
            navBarItemJournalBook.Tag = typeof(RalveDor.AppReports.Accounts.RptKashefRegs).Name;
            navBarItemGeneralLedger.Tag = typeof(RalveDor.AppReports.Accounts.RptGeneralLedger).Name;
            navBarItemDailyReconciliation.Tag = typeof(RalveDor.AppReports.Operations.RptDailyReconcile).Name;
            navBarItemOverdueReceivables.Tag = typeof(RalveDor.AppReports.Accounts.RptReceivablesDue).Name;
            navBarItemTrialBalance.Tag = typeof(RalveDor.AppReports.Accounts.RptKashefMizanMorajaa).Name;
            navBarItemIncomeStatementComparison.Tag = typeof(RalveDor.AppReports.Accounts.RptComprehensiveIncomeComparison).Name;
            // The summary and comparison income statement items share one report type. The same
            // holds for the two balance sheet items below.
            navBarItemIncomeStatementSummary.Tag = typeof(RalveDor.AppReports.Accounts.RptComprehensiveIncomeComparison).Name;
            navBarItemEquityChangesComparison.Tag = typeof(RalveDor.AppReports.Accounts.RptEquityChangesComparison).Name;
            navBarItemCashFlowComparison.Tag = typeof(RalveDor.AppReports.Accounts.RptCashFlowComparison).Name;
            navBarItemCashFlowReview.Tag = typeof(CashFlow.FrmCashFlowReview).Name;
            navBarItemCashFlowRules.Tag = CashFlow.FrmCashFlowReview.FormKeyOpenCashFlowRulesTool;
            navBarItemBalanceSheet.Tag = typeof(RalveDor.AppReports.Accounts.RptBalanceSheetComparison).Name;
            navBarItemBalanceSheetInterim.Tag = typeof(RalveDor.AppReports.Accounts.RptBalanceSheetComparison).Name;
            // All eight disclosure items (cash, receivables, inventory, revenue, expense, PPE,
            // payables, provisions) carry one shared navigation key.
            navBarItemCashDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemReceivablesDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemInventoryDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemRevenueDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemExpenseDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemPPEDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemPayablesDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemProvisionsDisclosure.Tag = FrmFinancialDisclosureNav.FormKeyFinancialDisclosureNavAccess;
            navBarItemInventoryLedger.Tag = typeof(RalveDor.AppReports.Accounts.RptInventoryLedger).Name;
            navBarItemCompanyCost.Tag = typeof(RalveDor.AppReports.Accounts.RptCompanyCost).Name;
            navBarItemAPAging.Tag = typeof(RalveDor.AppReports.Accounts.RptAPAging).Name;
            navBarItemAgingDebtors.Tag = typeof(RalveDor.AppReports.Accounts.RptKashefAamarAlDeoun).Name;
            navBarItemSystemLog.Tag = typeof(RalveDor.AppForms.Settings.FrmSystemLogViewer).Name;
            // ═══════════ تقارير العمليات ═══════════
            navBarItemInvoiceRegister.Tag = typeof(RalveDor.AppReports.Operations.RptOpsInvoicesRegister).Name;
            navBarItemSalesStatement.Tag = typeof(RalveDor.AppReports.Operations.RptOpsSalesStatement).Name;
            navBarItemSalesByCategory.Tag = typeof(RalveDor.AppReports.Operations.RptOpsSalesByItemCat).Name;
            navBarItemCashVouchers.Tag = typeof(RalveDor.AppReports.Operations.RptOpsCashVouchers).Name;
            navBarItemInvoicesByUser.Tag = typeof(RalveDor.AppReports.Operations.RptOpsInvoicesByUser).Name;
            navBarItemCashVsCredit.Tag = typeof(RalveDor.AppReports.Operations.RptCashVsCreditSummary).Name;
            navBarItemRevenueExpense.Tag = typeof(RalveDor.AppReports.Accounts.RptRevenueExpenseSummary).Name;
            navBarItemSalesByCustomer.Tag = typeof(RalveDor.AppReports.Operations.RptSalesByCustomer).Name;
            navBarItemPurchasesBySupplier.Tag = typeof(RalveDor.AppReports.Operations.RptPurchasesBySupplier).Name;
            navBarItemSalesForecast.Tag = typeof(RalveDor.AppReports.Operations.RptOpsSalesForecast).Name;
            // ═══════════ تقارير المخزون ═══════════
            navBarItemStockOnHand.Tag = typeof(RalveDor.AppReports.Inventory.RptInventoryStockOnHand).Name;
            navBarItemStockTransaction.Tag = typeof(RalveDor.AppReports.Inventory.RptInventoryStockTransaction).Name;
            navBarItemInventoryInsights.Tag = typeof(RalveDor.AppReports.Inventory.RptInventoryInsights).Name;
            navBarItemInventoryByStore.Tag = typeof(RalveDor.AppReports.Inventory.RptInventoryByStoreSummary).Name;
            // This inventory entry names a form host type (FrmItemExpiryBatchesWpfHost) instead of
            // a Rpt report class.
            navBarItemItemExpiryBatches.Tag = typeof(RalveDor.AppReports.Inventory.FrmItemExpiryBatchesWpfHost).Name;
            // ═══════════ دليل الإفصاحات المالية ═══════════
            navBarItemDisclosureCatalog.Tag = typeof(FrmDisclosureCatalog).Name;
            // ═══════════ مجموعة الإعدادات ═══════════
            navBarItemDbSettings.Tag = typeof(RalveDor.AppForms.ConectionSetting.FrmDbSettings).Name;
            navBarItemCreateDatabase.Tag = typeof(RalveDor.AppForms.Settings.FrmCreateDatabase).Name;
            navBarItemSqlConsole.Tag = typeof(RalveDor.AppForms.SystemTools.FrmSqlConsole).Name;
            // إنشاء قاعدة بيانات جديدة محصور بوضع multidb.
            RalveDor.AppSettings.AppConfigService.AppConfigRoot cfgCReady = RalveDor.AppSettings.AppConfigService.LoadSafe();
            // If LoadSafe returns null, or DatabaseProfiles is null, the null-conditional check
            // yields false and short-circuits, so neither the licence check nor CanCreateDatabases
            // is called. All three conditions must hold for the item to be offered.
            bool canCreateDbPref = cfgCReady?.DatabaseProfiles != null
                                   && global::App.LicenseManager2.IsMultiDatabaseAllowed(cfgCReady.DatabaseProfiles.AllowMultiDatabase)
                                   && RalveDor.AppSettings.AppConfigService.CanCreateDatabases(cfgCReady);
            // Setting both Visible and Enabled from one flag keeps the item from being shown and
            // clickable while the checks fail.
            navBarItemCreateDatabase.Visible = canCreateDbPref;
            navBarItemCreateDatabase.Enabled = canCreateDbPref;
            navBarItemPrinterSettings.Tag = typeof(RalveDor.AppForms.Settings.FrmSystemPrintAppearanceSettings).Name;
            navBarItemFiscalYears.Tag = typeof(FrmFiscalYears).Name;
            // Backup, restore and cloud backup all route to one backup/restore center, so they
            // share a single tag.
            navBarItemBackup.Tag = typeof(RalveDor.AppForms.SystemTools.FrmDatabaseBackupRestoreCenter).Name;
            navBarItemRestore.Tag = typeof(RalveDor.AppForms.SystemTools.FrmDatabaseBackupRestoreCenter).Name;
            navBarItemSystemHealthCheck.Tag = typeof(RalveDor.AppForms.SystemTools.FrmDatabaseMaintenanceCenter).Name;
            navBarItemDbMigrations.Tag = typeof(RalveDor.AppForms.SystemTools.FrmDbMigrations).Name;
            navBarItemInvoiceAccountingTestSuite.Tag = typeof(RalveDor.AppForms.SystemTools.FrmInvoiceAccountingTestSuite).Name;
            navBarItemCloudBackup.Tag = typeof(RalveDor.AppForms.SystemTools.FrmDatabaseBackupRestoreCenter).Name;
            // فتح نافذة تهيئة وإعداد قاعدة بيانات جديدة (بعد تنصيب الخادم)
            navBarItemInitializeDB.Tag = typeof(RalveDor.AppForms.ConectionSetting.FrmDbInitialize).Name;
            navBarItemAiChat.Tag = typeof(RalveDor.AppForms.AI.FrmAiChat).Name;
            navBarItemAppGuide.Tag = typeof(RalveDor.AppForms.Settings.FrmAppGuide).Name;
            navBarItemReportsGuide.Tag = typeof(RalveDor.AppForms.Settings.FrmReportGuide).Name;
            navBarItemSupportCenter.Tag = typeof(RalveDor.AppForms.Settings.FrmSupportCenter).Name;
            navBarItemAssetDisposal.Tag = Assets.FrmAssetCards.FormKeyAssetDisposalAccess;
            navBarItemInstallments.Tag = FrmInvoiceReview.FormKeyInvoicesMenuAccess;
            // Discount plans shares the settings-center key with the settings-center item itself.
            // The next lines give setup wizard, shortcuts guide, central users and user sessions
            // distinct keys from the same class.
            navBarItemDiscountPlans.Tag = FrmSystemSettingsCenter.FormKeySystemSettingsCenterAccess;
            navBarItemSystemSettingsCenter.Tag = FrmSystemSettingsCenter.FormKeySystemSettingsCenterAccess;
            navBarItemSetupWizard.Tag = FrmSystemSettingsCenter.FormKeySetupWizardAccess;
            navBarItemShortcutsGuide.Tag = FrmSystemSettingsCenter.FormKeyShortcutsGuideAccess;
            navBarItemCentralUsers.Tag = FrmSystemSettingsCenter.FormKeyAppUserAccess;
            navBarItemUserSessions.Tag = FrmSystemSettingsCenter.FormKeyUserActivityAccess;
            // Runs last, so it sees every Tag and Visible value this method has set, including
            // those after the three menu builders.
            LogClassicMenuDriftWarning();
        }
        #endregion
    }
}
