/*
 * Turns a menu or shortcut key string into the screen it names, as one partial piece of the main
 * window class. OpenScreenByKey first applies a developer-tools gate and then switches on the key.
 * Most branches ask PermissionUI.EnsureCanView for a view right and, only when it agrees, hand a
 * construction lambda to OpenChildForm so the screen is built inside the main window's child-form
 * handling. Other branches add a feature gate before the permission check, show a modal dialog and
 * dispose it, or delegate to other members of the class such as OpenInvoiceForm,
 * OpenDisclosureReport or OpenBackupRestoreCenter. The database-creation branch works out MySQL
 * connection and login values, shows its dialog and may restart into a company. Any exception from
 * a branch is handed to HandleException.
 */
using System;
using System.Windows.Forms;
using PermissionUI = RalveDor.Permission.PermissionUI;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew
    {
        /// <summary>
        /// The key must equal one of the _strConst constants used as case labels. C# case labels
        /// have to be compile-time constants, and a string switch compares with ordinal equality,
        /// so a key that differs only in casing or surrounding spaces matches no case. A key with
        /// no matching case falls through the switch and does nothing, with no message shown. The
        /// method returns early, with no screen opened, whenever a developer gate, feature gate,
        /// permission check or confirmation refuses.
        /// </summary>
        private void OpenScreenByKey(string key)
        {
            // The try covers the developer gate and every branch of the switch. A failure while
            // constructing or showing any screen, including one inside the delegated helper
            // methods, reaches the single handler at the end instead of leaving this method.
            try
            {
                // A developer key needs both checks to pass. If IsDeveloperElementKey reports the
                // key as one, EnsureDeveloperToolsUnlocked must return true or the method stops
                // before any switch branch runs. Because && short-circuits, the unlock check is
                // called only for keys that IsDeveloperElementKey accepts, so ordinary keys never
                // trigger it.
                if (IsDeveloperElementKey(key) && !EnsureDeveloperToolsUnlocked()) return;

                // Most branches follow one pattern: check the view right, return on refusal, then
                // call OpenChildForm<T> with a lambda. The lambda is not invoked at this point, so
                // the form is constructed only if and when OpenChildForm calls it. The right is
                // named either by typeof(SomeForm).Name, which yields the simple class name
                // without its namespace, or by a _strConst permission constant. Renaming a class
                // that appears inside typeof therefore changes the permission name the branch
                // checks.
                switch (key)
                {
                    // Company info uses the same form type for the permission name and for the
                    // opened screen, the plainest case of the pattern.
                    case _strConst.StrOpenCompanyInfo: if (!PermissionUI.EnsureCanView(typeof(FrmComInFo).Name, this)) return; OpenChildForm<FrmComInFo>(() => new FrmComInFo()); break;
                    // _intFormState = 1 is set in an object initializer, so it already holds when
                    // OpenChildForm receives the instance from the lambda. Suppliers and customers
                    // differ only in the form class; both are opened with state 1.
                    case _strConst.StrOpenSuppliers: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Partner.FrmStore).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Partner.FrmStore>(() => new global::RalveDor.AppForms.Partner.FrmStore { _intFormState = 1 }); break;
                    case _strConst.StrOpenCustomers: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Partner.FrmUnits).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Partner.FrmUnits>(() => new global::RalveDor.AppForms.Partner.FrmUnits { _intFormState = 1 }); break;
                    // The right is checked under FrmItemCat while the screen opened is
                    // FrmItemsCatWpf. Access to the categories screen therefore follows whatever
                    // is stored under the FrmItemCat name. Many later branches split the checked
                    // type and the opened type in the same way, so changing either type must keep
                    // both in mind.
                    case _strConst.StrOpenCategories: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Partner.FrmItemCat).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.ItemCat.FrmItemsCatWpf>(() => new global::RalveDor.AppForms.ItemCat.FrmItemsCatWpf { _intFormState = 1 }); break;
                    // Cost centers are checked under FrmCostCenter and open FrmCostCenterWpf with
                    // state 1, so the right belongs to the first name.
                    case _strConst.StrOpenCostCenters: if (!PermissionUI.EnsureCanView(typeof(FrmCostCenter).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.CenterCost.FrmCostCenterWpf>(() => new global::RalveDor.AppForms.CenterCost.FrmCostCenterWpf { _intFormState = 1 }); break;
                    case _strConst.StrOpenUsers: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Partner.FrmUsers).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Partner.FrmUsers>(() => new global::RalveDor.AppForms.Partner.FrmUsers { _intFormState = 1 }); break;
                    // The roles manager is created with EditMode = false through its initializer.
                    // This is the only property this method sets on that form.
                    case _strConst.StrOpenRolesManager: if (!PermissionUI.EnsureCanView(typeof(Security.FrmRoles).Name, this)) return; OpenChildForm<Security.FrmRoles>(() => new Security.FrmRoles { EditMode = false }); break;
                    // Role and user permission screens are checked by constant names rather than
                    // type names. Renaming their host classes does not change which right they
                    // need.
                    case _strConst.StrOpenRolePermissions: if (!PermissionUI.EnsureCanView(_strConst.StrPermRolePermissions, this)) return; OpenChildForm<global::RalveDor.AppForms.Permission.FrmRolePermissionsWpfHost>(() => new global::RalveDor.AppForms.Permission.FrmRolePermissionsWpfHost()); break;
                    case _strConst.StrOpenUserPermissions: if (!PermissionUI.EnsureCanView(_strConst.StrPermUserPermissions, this)) return; OpenChildForm<global::RalveDor.AppForms.Permission.FrmUserPermissionsWpfHost>(() => new global::RalveDor.AppForms.Permission.FrmUserPermissionsWpfHost()); break;
                    // The items catalog is checked by a constant name but still opened with
                    // _intFormState = 1, like the supplier, customer and category screens.
                    case _strConst.StrOpenItemsCatalog: if (!PermissionUI.EnsureCanView(_strConst.StrPermItemsCatalog, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmItemsWpfHost>(() => new global::RalveDor.AppForms.Items.FrmItemsWpfHost { _intFormState = 1 }); break;
                    // The full add-item wizard is checked under the FrmItemsAdd type name and
                    // opens FrmItemsAddWpf. The quick-add wizard on the next case uses a constant
                    // right of its own.
                    case _strConst.StrOpenAddItemWizard: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmItemsAdd).Name, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmItemsAddWpf>(() => new RalveDor.AppForms.Items.FrmItemsAddWpf()); break;
                    case _strConst.StrOpenQuickAddItemWizard: if (!PermissionUI.EnsureCanView(_strConst.StrPermItemsQuickAdd, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmItemsQuickAddWpf>(() => new RalveDor.AppForms.Items.FrmItemsQuickAddWpf()); break;
                    // Barcode labels are checked under FrmPrintBarcodeLabels but open a different
                    // class from the WpfNative namespace.
                    case _strConst.StrOpenBarcodeLabels: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmPrintBarcodeLabels).Name, this)) return; OpenChildForm<AppForms.WpfNative.FrmBarcodeLabelsWpf>(() => new AppForms.WpfNative.FrmBarcodeLabelsWpf()); break;
                    case _strConst.StrOpenScaleSync: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmScaleSyncCenter).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmScaleSyncCenter>(() => new global::RalveDor.AppForms.Items.FrmScaleSyncCenter()); break;
                    case _strConst.StrOpenStoreTransfer: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmStoreTransfer).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmStoreTransfer>(() => new global::RalveDor.AppForms.Items.FrmStoreTransfer()); break;
                    // Blue price labels open modally instead of as a child form.
                    case _strConst.StrOpenBlueLabels:
                        if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Items.FrmPriceLabelBlue).Name, this)) return;
                        // ShowDialog(this) blocks until the dialog closes and makes the main
                        // window its owner. The using statement then disposes it, which WinForms
                        // does not do on its own for forms shown with ShowDialog.
                        using (var q = new RalveDor.AppForms.Items.FrmPriceLabelBlue()) q.ShowDialog(this);
                        break;
                    case _strConst.StrOpenMoveCategories: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmItemsMoveCategory).Name, this)) return; OpenChildForm<RalveDor.AppForms.WpfNative.FrmItemsCategoryTransferWpf>(() => new RalveDor.AppForms.WpfNative.FrmItemsCategoryTransferWpf()); break;
                    case _strConst.StrOpenSearchItem: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmItemSearch).Name, this)) return; OpenChildForm<RalveDor.AppForms.WpfNative.FrmItemsSearchWpf>(() => new RalveDor.AppForms.WpfNative.FrmItemsSearchWpf()); break;
                    // The transfer review screen gets userMode = 1 through its initializer before
                    // OpenChildForm receives it.
                    case _strConst.StrOpenStoreTransferReview: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmStoreTransferReview).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmStoreTransferReview>(() => new global::RalveDor.AppForms.Items.FrmStoreTransferReview { userMode = 1 }); break;
                    case _strConst.StrOpenAccountCategories: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Partner.FrmAccountCategory).Name, this)) return; OpenChildForm<RalveDor.AppForms.Partner.FrmAccountCategory>(() => new RalveDor.AppForms.Partner.FrmAccountCategory()); break;
                    // Accounts and the account tree, on the next case, are both checked under
                    // FrmAccountAddEdit, so one stored right governs two different screens. The
                    // tree editor is constructed with the arguments false and 0.
                    case _strConst.StrOpenAccounts: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Accounts.FrmAccountAddEdit).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.WpfNative.FrmAccountsNativeWpfHost>(() => new global::RalveDor.AppForms.Accounts.WpfNative.FrmAccountsNativeWpfHost()); break;
                    case _strConst.StrOpenAccountTree: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Accounts.FrmAccountAddEdit).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.WpfNative.FrmAccountEditorWpf>(() => new global::RalveDor.AppForms.Accounts.WpfNative.FrmAccountEditorWpf(false, 0)); break;
                    // The debtor, creditor and income quick-add branches share one dialog class.
                    // They differ only in the numeric first argument and the group title constant,
                    // and each has its own permission constant. The numbers are passed through as
                    // written, and every dialog is shown modally with the main window as owner and
                    // then disposed.
                    case _strConst.StrOpenAddDebtors:
                        if (!PermissionUI.EnsureCanView(_strConst.StrPermAddDebtors, this)) return;
                        using (var q = new global::RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(172, _strConst.StrDebtorsGroupTitle, global::Localization2.UiStrings.EmptyValueText(), true)) q.ShowDialog(this);
                        break;
                    case _strConst.StrOpenAddCreditors:
                        if (!PermissionUI.EnsureCanView(_strConst.StrPermAddCreditors, this)) return;
                        using (var q = new global::RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(156, _strConst.StrCreditorsGroupTitle, global::Localization2.UiStrings.EmptyValueText(), true)) q.ShowDialog(this);
                        break;
                    case _strConst.StrOpenAddAccounts:
                        if (!PermissionUI.EnsureCanView(_strConst.StrPermAddAccounts, this)) return;
                        using (var q = new global::RalveDor.AppForms.Accounts.FrmAccountQuickAddNew(19, _strConst.StrIncomeGroupTitle, global::Localization2.UiStrings.EmptyValueText(), true)) q.ShowDialog(this);
                        break;
                    case _strConst.StrOpenAddCashAccounts:
                        if (!PermissionUI.EnsureCanView(_strConst.StrPermAddCashAccounts, this)) return;
                        // Cash accounts use the ForCashBox factory method instead of a numeric
                        // first argument. The returned dialog is disposed by the using statement
                        // in the same way as the constructed ones above.
                        using (var q = global::RalveDor.AppForms.Accounts.FrmAccountQuickAddNew.ForCashBox(global::Localization2.UiStrings.EmptyValueText(), true)) q.ShowDialog(this);
                        break;
                    case _strConst.StrOpenProjects:
                        {
                            if (!PermissionUI.EnsureCanView(_strConst.StrPermProjects, this)) return;
                            // OpenNewProjectDialog returns a number. Only a result greater than
                            // zero shows the StrProjectNewOpened alert, so a result of zero or
                            // below ends the branch without a message.
                            if (global::RalveDor.AppForms.Projects.FrmProjectFileWpfHost.OpenNewProjectDialog(this) > 0) xClsMain.ShowAlert(_strConst.StrProjectNewOpened);
                            break;
                        }
                    // The manual and plain opening-balance keys share one body. C# allows this
                    // because the first case label has no statements of its own. Both open the
                    // same WPF host under the FrmManualOpeningBalances right.
                    case _strConst.StrOpenManualOpeningBalances:
                    case _strConst.StrOpenOpeningBalances:
                        if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Accounts.FrmManualOpeningBalances).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.FrmManualOpeningBalancesWpfHost>(() => new global::RalveDor.AppForms.Accounts.FrmManualOpeningBalancesWpfHost()); break;
                    // The accounts quick hub and party accounts review open as ordinary child
                    // forms; only the second uses a constant right.
                    case _strConst.StrOpenAccountsQuickHub: if (!PermissionUI.EnsureCanView(typeof(AppForms.Accounts.FrmAccountsQuickHub).Name, this)) return; OpenChildForm<AppForms.Accounts.FrmAccountsQuickHub>(() => new AppForms.Accounts.FrmAccountsQuickHub()); break;
                    case _strConst.StrOpenPartyAccounts: if (!PermissionUI.EnsureCanView(_strConst.StrPermPartyAccounts, this)) return; OpenChildForm<AppForms.Accounts.FrmPartyAccountsReview>(() => new AppForms.Accounts.FrmPartyAccountsReview()); break;
                    // WhatsApp campaigns, payment cards and posting rules each have a constant
                    // right, and their hosts are built with no initializer values.
                    case _strConst.StrOpenWhatsAppCampaigns: if (!PermissionUI.EnsureCanView(_strConst.StrPermWhatsAppCampaigns, this)) return; OpenChildForm<AppForms.Sharing.FrmWhatsAppCampaignsHub>(() => new AppForms.Sharing.FrmWhatsAppCampaignsHub()); break;
                    case _strConst.StrOpenPaymentCards: if (!PermissionUI.EnsureCanView(_strConst.StrPermPaymentCards, this)) return; OpenChildForm<AppForms.Settings.FrmPaymentCardsWpfHost>(() => new AppForms.Settings.FrmPaymentCardsWpfHost()); break;
                    case _strConst.StrOpenPostingRules: if (!PermissionUI.EnsureCanView(_strConst.StrPermPostingRules, this)) return; OpenChildForm<AppForms.Settings.FrmPostingRulesWpfHost>(() => new AppForms.Settings.FrmPostingRulesWpfHost()); break;
                    // Asset cards, investment property and the depreciation run use the same form
                    // type for the right and for the screen.
                    case _strConst.StrOpenAssetCards: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Assets.FrmAssetCards).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Assets.FrmAssetCards>(() => new global::RalveDor.AppForms.Assets.FrmAssetCards()); break;
                    case _strConst.StrOpenInvestmentProperty: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Assets.FrmInvestmentProperty).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Assets.FrmInvestmentProperty>(() => new global::RalveDor.AppForms.Assets.FrmInvestmentProperty()); break;
                    case _strConst.StrOpenDepreciationRun: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Assets.FrmDepreciationRun).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Assets.FrmDepreciationRun>(() => new global::RalveDor.AppForms.Assets.FrmDepreciationRun()); break;
                    // Installment interest amortization sits among the asset and accounting
                    // screens but lives in the Invoice namespace, and is checked under its own
                    // type name.
                    case _strConst.StrOpenInstallmentInterestAmort: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Invoice.FrmInstallmentInterestAmortization).Name, this)) return; OpenChildForm<RalveDor.AppForms.Invoice.FrmInstallmentInterestAmortization>(() => new RalveDor.AppForms.Invoice.FrmInstallmentInterestAmortization()); break;
                    // Asset disposal is checked by a constant right and opens a host from the
                    // Settings namespace.
                    case _strConst.StrOpenAssetDisposal: if (!PermissionUI.EnsureCanView(_strConst.StrPermAssetDisposal, this)) return; OpenChildForm<global::RalveDor.AppForms.Settings.FrmAssetDisposalWpfHost>(() => new global::RalveDor.AppForms.Settings.FrmAssetDisposalWpfHost()); break;
                    case _strConst.StrOpenProvisionsWizard: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Accounts.FrmProvisionsWizard).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.FrmProvisionsWizard>(() => new global::RalveDor.AppForms.Accounts.FrmProvisionsWizard()); break;
                    case _strConst.StrOpenAccountReconciliation: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Accounts.FrmAccountReconciliation).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.FrmAccountReconciliation>(() => new global::RalveDor.AppForms.Accounts.FrmAccountReconciliation()); break;
                    case _strConst.StrOpenDeferredTax: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Accounts.FrmDeferredTax).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.FrmDeferredTax>(() => new global::RalveDor.AppForms.Accounts.FrmDeferredTax()); break;
                    case _strConst.StrOpenPayroll: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Payroll.FrmPayroll).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Payroll.FrmPayroll>(() => new global::RalveDor.AppForms.Payroll.FrmPayroll()); break;
                    // The production, vehicle, concrete and workshop branches call
                    // CheckDefaultEnabledSetting before the permission check. With the feature
                    // gate first, a false result ends the branch before EnsureCanView is called at
                    // all. The same order repeats through the workshop report case, and each of
                    // these checks its own type name.
                    case _strConst.StrOpenProductionOrders: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmProductionOrder).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmProductionOrder>(() => new global::RalveDor.AppForms.Items.FrmProductionOrder()); break;
                    case _strConst.StrOpenLaneMachineOutput: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmProductionBoard).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmProductionBoard>(() => new global::RalveDor.AppForms.Items.FrmProductionBoard()); break;
                    case _strConst.StrOpenVehiclesHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmVehicles).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmVehicles>(() => new global::RalveDor.AppForms.Items.FrmVehicles()); break;
                    case _strConst.StrOpenMixDesignsHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmMixDesigns).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmMixDesigns>(() => new global::RalveDor.AppForms.Items.FrmMixDesigns()); break;
                    case _strConst.StrOpenConcreteOrdersHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmConcreteOrders).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmConcreteOrders>(() => new global::RalveDor.AppForms.Items.FrmConcreteOrders()); break;
                    case _strConst.StrOpenConcreteDispatchesHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmConcreteDispatches).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmConcreteDispatches>(() => new global::RalveDor.AppForms.Items.FrmConcreteDispatches()); break;
                    case _strConst.StrOpenConcreteLabTestsHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmConcreteLabTests).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmConcreteLabTests>(() => new global::RalveDor.AppForms.Items.FrmConcreteLabTests()); break;
                    // Vehicle trips are checked under FrmVehicleLogs and open that same class,
                    // although the key names trips.
                    case _strConst.StrOpenVehicleTripsHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmVehicleLogs).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmVehicleLogs>(() => new global::RalveDor.AppForms.Items.FrmVehicleLogs()); break;
                    case _strConst.StrOpenConcreteCenterHost: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmConcreteOperationsCenter).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmConcreteOperationsCenter>(() => new global::RalveDor.AppForms.Items.FrmConcreteOperationsCenter()); break;
                    case _strConst.StrOpenWorkshopAttendance: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmWorkshopWorkers).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmWorkshopWorkers>(() => new global::RalveDor.AppForms.Items.FrmWorkshopWorkers()); break;
                    case _strConst.StrOpenWorkshopReport: if (!CheckDefaultEnabledSetting()) return; if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmWorkshopReport).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmWorkshopReport>(() => new global::RalveDor.AppForms.Items.FrmWorkshopReport()); break;
                    // Stock count, bulk price update and the installment profit report have no
                    // feature gate, only the permission check.
                    case _strConst.StrOpenStockCount: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmStockCount).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmStockCount>(() => new global::RalveDor.AppForms.Items.FrmStockCount()); break;
                    case _strConst.StrOpenBulkPrice: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmBulkPriceUpdate).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmBulkPriceUpdate>(() => new global::RalveDor.AppForms.Items.FrmBulkPriceUpdate()); break;
                    case _strConst.StrOpenInstallmentProfit: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Invoice.FrmInstallmentProfitReport).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Invoice.FrmInstallmentProfitReport>(() => new global::RalveDor.AppForms.Invoice.FrmInstallmentProfitReport()); break;
                    // The purchase recommendation key is checked under the replenishment planner
                    // right and opens the planner screen. The replenishment screens that follow
                    // each use a constant right rather than a type name.
                    case _strConst.StrOpenPurchaseRec: if (!PermissionUI.EnsureCanView(_strConst.StrPermReplenishmentPlanner, this)) return; OpenChildForm<AppForms.Replenishment.FrmReplenishmentPlanner>(() => new AppForms.Replenishment.FrmReplenishmentPlanner()); break;
                    case _strConst.StrOpenImportOrders: if (!PermissionUI.EnsureCanView(_strConst.StrPermImportOrders, this)) return; OpenChildForm<AppForms.Replenishment.FrmImportOrderTracking>(() => new AppForms.Replenishment.FrmImportOrderTracking()); break;
                    // Letters of credit use the same type name for the right and for the opened
                    // screen.
                    case _strConst.StrOpenLettersOfCredit: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.LettersOfCredit.FrmLettersOfCredit).Name, this)) return; OpenChildForm<RalveDor.AppForms.LettersOfCredit.FrmLettersOfCredit>(() => new RalveDor.AppForms.LettersOfCredit.FrmLettersOfCredit()); break;
                    case _strConst.StrOpenItemReplenishmentProfile: if (!PermissionUI.EnsureCanView(_strConst.StrPermItemReplenishmentProfile, this)) return; OpenChildForm<AppForms.Replenishment.FrmItemReplenishmentProfile>(() => new AppForms.Replenishment.FrmItemReplenishmentProfile()); break;
                    case _strConst.StrOpenReplenishmentReports: if (!PermissionUI.EnsureCanView(_strConst.StrPermReplenishmentReports, this)) return; OpenChildForm<AppForms.Replenishment.FrmReplenishmentReports>(() => new AppForms.Replenishment.FrmReplenishmentReports()); break;
                    // Project revenue and the financial package each use their own form type for
                    // both the right and the screen.
                    case _strConst.StrOpenProjectRevenue: if (!PermissionUI.EnsureCanView(typeof(AppForms.Projects.FrmProjectRevenue).Name, this)) return; OpenChildForm<AppForms.Projects.FrmProjectRevenue>(() => new AppForms.Projects.FrmProjectRevenue()); break;
                    case _strConst.StrOpenFinancialPackage: if (!PermissionUI.EnsureCanView(typeof(AppForms.Accounts.FrmFinancialPackage).Name, this)) return; OpenChildForm<AppForms.Accounts.FrmFinancialPackage>(() => new AppForms.Accounts.FrmFinancialPackage()); break;
                    // Fiscal years are checked under FrmFiscalYears and open FrmFiscalYearsWpf
                    // with state 1. The fiscal years wizard key further down repeats exactly this.
                    case _strConst.StrOpenFiscalYears: if (!PermissionUI.EnsureCanView(typeof(FrmFiscalYears).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.FiscalYears.FrmFiscalYearsWpf>(() => new global::RalveDor.AppForms.FiscalYears.FrmFiscalYearsWpf { _intFormState = 1 }); break;
                    // The invoice review and paid-invoices review keys build the same host type
                    // under the same right, with no differing property set here. Any difference
                    // between the two screens does not come from this method.
                    case _strConst.StrOpenInvoiceReview: if (!PermissionUI.EnsureCanView(_strConst.StrPermInvoiceReview, this)) return; OpenChildForm<global::RalveDor.AppForms.Invoice.FrmInvoiceReviewWpfHost>(() => new global::RalveDor.AppForms.Invoice.FrmInvoiceReviewWpfHost()); break;
                    case _strConst.StrOpenPaidInvoicesReview: if (!PermissionUI.EnsureCanView(_strConst.StrPermInvoiceReview, this)) return; OpenChildForm<global::RalveDor.AppForms.Invoice.FrmInvoiceReviewWpfHost>(() => new global::RalveDor.AppForms.Invoice.FrmInvoiceReviewWpfHost()); break;
                    // Installments also need the invoice review right rather than one of their
                    // own.
                    case _strConst.StrOpenInstallments: if (!PermissionUI.EnsureCanView(_strConst.StrPermInvoiceReview, this)) return; OpenChildForm<global::RalveDor.AppForms.Invoice.FrmInstallmentsWpfHost>(() => new global::RalveDor.AppForms.Invoice.FrmInstallmentsWpfHost()); break;
                    // Discount plans require the system settings right rather than a dedicated
                    // one.
                    case _strConst.StrOpenDiscountPlansHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermSystemSettings, this)) return; OpenChildForm<global::RalveDor.AppForms.Invoice.FrmDiscountPlansWpfHost>(() => new global::RalveDor.AppForms.Invoice.FrmDiscountPlansWpfHost()); break;
                    // Invoice tags skip the view check in this method. Each passes an invoice kind
                    // and a mode to OpenInvoiceForm, which decides what to open and whether to
                    // check anything. Sales and purchases each have a default mode and an
                    // alternate mode constant.
                    case _strConst.StrTagInvoiceQuotation: OpenInvoiceForm(_strConst.StrInvoiceKindQuotation, _strConst.StrInvoiceModeDefault); break;
                    // Both sales tags read their kind from UiStrings.TaxInvoiceKeyword() at call
                    // time rather than from a constant, and differ only in the mode passed.
                    case _strConst.StrTagInvoiceSalesAlt: OpenInvoiceForm(global::Localization2.UiStrings.TaxInvoiceKeyword(), _strConst.StrInvoiceModeAltSales); break;
                    case _strConst.StrTagInvoiceSales: OpenInvoiceForm(global::Localization2.UiStrings.TaxInvoiceKeyword(), _strConst.StrInvoiceModeDefault); break;
                    case _strConst.StrTagInvoiceSalesReturn: OpenInvoiceForm(_strConst.StrInvoiceKindSalesReturn, _strConst.StrInvoiceModeDefault); break;
                    case _strConst.StrTagInvoicePurchasesAlt: OpenInvoiceForm(_strConst.StrInvoiceKindPurchases, _strConst.StrInvoiceModeAltPurchases); break;
                    case _strConst.StrTagInvoicePurchases: OpenInvoiceForm(_strConst.StrInvoiceKindPurchases, _strConst.StrInvoiceModeDefault); break;
                    case _strConst.StrTagInvoicePurchasesReturn: OpenInvoiceForm(_strConst.StrInvoiceKindPurchasesReturn, _strConst.StrInvoiceModeDefault); break;
                    case _strConst.StrTagInvoiceOrder: OpenInvoiceForm(_strConst.StrInvoiceKindOrder, _strConst.StrInvoiceModeDefault); break;
                    // POS is checked under the FrmInvoicePos type name and opens that class. The
                    // restaurant POS key further down does the same thing.
                    case _strConst.StrOpenInvoicePos: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Invoice.FrmInvoicePos).Name, this)) return; OpenChildForm<RalveDor.AppForms.Invoice.FrmInvoicePos>(() => new RalveDor.AppForms.Invoice.FrmInvoicePos()); break;
                    case _strConst.StrOpenPosShiftCenter: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Invoice.FrmPosShiftCenter).Name, this)) return; OpenChildForm<RalveDor.AppForms.Invoice.FrmPosShiftCenter>(() => new RalveDor.AppForms.Invoice.FrmPosShiftCenter()); break;
                    // POS terminals and preparation orders use constant rights and open hosts from
                    // the Settings namespace.
                    case _strConst.StrOpenPosTerminalsHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermPosTerminals, this)) return; OpenChildForm<AppForms.Settings.FrmPosTerminalsWpfHost>(() => new AppForms.Settings.FrmPosTerminalsWpfHost()); break;
                    case _strConst.StrOpenPrepOrdersHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermPrepOrders, this)) return; OpenChildForm<AppForms.Settings.FrmPrepOrdersWpfHost>(() => new AppForms.Settings.FrmPrepOrdersWpfHost()); break;
                    // The payment voucher host and the quick voucher hosts below are checked by
                    // constant rights, not type names.
                    case _strConst.StrOpenPaySanad: if (!PermissionUI.EnsureCanView(_strConst.StrPermSanad, this)) return; OpenChildForm<global::RalveDor.AppForms.Sanadat.FrmSanadWpfHost>(() => new global::RalveDor.AppForms.Sanadat.FrmSanadWpfHost()); break;
                    // Quick receipt and quick payment open the same host class under one right.
                    // DefaultSanadType is 1 for the receipt key and 2 for the payment key, and it
                    // is set in the initializer before the host reaches OpenChildForm.
                    case _strConst.StrOpenQuickReceipt: if (!PermissionUI.EnsureCanView(_strConst.StrPermSanadQuick, this)) return; OpenChildForm<global::RalveDor.AppForms.Sanadat.FrmSanadQuickWpfHost>(() => new global::RalveDor.AppForms.Sanadat.FrmSanadQuickWpfHost { DefaultSanadType = 1 }); break;
                    case _strConst.StrOpenQuickPayment: if (!PermissionUI.EnsureCanView(_strConst.StrPermSanadQuick, this)) return; OpenChildForm<global::RalveDor.AppForms.Sanadat.FrmSanadQuickWpfHost>(() => new global::RalveDor.AppForms.Sanadat.FrmSanadQuickWpfHost { DefaultSanadType = 2 }); break;
                    // Expense entry, revenue entry and multi-voucher each have their own constant
                    // right.
                    case _strConst.StrOpenExpenseEntryHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermExpenseEntry, this)) return; OpenChildForm<global::RalveDor.AppForms.Expenses.FrmExpenseEntryWpfHost>(() => new global::RalveDor.AppForms.Expenses.FrmExpenseEntryWpfHost()); break;
                    case _strConst.StrOpenRevenueEntryHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermRevenueEntry, this)) return; OpenChildForm<global::RalveDor.AppForms.Revenues.FrmRevenueEntryWpfHost>(() => new global::RalveDor.AppForms.Revenues.FrmRevenueEntryWpfHost()); break;
                    case _strConst.StrOpenMultiVoucherHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermMultiVoucher, this)) return; OpenChildForm<global::RalveDor.AppForms.Sanadat.FrmMultiVoucherWpfHost>(() => new global::RalveDor.AppForms.Sanadat.FrmMultiVoucherWpfHost()); break;
                    // The journal entry key opens FrmRegsWpfHost under the journal entry constant.
                    case _strConst.StrOpenJournalEntryHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermJournalEntry, this)) return; OpenChildForm<global::RalveDor.AppForms._Regs.FrmRegsWpfHost>(() => new global::RalveDor.AppForms._Regs.FrmRegsWpfHost()); break;
                    // Pending journal approval and quick account registration are checked under
                    // their own type names.
                    case _strConst.StrOpenPendingJournalApproval: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms._Regs.FrmPendingJournalApproval).Name, this)) return; OpenChildForm<RalveDor.AppForms._Regs.FrmPendingJournalApproval>(() => new RalveDor.AppForms._Regs.FrmPendingJournalApproval()); break;
                    case _strConst.StrOpenQuickAccountRegistration: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Items.FrmRegsAddQuick).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Items.FrmRegsAddQuick>(() => new global::RalveDor.AppForms.Items.FrmRegsAddQuick()); break;
                    case _strConst.StrOpenTreeSheetJournal: if (!PermissionUI.EnsureCanView(_strConst.StrPermTreeSheetJournal, this)) return; OpenChildForm<global::RalveDor.AppForms._Regs.FrmTreeSheetJournalWpfHost>(() => new global::RalveDor.AppForms._Regs.FrmTreeSheetJournalWpfHost()); break;
                    // The dashboard is checked under FrmDashboardPlus but opens its WPF host
                    // class.
                    case _strConst.StrOpenDashboard: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.DashBorad.FrmDashboardPlus).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.DashBorad.FrmDashboardPlusWpfHost>(() => new global::RalveDor.AppForms.DashBorad.FrmDashboardPlusWpfHost()); break;
                    // The report center has no permission check in this method, so any caller that
                    // reaches this case opens it.
                    case _strConst.StrOpenReportCenter: OpenChildForm<AppForms.WpfNative.Reports.FrmReportCenterWpfHost>(() => new AppForms.WpfNative.Reports.FrmReportCenterWpfHost()); break;
                    // The KPI branch checks the RptKPIsDashboard type name and then opens a
                    // separate KPI host screen.
                    case _strConst.StrOpenKpis:
                        if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptKPIsDashboard).Name, this)) return;
                        OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmKpiDashboardWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmKpiDashboardWpfHost());
                        // _lastReportKeyForHelp is set only after OpenChildForm returns. A refused
                        // permission returns earlier and leaves the previous value in place. This
                        // is the only branch in this method that writes the field.
                        _lastReportKeyForHelp = typeof(global::RalveDor.AppReports.Accounts.RptKPIsDashboard).Name;
                        break;
                    // Account statement and account balances are checked by constant rights. The
                    // statements and reports around them use report class names instead.
                    case _strConst.StrOpenAccountStatement: if (!PermissionUI.EnsureCanView(_strConst.StrPermAccountStatement, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.FrmAccountStatementWpfHost>(() => new global::RalveDor.AppForms.Accounts.FrmAccountStatementWpfHost()); break;
                    // From here the report branches mostly check a report class name from
                    // AppReports while opening a separate WpfNative host. The report class name is
                    // the permission key, so renaming the report class changes which right the
                    // screen needs.
                    case _strConst.StrOpenCostCenterStmt: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptCostCenterStatement).Name, this)) return; OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmCostCenterStatementWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmCostCenterStatementWpfHost()); break;
                    case _strConst.StrOpenProjectStmt: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Projects.RptProjectStatement).Name, this)) return; OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmProjectStatementWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmProjectStatementWpfHost()); break;
                    case _strConst.StrOpenProjectPosition: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Projects.RptProjectPosition).Name, this)) return; OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmProjectPositionWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmProjectPositionWpfHost()); break;
                    case _strConst.StrOpenProjectWipBalances: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Projects.RptProjectWipBalances).Name, this)) return; OpenChildForm<RalveDor.AppForms.WpfNative.Reports.Screens.FrmProjectWipBalancesWpfHost>(() => new RalveDor.AppForms.WpfNative.Reports.Screens.FrmProjectWipBalancesWpfHost()); break;
                    case _strConst.StrOpenAccountBalances: if (!PermissionUI.EnsureCanView(_strConst.StrPermAccountBalances, this)) return; OpenChildForm<global::RalveDor.AppForms.Accounts.FrmAccountBalancesWpfHost>(() => new global::RalveDor.AppForms.Accounts.FrmAccountBalancesWpfHost()); break;
                    // The cash account statement, journal book and general ledger each map one
                    // report class to one host screen.
                    case _strConst.StrOpenCashAccountStmt: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptKashefHisabNaqdyq).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmCashAccountStatementWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmCashAccountStatementWpfHost()); break;
                    case _strConst.StrOpenJournalBook: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptKashefRegs).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmJournalBookWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmJournalBookWpfHost()); break;
                    case _strConst.StrOpenGeneralLedger: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptGeneralLedger).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmGeneralLedgerWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmGeneralLedgerWpfHost()); break;
                    // Cash reconciliation is checked under the RptDailyReconcile type name from
                    // the Operations reports.
                    case _strConst.StrOpenCashReconciliation: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptDailyReconcile).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmCashReconciliationWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmCashReconciliationWpfHost()); break;
                    case _strConst.StrOpenReceivablesDue: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptReceivablesDue).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmReceivablesDueWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmReceivablesDueWpfHost()); break;
                    case _strConst.StrOpenTrialBalance: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptKashefMizanMorajaa).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmTrialBalanceWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmTrialBalanceWpfHost()); break;
                    // The detailed and summary income statements are both checked under
                    // RptComprehensiveIncomeComparison, so one right opens either host.
                    case _strConst.StrOpenIncomeStatementDetailed: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptComprehensiveIncomeComparison).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmIncomeStatementComprehensiveWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmIncomeStatementComprehensiveWpfHost()); break;
                    case _strConst.StrOpenIncomeStatementSummary: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptComprehensiveIncomeComparison).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmIncomeStatementSummaryWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmIncomeStatementSummaryWpfHost()); break;
                    // The disclosure catalog is checked under FrmDisclosureCatalog and opens a
                    // report host screen.
                    case _strConst.StrOpenDisclosureCatalog: if (!PermissionUI.EnsureCanView(typeof(FrmDisclosureCatalog).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmDisclosureCatalogWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmDisclosureCatalogWpfHost()); break;
                    // The eight disclosure keys map one to one onto report key constants and go
                    // through OpenDisclosureReport with no permission check here.
                    case _strConst.StrOpenDisclosureReport1: OpenDisclosureReport(_strConst.StrDisclosureReportKey1); break;
                    case _strConst.StrOpenDisclosureReport2: OpenDisclosureReport(_strConst.StrDisclosureReportKey2); break;
                    case _strConst.StrOpenDisclosureReport3: OpenDisclosureReport(_strConst.StrDisclosureReportKey3); break;
                    case _strConst.StrOpenDisclosureReport4: OpenDisclosureReport(_strConst.StrDisclosureReportKey4); break;
                    case _strConst.StrOpenDisclosureReport5: OpenDisclosureReport(_strConst.StrDisclosureReportKey5); break;
                    case _strConst.StrOpenDisclosureReport6: OpenDisclosureReport(_strConst.StrDisclosureReportKey6); break;
                    case _strConst.StrOpenDisclosureReport7: OpenDisclosureReport(_strConst.StrDisclosureReportKey7); break;
                    case _strConst.StrOpenDisclosureReport8: OpenDisclosureReport(_strConst.StrDisclosureReportKey8); break;
                    // The balance sheet and the interim balance sheet share the
                    // RptBalanceSheetComparison right but open different hosts.
                    case _strConst.StrOpenBalanceSheet: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptBalanceSheetComparison).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmBalanceSheetWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmBalanceSheetWpfHost()); break;
                    case _strConst.StrOpenBalanceSheetInterim: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptBalanceSheetComparison).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmBalanceSheetInterimWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmBalanceSheetInterimWpfHost()); break;
                    // Changes in equity and the cash flow statement each check their own
                    // comparison report class.
                    case _strConst.StrOpenChangesInEquity: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptEquityChangesComparison).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmEquityChangesWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmEquityChangesWpfHost()); break;
                    case _strConst.StrOpenStatementCashFlows: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptCashFlowComparison).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmCashFlowWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmCashFlowWpfHost()); break;
                    // Cash flow review is checked under FrmCashFlowReview and opens its WPF host.
                    // Cash flow rules on the next case use a constant right.
                    case _strConst.StrOpenCashFlowReview: if (!PermissionUI.EnsureCanView(typeof(AppForms.CashFlow.FrmCashFlowReview).Name, this)) return; OpenChildForm<AppForms.CashFlow.FrmCashFlowReviewWpfHost>(() => new AppForms.CashFlow.FrmCashFlowReviewWpfHost()); break;
                    case _strConst.StrOpenCashFlowRules: if (!PermissionUI.EnsureCanView(_strConst.StrPermCashFlowRules, this)) return; OpenChildForm<AppForms.Settings.FrmCashFlowRulesWpfHost>(() => new AppForms.Settings.FrmCashFlowRulesWpfHost()); break;
                    // Inventory ledger and company cost each check their own report class and open
                    // a matching host.
                    case _strConst.StrOpenInventoryLedger: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptInventoryLedger).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmInventoryLedgerWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmInventoryLedgerWpfHost()); break;
                    case _strConst.StrOpenCompanyCost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptCompanyCost).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmCompanyCostWpfHost>(() => new global::RalveDor.AppForms.WpfNative.Reports.Screens.FrmCompanyCostWpfHost()); break;
                    // Receivables and payables aging each check a report class name and open an
                    // aging host.
                    case _strConst.StrOpenArAging: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptKashefAamarAlDeoun).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmReceivablesAgingWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmReceivablesAgingWpfHost()); break;
                    case _strConst.StrOpenApAging: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptAPAging).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmPayablesAgingWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmPayablesAgingWpfHost()); break;
                    // The system log is checked under FrmSystemLogViewer and opens
                    // FrmSystemLogWpfHost.
                    case _strConst.StrOpenSystemLog: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Settings.FrmSystemLogViewer).Name, this)) return; OpenChildForm<RalveDor.AppForms.Settings.FrmSystemLogWpfHost>(() => new RalveDor.AppForms.Settings.FrmSystemLogWpfHost()); break;
                    case _strConst.StrOpenInvoicesRegisterHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptOpsInvoicesRegister).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmInvoicesRegisterWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmInvoicesRegisterWpfHost()); break;
                    case _strConst.StrOpenSalesStatementHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptOpsSalesStatement).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmSalesStatementWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmSalesStatementWpfHost()); break;
                    // Sales analytics uses a constant right, and its screen class lives in the
                    // AppReports.Operations namespace rather than among the WpfNative hosts.
                    case _strConst.StrOpenSalesAnalytics: if (!PermissionUI.EnsureCanView(_strConst.StrPermSalesAnalytics, this)) return; OpenChildForm<RalveDor.AppReports.Operations.FrmSalesAnalyticsWpf>(() => new RalveDor.AppReports.Operations.FrmSalesAnalyticsWpf()); break;
                    case _strConst.StrOpenCashVouchersHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptOpsCashVouchers).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmCashVouchersWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmCashVouchersWpfHost()); break;
                    case _strConst.StrOpenInvoicesByUserHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptOpsInvoicesByUser).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmInvoicesByUserWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmInvoicesByUserWpfHost()); break;
                    case _strConst.StrOpenCashVsCreditSummary: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptCashVsCreditSummary).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmCashVsCreditWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmCashVsCreditWpfHost()); break;
                    // The revenue and expense summary is the only report in this group whose right
                    // comes from the Accounts reports.
                    case _strConst.StrOpenRevenueExpenseSummaryHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Accounts.RptRevenueExpenseSummary).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmRevenueExpenseSummaryWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmRevenueExpenseSummaryWpfHost()); break;
                    case _strConst.StrOpenSalesByCustomerHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptSalesByCustomer).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmSalesByCustomerWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmSalesByCustomerWpfHost()); break;
                    case _strConst.StrOpenPurchasesBySupplierHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptPurchasesBySupplier).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmPurchasesBySupplierWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmPurchasesBySupplierWpfHost()); break;
                    case _strConst.StrOpenSalesForecastHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Operations.RptOpsSalesForecast).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmSalesForecastWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmSalesForecastWpfHost()); break;
                    case _strConst.StrOpenStockOnHandHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Inventory.RptInventoryStockOnHand).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmInventoryStockOnHandWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmInventoryStockOnHandWpfHost()); break;
                    // Stock transactions are checked under RptInventoryStockTransaction but open
                    // the item movement host from the Items namespace.
                    case _strConst.StrOpenStockTransactionsHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Inventory.RptInventoryStockTransaction).Name, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmItemMovementWpfHost>(() => new RalveDor.AppForms.Items.FrmItemMovementWpfHost()); break;
                    case _strConst.StrOpenInventoryInsightsHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Inventory.RptInventoryInsights).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmInventoryInsightsWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmInventoryInsightsWpfHost()); break;
                    case _strConst.StrOpenStockByStoreHost: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppReports.Inventory.RptInventoryByStoreSummary).Name, this)) return; OpenChildForm<AppForms.WpfNative.Reports.Screens.FrmInventoryByStoreSummaryWpfHost>(() => new AppForms.WpfNative.Reports.Screens.FrmInventoryByStoreSummaryWpfHost()); break;
                    // Item expiry goes through OpenPermittedForm<T>() with no permission name
                    // given here, unlike the neighbouring report cases.
                    case _strConst.StrOpenItemExpiryHost: OpenPermittedForm<RalveDor.AppReports.Inventory.FrmItemExpiryBatchesWpfHost>(); break;
                    // The server connection branch is modal. Its braces are required, because C#
                    // does not allow a using declaration directly inside a switch section.
                    case _strConst.StrOpenServerConnection:
                        {
                            if (!PermissionUI.EnsureCanView(typeof(AppForms.ConectionSetting.FrmDbSettings).Name, this)) return;
                            using var dbSettingsDlg = new AppForms.ConectionSetting.FrmDbSettings();
                            // The restart runs only when the dialog returns OK and
                            // RestartRequested is true. Cancel, or OK without that request, just
                            // closes the dialog. The dialog is disposed when the block ends.
                            if (dbSettingsDlg.ShowDialog(this) == DialogResult.OK && dbSettingsDlg.RestartRequested) { RestartApplicationCore(); }
                            break;
                        }
                    // Company group opens FrmCompanyPortfolio, the same class whose
                    // RestartIntoCompany is used by the database creation branch below.
                    case _strConst.StrOpenCompanyGroup: if (!PermissionUI.EnsureCanView(typeof(global::RalveDor.AppForms.Settings.FrmCompanyPortfolio).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.Settings.FrmCompanyPortfolio>(() => new global::RalveDor.AppForms.Settings.FrmCompanyPortfolio()); break;
                    // The new company and create database keys share one body.
                    case _strConst.StrOpenNewCompany:
                    case _strConst.StrOpenCreateDatabase:
                        {
                            // A refused permission uses break rather than return. The effect is
                            // the same here, because nothing follows the switch inside the try.
                            if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Settings.FrmCreateDatabase).Name, this)) break;
                            var appCfgSettings = AppSettings.AppConfigService.LoadSafe();
                            // The result of LoadSafe may be null. The null-conditional test sends
                            // a null configuration or null DatabaseProfiles to the same
                            // multi-database message as a license refusal. Because ||
                            // short-circuits, AllowMultiDatabase is read only after
                            // DatabaseProfiles is known to be present, and IsMultiDatabaseAllowed
                            // decides from that flag.
                            if (appCfgSettings?.DatabaseProfiles == null || !global::App.LicenseManager2.IsMultiDatabaseAllowed(appCfgSettings.DatabaseProfiles.AllowMultiDatabase)) { MessageBox.Show(_strConst.StrFrmseqmultidbdisabled, _strConst.StrFrmseqcompany, MessageBoxButtons.OK, MessageBoxIcon.Information); break; }
                            // CanCreateDatabases is consulted only after the multi-database gate
                            // passes. When it returns false, a separate message is shown and the
                            // branch ends.
                            if (!AppSettings.AppConfigService.CanCreateDatabases(appCfgSettings)) { MessageBox.Show(_strConst.StrFrmseqremotecreatenotallowed, _strConst.StrFrmseqcompany, MessageBoxButtons.OK, MessageBoxIcon.Information); break; }
                            string _newCid;
                            // The company id file path comes from
                            // FrmDbSettings.ResolveLocalFilePath. If that throws, the failure is
                            // reported here under the Database category with its own context
                            // strings and the method returns, so the outer Ui handler never sees
                            // it. The fifth argument here is true, whereas the outer handler
                            // passes false.
                            try { _newCid = AppForms.ConectionSetting.FrmDbSettings.ResolveLocalFilePath(_strConst.StrCompanyIdFile); } catch (Exception ex) { HandleException(ex, RalveDor.Models.DaqiqErrorCategory.Database, _strConst.StrErrCreateCompanyContext, _strConst.StrErrCreateCompanyDetail, true, RalveDor.Models.DaqiqErrorSeverity.Error, null); return; }
                            // GetDefaultProfile returns a pair whose second item is the profile
                            // used below. It may be null, and each later read of it is either
                            // inside a null test or null-conditional.
                            var cfp = AppSettings.AppConfigService.GetDefaultProfile(appCfgSettings);
                            string _newMysqlConn;
                            // Without a profile, a connection string is built from constants, with
                            // port 3306 (the standard MySQL port) and the password from
                            // UiStrings.EmptyValueText(). The builder serializes these values into
                            // ConnectionString. With a profile, the profile's admin connection
                            // string is used instead.
                            if (cfp.Item2 == null) { var cff = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder { Server = _strConst.StrDefaultServer, Port = 3306u, UserID = _strConst.StrUsersPanelRootLogin, Password = global::Localization2.UiStrings.EmptyValueText(), Database = _strConst.StrDefaultDatabase, CharacterSet = _strConst.StrDefaultCharset }; _newMysqlConn = cff.ConnectionString; }
                            else _newMysqlConn = cfp.Item2.ToAdminConnectionString();
                            string _newCreateUser;
                            // Chooses the login used to create the database. Example: a profile
                            // UserID of " acct " is non-blank and differs from
                            // StrUsersPanelRootLogin, so it becomes "acct". No profile, a blank
                            // UserID, or one equal to StrUsersPanelRootLogin in any casing yields
                            // StrUsersRootLogin instead. The ! relies on the IsNullOrWhiteSpace
                            // test just before it having ruled out null.
                            if (!string.Equals(cfp.Item2?.UserID, _strConst.StrUsersPanelRootLogin, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cfp.Item2?.UserID)) _newCreateUser = cfp.Item2!.UserID.Trim(); else _newCreateUser = _strConst.StrUsersRootLogin;
                            string _newCreatePass;
                            // The password follows the chosen login. Any login other than
                            // StrUsersRootLogin, compared case-insensitively, takes the profile
                            // password, or UiStrings.EmptyValueText() when the profile or its
                            // password is null. StrUsersRootLogin takes StrUsersPanelRootPassword,
                            // so whenever the previous step fell back to that login, the panel
                            // root password always goes with it.
                            if (!string.Equals(_newCreateUser, _strConst.StrUsersRootLogin, StringComparison.OrdinalIgnoreCase)) _newCreatePass = cfp.Item2?.Password ?? global::Localization2.UiStrings.EmptyValueText(); else _newCreatePass = _strConst.StrUsersPanelRootPassword;
                            // The signed-in application user name is trimmed, and a null
                            // CurrUserName becomes an empty string rather than null before it
                            // reaches the dialog.
                            string _newCreateAppUser = (global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim();
                            // All five values are fixed before the dialog is built, in the order
                            // connection, company id path, login, password, application user. The
                            // using declaration disposes the dialog at the end of this block.
                            using var cdDialog = new RalveDor.AppForms.Settings.FrmCreateDatabase(_newMysqlConn, _newCid, _newCreateUser, _newCreatePass, _newCreateAppUser);
                            if (cdDialog.ShowDialog(this) == DialogResult.OK)
                            {
                                // Chooses which company to open after OK. A non-blank
                                // SelectedExistingDbName wins. Otherwise CreatedDbName is used
                                // only when OpenImmediately is true, and in every other case the
                                // result is null. Example: with a blank existing name,
                                // OpenImmediately true and CreatedDbName "newdb", the result is
                                // "newdb". With OpenImmediately false it is null and no restart
                                // happens.
                                string? _openCompanyId = !string.IsNullOrWhiteSpace(cdDialog.SelectedExistingDbName) ? cdDialog.SelectedExistingDbName : cdDialog.OpenImmediately ? cdDialog.CreatedDbName : null;
                                // RestartIntoCompany runs only for a non-blank id. The ! states
                                // that the value is not null after that test.
                                if (!string.IsNullOrWhiteSpace(_openCompanyId)) RalveDor.AppForms.Settings.FrmCompanyPortfolio.RestartIntoCompany(_openCompanyId!, null);
                            }
                            break;
                        }
                    // Currencies, currency revaluation and exchange rates are checked under
                    // Settings form names but open WPF screens from the CurrencyScreens namespace.
                    case _strConst.StrOpenCurrencies: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Settings.FrmCurrencies).Name, this)) return; OpenChildForm<RalveDor.AppForms.CurrencyScreens.FrmCurrenciesWpf>(() => new RalveDor.AppForms.CurrencyScreens.FrmCurrenciesWpf()); break;
                    case _strConst.StrOpenCurrencyRevaluation: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Settings.FrmCurrencyRevaluation).Name, this)) return; OpenChildForm<RalveDor.AppForms.CurrencyScreens.FrmCurrencyRevaluationWpf>(() => new RalveDor.AppForms.CurrencyScreens.FrmCurrencyRevaluationWpf()); break;
                    case _strConst.StrOpenExchangeRates: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Settings.FrmExchangeRates).Name, this)) return; OpenChildForm<RalveDor.AppForms.CurrencyScreens.FrmExchangeRatesWpf>(() => new RalveDor.AppForms.CurrencyScreens.FrmExchangeRatesWpf()); break;
                    // The fiscal years wizard key opens exactly the same form type, state and
                    // right as the fiscal years key earlier in the switch.
                    case _strConst.StrOpenFiscalYearsWizard: if (!PermissionUI.EnsureCanView(typeof(FrmFiscalYears).Name, this)) return; OpenChildForm<global::RalveDor.AppForms.FiscalYears.FrmFiscalYearsWpf>(() => new global::RalveDor.AppForms.FiscalYears.FrmFiscalYearsWpf { _intFormState = 1 }); break;
                    // AI chat uses its own type name for both the right and the screen.
                    case _strConst.StrOpenAiChat: if (!PermissionUI.EnsureCanView(typeof(AppForms.AI.FrmAiChat).Name, this)) return; OpenChildForm<AppForms.AI.FrmAiChat>(() => new AppForms.AI.FrmAiChat()); break;
                    // The report guide, app guide and shortcuts guide each need their own constant
                    // right.
                    case _strConst.StrOpenReportGuide: if (!PermissionUI.EnsureCanView(_strConst.StrPermReportGuide, this)) return; OpenChildForm<AppForms.Settings.FrmReportGuide>(() => new AppForms.Settings.FrmReportGuide()); break;
                    case _strConst.StrOpenAppGuideHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermAppGuide, this)) return; OpenChildForm<AppForms.Settings.FrmAppGuide>(() => new AppForms.Settings.FrmAppGuide()); break;
                    case _strConst.StrOpenShortcutsGuideHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermShortcutsGuide, this)) return; OpenChildForm<AppForms.Settings.FrmShortcutsGuideWpfHost>(() => new AppForms.Settings.FrmShortcutsGuideWpfHost()); break;
                    // Central users and user sessions use constant rights and open hosts from the
                    // Settings namespace.
                    case _strConst.StrOpenCentralUsersHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermCentralUsers, this)) return; OpenChildForm<AppForms.Settings.FrmCentralUsersWpfHost>(() => new AppForms.Settings.FrmCentralUsersWpfHost()); break;
                    case _strConst.StrOpenUserSessionsHost: if (!PermissionUI.EnsureCanView(_strConst.StrPermUserSessions, this)) return; OpenChildForm<AppForms.Settings.FrmUserSessionsWpfHost>(() => new AppForms.Settings.FrmUserSessionsWpfHost()); break;
                    case _strConst.StrOpenSupportCenter: if (!PermissionUI.EnsureCanView(_strConst.StrPermSupportCenter, this)) return; OpenChildForm<AppForms.Settings.FrmSupportCenter>(() => new AppForms.Settings.FrmSupportCenter()); break;
                    // Three keys call OpenBackupRestoreCenter as separate cases, so the native,
                    // plain and archive-months entries behave alike. Whatever checks that helper
                    // makes are its own.
                    case _strConst.StrOpenBackupRestoreNative: OpenBackupRestoreCenter(); break;
                    case _strConst.StrOpenBackupRestore: OpenBackupRestoreCenter(); break;
                    case _strConst.StrOpenArchiveMonths: OpenBackupRestoreCenter(); break;
                    // Maintenance, migrations, the invoice test suite, database initialization and
                    // restart call helpers directly, with no permission check in this method.
                    case _strConst.StrOpenDatabaseMaintenance: OpenDatabaseMaintenance(); break;
                    case _strConst.StrOpenDbMigrations: OpenDbMigrations(); break;
                    case _strConst.StrOpenInvoiceTestSuite: OpenInvoiceTestSuite(); break;
                    // The SQL console is checked under its own type name and opens as a child
                    // form.
                    case _strConst.StrOpenSqlConsole: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.SystemTools.FrmSqlConsole).Name, this)) return; OpenChildForm<RalveDor.AppForms.SystemTools.FrmSqlConsole>(() => new RalveDor.AppForms.SystemTools.FrmSqlConsole()); break;
                    case _strConst.StrOpenDatabaseInitialization: RunDatabaseInitialization(); break;
                    case _strConst.StrOpenRestartApp: RestartApplication(); break;
                    // Serials need CheckSettingsFlagEnabled before their permission check.
                    // Warranty tracking and warranty policies use CheckWarrantyOrSettingEnabled
                    // instead, each ahead of its own constant right.
                    case _strConst.StrOpenItemSerials: if (!CheckSettingsFlagEnabled()) return; if (!PermissionUI.EnsureCanView(_strConst.StrPermItemSerials, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmItemSerialsWpfHost>(() => new RalveDor.AppForms.Items.FrmItemSerialsWpfHost()); break;
                    case _strConst.StrOpenWarrantyTracking: if (!CheckWarrantyOrSettingEnabled()) return; if (!PermissionUI.EnsureCanView(_strConst.StrPermWarrantyTracking, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmWarrantyTrackingWpfHost>(() => new RalveDor.AppForms.Items.FrmWarrantyTrackingWpfHost()); break;
                    case _strConst.StrOpenWarrantyPolicies: if (!CheckWarrantyOrSettingEnabled()) return; if (!PermissionUI.EnsureCanView(_strConst.StrPermWarrantyPolicies, this)) return; OpenChildForm<AppForms.Warranty.FrmWarrantyPoliciesWpfHost>(() => new AppForms.Warranty.FrmWarrantyPoliciesWpfHost()); break;
                    // Tables, kitchen screens and restaurant reports first require
                    // CheckSectorGroupVisible, then their own constant right.
                    case _strConst.StrOpenTables: if (!CheckSectorGroupVisible()) return; if (!PermissionUI.EnsureCanView(_strConst.StrPermRestaurantTables, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmRestaurantTablesWpfHost>(() => new RalveDor.AppForms.Items.FrmRestaurantTablesWpfHost()); break;
                    case _strConst.StrOpenKitchenScreens: if (!CheckSectorGroupVisible()) return; if (!PermissionUI.EnsureCanView(_strConst.StrPermRestaurantKitchen, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmRestaurantKitchenWpfHost>(() => new RalveDor.AppForms.Items.FrmRestaurantKitchenWpfHost()); break;
                    // Restaurant POS has no sector check. It opens the same FrmInvoicePos under
                    // the same right as the POS key, so the two keys behave the same here.
                    case _strConst.StrOpenRestaurantPos: if (!PermissionUI.EnsureCanView(typeof(RalveDor.AppForms.Invoice.FrmInvoicePos).Name, this)) return; OpenChildForm<RalveDor.AppForms.Invoice.FrmInvoicePos>(() => new RalveDor.AppForms.Invoice.FrmInvoicePos()); break;
                    case _strConst.StrOpenRestaurantReports: if (!CheckSectorGroupVisible()) return; if (!PermissionUI.EnsureCanView(_strConst.StrPermRestaurantReports, this)) return; OpenChildForm<RalveDor.AppForms.Items.FrmRestaurantReportsWpfHost>(() => new RalveDor.AppForms.Items.FrmRestaurantReportsWpfHost()); break;
                    // The setup wizard needs its constant right and opens as a child form, like
                    // ordinary screens.
                    case _strConst.StrOpenSetupWizard: if (!PermissionUI.EnsureCanView(_strConst.StrPermSetupWizard, this)) return; OpenChildForm<RalveDor.AppForms.SystemTools.FrmFirstRunWizardWpfHost>(() => new RalveDor.AppForms.SystemTools.FrmFirstRunWizardWpfHost()); break;
                    // Demo login needs the permission and then an explicit Yes in a question box
                    // owned by the main window. Choosing No or closing the box returns without
                    // restarting.
                    case _strConst.StrOpenDemoLogin: if (!PermissionUI.EnsureCanView(_strConst.StrPermDemoMode, this)) return; if (MessageBox.Show(this, _strConst.StrRestartParaOnOff, _strConst.StrDemoMood, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; RestartApplication(); break;
                    // Print appearance settings are checked under their own type name. The system
                    // settings key on the next case uses the system settings constant, the same
                    // right that gates discount plans.
                    case _strConst.StrOpenPrintFonts: if (!PermissionUI.EnsureCanView(typeof(AppForms.Settings.FrmSystemPrintAppearanceSettings).Name, this)) return; OpenChildForm<AppForms.Settings.FrmSystemPrintAppearanceSettings>(() => new AppForms.Settings.FrmSystemPrintAppearanceSettings()); break;
                    case _strConst.StrTagSettingsSystem: if (!PermissionUI.EnsureCanView(_strConst.StrPermSystemSettings, this)) return; OpenChildForm<AppForms.Settings.FrmSystemSettingsWpf>(() => new AppForms.Settings.FrmSystemSettingsWpf()); break;
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown from any branch and reports it under the Ui category
                // with the open-screen context strings, passing false as the fifth argument. The
                // exception is handed to HandleException instead of propagating from here.
                HandleException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, _strConst.StrErrOpenScreenContext, _strConst.StrErrOpenScreenDetail, false, RalveDor.Models.DaqiqErrorSeverity.Error, null);
            }
        }
    }
}
